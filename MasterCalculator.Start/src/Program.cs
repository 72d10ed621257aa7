/*
 * Validates the installation marker beside the executable, then starts the recovery program with
 * --recover if an update journal exists, or the main program otherwise, without waiting for it;
 * any exception shows a message and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace MeldeZa
{
    internal static class StableStarter
    {
        [STAThread]
        private static int Main()
        {
            string app = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                string marker = Path.Combine(app, "MasterCalculator.instalacao");
                // Trim ignores surrounding whitespace such as a trailing newline, the comparison
                // is case-sensitive, and a missing file skips the read.
                if (!File.Exists(marker) || File.ReadAllText(marker).Trim() != "6140B19B-FA47-49F1-9178-0D7E3F80BB64")
                    throw new InvalidDataException("Instalação MasterCalculator não reconhecida.");
                // Only the journal's presence is checked, not its contents.
                string exe = File.Exists(Path.Combine(app, ".master-updates", "journal.json")) ? "MasterCalculator.Recovery.exe" : "MasterCalculator.exe";
                var p = new ProcessStartInfo(Path.Combine(app, exe), exe.Contains("Recovery") ? "--recover" : "");
                p.UseShellExecute = true; p.WorkingDirectory = app;
                Process.Start(p);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir a MasterCalculator.\n" + ex.Message, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return 1;
            }
        }
    }
}
