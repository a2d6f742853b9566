/*
 * Runs a hidden tray form that turns hotkey and hardware codes into device actions, on-screen
 * displays (OSD) and notifications to a separate "CC" process. Codes from Global.wmi's custom
 * event go through HandleCustomEvent. WM_COPYDATA requests from other processes arrive in WndProc
 * and ExecMessageCommand routes them to ExecControlCenter, the LED keyboard, or WMI reads and
 * writes. Two WMI watchers follow suspend, resume and shutdown and broadcast a registered window
 * message. Startup runs Form1_Load, then OnInit, then OnStart, and Global.HkeyStatus,
 * Global.myCC_status and several WinForms timers carry the state shared between these paths.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Management;
using System.Media;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HkeyTray
{
    /// <summary>
    /// Hidden form that owns the tray icon and its menu, receives window messages and dispatches
    /// hotkey codes; its state is split between its own fields and the static Global object that
    /// the rest of the program also reads and writes.
    /// </summary>
    public class Form1 : Form
    {
        public enum CommandType
        {
            System,
            HKeyTray,
            KB
        }

        /// <summary>
        /// Managed mirror of the WM_COPYDATA payload header read in WndProc: dwData selects the
        /// command family passed to ExecControlCenter, cbData is the byte count, and lpData is the
        /// address that RtlMoveMemory copies from, held here as a 32-bit uint.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public int dwData;

            public uint cbData;

            public uint lpData;
        }

        /// <summary>
        /// Power broadcast values; SleepWatcher_EventArrived matches the WMI EventType property
        /// against the suspend and resume-from-suspend values, and only those two cases are acted
        /// on.
        /// </summary>
        private const int WM_POWERBROADCAST = 536;

        private const int PBT_APMSUSPEND = 4;

        private const int PBT_APMRESUMESUSPEND = 7;

        private const int PBT_APMRESUMEAUTOMATIC = 18;

        /// <summary>
        /// WMI watcher for Win32_PowerManagementEvent, started in the constructor; its handler runs
        /// on a WMI worker thread, not on the UI thread.
        /// </summary>
        private ManagementEventWatcher sleepWatcher;

        /// <summary>
        /// WMI watcher for Win32_ComputerShutdownEvent; when the event's Type is 1 it stops itself
        /// and sleepWatcher before broadcasting.
        /// </summary>
        private ManagementEventWatcher shutdwonWatcher;

        /// <summary>
        /// Passed as the target window to PostMessage so that the registered message goes to every
        /// top-level window rather than a single one.
        /// </summary>
        private const int HWND_BROADCAST = 65535;

        /// <summary>
        /// Strings handed to RegisterWindowMessage; any process that registers the same string gets
        /// the same message id, which is what lets the broadcasts from the WMI handlers reach other
        /// programs.
        /// </summary>
        private string msgstr;

        private string msgstr1;

        /// <summary>
        /// Registered message id broadcast on sleep, resume and shutdown; the lParam is 0 or 1 for
        /// shutdown events and the power event type for sleep and resume.
        /// </summary>
        private int GarneliaMsg_HkeyTray;

        private int GarneliaMsg_ControlCenter;

        /// <summary>
        /// One OSD window reused by every hotkey case; SetOsdSupport sets its IsSupportOSD flag.
        /// </summary>
        private OsdForm osd = new OsdForm();

        private uint cc_LParam;

        /// <summary>
        /// Filled on lid code 192 by GetNtPowerInformation; only AcOnLine is read, to choose
        /// between the AC and DC lid actions.
        /// </summary>
        private CallingVariations.NtPowerInformation SYSData;

        private bool ACTION = false;

        /// <summary>
        /// Lid-close actions read for the active power plan: 1 suspends, 2 hibernates, 3 calls
        /// MySystemShutDown(2), and any other value does nothing.
        /// </summary>
        private int LIDACTIONAC;

        private int LIDACTIONDC;

        private byte PowerPlan;

        /// <summary>
        /// Upper bits of a beep code (code &gt;&gt; 8), which select the on and off timing in
        /// HandleCustomEvent.
        /// </summary>
        private uint BeepType;

        private int Beep_ON_Time;

        private int Beep_OFF_Time;

        /// <summary>
        /// Id of the registered "GarneliaMsg" message; it stays 0 until PhoneJackDetect registers
        /// it, and WndProc tests for 0 so no jack message is handled before then.
        /// </summary>
        private int GarneliaJackEvent;

        /// <summary>
        /// Remaining GPU readiness attempts for NVIDIA_OnInit; each failure takes one off and the
        /// retry timer is restarted only while the count is nonzero, so at most five attempts are
        /// made.
        /// </summary>
        private int Check_NVReady_count = 5;

        private const int WM_KEYDOWN = 256;

        private const int WM_KEYUP = 257;

        private const int WM_SYSKEYDOWN = 260;

        private Keys lastKeyPressed;

        /// <summary>
        /// Starts at 1 and gates the loading of GPU overclock settings in NVIDIA_OnInit.
        /// </summary>
        private int SupportGPUOC = 1;

        private int SupportGPUcustom;

        private bool OCLoadDefault;

        /// <summary>
        /// Set in SetupMenuItem to ComboKeysMenu.Items and walked there to find the item whose tag
        /// matches the stored language.
        /// </summary>
        private ToolStripItemCollection menuItems;

        /// <summary>
        /// Owns the timers, the tray icon and the menu created in InitializeComponent, so Dispose
        /// releases them together.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Returns the same id to every process that registers the same string, which makes the ids
        /// usable across processes.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SendNotifyMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SendMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool PostMessage(int hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Copies cbData bytes from a raw address into a managed array; WndProc uses it to pull the
        /// WM_COPYDATA payload out of the sender's buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RtlMoveMemory(byte[] byteArray, uint lpvSource, uint cbCopy);

        [DllImport("DataAddress.dll", EntryPoint = "DataAddress")]
        private static extern uint DataAddress(IntPtr data1);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// INI readers used by ReadOemIni on oem.ini in the startup folder; when a key is absent
        /// the supplied default comes back, and ReadOemIni passes "null" so it can detect that
        /// case.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileSection(string lpAppName, byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// Polled in Form1_Load with "Shell_TrayWnd" to wait until the taskbar window exists before
        /// the tray icon and menu are set up.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Ticks every 2000 ms once started; ControlCenter command 12 starts it and command 13
        /// stops it, and each tick refreshes live EC data.
        /// </summary>
        private System.Windows.Forms.Timer UpdateLiveInfo;

        /// <summary>
        /// One-shot 60000 ms retry for NVIDIA_OnInit while the GPU is not ready.
        /// </summary>
        private System.Windows.Forms.Timer Check_NVReady;

        private NotifyIcon notifyIcon1;

        /// <summary>
        /// One-shot check of the XTU service; InitializeComponent sets no Interval for it, so its
        /// first tick comes after the WinForms default of 100 ms, and later retries use 5000 ms.
        /// </summary>
        private System.Windows.Forms.Timer Check_XTU_Service;

        /// <summary>
        /// One-shot 30000 ms timer started after cc.exe is launched; its tick settles
        /// Global.myCC_status to open or close by checking whether a "CC" process exists.
        /// </summary>
        private System.Windows.Forms.Timer CheckCCStatus;

        /// <summary>
        /// Tray context menu holding seventeen language items, a separator, the OSD toggle and the
        /// keyboard option, in that order; lang_click depends on the language items coming first.
        /// </summary>
        private ContextMenuStrip ComboKeysMenu;

        private ToolStripMenuItem en_us;

        private ToolStripMenuItem en_gb;

        private ToolStripMenuItem zh_tw;

        private ToolStripMenuItem zh_cn;

        private ToolStripMenuItem fr_fr;

        private ToolStripMenuItem fr_ca;

        private ToolStripMenuItem de;

        private ToolStripMenuItem it;

        private ToolStripMenuItem ja;

        private ToolStripMenuItem pt_pt;

        private ToolStripMenuItem pt_br;

        private ToolStripMenuItem es;

        private ToolStripMenuItem ko;

        private ToolStripMenuItem tr_tr;

        private ToolStripMenuItem th_th;

        private ToolStripMenuItem vi_vn;

        private ToolStripMenuItem ru_ru;

        private ToolStripSeparator toolStripMenuItem1;

        /// <summary>
        /// Its check mark mirrors the stored ShowOSD value; SetOsdSupport is the only code here
        /// that sets it.
        /// </summary>
        private ToolStripMenuItem oSDToolStripMenuItem1;

        /// <summary>
        /// Shown by OnInit only when the white keyboard option is supported.
        /// </summary>
        private ToolStripMenuItem KeyboardOptionToolStripMenuItem;

        /// <summary>
        /// The message ids are registered before the watchers start because the watcher handlers
        /// post GarneliaMsg_HkeyTray; both watchers run from construction, before Form1_Load, so a
        /// power event can be handled before initialization has finished.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            msgstr = "GarneliaMsg_HkeyTray";
            GarneliaMsg_HkeyTray = RegisterWindowMessage(msgstr);
            msgstr1 = "GarneliaMsg_ControlCenter";
            GarneliaMsg_ControlCenter = RegisterWindowMessage(msgstr1);
            WqlEventQuery query = new WqlEventQuery("Win32_PowerManagementEvent");
            sleepWatcher = new ManagementEventWatcher(query);
            sleepWatcher.EventArrived += SleepWatcher_EventArrived;
            sleepWatcher.Start();
            WqlEventQuery query1 = new WqlEventQuery("Win32_ComputerShutdownEvent");
            shutdwonWatcher = new ManagementEventWatcher(query1);
            shutdwonWatcher.EventArrived += shutdwonWatcher_EventArrived;
            shutdwonWatcher.Start();
        }

        /// <summary>
        /// Handles each code raised by Global.wmi.RaiseCustomEvent, which OnStart subscribes. The
        /// whole switch is marshalled to the UI thread with Invoke, so the raising thread waits
        /// until the case finishes, including any Sleep or modal message box inside it. A code that
        /// matches no case is ignored.
        /// </summary>
        private void HandleCustomEvent(object sender, WMI.CustomEventArgs e)
        {
            Invoke(new MethodInvoker(delegate
            {
                Console.WriteLine(e.Message);
                // The code's four little-endian bytes become the scratch buffer for
                // SendMessageToCC; cases overwrite bytes 0 and 1, and bytes 2 and 3 keep the
                // code's upper bytes. For code 199 the buffer starts as [199, 0, 0, 0] and is sent
                // as [9, 0, 0, 0].
                byte[] array = BitConverter.GetBytes(Convert.ToInt32(e.Message));
                switch (Convert.ToInt32(e.Message))
                {
                    case 192:
                        // The active plan's AC and DC lid actions are read again on every lid
                        // event, so a changed power setting applies without a restart; on battery
                        // with LIDACTIONDC equal to 2, for example, the machine hibernates.
                        SYSData = CallingVariations.GetNtPowerInformation();
                        PowerPlan = CallingVariations.GetActivePowerPlan();
                        LIDACTIONAC = CallingVariations.GetLIDACTIONAC(PowerPlan);
                        LIDACTIONDC = CallingVariations.GetLIDACTIONDC(PowerPlan);
                        // AcOnLine equal to 1 selects the AC action; any other value falls through
                        // to the DC branch.
                        if (SYSData.AcOnLine == 1)
                        {
                            if (LIDACTIONAC == 1)
                            {
                                ACTION = false;
                                Application.SetSuspendState(PowerState.Suspend, force: false, disableWakeEvent: false);
                            }
                            else if (LIDACTIONAC == 2)
                            {
                                ACTION = false;
                                Application.SetSuspendState(PowerState.Hibernate, force: false, disableWakeEvent: false);
                            }
                            else if (LIDACTIONAC == 3)
                            {
                                CallingVariations.MySystemShutDown(2);
                            }
                        }
                        else if (LIDACTIONDC == 1)
                        {
                            Application.SetSuspendState(PowerState.Suspend, force: false, disableWakeEvent: false);
                        }
                        else if (LIDACTIONDC == 2)
                        {
                            ACTION = false;
                            Application.SetSuspendState(PowerState.Hibernate, force: false, disableWakeEvent: false);
                        }
                        else if (LIDACTIONDC == 3)
                        {
                            ACTION = false;
                            CallingVariations.MySystemShutDown(2);
                        }
                        break;
                    case 103:
                        {
                            // Every running nbc process is killed, with one retry if the first
                            // Kill throws, before NBC1.exe is launched and "nbc.exe STOP" is run.
                            Process[] nbcProcesses = Process.GetProcessesByName("nbc");
                            foreach (Process process in nbcProcesses)
                            {
                                Process nbcProcess = Process.GetProcessById(process.Id);
                                try
                                {
                                    nbcProcess.Kill();
                                }
                                catch
                                {
                                    nbcProcess.Kill();
                                }
                            }
                            // RunEXE starts nothing if an "NBC1" process already exists.
                            RunEXE("NBC1.exe", "0");
                            // Started directly rather than through RunEXE, so it is launched
                            // without checking for a running nbc process.
                            Process nbcStop = new Process
                            {
                                StartInfo =
                                {
                                    FileName = "nbc.exe",
                                    Arguments = "STOP",
                                    CreateNoWindow = true,
                                    UseShellExecute = false
                                }
                            };
                            nbcStop.Start();
                            nbcStop.Close();
                            break;
                        }
                    case 104:
                        Global.features.TriggerCheckAPP();
                        break;
                    case 105:
                        Global.features.ReleaseCheckAPP();
                        break;
                    case 81:
                        Global.features.LockGPUBase();
                        break;
                    case 82:
                        Global.features.ReleasrLockGPUBase();
                        break;
                    case 84:
                        Global.features.RunAuxSwitch();
                        break;
                    case 111:
                        // The CPU and GPU NBC paths exclude each other: codes 111 and 80 are
                        // ignored while the GPU side is running, and codes 109 and 110 while the
                        // CPU side is.
                        if (Global.features.NBC_GPU_Running)
                        {
                            break;
                        }
                        Global.features.NBC_CPU_Trigger = true;
                        Global.features.TriggerCheckAPP_New();
                        break;
                    case 80:
                        if (Global.features.NBC_GPU_Running)
                        {
                            break;
                        }
                        Global.features.ReleaseCheckAPP_New();
                        Global.features.NBC_CPU_Running = false;
                        DebugLog.WriteDbgLog2Outlog("Release CPU NBC");
                        break;
                    case 109:
                        if (Global.features.NBC_CPU_Running)
                        {
                            break;
                        }
                        Global.features.NBC_GPU_Trigger = true;
                        Global.features.TriggerCheckAPP_New();
                        break;
                    case 110:
                        if (Global.features.NBC_CPU_Running)
                        {
                            break;
                        }
                        Global.features.ReleaseCheckAPP_New();
                        Global.features.NBC_GPU_Running = false;
                        DebugLog.WriteDbgLog2Outlog("Release GPU NBC");
                        break;
                    case 108:
                        RunEXE("rescan.exe", "");
                        break;
                    case 116:
                    case 117:
                        // Codes 116 and 117 do the same thing, and only when logo colour is
                        // supported.
                        if (Global.features.SupportLogoColor)
                        {
                            Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.logo);
                        }
                        break;
                    case 123:
                        {
                            // Combo-key toggle, acted on only when the system-monitor page flag is
                            // nonzero. If either registry value is "1" both are turned off,
                            // otherwise both are turned on, so one on and one off resolves to off.
                            if (Global.features.Support_Page_SystemMonitor == 0)
                            {
                                break;
                            }
                            string kbEnable = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ComboKey\\", "KbEnable", "0"));
                            string mouseEnable = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ComboKey\\", "MouseEnable", "0"));
                            int comboKeyState = 0;
                            if (kbEnable == "1" || mouseEnable == "1")
                            {
                                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ComboKey", "KbEnable", "0");
                                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ComboKey", "MouseEnable", "0");
                                comboKeyState = 0;
                            }
                            else
                            {
                                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ComboKey", "KbEnable", "1");
                                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ComboKey", "MouseEnable", "1");
                                comboKeyState = 1;
                            }
                            Thread.Sleep(300);
                            try
                            {
                                // This delegate already runs on the UI thread, so the inner Invoke
                                // runs synchronously.
                                Invoke(new MethodInvoker(delegate
                                {
                                    if (comboKeyState == 0)
                                    {
                                        osd.ShowOsd(OsdForm.OsdImage.osd_combo_off);
                                    }
                                    else
                                    {
                                        osd.ShowOsd(OsdForm.OsdImage.osd_combo_on);
                                    }
                                }));
                                // Sends [6, state, 0, 0] to CC, since code 123 has zero upper
                                // bytes, then passes the same state as the argument to stkey.exe
                                // if that file exists next to the executable.
                                array[0] = 6;
                                array[1] = (byte)comboKeyState;
                                Global.features.SendMessageToCC(2, 1, array);
                                string stkeyPath = Application.StartupPath + "\\stkey.exe";
                                if (File.Exists(stkeyPath))
                                {
                                    Process stkey = new Process
                                    {
                                        StartInfo =
                                        {
                                            FileName = stkeyPath,
                                            Arguments = comboKeyState.ToString(),
                                            CreateNoWindow = true,
                                            UseShellExecute = false
                                        }
                                    };
                                    stkey.Start();
                                    stkey.Close();
                                }
                            }
                            catch
                            {
                                // Any failure while showing the OSD, notifying CC or launching
                                // stkey.exe ends this case quietly.
                                return;
                            }
                            break;
                        }
                    case 124:
                        Global.features.SetScreenRotateV();
                        break;
                    case 131:
                        // CC toggle guarded by the loading state, so presses made while a launch
                        // or close is in progress are ignored. When open, every "CC" process is
                        // closed with up to 3000 ms wait each; when closed, cc.exe is launched
                        // with argument "3" and CheckCCStatus is started to settle the status
                        // later.
                        if (Global.myCC_status == Global.CC_status.loading)
                        {
                            break;
                        }
                        if (Global.myCC_status == Global.CC_status.open)
                        {
                            Global.myCC_status = Global.CC_status.loading;
                            Process[] ccProcesses = Process.GetProcessesByName("CC");
                            for (int i = 0; i < ccProcesses.Length; i++)
                            {
                                Process cc = Process.GetProcessById(ccProcesses[i].Id);
                                cc.CloseMainWindow();
                                cc.WaitForExit(3000);
                            }
                            Global.myCC_status = Global.CC_status.close;
                        }
                        else if (Global.myCC_status == Global.CC_status.close)
                        {
                            Global.myCC_status = Global.CC_status.loading;
                            // Whether or not RunEXE actually starts a process, the status moves
                            // from loading to open or close only when CheckCCStatus ticks or CC
                            // reports in.
                            RunEXE("cc.exe", "3");
                            CheckCCStatus.Start();
                        }
                        break;
                    case 132:
                        // Only the "Win7" and "Win8" OS version strings launch anything; any other
                        // value does nothing.
                        if (Global.features.OSVersion == "Win7")
                        {
                            Process backup = new Process
                            {
                                StartInfo =
                                {
                                    FileName = "backup.exe",
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                    RedirectStandardInput = true,
                                    RedirectStandardError = true
                                }
                            };
                            backup.Start();
                            backup.Close();
                        }
                        else if (Global.features.OSVersion == "Win8")
                        {
                            Process recovery = new Process
                            {
                                StartInfo =
                                {
                                    FileName = "control.exe",
                                    Arguments = "/name Microsoft.Recovery"
                                }
                            };
                            recovery.Start();
                            recovery.Close();
                        }
                        break;
                    case 135:
                        osd.ShowOsd(OsdForm.OsdImage.osd_battery_off);
                        Global.features.BatteryCharge = 0;
                        break;
                    case 136:
                        osd.ShowOsd(OsdForm.OsdImage.osd_battery_on);
                        Global.features.BatteryCharge = 1;
                        // MessageBox.Show is modal and runs inside Invoke, so the UI thread and
                        // the waiting caller stay blocked until the user closes it.
                        MessageBox.Show("You should not unplug AC adapter under S4/S5. Otherwise the hot key setting for stop charging will be disabled.");
                        break;
                    case 138:
                        // KBType is read again on every press when the keyboard option is
                        // supported, so a changed value takes effect on the next press; 1 selects
                        // the six-level white keyboard path and anything else turns it off.
                        if (Global.features.SupportOptionWhiteKB)
                        {
                            int kbType = Convert.ToInt16(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBType", 0));
                            if (kbType == 1)
                            {
                                Global.features.Support6WhKb = true;
                            }
                            else
                            {
                                Global.features.Support6WhKb = false;
                            }
                        }
                        if (!Global.features.Support6WhKb)
                        {
                            break;
                        }
                        // Shows the current level on the OSD and forwards [4, brightness] to CC
                        // with dwData 2.
                        osd.ShowWhiteKbfor6(Global.myDevice.myWhiteKB.GetKB_BrightnessNow());
                        array[0] = 4;
                        array[1] = (byte)Global.myDevice.myWhiteKB.myKB._iKbBrightness;
                        Global.features.SendMessageToCC(2, 2, array);
                        break;
                    case 137:
                        // For the LED part toggles (137 and 139 to 142) only byte 0 is set; byte 1
                        // keeps the code's second byte, which is 0 because these codes are below
                        // 256.
                        Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.volume);
                        array[0] = 7;
                        Global.features.SendMessageToCC(2, 2, array);
                        break;
                    case 139:
                        array[0] = 7;
                        Global.features.SendMessageToCC(2, 2, array);
                        Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.left);
                        break;
                    case 140:
                        array[0] = 7;
                        Global.features.SendMessageToCC(2, 2, array);
                        Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.mid);
                        break;
                    case 141:
                        array[0] = 7;
                        Global.features.SendMessageToCC(2, 2, array);
                        Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.right);
                        break;
                    case 142:
                        array[0] = 7;
                        Global.features.SendMessageToCC(2, 2, array);
                        Global.myDevice.myLedKB.SetKbPartToggle(LedKB.KbPart.touchpad);
                        break;
                    case 148:
                        {
                            Process displaySwitch = new Process
                            {
                                StartInfo =
                                {
                                    FileName = "displayswitch.exe",
                                    CreateNoWindow = true,
                                    UseShellExecute = false
                                }
                            };
                            displaySwitch.Start();
                            displaySwitch.Close();
                            // Scans all processes for "DisplaySwitch" and brings the first match's
                            // main window to the front; if it has not started yet, nothing is
                            // focused.
                            Process[] processes = Process.GetProcesses();
                            for (int i = 0; i < processes.Length; i++)
                            {
                                Process process = processes[i];
                                if (process.ProcessName == "DisplaySwitch")
                                {
                                    SetForegroundWindow(process.MainWindowHandle);
                                    break;
                                }
                            }
                            break;
                        }
                    case 129:
                        Global.myDevice.SetKbBrightnessDown();
                        osd.ShowOsd(OsdForm.OsdImage.osd_backlight_low);
                        break;
                    case 130:
                        Global.myDevice.SetKbBrightnessUp();
                        osd.ShowOsd(OsdForm.OsdImage.osd_backlight_high);
                        break;
                    case 158:
                    case 159:
                        // SetKbStatus's return value picks the OSD image: 1 shows on and any other
                        // value shows off.
                        if (Global.myDevice.SetKbStatus() == 1)
                        {
                            osd.ShowOsd(OsdForm.OsdImage.osd_backlight_on);
                        }
                        else
                        {
                            osd.ShowOsd(OsdForm.OsdImage.osd_backlight_off);
                        }
                        break;
                    case 166:
                        osd.ShowOsd(OsdForm.OsdImage.osd_docking_on);
                        break;
                    case 167:
                        osd.ShowOsd(OsdForm.OsdImage.osd_docking_off);
                        break;
                    case 184:
                        osd.ShowOsd(OsdForm.OsdImage.osd_gps_off);
                        break;
                    case 185:
                        osd.ShowOsd(OsdForm.OsdImage.osd_gps_on);
                        break;
                    case 199:
                        osd.ShowOsd(OsdForm.OsdImage.osd_num_off);
                        array[0] = 9;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 200:
                        osd.ShowOsd(OsdForm.OsdImage.osd_num_on);
                        array[0] = 9;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 201:
                        osd.ShowOsd(OsdForm.OsdImage.osd_caps_off);
                        array[0] = 7;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 202:
                        array[0] = 7;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        osd.ShowOsd(OsdForm.OsdImage.osd_caps_on);
                        break;
                    case 203:
                        osd.ShowOsd(OsdForm.OsdImage.osd_scr_off);
                        array[0] = 8;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 204:
                        osd.ShowOsd(OsdForm.OsdImage.osd_scr_on);
                        array[0] = 8;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 222:
                        osd.ShowOsd(OsdForm.OsdImage.osd_silent_on);
                        break;
                    case 223:
                        osd.ShowOsd(OsdForm.OsdImage.osd_silent_off);
                        break;
                    case 234:
                        osd.ShowOsd(OsdForm.OsdImage.osd_3g_off);
                        break;
                    case 235:
                        osd.ShowOsd(OsdForm.OsdImage.osd_3g_on);
                        break;
                    case 248:
                        // Tenkey_Status is updated only for the product name or customer in the
                        // condition, but CC is notified with [11, state] in every case.
                        if (Global.features.GarneliaProductName.Contains("W652SH") || Global.features.Customer == "10")
                        {
                            Global.features.Tenkey_Status = "0";
                        }
                        array[0] = 11;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 249:
                        if (Global.features.GarneliaProductName.Contains("W652SH") || Global.features.Customer == "10")
                        {
                            Global.features.Tenkey_Status = "1";
                        }
                        array[0] = 11;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 252:
                        // Without I2C touchpad support, code 252 reports off and 253 reports on;
                        // with it, both codes toggle whatever GetI2C_TP returns, so 252 can switch
                        // the touchpad on. The resulting TouchPad value is sent to CC as [3,
                        // value].
                        if (!Global.features.SupportI2C_TP)
                        {
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_off);
                            Global.features.TouchPad = 0;
                        }
                        else if (Global.features.GetI2C_TP())
                        {
                            Global.features.SetI2C_TP(false);
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_off);
                            Global.features.TouchPad = 0;
                        }
                        else
                        {
                            Global.features.SetI2C_TP(true);
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_on);
                            Global.features.TouchPad = 1;
                        }
                        array[0] = 3;
                        array[1] = (byte)Global.features.TouchPad;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 253:
                        if (!Global.features.SupportI2C_TP)
                        {
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_on);
                            Global.features.TouchPad = 1;
                        }
                        else if (Global.features.GetI2C_TP())
                        {
                            Global.features.SetI2C_TP(false);
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_off);
                            Global.features.TouchPad = 0;
                        }
                        else
                        {
                            Global.features.SetI2C_TP(true);
                            osd.ShowOsd(OsdForm.OsdImage.osd_touchpad_on);
                            Global.features.TouchPad = 1;
                        }
                        array[0] = 3;
                        array[1] = (byte)Global.features.TouchPad;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 301:
                        if (Global.features.Support_Page_SystemMonitor == 0)
                        {
                            break;
                        }
                        osd.ShowOsd(OsdForm.OsdImage.osd_flexiaccess_on);
                        break;
                    case 302:
                        if (Global.features.Support_Page_SystemMonitor == 0)
                        {
                            break;
                        }
                        osd.ShowOsd(OsdForm.OsdImage.osd_flexiaccess_off);
                        // Turning this off also clears the stored ClientName value.
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\hotkey\\", "ClientName", "");
                        break;
                    case 303:
                        osd.ShowOsd(OsdForm.OsdImage.osd_gc_on);
                        break;
                    case 304:
                        osd.ShowOsd(OsdForm.OsdImage.osd_gc_off);
                        break;
                    // Beep codes all share the low byte 98, and code >> 8 selects the timing: 354
                    // gives 1 (1000 ms on, 1000 ms off), 610 gives 2, 1122 gives 4, 8290 gives 32
                    // and 16482 gives 64. For 146, 4194 and 32866 the shift gives 0, 16 and 128,
                    // which match no case, so the last stored on and off times are used again.
                    case 146:
                    case 354:
                    case 610:
                    case 1122:
                    case 4194:
                    case 8290:
                    case 16482:
                    case 32866:
                        // A beep pattern that is already running is neither restarted nor retimed;
                        // code 99 stops it.
                        if (Global.features.ESS_Beep.Enabled)
                        {
                            break;
                        }
                        BeepType = Convert.ToUInt32(e.Message) >> 8;
                        switch (BeepType)
                        {
                            case 1u:
                                Global.features.Beep_ON_Time = 1000;
                                Global.features.Beep_OFF_Time = 1000;
                                break;
                            case 2u:
                                Global.features.Beep_ON_Time = 1000;
                                Global.features.Beep_OFF_Time = 500;
                                break;
                            case 4u:
                                Global.features.Beep_ON_Time = 500;
                                Global.features.Beep_OFF_Time = 2000;
                                break;
                            case 32u:
                                Global.features.Beep_ON_Time = 500;
                                Global.features.Beep_OFF_Time = 2000;
                                break;
                            case 64u:
                                Global.features.Beep_ON_Time = 500;
                                Global.features.Beep_OFF_Time = 1500;
                                break;
                            case 3u:
                                break;
                        }
                        // The timer period is the sum of the on and off times, for example 500 +
                        // 2000 = 2500 ms for type 4.
                        Global.features.ESS_Beep.Interval = Global.features.Beep_ON_Time + Global.features.Beep_OFF_Time;
                        Global.features.ESS_Beep.Start();
                        break;
                    case 99:
                        Global.features.ESS_Beep.Stop();
                        break;
                    case 113:
                        RunEXE("runwork.exe", "1");
                        break;
                    case 149:
                        // Same CC toggle as code 131, except that cc.exe is launched with no
                        // argument and CheckCCStatus is stopped after closing.
                        if (Global.myCC_status == Global.CC_status.loading)
                        {
                            break;
                        }
                        if (Global.myCC_status == Global.CC_status.open)
                        {
                            Global.myCC_status = Global.CC_status.loading;
                            Process[] ccProcesses = Process.GetProcessesByName("CC");
                            for (int i = 0; i < ccProcesses.Length; i++)
                            {
                                Process cc = Process.GetProcessById(ccProcesses[i].Id);
                                cc.CloseMainWindow();
                                cc.WaitForExit(3000);
                            }
                            Global.myCC_status = Global.CC_status.close;
                            CheckCCStatus.Stop();
                        }
                        else if (Global.myCC_status == Global.CC_status.close)
                        {
                            Global.myCC_status = Global.CC_status.loading;
                            RunEXE("cc.exe", "");
                            CheckCCStatus.Start();
                        }
                        break;
                    case 246:
                        osd.ShowOsd(OsdForm.OsdImage.osd_camera_off);
                        // The camera state is recorded in the current mode and sent to CC as [4,
                        // state].
                        Global.myDevice.current_mode.CCD = 0;
                        array[0] = 4;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 247:
                        osd.ShowOsd(OsdForm.OsdImage.osd_camera_on);
                        Global.myDevice.current_mode.CCD = 1;
                        array[0] = 4;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        break;
                    case 107:
                        // Each fan code sends [10, mode] to CC, stores the same mode in
                        // myEC.FanMode and shows the matching OSD: 107 gives 6, 106 gives 5, 112
                        // gives 0 and 143 gives 1.
                        array[0] = 10;
                        array[1] = 6;
                        Global.features.SendMessageToCC(2, 1, array);
                        Global.myDevice.myEC.FanMode = 6;
                        osd.ShowOsd(OsdForm.OsdImage.osd_fan_speed_Custom);
                        break;
                    case 106:
                        array[0] = 10;
                        array[1] = 5;
                        Global.features.SendMessageToCC(2, 1, array);
                        Global.myDevice.myEC.FanMode = 5;
                        osd.ShowOsd(OsdForm.OsdImage.osd_fan_speed_MaxQ);
                        break;
                    case 112:
                        array[0] = 10;
                        array[1] = 0;
                        Global.features.SendMessageToCC(2, 1, array);
                        Global.myDevice.myEC.FanMode = 0;
                        osd.ShowOsd(OsdForm.OsdImage.osd_fan_speed_auto);
                        break;
                    case 143:
                        array[0] = 10;
                        array[1] = 1;
                        Global.features.SendMessageToCC(2, 1, array);
                        Global.myDevice.myEC.FanMode = 1;
                        osd.ShowOsd(OsdForm.OsdImage.osd_fan_speed_max);
                        break;
                    case 186:
                        // Low-battery alarm: starts the beeper and its sound timer, reports
                        // battery low to the EC and unmutes the PC beep, ignoring any error from
                        // the mute call; code 187 reverses each of these steps.
                        Global.features.Beeper();
                        Global.features.D3E_Sound_Timer.Enabled = true;
                        Global.myDevice.GetECBatteryLow(true);
                        try
                        {
                            CallingVariations.pc_beep_Mute(false);
                        }
                        catch
                        {
                        }
                        break;
                    case 187:
                        Global.features.D3E_Sound_Timer.Enabled = false;
                        Global.myDevice.GetECBatteryLow(false);
                        try
                        {
                            CallingVariations.pc_beep_Mute(true);
                        }
                        catch
                        {
                        }
                        break;
                    case 215:
                        // Only enables Hook_Timer; no case here disables it.
                        Global.features.Hook_Timer.Enabled = true;
                        break;
                }
            }));
        }

        /// <summary>
        /// Startup order: create the device object, read HotkeyStatus, run first-run setup if
        /// needed, then OnInit and OnStart, then block until the taskbar exists before the tray
        /// icon and menu are set up. Global.HkeyStatus must still be FirstRun when OnInit starts,
        /// because ReadOemIni and the keyboard-option check inside it test for that value.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Global.myDevice = new General();
            try
            {
                // A missing key makes GetValue return null, and unboxing null into the enum throws
                // into the catch, so a fresh profile counts as a first run; a missing value under
                // an existing key gives the default 0 instead.
                Global.HkeyStatus = (Global._HkeyStatus)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "HotkeyStatus", 0);
            }
            catch
            {
                Global.HkeyStatus = Global._HkeyStatus.FirstRun;
            }
            if (Global.HkeyStatus == Global._HkeyStatus.FirstRun)
            {
                OnFirstRun();
                // Writing 1 here makes later launches skip this block; on a first run the OSD
                // starts out enabled.
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "HotkeyStatus", 1);
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "CurrentMode", ModeType.entertainment);
                SetOsdSupport(bSupport: true);
            }
            OnInit();
            OnStart();
            // Polls every 100 ms with no upper limit, holding the UI thread inside Load until a
            // "Shell_TrayWnd" window exists.
            for (IntPtr trayWindow = IntPtr.Zero; trayWindow == IntPtr.Zero; trayWindow = FindWindow("Shell_TrayWnd", null))
            {
                Console.WriteLine("Desktop not ready");
                Thread.Sleep(100);
            }
            Console.WriteLine("Desktop ready");
            UpdateNotiryIcon();
            SetupMenuItem();
        }

        private void OnFirstRun()
        {
            DebugLog.WriteDbgLog2Outlog("FirstRun");
            Global.myDevice.OnFirstRun();
        }

        /// <summary>
        /// Order matters: ReadOemIni fills Customer, Support3dHeadphone and SupportXTU_Fan, which
        /// NVIDIA_OnInit, PhoneJackDetect and the hotkey handler later read. The status moves from
        /// FirstRun to Init to Ready here.
        /// </summary>
        private void OnInit()
        {
            DebugLog.WriteDbgLog2Outlog("OnInit");
            ReadOemIni();
            if (Global.features.SupportOptionWhiteKB)
            {
                KeyboardOptionToolStripMenuItem.Visible = true;
                if (Global.HkeyStatus == Global._HkeyStatus.FirstRun)
                {
                    Show_WhiteKB_Option_Windows();
                }
            }
            else
            {
                KeyboardOptionToolStripMenuItem.Visible = false;
            }
            Global.HkeyStatus = Global._HkeyStatus.Init;
            NVIDIA_OnInit();
            // If device init throws, the first-run defaults are written and init is tried once
            // more; a second failure propagates out to Form1_Load.
            try
            {
                Global.myDevice.OnInit();
            }
            catch
            {
                Global.myDevice.OnFirstRun();
                Global.myDevice.OnInit();
            }
            PhoneJackDetect();
            if (Global.features.GarneliaProductName == "N8XXEJ_EK")
            {
                RunEXE("FingerC3.exe", "");
            }
            // Reads the stored ShowOSD flag, defaulting to true, and writes it back through
            // SetOsdSupport so the menu check and the OSD window agree.
            SetOsdSupport(Convert.ToBoolean(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "ShowOSD", true)));
            notifyIcon1.Visible = true;
            Global.HkeyStatus = Global._HkeyStatus.Ready;
        }

        /// <summary>
        /// Subscribes HandleCustomEvent to the hotkey event source and hides the form, so codes are
        /// dispatched from here on.
        /// </summary>
        private void OnStart()
        {
            Global.wmi.RaiseCustomEvent += HandleCustomEvent;
            Hide();
            Global.HkeyStatus = Global._HkeyStatus.Ready;
        }

        /// <summary>
        /// Runs on the WMI watcher thread at suspend: it stops any beep pattern and hides the tray
        /// icon until OnResume shows it again.
        /// </summary>
        private void OnSleep()
        {
            DebugLog.WriteDbgLog2Outlog("OnSleep");
            Global.HkeyStatus = Global._HkeyStatus.Sleep;
            Global.features.ESS_Beep_stop();
            notifyIcon1.Visible = false;
        }

        /// <summary>
        /// Runs on the WMI watcher thread at resume. NvsrSolutionCheck is called four times with
        /// 1000 ms pauses, about 3 s in all, before device resume. While myDevice.OnResume runs the
        /// status is Resume, which makes WndProc ignore phone-jack messages.
        /// </summary>
        private void OnResume()
        {
            Global.features.NBCStatus = 0u;
            Global.features.NvsrSolutionCheck();
            Global.features.NVSR_workaround = false;
            DebugLog.WriteDbgLog2Outlog("OnResume");
            Thread.Sleep(1000);
            Global.features.NvsrSolutionCheck();
            Thread.Sleep(1000);
            Global.features.NvsrSolutionCheck();
            Thread.Sleep(1000);
            Global.features.NvsrSolutionCheck();
            Global.HkeyStatus = Global._HkeyStatus.Resume;
            Global.myDevice.OnResume();
            Global.HkeyStatus = Global._HkeyStatus.Ready;
            notifyIcon1.Visible = true;
            DebugLog.WriteDbgLog2Outlog("HkeyTray Ready");
        }

        /// <summary>
        /// Type 0 broadcasts lParam 0; type 1 first stops both watchers so no further events
        /// arrive, then broadcasts lParam 1. Other types and any exception are ignored.
        /// </summary>
        private void shutdwonWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                switch (Convert.ToInt32(e.NewEvent.Properties["Type"].Value))
                {
                    case 0:
                        PostMessage(HWND_BROADCAST, GarneliaMsg_HkeyTray, 0, 0);
                        break;
                    case 1:
                        shutdwonWatcher.Stop();
                        sleepWatcher.Stop();
                        PostMessage(HWND_BROADCAST, GarneliaMsg_HkeyTray, 0, 1);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Suspend runs OnSleep before the broadcast and resume runs OnResume, with its 3 s of
        /// waits, before the broadcast, so listeners learn of the resume only after device state
        /// has been restored. Other event types are ignored.
        /// </summary>
        private void SleepWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                switch (Convert.ToInt32(e.NewEvent.Properties["EventType"].Value))
                {
                    case PBT_APMSUSPEND:
                        OnSleep();
                        PostMessage(HWND_BROADCAST, GarneliaMsg_HkeyTray, 0, PBT_APMSUSPEND);
                        break;
                    case PBT_APMRESUMESUSPEND:
                        OnResume();
                        PostMessage(HWND_BROADCAST, GarneliaMsg_HkeyTray, 0, PBT_APMRESUMESUSPEND);
                        break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called every 2000 ms while UpdateLiveInfo runs; errors are swallowed so one failed read
        /// does not stop later ticks.
        /// </summary>
        private void UpdateLiveInfo_Tick(object sender, EventArgs e)
        {
            try
            {
                Global.myDevice.myEC.UpdateLiveInfo();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Two message paths: the phone-jack message forwards [12, low byte of lParam, 0, 0] to CC,
        /// and WM_COPYDATA (74) copies the payload and hands it to ExecMessageCommand on a new
        /// thread. Every message still reaches base.WndProc afterwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (GarneliaJackEvent != 0 && m.Msg == GarneliaJackEvent && Global.HkeyStatus != Global._HkeyStatus.Resume)
            {
                byte[] ByteArray = new byte[4];
                ByteArray[0] = 12;
                // Only the low byte of lParam survives the cast; an lParam of 258 is sent as 2.
                ByteArray[1] = (byte)m.LParam.ToInt32();
                // WndProc already runs on the UI thread, so this Invoke executes synchronously.
                Invoke(new MethodInvoker(delegate
                {
                    Global.features.SendMessageToCC(2, 1, ByteArray);
                    DebugLog.WriteDbgLog2Outlog("GetPhoneJackEvent");
                    if (Global.features.Support3dHeadphone)
                    {
                        Global.features.Set3dHpRecovery();
                    }
                }));
            }
            if (m.Msg == 74)
            {
                try
                {
                    // wParam selects the handler in ExecMessageCommand (1 to 4), and dwData
                    // selects the command family in ExecControlCenter.
                    uint wParam = (uint)m.WParam.ToInt32();
                    COPYDATASTRUCT structure = default(COPYDATASTRUCT);
                    Type type = structure.GetType();
                    structure = (COPYDATASTRUCT)m.GetLParam(type);
                    int dwData = structure.dwData;
                    // The copy is made here because the sender's buffer is only valid while this
                    // message is being processed; the worker thread receives the managed copy.
                    byte[] array = new byte[structure.cbData];
                    RtlMoveMemory(array, structure.lpData, structure.cbData);
                    // Each message's wParam and dwData go with its own thread, so that the next
                    // message cannot change them before this one is handled.
                    Thread thread = new Thread(() => ExecMessageCommand(array, wParam, dwData));
                    thread.Start();
                }
                catch
                {
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Runs on the per-message worker thread. wParam 1 shows the payload as UTF-16 text, 2 goes
        /// to ExecControlCenter, 3 loads LED keyboard data, stores it and applies mode then on/off,
        /// and 4 is a WMI read for a one-byte payload or a write otherwise. Other values are
        /// ignored, and only ExecControlCenter marshals to the UI thread.
        /// </summary>
        public void ExecMessageCommand(object a, uint wParam, int dwData)
        {
            byte[] array = (byte[])a;
            if (wParam == 1)
            {
                MessageBox.Show(Encoding.Unicode.GetString(array));
            }
            else if (wParam == 2)
            {
                ExecControlCenter(array, dwData);
            }
            else if (wParam == 3)
            {
                Global.myDevice.myLedKB.ArrayToData(array);
                Global.myDevice.myLedKB.WrirteReg();
                Global.myDevice.myLedKB.SetKB_Mode();
                Global.myDevice.myLedKB.SetLEDKBOnOff();
            }
            else if (wParam == 4)
            {
                if (array.Length == 1)
                {
                    ExecWMIRead(array[0]);
                }
                else
                {
                    ExecWMIWrite(array);
                }
            }
        }

        /// <summary>
        /// Pads short payloads to four bytes so cases can read indices 1 to 3; for example [5, 3]
        /// becomes [5, 3, 0, 0] and calls SetFanMode(3, 0). The switch runs on the UI thread
        /// through Invoke, dwData 1 and 2 pick separate command tables, and any other dwData
        /// returns without action.
        /// </summary>
        public void ExecControlCenter(object a, int dwData)
        {
            byte[] ByteArray_ToCC = new byte[4];
            byte[] ByteArray_FromCC = (byte[])a;
            if (ByteArray_FromCC.Length < 4)
            {
                Array.Resize(ref ByteArray_FromCC, 4);
            }
            Invoke(new MethodInvoker(delegate
            {
                if (dwData == 1)
                {
                    switch (ByteArray_FromCC[0])
                    {
                        case 0:
                        case 18:
                        case 19:
                        case 20:
                        case 21:
                        case 23:
                        case 25:
                            break;
                        case 1:
                            Global.myDevice.SetCCD(ByteArray_FromCC[1]);
                            break;
                        case 2:
                            Global.features.SetTouchPad(ByteArray_FromCC[1]);
                            break;
                        case 3:
                            Global.features.SetGPUSwitch(ByteArray_FromCC[1]);
                            break;
                        case 4:
                            // Passes 0 whatever the payload holds.
                            Global.features.SetLCD_BackLight(0);
                            break;
                        case 5:
                            Global.features.SetFanMode(ByteArray_FromCC[1], ByteArray_FromCC[2]);
                            break;
                        case 6:
                            Global.features.SetLWinKey(ByteArray_FromCC[1]);
                            break;
                        case 7:
                            // A mode change also refreshes the tray icon to match the new mode.
                            Global.myDevice.ChangeCurrentMode(ByteArray_FromCC[1]);
                            UpdateNotiryIcon();
                            break;
                        case 8:
                            Global.myDevice.SetAirplaneMode(ByteArray_FromCC[1]);
                            break;
                        case 9:
                            Global.features.SetKBLedIndicator(20);
                            break;
                        case 10:
                            Global.features.SetKBLedIndicator(145);
                            break;
                        case 11:
                            Global.features.SetKBLedIndicator(144);
                            break;
                        case 12:
                            UpdateLiveInfo.Start();
                            break;
                        case 13:
                            UpdateLiveInfo.Stop();
                            break;
                        case 14:
                            Global.myDevice.current_mode.SetHeadPhone(ByteArray_FromCC[1]);
                            break;
                        case 15:
                            // CC reports its own state with 15 and 16; these are what end a
                            // loading state left behind by RestartCC.
                            Global.myCC_status = Global.CC_status.open;
                            break;
                        case 16:
                            Global.myCC_status = Global.CC_status.close;
                            break;
                        case 17:
                            {
                                // Little-endian 16-bit value from bytes 1 and 2: a payload of [17,
                                // 20, 5] gives 5 * 256 + 20 = 1300.
                                int voltage = (ByteArray_FromCC[2] << 8) + ByteArray_FromCC[1];
                                Global.features.SetMemoryVoltage(voltage);
                                break;
                            }
                        case 22:
                            Global.myDevice.GetLEDKBData();
                            break;
                        case 24:
                            Global.myDevice.SetKBOnOff();
                            break;
                        case 26:
                            Global.myDevice.SetKB_Mode();
                            break;
                        case 27:
                            Global.myDevice.SaveKB();
                            break;
                        case 28:
                            Global.myDevice.LoadKbDefault();
                            break;
                    }
                }
                else
                {
                    if (dwData != 2)
                    {
                        return;
                    }
                    // dwData 2 covers keyboard backlight and per-key LED effects, plus FlexiAccess
                    // notifications that are echoed back to CC.
                    switch (ByteArray_FromCC[0])
                    {
                        case 15:
                        case 32:
                            break;
                        case 14:
                            // On keyboards without the six-level path, a level of 0 switches the
                            // LED keyboard off instead of setting brightness 0, and any other
                            // level marks it on before setting brightness.
                            if (Global.features.Support6WhKb)
                            {
                                Global.myDevice.SetKbBrightness(ByteArray_FromCC[1]);
                            }
                            else if (ByteArray_FromCC[1] == 0)
                            {
                                Global.myDevice.myLedKB.myKB._iKbStatus = 0;
                                Global.myDevice.myLedKB.SetLEDKBOnOff();
                            }
                            else
                            {
                                Global.myDevice.myLedKB.myKB._iKbStatus = 1;
                                Global.myDevice.SetKbBrightness(ByteArray_FromCC[1]);
                            }
                            break;
                        case 16:
                            // Sleep time is little-endian from bytes 2 and 3, so [16, x, 44, 1]
                            // gives 44 + 256 = 300; byte 1 is not used.
                            Global.myDevice.current_mode.SetKB_Sleep_time(ByteArray_FromCC[2] + (ByteArray_FromCC[3] << 8));
                            break;
                        case 17:
                            {
                                // Clears every per-key LED and deletes the stored static layout; a
                                // missing key is not treated as an error.
                                Global.myDevice.myLEDPerKey.Perkey_SetClearAll();
                                string name = "Software\\ControlCenter2.0\\LED\\PKB\\Static";
                                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(name, throwOnMissingSubKey: false);
                                break;
                            }
                        case 18:
                            // A level of 0 only applies the keyboard status; otherwise brightness
                            // from byte 1 and speed from byte 2 are applied and the current sleep
                            // time is sent again.
                            if (ByteArray_FromCC[1] == 0)
                            {
                                Global.myDevice.myLEDPerKey.KBStatus = 1;
                                Global.myDevice.myLEDPerKey.SetKbStatus();
                            }
                            else
                            {
                                Global.myDevice.myLEDPerKey.KBStatus = 1;
                                Global.myDevice.myLEDPerKey.KBbrightness = ByteArray_FromCC[1];
                                Global.myDevice.myLEDPerKey.KBSpeed = ByteArray_FromCC[2];
                                Global.myDevice.myLEDPerKey.Perkey_SetLedBrightnessAndSpeed();
                                Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            }
                            break;
                        case 19:
                            // Static mode wipes the keys first unless static was already active,
                            // pausing 100 ms before the saved static layout is loaded.
                            if (Global.myDevice.myLEDPerKey.Perkey_StaticStatus != 1)
                            {
                                Global.myDevice.myLEDPerKey.Perkey_SetClearAll();
                                Thread.Sleep(100);
                            }
                            Global.myDevice.myLEDPerKey.Perkey_StaticStatus = 1;
                            Global.myDevice.myLEDPerKey.Load_PerKey_Static();
                            break;
                        case 20:
                            // Effect colours come from bytes 1 to 3 as red, green and blue; cases
                            // 21, 23 and 29 clear the matching status flag and reload the same
                            // effect number.
                            Global.myDevice.myLEDPerKey.Perkey_BreathStatus = 1;
                            Global.myDevice.myLEDPerKey.Breath_R = ByteArray_FromCC[1];
                            Global.myDevice.myLEDPerKey.Breath_G = ByteArray_FromCC[2];
                            Global.myDevice.myLEDPerKey.Breath_B = ByteArray_FromCC[3];
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(1);
                            // Each effect change re-applies the current keyboard sleep time so
                            // that the new effect keeps the same timeout.
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 21:
                            Global.myDevice.myLEDPerKey.Perkey_BreathStatus = 0;
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(1);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 22:
                            Global.myDevice.myLEDPerKey.Perkey_BlinkStatus = 1;
                            Global.myDevice.myLEDPerKey.Blink_R = ByteArray_FromCC[1];
                            Global.myDevice.myLEDPerKey.Blink_G = ByteArray_FromCC[2];
                            Global.myDevice.myLEDPerKey.Blink_B = ByteArray_FromCC[3];
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(2);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 23:
                            Global.myDevice.myLEDPerKey.Perkey_BlinkStatus = 0;
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(2);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 24:
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(0);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 25:
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(3);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 26:
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(4);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 27:
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(6);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 28:
                            Global.myDevice.myLEDPerKey.Perkey_RippleStatus = 1;
                            Global.myDevice.myLEDPerKey.Ripple_R = ByteArray_FromCC[1];
                            Global.myDevice.myLEDPerKey.Ripple_G = ByteArray_FromCC[2];
                            Global.myDevice.myLEDPerKey.Ripple_B = ByteArray_FromCC[3];
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(5);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 29:
                            Global.myDevice.myLEDPerKey.Perkey_RippleStatus = 0;
                            Global.myDevice.myLEDPerKey.Load_PerKey_Effet(5);
                            Global.myDevice.current_mode.SetKB_Sleep_time(Global.myDevice.current_mode.KB_Sleep_time);
                            break;
                        case 30:
                            // Replies with the current LED keyboard data as a type-3 message, the
                            // reverse of wParam 3 in ExecMessageCommand.
                            Global.features.SendMessageToCC(3, 0, Global.myDevice.myLedKB.DataToArray());
                            break;
                        case 31:
                            Global.myDevice.myLedKB.SetKB_Mode();
                            Global.myDevice.myLedKB.SetLEDKBOnOff();
                            break;
                        case 64:
                            {
                                DebugLog.WriteDbgLog2Outlog("FlexiAcces Close");
                                // Close removes the stored FA settings; each FlexiAccess case
                                // echoes its own code to CC in byte 0 of a fresh zeroed buffer.
                                string name = "Software\\ControlCenter2.0\\FA";
                                Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(name, throwOnMissingSubKey: false);
                                ByteArray_ToCC[0] = 64;
                                Global.features.SendMessageToCC(2, 2, ByteArray_ToCC);
                                osd.ShowOsd(OsdForm.OsdImage.osd_flexiaccess_off);
                                break;
                            }
                        case 65:
                            DebugLog.WriteDbgLog2Outlog("FlexiAcces Open");
                            ByteArray_ToCC[0] = 65;
                            Global.features.SendMessageToCC(2, 2, ByteArray_ToCC);
                            osd.ShowOsd(OsdForm.OsdImage.osd_flexiaccess_on);
                            break;
                        case 66:
                            DebugLog.WriteDbgLog2Outlog("FlexiAcces Connect");
                            ByteArray_ToCC[0] = 66;
                            // Waits 1000 ms on the UI thread before the connect code is echoed.
                            Thread.Sleep(1000);
                            Global.features.SendMessageToCC(2, 2, ByteArray_ToCC);
                            break;
                        case 67:
                            DebugLog.WriteDbgLog2Outlog("FlexiAcces Disconnect");
                            ByteArray_ToCC[0] = 67;
                            Global.features.SendMessageToCC(2, 2, ByteArray_ToCC);
                            break;
                    }
                }
            }));
        }

        /// <summary>
        /// Single-byte read: codes 12 and 13 request a package and pass the code as text ("12" or
        /// "13"), and every other code goes to GetWMI.
        /// </summary>
        private void ExecWMIRead(object a)
        {
            int command = Convert.ToInt32(a);
            switch (command)
            {
                case 13:
                case 12:
                    Global.wmi.GetWMIPackage(command, Convert.ToString(a));
                    break;
                default:
                    Global.wmi.GetWMI(command);
                    break;
            }
        }

        /// <summary>
        /// The payload is a command byte followed by a 32-bit little-endian value in bytes 1 to 4,
        /// and shorter payloads are ignored. Command 121 is split by byte 4: 1 and 14 go to the EC
        /// with byte 1 as the value and other values go to SetWMI; command 103 is not forwarded.
        /// </summary>
        private void ExecWMIWrite(object a)
        {
            byte[] array = (byte[])a;
            if (array == null || array.Length < 5)
            {
                return;
            }
            int command = Convert.ToInt32(array[0]);
            int data = array[1];
            // For [121, 2, 0, 0, 1] the value is 2 + (1 << 24) = 16777218 and byte 4 equal to 1
            // routes to SetFanMode(2). When byte 4 is 128 or more the int sum goes negative, but
            // the uint cast keeps the same 32 bits.
            data = (array[2] << 8) + data;
            data = (array[3] << 16) + data;
            data = (array[4] << 24) + data;
            if (command == 121)
            {
                switch (array[4])
                {
                    case 1:
                        Global.myDevice.myEC.SetFanMode(array[1]);
                        break;
                    case 14:
                        Global.myDevice.myEC.SetFanSpeedOffset(array[1]);
                        break;
                    default:
                        Global.wmi.SetWMI(command, (uint)data);
                        break;
                }
            }
            else if (command != 103)
            {
                Global.wmi.SetWMI(command, (uint)data);
            }
        }

        /// <summary>
        /// Starts a program hidden and without the shell unless a process named by the text before
        /// the first dot is already running; "ME_PG_DISABLED.exe" checks "ME_PG_DISABLED". Start
        /// failures are ignored, and the Process object is closed without waiting for the program
        /// to exit.
        /// </summary>
        public void RunEXE(string FileName, string Arguments)
        {
            Process[] running = Process.GetProcessesByName(FileName.Split('.')[0]);
            if (running.Length > 0)
            {
                return;
            }
            try
            {
                Process process = new Process
                {
                    StartInfo =
                    {
                        FileName = FileName,
                        Arguments = Arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                };
                process.Start();
                process.Close();
            }
            catch
            {
            }
        }

        private void ReadOemIni()
        {
            // The builder is reused for every key and each call overwrites it; "null" marks a
            // missing key, and values longer than the 255-character buffer come back truncated.
            StringBuilder stringBuilder = new StringBuilder(255);
            string def = "null";
            int bufferSize = 255;
            // Any exception skips the remaining keys, so later settings keep the values they
            // already had.
            try
            {
                GetPrivateProfileString("info", "version", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                if (stringBuilder.ToString() != "null")
                {
                    notifyIcon1.Text = stringBuilder.ToString();
                }
                GetPrivateProfileString("info", "customer", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                if (stringBuilder.ToString() != "null")
                {
                    Global.features.Customer = stringBuilder.ToString();
                }
                // The skin colour is written only on a first run, so on later runs the stored
                // colour is left as it is; values 2 to 10 map to fixed colours, and anything else,
                // including a missing key, writes the default.
                if (Global.HkeyStatus == Global._HkeyStatus.FirstRun)
                {
                    GetPrivateProfileString("CustomSkinColor", "MainSkinColor", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                    if (stringBuilder.ToString() == "2")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "16711890");
                    }
                    else if (stringBuilder.ToString() == "3")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "16711788");
                    }
                    else if (stringBuilder.ToString() == "4")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "16711680");
                    }
                    else if (stringBuilder.ToString() == "5")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "16740864");
                    }
                    else if (stringBuilder.ToString() == "6")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "16771584");
                    }
                    else if (stringBuilder.ToString() == "7")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "10682112");
                    }
                    else if (stringBuilder.ToString() == "8")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "3997440");
                    }
                    else if (stringBuilder.ToString() == "9")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "65508");
                    }
                    else if (stringBuilder.ToString() == "10")
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "6750180");
                    }
                    else
                    {
                        Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "window_Color", "10617087");
                    }
                }
                // "0" and "1" set Support3dHeadphone and any other value leaves it unchanged; "1"
                // also mutes the headphone and plays the nosound resource, and Play returns
                // without waiting for the sound to finish.
                GetPrivateProfileString("ControlCenter", "ShowHeadPhone", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                if (stringBuilder.ToString() == "0")
                {
                    Global.features.Support3dHeadphone = false;
                }
                if (stringBuilder.ToString() == "1")
                {
                    Global.features.Support3dHeadphone = true;
                    Global.features.SetHeadPhone_Mute(true);
                    new SoundPlayer
                    {
                        Stream = Properties.Resources.nosound
                    }.Play();
                }
                // ME_PG_DISABLED.exe is launched when SupportME is "1" unless the customer read
                // earlier is "11", which is why the customer key has to be read first.
                GetPrivateProfileString("Other", "SupportME", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                if (stringBuilder.ToString() == "1" && Global.features.Customer != "11")
                {
                    RunEXE("ME_PG_DISABLED.exe", "");
                }
                // Only "1" enables XTU fan support, and it has to be read before NVIDIA_OnInit
                // decides whether to start Check_XTU_Service.
                GetPrivateProfileString("ControlCenter", "SupportXTUFanTable", def, stringBuilder, bufferSize, Application.StartupPath + "\\oem.ini");
                if (stringBuilder.ToString() == "1")
                {
                    Global.features.SupportXTU_Fan = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the icon for each of the four modes; any other mode leaves the current icon in
        /// place.
        /// </summary>
        private void UpdateNotiryIcon()
        {
            if (Global.myDevice.current_mode.Name == Mode.ModeType.entertainment)
            {
                notifyIcon1.Icon = Properties.Resources.logo_entertainment;
            }
            else if (Global.myDevice.current_mode.Name == Mode.ModeType.performance)
            {
                notifyIcon1.Icon = Properties.Resources.logo_performance;
            }
            else if (Global.myDevice.current_mode.Name == Mode.ModeType.pwrsaving)
            {
                notifyIcon1.Icon = Properties.Resources.logo_powersaving;
            }
            else if (Global.myDevice.current_mode.Name == Mode.ModeType.quiet)
            {
                notifyIcon1.Icon = Properties.Resources.logo_quiet;
            }
        }

        /// <summary>
        /// Acts only with 3D headphone or ESS support: launches PhoneJack.exe, registers
        /// "GarneliaMsg" so WndProc starts handling jack events, restores the 3D headphone state,
        /// and starts the audio helper when WMI 3D headphone control is not supported.
        /// </summary>
        private void PhoneJackDetect()
        {
            if (Global.features.Support3dHeadphone || Global.features.SupportEss)
            {
                RunEXE("PhoneJack.exe", "");
                GarneliaJackEvent = RegisterWindowMessage("GarneliaMsg");
                Global.features.Set3dHpRecovery();
                if (!Global.features.SupportWmi3dHp)
                {
                    Global.features.LaunchRealtekAudio();
                }
            }
        }

        /// <summary>
        /// A nonzero GetGPU_Info result counts as not ready: the system-monitor page flag is set to
        /// 0 and a retry is scheduled 60 s later. With the count starting at 5, the fifth failure
        /// brings it to 0 and no retry follows, so there is one first try and four retries. On
        /// success the XTU check and the GPU overclock loading run.
        /// </summary>
        private void NVIDIA_OnInit()
        {
            if (Global.myDevice.myGPU.GetGPU_Info() != 0)
            {
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "Support_Page_SystemMonitor", 0);
                Check_NVReady_count--;
                if (Check_NVReady_count != 0)
                {
                    Check_NVReady.Start();
                }
                return;
            }
            if (Global.features.SupportXTU_Fan)
            {
                Check_XTU_Service.Start();
            }
            if (SupportGPUOC != 0)
            {
                if (Global.features.OCLoadDefault)
                {
                    // When the load-default flag in Global.features is set, GPU first-run settings
                    // are written before loading; Load_OC runs before Load_Custom_INI.
                    Global.myDevice.myGPU.OnFirstRun();
                }
                Global.myDevice.myGPU.Load_OC();
                Global.myDevice.myGPU.Load_Custom_INI();
            }
        }

        /// <summary>
        /// The same open/close toggle as hotkey 149, triggered by a tray double-click; right-button
        /// double-clicks are ignored, and because of the break only the first "CC" process is
        /// closed.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                return;
            }
            if (Global.myCC_status == Global.CC_status.loading)
            {
                return;
            }
            if (Global.myCC_status == Global.CC_status.open)
            {
                Global.myCC_status = Global.CC_status.loading;
                Process[] ccProcesses = Process.GetProcessesByName("CC");
                for (int i = 0; i < ccProcesses.Length; i++)
                {
                    Process process = Process.GetProcessById(ccProcesses[i].Id);
                    process.CloseMainWindow();
                    process.WaitForExit(3000);
                    break;
                }
                Global.myCC_status = Global.CC_status.close;
            }
            else if (Global.myCC_status == Global.CC_status.close)
            {
                Global.myCC_status = Global.CC_status.loading;
                RunEXE("cc.exe", "");
                CheckCCStatus.Start();
            }
        }

        /// <summary>
        /// One-shot: stops itself, then marks CC open if any "CC" process exists and closed
        /// otherwise; a failed lookup also counts as closed.
        /// </summary>
        private void CheckCCStatus_Tick(object sender, EventArgs e)
        {
            CheckCCStatus.Stop();
            try
            {
                Process[] ccProcesses = Process.GetProcessesByName("CC");
                if (ccProcesses.Length > 0)
                {
                    Global.myCC_status = Global.CC_status.open;
                    return;
                }
                Global.myCC_status = Global.CC_status.close;
            }
            catch
            {
                Global.myCC_status = Global.CC_status.close;
            }
        }

        /// <summary>
        /// The new state is the opposite of the current check mark.
        /// </summary>
        private void oSDToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            bool bSupport = oSDToolStripMenuItem1.Checked;
            SetOsdSupport(!bSupport);
        }

        /// <summary>
        /// The one place that keeps the menu check, the ShowOSD registry value and the OSD window's
        /// flag in agreement.
        /// </summary>
        private void SetOsdSupport(bool bSupport)
        {
            if (bSupport)
            {
                oSDToolStripMenuItem1.Checked = true;
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "ShowOSD", true);
            }
            else
            {
                oSDToolStripMenuItem1.Checked = false;
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "ShowOSD", false);
            }
            osd.IsSupportOSD = bSupport;
        }

        /// <summary>
        /// Stores the item's tag as the language, checks the chosen item and clears the others,
        /// then restarts CC on a background thread so the UI thread does not wait through the close
        /// and the 2 s pause.
        /// </summary>
        private void lang_click(object sender, EventArgs e)
        {
            ToolStripMenuItem selected = (ToolStripMenuItem)sender;
            WriteLanguage(selected.Tag.ToString());
            int count = 0;
            foreach (ToolStripMenuItem item in ComboKeysMenu.Items)
            {
                if (item == selected)
                {
                    item.Checked = true;
                }
                else
                {
                    item.Checked = false;
                }
                // count is tested before it is incremented, so items 0 to 16, the seventeen
                // languages, are handled; the break comes before the separator at index 17, which
                // is not a ToolStripMenuItem and would fail the loop's cast.
                if (count++ >= 16)
                {
                    break;
                }
            }
            // As a background thread it does not keep the process alive on exit.
            Thread thread = new Thread(RestartCC)
            {
                IsBackground = true
            };
            thread.Start();
        }

        /// <summary>
        /// Acts only when CC is open: closes every CC process with up to 3000 ms wait each, waits
        /// 2000 ms and relaunches. The status stays loading until CC reports command 15 or 16 or a
        /// CheckCCStatus tick runs.
        /// </summary>
        private void RestartCC()
        {
            if (Global.myCC_status != Global.CC_status.open)
            {
                return;
            }
            Global.myCC_status = Global.CC_status.loading;
            Process[] ccProcesses = Process.GetProcessesByName("CC");
            foreach (Process process in ccProcesses)
            {
                Process cc = Process.GetProcessById(process.Id);
                cc.CloseMainWindow();
                cc.WaitForExit(3000);
            }
            Thread.Sleep(2000);
            RunEXE("cc.exe", "");
        }

        private void WriteLanguage(string strLang)
        {
            // Stores the tag string exactly as given, for example "en-gb"; SetupMenuItem reads it
            // back on the next start.
            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "language", strLang);
        }

        /// <summary>
        /// The language comes from the registry, or on first use from the current culture name in
        /// lower case ("en-US" becomes "en-us"), which is then stored. "en-gb" is tested before
        /// "en-" because the broader test would also match it, and any other English variant checks
        /// en_us. Otherwise the first item whose tag is a substring wins, so "de-de" checks the de
        /// item, and a language that matches no tag leaves every item unchecked.
        /// </summary>
        private void SetupMenuItem()
        {
            notifyIcon1.ContextMenuStrip = ComboKeysMenu;
            menuItems = ComboKeysMenu.Items;
            string language = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "language", ""));
            if (language == "")
            {
                language = CultureInfo.CurrentCulture.Name.ToLower();
                WriteLanguage(language);
            }
            if (language.Contains("en-gb"))
            {
                en_gb.Checked = true;
                return;
            }
            if (language.Contains("en-"))
            {
                en_us.Checked = true;
                return;
            }
            foreach (ToolStripItem item in menuItems)
            {
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null && menuItem.Tag != null && language.Contains(menuItem.Tag.ToString()))
                {
                    menuItem.Checked = true;
                    break;
                }
            }
        }

        /// <summary>
        /// One-shot retry; the tick already runs on the UI thread, so Invoke runs NVIDIA_OnInit
        /// directly, and that call may start the timer again.
        /// </summary>
        private void Check_NVReady_Tick(object sender, EventArgs e)
        {
            Check_NVReady.Stop();
            Invoke(new MethodInvoker(delegate
            {
                NVIDIA_OnInit();
            }));
        }

        /// <summary>
        /// The page flag is set to 1, then reset to 0 if the service is stopped, in which case the
        /// service is started and the check repeats after 5000 ms. When the service is running, the
        /// CPU and GPU overclock state is checked and the timer stays stopped. Any other status
        /// leaves the flag at 1 with no retry.
        /// </summary>
        private void Check_XTU_Service_Tick(object sender, EventArgs e)
        {
            Check_XTU_Service.Stop();
            Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "Support_Page_SystemMonitor", 1);
            ServiceController serviceController = new ServiceController();
            serviceController.ServiceName = "XTU3SERVICE";
            if (serviceController.Status == ServiceControllerStatus.Stopped)
            {
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\UI\\", "Support_Page_SystemMonitor", 0);
                serviceController.Start();
                Check_XTU_Service.Interval = 5000;
                Check_XTU_Service.Start();
            }
            else if (serviceController.Status == ServiceControllerStatus.Running)
            {
                Global.features.CheckCPU_GPU_OC();
            }
            serviceController.Close();
        }

        private void KeyboardOptionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Show_WhiteKB_Option_Windows();
        }

        /// <summary>
        /// Closes every CC process, marks CC closed and stops the status timer, then launches
        /// QueryKB.exe from the startup folder; errors anywhere in these steps are ignored.
        /// </summary>
        private void Show_WhiteKB_Option_Windows()
        {
            try
            {
                Process[] ccProcesses = Process.GetProcessesByName("CC");
                foreach (Process process in ccProcesses)
                {
                    Process cc = Process.GetProcessById(process.Id);
                    cc.CloseMainWindow();
                    cc.WaitForExit(3000);
                }
                Global.myCC_status = Global.CC_status.close;
                CheckCCStatus.Stop();
                string fileName = Application.StartupPath + "\\QueryKB.exe";
                Process queryKB = new Process
                {
                    StartInfo =
                    {
                        FileName = fileName,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                };
                queryKB.Start();
                queryKB.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes the timers, tray icon and menu held by components before the base form is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray icon, timers and menu: UpdateLiveInfo every 2000 ms, Check_NVReady after
        /// 60000 ms, CheckCCStatus after 30000 ms, and Check_XTU_Service at the default interval.
        /// The menu holds seventeen language items wired to lang_click, whose tags are the codes
        /// written to the registry (ru_ru carries "ru"), then a separator, OSD and Keyboard Option.
        /// The form starts minimized and out of the taskbar, and its Load event runs Form1_Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            global::System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(HkeyTray.Form1));
            this.UpdateLiveInfo = new global::System.Windows.Forms.Timer(this.components);
            this.Check_NVReady = new global::System.Windows.Forms.Timer(this.components);
            this.notifyIcon1 = new global::System.Windows.Forms.NotifyIcon(this.components);
            this.Check_XTU_Service = new global::System.Windows.Forms.Timer(this.components);
            this.CheckCCStatus = new global::System.Windows.Forms.Timer(this.components);
            this.ComboKeysMenu = new global::System.Windows.Forms.ContextMenuStrip(this.components);
            this.en_us = new global::System.Windows.Forms.ToolStripMenuItem();
            this.en_gb = new global::System.Windows.Forms.ToolStripMenuItem();
            this.zh_tw = new global::System.Windows.Forms.ToolStripMenuItem();
            this.zh_cn = new global::System.Windows.Forms.ToolStripMenuItem();
            this.fr_fr = new global::System.Windows.Forms.ToolStripMenuItem();
            this.fr_ca = new global::System.Windows.Forms.ToolStripMenuItem();
            this.de = new global::System.Windows.Forms.ToolStripMenuItem();
            this.it = new global::System.Windows.Forms.ToolStripMenuItem();
            this.ja = new global::System.Windows.Forms.ToolStripMenuItem();
            this.pt_pt = new global::System.Windows.Forms.ToolStripMenuItem();
            this.pt_br = new global::System.Windows.Forms.ToolStripMenuItem();
            this.es = new global::System.Windows.Forms.ToolStripMenuItem();
            this.ko = new global::System.Windows.Forms.ToolStripMenuItem();
            this.tr_tr = new global::System.Windows.Forms.ToolStripMenuItem();
            this.th_th = new global::System.Windows.Forms.ToolStripMenuItem();
            this.ru_ru = new global::System.Windows.Forms.ToolStripMenuItem();
            this.vi_vn = new global::System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new global::System.Windows.Forms.ToolStripSeparator();
            this.oSDToolStripMenuItem1 = new global::System.Windows.Forms.ToolStripMenuItem();
            this.KeyboardOptionToolStripMenuItem = new global::System.Windows.Forms.ToolStripMenuItem();
            this.ComboKeysMenu.SuspendLayout();
            base.SuspendLayout();
            this.UpdateLiveInfo.Interval = 2000;
            this.UpdateLiveInfo.Tick += new global::System.EventHandler(UpdateLiveInfo_Tick);
            this.Check_NVReady.Interval = 60000;
            this.Check_NVReady.Tick += new global::System.EventHandler(Check_NVReady_Tick);
            this.notifyIcon1.Icon = (global::System.Drawing.Icon)resources.GetObject("notifyIcon1.Icon");
            this.notifyIcon1.Text = "ControlCenter2.0  v0.0.11";
            this.notifyIcon1.MouseDoubleClick += new global::System.Windows.Forms.MouseEventHandler(notifyIcon1_MouseDoubleClick);
            this.Check_XTU_Service.Tick += new global::System.EventHandler(Check_XTU_Service_Tick);
            this.CheckCCStatus.Interval = 30000;
            this.CheckCCStatus.Tick += new global::System.EventHandler(CheckCCStatus_Tick);
            this.ComboKeysMenu.Font = new global::System.Drawing.Font("Segoe UI", 9f);
            this.ComboKeysMenu.ImageScalingSize = new global::System.Drawing.Size(40, 40);
            this.ComboKeysMenu.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[20]
            {
            this.en_us,
            this.en_gb,
            this.zh_tw,
            this.zh_cn,
            this.fr_fr,
            this.fr_ca,
            this.de,
            this.it,
            this.ja,
            this.pt_pt,
            this.pt_br,
            this.es,
            this.ko,
            this.tr_tr,
            this.th_th,
            this.ru_ru,
            this.vi_vn,
            this.toolStripMenuItem1,
            this.oSDToolStripMenuItem1,
            this.KeyboardOptionToolStripMenuItem
            });
            this.ComboKeysMenu.Name = "langMenu";
            this.ComboKeysMenu.Size = new global::System.Drawing.Size(513, 939);
            this.ComboKeysMenu.Text = "Language";
            this.en_us.CheckOnClick = true;
            this.en_us.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.en_us.Name = "en_us";
            this.en_us.Size = new global::System.Drawing.Size(512, 46);
            this.en_us.Tag = "en-us";
            this.en_us.Text = "English (United States)";
            this.en_us.TextDirection = global::System.Windows.Forms.ToolStripTextDirection.Horizontal;
            this.en_us.Click += new global::System.EventHandler(lang_click);
            this.en_gb.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.en_gb.Name = "en_gb";
            this.en_gb.Size = new global::System.Drawing.Size(512, 46);
            this.en_gb.Tag = "en-gb";
            this.en_gb.Text = "English (United Kingdom)";
            this.en_gb.Click += new global::System.EventHandler(lang_click);
            this.zh_tw.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.zh_tw.Name = "zh_tw";
            this.zh_tw.Size = new global::System.Drawing.Size(512, 46);
            this.zh_tw.Tag = "zh-tw";
            this.zh_tw.Text = "中文-繁體 (Chinese Traditional)";
            this.zh_tw.Click += new global::System.EventHandler(lang_click);
            this.zh_cn.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.zh_cn.Name = "zh_cn";
            this.zh_cn.Size = new global::System.Drawing.Size(512, 46);
            this.zh_cn.Tag = "zh-cn";
            this.zh_cn.Text = "中文-简体 (Chinese Simplified)";
            this.zh_cn.Click += new global::System.EventHandler(lang_click);
            this.fr_fr.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.fr_fr.Name = "fr_fr";
            this.fr_fr.Size = new global::System.Drawing.Size(512, 46);
            this.fr_fr.Tag = "fr-fr";
            this.fr_fr.Text = "français (France)";
            this.fr_fr.Click += new global::System.EventHandler(lang_click);
            this.fr_ca.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.fr_ca.Name = "fr_ca";
            this.fr_ca.Size = new global::System.Drawing.Size(512, 46);
            this.fr_ca.Tag = "fr-ca";
            this.fr_ca.Text = "français (Canada)";
            this.fr_ca.Click += new global::System.EventHandler(lang_click);
            this.de.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.de.Name = "de";
            this.de.Size = new global::System.Drawing.Size(512, 46);
            this.de.Tag = "de";
            this.de.Text = "Deutsch (German)";
            this.de.Click += new global::System.EventHandler(lang_click);
            this.it.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.it.Name = "it";
            this.it.Size = new global::System.Drawing.Size(512, 46);
            this.it.Tag = "it";
            this.it.Text = "italiano (Italian)";
            this.it.Click += new global::System.EventHandler(lang_click);
            this.ja.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.ja.Name = "ja";
            this.ja.Size = new global::System.Drawing.Size(512, 46);
            this.ja.Tag = "ja";
            this.ja.Text = "日本語 (Japanese)";
            this.ja.Click += new global::System.EventHandler(lang_click);
            this.pt_pt.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.pt_pt.Name = "pt_pt";
            this.pt_pt.Size = new global::System.Drawing.Size(512, 46);
            this.pt_pt.Tag = "pt-pt";
            this.pt_pt.Text = "português (Portugal)";
            this.pt_pt.Click += new global::System.EventHandler(lang_click);
            this.pt_br.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.pt_br.Name = "pt_br";
            this.pt_br.Size = new global::System.Drawing.Size(512, 46);
            this.pt_br.Tag = "pt-br";
            this.pt_br.Text = "Português (Brazil)";
            this.pt_br.Click += new global::System.EventHandler(lang_click);
            this.es.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.es.Name = "es";
            this.es.Size = new global::System.Drawing.Size(512, 46);
            this.es.Tag = "es";
            this.es.Text = "Español (Spanish)";
            this.es.Click += new global::System.EventHandler(lang_click);
            this.ko.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.ko.Name = "ko";
            this.ko.Size = new global::System.Drawing.Size(512, 46);
            this.ko.Tag = "ko";
            this.ko.Text = "한국어 (Korean)";
            this.ko.Click += new global::System.EventHandler(lang_click);
            this.tr_tr.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.tr_tr.Name = "tr_tr";
            this.tr_tr.Size = new global::System.Drawing.Size(512, 46);
            this.tr_tr.Tag = "tr-tr";
            this.tr_tr.Text = "Türkçe (Turkish)";
            this.tr_tr.Click += new global::System.EventHandler(lang_click);
            this.th_th.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.th_th.Name = "th_th";
            this.th_th.Size = new global::System.Drawing.Size(512, 46);
            this.th_th.Tag = "th-th";
            this.th_th.Text = "ไทย (Thai)";
            this.th_th.Click += new global::System.EventHandler(lang_click);
            this.ru_ru.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.ru_ru.Name = "ru_ru";
            this.ru_ru.Size = new global::System.Drawing.Size(512, 46);
            this.ru_ru.Tag = "ru";
            this.ru_ru.Text = "русский (Russian)";
            this.ru_ru.Click += new global::System.EventHandler(lang_click);
            this.vi_vn.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.vi_vn.Name = "vi_vn";
            this.vi_vn.Size = new global::System.Drawing.Size(512, 46);
            this.vi_vn.Tag = "vi-vn";
            this.vi_vn.Text = "Tiếng Việt (Vietnamese)";
            this.vi_vn.Click += new global::System.EventHandler(lang_click);
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new global::System.Drawing.Size(509, 6);
            this.oSDToolStripMenuItem1.ImageScaling = global::System.Windows.Forms.ToolStripItemImageScaling.None;
            this.oSDToolStripMenuItem1.Name = "oSDToolStripMenuItem1";
            this.oSDToolStripMenuItem1.Size = new global::System.Drawing.Size(512, 46);
            this.oSDToolStripMenuItem1.Text = "OSD";
            this.oSDToolStripMenuItem1.Click += new global::System.EventHandler(oSDToolStripMenuItem1_Click);
            this.KeyboardOptionToolStripMenuItem.Name = "KeyboardOptionToolStripMenuItem";
            this.KeyboardOptionToolStripMenuItem.Size = new global::System.Drawing.Size(512, 46);
            this.KeyboardOptionToolStripMenuItem.Text = "Keyboard Option";
            this.KeyboardOptionToolStripMenuItem.Click += new global::System.EventHandler(KeyboardOptionToolStripMenuItem_Click);
            base.AutoScaleDimensions = new global::System.Drawing.SizeF(16f, 30f);
            base.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            base.ClientSize = new global::System.Drawing.Size(789, 187);
            base.HelpButton = true;
            base.KeyPreview = true;
            base.Margin = new global::System.Windows.Forms.Padding(8, 7, 8, 7);
            base.Name = "Form1";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            this.Text = "HkeyTray";
            base.WindowState = global::System.Windows.Forms.FormWindowState.Minimized;
            base.Load += new global::System.EventHandler(Form1_Load);
            this.ComboKeysMenu.ResumeLayout(false);
            base.ResumeLayout(false);
        }
    }
}
