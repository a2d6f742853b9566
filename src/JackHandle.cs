/*
 * Scans the Windows device list through SetupAPI for audio-class devices whose hardware IDs
 * contain HDAUDIO, and turns their vendor string and node status into a small integer code.
 * GetAudioDeviceType builds a device set over all classes and walks it by index. It keeps devices
 * whose class GUID equals AudioGuid and reads each one's hardware ID string with
 * GetStringPropertyForDevice. CheckError turns Win32 error codes into exceptions, which end the
 * scan both on failure and at the end of the list.
 */
using System;
using System.Runtime.InteropServices; // For DllImport
using System.Text;

namespace HkeyTray
{
    public class JackHandle
    {
        /// <summary>
        /// Managed copy of SetupAPI's per-device record. Field order and types must match the
        /// native layout because it is passed straight to the setupapi.dll calls; devInst is the
        /// handle given to CM_Get_DevNode_Status.
        /// </summary>
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        internal enum Scopes
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004

        }
        
        internal enum StateChangeAction
        {
            Enable = 0x00000001,
            Disable = 0x00000002,
            PropChange = 0x00000003,
            Start = 0x00000004,
            Stop = 0x00000005
        }

        const uint DIGCF_DEFAULT = 0x00000001; // only valid with DIGCF_DEVICEINTERFACE
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        Guid AudioGuid = new Guid("4d36e96c-e325-11ce-bfc1-08002be10318");

        const uint ERROR_INVALID_DATA = 13;
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;
        const uint DIF_PROPERTYCHANGE = 0x00000012;
        const int CR_SUCCESS = 0x00000000;
        const int DeviceFailed = 0;
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;
        const int DN_HAS_PROBLEM = 0x00000400;
        const int CM_PROB_DISABLED = 0x00000016;
        const int DN_PRIVATE_PROBLEM = 0x00008000;
        const int DN_STARTED = 0x00000008;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report each call's error code, which
        /// CheckError and the end-of-list test rely on.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPWStr)] string Enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, uint Property, out uint PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, [In, Out] ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(ref int pulStatus, ref int pulProblemNumber, uint dnDevInst, int ulFlags);

        /// <summary>
        /// Returns 1 when an HDAUDIO device's IDs contain VEN_10EC and its node status can be read,
        /// and 2 for VEN_1106 under the same condition. It also returns 2 when an HDAUDIO device
        /// was seen, its status call failed and no later device returned early; otherwise it
        /// returns 0.
        /// </summary>
        public int GetAudioDeviceType()
        {
            
            Guid g = Guid.Empty;
            IntPtr info = IntPtr.Zero;
            bool found = false;
            int rtkFlags=0;
            try
            {
                // An empty GUID with DIGCF_ALLCLASSES asks for devices of every class; the audio
                // filter is applied per device through classGuid.
                info = SetupDiGetClassDevsW(ref g, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // SetupAPI reads cbSize to validate the struct, so it is set before the first
                // enumeration call.
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                int idx = 0;

                // The loop has no exit test of its own. It ends by a return or by an exception
                // from CheckError, which the empty catch swallows so control falls through to the
                // found/rtkFlags result.
                while (true)
                {
                    bool success = SetupDiEnumDeviceInfo(info, (uint)idx, out devdata);

                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        // A nonzero code makes CheckError throw, which ends the loop at the end of
                        // the list.
                        CheckError("No device found matching filter.", 851967);
                    }
                    CheckError("SetupDiEnumDeviceInfo", -1);

                    
                    if (devdata.classGuid == AudioGuid)
                    {

                        string hardwareIDS=GetStringPropertyForDevice(info, devdata, 1);
                        //HDAUDIO\FUNC_01&VEN_10EC&DEV_0255&SUBSYS_144650E2&REV_1001
                        if (hardwareIDS != null && hardwareIDS.Contains("HDAUDIO"))
                        {
                            int devStatus = 0;
                            int problemNumber = 0;
                            found = true;
                            // Only the return code is checked. A failure marks the result as 2
                            // without stopping the scan.
                            if (CM_Get_DevNode_Status(ref devStatus, ref problemNumber, devdata.devInst, 0) != CR_SUCCESS)
                            {
                                rtkFlags = 2;
                            }
                            else
                            {
                                // Returning from inside try still runs finally, so the device set
                                // is destroyed on this path too. A device with neither vendor
                                // string leaves rtkFlags unchanged and the scan moves on.
                                if (hardwareIDS.Contains("VEN_10EC")) return 1;
                                else if (hardwareIDS.Contains("VEN_1106")) return 2;
                            }
                        }
                    }

                    idx++;
                }
            }
            catch
            {
            }
            finally
            {
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }

            // found is true once any HDAUDIO audio device was seen. rtkFlags is then 2 if any of
            // their status calls failed, else 0.
            if (found)
            {
                return rtkFlags;
            }
            return 0;

        }


        /// <summary>
        /// Throws ApplicationException when the code is nonzero. The default -1 reads the thread's
        /// last Win32 error, and any other value is used as given, so CheckError(msg, 0) never
        /// throws and CheckError(msg, 259) always does.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror ;
            if (error != 0)
            {
                throw new ApplicationException(String.Format("Error disabling hardware device (Code {0}): {1}", error, message));
            }
        }

        /// <summary>
        /// Reads one device registry property into a fixed 512-byte unmanaged buffer and decodes
        /// the reported byte count as UTF-16. It returns null on ERROR_INVALID_DATA, throws through
        /// CheckError on any other nonzero error, and frees the buffer in finally on every path.
        /// </summary>
        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            uint proptype, needed;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                uint bufferSize = 512;
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                needed = 0;
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, buffer, bufferSize, ref needed);

                int lastError = Marshal.GetLastWin32Error();

                if (lastError == ERROR_INVALID_DATA)
                {
                    return null;
                }
                // A list longer than the buffer fails here, before anything is copied.
                CheckError("SetupDiGetDeviceProperty", lastError);

                // needed is a byte count: 120 bytes yield 60 UTF-16 characters. Embedded null
                // characters stay in the string, so Contains in the caller searches the whole
                // value.
                byte[] bytes = new byte[needed];

                Marshal.Copy(buffer, bytes, 0, (int)needed);

                return Encoding.Unicode.GetString(bytes);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
