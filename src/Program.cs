using System;
using System.Windows.Forms;

namespace RalveLor
{
    static class Program
    {
        /// <summary>
        /// Starts the main window, which receives transfers until it is closed.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}
