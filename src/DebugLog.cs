/*
 * Writes one message to a named Windows event log through a short-lived EventLog.
 */
namespace HkeyTray
{
    using System.Diagnostics;

    internal class DebugLog
    {
        public static void WriteDbgLog2Outlog(string log)
        {
            using (EventLog eventLog = new EventLog())
            {
                eventLog.Source = "PowerBIOSServer_Out";
                eventLog.Log = "OutLog";
                eventLog.WriteEntry(log);
            }
        }
    }
}
