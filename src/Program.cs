/*
 * Starts the tray by running Form1's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace HkeyTray
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
