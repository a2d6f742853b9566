// Stand-in used only when not on Windows: the host console. Standard input lines play what
// Windows, the firmware and the control center send the tray: WMI events to the started
// watchers, and window messages to the tray's form. Also prints through the native stand-in.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace System.Management
{
    public static class HostConsole
    {
        const string TrayTitle = "HkeyTray";   // the control center finds the tray's window by this title
        const int WM_COPYDATA = 74;

        [DllImport("winstub", EntryPoint = "stub_print")]
        static extern void stub_print(string line);

        [DllImport("winstub")]
        static extern uint DataAddress(IntPtr data);

        [DllImport("winstub", CharSet = CharSet.Auto)]   // as the tray declares user32's
        static extern int RegisterWindowMessage(string lpString);

        static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();
        static Thread reader;
        static readonly object printGate = new object();
        static bool noNative;

        /// <summary>Prints a line on standard output (and to $STUBS_LOG) through the native stand-in.</summary>
        internal static void Print(string line)
        {
            lock (printGate)
            {
                if (!noNative)
                {
                    try { stub_print(line); return; }
                    catch (DllNotFoundException) { noNative = true; }
                    catch (EntryPointNotFoundException) { noNative = true; }
                }
                Console.WriteLine(line);
            }
        }

        internal static void Add(ManagementEventWatcher watcher)
        {
            lock (started)
            {
                if (!started.Contains(watcher))
                    started.Add(watcher);
                if (reader == null)
                {
                    reader = new Thread(ReadInput) { IsBackground = true, Name = "HostConsole" };
                    reader.Start();
                }
            }
        }

        internal static void Remove(ManagementEventWatcher watcher)
        {
            lock (started) started.Remove(watcher);
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                try { Execute(line); }
                catch (Exception e) { Print("console: '" + line + "' failed: " + e.GetType().Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Runs one console line; returns after the event handlers or the form's WndProc have run.
        /// Event handlers run on the calling thread, window messages on the form's UI thread.
        /// </summary>
        public static void Execute(string line)
        {
            string[] w = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
                return;
            Action action;
            try { action = Parse(line, w); }
            catch (Exception) { action = null; }
            if (action == null)
                Print("console: cannot read '" + line + "'");
            else
                action();
        }

        static Action Parse(string line, string[] w)
        {
            switch (w[0])
            {
                case "GARNELIA_EVENT":
                    if (w.Length != 2) return null;
                    int code = ParseInt(w[1]);
                    return () => { Firmware.SetEvent(code.ToString()); Raise("GARNELIA_EVENT", new ManagementBaseObject()); };
                case "Win32_PowerManagementEvent":
                case "Win32_ComputerShutdownEvent":
                    if (w.Length != 2) return null;
                    var ev = new ManagementBaseObject();
                    // Only EventType or Type is set, unlike WMI's Win32_PowerManagementEvent and
                    // Win32_ComputerShutdownEvent, which also carry OEMEventCode or MachineName,
                    // plus TIME_CREATED.
                    ev[w[0] == "Win32_PowerManagementEvent" ? "EventType" : "Type"] = ParseInt(w[1]);
                    return () => Raise(w[0], ev);
                case "RegistryValueChangeEvent":
                    if (w.Length != 2) return null;
                    int value = ParseInt(w[1]);
                    return () =>
                    {
                        foreach (ManagementEventWatcher watcher in Started("RegistryValueChangeEvent"))
                        {
                            var where = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (Match m in Regex.Matches(watcher.Query.Condition, @"(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'"))
                                where[m.Groups[1].Value] = Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1");   // WQL: \\ is \
                            if (where.ContainsKey("Hive") && where.ContainsKey("KeyPath"))
                            {
                                string name;
                                where.TryGetValue("ValueName", out name);
                                Registry.SetValue(where["Hive"] + "\\" + where["KeyPath"], name ?? "", value, RegistryValueKind.DWord);
                            }
                            // Only the names in the watcher's WHERE clause are copied, unlike
                            // WMI's RegistryValueChangeEvent, which carries Hive, KeyPath,
                            // ValueName and TIME_CREATED whatever the query names.
                            var e = new ManagementBaseObject();
                            foreach (var pair in where)
                                e[pair.Key] = pair.Value;
                            watcher.Raise(e);
                        }
                    };
                case "WM_COPYDATA":
                    if (w.Length < 3) return null;
                    int wParam = ParseInt(w[1]), dwData = ParseInt(w[2]);
                    byte[] bytes = Firmware.ParseHex(string.Join(" ", w.Skip(3)));
                    return () => SendCopyData(line, wParam, dwData, bytes);
                default:
                    if (w.Length > 3) return null;
                    int wp = w.Length > 1 ? ParseInt(w[1]) : 0, lp = w.Length > 2 ? ParseInt(w[2]) : 0;
                    return () => Send(line, RegisterWindowMessage(w[0]), (IntPtr)wp, (IntPtr)lp);
            }
        }

        static int ParseInt(string s)
        {
            return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? (int)Convert.ToUInt32(s.Substring(2), 16) : int.Parse(s);
        }

        static List<ManagementEventWatcher> Started(string eventClass)
        {
            lock (started)
                return started.Where(x => string.Equals(x.Query.EventClassName, eventClass, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        static void Raise(string eventClass, ManagementBaseObject newEvent)
        {
            // Handlers run on the console reader's thread, unlike System.Management, which raises
            // EventArrived on a thread of its own.
            foreach (ManagementEventWatcher watcher in Started(eventClass))
                watcher.Raise(newEvent);
        }

        /// <summary>WM_COPYDATA as Windows delivers it: the bytes and a COPYDATASTRUCT in unmanaged memory.</summary>
        static void SendCopyData(string line, int wParam, int dwData, byte[] bytes)
        {
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            // Windows lays COPYDATASTRUCT out with pointer-sized dwData and lpData, 24 bytes in a
            // 64-bit process, and there lpData is an address in the receiver's memory rather than
            // a handle.
            IntPtr cds = Marshal.AllocHGlobal(12);
            try
            {
                Marshal.Copy(bytes, 0, data, bytes.Length);
                Marshal.WriteInt32(cds, 0, dwData);                         // int dwData
                Marshal.WriteInt32(cds, 4, bytes.Length);                   // uint cbData
                Marshal.WriteInt32(cds, 8, unchecked((int)DataAddress(data))); // uint lpData, a 32-bit handle
                Send(line, WM_COPYDATA, (IntPtr)wParam, cds);
            }
            finally
            {
                Marshal.FreeHGlobal(cds);
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>Calls the tray form's WndProc on its UI thread, as SendMessage does.</summary>
        static void Send(string line, int msg, IntPtr wParam, IntPtr lParam)
        {
            Form form = FindTray();
            if (form == null)
            {
                Print("console: no window '" + TrayTitle + "' for '" + line + "'");
                return;
            }
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(Message).MakeByRefType() }, null);
            form.Invoke((MethodInvoker)delegate
            {
                try { wndProc.Invoke(form, new object[] { Message.Create(form.Handle, msg, wParam, lParam) }); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            });
        }

        static Form FindTray()
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == TrayTitle); }
                catch (InvalidOperationException) when (attempt < 3) { }   // the UI thread changed the list
            }
        }
    }
}
