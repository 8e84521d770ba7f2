using System;
using System.IO;
using System.Windows.Forms;

namespace NvmeDoctor
{
    static class Program
    {
        /// <summary>
        /// Starts the window. The installer calls the program with /register or /unregister to
        /// bind the install folder for InstallGuard; those calls exit without opening the window.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && (args[0] == "/register" || args[0] == "/unregister"))
            {
                try
                {
                    if (args[0] == "/register")
                        InstallGuard.Register(AppDomain.CurrentDomain.BaseDirectory, LicenseCore.GetMachineId(), InstallGuard.DataPath);
                    else
                        InstallGuard.Unregister(InstallGuard.DataPath);
                    return 0;
                }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
