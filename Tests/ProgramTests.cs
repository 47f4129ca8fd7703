using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using FlipControlPTP;
using Xunit;

// The programs run on scratch copies of the stand-in machine, one test at a time: they share logs.
public class ProgramTests
{
    private static readonly String Here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
    private static readonly String Stubs = Here + "../../../../stubs";
    private static readonly String ServiceLog = Here + "Log_ServiceManager.txt";
    private const String DriverKey = "/registry/LocalMachine/system/currentcontrolset/control/class/{4d36e972-e325-11ce-bfc1-08002be10318}/0001/values.xml";

    private static String Machine(String text)
    {
        String dir = Path.GetTempPath() + Guid.NewGuid();
        Directory.CreateDirectory(dir);
        Process.Start("cp", "-r " + Stubs + "/registry " + dir).WaitForExit();
        File.WriteAllText(dir + "/machine.txt", text ?? Read(Stubs + "/machine.txt"));
        File.Delete(ServiceLog);
        return dir;
    }

    private static Process Start(String dir, String program)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", Here + program);
        info.UseShellExecute = false;
        info.EnvironmentVariables["STANDIN_MACHINE"] = dir + "/machine.txt";
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = dir + "/registry";
        return Process.Start(info);
    }

    private static void WaitFor(Func<Boolean> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(condition());
    }

    private static String Read(String file)
    {
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    // A value is applied once the adapter has restarted, which rewrites the machine file.
    private static Boolean Applied(String dir, String value, int times)
    {
        return Read(dir + DriverKey).Contains(">" + value + "<") && Regex.Matches(Read(ServiceLog), "WifiPowerManager SetPower").Count == times;
    }

    [Fact]
    public void RestorePTPDisablesWithZeroAndEnablesOtherwise()
    {
        String dir = Machine(Read(Stubs + "/machine.txt").Replace("SYNA", "NONE"));
        String machine = dir + "/machine.txt";
        String log = Here + "Log_RestorePTP.txt";
        File.Delete(log);
        Start(dir, "RestorePTP.exe 0").WaitForExit();
        Assert.Contains("} 0 ACPI\\VEN_ELAN&DEV_1200", Read(machine));
        Assert.Contains("} 0 ACPI\\VEN_ELAN&DEV_1201", Read(machine));
        Assert.Contains("hardwareID:ACPI\\VEN_ELAN&DEV_1200  , RESULT:True", Read(log));
        Assert.Contains("hardwareID:ACPI\\VEN_SYNA&DEV_2393  , RESULT:False", Read(log));

        // On another model, the ELAN device stays as it is.
        String bios = dir + "/registry/LocalMachine/hardware/description/system/bios/values.xml";
        File.WriteAllText(bios, Read(bios).Replace("Q304UA", "X000"));
        Start(dir, "RestorePTP.exe").WaitForExit();
        Assert.Contains("} 1 ACPI\\VEN_ELAN&DEV_1200", Read(machine));
        Assert.Contains("} 0 ACPI\\VEN_ELAN&DEV_1201", Read(machine));
    }

    [Fact]
    public void FlipControlPTPServesTheTouchpadAndSetsWifiPowerAtStart()
    {
        String dir = Machine(null);
        String machine = dir + "/machine.txt";
        using (Process program = Start(dir, "FlipControlPTP.exe"))
        {
            try
            {
                WaitFor(() => Applied(dir, "75", 1));
                Assert.Contains("SupportWifiPowerChange:True", Read(ServiceLog));
                Assert.Contains("GetCONVERTIBLESLATEMODEStatus:SlateMode", Read(ServiceLog));

                IFlipPTPServer client = new ChannelFactory<IFlipPTPServer>(new NetTcpBinding(), "net.tcp://localhost:8737/FlipPTPServer").CreateChannel();
                Assert.True(client.Initial());
                Assert.True(client.SetPTPStatus("acpi\\ven_elan&dev_1200", false));
                Assert.Contains("} 0 ACPI\\VEN_ELAN&DEV_1200", Read(machine));
                Assert.True(client.SetPTPStatusByUSage("0005", "000D", true));
                Assert.Contains("} 1 ACPI\\VEN_ELAN&DEV_1200", Read(machine));
                Assert.False(client.SetPTPStatus("ACPI\\VEN_NONE&DEV_0000", true));
            }
            finally
            {
                program.Kill();
            }
        }
    }

    [Fact]
    public void FlipControlPTPEndsWithNothingToDo()
    {
        Assert.True(Start(Machine("mode slate\n"), "FlipControlPTP.exe").WaitForExit(20000));
        Assert.Contains("supportPTPDevice:False", Read(ServiceLog));
    }

    [Fact]
    public void FlipControlPTPAppliesWifiPowerAgainOnModeSwitchAndResume()
    {
        Assert.Throws<InvalidOperationException>(() => Program.FlipControlPTPForm.Stop());

        String dir = Machine(null);
        String machine = dir + "/machine.txt";
        Environment.SetEnvironmentVariable("STANDIN_MACHINE", machine);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir + "/registry");
        Program.FlipControlPTPForm.Start();
        Type type = typeof(Program.FlipControlPTPForm);
        Func<Form> form = () => (Form)type.GetField("mInstance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Action<String, Message> deliver = (mode, message) =>
        {
            File.WriteAllText(machine, Regex.Replace(Read(machine), "mode \\w+", mode));
            form().Invoke(new MethodInvoker(() => type.GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form(), new Object[] { message })));
        };

        WaitFor(() => Applied(dir, "75", 1));
        deliver("mode laptop", Message.Create(IntPtr.Zero, Program.FlipControlPTPForm.WM_SETTINGCHANGE, IntPtr.Zero, Marshal.StringToHGlobalUni("ConvertibleSlateMode")));
        WaitFor(() => Applied(dir, "100", 2));
        deliver("mode slate", Message.Create(IntPtr.Zero, 0x218, new IntPtr(0x12), IntPtr.Zero));
        WaitFor(() => Applied(dir, "75", 3));

        Program.FlipControlPTPForm.Stop();
        Assert.True(form().IsDisposed);
    }
}
