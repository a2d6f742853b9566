/*
 * Drives the shared tray through console lines, control center messages and registry values, and
 * checks the printed lines, registry values and global status that result. Each test takes a mark,
 * the current count of printed lines, before it triggers anything, and then waits only for lines
 * after that mark, so output from start-up or from earlier tests cannot satisfy a wait. All tests
 * share one tray, so a test that changes radio state, profile or environment puts it back in a
 * finally block.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// Start-time GPU work and the events Windows and the jack helper send.
    /// </summary>
    [Collection("tray")]
    public class SystemEventTests
    {
        /// <summary>
        /// One tray for every test in the "tray" collection, so any state a test leaves behind is
        /// seen by later tests.
        /// </summary>
        private readonly Tray tray;

        public SystemEventTests(Tray tray)
        {
            this.tray = tray;
        }

        [Fact]
        public void GpuInfoReadAndStoredOffsetsAndLimitsAppliedAtStart()
        {
            var start = tray.Lines();
            Assert.Contains("nvgpu: Get_GPU_name() -> NVIDIA GeForce RTX 2070 with Max-Q Design", start);
            // Registry DWORDs come back as boxed ints, so they compare equal to int literals.
            Assert.Equal(200, tray.Reg("GPU", "GPUOCMax"));
            Assert.Equal(-200, tray.Reg("GPU", "GPUOCMin"));
            Assert.Equal(500, tray.Reg("GPU", "MEMOCMax"));
            Assert.Equal(7961, tray.Reg("GPU", "ID"));
            Assert.Equal(1, tray.Reg("UI", "Support_Page_SystemMonitor"));
        }

        [Fact]
        public void SleepHidesTrayResumeReappliesAndShutdownIsAnnounced()
        {
            tray.OpenControlCenter();
            // The tray's PostMessage line ends with the event code it forwards, so the checks add
            // 4, 7 or 0 and a closing parenthesis to this prefix.
            string posted = "user32: PostMessage(65535, " + tray.Field<int>("GarneliaMsg_HkeyTray") + ", 0, ";
            // Before sleeping: the fan in silent mode (3), Windows' radios off.
            Registry.SetValue(Tray.Key + @"\EC", "FanMode", 3);
            tray.Console("RegistryValueChangeEvent 1");
            // The mark is taken after the setup, so the setup's own firmware lines do not count as
            // resume output.
            int mark = tray.Mark();
            tray.Console("Win32_PowerManagementEvent 4");
            Assert.Equal(Global._HkeyStatus.Sleep, Global.HkeyStatus);
            // The icon is read through Form.Invoke, on the UI thread that owns it.
            Assert.False(tray.OnUi(() => tray.Field<NotifyIcon>("notifyIcon1").Visible));
            tray.WaitFor(mark, posted + "4)");
            mark = tray.Mark();
            tray.Console("Win32_PowerManagementEvent 7");
            try
            {
                Assert.Equal(Global._HkeyStatus.Ready, Global.HkeyStatus);
                Assert.True(tray.OnUi(() => tray.Field<NotifyIcon>("notifyIcon1").Visible));
                tray.WaitFor(mark, "firmware: GetAP()");
                tray.WaitFor(mark, "firmware: SetKBLED(");
                tray.WaitForNotice(mark, 2, 1, "0B 00 00 00");
                // The fan mode and the airplane LED are sent again.
                tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((1u << 24) + 3) + ")");
                tray.WaitForNotice(mark, 2, 1, "0A 03");
                tray.WaitForNotice(mark, 2, 1, "05 01");
                tray.WaitFor(mark, posted + "7)");
            }
            finally
            {
                // Puts the radio state back even when an assertion above fails.
                tray.Console("RegistryValueChangeEvent 0");
            }
            mark = tray.Mark();
            tray.Console("Win32_ComputerShutdownEvent 0");
            tray.WaitFor(mark, posted + "0)");
        }

        [Fact]
        public void AirplaneLedFollowsWindowsRadioState()
        {
            tray.OpenControlCenter();
            int mark = tray.Mark();
            tray.Console("RegistryValueChangeEvent 1");
            // 26 in the top byte plus 1 gives 436207617, and the off case below sends 436207616.
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + ((26u << 24) + 1) + ")");
            tray.WaitForNotice(mark, 2, 1, "05 01");
            mark = tray.Mark();
            tray.Console("RegistryValueChangeEvent 0");
            tray.WaitFor(mark, "firmware: SystemControlFunction(" + (26u << 24) + ")");
            tray.WaitForNotice(mark, 2, 1, "05 00");
        }

        [Fact]
        public void HeadphoneJackTellsControlCenterAndRestoresHeadphoneEffect()
        {
            // At start the audio panel of the HD audio codec (Realtek) was found past an audio device
            // without a hardware ID, and the device list was released.
            Assert.Contains("program: RAVCpl64.exe", tray.Lines());
            Assert.Contains("setupapi: SetupDiDestroyDeviceInfoList()", tray.Lines());
            tray.OpenControlCenter();
            // The performance profile's headphone effect is game (4); the others' is direct (2).
            int mark = tray.Mark();
            // The finally block sends the same message with 4 and waits for entertainment mode,
            // which puts the shared tray back.
            tray.CopyData(2, 1, 7, 2);
            tray.WaitForNotice(mark, 2, 1, "0B 00 00 00");
            try
            {
                // With throwOnMissing false, a missing key does not throw, and the HeadPhone value
                // can only come back if the tray writes it again.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ControlCenter2.0\Audio", false);
                mark = tray.Mark();
                tray.Console("GarneliaMsg 0 1");
                tray.WaitForNotice(mark, 2, 1, "0C 01 00 00");
                // The registry write is asynchronous, so Until polls every 50 ms for up to 5 s.
                Assert.True(Tray.Until(() => Equals(4, tray.Reg("Audio", "HeadPhone"))));
            }
            finally
            {
                tray.CopyData(2, 1, 7, 4);
                Assert.True(Tray.Until(() => Global.myDevice.current_mode.Name == Mode.ModeType.entertainment));
            }
        }

        [Fact, Trait("machine", "white")]
        public void WithoutWirelessAdapterTheAirplaneHotkeyIsOffAndTheLedNotFollowed()
        {
            tray.OpenControlCenter();
            // This line is printed when the control center opens, so the whole log is searched
            // instead of the lines after a mark.
            Assert.Contains("firmware: SetAirplaneOsd(0) -> 0", tray.Lines());
            Assert.Equal("True", tray.Reg("", "Disable_Airplane"));
            int mark = tray.Mark();
            tray.Console("RegistryValueChangeEvent 1");
            tray.Event(201);
            tray.WaitForNotice(mark, 2, 1, "07 00 00 00");
            // The negative check sees only the lines printed so far, so the test first waits for
            // the notice to give the tray time to handle the radio event.
            Assert.DoesNotContain(tray.Since(mark), l => l.Contains("SystemControlFunction(" + ((26u << 24) + 1) + ")"));
        }

        [Fact, Trait("machine", "later")]
        public void DiskMonitorReportsTheDrivesTemperature()
        {
            // run.sh polls every second here. The SMART data: power-on hours (raw 44), then the
            // temperature, attribute 0xC2, with value and worst 100 and its first raw byte 47.
            const string smart = "FIRMWARE_MSStorageDriver_ATAPISmartData.VendorSpecific";
            Environment.SetEnvironmentVariable(smart, "10 00 09 32 00 63 63 2C 05 00 00 00 00 00 C2 22 00 64 64 2F 00 14 00 2B 00 00");
            try
            {
                int mark = tray.Mark();
                // The timeout allows several of the one-second polls.
                tray.WaitFor(mark, "firmware: ReturnHDTemp(47) -> 0", 5000);
            }
            finally
            {
                // Clearing the variable keeps later tests from reading this drive data.
                Environment.SetEnvironmentVariable(smart, null);
            }
        }
    }
}
