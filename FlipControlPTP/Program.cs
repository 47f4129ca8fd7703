/*
 * Runs a hidden window that, on first setup, hosts the FlipPTPServer WCF service when Tools
 * reports a supported PTP device, and checks whether Wi-Fi power can follow the convertible
 * posture. It applies a Wi-Fi power setting from the current slate or laptop state in three cases:
 * at start and on ConvertibleSlateMode setting changes, both only when Wi-Fi power change is
 * supported, and after a resume or a failed suspend. Each time it runs on a background thread, and
 * only when WifiStaticSettings.SupportWifiSetting is not null. The window closes itself if neither
 * feature is supported.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.ServiceModel;
using StaticTools;

namespace FlipControlPTP
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The form is never shown; SetVisibleCore keeps it hidden while Application.Run pumps
            // its messages.
            Application.Run(new FlipControlPTPForm());
        }

        public class FlipControlPTPForm : Form
        {
            public const int WM_SETTINGCHANGE = 0x001A;
            private const int WM_POWERBROADCAST = 0x218;
            /// <summary>
            /// Power broadcast wParam values handled in WndProc: a refused suspend request and an
            /// automatic wake.
            /// </summary>
            private const int PBT_APMQUERYSUSPENDFAILED = 0x000002;
            private const int PBT_APMRESUMEAUTOMATIC = 0x12;
            /// <summary>
            /// GetSystemMetrics index for the convertible slate state;
            /// GetCONVERTIBLESLATEMODEStatus reads a result of zero as slate mode.
            /// </summary>
            private const int SM_CONVERTIBLESLATEMODE = 0x2003;
            /// <summary>
            /// Set during the first SetVisibleCore; it gates the setting-change handling in
            /// WndProc.
            /// </summary>
            private Boolean SupportWifiPowerChange = false;
            private String preWndProcCONVERTIBLESLATEMODEStatus = null;
            /// <summary>
            /// Set by SetVisibleCore; Stop needs it to reach the thread that owns the form.
            /// </summary>
            private static FlipControlPTPForm mInstance;

            [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern IntPtr RegisterSuspendResumeNotification(IntPtr hRecipient, Int32 Flags);

            [DllImport("user32")]
            internal static extern int GetSystemMetrics(int n);
            
            /// <summary>
            /// Runs another form on its own STA thread, which Windows Forms requires; as a
            /// background thread it does not keep the process alive.
            /// </summary>
            public static void Start()
            {
                Thread newThread = new Thread(runForm);
                newThread.SetApartmentState(ApartmentState.STA);
                newThread.IsBackground = true;
                newThread.Start();
            }

            /// <summary>
            /// Invoke marshals endForm onto the thread that owns the form's handle. It throws if no
            /// form has set mInstance yet.
            /// </summary>
            public static void Stop()
            {
                if (mInstance == null)
                {
                    throw new InvalidOperationException("Notifier not started");
                }

                mInstance.Invoke(new MethodInvoker(mInstance.endForm));
            }

            private static void runForm()
            {
                Application.Run(new FlipControlPTPForm());
            }

            public FlipControlPTPForm()
            {
                this.Name = "FlipControlPTPForm";
            }

            private void endForm()
            {
                Close();
                // Application.Exit asks every message loop to stop, not just the one for this
                // form.
                Application.Exit();
            }

            /// <summary>
            /// Setup runs only while mInstance is still null, so only the first form does it. The
            /// window always stays hidden, because base.SetVisibleCore is given false whatever
            /// value was requested.
            /// </summary>
            protected override void SetVisibleCore(bool value)
            {
                if (mInstance == null)
                {
                    Tools.ShowLog("FlipControlServiceManager start", "_ServiceManager", false);

                    // Creating the handle gives the hidden window a handle for the suspend/resume
                    // registration and for receiving messages in WndProc.
                    this.CreateHandle();

                    Boolean supportPTPDevice = false;
                    try
                    {
                        if (Tools.CheckSupportPTPDevice())
                        {
                            new ServiceHost(typeof(FlipPTPServer)).Open();
                            // Reached only when Open returns without throwing; any failure is
                            // logged below and leaves supportPTPDevice false.
                            supportPTPDevice = true;

                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.ShowLog("FlipControlServiceManager initial FlipPTPServer get error:" + ex.Message, "_ServiceManager", false);
                    }
                    Tools.ShowLog("supportPTPDevice:" + supportPTPDevice, "_ServiceManager", false);


                    try
                    {
                        SupportWifiPowerChange = WifiStaticSettings.SupportWifiPowerChange();
                        Tools.ShowLog("SupportWifiPowerChange:" + SupportWifiPowerChange, "_ServiceManager", false);

                        if (SupportWifiPowerChange)
                        {
                            // Flags 0 means the recipient is a window handle, so suspend and
                            // resume events arrive as WM_POWERBROADCAST in WndProc.
                            RegisterSuspendResumeNotification(this.Handle, 0);

                            String CONVERTIBLESLATEMODEStatus = GetCONVERTIBLESLATEMODEStatus();
                            Tools.ShowLog("GetCONVERTIBLESLATEMODEStatus:" + CONVERTIBLESLATEMODEStatus, "_ServiceManager", false);

                            if (WifiStaticSettings.SupportWifiSetting != null)
                            {
                                // SetPower runs off the UI thread so the window keeps pumping
                                // messages. It is passed true in slate mode and false in laptop
                                // mode.
                                new System.Threading.Thread(() =>
                                {
                                    WifiPowerManager.SetPower(CONVERTIBLESLATEMODEStatus == "SlateMode", WifiStaticSettings.SupportWifiSetting);

                                }){IsBackground=true}.Start();

                            }
                            
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.ShowLog("FlipControlServiceManager initial SupportWifiPowerChange get error:" + ex.Message, "_ServiceManager", false);
                    }

                    Tools.ShowLog("FlipControlServiceManager end", "_ServiceManager", false);

                    // With neither feature available, the window has nothing to handle, so it
                    // closes.
                    if (!SupportWifiPowerChange && !supportPTPDevice)
                    {
                        this.Close();
                    }

                }
                mInstance = this;
                base.SetVisibleCore(false);
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_SETTINGCHANGE)
                {
                    // The LParam of WM_SETTINGCHANGE points to a Unicode string naming the changed
                    // area. Only ConvertibleSlateMode is handled, and only when Wi-Fi power change
                    // is supported.
                    if (SupportWifiPowerChange && Marshal.PtrToStringUni(m.LParam) == "ConvertibleSlateMode")
                    {
                        String CONVERTIBLESLATEMODEStatus = GetCONVERTIBLESLATEMODEStatus();

                        Tools.ShowLog("receive ConvertibleSlateMode event and SupportWifiPowerChange, GetCONVERTIBLESLATEMODEStatus:" + CONVERTIBLESLATEMODEStatus, "_ServiceManager", false);

                        if (WifiStaticSettings.SupportWifiSetting != null)
                        {
                            new System.Threading.Thread(() =>
                            {
                                WifiPowerManager.SetPower(CONVERTIBLESLATEMODEStatus == "SlateMode", WifiStaticSettings.SupportWifiSetting);

                            }){IsBackground=true}.Start();

                        }
                    }

                }
                else if (m.Msg == WM_POWERBROADCAST)
                {
                       
                    // Handles both a failed suspend query and an automatic resume. This branch
                    // does not test SupportWifiPowerChange; it only checks that SupportWifiSetting
                    // is set.
                    if (m.WParam.ToInt32() == PBT_APMQUERYSUSPENDFAILED || m.WParam.ToInt32() == PBT_APMRESUMEAUTOMATIC)
                    {
                        Tools.ShowLog("WndProc receive PBT_APMRESUMEAUTOMATIC", "_ServiceManager", false);

                        String CONVERTIBLESLATEMODEStatus = GetCONVERTIBLESLATEMODEStatus();

                        Tools.ShowLog("WndProc receive PBT_APMRESUMEAUTOMATIC and SupportWifiPowerChange, GetCONVERTIBLESLATEMODEStatus:" + CONVERTIBLESLATEMODEStatus, "_ServiceManager", false);

                        if (WifiStaticSettings.SupportWifiSetting != null)
                        {
                            new System.Threading.Thread(() =>
                            {
                                WifiPowerManager.SetPower(CONVERTIBLESLATEMODEStatus == "SlateMode", WifiStaticSettings.SupportWifiSetting);

                            }){IsBackground=true}.Start();

                        }
                    }
                }
                // Every message, handled or not, still goes on to default processing.
                base.WndProc(ref m);
            }

            private String GetCONVERTIBLESLATEMODEStatus()
            {
                // A metric of 0 returns SlateMode, and any other value is treated as laptop mode;
                // for example, a return of 1 gives LaptopMode.
                if (GetSystemMetrics(SM_CONVERTIBLESLATEMODE) == 0)
                {
                    return "SlateMode";
                }
                return "LaptopMode";
            }
        }
        

       
    } 
}
