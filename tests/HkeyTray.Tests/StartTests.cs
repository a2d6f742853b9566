using System.Windows.Forms;
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// The start and the tray's own menu and icon.
    /// </summary>
    [Collection("tray")]
    public class StartTests
    {
        private readonly Tray tray;

        public StartTests(Tray tray)
        {
            this.tray = tray;
        }

        [Fact]
        public void FirstRunWritesDefaultsDecodesFeaturesAndShowsTray()
        {
            Assert.Equal(1, tray.Reg("", "HotkeyStatus"));
            Assert.Equal("True", tray.Reg("", "ShowOSD"));
            // The keyboards' defaults ask the firmware for the LED sleep time.
            Assert.Contains("firmware: GetBarCode() -> 0", tray.Lines());
            // Profiles, fan curves (percent duties) and keyboard settings.
            Assert.Equal(30, tray.Reg("quiet", "KBSleepTimer"));
            Assert.Equal(1, tray.Reg("pwrsaving", "PowerConveration"));
            Assert.Equal(60, tray.Reg(@"EC\Fan1", "Default_T2"));
            Assert.Equal(50, tray.Reg(@"EC\Fan1", "Default_D2"));
            Assert.Equal(2, tray.Reg("LED", "KBType"));
            // Capabilities: 70 (docking), 82 (charge control), 122 before 84 (GPU switch state).
            Assert.True(Global.features.WithDocking);
            Assert.Equal(1, Global.features.BatteryChargeControl);
            Assert.True(Global.features.Support3LedKB);
            Assert.Equal("1", tray.Reg("", "GPUSwicthStatus"));
            Assert.Equal("32", tray.Reg("", "SupportWakeUpOnLAN"));
            // The icon shows the current profile (entertainment); the menu checks the system language.
            Assert.True(tray.OnUi(() => tray.Field<NotifyIcon>("notifyIcon1").Visible));
            Assert.Equal(Tray.ResourceIconSize("logo_entertainment"), tray.IconSizeAtStart);
            Assert.Equal("en-us", tray.Reg("UI", "language"));
            Assert.True(tray.OnUi(() => tray.Field<ToolStripMenuItem>("en_us").Checked));
            Assert.False(tray.OnUi(() => tray.Field<ToolStripMenuItem>("KeyboardOptionToolStripMenuItem").Available));
        }

        [Fact, Trait("machine", "later")]
        public void LaterRunLoadsStoredSettingsWithoutWritingDefaults()
        {
            Assert.Equal(1, tray.Reg("", "HotkeyStatus"));
            Assert.DoesNotContain("firmware: GetBarCode() -> 0", tray.Lines());
            Assert.Equal(tray.Reg("", "CurrentMode"), Global.myDevice.current_mode.Name.ToString());
            // The stored language (en-us) wins over the system's (run.sh starts this run in German).
            Assert.True(tray.OnUi(() => tray.Field<ToolStripMenuItem>("en_us").Checked));
            Assert.False(tray.OnUi(() => tray.Field<ToolStripMenuItem>("de").Checked));
            Assert.True(tray.OnUi(() => tray.Field<ToolStripMenuItem>("oSDToolStripMenuItem1").Checked));
            // GPU offsets run.sh stored before this run: core +100 MHz, memory -50 MHz.
            Assert.Contains("nvgpu: Set_CoreOC(0, 100)", tray.Lines());
            Assert.Contains("nvgpu: Set_MEMOC(0, -50)", tray.Lines());
        }

        [Fact, Trait("machine", "later")]
        public void LaterRunTurnsStoredMaxFanIntoMaxQ()
        {
            // run.sh stored the max fan mode (1); the first run found a Max-Q GPU.
            Assert.Equal(5, tray.Reg("EC", "FanMode"));
            Assert.Contains("firmware: SystemControlFunction(" + ((1u << 24) + 4) + ") -> 0", tray.Lines());
        }

        [Fact]
        public void OsdMenuItemSwitchesTheOsdOff()
        {
            tray.OpenControlCenter();
            tray.Click("oSDToolStripMenuItem1");
            try
            {
                Assert.Equal("False", tray.Reg("", "ShowOSD"));
                tray.HideOsd();
                int mark = tray.Mark();
                tray.Event(204);
                tray.WaitForNotice(mark, 2, 1, "08 01 00 00");
                Assert.Null(tray.Osd);
            }
            finally
            {
                tray.Click("oSDToolStripMenuItem1");
            }
            Assert.Equal("True", tray.Reg("", "ShowOSD"));
            tray.Event(203);
            Assert.Equal("osd_scr_off", tray.Osd);
        }

        [Fact]
        public void IconDoubleClickStartsTheControlCenterAndClosesItWhenOpen()
        {
            tray.CloseControlCenter();
            int mark = tray.Mark();
            tray.DoubleClickIcon();
            tray.WaitFor(mark, "program: cc.exe");
            Assert.Equal(Global.CC_status.loading, Global.myCC_status);
            // The control center says it is open; a double-click then closes it.
            tray.CopyData(2, 1, 15);
            Assert.True(Tray.Until(() => Global.myCC_status == Global.CC_status.open));
            tray.DoubleClickIcon();
            Assert.Equal(Global.CC_status.close, Global.myCC_status);
            Assert.Empty(System.Diagnostics.Process.GetProcessesByName("cc"));
            // Said to be open, but gone since: a double-click finds it closed.
            tray.CopyData(2, 1, 15);
            Assert.True(Tray.Until(() => Global.myCC_status == Global.CC_status.open));
            tray.DoubleClickIcon();
            Assert.Equal(Global.CC_status.close, Global.myCC_status);
            // With no control center, a hotkey's notice goes nowhere.
            mark = tray.Mark();
            tray.Event(201);
            Assert.DoesNotContain(tray.Since(mark), l => l.Contains("WM_COPYDATA"));
        }

        [Fact]
        public void LanguageMenuStoresLanguageMovesCheckAndRestartsOpenControlCenter()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            tray.Click("de");
            try
            {
                Assert.Equal("de", tray.Reg("UI", "language"));
                Assert.True(tray.OnUi(() => tray.Field<ToolStripMenuItem>("de").Checked));
                Assert.False(tray.OnUi(() => tray.Field<ToolStripMenuItem>("en_us").Checked));
                tray.WaitFor(mark, "program: cc.exe", 10000);
            }
            finally
            {
                tray.Click("en_us");
            }
        }

        [Fact, Trait("machine", "white")]
        public void KeyboardOptionMenuClosesControlCenterAndStartsQueryKB()
        {
            Assert.True(Global.features.SupportOptionWhiteKB);
            tray.OpenControlCenter();
            int mark = tray.Mark();
            tray.Click("KeyboardOptionToolStripMenuItem");
            tray.WaitFor(mark, "program: QueryKB.exe");
            Assert.Equal(Global.CC_status.close, Global.myCC_status);
            Assert.Empty(System.Diagnostics.Process.GetProcessesByName("cc"));
        }

        [Fact, Trait("machine", "white")]
        public void WhiteKeyboardLevelHotkeyShowsLevelAndTellsControlCenter()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            tray.Event(138);
            // The firmware reports the level the tray set at start (5, the first run's default).
            tray.WaitFor(mark, "firmware: GetWhiteLedKB() -> 5");
            Assert.Equal("osd_whitekb_5", tray.Osd);
            Assert.Equal(5, tray.Reg("LED", "KBbrightness"));
            tray.WaitForNotice(mark, 2, 2, "04 05");
        }
    }
}
