namespace HkeyTray
{
    /// <summary>
    /// Reacts to the EC's battery-low alert: the power-saving plan while the battery is low, the
    /// current profile's plan again once the alert clears.
    /// </summary>
    public class PowerNotify
    {
        public void ECBatteryLowAction(bool BATLow)
        {
            if (BATLow)
            {
                Global.features.SetPowerConverationMode((uint)Mode.PowerConverationMode.EnergyStar);
            }
            else
            {
                Global.myDevice.SetPowerConverationMode();
            }
        }
    }
}
