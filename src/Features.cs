using System;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Native.DisplaySettings;

namespace HkeyTray
{
    /// <summary>
    /// The platform features decoded from the firmware (Global.features), the settings stored beside
    /// them, and the small actions the tray runs for hotkeys and the control center.
    /// </summary>
    public class Features
    {
        [DllImport("user32.dll")]
        static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        static extern int SendMessageData(int hWnd, int Msg, int wParam, ref General.COPYDATASTRUCT lParam);
        [DllImport("DataAddress.dll")]
        static extern UInt32 DataAddress(IntPtr data1);
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        [DllImport("kernel32.dll")]
        static extern bool Beep(int dwFreq, int dwDuration);

        public bool Adapter230W;
        public bool Audio_UV_LED;
        public int BR_GPU;
        public int BatteryCharge;
        public int BatteryChargeControl;
        // BeepType 1's pattern until the firmware picks one: a 0 interval would make Form1's start throw.
        public int Beep_ON_Time = 1000;
        public int Beep_OFF_Time = 1000;
        public bool CustomFanSupport;
        public string Customer = "";
        public int DefaultPowerConverationMode;
        public int EnergyStar15C;
        // Starts true: the firmware bit can only clear it.
        public bool FanExists = true;
        public bool FanSpeedSupport;
        public string GarneliaProductName = "";
        public bool IsCPU_GPU_OC;
        public int LS_Status;
        public bool LightSensor;
        public bool LoadDefault;
        // Bit 0x1: nbc.exe started by TriggerCheckAPP, 0x2: for the CPU, 0x4: for the GPU.
        public uint NBCStatus;
        public bool NBC_CPU_Running;
        public bool NBC_CPU_Trigger;
        public bool NBC_GPU_Running;
        public bool NBC_GPU_Trigger;
        public bool NVSR_workaround;
        public bool Need3gSolution;
        public bool OCLoadDefault;
        public int PCbeep;
        public int RescanUSBDev;
        public bool SupportBootChangeCPUVoltage;
        public bool SupportCPUOC;
        public bool SupportCheckNotAirplaneOsd;
        public bool SupportEss;
        public bool SupportEthernetLED;
        public bool SupportFanLess;
        public int SupportGPUOC_WMI;
        public int SupportGPUcustom_WMI;
        public bool SupportGamingGroup;
        public bool SupportI2C_TP;
        public int SupportKBLEDsleep_WMI;
        public bool SupportLightbar;
        public bool SupportLogoColor;
        public bool SupportMSHybrid_dGPUSwicth;
        public bool SupportOptionWhiteKB;
        public bool SupportPerkeydKB;
        public bool SupportTpColor;
        public bool SupportTpSmbios;
        public bool SupportUsbHubReset;
        public bool SupportWlanSlideSwitch;
        public bool SupportWmi3dHp;
        public bool SupportXMP;
        public bool SupportXTU_Fan;
        public bool Support3LedKB;
        public bool Support3dHeadphone;
        public bool Support6WhKb;
        public bool SynapticsFix;
        public int TalkBIOS3G;
        public string Tenkey_Status = "";
        public int TouchPadSave;
        public bool USB_Patch;
        public string WMI_84_GPUSwicth = "";
        public int WakeUpLanState;
        public bool WakeUpLanSupport;
        public bool WithDocking;

        public System.Windows.Forms.Timer ESS_Beep;
        public System.Windows.Forms.Timer D3E_Sound_Timer;
        public System.Windows.Forms.Timer Hook_Timer;
        public System.Windows.Forms.Timer DockingTimer;

        private System.Windows.Forms.Timer DiskMonitor;
        // -1: no docking state read yet, so the first tick reports it.
        private int LastDocking = -1;

