using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace StaticTools
{
    /// <summary>
    /// A Wi-Fi adapter, the keyword of its driver's transmit power property, and its value in each mode.
    /// </summary>
    public class WifiSetting
    {
        public String HardwareID;
        public String Keyword;
        public String SlateValue;
        public String LaptopValue;
    }

    public static class WifiStaticSettings
    {
        /// <summary>
        /// The Windows setup class GUID of network adapters.
        /// </summary>
        public static readonly Guid NetGUID = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");

        public static readonly List<WifiSetting> WifiSettingList = new List<WifiSetting>
        {
            new WifiSetting { HardwareID = "PCI\\VEN_8086&DEV_24FD", Keyword = "IbssTxPower", SlateValue = "75", LaptopValue = "100" },
            new WifiSetting { HardwareID = "PCI\\VEN_8086&DEV_2526", Keyword = "IbssTxPower", SlateValue = "75", LaptopValue = "100" }
        };

        /// <summary>
        /// The first listed adapter that the machine has, or null.
        /// </summary>
        public static WifiSetting SupportWifiSetting;

        public static Boolean SupportWifiPowerChange()
        {
            SupportWifiSetting = WifiSettingList.Find(setting => DeviceHelper.IsDevicePresent(NetGUID, setting.HardwareID));
            return SupportWifiSetting != null;
        }
    }

    public static class WifiPowerManager
    {
        /// <summary>
        /// This writes the mode's value into the adapter's driver key, then restarts the adapter so
        /// that its driver reads it.
        /// </summary>
        public static void SetPower(Boolean slateMode, WifiSetting setting)
        {
            String value = slateMode ? setting.SlateValue : setting.LaptopValue;
            using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\" + WifiStaticSettings.NetGUID.ToString("B")))
            {
                foreach (String name in classKey.GetSubKeyNames())
                {
                    using (RegistryKey driverKey = classKey.OpenSubKey(name, true))
                    {
                        if (String.Equals(driverKey.GetValue("MatchingDeviceId") as String, setting.HardwareID, StringComparison.OrdinalIgnoreCase))
                        {
                            driverKey.SetValue(setting.Keyword, value);
                        }
                    }
                }
            }

            Boolean restarted = DeviceHelper.SetDeviceEnabledByHardwareID(WifiStaticSettings.NetGUID, setting.HardwareID, false)
                && DeviceHelper.SetDeviceEnabledByHardwareID(WifiStaticSettings.NetGUID, setting.HardwareID, true);
            Tools.ShowLog("WifiPowerManager SetPower " + setting.Keyword + ":" + value + ", restart:" + restarted, "_ServiceManager", false);
        }
    }
}
