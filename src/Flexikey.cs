/*
 * Starts two helper executables from the application's startup folder when the system-monitor
 * feature flag is 1, and stops the second helper on close. Init runs the first helper with
 * argument "2", waits 500 ms, then runs the second. A missing file ends the sequence at that
 * point, and any exception is swallowed. CloseFlexiKey kills every process whose name matches the
 * second helper.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace HkeyTray
{
    public class Flexikey
    {
        public void Init()
        {
            if (Global.features.Support_Page_SystemMonitor == 1) {
                try
                {
                    string executable_path = Application.StartupPath + @"\stkey.exe";
                    if (!File.Exists(executable_path))
                    {
                        return;
                    }

                    Process process1 = new Process
                    {
                        StartInfo =
                        {
                            FileName = executable_path,
                            Arguments = "2",
                            CreateNoWindow = true,
                            UseShellExecute = false
                        }
                    };

                    process1.Start();
                    // Close frees only the Process object; the started helper keeps running.
                    process1.Close();
                    // The calling thread blocks for 500 ms here even when the second file turns
                    // out to be missing.
                    Thread.Sleep(500);

                    string executable_path2 = Application.StartupPath + @"\ComboKeyTray.exe";
                    if (!File.Exists(executable_path2))
                    {
                        return;
                    }

                    Process process = new Process
                    {
                        StartInfo =
                        {
                            FileName = executable_path2,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        }
                    };
                    process.Start();
                    process.Close();


                }
                catch { }
            }
        }
        
        public void CloseFlexiKey()
        {
            if (Global.features.Support_Page_SystemMonitor == 1)
            {
                Process[] process_array = Process.GetProcessesByName("ComboKeyTray");
                foreach (var item in process_array)
                {
                    // Unlike Init, this method has no catch, so an error from GetProcessById or
                    // Kill, such as a process that already exited, reaches the caller.
                    var process = Process.GetProcessById(item.Id);
                    process.Kill();
                }
            }
        }

    }
}
