using System;
using System.Threading;
using Microsoft.Win32;

namespace HkeyTray
{
    public class LEDPerKey
    {
        /********************************************************************/
        /**********************   per-key RGB KB class   ********************/
        /********************************************************************/
        /* SetWMI(103, sub, data) ("SetKBLED") sub-commands used here. They  */
        /* stay clear of LedKB's top bytes (0x00, 0x10, 0x33, 0x70..0xB0 in  */
        /* its mode word, 0xE0..0xF4):                                       */
        /*   0xC0  brightness and speed: speed << 8 | brightness (0..0xFC)   */
        /*   0xC1  backlight 1:on 0:off                                      */
        /*   0xC2  clear all keys (data 0)                                   */
        /*   0xC3  select key: data = key index                              */
        /*   0xC4  colour of the selected key: B << 16 | R << 8 | G          */
        /*   0xC5  effect colour: B << 16 | R << 8 | G (effects 1, 2, 5)     */
        /*   0xC6  start effect: data = effect number 0..6                   */
        /********************************************************************/
        /* Registry: HKCU\Software\ControlCenter2.0\LED\PKB holds KBStatus,  */
        /* KBbrightness, KBSpeed, the four *Status flags (DWORD) and         */
        /* BreathColor, BlinkColor, RippleColor ("R_G_B"). LED\PKB\Static    */
        /* holds one REG_SZ per key: name = key index (decimal), value =     */
        /* "R_G_B". Static, breath, blink and ripple are exclusive: at most  */
        /* one flag is 1, none means the firmware keeps its own lighting.    */
        /********************************************************************/

        private const string PKB = @"HKEY_CURRENT_USER\Software\ControlCenter2.0\LED\PKB";
        private const string StaticKey = @"Software\ControlCenter2.0\LED\PKB\Static";

        // Brightness levels 1 to 4, as LedKB; 0 is only ever "off" from the control center.
        private const byte MaxBrightness = 4;

        public byte KBStatus;
        public byte KBbrightness;
        public byte KBSpeed;

        public byte Breath_R, Breath_G, Breath_B;
        public byte Blink_R, Blink_G, Blink_B;
        public byte Ripple_R, Ripple_G, Ripple_B;

        public int Perkey_StaticStatus;
        public int Perkey_BreathStatus;
        public int Perkey_BlinkStatus;
        public int Perkey_RippleStatus;

        public LEDPerKey()
        {
        }

        /************************   OnFirstRun() ****************************/
        public void OnFirstRun()
        {
            if (Global.features.SupportPerkeydKB != true)
                return;

            KBStatus = 1;
            KBbrightness = MaxBrightness;
            KBSpeed = 2;
            Breath_R = 0; Breath_G = 0; Breath_B = 255;
            Blink_R = 0; Blink_G = 0; Blink_B = 255;
            Ripple_R = 0; Ripple_G = 0; Ripple_B = 255;
            // No effect stored: the keyboard keeps the firmware's own lighting. The static key
            // colours belong to the control center and are left alone.
            Perkey_StaticStatus = 0;
            Perkey_BreathStatus = 0;
            Perkey_BlinkStatus = 0;
            Perkey_RippleStatus = 0;

            this.WriteReg();
        }

        /*************************      Init()       ************************/
        public void Init()
        {
            if (Global.features.SupportPerkeydKB != true)
                return;

            this.ReadReg();
            this.Apply();
        }

        /*************************     Resume()      ************************/
        public void Resume()
        {
            if (Global.features.SupportPerkeydKB != true)
                return;

            this.Apply();
        }

        // Brightness and speed, then the stored effect or static colours, then on/off last.
        private void Apply()
        {
            this.SendBrightnessAndSpeed();

            if (Perkey_BreathStatus == 1)
                this.Load_PerKey_Effet(1);
            else if (Perkey_BlinkStatus == 1)
                this.Load_PerKey_Effet(2);
            else if (Perkey_RippleStatus == 1)
                this.Load_PerKey_Effet(5);
            else if (Perkey_StaticStatus == 1)
            {
                this.Perkey_SetClearAll();
                Thread.Sleep(100);
                this.Load_PerKey_Static();
            }

            this.Send(0xC1, KBStatus);
        }

