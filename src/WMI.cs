/*
 * Wraps one WMI class in the root\WMI namespace so the tray process can read and write hardware
 * settings by numeric command. The constructor binds a single ManagementObject, which every getter
 * and setter reuses, and starts a watcher; each event it delivers is turned into a
 * RaiseCustomEvent call carrying the result of GetEvent. GetWMI, SetWMI and the package methods
 * map a command number to a method name, invoke it, mirror values under HKEY_CURRENT_USER and
 * forward bytes through Global.features.SendMessageToCC. For a few capability commands GetWMI then
 * calls DoWMI, which reads the stored value back from the registry and turns its bits into
 * settings on Global.features. ExecuteProcess and FindFile locate an executable and start it
 * elevated, with WOW64 file-system redirection turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace HkeyTray
{
    /// <summary>
    /// Each public call is synchronous and goes straight to WMI; the only asynchronous path is the
    /// event watcher started by the constructor.
    /// </summary>
    public class WMI
    {
        const int HWND_BROADCAST = 0xffff;
        private string msgstr = "GarneliaMsg_HkeyTray";
        private string msgstr1 = "GarneliaMsg_ControlCenter";
        /// <summary>
        /// Message ids filled in by RegisterWindowMessage in the constructor; that call returns the
        /// same id for the same string system-wide, so other programs registering these strings can
        /// recognise the messages.
        /// </summary>
        int GarneliaMsg_HkeyTray;
        int GarneliaMsg_ControlCenter;
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern int RegisterWindowMessage(string lpString);
        [DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool SendMessage(int hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Bound in the constructor to one named instance. GetWMI, SetWMI, the package methods and
        /// SetH2RAM all invoke methods on it, so it must be non-null before any of them run.
        /// </summary>
        ManagementObject classInstance;
        ManagementEventWatcher watcher;
        ManagementEventWatcher sleepWatcher;
        ManagementEventWatcher shutdwonWatcher;
        string arg1;
        int result;
        byte[] numbers;
        /// <summary>
        /// Raised once per arriving WMI event, with the GetEvent Data string as Message; handlers
        /// run on whatever thread the watcher uses to deliver the event.
        /// </summary>
        public event EventHandler<CustomEventArgs> RaiseCustomEvent;

        /// <summary>
        /// Order matters here: classInstance must exist before watcher.Start, because an event
        /// arriving at once goes to watcher_EventArrived, which calls GetEvent on it. Exceptions
        /// from Connect or Start are not caught here and reach whoever constructs the object.
        /// </summary>
        public WMI()
        {
            GarneliaMsg_HkeyTray = RegisterWindowMessage(msgstr);
            GarneliaMsg_ControlCenter = RegisterWindowMessage(msgstr1);
            // The field is null on entry, so this always creates the object; binding to the named
            // instance happens on first use, so a wrong path surfaces at the first method call
            // rather than here.
            if (classInstance == null)
                classInstance = new ManagementObject(@"root\WMI", @"GARNELIA_GET.InstanceName='ACPI\PNP0C14\0_0'", null);
            ManagementScope oScope = new ManagementScope(@"root\WMI");
            oScope.Connect();
            // Each GARNELIA_EVENT only signals that data is waiting. The handler fetches the
            // payload with GetEvent.
            WqlEventQuery oQuery = new WqlEventQuery("SELECT * FROM GARNELIA_EVENT");
            watcher = new ManagementEventWatcher(oScope, oQuery);
            watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
            // From this point watcher_EventArrived can run concurrently with other calls on this
            // object.
            watcher.Start();
            ///Path
            strMyPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(WMI)).Location);
            // When the directory string contains this prefix, the first DelStr.Length characters
            // are removed, so file:\C:\App becomes C:\App. FindFile prepends the result to bare
            // file names.
            string DelStr = @"file:\";
            if (strMyPath.Contains(DelStr))
                strMyPath = strMyPath.Substring(DelStr.Length, (strMyPath.Length - DelStr.Length));
        }

        /// <summary>
        /// The event's own payload is not read: each arrival triggers a GetEvent call, and its Data
        /// string is handed to subscribers. Any failure, including a missing Data property, is only
        /// logged, so the exception does not escape into the watcher's delivery.
        /// </summary>
        void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // GetEvent runs on the shared classInstance, possibly while another thread is
                // inside GetWMI or SetWMI on the same object.
                ManagementBaseObject outParams = classInstance.InvokeMethod("GetEvent", null, null);
                // ToString on a null Data value throws NullReferenceException, which the catch
                // below logs.
                String MethodResult = outParams["Data"].ToString();

                OnRaiseCustomEvent(new CustomEventArgs(MethodResult));
            }
            catch (Exception ex)
            {
                DebugLog.WriteDbgLog2Outlog(ex.Message);
            }

        }

        /// <summary>
        /// The delegate is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a NullReferenceException. The method is virtual so a subclass
        /// can change how the event is raised.
        /// </summary>
        protected virtual void OnRaiseCustomEvent(CustomEventArgs e)
        {
            EventHandler<CustomEventArgs> raiseEvent = RaiseCustomEvent;

            if (raiseEvent != null)
            {
                raiseEvent(this, e);
            }
        }

        /// <summary>
        /// Carries the event text. Every handler receives this same instance, so a handler that
        /// sets Message changes what later handlers in the invocation list see.
        /// </summary>
        public class CustomEventArgs : EventArgs
        {
            private string message;

            public string Message
            {
                get { return message; }
                set { message = value; }
            }

            public CustomEventArgs(string s)
            {
                message = s;
            }
        }
        /// <summary>
        /// Reads package command 2 and stores its bytes under the registry value WMI_2; it returns
        /// 0 whatever GetWMIPackage reports.
        /// </summary>
        public int WMI_2()
        {
            GetWMIPackage(2, "WMI_2");
            return 0;
        }
        /// <summary>
        /// Reads one value for command. The number selects a parameterless method, and its Data
        /// output is converted to int, stored as WMI_&lt;command&gt; under the wmi key, decoded by
        /// DoWMI for some commands and forwarded as four bytes. Unlike SetWMI, nothing here catches
        /// ManagementException, so a failed invoke propagates to the caller.
        /// </summary>
        public int GetWMI(int command)
        {
            string CmdMethod = null;

            // Numbers not listed leave CmdMethod null, and 57 and 58 set it to an empty string;
            // InvokeMethod receives either value unchanged.
            switch (command)
            {

                case 3:
                    CmdMethod = "GetCPUtempThermalIC";
                    break;
                case 4:
                    CmdMethod = "GetCPUFANState";
                    break;
                case 5:
                    CmdMethod = "GetRadioStateForWirless";
                    break;
                case 6:
                    CmdMethod = "GetPowerStateForCamera";
                    break;
                case 7:
                    CmdMethod = "GetPowerStateForBluetooth";
                    break;
                case 8:
                    CmdMethod = "GetSRSState";
                    break;
                case 9:
                    CmdMethod = "GetTouchPadState";
                    break;
                case 10:
                    CmdMethod = "GetPowerStateFor3G";
                    break;
                case 11:
                    CmdMethod = "GetPowerStateForODD";
                    break;
                case 15:
                    CmdMethod = "GetVGA2tempThermalIC";
                    break;
                case 16:
                    CmdMethod = "GetCPUPerformance";
                    break;
                case 17:
                    CmdMethod = "GetCPUFANControl";
                    break;
                case 18:
                    CmdMethod = "GetLCDAutoDimmer";
                    break;
                case 50:
                    CmdMethod = "GetBatteryDesignCpacity";
                    break;
                case 51:
                    CmdMethod = "GetBatteryAverageTimeToFullCharge";
                    break;
                case 52:
                    CmdMethod = "GetBatteryAverageTimeToEmpty";
                    break;
                case 53:
                    CmdMethod = "GetCPUFANDuty";
                    break;
                case 54:
                    CmdMethod = "GetVGA1FANDuty";
                    break;
                case 55:
                    CmdMethod = "GetVGA2FANDuty";
                    break;
                case 56:
                    CmdMethod = "GetFANCount";
                    break;
                case 57:
                    CmdMethod = "";
                    break;
                case 58:
                    CmdMethod = "";
                    break;
                case 59:
                    CmdMethod = "GetLCDResolution";
                    break;
                case 60:
                    CmdMethod = "GetHDMIport";
                    break;
                case 61:
                    CmdMethod = "GetWhiteLedKB";
                    break;
                case 62:
                    CmdMethod = "GetGSensorMode";
                    break;
                case 63:
                    CmdMethod = "GetHDPollingTime";
                    break;
                case 64:
                    CmdMethod = "GetRFID";
                    break;
                case 65:
                    CmdMethod = "GetECData";
                    break;
                case 66:
                    CmdMethod = "GetBarCode";
                    break;
                case 67:
                    CmdMethod = "GetBIOS_SF";
                    break;
                case 68:
                    CmdMethod = "GetVolumeLED";
                    break;
                case 69:
                    CmdMethod = "GetCurrentBrightness";
                    break;
                case 70:
                    CmdMethod = "GetAP";
                    break;
                case 71:
                    CmdMethod = "SetFactoryMode";
                    break;
                case 72:
                    CmdMethod = "OS_S3_S4";
                    break;
                case 74:
                    CmdMethod = "RapidStarMode";
                    break;
                case 80:
                    CmdMethod = "GetACmA";
                    break;
                case 81:
                    CmdMethod = "GetDCmAmV";
                    break;
                case 82:
                    CmdMethod = "BIOS_special_feature_list";
                    break;
                case 83:
                    CmdMethod = "GetLux";
                    break;
                case 84:
                    CmdMethod = "Aero";
                    break;
                case 96:
                    CmdMethod = "GetTP_SW";
                    break;
                case 97:
                    CmdMethod = "GetFanStatus";
                    break;
                case 98:
                    CmdMethod = "RapidStar";
                    break;
                case 99:
                    CmdMethod = "Fan1Info";
                    break;
                case 100:
                    CmdMethod = "Fan2Info";
                    break;
                case 109:
                    CmdMethod = "AirplaneButton";
                    break;
                case 110:
                    CmdMethod = "Fan3Info";
                    break;
                case 111:
                    CmdMethod = "Fan4Info";
                    break;
                case 112:
                    CmdMethod = "GetFan12RPM";
                    break;
                case 115:
                    CmdMethod = "GetH2RAMData";
                    break;
                case 119:
                    CmdMethod = "GetChargingStatus";
                    break;
                case 122:
                    CmdMethod = "BiosSpecialFeature";
                    break;
            }
            // The output object must carry a Data property; its string form is parsed next.
            ManagementBaseObject outParams = classInstance.InvokeMethod(CmdMethod, null, null);
            String MethodResult = outParams["Data"].ToString();
            int r = 0;
            // A non-numeric or out-of-range Data string, such as "abc" or "4294967295", is
            // recorded as 0 instead of throwing.
            try
            {

                r = System.Convert.ToInt32(MethodResult);
            }
            catch
            {
                r = 0;
            }
            // The value is stored as an int, so Registry.SetValue writes a DWORD. DoWMI relies on
            // this write happening first, because it reads the value back from the registry rather
            // than taking r.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_" + command.ToString(), r);
            // Commands 60, 70, 82, 84 and 122 are decoded by DoWMI; the case labels and the test
            // in the default branch lead to the same call.
            switch (command)
            {
                case 70:
                case 82:
                case 122:
                    DoWMI(command);
                    break;
                default:
                    if (command == 60 || command == 84)
                        DoWMI(command);
                    break;
            }

            // Sends r as four bytes in machine byte order; on a little-endian machine r = 300
            // becomes 2C 01 00 00.
            byte[] numbers8 = BitConverter.GetBytes(r);
            // Uses message type 2 with the command number, the same form GetWMIPackage and SetWMI
            // use.
            Global.features.SendMessageToCC(2, command, numbers8);
            return r;
        }
        /// <summary>
        /// Directory of this assembly. Field initializers run before the constructor body, so this
        /// empty default is replaced before any method can use it.
        /// </summary>
        string strMyPath = "";
        /// <summary>
        /// Turns a stored capability word into Global.features settings. Each case reads
        /// WMI_&lt;command&gt; back from the registry and casts it to int; the cast needs the value
        /// to exist as a DWORD, which GetWMI writes just before calling. Many bits only ever set a
        /// flag true, so a cleared bit leaves the earlier state in place, while other bits assign
        /// the flag both ways.
        /// </summary>
        private void DoWMI(int command)
        {
            int flags;
            switch (command)
            {
                case 60:
                    // Bit 0x20 sets WakeUpLanState to 1 or 0. The whole word is also saved as a
                    // decimal string, so 0x24 is written as "36".
                    flags = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_" + command.ToString(), null);

                    if ((flags & 0x00000020) == 0x00000020)
                        Global.features.WakeUpLanState = 1;
                    else
                        Global.features.WakeUpLanState = 0;

                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "SupportWakeUpOnLAN", flags.ToString());
                    Global.features.SetWakeUpOnLan();
                    break;
                case 70:
                    flags = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi\", "WMI_" + command.ToString(), null);
                    // When bit 0 is set, SetUSB(0) runs before ReloadActivePowerPlan.
                    if ((flags & 0x0001) == 1)
                    {
                        CallingVariations.SetUSB(0);
                        CallingVariations.ReloadActivePowerPlan();
                    }
                    if ((flags & 0x0004) == 0x0004)
                        Global.features.USB_Patch = true;
                    // This bit marks docking support and also starts DockingTimer, so the timer
                    // must already exist on Global.features before this runs.
                    if ((flags & 0x0010) == 0x0010)
                    {
                        Global.features.WithDocking = true;
                        Global.features.DockingTimer.Start();
                    }
                    if ((flags & 0x0020) == 0x0020)
                        CallingVariations.x72Special();
                    if ((flags & 0x0400) == 0x0400)
                        CallingVariations.P270_ASPM_Fix();
                    // HotkeyStatus is reset to 0, sbxinit is reset to the string "0" under a
                    // separate key path, and LoadDefault is set.
                    if ((flags & 0x1000) == 0x1000)
                    {
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0", "HotkeyStatus", 0);
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2", "sbxinit", "0");
                        Global.features.LoadDefault = true;
                    }
                    if ((flags & 0x2000) == 0x2000)
                    {
                        Global.features.PCbeep = 1;
                        CallingVariations.pc_beep_Mute(true);
                    }
                    if ((flags & 0x4000) == 0x4000)
                    {
                        Global.features.RescanUSBDev = 1;
                        Global.features.SetRescanUSBDev();
                    }
                    if ((flags & 0x8000) == 0x8000)
                        Global.features.TalkBIOS3G = 1;
                    Global.features.TalkBIOS3G = 1;
                    if ((flags & 0x20000) == 0x20000)
                        Global.features.OCLoadDefault = true;
                    if ((flags & 0x40000) == 0x40000)
                        Global.features.SynapticsFix = true;
                    break;
                case 82:
                    flags = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_" + command.ToString(), null);
                    if ((flags & 0x0001) == 1)
                        Global.features.Adapter230W = true;
                    // Bits 4 and 5 form a two-bit mode: flags 0x35 gives 0x35 >> 4 = 3, which
                    // stays 3 after the mask, while flags 0x25 gives 2.
                    Global.features.DefaultPowerConverationMode = flags >> 4;
                    Global.features.DefaultPowerConverationMode = Global.features.DefaultPowerConverationMode & 0x03;
                    if ((flags & 0x020000) == 0x020000)
                    {
                        Global.features.LightSensor = true;
                        Global.features.LS_Status = 2;
                    }
                    if ((flags & 0x040000) == 0x040000)
                        Global.features.SupportWlanSlideSwitch = true;
                    if ((flags & 0x100000) == 0x100000)
                        Global.features.TouchPadSave = 1;
                    if ((flags & 0x200000) == 0x200000)
                        Global.features.EnergyStar15C = 1;
                    // Audio_UV_LED follows this bit both ways, unlike most flags in this case.
                    if ((flags & 0x2000000) == 0x2000000)
                        Global.features.Audio_UV_LED = true;
                    else
                        Global.features.Audio_UV_LED = false;
                    // BR_GPU becomes 1 if bit 0x4000000 is set or the OS version string is exactly
                    // "Win8"; neither test clears it.
                    if ((flags & 0x4000000) == 0x4000000)
                        Global.features.BR_GPU = 1;
                    if (Global.features.OSVersion == "Win8")
                        Global.features.BR_GPU = 1;
                    if ((flags & 0x8000000) == 0x8000000)
                        Global.features.BatteryChargeControl = 1;
                    break;
                case 84:
                    flags = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_" + command.ToString(), null);

                    // The word for 84 is only used when SupportMSHybrid_dGPUSwicth is already
                    // true. Bit 0x100000 of command 122 sets that flag, so reading 122 before 84
                    // lets that bit enable this branch.
                    if (Global.features.SupportMSHybrid_dGPUSwicth)
                    {
                        // Any nonzero word maps to "1", and the raw number is also saved as a
                        // decimal string.
                        if (flags == 0)
                            Global.features.WMI_84_GPUSwicth = "0";
                        else
                            Global.features.WMI_84_GPUSwicth = "1";
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "GPUSwicthStatus", flags.ToString());
                    }
                    break;

                case 122:
                    // Each feature below reads one bit. For example, flags 0x13 turns on
                    // FanSpeedSupport, SupportGamingGroup and CustomFanSupport and turns the other
                    // two-way flags in this group off.
                    flags = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_" + command.ToString(), null);
                    if ((flags & 0x00000001) == 0x00000001)
                        Global.features.FanSpeedSupport = true;
                    else
                        Global.features.FanSpeedSupport = false;
                    if ((flags & 0x00000002) == 0x00000002)
                        Global.features.SupportGamingGroup = true;
                    else
                        Global.features.SupportGamingGroup = false;
                    if ((flags & 0x00000004) == 0x00000004)
                        Global.features.Support3dHeadphone = true;
                    else
                        Global.features.Support3dHeadphone = false;
                    if ((flags & 0x00000008) == 0x00000008)
                        Global.features.SupportTpColor = true;
                    else
                        Global.features.SupportTpColor = false;
                    if ((flags & 0x00000010) == 0x00000010)
                        Global.features.CustomFanSupport = true;
                    else
                        Global.features.CustomFanSupport = false;
                    if ((flags & 0x00000020) == 0x00000020)
                        Global.features.WakeUpLanSupport = true;
                    else
                        Global.features.WakeUpLanSupport = false;
                    if ((flags & 0x00000040) == 0x00000040)
                        Global.features.SupportCheckNotAirplaneOsd = true;
                    if ((flags & 0x00000100) == 0x00000100)
                        Global.features.SupportUsbHubReset = true;
                    else
                        Global.features.SupportUsbHubReset = false;
                    if ((flags & 0x00000200) == 0x00000200)
                        Global.features.SupportBootChangeCPUVoltage = true;
                    // PCIe_ssd is stored as the string "1" or "0", not as a DWORD.
                    if ((flags & 0x00000400) == 0x00000400)
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "PCIe_ssd", @"1");
                    else
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "PCIe_ssd", @"0");
                    // This assignment comes after the one from bit 0x8, so bit 0x800 alone decides
                    // SupportTpColor when this case finishes.
                    if ((flags & 0x00000800) == 0x00000800)
                        Global.features.SupportTpColor = true;
                    else
                        Global.features.SupportTpColor = false;
                    if ((flags & 0x00001000) == 0x00001000)
                        Global.features.SupportLightbar = true;
                    else
                        Global.features.SupportLightbar = false;
                    if ((flags & 0x00002000) == 0x00002000)
                        Global.features.Need3gSolution = true;
                    else
                        Global.features.Need3gSolution = false;
                    if ((flags & 0x00008000) == 0x00008000)
                        Global.features.SupportFanLess = true;
                    else
                        Global.features.SupportFanLess = false;
                    // A set bit 0x10000 clears FanExists; a cleared bit leaves it as it was.
                    if ((flags & 0x00010000) == 0x00010000)
                        Global.features.FanExists = false;
                    if ((flags & 0x00020000) == 0x00020000)
                        Global.features.SupportTpSmbios = true;
                    if ((flags & 0x00040000) == 0x00040000)
                        Global.features.SupportLogoColor = true;
                    if ((flags & 0x00080000) == 0x00080000)
                        Global.features.SupportWmi3dHp = true;
                    if ((flags & 0x00100000) == 0x00100000)
                        Global.features.SupportMSHybrid_dGPUSwicth = true;
                    if ((flags & 0x00200000) == 0x00200000)
                        Global.features.SupportEthernetLED = true;
                    if ((flags & 0x00400000) == 0x00400000)
                        Global.features.SupportEss = true;
                    if ((flags & 0x00800000) == 0x00800000)
                        Global.features.SupportCPUOC = true;
                    if ((flags & 0x01000000) == 0x01000000)
                        Global.features.SupportXMP = true;
                    else
                        Global.features.SupportXMP = false;
                    // The shift-and-mask form tests single bits 26, 27 and 28, the same as the
                    // masks 0x4000000, 0x8000000 and 0x10000000.
                    if (((flags >> 26) & 0x01) == 0x01)
                        Global.features.SupportGPUOC_WMI = 1;
                    else
                        Global.features.SupportGPUOC_WMI = 0;
                    if (((flags >> 27) & 0x01) == 0x01)
                        Global.features.SupportGPUcustom_WMI = 1;
                    else
                        Global.features.SupportGPUcustom_WMI = 0;
                    if (((flags >> 28) & 0x01) == 0x01)
                        Global.features.SupportKBLEDsleep_WMI = 1;
                    else
                        Global.features.SupportKBLEDsleep_WMI = 0;
                    // Bit 0x40000000 is saved as a bool; Registry.SetValue stores a bool as its
                    // string form, "True" or "False".
                    if ((flags & 0x40000000) == 0x40000000)
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "SupportHW_P_state", true);
                    else
                        Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\", "SupportHW_P_state", false);
                    break;
            }
        }

        /// <summary>
        /// Writes data for command. The number picks a method name, data goes in as its decimal
        /// string in the Data input, and Data1 of the output is parsed into the return value. After
        /// a successful call the original data, not the result, is forwarded as four bytes. Only
        /// ManagementException is caught and turned into 0, so 0 can mean either a returned zero or
        /// a failure.
        /// </summary>
        public int SetWMI(int command, uint data)
        {
            string CmdMethod = null;
            string data1 = data.ToString();


            DebugLog.WriteDbgLog2Outlog("SetWMI: " + command.ToString() + " ,Data: " + data.ToString());
            try
            {
                // Unlisted commands leave CmdMethod null; 92 and 93 call the same method.
                switch (command)
                {

                    case 19:
                        CmdMethod = "SetAirplaneOsd";
                        break;
                    case 21:
                        CmdMethod = "SetTenKey";
                        break;
                    case 26:
                        CmdMethod = "ResetUsbHub";
                        break;
                    case 27:
                        CmdMethod = "SetEmailLEDOFF";
                        break;
                    case 28:
                        CmdMethod = "SetEmailLEDON";
                        break;
                    case 29:
                        CmdMethod = "SetCPUPerformance";
                        break;
                    case 30:
                        CmdMethod = "SetCPUFANControl";
                        break;
                    case 31:
                        CmdMethod = "SetLCDAutoDimmer";
                        break;
                    case 32:
                        CmdMethod = "SetWLan";
                        break;

                    case 33:
                        CmdMethod = "SetBT";
                        break;
                    case 34:
                        CmdMethod = "SetCamera";
                        break;

                    case 38:
                        CmdMethod = "SetGPIO12";
                        break;
                    case 39:
                        CmdMethod = "SetWhiteLedKB";
                        break;
                    case 40:
                        CmdMethod = "SetYearMonth";
                        break;
                    case 41:
                        CmdMethod = "SetDayHour";
                        break;
                    case 42:
                        CmdMethod = "SetTP";
                        break;


                    case 43:
                        CmdMethod = "SetupRotationdegree";
                        break;
                    case 44:
                        CmdMethod = "ReturnHDTemp";
                        break;
                    case 45:
                        CmdMethod = "ReturnPopupMode";
                        break;
                    case 46:
                        CmdMethod = "SetRFID";
                        break;
                    case 47:
                        CmdMethod = "SetGPS";
                        break;
                    case 48:
                        CmdMethod = "SetBarCode";
                        break;
                    case 49:
                        CmdMethod = "SetVolumeLED";
                        break;
                    case 75:
                        CmdMethod = "SetXPBrightness";
                        break;
                    case 76:
                        CmdMethod = "Set3G";
                        break;
                    case 77:
                        CmdMethod = "SetColorKey";
                        break;
                    case 78:
                        CmdMethod = "SetSensor";
                        break;
                    case 79:
                        CmdMethod = "SetEnergyStar";
                        break;
                    case 85:
                        CmdMethod = "SetOS";
                        break;
                    case 86:
                        CmdMethod = "SetNVIDIA";
                        break;                    
                    case 87:
                        CmdMethod = "SetMuteButton";
                        break;
                    case 88:
                        CmdMethod = "SetDocking";
                        break;
                    case 89:
                        CmdMethod = "SetMenu";
                        break;
                    case 90:
                        CmdMethod = "EmulatedButton";
                        break;
                    case 91:
                        CmdMethod = "USB";
                        break;
                    case 92:
                        CmdMethod = "SetBrightnessLevel";
                        break;
                    case 93:
                        CmdMethod = "SetBrightnessLevel";
                        break;
                    case 94:
                        CmdMethod = "SetBacklightOff";
                        break;
                    case 103:
                        CmdMethod = "SetKBLED";
                        break;
                    case 104:
                        CmdMethod = "SetFanDuty";
                        break;
                    case 105:
                        CmdMethod = "SetFanAutoDuty";
                        break;
                    case 106:
                        CmdMethod = "SetECResumerTimer";
                        break;
                    case 107:
                        CmdMethod = "SetH2RAMIndex";
                        break;
                    case 108:
                        CmdMethod = "SetCCDLED";
                        break;
                    case 116:
                        CmdMethod = "TalkECVolume";
                        break;
                    case 117:
                        CmdMethod = "WritetH2RAM";
                        break;
                    case 118:
                        CmdMethod = "TalkECTime";
                        break;
                    case 120:
                        CmdMethod = "TalkBIOS3G";
                        break;
                    case 121:
                        CmdMethod = "SystemControlFunction";
                        break;

                }


                ManagementBaseObject inParams = classInstance.GetMethodParameters(CmdMethod);
                // Passed as a string, so data 4096 becomes "4096".
                inParams["Data"] = data1;
                ManagementBaseObject outParams = classInstance.InvokeMethod(CmdMethod, inParams, null);
                // A FormatException or OverflowException from this parse is not handled by the
                // ManagementException catch, so it reaches the caller.
                int result = System.Convert.ToInt32(outParams["Data1"].ToString());
                byte[] numbers8 = BitConverter.GetBytes(data);
                Global.features.SendMessageToCC(2, command, numbers8);
                return result;
            }
            catch (ManagementException e)
            {
                DebugLog.WriteDbgLog2Outlog("An error occurred while trying to execute the WMI method: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Packs an 8-bit sub-command into the top byte of data and sends it through SetKBLED or
        /// SystemControlFunction. Unlike the other overload, it neither logs the call nor forwards
        /// anything through SendMessageToCC.
        /// </summary>
        public int SetWMI(int command, int SubCommand, uint data)
        {
            string CmdMethod = null;
            // SubCommand 2 and data 0x10 give 0x02000010 = 33554448. Because this is an addition,
            // data above 0xFFFFFF carries into the sub-command byte, and a sum above uint.MaxValue
            // wraps in the default unchecked context.
            data = ((uint)SubCommand << 24) + data;
            string data1 = data.ToString();

            try
            {
                switch (command)
                {
                    case 103:
                        CmdMethod = "SetKBLED";
                        break;
                    case 121:
                        CmdMethod = "SystemControlFunction";
                        break;

                }

                ManagementBaseObject inParams = classInstance.GetMethodParameters(CmdMethod);
                inParams["Data"] = data1;
                ManagementBaseObject outParams = classInstance.InvokeMethod(CmdMethod, inParams, null);
                int result = System.Convert.ToInt32(outParams["Data1"].ToString());
                return result;
            }
            catch (ManagementException e)
            {
                DebugLog.WriteDbgLog2Outlog("An error occurred while trying to execute the WMI method: " + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Reads a byte package for command 2, 12 or 13. The Data output is an embedded object
        /// whose bytes property holds the array; the array is stored as binary under the value name
        /// key and forwarded as it came. Returns 0 on success and -1 after a logged
        /// ManagementException; other exceptions, such as one from a null Data, propagate.
        /// </summary>
        public int GetWMIPackage(int command, string key)
        {
            string CmdMethod = null;
            try
            {
                switch (command)
                {
                    case 2:
                        CmdMethod = "Package1";
                        break;

                    case 12:
                        CmdMethod = "GetECLiveInfo";
                        break;
                    case 13:
                        CmdMethod = "PackageReadEC";
                        break;
                }
                ManagementBaseObject outParams = classInstance.InvokeMethod(CmdMethod, null, null);
                byte[] numbers = (byte[])((ManagementBaseObject)outParams["Data"]).GetPropertyValue("bytes");
                // A byte[] value makes Registry.SetValue write REG_BINARY, which is the form
                // WMI_14 casts back to byte[] for its own key.
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", key, numbers);
                Global.features.SendMessageToCC(2, command, numbers);
            }
            catch (ManagementException e)
            {
                DebugLog.WriteDbgLog2Outlog("An error occurred while trying to execute the WMI method: " + e.Message);
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Writes a byte package; only command 14 is mapped. The bytes are saved under key before
        /// the call, so the registry holds them even when the invoke then fails. The return value
        /// is the Data output narrowed to Int16 and widened back to int, or -1 after a logged
        /// ManagementException.
        /// </summary>
        public int SetWMIPackage(int command, string key, byte[] Byte)
        {
            string CmdMethod = null;
            try
            {
                switch (command)
                {
                    case 14:
                        CmdMethod = "PackageWriteEC";
                        break;
                }
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", key, Byte);

                ManagementBaseObject inParams = classInstance.GetMethodParameters(CmdMethod);
                inParams["Bytes"] = Byte;
                ManagementBaseObject outParams = classInstance.InvokeMethod(CmdMethod, inParams, null);
                return System.Convert.ToInt16(outParams["Data"]);
            }
            catch (ManagementException e)
            {
                DebugLog.WriteDbgLog2Outlog("An error occurred while trying to execute the WMI method: " + e.Message);
                return -1;
            }
        }
        /// <summary>
        /// Re-sends the last bytes stored under WMI_14 and keeps the status in the result field. If
        /// the value is absent, GetValue returns null and that null is passed on to SetWMIPackage.
        /// </summary>
        public int WMI_14()
        {
            byte[] numbers2 = (byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\wmi", "WMI_14", null);
            result = SetWMIPackage(14, "WMI_14", numbers2);
            return result;
        }

        [DllImport("Kernel32.dll")]
        static extern bool Wow64EnableWow64FsRedirection(bool Wow64FsEnableRedirection);
        /// <summary>
        /// Starts an executable, with an optional argument string after the first caret:
        /// "tool.exe^/s /q" runs tool.exe with "/s /q". FindFile locates the file, redirection
        /// stays off while Start resolves the path, and the runas verb asks the shell to start the
        /// program elevated. Returns true only when a process was started; a declined elevation
        /// prompt or any other start error is logged and yields false.
        /// </summary>
        public bool ExecuteProcess(string exe)
        {
            string argument = "";
            string processName = "";
            string path = "";
            bool result = false;
            try
            {
                if (exe.Contains("^"))
                {
                    int k = exe.IndexOf("^");
                    argument = exe.Substring(k + 1, exe.Length - k - 1);
                    processName = exe.Substring(0, k);
                }
                else
                    processName = exe;

                // When the file is not found, nothing is started and result stays false.
                if (FindFile(processName, out path))
                {


                    Wow64EnableWow64FsRedirection(false);

                    Process p = new Process();
                    p.StartInfo.FileName = path;
                    if (argument != "")
                        p.StartInfo.Arguments = argument;
                    p.StartInfo.CreateNoWindow = true;
                    // The Verb is only honoured when UseShellExecute is true, which is why both
                    // are set.
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.Verb = "runas";
                    p.Start();
                    // Close releases this Process object's handle without waiting for or stopping
                    // the started program.
                    p.Close();

                    Wow64EnableWow64FsRedirection(true);
                    result = true;
                }
                else
                    result = false;
            }
            catch (Exception ex)
            {
                DebugLog.WriteDbgLog2Outlog(ex.Message);
            }
            finally
            {
                // Runs on every path, including exceptions and the not-found branch, so
                // redirection is always back on when this method returns.
                Wow64EnableWow64FsRedirection(true);
            }
            return result;

        }
        /// <summary>
        /// Resolves exe to an existing file, trying in order: the string itself when it holds a
        /// backslash, then the assembly directory, the System folder and, on 64-bit Windows, the
        /// 32-bit system folder. Redirection is off while checking, so for a 32-bit process
        /// System32 means the native folder. On success the method returns with redirection still
        /// off and leaves ExecuteProcess to restore it. On a miss or an exception, finalpath is
        /// empty, redirection is restored and false is returned.
        /// </summary>
        private bool FindFile(string exe, out string finalpath)
        {
            finalpath = "";
            try
            {
                Wow64EnableWow64FsRedirection(false);
                if (exe.Contains(@"\"))
                {
                    finalpath = exe;
                    if (System.IO.File.Exists(finalpath)) return true;
                }
                else
                {
                    finalpath = strMyPath + @"\" + exe;
                    if (System.IO.File.Exists(finalpath)) return true;
                    finalpath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\" + exe;
                    if (System.IO.File.Exists(finalpath)) return true;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        finalpath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + @"\" + exe;
                        if (System.IO.File.Exists(finalpath)) return true;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.WriteDbgLog2Outlog(ex.Message);
            }
            Wow64EnableWow64FsRedirection(true);
            finalpath = "";
            return false;
        }
        /// <summary>
        /// Does a read-modify-write of one H2RAM word: it selects Index with SetH2RAMIndex, reads
        /// the current value with GetH2RAMData, computes a new value and writes it with
        /// WritetH2RAM. The selection must come before the read, because the read returns whatever
        /// the last selected index holds. If the value read is not a valid uint, the method returns
        /// without writing.
        /// </summary>
        public void SetH2RAM(uint Index, uint Data, uint Mask)
        {
            uint OldValue = 0;
            ManagementBaseObject inParams = classInstance.GetMethodParameters("SetH2RAMIndex");
            inParams["Data"] = Index;
            classInstance.InvokeMethod("SetH2RAMIndex", inParams, null);
            ManagementBaseObject outParams = classInstance.InvokeMethod("GetH2RAMData", null, null);

            if (!UInt32.TryParse(outParams["Data"].ToString(), out OldValue)) return;

            uint NewData = 0;
            // With Data zero, Mask is a bit number: OldValue 0xFF with Mask 3 clears bit 3 and
            // gives 0xF7.
            if (Data == 0)
                NewData = OldValue & (~((uint)1 << System.Convert.ToInt32(Mask)));
            else
            {
                // Otherwise Mask is a bit mask of the field to replace: OldValue 0xF0, Mask 0x0F
                // and Data 0x05 keep 0xF0 and OR in 0x05, giving 0xF5. Data itself is not masked,
                // so any of its bits outside Mask are set too.
                uint LeftData;
                Mask = ~Mask;
                LeftData = OldValue & Mask;
                NewData = Data | LeftData;
            }
            inParams = classInstance.GetMethodParameters("WritetH2RAM");
            inParams["Data"] = NewData;
            outParams = classInstance.InvokeMethod("WritetH2RAM", inParams, null);
        }
        /// <summary>
        /// Lists Win32_SoundDevice instances and returns true at the first DeviceID that,
        /// upper-cased, contains FUNC_01, VEN_10EC and DEV_0269 together with either of the two
        /// SUBSYS values. No match, or a ManagementException, gives false.
        /// </summary>
        private static bool IsN250JU()
        {
            try
            {
                var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_SoundDevice");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Convert.ToString turns a null DeviceID into an empty string, so every
                    // Contains test simply fails for that device.
                    var id = Convert.ToString(queryObj["DeviceID"]).ToUpper();
                    if (id.Contains("FUNC_01") && id.Contains("VEN_10EC") && id.Contains("DEV_0269") &&
                        id.Contains("SUBSYS_15582421"))
                    {
                        return true;
                    }
                    else if (id.Contains("FUNC_01") && id.Contains("VEN_10EC") && id.Contains("DEV_0269") &&
                             id.Contains("SUBSYS_15582422"))
                    {
                        return true;
                    }
                }
            }
            catch (ManagementException ex)
            {
                DebugLog.WriteDbgLog2Outlog(ex.Message);
                return false;
            }
            return false;
        }
    }
}
