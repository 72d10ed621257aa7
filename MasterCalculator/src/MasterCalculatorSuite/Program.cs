/*
 * Starts the main window on the install root (the program's own folder) with the automatic update
 * strip attached. Log appends one line to the hub's log file in the user's data folder; a failure to
 * log is ignored.
 */
using System;
using System.IO;
using System.Windows.Forms;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MasterCalculator.Tests")]

namespace MasterCalculatorSuite {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            using (Hub hub = new Hub(AppDomain.CurrentDomain.BaseDirectory)) { MeldeZa.AutoUpdate.Attach(hub); Application.Run(hub); }
        }

        internal static void Log(string text) {
            try {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculator");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "painel.log"), DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine);
            } catch { }
        }
    }
}
