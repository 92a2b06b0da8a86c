using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace AutoSync
{
    static class Program
    {
        /// <summary>
        /// Runs the main form once its checks pass. Settings are cached in statics, so a restart
        /// asked for by the form starts a new process.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            if (!form.RunCheckers())
                return;
            form.Start();
            Application.Run(form);
            if (form.RestartFlag)
                Process.Start(Application.ExecutablePath);
        }
    }
}