        /// <summary>
        /// Runs from Global's static initializer: it must not touch Global.myDevice or
        /// Global.features.
        /// </summary>
        public Features()
        {
            // Form1 sets the interval to Beep_ON_Time + Beep_OFF_Time before each start.
            ESS_Beep = new System.Windows.Forms.Timer();
            ESS_Beep.Interval = 2000;
            ESS_Beep.Tick += ESS_Beep_Tick;

            D3E_Sound_Timer = new System.Windows.Forms.Timer();
            D3E_Sound_Timer.Interval = 3000;
            D3E_Sound_Timer.Tick += D3E_Sound_Timer_Tick;

            Hook_Timer = new System.Windows.Forms.Timer();
            Hook_Timer.Interval = 1000;
            Hook_Timer.Tick += Hook_Timer_Tick;

            DockingTimer = new System.Windows.Forms.Timer();
            DockingTimer.Interval = 1000;
            DockingTimer.Tick += DockingTimer_Tick;
        }

        public int Support_Page_SystemMonitor
        {
            get { return Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI", "Support_Page_SystemMonitor", 0)); }
        }

        /// <summary>
        /// DoWMI(122) stores "True" or "False"; a missing value reads as false.
        /// </summary>
        public bool SupportHW_P_state
        {
            get { return Convert.ToBoolean(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "SupportHW_P_state", "False")); }
        }

        /// <summary>
        /// CheckNV_MaxQ stores "True" or "False" on the first run; a missing value reads as false.
        /// </summary>
        public bool Support_MAXQ_FAN
        {
            get { return Convert.ToBoolean(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "Support_MAXQ_FAN", "False")); }
        }

