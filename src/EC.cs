/*
 * Mirrors fan, battery and keyboard data between byte buffers and the current user's registry, and
 * drives fan modes through Global.wmi. Two buffers are loaded by asking Global.wmi for a package
 * and then reading the same-named registry value back: WMI_13 holds per-fan curve points and
 * keyboard nibbles, and WMI_12 holds live rpm, duty and battery readings. The Fan properties
 * decode both, plus a third buffer, WMI_14, which the class fills with the custom curve's middle
 * points and their slopes before storing it in the registry and calling Global.wmi.WMI_14.
 * UpdateInfo must run before any property that reads WMI_13, which is why the constructor calls it
 * first.
 */
using System;
using Microsoft.Win32;

namespace HkeyTray
{
    public class EC
    {
        /// <summary>
        /// Static buffer read in UpdateInfo. It holds FanCount at byte 12 and the keyboard nibbles
        /// at byte 15. From byte 16 it holds an 8-byte block per fan, whose even bytes are
        /// temperatures and odd bytes raw 0–255 duties.
        /// </summary>
        private byte[] _ECData_WMI13;
        /// <summary>
        /// Live buffer refreshed by UpdateLiveInfo. Bytes 2–7 are big-endian rpm words for three
        /// fans, bytes 8–15 are battery words in little-endian order, and bytes 16, 19 and 22 are
        /// the fans' duty bytes.
        /// </summary>
        private byte[] _ECData_WMI12;
        private int _FanMode;
        private int _FanCount;
        private int _KBType;
        private int _KB_language;
        /// <summary>
        /// The Fan1 to Fan3 getters rewrite the T, D, rpm and duty parts of these caches from the
        /// buffers on every read, so only the R slopes set in Load_FAN_Rxx persist between reads.
        /// </summary>
        private FanArgs _Fan1;
        private FanArgs _Fan2;
        private FanArgs _Fan3;
        private FanArgs _Fan4;
        private BatteryInfo _battery;
        private int _offset;

