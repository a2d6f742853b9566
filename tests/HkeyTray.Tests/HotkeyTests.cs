/*
 * Raises numbered firmware and EC events through tray.Event and checks what the tray does in
 * response: the on-screen display image it shows (tray.Osd), registry values, logged firmware,
 * power, program and driver calls, Global feature flags and timers, and notices to an open control
 * center. Some tests run only on the machines named in their "machine" trait. One test changes an
 * environment variable and restores it in a finally block.
 */
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// Firmware hotkey and EC events, raised as GARNELIA_EVENT on the console.
    /// </summary>
    [Collection("tray")]
    public class HotkeyTests
    {
        private readonly Tray tray;

        public HotkeyTests(Tray tray)
        {
            this.tray = tray;
        }

        [Fact]
        public void LockKeyAndTouchpadHotkeysShowOsdAndTellControlCenter()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            // Event 201 shows Caps Lock as off and sends notice 1 with bytes "07 00 00 00".
            tray.Event(201);
            Assert.Equal("osd_caps_off", tray.Osd);
            tray.WaitForNotice(mark, 2, 1, "07 00 00 00");
            // Without an I2C touchpad, 252 only records the touchpad as off.
            mark = tray.Mark();
            // Without an I2C touchpad there is no SetTP call; only the stored state and the notice
            // "03 00 00 00" change.
            tray.Event(252);
            Assert.Equal("osd_touchpad_off", tray.Osd);
            Assert.Equal(0, tray.Reg("", "TouchPad"));
            tray.WaitForNotice(mark, 2, 1, "03 00 00 00");
            tray.Event(253);
            Assert.Equal(1, tray.Reg("", "TouchPad"));
        }

        [Fact]
        public void ThreeZoneBacklightHotkeysStepBrightnessAndSwitchIt()
        {
            tray.OpenControlCenter();
            // Up stops at level 4, down steps to 3 (0xBD); both switch the backlight on.
            for (int i = 0; i < 4; i++)
            {
                tray.Event(130);
            }
            Assert.Equal(4, tray.Reg("LED", "KBbrightness"));
            Assert.Equal("osd_backlight_high", tray.Osd);
            int mark = tray.Mark();
            tray.Event(129);
            Assert.Equal("osd_backlight_low", tray.Osd);
            Assert.Equal(3, tray.Reg("LED", "KBbrightness"));
            // Level 3 goes out as 0xBD under sub-command 0xF4.
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xF4u << 24) + 0xBD) + ")");
            // Notice 2 reports the brightness as "03 03".
            tray.WaitForNotice(mark, 2, 2, "03 03");
            // 158 switches it off, the next one on again.
            mark = tray.Mark();
            tray.Event(158);
            Assert.Equal("osd_backlight_off", tray.Osd);
            Assert.Equal(0, tray.Reg("LED", "KBStatus"));
            tray.WaitFor(mark, "firmware: SetKBLED(" + ((0xE0u << 24) + 7) + ")");
            // "05 00" reports the backlight as off.
            tray.WaitForNotice(mark, 2, 2, "05 00");
            tray.Event(159);
            Assert.Equal("osd_backlight_on", tray.Osd);
            Assert.Equal(1, tray.Reg("LED", "KBStatus"));
        }

        [Fact]
        public void FanHotkeysStoreModeShowOsdAndTellControlCenter()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            // Event 143 sets max fan, FanMode 1, and the notice "0A 01" carries the same mode.
            tray.Event(143);
            Assert.Equal(1, tray.Reg("EC", "FanMode"));
            Assert.Equal("osd_fan_speed_max", tray.Osd);
            tray.WaitForNotice(mark, 2, 1, "0A 01");
            // Event 107 selects the custom mode, FanMode 6.
            tray.Event(107);
            Assert.Equal(6, tray.Reg("EC", "FanMode"));
            Assert.Equal("osd_fan_speed_Custom", tray.Osd);
        }

        [Fact]
        public void BatteryAlertsBeepAndSwitchPowerPlan()
        {
            int mark = tray.Mark();
            // Event 186, the battery alert, beeps, switches to power plan 1 and starts the
            // repeating sound timer.
            tray.Event(186);
            tray.WaitFor(mark, "kernel32: Beep(");
            tray.WaitFor(mark, "powerlife: SetActivePowerPlan(1)");
            Assert.True(Global.features.D3E_Sound_Timer.Enabled);
            // Cleared: the current profile's plan again.
            mark = tray.Mark();
            // When the alert is cleared, the timer stops and the current profile's
            // PowerConveration plan is set again.
            tray.Event(187);
            Assert.False(Global.features.D3E_Sound_Timer.Enabled);
            tray.WaitFor(mark, "powerlife: SetActivePowerPlan(" + (int)Global.myDevice.current_mode.PowerConveration + ")");
            // A beep pattern (type 2: 1 s on, 0.5 s off) until the firmware stops it.
            tray.Event(610);
            Assert.True(Global.features.ESS_Beep.Enabled);
            // 1500 ms is the 1 s on plus 0.5 s off of type 2.
            Assert.Equal(1500, Global.features.ESS_Beep.Interval);
            tray.Event(99);
            Assert.False(Global.features.ESS_Beep.Enabled);
            // Event 135 switches charging off, and BatteryCharge drops to 0.
            tray.Event(135);
            Assert.Equal("osd_battery_off", tray.Osd);
            Assert.Equal(0, Global.features.BatteryCharge);
            // Charging on again warns in a message box, which waits for its OK.
            var charge = System.Threading.Tasks.Task.Run(() => tray.Event(136));
            Assert.Contains("AC adapter", tray.CloseMessageBox());
            Assert.True(charge.Wait(5000));
            Assert.Equal("osd_battery_on", tray.Osd);
            Assert.Equal(1, Global.features.BatteryCharge);
        }

        [Fact]
        public void LidClosedTakesThePowerPlansLidAction()
        {
            // The stand-in's plan: on AC, lid action 3 (shut down).
            int mark = tray.Mark();
            tray.Event(192);
            tray.WaitFor(mark, "powerlife: MySystemShutDown(2)");
        }

        [Fact]
        public void HelperHotkeysStartProgramsRotateScreenAndLockGpuClock()
        {
            int mark = tray.Mark();
            tray.Event(108);
            tray.WaitFor(mark, "program: rescan.exe");
            tray.Event(84);
            tray.WaitFor(mark, "program: AuxSwitch.exe");
            tray.Event(104);
            tray.WaitFor(mark, "program: nbc.exe START");
            tray.Event(105);
            tray.WaitFor(mark, "program: nbc.exe STOP");
            tray.Event(124);
            // Event 124 toggles the rotation: width and height swap and the orientation goes 1,
            // then back to 0.
            tray.WaitFor(mark, "user32: ChangeDisplaySettings(1080, 1920, 1)");
            tray.Event(124);
            tray.WaitFor(mark, "user32: ChangeDisplaySettings(1920, 1080, 0)");
            tray.Event(81);
            // Event 81 locks GPU 0 at 1215 and stores that value; event 82 unlocks it with 0.
            tray.WaitFor(mark, "nvgpu: Lock_Frequency(0, 1215)");
            Assert.Equal(1215, tray.Reg("GPU", "NVIDIA_Lock_Frequency"));
            tray.Event(82);
            tray.WaitFor(mark, "nvgpu: Lock_Frequency(0, 0)");
            // The boost helper for the CPU runs until its release; the GPU's waits meanwhile.
            tray.Event(111);
            Assert.True(Global.features.NBC_CPU_Running);
            tray.WaitFor(mark, "program: nbc.exe CPU");
            tray.Event(109);
            // While the CPU helper runs, event 109 does not start the GPU one.
            Assert.False(Global.features.NBC_GPU_Running);
            tray.Event(80);
            Assert.False(Global.features.NBC_CPU_Running);
            // The control center toggle starts it, and closes it even when it ignores the request.
            tray.CloseControlCenter();
            System.Environment.SetEnvironmentVariable("STUB_CC_IGNORES_CLOSE", "1");
            try
            {
                tray.Event(131);
                tray.WaitFor(mark, "program: cc.exe 3");
                tray.CopyData(2, 1, 15);
                Assert.True(Tray.Until(() => Global.myCC_status == Global.CC_status.open));
                // Run on a task with a 10 s limit, so a hang fails the test instead of stopping
                // the run.
                Assert.True(System.Threading.Tasks.Task.Run(() => tray.Event(131)).Wait(10000), "the tray hangs");
                Assert.Equal(Global.CC_status.close, Global.myCC_status);
            }
            finally
            {
                // Cleared and closed again even on failure, so later tests get a normal control
                // center.
                System.Environment.SetEnvironmentVariable("STUB_CC_IGNORES_CLOSE", null);
                tray.CloseControlCenter();
            }
        }

        [Fact, Trait("machine", "perkey")]
        public void PerKeyBacklightHotkeysStepBrightnessAndSwitchIt()
        {
            tray.OpenControlCenter();
            Assert.True(Global.features.SupportPerkeydKB);
            // Four steps up reach the top level 4, as on the three-zone keyboard.
            for (int i = 0; i < 4; i++)
            {
                tray.Event(130);
            }
            Assert.Equal(4, tray.Reg(@"LED\PKB", "KBbrightness"));
            int mark = tray.Mark();
            tray.Event(129);
            Assert.Equal("osd_backlight_low", tray.Osd);
            Assert.Equal(3, tray.Reg(@"LED\PKB", "KBbrightness"));
            // Notices "06 03" (level 3) and "05 01" (on) both follow a per-key step down.
            tray.WaitForNotice(mark, 2, 2, "06 03");
            tray.WaitForNotice(mark, 2, 2, "05 01");
            mark = tray.Mark();
            tray.Event(158);
            Assert.Equal("osd_backlight_off", tray.Osd);
            Assert.Equal(0, tray.Reg(@"LED\PKB", "KBStatus"));
            // Off on a per-key keyboard is sub-command 0xC1 with value 0.
            tray.WaitFor(mark, "firmware: SetKBLED(" + (0xC1u << 24) + ")");
            tray.Event(158);
            Assert.Equal("osd_backlight_on", tray.Osd);
        }

        [Fact, Trait("machine", "perkey")]
        public void I2CTouchpadHotkeySwitchesTheTouchpadOffAndOnAgain()
        {
            // run.sh gives this machine an I2C touchpad; the start switched it on.
            Assert.True(Global.features.SupportI2C_TP);
            int mark = tray.Mark();
            tray.Event(252);
            tray.WaitFor(mark, "firmware: SetTP(0)");
            Assert.Equal("osd_touchpad_off", tray.Osd);
            Assert.Equal(0, tray.Reg("", "TouchPad"));
            mark = tray.Mark();
            tray.Event(252);
            // A second 252 switches it on again, so the event works as a toggle here.
            tray.WaitFor(mark, "firmware: SetTP(1)");
            Assert.Equal("osd_touchpad_on", tray.Osd);
            Assert.Equal(1, tray.Reg("", "TouchPad"));
        }
    }
}
