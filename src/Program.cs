/*
 * Runs the message loop on the tray context rather than on a form; exiting that context ends the
 * program.
 */
using System;
using System.Windows.Forms;

namespace MoonshineWatermark
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AppContext());
        }
    }
}
