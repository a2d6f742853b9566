/*
 * Keeps the keyboard backlight brightness and its LED sleep-timer value in a KB object, sends them
 * to firmware through Global.wmi, and persists brightness as KBbrightness in the current user's
 * registry. OnFirstRun and Init do nothing unless Global.features.Support6WhKb is set; the other
 * methods do not check that flag. The expected order is OnFirstRun on first launch, then Init,
 * which reads the stored level and reapplies it.
 */
using System.Management;
using System.Windows.Forms;
using System.Security.Principal;
using System.ServiceProcess;
using System.Management.Instrumentation;
using System.Reflection.Emit;
using System.CodeDom.Compiler;
using Microsoft.Win32;
using System.Security.AccessControl;


namespace HkeyTray
{
    public class WhiteKB
    {
        #region 宣告
        private KB _myKB = new KB();
        public KB myKB
        {
            get { return _myKB; }
            set { _myKB = value; }
        }

        public class KB
        {
            public int _iKbBrightness;
            public int _iKbSleepLEDTimer;
        }
        #endregion

        /// <summary>
        /// 程式第一次執行時會呼叫的Code
        /// </summary>
        public void OnFirstRun()
        {
            if (!Global.features.Support6WhKb) return;

            // The timer is only cached here. It reaches firmware later, when SetKBLEDSleepTimer is
            // called.
            _myKB._iKbSleepLEDTimer = GetKBLEDSleepTimer_Defult();
            // Only the registry is written, not the hardware. Init's ReadReg then picks up 5 and
            // applies it.
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBbrightness", 5);

        }

        /// <summary>
        ///  本物件產生的Code
        /// </summary>
        public void Init()
        {
            if (!Global.features.Support6WhKb) return;
            
            string path = "Software\\ControlCenter2.0\\LED\\PKB";
            // CreateSubKey opens the key or creates it if missing. Closing the handle at once
            // means this line only makes sure the key exists.
            Registry.CurrentUser.CreateSubKey(path).Close();

            ReadReg();
            // Writes the stored level to firmware and back to the registry, which keeps the two in
            // step at startup.
            SetKB_Brightness(_myKB._iKbBrightness);
           
        }

        /// <summary>
        /// 設定KB亮度
        /// </summary>
        /// <param name="data"></param>
        public void SetKB_Brightness(int data)
        {
            // The int is cast to uint before sending, so a negative value wraps: -1 becomes
            // 4294967295.
            Global.wmi.SetWMI(39, (uint)data);
            _myKB._iKbBrightness= data;
            WrirteReg();
            
        }

        /// <summary>
        /// 讀取reg
        /// </summary>
        private void ReadReg()
        {
            // The current field value is the default, so a missing value leaves the level
            // unchanged (0 on a fresh object).
            _myKB._iKbBrightness = (int)Registry.GetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBbrightness", _myKB._iKbBrightness);
        }

        /// <summary>
        /// 寫入reg
        /// </summary>
        public void WrirteReg()
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\ControlCenter2.0\\LED", "KBbrightness", _myKB._iKbBrightness);
        }

        /// <summary>
        /// 設定KB LED休眠時間
        /// </summary>
        public void SetKBLEDSleepTimer()
        {
            int iSubCmd = 24;

            Global.wmi.SetWMI(121, iSubCmd, (uint)_myKB._iKbSleepLEDTimer);
         
            WrirteReg();

        }

        /// <summary>
        /// 取得預設ＫＢ ＬＥＤ休眠時間
        /// </summary>
        /// <returns></returns>
        public int GetKBLEDSleepTimer_Defult()
        {
            // A raw 65535 is treated as 0. Then 0 and 2 are swapped and anything else passes
            // through, so 65535 becomes 0 and then 2, while 5 stays 5.
            int iTmp = Global.wmi.GetWMI(66);
            if (iTmp==65535) iTmp = 0;

            if (iTmp == 0) return 2;
            if (iTmp == 2) return 0;
            return iTmp;
        }

        /// <summary>
        /// 取得ＫＢ目前亮度數值
        /// </summary>
        /// <returns></returns>
        public int GetKB_BrightnessNow()
        {
            // Reading the level also overwrites the cached value and the registry copy, so later
            // Init calls reapply what the hardware last reported.
            _myKB._iKbBrightness = Global.wmi.GetWMI(61);
            WrirteReg();
            return _myKB._iKbBrightness;
        }
    }
}
