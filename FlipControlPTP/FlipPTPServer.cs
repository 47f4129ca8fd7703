/*
 * Exposes a WCF service that lets a client enable or disable a device, picked either by hardware
 * ID under the Tools.HIDGUID class or by a usage and usage-page pair. Each request is passed to
 * DeviceHelper and its result is returned.
 */
using System;
using System.Linq;
using System.ServiceModel;
using StaticTools;
using System.Windows.Forms;

namespace FlipControlPTP
{
    [ServiceContract]
    interface IFlipPTPServer
    {
        [OperationContract]
        Boolean Initial();

        [OperationContract]
        Boolean SetPTPStatus(String hardwareID, Boolean enable);

        [OperationContract]
        Boolean SetPTPStatusByUSage(String Usage, String UsagePage, Boolean enable);
    }

    /// <summary>
    /// Single instance mode makes one FlipPTPServer object serve every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class FlipPTPServer : IFlipPTPServer
    {
        /// <summary>
        /// Does no work and always returns true.
        /// </summary>
        public Boolean Initial()
        {
            return true;
        }

        public Boolean SetPTPStatus(String hardwareID, Boolean enable)
        {
            return DeviceHelper.SetDeviceEnabledByHardwareID(Tools.HIDGUID, hardwareID, enable);
        }

        public Boolean SetPTPStatusByUSage(String Usage, String UsagePage, Boolean enable)
        {
            return DeviceHelper.SetDeviceEnabledByUsage(Usage, UsagePage, enable);
        }

    }

}
