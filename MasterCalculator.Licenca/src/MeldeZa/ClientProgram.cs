/*
 * Chooses the mode from the arguments. "--verificar" checks once with no window and returns 0 only
 * if the license is valid and allows the tool, otherwise 4. "--mostrar" opens the dialog in view
 * mode, no arguments opens the activation dialog, and any other arguments return 2.
 */
using System;
using System.Windows.Forms;
using MasterCalculator.Licensing;

namespace MeldeZa
{
    internal static class ClientProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && (args[0] == "--verificar" || args[0].StartsWith("--verificar=", StringComparison.Ordinal)))
            {
                LicenseStatus current = OnlineClient.Status(DateTime.UtcNow);
                // The tool is the text after the first '=', and plain "--verificar" passes null.
                string tool = args[0].Contains("=") ? args[0].Substring(args[0].IndexOf('=') + 1) : null;
                return current.Valid && ModuleAccess.Allows(current.Ticket, tool) ? 0 : 4;
            }
            bool viewMode = args.Length == 1 && args[0] == "--mostrar";
            if (args.Length > 0 && !viewMode) return 2;
            using (Activation activation = new Activation(viewMode))
                return activation.ShowDialog() == DialogResult.OK ? 0 : 4;
        }
    }
}
