/*
 * Starts the program: enables visual styles, keeps controls on GDI text rendering, and runs Form1
 * as the main window until it closes.
 */
using System;
using System.Windows.Forms;

namespace TACMonitor
{
    static class Program
    {
        /// <summary>
        /// Main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
