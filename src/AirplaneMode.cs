/*
 * Decides at construction whether the airplane hotkey is enabled. When a matching driver entry is
 * found under a registry device class, it also keeps an LED and other components in step with the
 * system radio state. If the SupportCheckNotAirplaneOsd feature is on, the constructor first
 * checks for WLAN adapters and records the result in a per-user registry flag. It then scans the
 * device class, which sets SupportBIOS_Airplane, and on a match subscribes to WMI change events on
 * the SystemRadioState value. Each event, like the first call, runs InitAirPlaneLed, which reads
 * that value and pushes it out.
 */
namespace HkeyTray
{
    using Microsoft.Win32;
    using PlatformInvoke;
    using System;
    using System.Management;

    public class AirplaneMode
    {
        /// <summary>
        /// Written by CheckBIOS_Airplane_Device; the constructor reads it right after that call to
        /// decide whether to initialize the LED.
        /// </summary>
        private bool _SupportBIOS_Airplane;
        /// <summary>
        /// Set only when the wireless check finds no adapter, so InitAirPlaneLed then turns the
        /// hotkey off instead of syncing.
        /// </summary>
        private bool DisableOSD;

        public bool SupportBIOS_Airplane
        {
            get
            {
                return this._SupportBIOS_Airplane;
            }
            set
            {
                this._SupportBIOS_Airplane = value;
            }
        }
        /// <summary>
        /// Kept in HKCU rather than a field; a missing value reads as null, which Convert.ToBoolean
        /// turns into false, and a written bool is stored as text such as True.
        /// </summary>
        public bool Disable_Airplane
        {
            get
            {
                return Convert.ToBoolean(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "Disable_Airplane", null));
            }
            set
            {
                Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0", "Disable_Airplane", value);
            }
        }

        public AirplaneMode()
        {

            // With the feature on, a machine without a WLAN adapter gets the hotkey disabled and
            // no watcher or LED setup at all.
            if (Global.features.SupportCheckNotAirplaneOsd == true)
            {
                if (CheckWirelessDevice() == false)
                {
                    DisableOSD = true;
                    Global.features.SetAirplaneHotkey(0);
                    DebugLog.WriteDbgLog2Outlog("DisabletAirplaneMode ");
                    return;
                }
                else
                {
                    Global.features.SetAirplaneHotkey(1);
                    if (CheckBIOS_Airplane_Device())
                    {
                        // Fires when the default, empty-named value under SystemRadioState
                        // changes; the doubled backslashes are WQL string escapes, so the key path
                        // holds single backslashes.
                        ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent " +
                                                                                 "WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                                                                 "AND KeyPath = 'SYSTEM\\\\CurrentControlSet\\\\Control\\\\RadioManagement\\\\SystemRadioState' " +
                                                                                 "AND ValueName=''"));
                        Console.WriteLine("Waiting for an event...");
                        watcher.EventArrived += new EventArrivedEventHandler(this.AirPlaneModeHandleEvent);
                        watcher.Start();
                    }
                    // CheckBIOS_Airplane_Device has just set this, so it is true exactly when the
                    // watcher was started.
                    if (SupportBIOS_Airplane)
                    {
                        InitAirPlaneLed();
                    }
                }
            }
            else
            {
                // Without the feature the hotkey is always enabled and the device scan runs as in
                // the branch above.
                Global.features.SetAirplaneHotkey(1);
                if (CheckBIOS_Airplane_Device())
                {
                    ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM RegistryValueChangeEvent " +
                                                                                 "WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                                                                 "AND KeyPath = 'SYSTEM\\\\CurrentControlSet\\\\Control\\\\RadioManagement\\\\SystemRadioState' " +
                                                                                 "AND ValueName=''"));
                    Console.WriteLine("Waiting for an event...");
                    watcher.EventArrived += new EventArrivedEventHandler(this.AirPlaneModeHandleEvent);
                    watcher.Start();
                }
                if (SupportBIOS_Airplane)
                {
                    InitAirPlaneLed();
                }
            }
        }

        /// <summary>
        /// Returns true when the wifi helper counts at least one WLAN adapter and stores the
        /// opposite in Disable_Airplane; any exception counts as no adapter.
        /// </summary>
        public bool CheckWirelessDevice()
        {
            try
            {
                wifi gWiFiGlobal = new wifi();
                if (gWiFiGlobal.GetWLANCounter() == 0)
                {
                    Disable_Airplane = true;
                    return false;
                }
                else
                {
                    Disable_Airplane = false;
                    return true;
                }
            }
            catch
            {
                Disable_Airplane = true;
                return false;
            }
        }
        /// <summary>
        /// Walks each subkey of the device class and checks whether its MatchingDeviceId contains
        /// the hardware ID; subkeys that cannot be opened or lack the value throw and are skipped,
        /// and the first match ends the scan.
        /// </summary>
        public bool CheckBIOS_Airplane_Device()
        {
            string deriverHardWareID = "ACPI\\INT33D5";
            RegistryKey regKey;
            regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{745a17a0-74d3-11d0-b6fe-00a0c90f57da}");
            string[] subkeynames = regKey.GetSubKeyNames();
            foreach (string parentName in subkeynames)
            {
                try
                {
                    string value = (string)regKey.OpenSubKey(parentName).GetValue("MatchingDeviceId");
                    if (value.Contains(deriverHardWareID) == true)
                    {
                        SupportBIOS_Airplane = true;
                        return true;
                    }
                }
                catch
                {
                }
            }
            SupportBIOS_Airplane = false;
            return false;
        }
        public void InitAirPlaneLed()
        {
            if (DisableOSD)
            {
                Global.features.SetAirplaneHotkey(0);
                return;
            }
            byte[] content = new byte[4];

            // A value of 1 means on; any other value, or the default 0 when the value is absent,
            // means off.
            if ((int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\RadioManagement\\SystemRadioState", "", 0) == 1)
            {
                Global.wmi.SetWMI(121, 26, 1);
                content[1] = 1;
            }
            else
            {
                Global.wmi.SetWMI(121, 26, 0);
                content[1] = 0;
            }

            // content[1] already holds the on/off state; it is sent with this first byte and also
            // stored in the current device mode, where any failure is ignored.
            content[0] = 5;
            Global.features.SendMessageToCC(2, 1, content);
            try
            {
                Global.myDevice.current_mode.AirplaneMode = content[1];
            }
            catch { }

        }
        /// <summary>
        /// Called by the watcher on each radio state change, so the LED follows changes to that
        /// value from any source, not only the hotkey.
        /// </summary>
        private void AirPlaneModeHandleEvent(object sender, EventArrivedEventArgs e)
        {
            InitAirPlaneLed();
        }
    }
}
