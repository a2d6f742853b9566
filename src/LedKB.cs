/*
 * Drives a three-zone keyboard backlight through WMI calls on Global.wmi and keeps its settings
 * under HKEY_CURRENT_USER\Software\ControlCenter2.0\LED. All state lives in one KB instance,
 * _myKB: OnFirstRun fills it with defaults and optional R_G_B colours from oem.ini beside the
 * executable, then saves it with WrirteReg. Init reloads that state with ReadReg and pushes it to
 * the hardware with SetKB_Mode, then SetLEDKBOnOff. The toggle, brightness and status methods each
 * change one field, resend the matching WMI 103 command (0xE0 on/off word, 0xF0 to 0xF2 zone
 * colours, 0xF4 brightness) and usually persist the result. Both OnFirstRun and Init return at
 * once unless Global.features.Support3LedKB is true.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Text;
using System.Drawing;
using Microsoft.Win32;
using System.Threading;

namespace HkeyTray
{
    /// <summary>
    /// Holds one KB settings object and turns it into registry values, WMI command words and a flat
    /// byte layout, so every public method reads or changes the same _myKB instance.
    /// </summary>
    public class LedKB
    {
        /********************************************************************/
        /*************************   KB class      **************************/
        /********************************************************************/

        /********************************************************************/
        /******************************   WMI  ******************************/
        /********************************************************************/
        /* SetKB_Mode();              //set KB randon, cutsom, breath, cyle,*/
                                      //wave, flash mode
        /* SetKB_Color();             //CYCE, WAVE, TMPO mode doesn't need  */
                                      //to use this function                */
        /* SetKbBrightnessUp();       //set KB Brightness UP                */
        /* SetKbBrightnessDown();     //set KB Brightness Down              */
        /* SetKbBrightness(int _KbBrightness);  //set Brightness to number  */
        /* SetKbStatus 1:on 0:off  */
        /* SetKBLEDSleepTimer();      //setting sleep led timer             */
        /* SetLEDKBOnOff();           //let all function above all apply to */
                                      //notebook                            */
        /********************************************************************/
				 
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(
            string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        static extern int GetPrivateProfileSection(string lpAppName,
                byte[] lpszReturnBuffer, int nSize, string lpFileName);

        /// <summary>
        /// Scratch buffer that DataToArray fills and returns by reference, so each call hands back
        /// the same array instance and overwrites what an earlier caller received.
        /// </summary>
        private byte[] _LedKBArray = new byte[255];

        public LedKB()
        {
        }

        /******************************   KB  **********************/
        public enum KbPart
        {
            all,
            left,
            mid,
            right,
            touchpad,
            none,
            volume,
            logo,
        }

        /// <summary>
        /// Members are numbered 0 to 7 in declaration order, and that number is what gets stored in
        /// the KbMode registry value and in byte 27 of the array layout. Reordering them would
        /// change the meaning of saved settings.
        /// </summary>
        public enum KB_Mode
        {
            random,
            custom,
            breath,
            cycle,
            wave,
            dance,
            tempo,
            flash
        }

        /// <summary>
        /// Plain settings bag. The Color fields are per-zone colours, and the int flags are mostly
        /// 0/1 switches. _iKbBrightness is a level from 1 to 4 (see SetKbBrightness), and _iKbMode
        /// holds a KB_Mode value.
        /// </summary>
        public class KB
        {
            public Color left;
            public Color mid;
            public Color right;
            public Color TP;
            public Color LOGO;
            public Color LightBar;

            public int _iKbBrightness;
            public int _iKbStatus;
            public int _iKbMode;
            public int _iKbLeft;
            public int _iKbMid;
            public int _iKbRight;
            public int _iKbTp;
            public int _iVolume;
            public int _iKbLogo;
            public int _iKbAutoLightBar;
            /// <summary>
            /// Carried into the array layout as two bytes (28 low, 29 high), so only values 0 to
            /// 65535 round-trip.
            /// </summary>
            public int _iKbSleepLEDTimer;
        }

        /// <summary>
        /// Returns the live object rather than a copy, so a caller that edits its fields changes
        /// what the next WrirteReg, SetKB_Mode or SetLEDKBOnOff sends.
        /// </summary>
        public KB myKB
        {
            get { return _myKB; }
            set { _myKB = value; }
        }
        private KB _myKB = new KB();

        /********************************************************************/
        /************************   OnFirstRun() ****************************/
        /********************************************************************/
        /* 1.read color setting from oem.ini                                */
        /* 2.update the saved data to reg                                   */
        /********************************************************************/

        public void OnFirstRun()
        {
            if (Global.features.Support3LedKB != true)
                return;

            // Defaults apply before oem.ini is read: blue for the zones, touchpad and light bar,
            // and green for the logo. Any ini key that is missing or malformed keeps these values.
            _myKB.left = Color.FromArgb(0, 0, 255);
            _myKB.mid = Color.FromArgb(0, 0, 255);
            _myKB.right = Color.FromArgb(0, 0, 255);
            _myKB.TP = System.Drawing.Color.FromArgb(0, 0, 255);
            _myKB.LOGO = System.Drawing.Color.FromArgb(0, 255, 0);
            _myKB.LightBar = System.Drawing.Color.FromArgb(0, 0, 255);

            StringBuilder temp = new StringBuilder(255);
            // GetPrivateProfileString copies this default into temp when the key is absent, so the
            // literal "null" marks a missing key. The same builder is reused for each lookup, and
            // every call overwrites it.
            string defVal = "null";
            int bufferSize = 255;

            GetPrivateProfileString("CustomLedColor", "KbColor", defVal, temp,
                bufferSize, Application.StartupPath + "\\oem.ini");
            if (temp.ToString() != "null")
            {
                // The ini value must be three decimal parts joined by underscores, for example
                // "255_128_0" gives R=255, G=128, B=0. Any other part count is ignored.
                // Convert.ToByte throws on a part that is not a number from 0 to 255.
                string[] TempValues = temp.ToString().Split('_');
                if (TempValues.Length == 3)
                {
                    _myKB.left = Color.FromArgb(
                        System.Convert.ToByte(TempValues[0]),
                        System.Convert.ToByte(TempValues[1]),
                        System.Convert.ToByte(TempValues[2]));
                    // KbColor is a shortcut that colours all three zones. It is read first so that
                    // the per-zone keys below can still override single zones.
                    _myKB.right = _myKB.left;
                    _myKB.mid = _myKB.left;
                }
            }

            GetPrivateProfileString("CustomLedColor", "KbLeftColor", defVal, temp,
                bufferSize, Application.StartupPath + "\\oem.ini");
            if (temp.ToString() != "null")
            {
                string[] TempValues = temp.ToString().Split('_');
                if (TempValues.Length == 3)
                {
                    _myKB.left = Color.FromArgb(
                        System.Convert.ToByte(TempValues[0]),
                        System.Convert.ToByte(TempValues[1]),
                        System.Convert.ToByte(TempValues[2]));
                }
            }

            GetPrivateProfileString("CustomLedColor", "KbMidColor", defVal, temp,
                bufferSize, Application.StartupPath + "\\oem.ini");
            if (temp.ToString() != "null")
            {
                string[] TempValues = temp.ToString().Split('_');
                if (TempValues.Length == 3)
                {

                    _myKB.mid = Color.FromArgb(
                        System.Convert.ToByte(TempValues[0]),
                        System.Convert.ToByte(TempValues[1]),
                        System.Convert.ToByte(TempValues[2]));
                }
            }

            GetPrivateProfileString("CustomLedColor", "KbRightColor", defVal, temp,
                bufferSize, Application.StartupPath + "\\oem.ini");
            if (temp.ToString() != "null")
            {
                string[] TempValues = temp.ToString().Split('_');
                if (TempValues.Length == 3)
                {
                    _myKB.right = Color.FromArgb(
                        System.Convert.ToByte(TempValues[0]),
                        System.Convert.ToByte(TempValues[1]),
                        System.Convert.ToByte(TempValues[2]));
                }
            }

            GetPrivateProfileString("CustomLedColor", "LogoColor", defVal, temp,
                bufferSize, Application.StartupPath + "\\oem.ini");
            if (temp.ToString() != "null")
            {
                string[] TempValues = temp.ToString().Split('_');
                if (TempValues.Length == 3)
                {
                    _myKB.LOGO = Color.FromArgb(
                        System.Convert.ToByte(TempValues[0]),
                        System.Convert.ToByte(TempValues[1]),
                        System.Convert.ToByte(TempValues[2]));
                }
            }

            // Every zone, touchpad, logo and light bar starts enabled, with the backlight on at
            // the top brightness level 4 in custom mode.
            _myKB._iKbLeft = 1;
            _myKB._iKbMid = 1;
            _myKB._iKbRight = 1;
            _myKB._iKbTp = 1;
            _myKB._iKbLogo = 1;
            _myKB._iKbAutoLightBar = 1;
            _myKB._iKbStatus = 1;
            _myKB._iKbBrightness = 4;
            _myKB._iKbMode = (int)KB_Mode.custom;
            // Asks the firmware for its sleep-timer default, which GetKBLEDSleepTimer_Defult
            // remaps.
            _myKB._iKbSleepLEDTimer = this.GetKBLEDSleepTimer_Defult();

            // Persisting here creates the LED registry values that ReadReg later depends on.
            this.WrirteReg();
        }

        /********************************************************************/
        /*************************      Init()       ************************/
        /********************************************************************/
        public void Init()
        {
            if (Global.features.Support3LedKB != true)
                return;

            // Order matters: ReadReg must load the saved state before SetKB_Mode and SetLEDKBOnOff
            // send it, otherwise the hardware would get whatever _myKB held before.
            this.ReadReg();
            this.SetKB_Mode();
            this.SetLEDKBOnOff();
        }

        /******************************   ReadReg()   ***********************/
        public void ReadReg()
        {
            // Registry.GetValue returns the supplied default only when the value is missing; when
            // the whole key is missing it returns null and the int cast throws. The LED key must
            // therefore already exist, as OnFirstRun's WrirteReg ensures.
            _myKB._iKbBrightness = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBbrightness", _myKB._iKbBrightness);
            _myKB._iKbStatus = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBStatus", _myKB._iKbStatus);
            _myKB._iKbMode = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMode", _myKB._iKbMode);

            _myKB._iKbLeft = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLeftStatus", _myKB._iKbLeft);
            _myKB._iKbMid = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMidStatus", _myKB._iKbMid);
            _myKB._iKbRight = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbRightStatus", _myKB._iKbRight);
            _myKB._iKbTp = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbTpStatus", _myKB._iKbTp);
            _myKB._iKbLogo = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLogoStatus", _myKB._iKbLogo);
            _myKB._iKbAutoLightBar = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "AutoLightBar", _myKB._iKbAutoLightBar);

            // The colour values must exist as R_G_B strings. The default passed here is a Color,
            // which cannot be cast to string, so a missing colour value would throw instead of
            // falling back.
            _myKB.left = StringToColor((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLeft", _myKB.left));
            _myKB.mid = StringToColor((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMid", _myKB.mid));
            _myKB.right = StringToColor((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbRight", _myKB.right));
            _myKB.TP = StringToColor((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbTp", _myKB.TP));
            _myKB.LOGO = StringToColor((string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLogo", _myKB.LOGO));


        }

        /******************************   WriteReg()   ***********************/
        public void WrirteReg()
        {
            // Colours go out as R_G_B decimal strings (see ColorToString), which is the format
            // StringToColor and SetLEDKBOnOff parse back.
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLeft", ColorToString(_myKB.left));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMid", ColorToString(_myKB.mid));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbRight", ColorToString(_myKB.right));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbTp", ColorToString(_myKB.TP));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLogo", ColorToString(_myKB.LOGO));
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLightbar", ColorToString(_myKB.LightBar));

            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLeftStatus", _myKB._iKbLeft);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMidStatus", _myKB._iKbMid);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbRightStatus", _myKB._iKbRight);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbTpStatus", _myKB._iKbTp);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbLogoStatus", _myKB._iKbLogo);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "AutoLightBar", _myKB._iKbAutoLightBar);

            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBStatus", _myKB._iKbStatus);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBbrightness", _myKB._iKbBrightness);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbMode", _myKB._iKbMode);
        }

        /******************************   StringToColor()   ***********************/
        private Color StringToColor(string color)
        {
            // Expects exactly the ColorToString format. Fewer than three parts throws
            // IndexOutOfRangeException, and any extra parts are ignored.
            string[] STR_LEDDATA = color.Split('_');

            // Alpha is forced to 255, so a colour read back is always opaque.
            return Color.FromArgb(255, System.Convert.ToByte(STR_LEDDATA[0]), System.Convert.ToByte(STR_LEDDATA[1]), System.Convert.ToByte(STR_LEDDATA[2]));
        }

        /******************************   ColorToString()   ***********************/
        private string ColorToString(Color color)
        {
            // Alpha is dropped. For example, Color.FromArgb(0, 0, 255) becomes "0_0_255".
            return color.R.ToString() + "_" + color.G.ToString() + "_" + color.B.ToString();
        }


        /***************************   SetKbPartToggle()    *****************************************/
        public void SetKbPartToggle(KbPart part)
        {
            // Parts can only be toggled in custom mode. In any other mode the flags stay as they
            // are, but the state is still written to the registry below.
            if (_myKB._iKbMode == (int)KB_Mode.custom &&
                _myKB._iKbStatus != (int)LedKB.KB_Mode.random &&
                _myKB._iKbStatus != (int)LedKB.KB_Mode.random)
            {
                if (part == KbPart.left)
                {
                    _myKB._iKbLeft = this.SwitchColorOnOff(_myKB._iKbLeft);
                    this.SetLEDKBOnOff();
                }
                else if (part == KbPart.mid)
                {
                    _myKB._iKbMid = this.SwitchColorOnOff(_myKB._iKbMid);
                    this.SetLEDKBOnOff();
                }
                else if (part == KbPart.right)
                {
                    _myKB._iKbRight = this.SwitchColorOnOff(_myKB._iKbRight);
                    this.SetLEDKBOnOff();
                }
                else if (part == KbPart.touchpad)
                {
                    _myKB._iKbTp = this.SwitchColorOnOff(_myKB._iKbTp);
                    this.SetLEDKBOnOff();
                }
                else if (part == KbPart.logo)
                {
                    _myKB._iKbLogo = this.SwitchColorOnOff(_myKB._iKbLogo);
                    this.SetLEDKBOnOff();
                }
                else if (part == KbPart.volume)
                {
                    // The volume flag is only used as bit 14 of the on/off word, so toggling it
                    // resends that word like the other parts.
                    _myKB._iVolume = this.SwitchColorOnOff(_myKB._iVolume);
                    this.SetLEDKBOnOff();
                }
            }
            this.WrirteReg();
        }

        /// <summary>
        /// Flips 0 and 1. Any other value, such as a corrupted 5, is returned unchanged instead of
        /// being forced into range.
        /// </summary>
        public int SwitchColorOnOff(int status)
        {
            switch (status)
            {
                case 0:
                    return 1;
                case 1:
                    return 0;
                default:
                    return status;
            }
        }

        public void SetKbStatus4FxKey()
        {
            // Re-reads the saved status first, so the toggle follows the persisted value even if
            // another instance changed it.
            _myKB._iKbStatus = (int)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBStatus", _myKB._iKbStatus);
            // Only 0 and 1 toggle and resend the on/off word. Any other stored status is left as
            // is, yet it is still persisted below.
            switch (_myKB._iKbStatus)
            {
                case 0:
                    _myKB._iKbStatus = 1;
                    this.SetLEDKBOnOff();
                    break;
                case 1:
                    _myKB._iKbStatus = 0;
                    this.SetLEDKBOnOff();
                    break;
            }
            this.WrirteReg();
        }

        public void SetKB_Mode()
        {
            UInt32 SendData = 0;

            // Brightness is sent before the mode, followed by a 500 ms pause before the colour and
            // mode commands. Keep this order if the sequence is changed.
            this.SetKbBrightness(this._myKB._iKbBrightness);
            System.Threading.Thread.Sleep(500);

            // Only custom and breath send the three zone colours before the mode word. An unknown
            // mode leaves SendData at 0.
            switch (this._myKB._iKbMode)
            {
                case (int)KB_Mode.custom:
                    this.SetKB_Color(KbPart.left, this._myKB.left);
                    this.SetKB_Color(KbPart.mid, this._myKB.mid);
                    this.SetKB_Color(KbPart.right, this._myKB.right);
                    SendData = 0x0;
                    break;
                // Breath reuses the custom zone colours and then builds its word. 2<<16 gives
                // 0x20000, OR 1<<28 gives 0x10020000, and OR 0xA000 gives 0x1002A000.
                case (int)KB_Mode.breath:
                    this.SetKB_Color(KbPart.left, this._myKB.left);
                    this.SetKB_Color(KbPart.mid, this._myKB.mid);
                    this.SetKB_Color(KbPart.right, this._myKB.right);
                    UInt32 data = 2;
                    data <<= 16;
                    data |= 1 << 28;
                    SendData = 0x0 | 0xA000 | data;
                    break;
                case (int)KB_Mode.random:
                    SendData = 0x70000000;
                    break;
                case (int)KB_Mode.flash:
                    SendData = 0xA0000000;
                    break;
                case (int)KB_Mode.tempo:
                    SendData = 0x90000000;
                    break;
                case (int)KB_Mode.dance:
                    SendData = 0x80000000;
                    break;
                case (int)KB_Mode.wave:
                    SendData = 0xB0000000;
                    break;
                case (int)KB_Mode.cycle:
                    SendData = 0x33000000;
                    break;
            }

            // The mode word goes out as the last command of the sequence, after any zone colours.
            // Custom mode sends 0.
            Global.wmi.SetWMI(103, SendData);
        }

        /******************************   SetKB_Color()   ******************************/
        public void SetKB_Color(KbPart kbpart, Color _kb_color)
        {
            int SendCmd = 0;
            // Only left, mid and right map to a colour subcommand (0xF0 to 0xF2). Any other part
            // leaves SendCmd at 0.
            switch (kbpart)
            {
                case KbPart.left:
                    SendCmd = 0xF0;
                    break;
                case KbPart.mid:
                    SendCmd = 0xF1;
                    break;
                case KbPart.right:
                    SendCmd = 0xF2;
                    break;
            }


            // Packs blue into bits 16 to 23, red into bits 8 to 15 and green into bits 0 to 7. For
            // example, R=10, G=20, B=30 gives 0x1E0A14.
            UInt32 data = ((UInt32)(_kb_color.B) << 16 | (UInt32)(_kb_color.R) << 8 | (UInt32)(_kb_color.G));
            Global.wmi.SetWMI(103, SendCmd, data);
        }

        /// <summary>
        /// Reads the layout that DataToArray writes: colour triples at indexes 1 to 18, flags at 19
        /// to 27 and the sleep timer at 28 to 29. The array needs at least 30 elements, otherwise
        /// indexing throws. Index 0 is not read.
        /// </summary>
        public void ArrayToData(byte[] _LedKBArray)
        {
            _myKB.left = Color.FromArgb(_LedKBArray[1], _LedKBArray[2], _LedKBArray[3]);
            _myKB.mid = Color.FromArgb(_LedKBArray[4], _LedKBArray[5], _LedKBArray[6]);
            _myKB.right = Color.FromArgb(_LedKBArray[7], _LedKBArray[8], _LedKBArray[9]);

            _myKB.TP = Color.FromArgb(_LedKBArray[10], _LedKBArray[11], _LedKBArray[12]);
            _myKB.LOGO = Color.FromArgb(_LedKBArray[13], _LedKBArray[14], _LedKBArray[15]);

            _myKB.LightBar = Color.FromArgb(_LedKBArray[16], _LedKBArray[17], _LedKBArray[18]);

            _myKB._iKbLeft = _LedKBArray[19];
            _myKB._iKbMid = _LedKBArray[20];
            _myKB._iKbRight = _LedKBArray[21];
            _myKB._iKbTp = _LedKBArray[22];
            _myKB._iKbLogo = _LedKBArray[23];
            _myKB._iKbAutoLightBar = _LedKBArray[24];
            _myKB._iKbStatus = _LedKBArray[25];
            _myKB._iKbBrightness = _LedKBArray[26];
            _myKB._iKbMode = _LedKBArray[27];
            // Little-endian over two bytes. For example, [28]=0x2C and [29]=0x01 give 300.
            _myKB._iKbSleepLEDTimer = (_LedKBArray[28] + (_LedKBArray[29] << 8));
        }

        /// <summary>
        /// Each int is narrowed to a byte by the cast, so only values from 0 to 255 survive. Index
        /// 0 of the buffer is not touched here.
        /// </summary>
        public byte[] DataToArray()
        {
            _LedKBArray[1] = _myKB.left.R;
            _LedKBArray[2] = _myKB.left.G;
            _LedKBArray[3] = _myKB.left.B;
            _LedKBArray[4] = _myKB.mid.R;
            _LedKBArray[5] = _myKB.mid.G;
            _LedKBArray[6] = _myKB.mid.B;
            _LedKBArray[7] = _myKB.right.R;
            _LedKBArray[8] = _myKB.right.G;
            _LedKBArray[9] = _myKB.right.B;

            _LedKBArray[10] = _myKB.TP.R;
            _LedKBArray[11] = _myKB.TP.G;
            _LedKBArray[12] = _myKB.TP.B;
            _LedKBArray[13] = _myKB.LOGO.R;
            _LedKBArray[14] = _myKB.LOGO.G;
            _LedKBArray[15] = _myKB.LOGO.B;

            _LedKBArray[16] = _myKB.LightBar.R;
            _LedKBArray[17] = _myKB.LightBar.G;
            _LedKBArray[18] = _myKB.LightBar.B;

            _LedKBArray[19] = (byte)_myKB._iKbLeft;
            _LedKBArray[20] = (byte)_myKB._iKbMid;
            _LedKBArray[21] = (byte)_myKB._iKbRight;
            _LedKBArray[22] = (byte)_myKB._iKbTp;
            _LedKBArray[23] = (byte)_myKB._iKbLogo;
            _LedKBArray[24] = (byte)_myKB._iKbAutoLightBar;

            _LedKBArray[25] = (byte)_myKB._iKbStatus;
            _LedKBArray[26] = (byte)_myKB._iKbBrightness;
            _LedKBArray[27] = (byte)_myKB._iKbMode;
            // Splits the timer into a low byte and a high byte. For example, 300 stores 0x2C then
            // 0x01.
            _LedKBArray[28] = (byte)(_myKB._iKbSleepLEDTimer & 0xff);
            _LedKBArray[29] = (byte)(_myKB._iKbSleepLEDTimer >> 8);

            return _LedKBArray;
        }

        public void SetLEDKBOnOff()
        {
            int SendCmd = 0xE0;
            UInt32 data = 0;
            UInt32 TpBit = 0;
            // The low three bits default to 7. That is the value sent whenever the backlight is
            // off or the touchpad is dark, and 1 otherwise.
            UInt32 VolBit = 7;
            UInt32 RampBit = 0;

            UInt32 logoBit = 0;
            UInt32 LbBit = 0;
            UInt32 LbSensorBit = 0;

            if (_myKB._iKbStatus == 1)
            {
                LbSensorBit = 1;
                // The light-bar bit simply mirrors the touchpad on/off flag.
                LbBit = (UInt32)_myKB._iKbTp;

                // Reads the saved touchpad colour string from the registry rather than _myKB.TP,
                // so the value written by the last WrirteReg is what counts. "0_0_255" is used
                // when the value is absent.
                string[] LED_LightBarColor = System.Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KbTp", "0_0_255")).Split('_');

                if ((LED_LightBarColor[0] == "0" && LED_LightBarColor[1] == "0" && LED_LightBarColor[2] == "0") || _myKB._iKbTp == 0)
                    VolBit = 7;
                else
                    VolBit = 1;

                // Bit layout: bits 0 to 2 are VolBit, bit 12 the sensor, bit 13 the light bar, bit
                // 14 volume, bit 15 the touchpad and bits 16 to 18 the left, mid and right zones.
                // For example, with all flags at 1, volume 0 and a blue touchpad, the sum is
                // 1+0x1000+0x2000+0x8000+0x70000=0x7B001.
                data = (data | logoBit | TpBit | VolBit | RampBit) + (LbSensorBit << 12) + (LbBit << 13)
                    + (UInt32)(_myKB._iVolume << 14) + (UInt32)(_myKB._iKbTp << 15) + (UInt32)(_myKB._iKbLeft << 16) + (UInt32)(_myKB._iKbMid << 17) + (UInt32)(_myKB._iKbRight << 18);

            }
            else
            {
                // With the backlight off every zone bit is clear, and only VolBit 7 is sent, so
                // data is 7.
                data = (logoBit | TpBit | VolBit | RampBit) + (LbSensorBit << 12) + (LbBit << 13);
            }

            Global.wmi.SetWMI(103, SendCmd, data);
        }

        /******************************************************************/
        /********************    set KB LED timer   ***********************/
        /******************************************************************/
        public void SetKBLEDSleepTimer()
        {
            int cmd = 0x18;
            // Uses WMI function 121 with subcommand 0x18, not the 103 interface used by the other
            // commands. The timer is sent as is.
            Global.wmi.SetWMI(121, cmd, (UInt32)(_myKB._iKbSleepLEDTimer));
        }
        public int GetKBLEDSleepTimer_Defult()
        {
            // A firmware reply of 65535 is treated like 0. Then 0 and 2 swap (0 gives 2 and 2
            // gives 0), and any other value, for example 5, passes through unchanged.
            int iValue = Global.wmi.GetWMI(66);
            if (iValue == 65535) iValue = 0;
            if (iValue == 0)
                return 2;
            else if (iValue == 2)
                return 0;
            else
                return iValue;
        }



        /******************************************************************/
        /**********************   set KB Backlight  ***********************/
        /******************************************************************/


        /*********   setting led brightness   ********/
        public void SetKbBrightness()
        {
            UInt32 KbBrightness = 0;
            // The four levels are multiples of 63: 1 gives 0x3f, 2 gives 0x7e, 3 gives 0xbd and 4
            // gives 0xfc. Any other stored level sends 0 here and leaves the stored level
            // unchanged.
            switch (this._myKB._iKbBrightness)
            {
                case 1:
                    KbBrightness = 0x3f;
                    break;
                case 2:
                    KbBrightness = 0x7e;
                    break;
                case 3:
                    KbBrightness = 0xbd;
                    break;
                case 4:
                    KbBrightness = 0xfc;
                    break;
                default:
                    KbBrightness = 0;
                    break;
            }

            int SendCmd = 0xF4;
            Global.wmi.SetWMI(103, SendCmd, KbBrightness);

            // Persists the level, not the mapped hardware value.
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBbrightness", this._myKB._iKbBrightness);

        }

        /// <summary>
        /// Same mapping as the overload above, except that an index outside 1 to 4 sends 0x3f. The
        /// stored level then takes the index as given.
        /// </summary>
        public void SetKbBrightness(int index)
        {
            UInt32 KbBrightness = 0;
            switch (index)
            {
                case 1:
                    KbBrightness = 0x3f;
                    break;
                case 2:
                    KbBrightness = 0x7e;
                    break;
                case 3:
                    KbBrightness = 0xbd;
                    break;
                case 4:
                    KbBrightness = 0xfc;
                    break;
                default:
                    KbBrightness = 0x3f;
                    break;
            }

            int SendCmd = 0xF4;

            //if its not turn off kb, set kb brightness state;
            if (KbBrightness != 0)
                this._myKB._iKbBrightness = index;

            Global.wmi.SetWMI(103, SendCmd, KbBrightness);
            Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED", "KBbrightness", this._myKB._iKbBrightness);
        }

        public void SetKbBrightnessDown()
        {
            // Clamps at level 1. The resulting level is then sent and persisted by
            // SetKbBrightness.
            if (this._myKB._iKbBrightness != 1)
                this._myKB._iKbBrightness--;

            this.SetKbBrightness(this._myKB._iKbBrightness);
        }

        public void SetKbBrightnessUp()
        {
            // Clamps at level 4. For example, a level of 3 becomes 4, and a level of 4 stays 4 and
            // is resent.
            if (this._myKB._iKbBrightness != 4)
                this._myKB._iKbBrightness++;

            this.SetKbBrightness(this._myKB._iKbBrightness);
        }


        /// <summary>
        /// Toggles between on and off in memory and resends the on/off word. It returns the new
        /// status but does not write the registry, so callers must persist it themselves.
        /// </summary>
        public int SetKbStatus()
        {
            switch (this._myKB._iKbStatus)
            {
                case 0:
                    this._myKB._iKbStatus = 1;
                    this.SetLEDKBOnOff();
                    break;
                case 1:
                    this._myKB._iKbStatus = 0;
                    this.SetLEDKBOnOff();
                    break;
            }
            return this._myKB._iKbStatus;
        }



    }
}
