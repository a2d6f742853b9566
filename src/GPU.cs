/*
 * Wraps a native GPU library loaded at run time and keeps overclock settings in HKCU registry
 * values. Each native-call method loads the library, resolves InitGPU_API and runs it, then
 * resolves further exports by name and calls them through delegates built with
 * Marshal.GetDelegateForFunctionPointer, calling FreeLibrary after the init block. GetGPU_Info
 * fills the public fields (GPU count, name, core and memory ranges, device ID, base clock).
 * Load_OC, Set_NVIDIA_Lock_Frequency and Load_Custom_INI read those fields, so GetGPU_Info must
 * run first on the same instance. The Freq properties read and write the registry directly on
 * every access, with no caching.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;

namespace HkeyTray
{
    public class GPU
    {
        #region DLL Function
        //GPU DLL function
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr LoadLibrary(string name);

        /// <summary>
        /// Together with LoadLibrary and FreeLibrary, this lets each method bind to the library's
        /// exports by name at call time rather than through fixed DllImport entries. Ansi is used
        /// because export names passed to GetProcAddress are narrow strings.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string name);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Each delegate mirrors one export's signature, and the marshaller uses it to call the raw
        /// function pointer, so the delegate must match the native signature exactly for the call
        /// to work.
        /// </summary>
        private delegate int Get_GPU_Overclock_Max();

        private delegate int InitGPU_API();

        private delegate void Lock_Frequency(int GPUindex, int freqkHz);

        private delegate int Get_NVDeviceID(int number);

        private delegate int Get_GPU_TotalNumber();

        private delegate int Set_GPU_Number(int number);

        private delegate int Get_GPU_Overclock_rangeMax();

        private delegate int Get_GPU_Overclock_rangeMin();

        private delegate int Get_Memory_range_max();

        private delegate int Get_Memory_range_min();

        private delegate int Set_CoreOC(int index, int offset);

        private delegate int Set_MEMOC(int index, int offset);

        /// <summary>
        /// Returns a pointer to a UTF-16 string that GetGPU_Info reads with PtrToStringUni; the
        /// pointer is not freed here.
        /// </summary>
        private delegate IntPtr Get_GPU_name();

        private delegate int Get_GPU_Base_Clock();
        #endregion

        //first record
        public void OnFirstRun()
        {
            // Creates or opens the GPU key and sets all four offset values to 0. It then sets the
            // UI value Support_Page_SystemMonitor to 1, which Registry.SetValue stores as a DWORD
            // because the value is an int.
            string subkey = "Software\\ControlCenter2.0\\GPU\\";
            RegistryKey rk1 = Registry.CurrentUser.CreateSubKey(subkey);

            rk1.SetValue("GPUOC_Freq", 0, RegistryValueKind.DWord);
            rk1.SetValue("GPUOC2_Freq", 0, RegistryValueKind.DWord);
            rk1.SetValue("GPUMOC_Freq", 0, RegistryValueKind.DWord);
            rk1.SetValue("GPUMOC2_Freq", 0, RegistryValueKind.DWord);
            rk1.Close();
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\UI\", "Support_Page_SystemMonitor", 1);
        }


        /// <summary>
        /// Returns InitGPU_API's result. A result of 0 means the queries ran and the fields were
        /// filled; any other result skips the queries and is returned unchanged. The method returns
        /// 9999 when the library or any export is missing, and fields set before the missing export
        /// keep their new values.
        /// </summary>
        public int GetGPU_Info()
        {
            IntPtr pDll = IntPtr.Zero;
            IntPtr pAddressOfFunctionToCall;

            pDll = LoadLibrary("NVGPU_DLL.dll");
            if (pDll == IntPtr.Zero)
            {
                return 9999;
            }
            pAddressOfFunctionToCall = GetProcAddress(pDll, "InitGPU_API");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                return 9999;
            }
            InitGPU_API gpuapi = (InitGPU_API)Marshal.GetDelegateForFunctionPointer(
                                      pAddressOfFunctionToCall,
                                      typeof(InitGPU_API));
            int result = gpuapi();
            if (result == 0)
            {
                //get GPU number
                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_GPU_TotalNumber");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_GPU_TotalNumber get_GPU_TotalNumber = (Get_GPU_TotalNumber)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_GPU_TotalNumber));
                // This count decides whether Load_OC, Set_NVIDIA_Lock_Frequency and
                // Load_Custom_INI also touch a second GPU.
                GPU_TotalNumber = get_GPU_TotalNumber();

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_GPU_name");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_GPU_name get_gpu_name = (Get_GPU_name)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_GPU_name));
                // PtrToStringUni reads up to the first null character and gives null for a zero
                // pointer.
                GPUName = Marshal.PtrToStringUni(get_gpu_name());

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_GPU_Overclock_rangeMax");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_GPU_Overclock_rangeMax gpu_oc_Max = (Get_GPU_Overclock_rangeMax)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_GPU_Overclock_rangeMax));
                GPUOCMax = gpu_oc_Max();

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_GPU_Overclock_rangeMin");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_GPU_Overclock_rangeMin gpu_oc_min = (Get_GPU_Overclock_rangeMin)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_GPU_Overclock_rangeMin));
                GPUOCMin = gpu_oc_min();

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_Memory_range_max");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_Memory_range_max mem_oc_max = (Get_Memory_range_max)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_Memory_range_max));
                MEMOCMax = mem_oc_max();

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_Memory_range_min");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_Memory_range_min mem_oc_min = (Get_Memory_range_min)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_Memory_range_min));
                MEMOCMin = mem_oc_min();

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_NVDeviceID");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_NVDeviceID get_NVDeviceID = (Get_NVDeviceID)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_NVDeviceID));
                // Only index 0 is queried here, so this method fills none of the second-GPU fields
                // (NVdeviceID2, GPUOCMax2, GPUName2 and the others), and they keep their initial
                // values.
                NVdeviceID = get_NVDeviceID(0);

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Get_GPU_Base_Clock");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return 9999;
                }
                Get_GPU_Base_Clock get_NVBaseClock = (Get_GPU_Base_Clock)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Get_GPU_Base_Clock));
                // NVBaseClock keeps its 1400 default unless execution reaches this call.
                NVBaseClock = get_NVBaseClock();
            }
            FreeLibrary(pDll);
            return result;
        }

        /// <summary>
        /// Applies the stored core and memory offsets from GPUOC_Freq and GPUMOC_Freq to GPU 0. It
        /// applies the same pair to GPU 1 when two or more GPUs were counted; GPUOC2_Freq and
        /// GPUMOC2_Freq are not read here. Each Set_Increment call loads and initializes the
        /// library again.
        /// </summary>
        public void Load_OC()
        {
            Set_Increment(0, GPUOC_Freq, GPUMOC_Freq);
            if (GPU_TotalNumber >= 2)
            {
                Set_Increment(1, GPUOC_Freq, GPUMOC_Freq);
            }
        }

        /// <summary>
        /// The getter reads the registry on every access. A missing value yields the default "0"
        /// and a missing key yields null, and both convert to 0. Convert.ToInt16 throws
        /// OverflowException for stored values outside -32768..32767, for example a stored 40000,
        /// while the setter writes any int.
        /// </summary>
        public int GPUOC_Freq {
            get => Convert.ToInt16(Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUOC_Freq", "0"));
            set => Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUOC_Freq", value,RegistryValueKind.DWord);
        }

        /// <summary>
        /// Same pattern as GPUOC_Freq under its own value name; OnFirstRun resets it to 0 together
        /// with the other three.
        /// </summary>
        public int GPUOC2_Freq
        {
            get => Convert.ToInt16(Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUOC2_Freq", "0"));
            set => Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUOC2_Freq", value, RegistryValueKind.DWord);
        }

        public int GPUMOC_Freq
        {
            get => Convert.ToInt16(Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUMOC_Freq", "0"));
            set => Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUMOC_Freq", value, RegistryValueKind.DWord);
        }

        public int GPUMOC2_Freq
        {
            get => Convert.ToInt16(Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUMOC2_Freq", "0"));
            set => Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\GPU", "GPUMOC2_Freq", value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// GetGPU_Info fills these from the native range queries, and Load_Custom_INI writes them
        /// to the registry whenever no INI value overrides them.
        /// </summary>
        public int GPUOCMax;
        public int GPUOCMin;
        public int MEMOCMax;
        public int MEMOCMin;
        
        public int GPUOCRange;
        public int MemoryOCRange;
        public int NVdeviceID;        

        
        public int GPUOCMax2;
        public int GPUOCRange2;
        public int MemoryOCRange2;
        public int NVdeviceID2;        

        /// <summary>
        /// Stays 0 until GetGPU_Info runs. With 0 or 1, every branch for a second GPU is skipped.
        /// </summary>
        public int GPU_TotalNumber = 0;   
        public int SupportGPUOC_WMI = 0;
        public int SupportGPUcustom_WMI = 0;

        public int NVIDAI_Lock_Frequency = 0;
        public int NVIDAI_Lock_Frequency2 = 0;

        public string GPUName = "";
        public string GPUName2 = "";

        /// <summary>
        /// This default remains when GetGPU_Info never reaches the base-clock query.
        /// </summary>
        public int NVBaseClock = 1400;


        /// <summary>
        /// Applies a core offset, then a memory offset, to the GPU at index after a fresh library
        /// load and init. If init returns nonzero, nothing is applied. If Set_MEMOC is missing, the
        /// core offset has already been applied. The caller gets no result either way.
        /// </summary>
        public void Set_Increment(int index, int CORE_Freq, int MEM_Freq)
        {

            IntPtr pDll = IntPtr.Zero;
            IntPtr pAddressOfFunctionToCall;

            pDll = LoadLibrary("NVGPU_DLL.dll");
            if (pDll == IntPtr.Zero)
            {
                return;
            }
            pAddressOfFunctionToCall = GetProcAddress(pDll, "InitGPU_API");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                return;
            }
            InitGPU_API gpuapi = (InitGPU_API)Marshal.GetDelegateForFunctionPointer(
                                      pAddressOfFunctionToCall,
                                      typeof(InitGPU_API));
            int result = gpuapi();
            if (result == 0)
            {
                pAddressOfFunctionToCall = GetProcAddress(pDll, "Set_CoreOC");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return;
                }

                Set_CoreOC setcore = (Set_CoreOC)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Set_CoreOC));
                setcore(index, CORE_Freq);

                pAddressOfFunctionToCall = GetProcAddress(pDll, "Set_MEMOC");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return;
                }

                Set_MEMOC setmem = (Set_MEMOC)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Set_MEMOC));
                setmem(index, MEM_Freq);
            }
            FreeLibrary(pDll);
        }

        /// <summary>
        /// Sends the same Freq to GPU 0 and, when at least two GPUs were counted, to GPU 1. The
        /// value goes unchanged to the export's freqkHz parameter, and nothing is stored in the
        /// registry.
        /// </summary>
        public void Set_NVIDIA_Lock_Frequency(int Freq)
        {
            IntPtr pDll = IntPtr.Zero;
            IntPtr pAddressOfFunctionToCall;

            pDll = LoadLibrary("NVGPU_DLL.dll");
            if (pDll == IntPtr.Zero)
            {
                return;
            }
            pAddressOfFunctionToCall = GetProcAddress(pDll, "InitGPU_API");
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                return;
            }
            InitGPU_API gpuapi = (InitGPU_API)Marshal.GetDelegateForFunctionPointer(
                                      pAddressOfFunctionToCall,
                                      typeof(InitGPU_API));
            int result = gpuapi();
            if (result == 0)
            {
                pAddressOfFunctionToCall = GetProcAddress(pDll, "Lock_Frequency");
                if (pAddressOfFunctionToCall == IntPtr.Zero)
                {
                    return;
                }
                Lock_Frequency lockfreq = (Lock_Frequency)Marshal.GetDelegateForFunctionPointer(
                                          pAddressOfFunctionToCall,
                                          typeof(Lock_Frequency));
                lockfreq(0,Freq);
                if (GPU_TotalNumber >= 2)
                {
                    lockfreq(1, Freq);
                }
            }
            FreeLibrary(pDll);
        }

        /// <summary>
        /// Copies the value into retStr, truncated to bufferSize characters. When the section or
        /// key is absent, it copies def instead.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(String section, String key, String def, System.Text.StringBuilder retStr, int bufferSize, String filePath);

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Publishes the device ID and the core and memory offset limits to the GPU registry key,
        /// letting custom.ini override the limits that came from the library. The method only reads
        /// fields, so GetGPU_Info must have filled them first.
        /// </summary>
        public void Load_Custom_INI()
        {
            // custom.ini lies beside the executable
            string ini_path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\custom.ini";

            string user_profile = "HKEY_CURRENT_USER" + @"\Software\ControlCenter2.0\GPU";


            Registry.SetValue(user_profile, "ID", NVdeviceID, RegistryValueKind.DWord);
            if(GPU_TotalNumber > 1)
            {
                // NVdeviceID2 is not assigned anywhere in this class, so this writes its current
                // field value, 0 unless other code sets it.
                Registry.SetValue(user_profile, "ID2", NVdeviceID2, RegistryValueKind.DWord);
            }


            // Without the INI file, the four limits reported by the library are written as they
            // are.
            if (!System.IO.File.Exists(ini_path))
            {
                Registry.SetValue(user_profile, "GPUOCMax", GPUOCMax, RegistryValueKind.DWord);
                Registry.SetValue(user_profile, "GPUOCMin", GPUOCMin, RegistryValueKind.DWord);
                Registry.SetValue(user_profile, "MEMOCMax", MEMOCMax, RegistryValueKind.DWord);
                Registry.SetValue(user_profile, "MEMOCMin", MEMOCMin, RegistryValueKind.DWord);
            }
            else
            {
                System.Text.StringBuilder temp = new System.Text.StringBuilder(255);
                // "null" is the default passed to GetPrivateProfileString, so an absent key reads
                // back as that text and selects the library value.
                string notfound = "null";
                string temp_max = "null";
                string temp_min = "null";
                // i is the buffer size and matches the StringBuilder's 255 capacity. j only
                // receives the TryParse output.
                int i = 255;
                int j = 0;
                string _NVdeviceID;
                string _section;

                _NVdeviceID = NVdeviceID.ToString();
                // The section name is the decimal device ID, prefixed with SLI_ when two or more
                // GPUs were counted. For example, device ID 7890 looks up [7890] with one GPU and
                // [SLI_7890] with two.
                if (GPU_TotalNumber < 2)
                {
                    _section = _NVdeviceID;
                }
                else
                {
                    _section = "SLI_" + _NVdeviceID;
                }

                // The same StringBuilder is reused, so each ToString must run right after its own
                // read.
                GetPrivateProfileString(_section, "CoreMAX", notfound, temp, i, ini_path);
                temp_max = temp.ToString();
                GetPrivateProfileString(_section, "CoreMIN", notfound, temp, i, ini_path);
                temp_min = temp.ToString();
                // An INI value is used only if it parses as int, and Convert.ToInt16 then stores
                // it. That call throws OverflowException outside the Int16 range; for example,
                // 40000 parses as int but throws here. A non-numeric value such as "abc" falls
                // back to GPUOCMax.
                if (temp_max == "null" || !int.TryParse(temp_max, out j))
                    Registry.SetValue(user_profile, "GPUOCMax", GPUOCMax, RegistryValueKind.DWord);
                else
                {
                    Registry.SetValue(user_profile, "GPUOCMax", Convert.ToInt16(temp_max), RegistryValueKind.DWord);
                }
                // Max and min are decided separately, so the INI may override one and leave the
                // other at the library value.
                if (temp_min == "null" || !int.TryParse(temp_min, out j))
                    Registry.SetValue(user_profile, "GPUOCMin", GPUOCMin, RegistryValueKind.DWord);
                else
                {
                    Registry.SetValue(user_profile, "GPUOCMin", Convert.ToInt16(temp_min), RegistryValueKind.DWord);
                }


                // Memory limits follow the same rules, using the VRAMMAX and VRAMMIN keys of the
                // same section.
                GetPrivateProfileString(_section, "VRAMMAX", notfound, temp, i, ini_path);
                temp_max = temp.ToString();
                GetPrivateProfileString(_section, "VRAMMIN", notfound, temp, i, ini_path);
                temp_min = temp.ToString();
                if (temp_max == "null" || !int.TryParse(temp_max, out j))
                    Registry.SetValue(user_profile, "MEMOCMax", MEMOCMax, RegistryValueKind.DWord);
                else
                {
                    Registry.SetValue(user_profile, "MEMOCMax", Convert.ToInt16(temp_max), RegistryValueKind.DWord);
                }
                if (temp_min == "null" || !int.TryParse(temp_min, out j))
                    Registry.SetValue(user_profile, "MEMOCMin", MEMOCMin, RegistryValueKind.DWord);
                else
                {
                    Registry.SetValue(user_profile, "MEMOCMin", Convert.ToInt16(temp_min), RegistryValueKind.DWord);
                }
            }

            
        }
    }
}
