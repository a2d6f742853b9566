// Stand-in used only when not on Windows: plays the notebook firmware's WMI methods
// (GARNELIA_GET, root\WMI) from the data file firmware.txt, and prints every call.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static class Firmware
    {
        // The method names of WMI.cs's tables (GetWMI, SetWMI, GetWMIPackage, SetWMIPackage, SetH2RAM).
        static readonly HashSet<string> Getters = new HashSet<string>((
            "GetCPUtempThermalIC GetCPUFANState GetRadioStateForWirless GetPowerStateForCamera GetPowerStateForBluetooth " +
            "GetSRSState GetTouchPadState GetPowerStateFor3G GetPowerStateForODD GetVGA2tempThermalIC GetCPUPerformance " +
            "GetCPUFANControl GetLCDAutoDimmer GetBatteryDesignCpacity GetBatteryAverageTimeToFullCharge " +
            "GetBatteryAverageTimeToEmpty GetCPUFANDuty GetVGA1FANDuty GetVGA2FANDuty GetFANCount GetLCDResolution " +
            "GetHDMIport GetWhiteLedKB GetGSensorMode GetHDPollingTime GetRFID GetECData GetBarCode GetBIOS_SF GetVolumeLED " +
            "GetCurrentBrightness GetAP SetFactoryMode OS_S3_S4 RapidStarMode GetACmA GetDCmAmV BIOS_special_feature_list " +
            "GetLux Aero GetTP_SW GetFanStatus RapidStar Fan1Info Fan2Info AirplaneButton Fan3Info Fan4Info GetFan12RPM " +
            "GetH2RAMData GetChargingStatus BiosSpecialFeature").Split(' '));
        static readonly HashSet<string> Setters = new HashSet<string>((
            "SetAirplaneOsd SetTenKey ResetUsbHub SetEmailLEDOFF SetEmailLEDON SetCPUPerformance SetCPUFANControl " +
            "SetLCDAutoDimmer SetWLan SetBT SetCamera SetGPIO12 SetWhiteLedKB SetYearMonth SetDayHour SetTP " +
            "SetupRotationdegree ReturnHDTemp ReturnPopupMode SetRFID SetGPS SetBarCode SetVolumeLED SetXPBrightness Set3G " +
            "SetColorKey SetSensor SetEnergyStar SetOS SetNVIDIA SetMuteButton SetDocking SetMenu EmulatedButton USB " +
            "SetBrightnessLevel SetBacklightOff SetKBLED SetFanDuty SetFanAutoDuty SetECResumerTimer SetH2RAMIndex " +
            "SetCCDLED TalkECVolume WritetH2RAM TalkECTime TalkBIOS3G SystemControlFunction").Split(' '));
        static readonly HashSet<string> Packages = new HashSet<string> { "GetECLiveInfo", "PackageReadEC" };
        // Setters whose getter has another name; the others pair SetX with GetX.
        static readonly Dictionary<string, string> GetterOf = new Dictionary<string, string> {
            { "SetTP", "GetTouchPadState" }, { "SetCamera", "GetPowerStateForCamera" }, { "SetWLan", "GetRadioStateForWirless" },
            { "SetBT", "GetPowerStateForBluetooth" }, { "Set3G", "GetPowerStateFor3G" } };
        const int PackageLength = 255;

        static readonly object gate = new object();
        static Dictionary<string, string> data;                                    // the data file
        static readonly Dictionary<string, string> setValues = new Dictionary<string, string>(); // getter name -> last set value
        static readonly Dictionary<string, string> h2ram = new Dictionary<string, string>();     // H2RAM index -> written value
        static string h2ramIndex = "0";
        static string lastEvent = "0";

        internal static void SetEvent(string code) { lock (gate) lastEvent = code; }

        /// <summary>A value: env FIRMWARE_&lt;name&gt;, else the data file's line, else null.</summary>
        internal static string Value(string name)
        {
            string env = Environment.GetEnvironmentVariable("FIRMWARE_" + name);
            if (env != null)
                return env.Trim();
            lock (gate)
            {
                if (data == null)
                    data = Load();
                string value;
                return data.TryGetValue(name, out value) ? value : null;
            }
        }

        static Dictionary<string, string> Load()
        {
            var result = new Dictionary<string, string>();
            string file = Environment.GetEnvironmentVariable("FIRMWARE_FILE");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(Firmware).Assembly.Location), "firmware.txt");
                if (!File.Exists(file))   // a shadow-copied assembly: the application's folder
                    file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.txt");
            }
            if (!File.Exists(file))
            {
                HostConsole.Print("firmware: no data file " + file + ", every getter answers 0");
                return result;
            }
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq < 1)
                    continue;
                string value = line.Substring(eq + 1);
                int comment = value.IndexOf('#');
                result[line.Substring(0, eq).Trim()] = (comment >= 0 ? value.Substring(0, comment) : value).Trim();
            }
            return result;
        }

        /// <summary>A number as the firmware answers it, in decimal ("0x4010" reads as 16400).</summary>
        static string Number(string value)
        {
            if (value == null)
                return "0";
            return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(value.Substring(2), 16).ToString() : value;
        }

        internal static byte[] ParseHex(string hex)
        {
            var bytes = new List<byte>();
            foreach (string word in hex.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Length % 2 != 0)
                    throw new FormatException("odd hex digits: " + word);
                for (int i = 0; i < word.Length; i += 2)
                    bytes.Add(Convert.ToByte(word.Substring(i, 2), 16));
            }
            return bytes.ToArray();
        }

        internal static string Hex(byte[] bytes)
        {
            return bytes == null ? "" : string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>A package from the data file's hex, padded with zeros to 255 bytes.</summary>
        static byte[] Package(string method)
        {
            byte[] given = ParseHex(Value(method) ?? "");
            byte[] bytes = new byte[Math.Max(PackageLength, given.Length)];
            Array.Copy(given, bytes, given.Length);
            string kbType = Environment.GetEnvironmentVariable("FIRMWARE_KBType");
            if (method == "PackageReadEC" && kbType != null)
                bytes[15] = (byte)((bytes[15] & 0xF0) | (int.Parse(kbType.Trim()) & 0x0F));
            return bytes;
        }

        internal static ManagementBaseObject Invoke(string method, ManagementBaseObject inParams)
        {
            var outParams = new ManagementBaseObject();
            string input = "", output;
            if (method == "GetEvent")
            {
                lock (gate) outParams["Data"] = lastEvent;
                return outParams;    // not printed
            }
            if (method == "PackageWriteEC")
            {
                input = Hex(inParams != null && inParams.Has("Bytes") ? inParams["Bytes"] as byte[] : null);
                outParams["Data"] = 0;
                output = "0";
            }
            else if (method != null && Packages.Contains(method))
            {
                byte[] bytes = Package(method);
                var embedded = new ManagementBaseObject();
                embedded["bytes"] = bytes;
                outParams["Data"] = embedded;
                output = bytes.Length + " bytes";
            }
            else if (method != null && Setters.Contains(method))
            {
                input = inParams != null && inParams.Has("Data") ? Convert.ToString(inParams["Data"]) : "";
                string getter;
                if (!GetterOf.TryGetValue(method, out getter))
                    getter = method.StartsWith("Set") ? "Get" + method.Substring(3) : null;
                lock (gate)
                {
                    if (method == "SetH2RAMIndex")
                        h2ramIndex = input;
                    else if (method == "WritetH2RAM")
                        h2ram[h2ramIndex] = input;
                    else if (getter != null && Getters.Contains(getter))
                        setValues[getter] = input;
                }
                outParams["Data1"] = "0";
                output = "0";
            }
            else if (method != null && Getters.Contains(method))
            {
                string value;
                lock (gate)
                {
                    if (method == "GetH2RAMData")
                        h2ram.TryGetValue(h2ramIndex, out value);
                    else
                        setValues.TryGetValue(method, out value);
                }
                output = value ?? Number(Value(method));
                outParams["Data"] = output;
            }
            else
            {
                HostConsole.Print("firmware: " + (method ?? "(null)") + "() -> ManagementException");
                throw new ManagementException("Method not found: GARNELIA_GET." + method);
            }
            HostConsole.Print("firmware: " + method + "(" + input + ") -> " + output);
            return outParams;
        }
    }
}
