/*
 * Manages the laptop's device-level settings. The constructor queries a set of WMI functions,
 * builds the fixed Mode profiles and one helper object per hardware feature. The chosen mode is
 * stored as "CurrentMode" under HKEY_CURRENT_USER\Software\ControlCenter2.0. ChangeCurrentMode
 * writes that value, and UpdateCurrentMode reads it back, picks the matching Mode object as
 * current_mode and applies all of its settings. OnFirstRun seeds registry defaults, while OnInit
 * and OnResume rebuild the entertainment profile before calling UpdateCurrentMode. The keyboard
 * methods dispatch to the 3-LED, per-key or white keyboard helper according to Global.features
 * flags, then report the new state through Global.features.SendMessageToCC.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HkeyTray
{
    public class General 
    {

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int RegisterWindowMessage(string lpString);
        [DllImport("user32.dll")]
        static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SendNotifyMessage(int hWnd, int Msg, int wParam, int lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool RtlMoveMemory(byte[] byteArray, uint lpvSource, int cbCopy);
        [DllImport("User32.dll")]
        static extern int SendMessage(int hWnd, int Msg, UInt32 wParam, UInt32 lParam);
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        static extern int SendMessageData(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam); //SendMessageDataStruct
        [DllImport("DataAddress.dll")]
        static extern UInt32 DataAddress(IntPtr data1);

        /// <summary>
        /// HWND_BROADCAST is the Win32 window handle value that addresses a message to every
        /// top-level window.
        /// </summary>
        private const int HWND_BROADCAST = 0xffff;
        private string msgstr;
        private string msgstr1;
        private int msg;
        private int msg1;
        private UInt32 cc_WParam;
        private UInt32 cc_LParam;

        //CC用到的數據結構，用於記錄與窗體通訊的進程信息
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Mirrors the Win32 COPYDATASTRUCT used with WM_COPYDATA, except that lpData is a
            /// 32-bit UInt32 address, the type that DataAddress returns and the type that
            /// SendMessageData passes by reference.
            /// </summary>
            public int dwData;
            public int cbData;
            public UInt32 lpData;
        }

        /// <summary>
        /// CommandType values are the first argument to Global.features.SendMessageToCC; every
        /// keyboard report below sends KB (2).
        /// </summary>
        public enum CommandType : int
        {
            System = 0,
            HKeyTray = 1,
            KB = 2
        }

        public enum MessageType : int
        {
            System = 0,
            Function = 1,
            HotkeyEvent = 2,
            WMI_Execture = 3

        }

        /// <summary>
        /// Holds the last mode that UpdateCurrentMode parsed from the registry; setting the
        /// property alone applies nothing.
        /// </summary>
        private ModeType _CurrentMode;
        public ModeType CurrentMode
        {
            get { return _CurrentMode; }
            set { _CurrentMode = value; }
        }

        /// <summary>
        /// Each field holds one Mode object per profile. The constructor leaves entertainmente_mode
        /// null, and only OnInit, OnResume or Entertainment_Load_Default assign it, so one of them
        /// must run before UpdateCurrentMode meets the entertainment value. current_mode is the
        /// profile that the Set* pass-through methods act on.
        /// </summary>
        public Mode performance_mode;
        public Mode pwrsaving_mode;
        public Mode quiete_mode;
        public Mode entertainmente_mode;
        public Mode default_entertainmente_mode;
        public Mode current_mode;
        public EC myEC;
        public GPU myGPU;
        public LEDPerKey myLEDPerKey;
        public AirplaneMode myAirplaneMode;
        public LedKB myLedKB;
        public WhiteKB myWhiteKB;
        public JackHandle myPhoneJack;
        public Flexikey myFlexikey;
        public PowerNotify pwrNotify;
        /// <summary>
        /// The battery-charge and dGPU WMI queries run only when their feature flags allow. The
        /// constructor never picks a current mode, so UpdateCurrentMode (called from OnInit) must
        /// run before SetMode or any of the other setters.
        /// </summary>
        public General()
        {
            Global.wmi.GetWMI((int)WMIfunction.GetModel);
            Global.wmi.GetWMI((int)WMIfunction.GetBIOSversion);
            Global.wmi.GetWMI((int)WMIfunction.GetEcID);
            Global.wmi.GetWMI((int)WMIfunction.Get_ECIO_Flag);
            Global.wmi.GetWMI((int)WMIfunction.Get_OSD_Offset);
            Global.wmi.GetWMI((int)WMIfunction.Get_Function6_Value);
            Global.wmi.GetWMI((int)WMIfunction.eSPI_NVRAM_Write);
            if (Global.features.BatteryChargeControl == 1)
            {
                Global.wmi.GetWMI((int)WMIfunction.BatteryChargeControl);
            }
            if (Global.features.SupportMSHybrid_dGPUSwicth)
            {
                Global.wmi.GetWMI((int)WMIfunction.SupportMSHybrid_dGPUSwicth);
            }
            Global.features.GarneliaProductName = CallingVariations.GetGarneliaProductName();
            performance_mode = new Mode(Mode.ModeType.performance);
            pwrsaving_mode = new Mode(Mode.ModeType.pwrsaving);
            quiete_mode = new Mode(Mode.ModeType.quiet);
            default_entertainmente_mode = new Mode(Mode.ModeType.def_entertainment);

            //EC
            myEC = new EC();
            myGPU = new GPU();
            myLEDPerKey = new LEDPerKey();
            myAirplaneMode = new AirplaneMode();
            myLedKB = new LedKB();
            myWhiteKB = new WhiteKB();
            myPhoneJack = new JackHandle();
            myFlexikey = new Flexikey();
            //電源事件監測初始化
            pwrNotify = new PowerNotify();
        }

        /// <summary>
        /// Four-byte buffer shared by every keyboard report. Byte 0 names the item: 0x05 for on/off
        /// status, 0x03 for brightness on the 3-LED keyboard, 0x06 for brightness on the per-key
        /// one. Byte 1 carries the value, and bytes 2 and 3 are never written here, so they stay
        /// zero.
        /// </summary>
        public byte[] ByteArray_4 = new byte[4];

        public void ChangeCurrentMode(int value)
        {
            // Any exception, from the parse, the registry write or the mode update, is swallowed,
            // so a failed change silently leaves the previous mode in force.
            try
            {
                // Picking the default profile first copies it over the editable entertainment
                // profile, then stores entertainment in place of the requested value.
                if (value ==(int)ModeType.def_entertainment)
                {
                    Global.myDevice.Entertainment_Load_Default();
                    value = (int)ModeType.entertainment;
                }
                // value is turned into its decimal string and parsed back, so 3 becomes the
                // ModeType whose number is 3. Enum.Parse accepts a number even when no member has
                // it, and in that case UpdateCurrentMode matches no case.
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "CurrentMode", (ModeType)Enum.Parse(typeof(ModeType), value.ToString()));
                UpdateCurrentMode();
            }
            catch
            {

            }
        }

        public void UpdateCurrentMode()
        {
            // When CurrentMode has never been written, the default string "entertainment" is used.
            // Enum.Parse throws on an unrecognised string, and nothing in this method catches it.
            string strCurrentMode = Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "CurrentMode", ModeType.entertainment.ToString()));
            CurrentMode = (ModeType)Enum.Parse(typeof(ModeType), strCurrentMode);
            // A value with no matching case leaves current_mode unchanged, which is still null if
            // no earlier call set it, and SetAll then fails.
            switch (CurrentMode)
            {
                case ModeType.def_entertainment:
                    current_mode = default_entertainmente_mode;
                    break;
                case ModeType.quiet:
                    current_mode = quiete_mode;
                    break;
                case ModeType.pwrsaving:
                    current_mode = pwrsaving_mode;
                    break;
                case ModeType.performance:
                    current_mode = performance_mode;
                    break;
                case ModeType.entertainment:
                    // Unlike the other profiles, which use the objects built in the constructor,
                    // entertainment is reread from the registry before it is applied, so settings
                    // saved there take effect.
                    entertainmente_mode.LoadRegData();
                    current_mode = entertainmente_mode;
                    break;
            }
            DebugLog.WriteDbgLog2Outlog("SetCurrentMode " + CurrentMode.ToString());

            current_mode.SetAll();
        }

        /// <summary>
        /// Replaces the entertainment profile with a fresh copy of the default-entertainment
        /// values, relabels it as entertainment and writes it to the registry, discarding any
        /// changes held in memory.
        /// </summary>
        public void Entertainment_Load_Default()
        {
            entertainmente_mode = new Mode(Mode.ModeType.def_entertainment);
            entertainmente_mode.Name = Mode.ModeType.entertainment;
            entertainmente_mode.Write2Reg();
        }
        /// <summary>
        /// Seeds the registry: each profile writes itself, the entertainment profile is reset to
        /// its defaults, the EC, GPU and keyboard helpers store their first-run values, and the
        /// left Windows key, touchpad and XTU flags are set to 1.
        /// </summary>
        public void OnFirstRun()
        {
            performance_mode.Write2Reg();
            pwrsaving_mode.Write2Reg();
            quiete_mode.Write2Reg();
            default_entertainmente_mode.Write2Reg();
            Entertainment_Load_Default();
            entertainmente_mode.Write2Reg();

            myEC.OnFirstRun();
            myGPU.OnFirstRun();
            myLedKB.OnFirstRun();
            myLEDPerKey.OnFirstRun();
            myWhiteKB.OnFirstRun();

            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "LeftWinKey", 1);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "TouchPad", 1);

            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "SupportXTU", 1);
        }

        public void OnInit()
        {


            // The CPU/GPU overclock check runs only on models that have the system-monitor page.
            if (Global.features.Support_Page_SystemMonitor == 1)
            {
                Global.features.CheckCPU_GPU_OC();

            }
            // Created here so that UpdateCurrentMode, at the end of this method, has an
            // entertainment profile to load.
            entertainmente_mode = new Mode(Mode.ModeType.entertainment);
            myEC.UpdateCurrentFan();
            myLEDPerKey.Init();
            myLedKB.Init();
            myFlexikey.Init();
            myWhiteKB.Init();
            Global.features.NvsrSolutionCheck();
            Global.features.CheckI2C_TP();
            Global.features.GetLock_NVIDIA_clock();
            Global.features.Get_CPU_vcore_reduce();
            // Reapplies the stored left Windows key and touchpad states.
            Global.features.SetLWinKey(Global.features.LeftWinKeys);
            Global.features.SetTouchPad(Global.features.TouchPad);
            Global.features.OpenDiskMonitor();
            Global.features.StartBatterCheck();
            UpdateCurrentMode();
            string targetDirectory = "Software\\ControlCenter2.0\\FA";
            // Passing false means a missing FA subkey raises no error; the delete still throws if
            // that key has subkeys of its own.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(targetDirectory, false);

        }

        public void OnResume()
        {
            // After a resume the model is queried again, the left Windows key state is reapplied
            // and a new entertainment profile is built.
            Global.wmi.GetWMI((int)WMIfunction.GetModel);
            Global.features.SetLWinKey(Global.features.LeftWinKeys);
            entertainmente_mode = new Mode(Mode.ModeType.entertainment);
            // Assigning current_mode before UpdateCurrentMode keeps it non-null even if the stored
            // mode matches no switch case.
            current_mode = entertainmente_mode;
            UpdateCurrentMode();

            myEC.UpdateCurrentFan();
            myLEDPerKey.Resume();
            myLedKB.Init();
            myWhiteKB.Init();
            myAirplaneMode.InitAirPlaneLed();
          
        }
        /// <summary>
        /// These setters forward to current_mode, so UpdateCurrentMode must have run before any of
        /// them is called.
        /// </summary>
        public void SetMode()
        {
            current_mode.SetAll();
        }

        public void SetCCD(int value)
        {
            current_mode.SetCCD(value);
        }

        public void SetAirplaneMode(int value)
        {
            current_mode.SetAirplaneMode(value);
        }

        public void SetKBSleepTimer(int value)
        {
            current_mode.SetKB_Sleep_time(value);
        }

        public void SetHeadPhone(int value)
        {
            current_mode.SetHeadPhone(value);
        }

        public void SetPowerConverationMode()
        {
            current_mode.SetPowerConverationMode();
        }


        public void GetLEDKBData()
        {
            // Sends the 3-LED keyboard data with 3 and 0 as the first two arguments.
            Global.features.SendMessageToCC(3, 0, Global.myDevice.myLedKB.DataToArray());
        }
        public void GetECBatteryLow(bool BATLow)
        {
            pwrNotify.ECBatteryLowAction(BATLow);
        }

        public void SetKBOnOff()
        {
            // Only one keyboard type is handled, and the 3-LED one takes precedence when both
            // flags are set; with neither flag set, nothing happens.
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.SetLEDKBOnOff();
            }
            else if (Global.features.SupportPerkeydKB)
            {
                Global.myDevice.myLEDPerKey.Perkey_SetLedBrightnessAndSpeed();
            }
        }

        public int SetKbStatus()
        {
            // Returns whatever the chosen helper's SetKbStatus reports, or 0 when neither keyboard
            // type is supported.
            int bNeedCC = 0;
            if (Global.features.Support3LedKB)
            {
                bNeedCC = Global.myDevice.myLedKB.SetKbStatus();
                // The 3-LED state is saved before the new status is reported as item 0x05.
                Global.myDevice.myLedKB.WrirteReg();
                ByteArray_4[0] = 0x05;
                ByteArray_4[1] = (byte)Global.myDevice.myLedKB.myKB._iKbStatus;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
            else if (Global.features.SupportPerkeydKB)
            {
                bNeedCC = Global.myDevice.myLEDPerKey.SetKbStatus();
                
                ByteArray_4[0] = 0x05;
                ByteArray_4[1] = Global.myDevice.myLEDPerKey.KBStatus;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
            return bNeedCC;
        }
        public void SetKbBrightness(int value)
        {
            // value is used only on the white keyboard; the 3-LED path ignores it.
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.SetKbBrightness();
            }
            else if (Global.features.Support6WhKb)
            {

                Global.myDevice.myWhiteKB.SetKB_Brightness(value);
            }
        }
        public void SetKbBrightnessDown()
        {
            if (Global.features.Support3LedKB)
            {
                // Forcing the status to 1 and applying it first means a brightness key also
                // switches an unlit 3-LED keyboard on. The new level is then saved and reported as
                // item 0x03, and the byte cast keeps only the low 8 bits.
                Global.myDevice.myLedKB.myKB._iKbStatus = 1;
                Global.myDevice.myLedKB.SetLEDKBOnOff();
                Global.myDevice.myLedKB.SetKbBrightnessDown();
                Global.myDevice.myLedKB.WrirteReg();
                ByteArray_4[0] = 0x03;
                ByteArray_4[1] = (byte)Global.myDevice.myLedKB.myKB._iKbBrightness;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
            else if (Global.features.SupportPerkeydKB)
            {
                // The per-key path sends two reports through the same buffer, brightness (0x06)
                // and then status on (0x05, 1), and also marks the keyboard as on locally.
                Global.myDevice.myLEDPerKey.Perkey_SetKBbrightnessDown();
                ByteArray_4[0] = 0x06;
                ByteArray_4[1] = Global.myDevice.myLEDPerKey.KBbrightness;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
                ByteArray_4[0] = 0x05;
                ByteArray_4[1] = 0x01;
                Global.myDevice.myLEDPerKey.KBStatus = 1;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
        }
        public void SetKbBrightnessUp()
        {
            // Mirrors SetKbBrightnessDown, with the level raised instead of lowered.
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.myKB._iKbStatus = 1;
                Global.myDevice.myLedKB.SetLEDKBOnOff();
                Global.myDevice.myLedKB.SetKbBrightnessUp();
                Global.myDevice.myLedKB.WrirteReg();
                ByteArray_4[0] = 0x03;
                ByteArray_4[1] = (byte)Global.myDevice.myLedKB.myKB._iKbBrightness;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
            else if (Global.features.SupportPerkeydKB)
            {
                Global.myDevice.myLEDPerKey.Perkey_SetKBbrightnessUp();
                ByteArray_4[0] = 0x06;
                ByteArray_4[1] = Global.myDevice.myLEDPerKey.KBbrightness;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
                ByteArray_4[0] = 0x05;
                ByteArray_4[1] = 0x01;
                Global.myDevice.myLEDPerKey.KBStatus = 1;
                Global.features.SendMessageToCC((int)CommandType.KB, 2, ByteArray_4);
            }
        }

        public void SetKB_Mode()
        {
            // Mode changes, like SaveKB below, apply only to the 3-LED keyboard; all other
            // keyboard types are ignored.
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.SetKB_Mode();
            }
        }

        public void SaveKB()
        {
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.WrirteReg();
            }
        }

        public void LoadKbDefault()
        {
            // Restores defaults by rerunning the helper's first-run step and then Init to load
            // them; the white keyboard is not covered.
            if (Global.features.Support3LedKB)
            {
                Global.myDevice.myLedKB.OnFirstRun();
                Global.myDevice.myLedKB.Init();
            }
            else if (Global.features.SupportPerkeydKB)
            {
                Global.myDevice.myLEDPerKey.OnFirstRun();
                Global.myDevice.myLEDPerKey.Init();
            }
        }
    }
}
