using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HkeyTray.Tests
{
    /// <summary>
    /// One tray for the whole run, started as Program.Main starts it (Application.Run(new Form1())),
    /// on its own UI thread. Its work is started through the stand-ins' console (firmware events,
    /// control center messages, Windows events) or the tray's own menu items, and their results
    /// read from the registry, the tray's windows and the lines the stand-ins print (STUBS_LOG).
    /// </summary>
    public sealed class Tray : IDisposable
    {
        public const string Key = @"HKEY_CURRENT_USER\Software\ControlCenter2.0";

        private readonly string log;

        public Form1 Form { get; private set; }

        public Exception UiError { get; private set; }

        /// <summary>The tray icon's size once the tray has loaded, before any test ran.</summary>
        public System.Drawing.Size IconSizeAtStart { get; private set; }

        public Tray()
        {
            log = Environment.GetEnvironmentVariable("STUBS_LOG");
            if (string.IsNullOrEmpty(log))
            {
                log = Path.GetTempFileName();
                Environment.SetEnvironmentVariable("STUBS_LOG", log);
            }
            // DWORDs an earlier session left ("Key/Name=value,..."; run.sh's machines give them).
            foreach (string stored in (Environment.GetEnvironmentVariable("TRAY_STORED") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = stored.Split('=');
                int slash = pair[0].LastIndexOf('/');
                Microsoft.Win32.Registry.SetValue(Key + "\\" + pair[0].Substring(0, slash).Replace('/', '\\'), pair[0].Substring(slash + 1), int.Parse(pair[1]));
            }
            var loaded = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                Application.ThreadException += (s, e) => { UiError = e.Exception; loaded.Set(); };
                Form = new Form1();
                Form.Load += delegate { loaded.Set(); };
                Application.Run(Form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            Assert.True(loaded.Wait(120000), "the tray did not load");
            Assert.Null(UiError);
            IconSizeAtStart = IconSize;
        }

        public void Dispose()
        {
            foreach (var cc in System.Diagnostics.Process.GetProcessesByName("cc"))
            {
                cc.Kill();
            }
        }

        public void OnUi(Action action) => Form.Invoke(action);

        public T OnUi<T>(Func<T> func) => (T)Form.Invoke(func);

        /// <summary>A line for the stand-ins' console, as typed on the tray's standard input.</summary>
        public void Console(string line) => System.Management.HostConsole.Execute(line);

        public void Event(int code) => Console("GARNELIA_EVENT " + code);

        /// <summary>A control center WM_COPYDATA message: wParam, dwData and its bytes.</summary>
        public void CopyData(int wParam, int dwData, params byte[] bytes) =>
            Console($"WM_COPYDATA {wParam} {dwData} {string.Join(" ", bytes.Select(b => b.ToString("X2")))}");

        public T Field<T>(string name) =>
            (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

        public void Click(string menuItem) => OnUi(() => Field<ToolStripMenuItem>(menuItem).PerformClick());

        public void DoubleClickIcon() => OnUi(() =>
            typeof(Form1).GetMethod("notifyIcon1_MouseDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Form, new object[] { null, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));

        /// <summary>
        /// Waits for the message box the tray opens, closes it as its OK button would and returns its
        /// text (Mono's message box keeps it in msgbox_text).
        /// </summary>
        public string CloseMessageBox()
        {
            Form box = null;
            Assert.True(Until(() => (box = Application.OpenForms.Cast<Form>()
                .FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null), "no message box");
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            box.Invoke((MethodInvoker)box.Close);
            return text;
        }

        /// <summary>The name of the picture the OSD shows now, or null while it is hidden.</summary>
        public string Osd => OnUi(() =>
        {
            var osd = Field<OsdForm>("osd");
            return osd.Visible ? osd.Text : null;
        });

        public void HideOsd() => OnUi(() => Field<OsdForm>("osd").Hide());

        public object Reg(string subKey, string name) =>
            Microsoft.Win32.Registry.GetValue(Key + (subKey == "" ? "" : "\\" + subKey), name, null);

        public int Mark() => Lines().Count;

        public List<string> Lines()
        {
            using (var stream = new FileStream(log, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                var lines = new List<string>();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                return lines;
            }
        }

        public List<string> Since(int mark) => Lines().Skip(mark).ToList();

        /// <summary>Waits for a printed line, after mark, that contains text; returns it.</summary>
        public string WaitFor(int mark, string text, int milliseconds = 5000)
        {
            string found = null;
            Assert.True(Until(() => (found = Since(mark).FirstOrDefault(l => l.Contains(text))) != null, milliseconds),
                "no line with '" + text + "' in:\n" + string.Join("\n", Since(mark)));
            return found;
        }

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>The size of the tray icon now.</summary>
        public System.Drawing.Size IconSize => OnUi(() => Field<NotifyIcon>("notifyIcon1").Icon.Size);

        /// <summary>The size of one of the tray's icons (Properties.Resources), by name.</summary>
        public static System.Drawing.Size ResourceIconSize(string name) =>
            ((System.Drawing.Icon)typeof(Form1).Assembly.GetType("HkeyTray.Properties.Resources")
                .GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Size;

        /// <summary>
        /// Starts the control center from the tray icon and lets it say that it is open, as it does,
        /// unless it is open already.
        /// </summary>
        public void OpenControlCenter()
        {
            if (Global.myCC_status == Global.CC_status.open && System.Diagnostics.Process.GetProcessesByName("cc").Length > 0)
            {
                return;
            }
            CloseControlCenter();
            int mark = Mark();
            DoubleClickIcon();
            WaitFor(mark, "program: cc.exe");
            CopyData(2, 1, 15);
            Assert.True(Until(() => Global.myCC_status == Global.CC_status.open));
        }

        /// <summary>The user closes the control center, which tells the tray so.</summary>
        public void CloseControlCenter()
        {
            foreach (var cc in System.Diagnostics.Process.GetProcessesByName("cc"))
            {
                cc.Kill();
                cc.WaitForExit();
            }
            CopyData(2, 1, 16);
            Assert.True(Until(() => Global.myCC_status == Global.CC_status.close));
        }

        /// <summary>Waits for the WM_COPYDATA the tray sends the control center, bytes as printed.</summary>
        public string WaitForNotice(int mark, int wParam, int dwData, string bytes, int milliseconds = 5000) =>
            WaitFor(mark, $" wParam={wParam} dwData={dwData} bytes={bytes}", milliseconds);
    }

    [CollectionDefinition("tray")]
    public class TrayCollection : ICollectionFixture<Tray>
    {
    }
}
