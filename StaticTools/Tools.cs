using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace StaticTools
{
    public static class Tools
    {
        /// <summary>
        /// The Windows setup class GUID of HID devices.
        /// </summary>
        public static readonly Guid HIDGUID = new Guid("745a17a0-74d3-11d0-b6fe-00a0c90f57da");

        /// <summary>
        /// The touchpads that the programs switch on and off.
        /// </summary>
        public static readonly List<String> PTPSetStatusHardwareIDList = new List<String>
        {
            "ACPI\\VEN_ELAN&DEV_1200",
            "ACPI\\VEN_SYNA&DEV_2393"
        };

        private static readonly Object logLock = new Object();

        /// <summary>
        /// This appends a timestamped line to "Log" + fileSuffix + ".txt" beside the program, and
        /// with toConsole true also writes it to the console.
        /// </summary>
        public static void ShowLog(String message, String fileSuffix, Boolean toConsole)
        {
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message;
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log" + fileSuffix + ".txt"), line + Environment.NewLine);
            }
            if (toConsole)
            {
                Console.WriteLine(line);
            }
        }

        public static String GetMachineName()
        {
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName", null) as String;
        }

        public static Boolean CheckSupportPTPDevice()
        {
            return PTPSetStatusHardwareIDList.Exists(id => DeviceHelper.IsDevicePresent(HIDGUID, id));
        }
    }
}
