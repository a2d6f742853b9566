using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// Start-time GPU work and the events Windows and the jack helper send (jobs 18 to 21).
    /// </summary>
    [Collection("tray")]
    public class SystemEventTests
    {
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
            Assert.Contains("nvgpu: Set_CoreOC(0, 0)", start);
            Assert.Contains("nvgpu: Set_MEMOC(0, 0)", start);
            Assert.Equal(200, tray.Reg("GPU", "GPUOCMax"));
            Assert.Equal(-200, tray.Reg("GPU", "GPUOCMin"));
            Assert.Equal(500, tray.Reg("GPU", "MEMOCMax"));
            Assert.Equal(7961, tray.Reg("GPU", "ID"));
            Assert.Equal(1, tray.Reg("UI", "Support_Page_SystemMonitor"));
        }

        [Fact]
        public void SleepHidesTrayResumeReappliesAndShutdownIsAnnounced()
        {
            int mark = tray.Mark();
            tray.Console("Win32_PowerManagementEvent 4");
            Assert.Equal(Global._HkeyStatus.Sleep, Global.HkeyStatus);
            Assert.False(tray.OnUi(() => tray.Field<NotifyIcon>("notifyIcon1").Visible));
            tray.WaitFor(mark, ", 0, 4)");
            mark = tray.Mark();
            tray.Console("Win32_PowerManagementEvent 7");
            Assert.Equal(Global._HkeyStatus.Ready, Global.HkeyStatus);
            Assert.True(tray.OnUi(() => tray.Field<NotifyIcon>("notifyIcon1").Visible));
            tray.WaitFor(mark, "firmware: GetAP()");
            tray.WaitFor(mark, "firmware: SetKBLED(");
            tray.WaitForNotice(mark, 2, 1, "0B 00 00 00");
            tray.WaitFor(mark, "user32: PostMessage(65535, ");
            tray.WaitFor(mark, ", 0, 7)");
            mark = tray.Mark();
            tray.Console("Win32_ComputerShutdownEvent 0");
            tray.WaitFor(mark, ", 0, 0)");
        }

        [Fact]
        public void AirplaneLedFollowsWindowsRadioState()
        {
            int mark = tray.Mark();
            tray.Console("RegistryValueChangeEvent 1");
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
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ControlCenter2.0\Audio", false);
            int mark = tray.Mark();
            tray.Console("GarneliaMsg 0 1");
            tray.WaitForNotice(mark, 2, 1, "0C 01 00 00");
            Assert.Equal(Global.myDevice.current_mode.HeadPhone, tray.Reg("Audio", "HeadPhone"));
        }

        [Fact, Trait("machine", "white")]
        public void WithoutWirelessAdapterTheAirplaneHotkeyIsOffAndTheLedNotFollowed()
        {
            Assert.Contains("firmware: SetAirplaneOsd(0) -> 0", tray.Lines());
            Assert.Equal("True", tray.Reg("", "Disable_Airplane"));
            int mark = tray.Mark();
            tray.Console("RegistryValueChangeEvent 1");
            tray.Event(201);
            tray.WaitForNotice(mark, 2, 1, "07 00 00 00");
            Assert.DoesNotContain(tray.Since(mark), l => l.Contains("SystemControlFunction(" + ((26u << 24) + 1) + ")"));
        }
    }
}
