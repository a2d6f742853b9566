/*
 * Counts wireless LAN interfaces with the native WLAN API. GetWLANCounter opens a client handle,
 * asks for the interface list, reads the count from the list's first four bytes, frees the list
 * and closes the handle. A nonzero status from the open or the enumeration becomes an
 * InvalidOperationException that carries the code.
 */
namespace PlatformInvoke
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Counts the wireless LAN interfaces through the WLAN API.
    /// </summary>
    public class wifi
    {
        /// <summary>
        /// The client version asked for in WlanOpenHandle; the version the API agrees to is
        /// returned but not used.
        /// </summary>
        private const uint WLAN_CLIENT_VERSION = 2;

        [DllImport("wlanapi.dll")]
        private static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        [DllImport("wlanapi.dll")]
        private static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// The list starts with its item count (WLAN_INTERFACE_INFO_LIST.dwNumberOfItems). A failed
        /// call throws, which the caller reads as no adapter.
        /// </summary>
        public int GetWLANCounter()
        {
            uint negotiatedVersion;
            IntPtr handle;
            uint error = WlanOpenHandle(WLAN_CLIENT_VERSION, IntPtr.Zero, out negotiatedVersion, out handle);
            if (error != 0)
            {
                throw new InvalidOperationException("WlanOpenHandle failed: " + error);
            }
            // The try begins only once the handle exists, so a failed open has nothing to close,
            // while a failed enumeration still closes the handle.
            try
            {
                IntPtr list;
                error = WlanEnumInterfaces(handle, IntPtr.Zero, out list);
                if (error != 0)
                {
                    throw new InvalidOperationException("WlanEnumInterfaces failed: " + error);
                }
                // dwNumberOfItems is a DWORD at offset 0, read here as a signed int; the list is
                // freed right after, so nothing may read it later.
                int count = Marshal.ReadInt32(list);
                WlanFreeMemory(list);
                return count;
            }
            finally
            {
                WlanCloseHandle(handle, IntPtr.Zero);
            }
        }
    }
}
