/*
 * The start: opens the main window, which starts USBServer, and ends the process when the window
 * closes.
 */
using System;
using System.Windows.Forms;

namespace EVVETIA
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
            // USBServer's threads are foreground threads that never end, so the process ends here.
            Environment.Exit(0);
        }
    }
}
