/*
 * Enables or disables each hardware ID in a shared list under the HID class GUID, logging every
 * result, with disabling chosen by a first argument of "0".
 */
namespace RestorePTP
{
	class Program
	{
		static void Main(string[] args)
		{
			// No argument, or any first argument other than "0", leaves the devices enabled.
			bool enabled = true;

			if( args!=null && args.Length>0 )
			{
				if (args[0] == "0")
				{
					enabled = false;
				}
			}

			StaticTools.Tools.ShowLog("RestorePTP START", "_RestorePTP", false);

			string name = StaticTools.Tools.GetMachineName();

			// Only on this machine is one extra device switched, and its result is not logged.
			if (name == "Q304UA")
			{
				StaticTools.DeviceHelper.SetDeviceEnabledByHardwareID(StaticTools.Tools.HIDGUID, "ACPI\\VEN_ELAN&DEV_1201", enabled);
			}

			foreach (string id in StaticTools.Tools.PTPSetStatusHardwareIDList)
			{
				bool result=StaticTools.DeviceHelper.SetDeviceEnabledByHardwareID(StaticTools.Tools.HIDGUID, id, enabled);

				StaticTools.Tools.ShowLog("RestorePTP SetDeviceEnabledByHardwareID hardwareID:"+ id+ "  , RESULT:"+result, "_RestorePTP", false);
			}

			StaticTools.Tools.ShowLog("RestorePTP END", "_RestorePTP", false);
		}
	}
}
