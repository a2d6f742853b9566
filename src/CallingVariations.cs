/*
 * Gathers P/Invoke bindings to several native DLLs, a handful of Win32 calls and a few WMI helpers
 * into one static class, so callers reach hardware and power features through a single type. The
 * bindings are thin: each call goes straight to the native export, and the class adds no locking
 * or caching around them. The static fields are process-wide, so every caller shares and
 * overwrites the same values. GetGarneliaProductName is the main logic: it reads the native
 * product ID, records it in the registry, then maps it to a model string through a chain of
 * checks. In most branches the ID alone decides the string, but one group also queries the
 * baseboard through WMI.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;

using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace HkeyTray
{
    internal class CallingVariations
    {
        /// <summary>
        /// Sequential layout makes the marshaler lay out the six ints in declared order, so they
        /// line up with the block the ordinal-25 export returns by value. Reordering, adding or
        /// removing a field shifts every later value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NtPowerInformation
        {
            public int AcOnLine;
            public int BatteryPresent;
            public int Charging;
            public int Discharging;
            public int MaxCapacity;
            public int RemainingCapacity;
        }

        /// <summary>
        /// These are the Win32 flag values for the mouse_event dwFlags argument. They can be OR-ed
        /// together, for example MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP (0x2 | 0x4 = 0x6) for a
        /// down-up click in one call.
        /// </summary>
        public const int MOUSEEVENTF_LEFTDOWN = 0X2;
        public const int MOUSEEVENTF_LEFTUP = 0X4;
        public const int MOUSEEVENTF_MIDDLEDOWN = 0X20;
        public const int MOUSEEVENTF_MIDDLEUP = 0X40;
        public const int MOUSEEVENTF_MOVE = 0X1;
        public const int MOUSEEVENTF_ABSOLUTE = 0X8000;
        public const int MOUSEEVENTF_RIGHTDOWN = 0X8;
        public const int MOUSEEVENTF_RIGHTUP = 0X10;
        /// <summary>
        /// Shared static state, visible to every caller in the process. A write from one place is
        /// what the next reader anywhere sees, and nothing here synchronizes access.
        /// </summary>
        public static int LastVol;
        public static int BR;
        public static int LastBR;
        public static string TouchpadStatus;
        public static string WLANStatus;

        /// <summary>
        /// A bare DLL name is resolved through the normal Windows DLL search the first time any of
        /// its functions is called. A missing DLL or export shows up then as DllNotFoundException
        /// or EntryPointNotFoundException, not when the class loads.
        /// </summary>
        [DllImport("GetProductdll.dll")]
        public static extern int GetProductID_PCI();

        [DllImport("GetProductdll.dll")]
        public static extern int GetDocking();

        [DllImport("GetProductdll.dll")]
        public static extern int GetCCD();

        [DllImport("wlandll.dll")]
        public static extern int setwlan(int data);

        [DllImport("wlandll.dll")]
        public static extern int getwlan();

        [DllImport("AudioControlDLL.dll")]
        public static extern void CloseAdu();

        [DllImport("AudioControlDLL.dll")]
        public static extern int OpenAdu();

        [DllImport("AudioControlDLL.dll")]
        public static extern int GetMute();

        [DllImport("AudioControlDLL.dll")]
        public static extern int SetMute(int State);

        [DllImport("AudioControlDLL.dll")]
        public static extern int GetVolume();

        [DllImport("AudioControlDLL.dll")]
        public static extern int SetVolume(int volume);

        /// <summary>
        /// Blocks the calling thread for the given milliseconds. Called on the UI thread, it
        /// freezes the tray UI for that long.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void Sleep(UInt32 dwMilliseconds);

        [DllImport("kernel32")]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("User32")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("brightness.dll")]
        public static extern bool SetBrightness(int Brightness);

        [DllImport("brightness.dll")]
        public static extern int GetBrightness();

        [DllImport("brightnessGPU.dll")]
        public static extern bool SetBrightnessGPU(int Brightness);

        [DllImport("brightnessGPU.dll")]
        public static extern int GetBrightnessGPU();

        [DllImport("powerlife.dll")]
        public static extern int UMAModeExist();

        [DllImport("powerlife.dll")]
        public static extern int x72Special();

        [DllImport("powerlife.dll")]
        public static extern int GetVideoTimeoutAC(int p1);

        [DllImport("powerlife.dll")]
        public static extern int CreatePowerPlan();

        [DllImport("powerlife.dll")]
        public static extern void DeletePowerPlan();

        [DllImport("powerlife.dll")]
        public static extern int SetVideoTimeoutAC(int p1, int p2);

        [DllImport("powerlife.dll")]
        public static extern int SetHDDTimeoutAC(int p1, int p2);

        /// <summary>
        /// From here on, EntryPoint "#n" binds by export ordinal, not by name. The C# method name
        /// can change freely, but changing the number binds a different native function.
        /// </summary>
        [DllImport("powerlife.dll", EntryPoint = "#21")]
        public static extern byte GetActivePowerPlan();

        [DllImport("powerlife.dll", EntryPoint = "#22")]
        public static extern void SetActivePowerPlan(int p1);

        /// <summary>
        /// The 16-byte Guid comes back by value from the native export, and SetActivePowerPlanGUID
        /// passes one in by value.
        /// </summary>
        [DllImport("powerlife.dll", EntryPoint = "#43")]
        public static extern Guid GetActivePowerPlanGUID();

        [DllImport("powerlife.dll", EntryPoint = "#44")]
        public static extern int SetActivePowerPlanGUID(Guid p1);

        /// <summary>
        /// Marshals the native result straight into the NtPowerInformation struct declared above,
        /// so the struct's layout must match what this export returns.
        /// </summary>
        [DllImport("powerlife.dll", EntryPoint = "#25")]
        public static extern NtPowerInformation GetNtPowerInformation();

        [DllImport("powerlife.dll", EntryPoint = "#29")]
        public static extern byte GetLIDACTIONAC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#30")]
        public static extern byte GetLIDACTIONDC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#32")]
        public static extern byte GetPBUTTONACTIONAC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#33")]
        public static extern byte GetPBUTTONACTIONDC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#34")]
        public static extern byte GetSBUTTONACTIONAC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#35")]
        public static extern byte GetSBUTTONACTIONDC(byte p1);

        [DllImport("powerlife.dll", EntryPoint = "#31")]
        public static extern void MySystemShutDown(int p1);

        [DllImport("powerlife.dll", EntryPoint = "#36")]
        public static extern byte SetACBrightness(int p1);

        [DllImport("powerlife.dll", EntryPoint = "#37")]
        public static extern byte GetACBrightness(int p1);

        [DllImport("powerlife.dll", EntryPoint = "#39")]
        public static extern byte SetDCBrightness(int p1);

        [DllImport("powerlife.dll", EntryPoint = "#40")]
        public static extern byte GetDCBrightness(int p1);

        [DllImport("powerlife.dll", EntryPoint = "#38")]
        public static extern byte ReloadActivePowerPlan();

        [DllImport("powerlife.dll", EntryPoint = "#41")]
        public static extern byte SetUSB(int a);
        [DllImport("powerlife.dll")]
        public static extern int SetVideoDimAC(int p1, int p2);

        [DllImport("powerlife.dll")]
        public static extern int SetVideoDimDC(int p1, int p2);

        [DllImport("powerlife.dll")]
        public static extern int P270_ASPM_Fix();

        [DllImport("audio10ec.dll")]
        public static extern bool pc_beep_Mute(bool p1);

        /// <summary>
        /// SetLastError = true lets a caller read the Win32 error with Marshal.GetLastWin32Error
        /// right after the call. ExactSpelling stops the marshaler from looking for A/W-suffixed
        /// variants.
        /// </summary>
        [DllImport("user32", EntryPoint = "mouse_event", CharSet = CharSet.Ansi,
        ExactSpelling = true, SetLastError = true)]
        public static extern void mouse_event(UInt32 dwFlags, Int32 dx, Int32 dy, UInt32 cButtons, UIntPtr dwExtraInfo);

        /// <summary>
        /// Ordinal bindings into a separate DLL from the powerlife group, so these numbers count
        /// within ecview.dll's own export table.
        /// </summary>
        [DllImport("ecview.dll", EntryPoint = "#16")]
        public static extern void SetP18Mute(int a);

        [DllImport("ecview.dll", EntryPoint = "#17")]
        public static extern void SetP18Volume(int a);

        [DllImport("THXDll.dll")]
        public static extern int GetTHXMaster();

        [DllImport("THXDll.dll")]
        public static extern int SetTHXMaster(int data);

        [DllImport("Monitor.dll")]
        public static extern bool Mode();

        [DllImport("DeviceInfo.dll")]
        public static extern int GetBT();

        [DllImport("DeviceInfo.dll")]
        public static extern int Get3G();

        /// <summary>
        /// Asks WMI to reboot through the Win32_OperatingSystem Reboot method. This needs the
        /// shutdown privilege, which EnablePrivileges turns on for the WMI connection.
        /// </summary>
        public static void Reboot()
        {
            ManagementClass OS = new ManagementClass("Win32_OperatingSystem");
            OS.Scope.Options.EnablePrivileges = true;
            // Calls Reboot on every instance returned. InvokeMethod's return value is discarded,
            // so only an exception reaches the caller.
            foreach (ManagementObject p in OS.GetInstances())
            {
                p.InvokeMethod("Reboot", null, null);
            }
            OS.Dispose();
        }

        /// <summary>
        /// Returns the first Win32_OperatingSystem instance's OSArchitecture, prefixed with
        /// "OSArchitecture:". It returns null only when the query yields no instances.
        /// </summary>
        public static string GetOSArchitecture()
        {
            ManagementObjectSearcher Win32_OperatingSystem = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject WmiObject in Win32_OperatingSystem.Get())
            {
                return "OSArchitecture:" + WmiObject["OSArchitecture"];
            }
            return null;
        }

        /// <summary>
        /// Same first-instance pattern for the baseboard. A board whose Product is "ABC" gives
        /// "Product:ABC", and an empty result set gives null.
        /// </summary>
        public static string GetCustomerProductName()
        {
            ManagementObjectSearcher Win32_BaseBoard = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");
            foreach (ManagementObject WmiObject in Win32_BaseBoard.Get())
            {
                return "Product:" + WmiObject["Product"];
            }
            return null;
        }

        /// <summary>
        /// Returns the raw ID without the registry write that GetGarneliaProductName does.
        /// </summary>
        public static int GetGarneliaProductID()
        {
            return GetProductID_PCI();
        }
        /// <summary>
        /// Each call first stores the raw ID as a DWORD named pci_id under the current user's
        /// software key, then picks a model string. The checks run top to bottom and the first
        /// matching branch decides, so an ID listed in two branches would always get the earlier
        /// name. Callers compare the returned text, so changing a returned string changes behaviour
        /// elsewhere.
        /// </summary>
        public static string GetGarneliaProductName()
        {
            int productID = GetProductID_PCI();
            // The write happens before any mapping, so the registry holds the ID even when the
            // result is the fallback string.
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\", "pci_id", productID, RegistryValueKind.DWord);
            if ((productID == 5456) || (productID == 14080) || (productID == 16641) || (productID == 20784) || (productID == 20800)
                || (productID == 28944) || (productID == 28976) || (productID == 28992))
            {
                return "B41S";
            }
            if ((productID == 624) || (productID == 625) || (productID == 29184))
            {
                return "X7200";
            }
            if ((productID == 1297) || (productID == 1298) || (productID == 13568))
            {
                return "T5110";
            }
            if (productID == 2307)
            {
                return "D900F";
            }
            if (productID == 2051)
            {
                return "M540SS";
            }
            if (productID == 21765)
            {
                return "W150DAQ";
            }
            if (productID == 17681)
            {
                return "AMD_APU";
            }
            if (productID == 886)
            {
                return "P37xSM";
            }
            if (productID == 21121 || productID == 20742 || productID == 29825 || productID == 28932)
            {
                return "P1517SM";
            }
            if (productID == 1345)
            {
                return "EU1";
            }
            if (productID == 560 || productID == 8960 || productID == 8982)
            {
                return "W230ST";
            }
            // In this group the ID alone is not enough. The baseboard's Product and Manufacturer
            // strings choose between two names, with the second name as the default.
            if (productID == 25856 || productID == 25857 || productID == 25858 || productID == 25860
                || productID == 25861 || productID == 25863 || productID == 25864 || productID == 25865 || productID == 25872
                || productID == 25957 || productID == 26376 || productID == 26377)
            {
                string product = "";
                string manufacturer = "";
                // Any WMI failure, such as an unavailable service or an access error, is swallowed
                // by the empty catch. Control then falls through to this group's default name.
                try
                {
                    ManagementObjectSearcher Win32_BaseBoard = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");
                    foreach (ManagementObject WmiObject in Win32_BaseBoard.Get())
                    {
                        // Convert.ToString turns a missing (null) WMI property into an empty
                        // string, so the Contains checks below never run on null.
                        product = Convert.ToString(WmiObject["Product"]);
                        manufacturer = Convert.ToString(WmiObject["Manufacturer"]);
                        // Any one substring hit in the product, or the checked manufacturer text,
                        // is enough. Instances are checked in turn, and the first that matches
                        // ends the search.
                        if (product.Contains("NJ59") || product.Contains("W652SC-E") || product.Contains("5970") || manufacturer.Contains("EPSON"))
                        {
                            return "W652SH";
                        }
                    }
                }
                catch
                {
                }
                return "W6567x";
            }
            if (productID == 13569 || productID == 13623 || productID == 13648)
            {
                return "W3537SS";
            }
            if (productID == 592 || productID == 593)
            {
                return "W25x";
            }
            if (productID == 2368)
            {
                return "W94x";
            }
            if (productID == 25941 || productID == 25942 || productID == 25943)
            {
                return "P65x";
            }
            if (productID == 25920 || productID == 25921 || productID == 25922 || productID == 25923 || productID == 26496 || productID == 26497 || productID == 26498 || productID == 26499)
            {
                return "P6567xRG/RE";
            }
            if (productID == 27137 || productID == 27138 || productID == 27139 || productID == 27140 || productID == 27393 || productID == 27394 || productID == 27395 || productID == 27396)
            {
                return "P6567xRS/RP3/RP6";
            }
            if (productID == 26017 || productID == 26018 || productID == 26019 || productID == 26020 || productID == 26529 || productID == 26530 || productID == 26531 || productID == 26532)
            {
                return "P6xHS/HPx";
            }
            if (productID == 20744)
            {
                return "W510LU";
            }
            if (productID == 9249 || productID == 9250 || productID == 9253 || productID == 9254)
            {
                return "N2X0JU";
            }
            if (productID == 578)
            {
                return "N2X0LU";
            }
            // Inclusive range: 2160 and 2170 both match, so 11 consecutive IDs map here. It is the
            // only range check in the chain.
            if (productID >= 2160 && productID <= 2170)
            {
                return "P870DM";
            }
            if (productID == 13670 || productID == 13672)
            {
                return "N350DV/DW";
            }
            if (productID == 21760)
            {
                return "N550RC";
            }
            if (productID == 25992)
            {
                return "N650DU";
            }
            if (productID == 5377 || productID == 5378 || productID == 5379 || productID == 5380 || productID == 5889 || productID == 5890 || productID == 5891 || productID == 5892)
            {
                return "N1xRF1";
            }
            if (productID == 9232 || productID == 9233 || productID == 9237 || productID == 9238)
            {
                return "N250BU";
            }
            if (productID == 1872 || productID == 1873)
            {
                return "N750BU";
            }
            if (productID == 4867 || productID == 4868)
            {
                return "N130BU";
            }
            if (productID == 26033 || productID == 26034 || productID == 26545 || productID == 26546)
            {
                return "PA70Hx";
            }
            if (productID == 4883)
            {
                return "N130WU";
            }
            if (productID == 25914)
            {
                return "W65KL";
            }
            if (productID == 33024)
            {
                return "X8100";
            }
            if (productID == 33840)
            {
                return "W840T";
            }
            if (productID == 38912)
            {
                return "M980NU";
            }
            if (productID == 37120)
            {
                return "A91";
            }
            if (productID == 32768)
            {
                return "P180HM";
            }
            if (productID == 29952 || productID == 30464)
            {
                return "P7577xZM";
            }
            if (productID == 29954 || productID == 29955 || productID == 29956 || productID == 29957 || productID == 29961 || productID == 29968 || productID == 30466 || productID == 30467 || productID == 30468 || productID == 30469 || productID == 30470 || productID == 30473 || productID == 30480)
            {
                return "P7577xDM";
            }
            if (productID == 29958 || productID == 29959 || productID == 30471 || productID == 30472)
            {
                return "P7577xKM";
            }
            if (productID == 34057 || productID == 34569)
            {
                return "N8x0HCHN";
            }
            if (productID == 34183)
            {
                return "N87xHL";
            }
            if (productID == 34075)
            {
                return "N85KP6";
            }
            if (productID == 38369)
            {
                return "P95ER";
            }
            if (productID == 34091 || productID == 34603)
            {
                return "N8XXEJ_EK";
            }
            // Any ID not listed above falls through to "Normal", including 0 or a negative value
            // from the native call.
            return "Normal";
        }
    }
}