        public int LeftWinKeys
        {
            get { return Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "LeftWinKey", 1) ?? 1); }
        }

        public int TouchPad
        {
            get { return Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "TouchPad", 1) ?? 1); }
            set { Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "TouchPad", value, RegistryValueKind.DWord); }
        }

        /// <summary>
        /// "Win7" for 6.1, "Win8" for 6.2 and later (Windows 10 included), "" for anything older.
        /// </summary>
        public string OSVersion
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                if (v.Major == 6 && v.Minor == 1)
                    return "Win7";
                if (v.Major > 6 || (v.Major == 6 && v.Minor > 1))
                    return "Win8";
                return "";
            }
        }

        private void ESS_Beep_Tick(object sender, EventArgs e)
        {
            Beep(1000, Beep_ON_Time);
        }

        private void D3E_Sound_Timer_Tick(object sender, EventArgs e)
        {
            Beeper();
        }

        private void Hook_Timer_Tick(object sender, EventArgs e)
        {
            Hook_Timer.Enabled = false;
            SetLWinKey(LeftWinKeys);
        }

        private void DockingTimer_Tick(object sender, EventArgs e)
        {
            int docking = CallingVariations.GetDocking();
            if (docking != LastDocking)
            {
                LastDocking = docking;
                Global.wmi.SetWMI(88, (uint)docking);
            }
        }

        private void DiskMonitor_Tick(object sender, EventArgs e)
        {
            // The drive's SMART data: 12-byte attribute entries from offset 2; attribute 194 (0xC2)
            // is the temperature, its first raw byte at entry offset 5. No drive, no report.
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSStorageDriver_ATAPISmartData");
                foreach (ManagementObject drive in searcher.Get())
                {
                    byte[] smart = (byte[])drive["VendorSpecific"];
                    for (int i = 2; i + 12 <= smart.Length; i += 12)
                    {
                        if (smart[i] == 0xC2)
                        {
                            Global.wmi.SetWMI(44, smart[i + 5]);
                            return;
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                DebugLog.WriteDbgLog2Outlog(ex.Message);
            }
        }

        public void ESS_Beep_stop()
        {
            ESS_Beep.Stop();
        }

        public void Beeper()
        {
            Beep(1000, 500);
        }

        /// <summary>
        /// WM_COPYDATA to the control center, the counterpart of Form1.WndProc. Nothing is sent while
        /// its window does not exist.
        /// </summary>
        public void SendMessageToCC(int wParam, int dwData, byte[] data)
        {
            // "ControlCenter" is the control center's window title.
            int hWnd = FindWindow(null, "ControlCenter");
            if (hWnd == 0)
                return;
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                General.COPYDATASTRUCT cds;
                cds.dwData = dwData;
                cds.cbData = data.Length;
                cds.lpData = DataAddress(pin.AddrOfPinnedObject());
                SendMessageData(hWnd, 74, wParam, ref cds); // WM_COPYDATA
            }
            finally
            {
                pin.Free();
            }
        }

        public void SetAirplaneHotkey(int value)
        {
            Global.wmi.SetWMI(19, (uint)value);
        }

        /// <summary>
        /// 1 turns airplane mode on (wireless LAN and Bluetooth off), 0 turns it off.
        /// </summary>
        public void SetAirplaneMode(int value)
        {
            uint radio = value == 1 ? 0u : 1u;
            Global.wmi.SetWMI(32, radio);
            Global.wmi.SetWMI(33, radio);
            // The airplane LED, as AirplaneMode.InitAirPlaneLed sets it.
            Global.wmi.SetWMI(121, 26, (uint)value);
        }

        public void SetCCD(int value)
        {
            Global.wmi.SetWMI(34, (uint)value);
        }

        /// <summary>
        /// value is a Mode.HeadPhoneType.
        /// </summary>
        public void SetHeadPhone(int value)
        {
            if (!Support3dHeadphone)
                return;
            if (SupportWmi3dHp)
            {
                // Sub-command 0x1F: the 3D headphone effect.
                Global.wmi.SetWMI(121, 0x1F, (uint)value);
            }
            else
            {
                // Audio\HeadPhone: the value the audio driver's panel reads.
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\Audio", "HeadPhone", value, RegistryValueKind.DWord);
            }
        }

        public void SetHeadPhone_Mute(bool on)
        {
            CallingVariations.OpenAdu();
            CallingVariations.SetMute(on ? 1 : 0);
            CallingVariations.CloseAdu();
        }

        public void Set3dHpRecovery()
        {
            SetHeadPhone(Global.myDevice.current_mode.HeadPhone);
        }

        public void LaunchRealtekAudio()
        {
            switch (Global.myDevice.myPhoneJack.GetAudioDeviceType())
            {
                case 1:
                    // Realtek HD Audio Manager
                    Global.wmi.ExecuteProcess("RAVCpl64.exe");
                    break;
                case 2:
                    // VIA HD Audio Deck
                    Global.wmi.ExecuteProcess("VDeck.exe");
                    break;
            }
        }

        public void SetKBLEDSleepTimer(int value)
        {
            if (Support3LedKB)
            {
                Global.myDevice.myLedKB.myKB._iKbSleepLEDTimer = value;
                Global.myDevice.myLedKB.SetKBLEDSleepTimer();
            }
            else if (Support6WhKb)
            {
                Global.myDevice.myWhiteKB.myKB._iKbSleepLEDTimer = value;
                Global.myDevice.myWhiteKB.SetKBLEDSleepTimer();
            }
            else if (SupportPerkeydKB)
            {
                // The per-key keyboard's timer, as LedKB.SetKBLEDSleepTimer sends it.
                Global.wmi.SetWMI(121, 0x18, (uint)value);
            }
        }

        /// <summary>
        /// value is a Mode.PowerConverationMode: 0 Performance, 1 EnergyStar, 2 Balanced.
        /// </summary>
        public void SetPowerConverationMode(uint value)
        {
            CallingVariations.SetActivePowerPlan((int)value);
        }

        public void SetTouchPad(int value)
        {
            Global.wmi.SetWMI(42, (uint)value);
            TouchPad = value;
        }

        public void CheckI2C_TP()
        {
            SupportI2C_TP = (Global.wmi.GetWMI(96) & 0x2) == 0x2;
        }

        /// <summary>
        /// The touchpad's state (GetTouchPadState): 1 while it is on.
        /// </summary>
        public bool GetI2C_TP()
        {
            return Global.wmi.GetWMI(9) == 1;
        }

        public void SetI2C_TP(bool on)
        {
            Global.wmi.SetWMI(42, on ? 1u : 0u);
        }

        /// <summary>
        /// 1 enables the left Windows key, 0 disables it.
        /// </summary>
        public void SetLWinKey(int value)
        {
            // Sub-command 0x1B: the left Windows key.
            Global.wmi.SetWMI(121, 0x1B, (uint)value);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "LeftWinKey", value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Toggles a lock key (20 Caps, 145 Scroll, 144 Num Lock) with a key press.
        /// </summary>
        public void SetKBLedIndicator(int vk)
        {
            keybd_event((byte)vk, 0, 0, UIntPtr.Zero);
            keybd_event((byte)vk, 0, 2, UIntPtr.Zero); // KEYEVENTF_KEYUP
        }

        public void SetScreenRotateV()
        {
            // Rotate90 is what Windows calls portrait; Rotate270 is portrait flipped.
            if (DisplayManager.GetCurrentSettings().Orientation == Orientation.Default)
                DisplayManager.RotateScreen(Orientation.Rotate90);
            else
                DisplayManager.RotateScreen(Orientation.Default);
        }

        /// <summary>
        /// 0 hybrid, 1 discrete GPU; the switch takes effect on restart, so this reboots.
        /// </summary>
        public void SetGPUSwitch(int value)
        {
            WMI_84_GPUSwicth = value == 0 ? "0" : "1";
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "GPUSwicthStatus", value.ToString());
            Global.wmi.SetWMI(86, (uint)value);
            DebugLog.WriteDbgLog2Outlog("SetGPUSwitch " + value.ToString() + ", reboot");
            CallingVariations.Reboot();
        }

        public void SetLCD_BackLight(int value)
        {
            Global.wmi.SetWMI(94, (uint)value);
        }

        public void SetFanMode(int mode, int ocMode)
        {
            // Stored first: EC.FanMode's setter reads it when mode is auto.
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC", "FanOCMode", ocMode, RegistryValueKind.DWord);
            Global.myDevice.myEC.SetFanModeNotToCC(mode);
        }

        public void SetMemoryVoltage(int value)
        {
            // Sub-command 0x1D: the memory voltage (XMP).
            Global.wmi.SetWMI(121, 0x1D, (uint)value);
        }

        /// <summary>
        /// A CPU overclock is stored as a non-zero DWORD ControlCenter2.0\CPU\CPU_OC.
        /// </summary>
        public void CheckCPU_GPU_OC()
        {
            GPU gpu = Global.myDevice.myGPU;
            int cpuOC = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\CPU", "CPU_OC", 0));
            IsCPU_GPU_OC = gpu.GPUOC_Freq != 0 || gpu.GPUMOC_Freq != 0 || cpuOC != 0;
        }

        public void CheckNV_MaxQ()
        {
            GPU gpu = Global.myDevice.myGPU;
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "Support_MAXQ_FAN", gpu.GetGPU_Info() == 0 && gpu.GPUName != null && gpu.GPUName.Contains("Max-Q"));
        }

        public void LockGPUBase()
        {
            GPU gpu = Global.myDevice.myGPU;
            gpu.Set_NVIDIA_Lock_Frequency(gpu.NVBaseClock);
            gpu.NVIDAI_Lock_Frequency = gpu.NVBaseClock;
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\GPU", "NVIDIA_Lock_Frequency", gpu.NVBaseClock, RegistryValueKind.DWord);
        }

        public void ReleasrLockGPUBase()
        {
            GPU gpu = Global.myDevice.myGPU;
            gpu.Set_NVIDIA_Lock_Frequency(0);
            gpu.NVIDAI_Lock_Frequency = 0;
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\GPU", "NVIDIA_Lock_Frequency", 0, RegistryValueKind.DWord);
        }

        public void GetLock_NVIDIA_clock()
        {
            GPU gpu = Global.myDevice.myGPU;
            gpu.NVIDAI_Lock_Frequency = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\GPU", "NVIDIA_Lock_Frequency", 0));
            if (gpu.NVIDAI_Lock_Frequency != 0)
                gpu.Set_NVIDIA_Lock_Frequency(gpu.NVIDAI_Lock_Frequency);
        }

        /// <summary>
        /// The offset is stored as DWORD ControlCenter2.0\CPU\CPU_vcore_reduce.
        /// </summary>
        public void Get_CPU_vcore_reduce()
        {
            if (!SupportBootChangeCPUVoltage)
                return;
            int offset = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\CPU", "CPU_vcore_reduce", 0));
            // Sub-command 0x1E: the CPU core-voltage offset.
            Global.wmi.SetWMI(121, 0x1E, (uint)offset);
        }

        /// <summary>
        /// The GPU is not ready yet while GetGPU_Info fails.
        /// </summary>
        public void NvsrSolutionCheck()
        {
            NVSR_workaround = Global.myDevice.myGPU.GetGPU_Info() != 0;
        }

        // nbc.exe arguments: START runs the boost helper, CPU and GPU boost that processor, STOP (as
        // event 103 uses it) ends it.
        public void TriggerCheckAPP()
        {
            if (Global.wmi.ExecuteProcess("nbc.exe^START"))
                NBCStatus |= 0x1;
        }

        public void ReleaseCheckAPP()
        {
            Global.wmi.ExecuteProcess("nbc.exe^STOP");
            NBCStatus &= ~0x1u;
        }

        public void TriggerCheckAPP_New()
        {
            if (NBC_CPU_Trigger)
            {
                NBC_CPU_Trigger = false;
                NBC_CPU_Running = true;
                if (Global.wmi.ExecuteProcess("nbc.exe^CPU"))
                    NBCStatus |= 0x2;
            }
            if (NBC_GPU_Trigger)
            {
                NBC_GPU_Trigger = false;
                NBC_GPU_Running = true;
                if (Global.wmi.ExecuteProcess("nbc.exe^GPU"))
                    NBCStatus |= 0x4;
            }
        }

        /// <summary>
        /// Form1 clears NBC_CPU_Running or NBC_GPU_Running after this.
        /// </summary>
        public void ReleaseCheckAPP_New()
        {
            Global.wmi.ExecuteProcess("nbc.exe^STOP");
            NBCStatus &= ~0x6u;
        }

        public void RunAuxSwitch()
        {
            Global.wmi.ExecuteProcess("AuxSwitch.exe");
        }

        public void SetRescanUSBDev()
        {
            Global.wmi.ExecuteProcess("rescan.exe");
        }

        /// <summary>
        /// Reports the disk temperature to the firmware at its polling time (seconds), when it gives
        /// one.
        /// </summary>
        public void OpenDiskMonitor()
        {
            if (DiskMonitor != null)
                return;
            int seconds = Global.wmi.GetWMI(63);
            if (seconds <= 0)
                return;
            DiskMonitor = new System.Windows.Forms.Timer();
            DiskMonitor.Interval = (int)Math.Min(seconds * 1000L, int.MaxValue);
            DiskMonitor.Tick += DiskMonitor_Tick;
            DiskMonitor.Start();
        }

        public void StartBatterCheck()
        {
            if (BatteryChargeControl == 1)
                BatteryCharge = Global.wmi.GetWMI(119);
        }

        public void SetWakeUpOnLan()
        {
            // Sub-command 0x1C: wake on LAN.
            Global.wmi.SetWMI(121, 0x1C, (uint)WakeUpLanState);
        }
    }
}
