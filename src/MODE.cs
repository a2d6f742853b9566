/*
 * Holds one named set of settings (airplane mode, CCD, headphone preset, keyboard sleep timer,
 * power mode) and moves it between fixed defaults, the current user's registry key
 * Software\ControlCenter2.0\<mode name>, and the hardware through Global.features. The constructor
 * fills private fields from built-in defaults or, for entertainment, from the registry. Write2Reg
 * persists those fields, LoadRegData reads them back, and SetAll applies them. The public int
 * properties bypass the fields: getters read the registry directly, and setters write it only for
 * entertainment.
 */
using Microsoft.Win32;

namespace HkeyTray
{
    public class Mode
    {
        /// <summary>
        /// The member's number is sent as the first argument of SendMessageToCC, so KB is sent as
        /// 2.
        /// </summary>
        public enum CommandType
        {
            System,
            HKeyTray,
            KB
        }

        public enum ModeType
        {
            def_quiet,
            def_pwrsaving,
            def_performance,
            def_entertainment,
            quiet,
            pwrsaving,
            performance,
            entertainment,
            all,
            none
        }

        /// <summary>
        /// Stored as plain ints in _HeadPhone and the registry. 1 is not a member, so direct is 2
        /// and game is 4.
        /// </summary>
        public enum HeadPhoneType
        {
            mute = 0,
            direct = 2,
            music = 3,
            game = 4,
            theater = 5,
            recovery = 6
        }

        public enum PowerConverationMode
        {
            Performance,
            EnergyStar,
            Balanced,
        }

        /// <summary>
        /// Only performance, pwrsaving, quiet, entertainment and def_entertainment are handled. Any
        /// other value sets nothing: Name stays def_quiet (the enum's zero value), the int fields
        /// stay 0 and PowerConveration stays Performance.
        /// </summary>
        public Mode(ModeType _mode)
        {
            switch (_mode)
            {
                // For DEF_perf_mode
                case ModeType.performance:
                    {
                        Name = _mode;
                        _AirplaneMode = 0;
                        _CCD = 1;
                        _HeadPhone = (int)HeadPhoneType.game;
                        _KB_Sleep_time = 30;
                        PowerConveration = PowerConverationMode.Performance;
                    }
                    break;
                // For DEF_pwrsaving_mode
                case ModeType.pwrsaving:
                    {
                        Name = _mode;
                        _AirplaneMode = 1;
                        _CCD = 0;
                        _HeadPhone = (int)HeadPhoneType.direct;
                        _KB_Sleep_time = 15;
                        PowerConveration = PowerConverationMode.EnergyStar;
                    }
                    break;
                // For DEF_quiet_mode
                case ModeType.quiet:
                    {
                        Name = _mode;
                        _AirplaneMode = 0;
                        _CCD = 1;
                        _HeadPhone = (int)HeadPhoneType.direct;
                        _KB_Sleep_time = 30;
                        PowerConveration = PowerConverationMode.Balanced;
                    }
                    break;
                //For User_defined_Mode(ModeType.entertainment)
                case ModeType.entertainment:
                    {
                        Name = _mode;
                        // Name must be set first because LoadRegData builds the key path from it.
                        // The key and all five values must already exist, as written by Write2Reg.
                        LoadRegData();
                    }
                    break;
                case ModeType.def_entertainment:
                    {
                        Name = _mode;
                        _AirplaneMode = 0;
                        _CCD = 1;
                        _HeadPhone = (int)HeadPhoneType.direct;
                        _KB_Sleep_time = 30;
                        PowerConveration = (PowerConverationMode)Global.features.DefaultPowerConverationMode;
                    }
                    break;
            }
        }

        ModeType _Name;
        PowerConverationMode _PowerConveration;

        public ModeType Name { get => _Name; set => _Name = value; }
        /// <summary>
        /// Reads the live registry value, not _AirplaneMode, and the key must exist or OpenSubKey
        /// returns null. The setter writes only for entertainment and returns without effect for
        /// every other mode. CCD, HeadPhone and KB_Sleep_time work the same way.
        /// </summary>
        public int AirplaneMode
        {
            get
            {
                RegistryKey rkmodes = Registry.CurrentUser.OpenSubKey(
                    "Software\\ControlCenter2.0\\" + this.Name.ToString(), false);
                return (int)rkmodes.GetValue("AirplaneMode");
            }
            set
            {
                if (_Name != ModeType.entertainment) return;
                string modesRegPath = "Software\\ControlCenter2.0\\" + this.Name.ToString();
                RegistryKey rkmodes = Registry.CurrentUser.CreateSubKey(modesRegPath);
                rkmodes.SetValue("AirplaneMode", value, RegistryValueKind.DWord);
                rkmodes.Close();
            }
        }
        public int CCD
        {
            get
            {
                RegistryKey rkmodes = Registry.CurrentUser.OpenSubKey(
                    "Software\\ControlCenter2.0\\" + this.Name.ToString(), false);
                return (int)rkmodes.GetValue("CCD");
            }
            set
            {
                if (_Name != ModeType.entertainment) return;
                string modesRegPath = "Software\\ControlCenter2.0\\" + this.Name.ToString();
                RegistryKey rkmodes = Registry.CurrentUser.CreateSubKey(modesRegPath);
                rkmodes.SetValue("CCD", value, RegistryValueKind.DWord);
                rkmodes.Close();
            }
        }
        public int HeadPhone
        {
            get
            {
                RegistryKey rkmodes = Registry.CurrentUser.OpenSubKey(
                    "Software\\ControlCenter2.0\\" + this.Name.ToString(), false);
                return (int)rkmodes.GetValue("HeadPhone");
            }
            set
            {
                if (_Name != ModeType.entertainment) return;
                string modesRegPath = "Software\\ControlCenter2.0\\" + this.Name.ToString();
                RegistryKey rkmodes = Registry.CurrentUser.CreateSubKey(modesRegPath);
                rkmodes.SetValue("HeadPhone", value, RegistryValueKind.DWord);
                rkmodes.Close();
            }
        }
        public int KB_Sleep_time
        {
            get
            {
                RegistryKey rkmodes = Registry.CurrentUser.OpenSubKey(
                    "Software\\ControlCenter2.0\\" + this.Name.ToString(), false);
                // Assigning through the property runs the setter, which writes the value just read
                // back to the registry for entertainment and does nothing for other modes.
                return KB_Sleep_time = (int)rkmodes.GetValue("KBSleepTimer");
            }
            set
            {
                if (_Name != ModeType.entertainment) return;
                string modesRegPath = "Software\\ControlCenter2.0\\" + this.Name.ToString();
                RegistryKey rkmodes = Registry.CurrentUser.CreateSubKey(modesRegPath);
                rkmodes.SetValue("KBSleepTimer", value, RegistryValueKind.DWord);
                rkmodes.Close();
            }
        }
        public PowerConverationMode PowerConveration { get => _PowerConveration; set => _PowerConveration = value; }

