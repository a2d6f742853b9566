/*
 * Each test sends a WM_COPYDATA message, either through tray.CopyData (wParam first, then dwData,
 * then the bytes) or as a raw "WM_COPYDATA wParam dwData hex-bytes" console line. It then checks
 * the tray's reaction: logged firmware, WMI and Win32 calls, registry values, and notices sent
 * back to the control center. All tests share one running tray through the "tray" collection, so
 * several of them put values back at the end. The Mark/WaitFor pairs look only at log lines
 * written after the mark.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// The control center's WM_COPYDATA messages, sent through the console.
    /// </summary>
    [Collection("tray")]
    public class ControlCenterTests
    {
        private readonly Tray tray;

        public ControlCenterTests(Tray tray)
        {
            this.tray = tray;
        }

        /// <summary>
        /// Polls until the registry value equals the expected one, and fails with both values
        /// shown. Equals compares boxed values by type and content, so an int 0 never matches a
        /// stored string "0"; that is why string values such as GPUSwicthStatus are checked with
        /// Assert.Equal instead.
        /// </summary>
        private void WaitForReg(string subKey, string name, object value) =>
            Assert.True(Tray.Until(() => Equals(tray.Reg(subKey, name), value)),
                subKey + "\\" + name + " is " + tray.Reg(subKey, name) + ", not " + value);

        [Fact]
        public void TrayCommandsDriveTouchpadWindowsKeyLockKeysAndCamera()
        {
            int mark = tray.Mark();
            // Tray command 2 with byte 0 switches the touchpad off; it is checked both in the
            // firmware log and in the stored TouchPad value.
            tray.CopyData(2, 1, 2, 0);
            tray.WaitFor(mark, "firmware: SetTP(0)");
            WaitForReg("", "TouchPad", 0);
            tray.CopyData(2, 1, 6, 0);
            // The sub-command sits in the top byte: 0x1B << 24 is 452984832, and the low byte
            // carries the value 0.
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + (0x1Bu << 24) + ")");
            WaitForReg("", "LeftWinKey", 0);
            tray.CopyData(2, 1, 9);
            // Command 9 presses Caps Lock: 20 is VK_CAPITAL and flag 2 is KEYEVENTF_KEYUP.
            tray.WaitFor(mark, "user32: keybd_event(20, 0, 2, 0)");
            tray.CopyData(2, 1, 1, 1);
            tray.WaitFor(mark, "firmware: SetCamera(1)");
            // These switch the touchpad and left Windows key back on, so the shared tray is left
            // as it was found.
            tray.CopyData(2, 1, 2, 1);
            tray.CopyData(2, 1, 6, 1);
            WaitForReg("", "LeftWinKey", 1);
            WaitForReg("", "TouchPad", 1);
        }

        [Fact]
        public void FanModeAutoIsStoredAsOverclockWhileAnOverclockModeIsSet()
        {
            // Bytes 0, 1 store overclock mode 1, and FanMode then reads 2 rather than the auto
            // value 0.
            tray.CopyData(2, 1, 5, 0, 1);
            WaitForReg("EC", "FanOCMode", 1);
            WaitForReg("EC", "FanMode", 2);
            // With the overclock byte at 0, auto is stored as FanMode 0.
            tray.CopyData(2, 1, 5, 0, 0);
            WaitForReg("EC", "FanMode", 0);
        }

        [Fact]
        public void GpuSwitchIsStoredAndTheMachineRestarts()
        {
            int mark = tray.Mark();
            tray.CopyData(2, 1, 3, 0);
            tray.WaitFor(mark, "wmi: Win32_OperatingSystem.Reboot()");
            Assert.Equal("0", tray.Reg("", "GPUSwicthStatus"));
            tray.WaitFor(mark, "firmware: SetNVIDIA(0)");
            // Switching back to 1 leaves the status at "1", its value at start.
            tray.CopyData(2, 1, 3, 1);
            tray.WaitFor(mark, "firmware: SetNVIDIA(1)");
            Assert.Equal("1", tray.Reg("", "GPUSwicthStatus"));
        }

        [Fact]
        public void ThreeZoneKeyboardCommandsSwitchBacklightAndSetSleepTime()
        {
            // An open control center gives replies and notices somewhere to go.
            tray.OpenControlCenter();
            int mark = tray.Mark();
            tray.CopyData(2, 2, 14, 0);
            // 0xE0 in the top byte with low value 7 is what "off" sends here; the hotkey test sees
            // the same value for its off key.
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xE0u << 24) + 7) + ")");
            // Tray command 24 applies the keyboard's on/off state again.
            mark = tray.Mark();
            tray.CopyData(2, 1, 24);
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xE0u << 24) + 7) + ")");
            // Sleep time 300 s, low byte first in bytes 2 and 3.
            tray.CopyData(2, 2, 16, 0, 0x2C, 0x01);
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((0x18u << 24) + 300) + ")");
            // 30: the keyboard's data back to the control center: [25] off, [28..29] the sleep time.
            tray.CopyData(2, 2, 30);
            // Takes the byte field of the logged reply to wParam 3 and splits it into two-digit
            // hex values, so data[n] is byte n.
            string[] data = tray.WaitFor(mark, " wParam=3 dwData=0 bytes=").Split('=')[4].Split(' ');
            Assert.Equal(new[] { "00", "2C", "01" }, new[] { data[25], data[28], data[29] });
            // Sets the sleep time back to 30 s (0x1E, 0), the value the other tests expect.
            tray.CopyData(2, 2, 16, 0, 30, 0);
        }

        [Fact]
        public void KeyboardArrayFirmwareReadAndWritePassThrough()
        {
            // wParam 3: the 3-zone keyboard's array (left colour 10,20,30, on, level 4, custom mode).
            var array = new byte[30];
            // Left colour is 10, 20, 30 in bytes 1 to 3.
            array[1] = 10; array[2] = 20; array[3] = 30;
            array[19] = array[20] = array[21] = 1;
            array[25] = 1; array[26] = 4; array[27] = 1;
            tray.OpenControlCenter();
            int mark = tray.Mark();
            // wParam 4: one byte reads a firmware value, five bytes write one. The three messages
            // come at once, and each is handled as its own.
            System.Threading.Tasks.Parallel.Invoke(() => tray.CopyData(3, 0, array),
                () => tray.Console("WM_COPYDATA 4 0 46"), () => tray.Console("WM_COPYDATA 4 0 22 01 00 00 00"));
            // The firmware gets the colour in B, R, G order: 30 << 16 | 10 << 8 | 20, under
            // sub-command 0xF0. The registry keeps it as "10_20_30".
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xF0u << 24) + (30u << 16) + (10u << 8) + 20) + ")");
            Assert.Equal("10_20_30", tray.Reg("LED", "KbLeft"));
            // The one-byte read 0x46 (70) gets 16400 (0x4010) from the firmware.
            tray.WaitFor(mark, "firmware: GetAP() -> 16400");
            // The read is answered as notice 70, little-endian: 0x4010 becomes "10 40 00 00".
            tray.WaitForNotice(mark, 2, 70, "10 40 00 00");
            // The five-byte write 22 01 00 00 00 ends in SetCamera(1).
            tray.WaitFor(mark, "firmware: SetCamera(1)");
        }

        [Fact]
        public void TextBoxMessageShowsItsText()
        {
            // wParam 1 carries UTF-16 text, which the tray shows in a message box; CloseMessageBox
            // returns that text.
            tray.CopyData(1, 0, System.Text.Encoding.Unicode.GetBytes("Hello"));
            Assert.Equal("Hello", tray.CloseMessageBox());
        }

        [Fact]
        public void FirmwareWritePassThroughIgnoresShortAndKeyboardWritesAndRoundsFanOffset()
        {
            int mark = tray.Mark();
            // Only two bytes follow the id here, so this write is dropped.
            tray.Console("WM_COPYDATA 4 0 22 00 00");
            tray.Console("WM_COPYDATA 4 0 67 01 00 00 00");
            // 121 with sub-command 14: the fan offset in percent, 50 % is 127.5, sent as 128.
            tray.Console("WM_COPYDATA 4 0 79 32 00 00 0E");
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((14u << 24) + 128) + ")");
            Assert.Equal(50, tray.Reg("EC", "FanOffset"));
            // Neither the short write nor the write with id 0x67 may reach the camera or the
            // keyboard.
            Assert.DoesNotContain(tray.Since(mark), l => l.Contains("SetCamera") || l.Contains("SetKBLED"));
        }

        [Fact]
        public void ProfileChangeAppliesProfileAndDefaultEntertainmentRestoresIt()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            // Power saving: plan 1, camera off, airplane mode on; the icon follows.
            tray.CopyData(2, 1, 7, 1);
            WaitForReg("", "CurrentMode", "pwrsaving");
            // Besides the registry, the in-memory current mode must switch too.
            Assert.True(Tray.Until(() => Global.myDevice.current_mode.Name == Mode.ModeType.pwrsaving));
            tray.WaitFor(mark, "powerlife: SetActivePowerPlan(1)");
            tray.WaitFor(mark, "firmware: SetCamera(0)");
            tray.WaitFor(mark, "firmware: SetWLan(0)");
            tray.WaitForNotice(mark, 2, 1, "0B 00 00 00");
            // The icon is compared by size with the profile's resource icon.
            Assert.True(Tray.Until(() => tray.IconSize == Tray.ResourceIconSize("logo_powersaving")));
            // A fixed profile keeps its stored settings; a hotkey changes them only for this session.
            tray.Event(247);
            // The hotkey raised by 247 did not change the stored CCD of the fixed profile.
            Assert.Equal(0, tray.Reg("pwrsaving", "CCD"));
            // The default entertainment profile is copied over the user's one, stored as 4.
            Registry.SetValue(Tray.Key + @"\entertainment", "KBSleepTimer", 99);
            tray.CopyData(2, 1, 7, 3);
            WaitForReg("", "CurrentMode", "entertainment");
            Assert.Equal(30, tray.Reg("entertainment", "KBSleepTimer"));
            Assert.True(Tray.Until(() => Global.myDevice.current_mode.Name == Mode.ModeType.entertainment));
            tray.Event(246);
            Assert.Equal(0, tray.Reg("entertainment", "CCD"));
            tray.Event(247);
        }

        [Fact]
        public void LiveInfoStoresFanAndBatteryFiguresWhileAsked()
        {
            // The old values are removed first, so the waits below can only pass on values written
            // after command 12.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ControlCenter2.0\EC\Battery", false);
            Registry.CurrentUser.OpenSubKey(@"Software\ControlCenter2.0\EC\Fan1", true).DeleteValue("rpm", false);
            Registry.CurrentUser.OpenSubKey(@"Software\ControlCenter2.0\EC\Fan2", true).DeleteValue("rpm", false);
            tray.CopyData(2, 1, 12);
            try
            {
                WaitForReg(@"EC\Battery", "Voltage", 12300);
                Assert.Equal(1500, tray.Reg(@"EC\Battery", "Current"));
                Assert.Equal(3000, tray.Reg(@"EC\Fan1", "rpm"));
                Assert.Equal(2800, tray.Reg(@"EC\Fan2", "rpm"));
            }
            finally
            {
                // Command 13 stops the updates even when an assert fails; otherwise the timer
                // would keep writing into later tests.
                tray.CopyData(2, 1, 13);
            }
            // The timer field is read on the UI thread through OnUi.
            Assert.True(Tray.Until(() => !tray.OnUi(() => tray.Field<Timer>("UpdateLiveInfo").Enabled)));
        }

        [Fact]
        public void CustomFanCurveSendsSlopesComputedFromStoredPoints()
        {
            // Fan 1: (50 °C, 30 %) from the EC, then (62 °C, 55 %) stored by the control center.
            Registry.SetValue(Tray.Key + @"\EC\Fan1", "T2", 62);
            Registry.SetValue(Tray.Key + @"\EC\Fan1", "D2", 55);
            tray.OpenControlCenter();
            int mark = tray.Mark();
            // Value 6 (custom fan mode) with sub-command 1.
            tray.Console("WM_COPYDATA 4 0 79 06 00 00 01");
            // 55 % is sent as 140; the slope (55 - 30) / (62 - 50) * 2.55 * 16 = 85, high byte first.
            string package = tray.WaitFor(mark, "firmware: PackageWriteEC(");
            // The package begins with two zero bytes, then 0x3E (62 °C), then 0x8C. 55 × 2.55 =
            // 140.25, which gives 140 (0x8C).
            Assert.StartsWith("firmware: PackageWriteEC(00 00 3E 8C ", package);
            // The 15th byte pair (offset 14 × 3) and the one after it hold the slope. (55 - 30) /
            // 12 × 2.55 × 16 = 85, which is 00 55.
            Assert.Equal("00 55", package.Substring("firmware: PackageWriteEC(".Length + 14 * 3, 5));
            Assert.Equal(85, tray.Reg(@"EC\Fan1", "R12"));
            // Sub-command 1 with value 6 selects the custom fan mode; notice "0A 06" then reports
            // it.
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((1u << 24) + 6) + ")");
            tray.WaitForNotice(mark, 2, 1, "0A 06");
        }

        [Fact]
        public void PerKeyCommandsLeaveAThreeZoneKeyboardAlone()
        {
            int mark = tray.Mark();
            tray.CopyData(2, 2, 18, 3, 2);
            tray.CopyData(2, 2, 17);
            tray.CopyData(2, 2, 16, 0, 30, 0);
            // The sleep-time command is the line the test waits for before it scans the log.
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((0x18u << 24) + 30) + ")");
            // No per-key keyboard command (SetKBLED sub-commands 0xC0 to 0xC6) reaches the firmware.
            Assert.DoesNotContain(tray.Since(mark), l => l.StartsWith("firmware: SetKBLED(")
                && (uint.Parse(l.Substring(19, l.IndexOf(')') - 19)) >> 24) is uint sub && sub >= 0xC0 && sub <= 0xC6);
        }

        [Fact, Trait("machine", "perkey")]
        public void PerKeyCommandsSetBrightnessEffectsAndClearStaticColours()
        {
            int mark = tray.Mark();
            tray.CopyData(2, 2, 18, 3, 2);
            // On a per-key machine, level 3 goes out as 0xBD in the low byte, with 2 in the next
            // byte, under sub-command 0xC0.
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xC0u << 24) + (2u << 8) + 0xBD) + ")");
            Assert.True(Tray.Until(() => Equals(tray.Reg(@"LED\PKB", "KBbrightness"), 3)));
            // Each per-key change sends the current profile's keyboard sleep time again.
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((0x18u << 24) + 30) + ")");
            // Breath in red: its colour (B, R, G), then the effect.
            tray.CopyData(2, 2, 20, 255, 0, 0);
            // Red is sent as B=0, R=255, G=0, which packs to 0x00FF00; the effect itself follows
            // as 0xC6 with value 1.
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xC5u << 24) + 0xFF00) + ")");
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xC6u << 24) + 1) + ")");
            Assert.True(Tray.Until(() => Equals(tray.Reg(@"LED\PKB", "BreathStatus"), 1)));
            // A planted static colour entry, which command 17 must clear together with its subkey.
            Registry.SetValue(Tray.Key + @"\LED\PKB\Static", "5", "1_2_3");
            mark = tray.Mark();
            tray.CopyData(2, 2, 17);
            tray.WaitFor(mark, "firmware: SetKBLED(" + (0xC2u << 24) + ")");
            Assert.True(Tray.Until(() => Registry.CurrentUser.OpenSubKey(@"Software\ControlCenter2.0\LED\PKB\Static") == null));
        }
    }
}
