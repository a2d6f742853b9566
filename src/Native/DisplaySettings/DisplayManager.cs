/*
 * Reads the current mode of the display that a null device name selects, through user32's
 * EnumDisplaySettings, and can write it back rotated through ChangeDisplaySettings. Both public
 * methods start from GetCurrentMode. GetCurrentSettings copies size, orientation, depth and
 * frequency into a DisplaySettings value, while RotateScreen edits the same structure and passes
 * it back. The private DEVMODE must match the native ANSI layout field for field, because the
 * marshaller copies it by position in both directions.
 */
namespace Native.DisplaySettings
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Reads the primary display's current mode and applies a new orientation to it.
    /// </summary>
    internal static class DisplayManager
    {
        /// <summary>
        /// -1 asks for the mode in use now instead of an entry of the mode list; GetCurrentSettings
        /// also stores it as Index.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Bits of dmFields that name which members ChangeDisplaySettings should read.
        /// </summary>
        private const int DM_DISPLAYORIENTATION = 0x80;
        private const int DM_PELSWIDTH = 0x80000;
        private const int DM_PELSHEIGHT = 0x100000;

        /// <summary>
        /// Both strings are 32 inline one-byte characters, as the ANSI entry points expect;
        /// reordering, resizing or dropping a field shifts every later one, so width, height and
        /// orientation would come from the wrong bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsA", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsA", CharSet = CharSet.Ansi)]
        private static extern int ChangeDisplaySettings(ref DEVMODE devMode, int flags);

        private static DEVMODE GetCurrentMode()
        {
            DEVMODE mode = new DEVMODE();
            // The API reads dmSize to learn how large a structure it was given, so it must be set
            // before the call.
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            if (!EnumDisplaySettings(null, ENUM_CURRENT_SETTINGS, ref mode))
            {
                throw new InvalidOperationException("The current display mode cannot be read.");
            }
            return mode;
        }

        public static DisplaySettings GetCurrentSettings()
        {
            DEVMODE mode = GetCurrentMode();
            return new DisplaySettings
            {
                Index = ENUM_CURRENT_SETTINGS,
                Width = mode.dmPelsWidth,
                Height = mode.dmPelsHeight,
                Orientation = (Orientation)mode.dmDisplayOrientation,
                BitCount = mode.dmBitsPerPel,
                Frequency = mode.dmDisplayFrequency
            };
        }

        /// <summary>
        /// Width and height trade places when the turn changes between landscape (0, 180) and
        /// portrait (90, 270).
        /// </summary>
        public static void RotateScreen(Orientation orientation)
        {
            DEVMODE mode = GetCurrentMode();
            // Orientations 1 and 3 (90 and 270) are odd, so an odd value means portrait: turning a
            // 1920x1080 mode from 0 to 1 swaps it to 1080x1920, while going from 1 to 3 keeps the
            // size.
            bool portraitNow = (mode.dmDisplayOrientation % 2) == 1;
            bool portraitNext = ((int)orientation % 2) == 1;
            if (portraitNow != portraitNext)
            {
                int width = mode.dmPelsWidth;
                mode.dmPelsWidth = mode.dmPelsHeight;
                mode.dmPelsHeight = width;
            }
            mode.dmDisplayOrientation = (int)orientation;
            // Depth, frequency and position are not flagged, so the requested change covers
            // orientation and size only.
            mode.dmFields = DM_DISPLAYORIENTATION | DM_PELSWIDTH | DM_PELSHEIGHT;
            // Flags 0 applies the mode at once without storing it in the registry.
            ChangeDisplaySettings(ref mode, 0);
        }
    }
}