        int _AirplaneMode, _KB_Sleep_time, _HeadPhone, _CCD;

        /// <summary>
        /// Deleting the key first, with no exception if it is absent, drops values not rewritten
        /// below; DeleteSubKey throws if the key has subkeys. Values are written as DWORDs so
        /// LoadRegData and the getters can cast them straight to int.
        /// </summary>
        public void Write2Reg()
        {
            string modesRegPath = "Software\\ControlCenter2.0\\" + Name.ToString();
            Registry.CurrentUser.DeleteSubKey(modesRegPath, false);
            RegistryKey rkmodes = Registry.CurrentUser.CreateSubKey(modesRegPath);
            rkmodes.SetValue("AirplaneMode", _AirplaneMode, RegistryValueKind.DWord);
            rkmodes.SetValue("CCD", _CCD, RegistryValueKind.DWord);
            rkmodes.SetValue("HeadPhone", _HeadPhone, RegistryValueKind.DWord);
            rkmodes.SetValue("KBSleepTimer", _KB_Sleep_time, RegistryValueKind.DWord);
            // For entertainment the stored power mode is the feature default, not the
            // PowerConveration property.
            if(Name == ModeType.entertainment)
                rkmodes.SetValue("PowerConveration", Global.features.DefaultPowerConverationMode, RegistryValueKind.DWord);
            else
                rkmodes.SetValue("PowerConveration", PowerConveration, RegistryValueKind.DWord);
            rkmodes.Close();
        }

        /// <summary>
        /// Needs every value present: GetValue returns null for a missing one, and the unboxing
        /// cast then throws. PowerConveration is read as the stored DWORD and converted to the
        /// enum, so 2 becomes Balanced.
        /// </summary>
        public void LoadRegData()
        {
            RegistryKey rkmodes = Registry.CurrentUser.OpenSubKey(
                "Software\\ControlCenter2.0\\" + this.Name.ToString(), false);
            _AirplaneMode = (int)rkmodes.GetValue("AirplaneMode");
            _CCD = (int)rkmodes.GetValue("CCD");
            _HeadPhone = (int)rkmodes.GetValue("HeadPhone");
            _KB_Sleep_time = (int)rkmodes.GetValue("KBSleepTimer");
            _PowerConveration = (PowerConverationMode)rkmodes.GetValue("PowerConveration");
        }

        /// <summary>
        /// Applies the stored fields in a fixed order, then sends a KB command. The catch swallows
        /// any exception, so a failure in one step skips every later step, including the message.
        /// </summary>
        public void SetAll()
        {
            try
            {
                SetAirplaneMode(_AirplaneMode);

                SetCCD(_CCD);

                SetHeadPhone(_HeadPhone);

                SetKB_Sleep_time(_KB_Sleep_time);

                SetPowerConverationMode();

                // Only the first of the four payload bytes is set; the rest stay 0.
                byte[] data = new byte[4];
                data[0] = 11;
                Global.features.SendMessageToCC((int)CommandType.KB, 0x1, data);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Applies the value to the hardware first, then stores it through the property, which
        /// persists only for entertainment. SetCCD, SetHeadPhone and SetKB_Sleep_time follow the
        /// same pattern.
        /// </summary>
        public void SetAirplaneMode(int value)
        {
            Global.features.SetAirplaneMode(value);
            this.AirplaneMode = value;
        }

        public void SetCCD(int value)
        {

            Global.features.SetCCD(value);
            this.CCD = value;
        }

        public void SetHeadPhone(int value)
        {
            Global.features.SetHeadPhone(value);
            this.HeadPhone = value;
        }

        public void SetKB_Sleep_time(int value)
        {
            Global.features.SetKBLEDSleepTimer(value);
            this.KB_Sleep_time = value;
        }

        /// <summary>
        /// Applies the power mode only when Global.features.SupportHW_P_state is false. The enum is
        /// passed as its number, so Performance is 0, EnergyStar 1 and Balanced 2.
        /// </summary>
        public void SetPowerConverationMode()
        {
            if (!Global.features.SupportHW_P_state)
                Global.features.SetPowerConverationMode((uint)PowerConveration);
        }
    }
}
