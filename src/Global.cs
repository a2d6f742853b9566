namespace HkeyTray
{
    /// <summary>
    /// Shared state of the tray: the firmware connection, the decoded features, the device object
    /// Form1_Load builds, the control center's state and the tray's own state.
    /// </summary>
    public static class Global
    {
        public enum CC_status
        {
            open,
            close,
            loading
        }

        /// <summary>
        /// Stored as DWORD HotkeyStatus; 0 (the default) means the first run.
        /// </summary>
        public enum _HkeyStatus
        {
            FirstRun,
            Init,
            Ready,
            Sleep,
            Resume
        }

        // wmi comes first: the firmware connection must exist before any feature is used.
        public static WMI wmi = new WMI();
        public static Features features = new Features();
        public static General myDevice;
        public static CC_status myCC_status = CC_status.close;
        public static _HkeyStatus HkeyStatus;
    }

    /// <summary>
    /// The profile stored as CurrentMode, by name. 4 is the editable entertainment profile.
    /// </summary>
    public enum ModeType
    {
        quiet,
        pwrsaving,
        performance,
        def_entertainment,
        entertainment
    }

    /// <summary>
    /// The firmware getters General reads at start, as WMI.GetWMI command codes. 122 is read before
    /// 84 and 82 before 119, since those reads set the flags the later ones depend on.
    /// </summary>
    public enum WMIfunction
    {
        GetModel = 70,
        GetBIOSversion = 67,
        GetEcID = 65,
        Get_ECIO_Flag = 82,
        Get_OSD_Offset = 60,
        Get_Function6_Value = 122,
        eSPI_NVRAM_Write = 115,
        BatteryChargeControl = 119,
        SupportMSHybrid_dGPUSwicth = 84
    }

    /// <summary>
    /// One fan's curve (temperatures T1..T4, duties D1..D4 in percent, slopes R12..R34) and its
    /// live speed and duty.
    /// </summary>
    public struct FanArgs
    {
        public byte T1, T2, T3, T4;
        public byte D1, D2, D3, D4;
        public int rpm;
        public int duty;
        public int R12, R23, R34;
    }

    public struct BatteryInfo
    {
        public int Voltage;
        public int TotalCurrent;
        public int Current;
    }
}