        // Toggles 0/1 (another value is left as is), applies, stores and returns the status.
        public int SetKbStatus()
        {
            switch (KBStatus)
            {
                case 0:
                    KBStatus = 1;
                    break;
                case 1:
                    KBStatus = 0;
                    break;
            }
            this.Send(0xC1, KBStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "KBStatus", (int)KBStatus);
            return KBStatus;
        }

        // A brightness key also switches the backlight on, as LedKB's path in General does.
        public void Perkey_SetKBbrightnessUp()
        {
            if (KBbrightness < MaxBrightness)
                KBbrightness++;
            KBStatus = 1;
            this.Perkey_SetLedBrightnessAndSpeed();
        }

        public void Perkey_SetKBbrightnessDown()
        {
            if (KBbrightness > 1)
                KBbrightness--;
            KBStatus = 1;
            this.Perkey_SetLedBrightnessAndSpeed();
        }

        public void Perkey_SetLedBrightnessAndSpeed()
        {
            this.SendBrightnessAndSpeed();
            this.Send(0xC1, KBStatus);

            Microsoft.Win32.Registry.SetValue(PKB, "KBStatus", (int)KBStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "KBbrightness", (int)KBbrightness);
            Microsoft.Win32.Registry.SetValue(PKB, "KBSpeed", (int)KBSpeed);
        }

        public void Perkey_SetClearAll()
        {
            this.Send(0xC2, 0);
        }

        // Sends every colour stored under LED\PKB\Static. Names that are not a key index and
        // values that are not "R_G_B" are skipped. Static replaces any running effect.
        public void Load_PerKey_Static()
        {
            Perkey_BreathStatus = 0;
            Perkey_BlinkStatus = 0;
            Perkey_RippleStatus = 0;
            this.WriteReg();

            using (RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StaticKey))
            {
                if (rk == null)
                    return;

                foreach (string name in rk.GetValueNames())
                {
                    uint index;
                    byte r, g, b;
                    if (!uint.TryParse(name, out index) || index > 0xFFFFFF)
                        continue;
                    if (!ParseColor(Convert.ToString(rk.GetValue(name)), out r, out g, out b))
                        continue;

                    this.Send(0xC3, index);
                    this.Send(0xC4, ColorData(r, g, b));
                }
            }
        }

        // Effects 1 breath, 2 blink and 5 ripple follow their status flag: 1 starts the effect
        // with its colour; 0 stops it, if it was the one running, and falls back to the static
        // colours. 0, 3, 4 and 6 are plain firmware effects.
        public void Load_PerKey_Effet(int effect)
        {
            bool on = true;
            uint color = 0;
            string flag = null;
            switch (effect)
            {
                case 1:
                    on = Perkey_BreathStatus == 1;
                    color = ColorData(Breath_R, Breath_G, Breath_B);
                    flag = "BreathStatus";
                    break;
                case 2:
                    on = Perkey_BlinkStatus == 1;
                    color = ColorData(Blink_R, Blink_G, Blink_B);
                    flag = "BlinkStatus";
                    break;
                case 5:
                    on = Perkey_RippleStatus == 1;
                    color = ColorData(Ripple_R, Ripple_G, Ripple_B);
                    flag = "RippleStatus";
                    break;
            }

            if (on)
            {
                Perkey_StaticStatus = 0;
                if (effect != 1) Perkey_BreathStatus = 0;
                if (effect != 2) Perkey_BlinkStatus = 0;
                if (effect != 5) Perkey_RippleStatus = 0;

                if (flag != null)
                    this.Send(0xC5, color);
                this.Send(0xC6, (uint)effect);
                this.WriteReg();
            }
            else
            {
                // The caller has already cleared the flag, so the stored one tells whether this
                // effect is the one running.
                object stored = Microsoft.Win32.Registry.GetValue(PKB, flag, 0);
                if (stored is int && (int)stored == 1)
                {
                    this.Perkey_SetClearAll();
                    Thread.Sleep(100);
                    Perkey_StaticStatus = 1;
                    this.Load_PerKey_Static();
                }
                else
                {
                    this.WriteReg();
                }
            }
        }