        public int FanMode
        {
            get
            {
                // Reads the stored mode on every get, so callers see whatever the registry holds,
                // including a value remapped by the setter, rather than the cached field.
                _FanMode = (int)Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC", "FanMode", null);
                return _FanMode;
            }
            set
            {
                // The cache keeps the caller's value, but the registry may receive 2 instead. When
                // 0 is set and FanOCMode converts to a byte above 0, for example "1", the stored
                // mode becomes 2 and the next get returns 2.
                _FanMode = value;
                if (value == 0 && Convert.ToByte(Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC", "FanOCMode", "0")) > 0)
                {
                    value = 2;
                }
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC", "FanMode", value, RegistryValueKind.DWord);
            }
        }

        public int FanCount
        {
            get
            {
                // Byte 12 of the static buffer. As with KBType and KB_language, the getter
                // overwrites whatever the setter cached.
                _FanCount = _ECData_WMI13[12];
                return _FanCount;
            }
            set
            {
                _FanCount = value;
            }
        }

        /// <summary>
        /// suport 4 Kb type .0=nothing,1=white,2=red leds,3=white perkey
        /// </summary>
        public int KBType
        {
            get
            {
                // Low nibble of byte 15, so 0x23 gives 3.
                _KBType = _ECData_WMI13[15] & 0x0f;
                return _KBType;
            }
            set
            {
                _KBType = value;
            }
        }
        /// <summary>
        /// kb language:0=us,1=de,2=ca,3=uk, other=it-it
        /// </summary>
        public int KB_language
        {
            get
            {
                // High nibble of the same byte 15, so 0x23 gives 2.
                _KB_language = _ECData_WMI13[15] >> 4;
                return _KB_language;
            }
            set
            {
                _KB_language = value;
            }
        }

        /// <summary>
        /// Outgoing custom-curve buffer, all zeros until SetCustomFan or Load_Default_T_D_R fill
        /// it. Bytes 2–13 hold T2, D2, T3 and D3 for each fan in groups of four, and bytes 14–31
        /// hold three slopes per fan as big-endian words.
        /// </summary>
        byte[] _ECData_WMI14 = new byte[255];

        public EC()
        {
            // UpdateInfo must come first, because UpdateLiveInfo reads the Fan getters, which
            // index the static buffer, and CheckKBSupport reads KBType from that buffer.
            UpdateInfo();
            UpdateLiveInfo();
            CheckKBSupport();
        }

        public FanArgs Fan1
        {
            get
            {
                _Fan1.T1 = _ECData_WMI13[16];
                // Raw duties 0–255 become whole percents: 128 / 255 * 100 = 50.2, rounded to 50.
                // T2 to D3 come from the custom buffer, so they read 0 until that buffer is
                // filled.
                _Fan1.D1 = (byte)Math.Round(_ECData_WMI13[17] / 255.0 * 100, 0);
                _Fan1.T2 = _ECData_WMI14[2];
                _Fan1.D2 = (byte)Math.Round(_ECData_WMI14[3] / 255.0 * 100, 0);
                _Fan1.T3 = _ECData_WMI14[4];
                _Fan1.D3 = (byte)Math.Round(_ECData_WMI14[5] / 255.0 * 100, 0);
                _Fan1.T4 = _ECData_WMI13[22];
                _Fan1.D4 = (byte)Math.Round(_ECData_WMI13[23] / 255.0 * 100, 0);
                // The high byte is at index 2 and the low byte at 3, so bytes 0x0A and 0x28 give
                // 2560 + 40 = 2600.
                _Fan1.rpm = _ECData_WMI12[3] + (_ECData_WMI12[2] << 8);
                _Fan1.duty = _ECData_WMI12[16];
                // Makes equal neighbouring middle points distinct by lowering the earlier one, and
                // the second D2 check catches a clash created by lowering D3. With D2 = D3 = D4 =
                // 60, D2 becomes 59, then D3 becomes 59, then D2 becomes 58, giving 58, 59, 60.
                if (_Fan1.D2 == _Fan1.D3)
                {
                    _Fan1.D2 -= 1;
                }
                if (_Fan1.D3 == _Fan1.D4)
                {
                    _Fan1.D3--;
                }
                if (_Fan1.D2 == _Fan1.D3)
                {
                    _Fan1.D2 -= 1;
                }
                return _Fan1;
            }
            set { _Fan1 = value; }
        }

        public FanArgs Fan2
        {
            get
            {
                // Same decoding as Fan1, shifted by 8 bytes in the static buffer and by 4 in the
                // custom buffer. The rpm comes from bytes 4–5 and the duty from byte 19.
                _Fan2.T1 = _ECData_WMI13[24];
                _Fan2.D1 = (byte)Math.Round(_ECData_WMI13[25] / 255.0 * 100, 0);
                _Fan2.T2 = _ECData_WMI14[6];
                _Fan2.D2 = (byte)Math.Round(_ECData_WMI14[7] / 255.0 * 100, 0);
                _Fan2.T3 = _ECData_WMI14[8];
                _Fan2.D3 = (byte)Math.Round(_ECData_WMI14[9] / 255.0 * 100, 0);
                _Fan2.T4 = _ECData_WMI13[30];
                _Fan2.D4 = (byte)Math.Round(_ECData_WMI13[31] / 255.0 * 100, 0);
                _Fan2.rpm = _ECData_WMI12[5] + (_ECData_WMI12[4] << 8);
                _Fan2.duty = _ECData_WMI12[19];
                if (_Fan2.D2 == _Fan2.D3)
                {
                    _Fan2.D2 -= 1;
                }
                if (_Fan2.D3 == _Fan2.D4)
                {
                    _Fan2.D3--;
                }
                if (_Fan2.D2 == _Fan2.D3)
                {
                    _Fan2.D2 -= 1;
                }
                return _Fan2;
            }
            set { _Fan2 = value; }
        }

        public FanArgs Fan3
        {
            get
            {
                // Third block: static bytes 32–39 and custom bytes 10–13, with rpm from bytes 6–7
                // and duty from byte 22.
                _Fan3.T1 = _ECData_WMI13[32];
                _Fan3.D1 = (byte)Math.Round(_ECData_WMI13[33] / 255.0 * 100, 0);
                _Fan3.T2 = _ECData_WMI14[10];
                _Fan3.D2 = (byte)Math.Round(_ECData_WMI14[11] / 255.0 * 100, 0);
                _Fan3.T3 = _ECData_WMI14[12];
                _Fan3.D3 = (byte)Math.Round(_ECData_WMI14[13] / 255.0 * 100, 0);
                _Fan3.T4 = _ECData_WMI13[38];
                _Fan3.D4 = (byte)Math.Round(_ECData_WMI13[39] / 255.0 * 100, 0);
                _Fan3.rpm = _ECData_WMI12[7] + (_ECData_WMI12[6] << 8);
                _Fan3.duty = _ECData_WMI12[22];
                if (_Fan3.D2 == _Fan3.D3)
                {
                    _Fan3.D2 -= 1;
                }
                if (_Fan3.D3 == _Fan3.D4)
                {
                    _Fan3.D3--;
                }
                if (_Fan3.D2 == _Fan3.D3)
                {
                    _Fan3.D2 -= 1;
                }
                return _Fan3;
            }
            set { _Fan3 = value; }
        }

        public FanArgs Fan4
        {
            // Unlike Fan1 to Fan3, nothing here is decoded from the buffers; it returns only what
            // was last assigned.
            get { return _Fan4; }
            set { _Fan4 = value; }
        }

        public BatteryInfo Battery
        {
            get
            {
                // Battery words are little-endian, the reverse of the rpm words, so bytes 0x10 and
                // 0x27 give 16 + 9984 = 10000.
                _battery.Voltage = _ECData_WMI12[8] + (_ECData_WMI12[9] << 8);
                // Adds two little-endian words, bytes 10–11 and 12–13, into one total.
                _battery.TotalCurrent = _ECData_WMI12[10] + (_ECData_WMI12[11] << 8) + _ECData_WMI12[12] + (_ECData_WMI12[13] << 8);
                _battery.Current = _ECData_WMI12[14] + (_ECData_WMI12[15] << 8);
                return _battery;
            }
            set { _battery = value; }
        }

        public int Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        public void UpdateInfo()
        {
            // Requests package 13 and then loads the registry value named in the call. If that
            // value is absent, Registry.GetValue returns null and every getter that indexes this
            // buffer throws.
            Global.wmi.GetWMIPackage(13, "WMI_13");
            _ECData_WMI13 = (byte[])Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\wmi", "WMI_13", null);
        }

        public void UpdateLiveInfo()
        {
            // live ec
            Global.wmi.GetWMIPackage(12, "WMI_12");
            // Same pattern for the live package 12, which the Battery and Fan getters below
            // decode.
            _ECData_WMI12 = (byte[])Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\wmi", "WMI_12", null);
            string regkey = "Software\\ControlCenter2.0\\EC\\Battery";
            // The Battery subkey is deleted and recreated so it holds only the three values
            // written here. Passing false means a missing subkey raises no error.
            Registry.CurrentUser.DeleteSubKey(regkey, false);
            RegistryKey rk = Registry.CurrentUser.CreateSubKey(regkey);
            rk.SetValue("Voltage", Battery.Voltage, RegistryValueKind.DWord);
            rk.SetValue("TotalCurrent", Battery.TotalCurrent, RegistryValueKind.DWord);
            rk.SetValue("Current", Battery.Current, RegistryValueKind.DWord);
            regkey = "Software\\ControlCenter2.0\\EC\\Fan1";
            RegistryKey rk1;
            // Fan subkeys are opened, not deleted, because they also hold the curve points and
            // slopes written by OnFirstRun and Load_FAN_Rxx. Only rpm and duty are overwritten
            // here.
            rk1 = Registry.CurrentUser.CreateSubKey(regkey);
            rk1.SetValue("rpm", Fan1.rpm, RegistryValueKind.DWord);
            rk1.SetValue("duty", Fan1.duty, RegistryValueKind.DWord);
            regkey = "Software\\ControlCenter2.0\\EC\\Fan2";
            RegistryKey rk2;
            rk2 = Registry.CurrentUser.CreateSubKey(regkey);
            rk2.SetValue("rpm", Fan2.rpm, RegistryValueKind.DWord);
            rk2.SetValue("duty", Fan2.duty, RegistryValueKind.DWord);
            regkey = "Software\\ControlCenter2.0\\EC\\Fan3";
            RegistryKey rk3;
            rk3 = Registry.CurrentUser.CreateSubKey(regkey);
            rk3.SetValue("rpm", Fan3.rpm, RegistryValueKind.DWord);
            rk3.SetValue("duty", Fan3.duty, RegistryValueKind.DWord);
            rk.Close();
            rk1.Close();
            rk2.Close();
            rk3.Close();
        }

        public void SetCustomFan()
        {
            string regkey = "HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC\\";
            // Only the middle points T2, D2, T3 and D3 are taken from the registry, while T1, D1,
            // T4 and D4 stay fixed in the static buffer. A missing key reads as null and a missing
            // value as the default 0, and both convert to 0.
            _ECData_WMI14[2] = Convert.ToByte(Registry.GetValue(regkey + "Fan1", "T2", 0));
            _ECData_WMI14[3] = Convert.ToByte(Registry.GetValue(regkey + "Fan1", "D2", 0));
            // Stored duties are percents, but the buffer needs the 0–255 scale. For example, 50 ×
            // 2.55 = 127.5 is truncated to 127, which the Fan1 getter reads back as 127 / 255 ×
            // 100 = 49.8, rounded to 50.
            _ECData_WMI14[3] = (byte)(_ECData_WMI14[3] * 2.55);
            _ECData_WMI14[4] = Convert.ToByte(Registry.GetValue(regkey + "Fan1", "T3", 0));
            _ECData_WMI14[5] = Convert.ToByte(Registry.GetValue(regkey + "Fan1", "D3", 0));
            _ECData_WMI14[5] = (byte)(_ECData_WMI14[5] * 2.55);

            _ECData_WMI14[6] = Convert.ToByte(Registry.GetValue(regkey + "Fan2", "T2", 0));
            _ECData_WMI14[7] = Convert.ToByte(Registry.GetValue(regkey + "Fan2", "D2", 0));
            _ECData_WMI14[7] = (byte)(_ECData_WMI14[7] * 2.55);
            _ECData_WMI14[8] = Convert.ToByte(Registry.GetValue(regkey + "Fan2", "T3", 0));
            _ECData_WMI14[9] = Convert.ToByte(Registry.GetValue(regkey + "Fan2", "D3", 0));
            _ECData_WMI14[9] = (byte)(_ECData_WMI14[9] * 2.55);

            _ECData_WMI14[10] = Convert.ToByte(Registry.GetValue(regkey + "Fan3", "T2", 0));
            _ECData_WMI14[11] = Convert.ToByte(Registry.GetValue(regkey + "Fan3", "D2", 0));
            _ECData_WMI14[11] = (byte)(_ECData_WMI14[11] * 2.55);
            _ECData_WMI14[12] = Convert.ToByte(Registry.GetValue(regkey + "Fan3", "T3", 0));
            _ECData_WMI14[13] = Convert.ToByte(Registry.GetValue(regkey + "Fan3", "D3", 0));
            _ECData_WMI14[13] = (byte)(_ECData_WMI14[13] * 2.55);  

            // Slopes must be computed only after all twelve middle bytes are in place.
            // Load_FAN_Rxx reads them back through the Fan getters and writes its results into
            // bytes 14–31 of the same buffer.
            Load_FAN_Rxx();          
            // The whole 255-byte buffer, including the new slopes, is stored under the wmi key as
            // a binary value, and only then is Global.wmi.WMI_14 invoked.
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\wmi", "WMI_14", _ECData_WMI14);
            Global.wmi.WMI_14();
        }

        public void SetFanSpeedOffset(int data)
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC", "FanOffset", data, RegistryValueKind.DWord);
            // The registry keeps the percent, while the command receives the 0–255 scale: 40
            // becomes 255 × 0.4 = 102.
            data = (int)Math.Round(255 * (data / 100.0), 0);
            Global.wmi.SetWMI(0x79, 0x0e, (UInt32)data);
        }

        public void SetFanModeNotToCC(int value)
        {
            // A value of 99 asks to reapply the last mode. It continues only when the stored mode
            // is 0, which is then reapplied as auto; any other stored mode returns here with
            // nothing sent or stored.
            if (value==99)//last mode
            {
                Global.features.CheckCPU_GPU_OC();
                if (Global.myDevice.myEC.FanMode == 0)//Auto
                {
                    value = 0;
                }
                else
                {
                    return;
                }
            }
            switch (value)
            {
                case 0://auto
                    // Auto is sent as the same command as case 2 whenever
                    // Global.features.IsCPU_GPU_OC is true.
                    if (Global.features.IsCPU_GPU_OC)
                    {
                        Global.wmi.SetWMI(0x79, 0x01, 2);
                        DebugLog.WriteDbgLog2Outlog("SetFanMode OC");
                    }
                    else
                    {
                        Global.wmi.SetWMI(0x79, 0x01, 0);                     
                        DebugLog.WriteDbgLog2Outlog("SetFanMode Auto");
                    }
                    break;
                case 1://max
                    Global.wmi.SetWMI(0x79, 0x01, 1);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Max");
                    break;
                case 2://oc
                    Global.wmi.SetWMI(0x79, 0x01, 2);
                    break;
                case 3://silent
                    Global.wmi.SetWMI(0x79, 0x01, 3);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Silent");
                    break;
                // Input 5 is sent as command value 4. Input 4, or any value other than 0–3, 5 and
                // 6, sends no command but is still stored as FanMode below.
                case 5://MaxQ
                    Global.wmi.SetWMI(0x79, 0x01, 4);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode MAXQ");
                    break;
                case 6://custom
                    // The custom curve is written through SetCustomFan on the EC instance held by
                    // Global.myDevice, before the mode command is sent.
                    Global.myDevice.myEC.SetCustomFan();
                    Global.wmi.SetWMI(0x79, 0x01, 0x06);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Custom");
                    break;
            }
            // Goes through the FanMode setter, so an auto request may be stored as 2 when
            // FanOCMode is set. Unlike SetFanMode, this method sends no message through
            // SendMessageToCC.
            Global.myDevice.myEC.FanMode = value;
        }
        /// <summary>
        /// yoga input is 0~6 ,else mag is 0~9
        /// </summary>
        public void SetFanMode(int value)
        {
            // Sends the same commands as SetFanModeNotToCC but stores nothing in FanMode, and
            // instead forwards the requested value through SendMessageToCC.
            byte[] data = new byte[4];
            switch (value)
            {
                case 0://auto
                    if (Global.features.IsCPU_GPU_OC)
                    {
                        Global.wmi.SetWMI(0x79, 0x01, 2);
                        DebugLog.WriteDbgLog2Outlog("SetFanMode OC");
                    }
                    else
                    {
                        Global.wmi.SetWMI(0x79, 0x01, 0);
                        DebugLog.WriteDbgLog2Outlog("SetFanMode Auto");
                    }
                    break;
                case 1://max
                    Global.wmi.SetWMI(0x79, 0x01, 1);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Max");
                    break;
                case 2://oc
                    Global.wmi.SetWMI(0x79, 0x01, 2);
                    break;
                case 3://silent
                    Global.wmi.SetWMI(0x79, 0x01, 3);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Silent");
                    break;
                case 5://MaxQ
                    Global.wmi.SetWMI(0x79, 0x01, 4);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode MAXQ");
                    break;
                case 6://custom
                    Global.myDevice.myEC.SetCustomFan();
                    Global.wmi.SetWMI(0x79, 0x01, 0x06);
                    DebugLog.WriteDbgLog2Outlog("SetFanMode Custom");
                    break;
            }
            // Only the first two bytes are set: 0x0A followed by the mode as given. So 5 goes out
            // as 5 even though the command above used 4, and bytes 2 and 3 stay 0.
            data[0] = 0xa;
            data[1] = (byte)value;
            Global.features.SendMessageToCC(0x2, 0x1, data);
        }

        private void Load_Default_T_D_R()
        {
            // Copies each fan's default middle points from the static buffer into the custom
            // buffer (Fan1 bytes 18–21 to 2–5, Fan2 bytes 26–29 to 6–9, Fan3 bytes 34–37 to
            // 10–13), then derives their slopes.
            _ECData_WMI14[2] = _ECData_WMI13[18];
            _ECData_WMI14[3] = _ECData_WMI13[19];
            _ECData_WMI14[4] = _ECData_WMI13[20];
            _ECData_WMI14[5] = _ECData_WMI13[21];

            _ECData_WMI14[6] = _ECData_WMI13[26];
            _ECData_WMI14[7] = _ECData_WMI13[27];
            _ECData_WMI14[8] = _ECData_WMI13[28];
            _ECData_WMI14[9] = _ECData_WMI13[29];

            _ECData_WMI14[10] = _ECData_WMI13[34];
            _ECData_WMI14[11] = _ECData_WMI13[35];
            _ECData_WMI14[12] = _ECData_WMI13[36];
            _ECData_WMI14[13] = _ECData_WMI13[37];
            Load_FAN_Rxx();
        }

        private void Load_FAN_Rxx()
        {
            // Slope between two curve points in 0–255 duty units per temperature step, kept as
            // fixed point with 4 fractional bits (× 16). For D1 20, D2 50, T1 40 and T2 60, 30 /
            // 20 = 1.5, × 2.55 = 3.825, × 16 = 61.2, rounded to 61. The D values are the rounded
            // and de-duplicated percents from the getters.
            _Fan1.R12 = (int)Math.Round((double)(Fan1.D2 - Fan1.D1) / (Fan1.T2 - Fan1.T1) * 2.55 * 16.0, 0);
            _Fan1.R23 = (int)Math.Round((double)(Fan1.D3 - Fan1.D2) / (Fan1.T3 - Fan1.T2) * 2.55 * 16.0, 0);
            _Fan1.R34 = (int)Math.Round((double)(Fan1.D4 - Fan1.D3) / (Fan1.T4 - Fan1.T3) * 2.55 * 16.0, 0);

            _Fan2.R12 = (int)Math.Round((double)(Fan2.D2 - Fan2.D1) / (Fan2.T2 - Fan2.T1) * 2.55 * 16.0, 0);
            _Fan2.R23 = (int)Math.Round((double)(Fan2.D3 - Fan2.D2) / (Fan2.T3 - Fan2.T2) * 2.55 * 16.0, 0);
            _Fan2.R34 = (int)Math.Round((double)(Fan2.D4 - Fan2.D3) / (Fan2.T4 - Fan2.T3) * 2.55 * 16.0, 0);

            _Fan3.R12 = (int)Math.Round((double)(Fan3.D2 - Fan3.D1) / (Fan3.T2 - Fan3.T1) * 2.55 * 16.0, 0);
            _Fan3.R23 = (int)Math.Round((double)(Fan3.D3 - Fan3.D2) / (Fan3.T3 - Fan3.T2) * 2.55 * 16.0, 0);
            _Fan3.R34 = (int)Math.Round((double)(Fan3.D4 - Fan3.D3) / (Fan3.T4 - Fan3.T3) * 2.55 * 16.0, 0);

            string regkey = "Software\\ControlCenter2.0\\EC\\";
            // Makes sure the EC key exists; the handle is closed at once because nothing is
            // written to it.
            Registry.CurrentUser.CreateSubKey(regkey).Close();
            RegistryKey rk;
            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan1");
            rk.SetValue("R12", _Fan1.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", _Fan1.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", _Fan1.R34, RegistryValueKind.DWord);
            rk.Close();
            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan2");
            rk.SetValue("R12", _Fan2.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", _Fan2.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", _Fan2.R34, RegistryValueKind.DWord);
            rk.Close();
            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan3");
            rk.SetValue("R12", _Fan3.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", _Fan3.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", _Fan3.R34, RegistryValueKind.DWord);
            rk.Close();

            // Each slope goes into the buffer high byte first, so 61 gives 0x00 at byte 14 and
            // 0x3D at byte 15. A negative slope such as -10 is stored as the two low bytes of its
            // two's-complement value, 0xFF and 0xF6.
            _ECData_WMI14[15] = (byte)(Fan1.R12 & 0x0ff);
            _ECData_WMI14[14] = (byte)(Fan1.R12 >> 8);
            _ECData_WMI14[17] = (byte)(Fan1.R23 & 0x0ff);
            _ECData_WMI14[16] = (byte)(Fan1.R23 >> 8);
            _ECData_WMI14[19] = (byte)(Fan1.R34 & 0x0ff);
            _ECData_WMI14[18] = (byte)(Fan1.R34 >> 8);

            _ECData_WMI14[21] = (byte)(Fan2.R12 & 0x0ff);
            _ECData_WMI14[20] = (byte)(Fan2.R12 >> 8);
            _ECData_WMI14[23] = (byte)(Fan2.R23 & 0x0ff);
            _ECData_WMI14[22] = (byte)(Fan2.R23 >> 8);
            _ECData_WMI14[25] = (byte)(Fan2.R34 & 0x0ff);
            _ECData_WMI14[24] = (byte)(Fan2.R34 >> 8);

            _ECData_WMI14[27] = (byte)(Fan3.R12 & 0x0ff);
            _ECData_WMI14[26] = (byte)(Fan3.R12 >> 8);
            _ECData_WMI14[29] = (byte)(Fan3.R23 & 0x0ff);
            _ECData_WMI14[28] = (byte)(Fan3.R23 >> 8);
            _ECData_WMI14[31] = (byte)(Fan3.R34 & 0x0ff);
            _ECData_WMI14[30] = (byte)(Fan3.R34 >> 8);
        }

        public void OnFirstRun()
        {
            // Loads the defaults first, so every Fan getter read below returns the default curve
            // and the R slopes just computed from it.
            Load_Default_T_D_R();
            string regkey = "Software\\ControlCenter2.0\\EC\\";
            RegistryKey rk;
            rk = Registry.CurrentUser.CreateSubKey(regkey);
            rk.SetValue("FanMode", "0", RegistryValueKind.DWord);
            rk.SetValue("FanOffset", "0", RegistryValueKind.DWord);

            // The fan count comes from byte 12 of the static buffer. CheckKBSupport is called here
            // so its keyboard and LED-page registry values are written on first run too.
            rk.SetValue("FanCount", FanCount, RegistryValueKind.DWord);
            Global.features.CheckNV_MaxQ();
            CheckKBSupport();
            // Each fan's full curve is stored with duties in percent, the same units that
            // SetCustomFan later reads and scales by 2.55.
            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan1");
            rk.SetValue("T1", Fan1.T1, RegistryValueKind.DWord);
            rk.SetValue("D1", Fan1.D1, RegistryValueKind.DWord);
            rk.SetValue("T2", Fan1.T2, RegistryValueKind.DWord);
            rk.SetValue("D2", Fan1.D2, RegistryValueKind.DWord);
            rk.SetValue("T3", Fan1.T3, RegistryValueKind.DWord);
            rk.SetValue("D3", Fan1.D3, RegistryValueKind.DWord);
            rk.SetValue("T4", Fan1.T4, RegistryValueKind.DWord);
            rk.SetValue("D4", Fan1.D4, RegistryValueKind.DWord);

            // The middle points are saved a second time under Default_ names, keeping a copy of
            // the controller values separate from the T2–D3 values that SetCustomFan reads.
            rk.SetValue("Default_T2", Fan1.T2, RegistryValueKind.DWord);
            rk.SetValue("Default_D2", Fan1.D2, RegistryValueKind.DWord);
            rk.SetValue("Default_T3", Fan1.T3, RegistryValueKind.DWord);
            rk.SetValue("Default_D3", Fan1.D3, RegistryValueKind.DWord);

            rk.SetValue("R12", Fan1.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", Fan1.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", Fan1.R34, RegistryValueKind.DWord);

            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan2");
            rk.SetValue("T1", Fan2.T1, RegistryValueKind.DWord);
            rk.SetValue("D1", Fan2.D1, RegistryValueKind.DWord);
            rk.SetValue("T2", Fan2.T2, RegistryValueKind.DWord);
            rk.SetValue("D2", Fan2.D2, RegistryValueKind.DWord);
            rk.SetValue("T3", Fan2.T3, RegistryValueKind.DWord);
            rk.SetValue("D3", Fan2.D3, RegistryValueKind.DWord);
            rk.SetValue("T4", Fan2.T4, RegistryValueKind.DWord);
            rk.SetValue("D4", Fan2.D4, RegistryValueKind.DWord);

            rk.SetValue("Default_T2", Fan2.T2, RegistryValueKind.DWord);
            rk.SetValue("Default_D2", Fan2.D2, RegistryValueKind.DWord);
            rk.SetValue("Default_T3", Fan2.T3, RegistryValueKind.DWord);
            rk.SetValue("Default_D3", Fan2.D3, RegistryValueKind.DWord);

            rk.SetValue("R12", Fan2.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", Fan2.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", Fan2.R34, RegistryValueKind.DWord);

            rk = Registry.CurrentUser.CreateSubKey(regkey + "Fan3");
            rk.SetValue("T1", Fan3.T1, RegistryValueKind.DWord);
            rk.SetValue("D1", Fan3.D1, RegistryValueKind.DWord);
            rk.SetValue("T2", Fan3.T2, RegistryValueKind.DWord);
            rk.SetValue("D2", Fan3.D2, RegistryValueKind.DWord);
            rk.SetValue("T3", Fan3.T3, RegistryValueKind.DWord);
            rk.SetValue("D3", Fan3.D3, RegistryValueKind.DWord);
            rk.SetValue("T4", Fan3.T4, RegistryValueKind.DWord);
            rk.SetValue("D4", Fan3.D4, RegistryValueKind.DWord);

            rk.SetValue("Default_T2", Fan3.T2, RegistryValueKind.DWord);
            rk.SetValue("Default_D2", Fan3.D2, RegistryValueKind.DWord);
            rk.SetValue("Default_T3", Fan3.T3, RegistryValueKind.DWord);
            rk.SetValue("Default_D3", Fan3.D3, RegistryValueKind.DWord);

            rk.SetValue("R12", Fan3.R12, RegistryValueKind.DWord);
            rk.SetValue("R23", Fan3.R23, RegistryValueKind.DWord);
            rk.SetValue("R34", Fan3.R34, RegistryValueKind.DWord);
        }

        public void UpdateCurrentFan()
        {
            int data;
            string regkey;
            regkey = "HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\EC\\";
            // Reapplies the stored offset with the same percent-to-0–255 scaling as
            // SetFanSpeedOffset, without rewriting the registry value.
            data = Convert.ToInt16(Registry.GetValue(regkey, "FanOffset", 0));
            data = (int)Math.Round(255 * (data / 100.0), 0);
            Global.wmi.SetWMI(0x79, 0x0e, (UInt32)data);
            // The custom curve is sent whatever the stored mode is, so its points and slopes are
            // refreshed before the mode command.
            SetCustomFan();
            data = Convert.ToInt16(Registry.GetValue(regkey, "FanMode", 0));
            // A stored max mode (1) is not reapplied as max. It becomes MaxQ (5) when
            // Global.features.Support_MAXQ_FAN is true, and auto (0) otherwise.
            if (data == 1) //max
            {
                if (Global.features.Support_MAXQ_FAN)
                {
                    data = 5;
                }
                else
                {
                    data = 0;
                }               
            }
            // The setter may store 2 in place of 0, but SetFanMode below still receives the
            // unremapped value. There, auto becomes command 2 only if IsCPU_GPU_OC is true.
            FanMode = data;
            SetFanMode(data);
        }

        private void CheckKBSupport()
        {
            RegistryKey rk;
            // Bit 0 of the value returned for 0x60 decides whether the keyboard type comes from
            // the registry (white option) or from the type nibble in the static buffer.
            if (((Global.wmi.GetWMI(0x60)) & 0x01) == 1)
            {
                Global.features.SupportOptionWhiteKB = true;

                //white
                if (Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBType", null) == null)
                {
                    rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\LED");
                    rk.SetValue("KBType", 1, RegistryValueKind.DWord);
                    Global.features.Support6WhKb = true;
                    rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\UI");
                    rk.SetValue("Support_Page_LEDDevice", 1, RegistryValueKind.DWord);
                }
                else if ((Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBType", null)).ToString() == "1")
                {
                    Global.features.Support6WhKb = true;
                    rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\UI");
                    rk.SetValue("Support_Page_LEDDevice", 1, RegistryValueKind.DWord);
                }
                else
                {
                    rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\UI");
                    rk.SetValue("Support_Page_LEDDevice", 0, RegistryValueKind.DWord);
                }
            }
            else
            {
                // Types 1 to 3 each set their own flag and are written back. A nibble of 0, or of
                // 4–15, writes no KBType.
                rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\LED");
                if (this.KBType == 1)
                {
                    Global.features.Support6WhKb = true;
                    rk.SetValue("KBType", 1, RegistryValueKind.DWord);
                }
                else if (this.KBType == 2)
                {
                    Global.features.Support3LedKB = true;
                    rk.SetValue("KBType", 2, RegistryValueKind.DWord);
                }
                else if (this.KBType == 3)
                {
                    Global.features.SupportPerkeydKB = true;
                    rk.SetValue("KBType", 3, RegistryValueKind.DWord);
                }

                rk = Registry.CurrentUser.CreateSubKey("Software\\ControlCenter2.0\\UI");
                // Any nonzero nibble, including values above 3, turns the LED page on.
                if (KBType != 0)
                {
                    rk.SetValue("Support_Page_LEDDevice", 1, RegistryValueKind.DWord);
                }
                else
                {
                    rk.SetValue("Support_Page_LEDDevice", 0, RegistryValueKind.DWord);
                }                
            }
            // Both branches leave rk pointing at the UI subkey, so the language nibble is stored
            // there, not under LED.
            rk.SetValue("KB_language", this.KB_language, RegistryValueKind.DWord);
        }
    }
}