        /******************************   helpers   *************************/
        private void SendBrightnessAndSpeed()
        {
            // Levels 1 to 4 map to 63 times the level as in LedKB (4 gives 0xFC); above 4 counts
            // as 4.
            uint level = Math.Min(KBbrightness, MaxBrightness);
            this.Send(0xC0, ((uint)KBSpeed << 8) | (level * 0x3F));
        }

        private void Send(int subCommand, uint data)
        {
            // These sub-commands mean something only to a per-key keyboard's firmware.
            if (Global.features.SupportPerkeydKB != true)
                return;
            Global.wmi.SetWMI(103, subCommand, data);
        }

        private static uint ColorData(byte r, byte g, byte b)
        {
            return (uint)b << 16 | (uint)r << 8 | g;
        }

        private static bool ParseColor(string color, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            string[] parts = (color ?? "").Split('_');
            return parts.Length == 3 && byte.TryParse(parts[0], out r)
                && byte.TryParse(parts[1], out g) && byte.TryParse(parts[2], out b);
        }

        private static string ColorToString(byte r, byte g, byte b)
        {
            return r.ToString() + "_" + g.ToString() + "_" + b.ToString();
        }

        // A value that is absent (or the whole key, before OnFirstRun) keeps the field as it is.
        private static int ReadInt(string name, int def)
        {
            object value = Microsoft.Win32.Registry.GetValue(PKB, name, def);
            return value is int ? (int)value : def;
        }

        private void ReadColor(string name, ref byte r, ref byte g, ref byte b)
        {
            byte nr, ng, nb;
            if (ParseColor(Microsoft.Win32.Registry.GetValue(PKB, name, null) as string, out nr, out ng, out nb))
            {
                r = nr; g = ng; b = nb;
            }
        }

        private void ReadReg()
        {
            KBStatus = (byte)ReadInt("KBStatus", KBStatus);
            KBbrightness = (byte)ReadInt("KBbrightness", KBbrightness);
            KBSpeed = (byte)ReadInt("KBSpeed", KBSpeed);

            ReadColor("BreathColor", ref Breath_R, ref Breath_G, ref Breath_B);
            ReadColor("BlinkColor", ref Blink_R, ref Blink_G, ref Blink_B);
            ReadColor("RippleColor", ref Ripple_R, ref Ripple_G, ref Ripple_B);

            Perkey_StaticStatus = ReadInt("StaticStatus", Perkey_StaticStatus);
            Perkey_BreathStatus = ReadInt("BreathStatus", Perkey_BreathStatus);
            Perkey_BlinkStatus = ReadInt("BlinkStatus", Perkey_BlinkStatus);
            Perkey_RippleStatus = ReadInt("RippleStatus", Perkey_RippleStatus);
        }

        private void WriteReg()
        {
            // Bytes are widened to int so that they are stored as DWORDs, not strings.
            Microsoft.Win32.Registry.SetValue(PKB, "KBStatus", (int)KBStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "KBbrightness", (int)KBbrightness);
            Microsoft.Win32.Registry.SetValue(PKB, "KBSpeed", (int)KBSpeed);

            Microsoft.Win32.Registry.SetValue(PKB, "BreathColor", ColorToString(Breath_R, Breath_G, Breath_B));
            Microsoft.Win32.Registry.SetValue(PKB, "BlinkColor", ColorToString(Blink_R, Blink_G, Blink_B));
            Microsoft.Win32.Registry.SetValue(PKB, "RippleColor", ColorToString(Ripple_R, Ripple_G, Ripple_B));

            Microsoft.Win32.Registry.SetValue(PKB, "StaticStatus", Perkey_StaticStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "BreathStatus", Perkey_BreathStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "BlinkStatus", Perkey_BlinkStatus);
            Microsoft.Win32.Registry.SetValue(PKB, "RippleStatus", Perkey_RippleStatus);
        }
    }
}
