/*
 * Runs the licence program in the parent folder with the caller's arguments and hands back its
 * exit code, after checking the arguments and that both installation files exist.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class CalculatorLicenseForwarder
{
    private static int Main(string[] args)
    {
        var accepted = (args.Length == 0) || (args.Length == 1 && args[0] == "--verificar=calculadora");
        if (!accepted)
        {
            return 2;
        }

        // BaseDirectory ends with a separator, and without trimming it GetDirectoryName would
        // return this same folder instead of its parent.
        var current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var installDir = Path.GetDirectoryName(current);
        var licenseProgram = Path.Combine(installDir, "MasterCalculator.Licenca.exe");
        if (!File.Exists(licenseProgram) || !File.Exists(Path.Combine(installDir, "MasterCalculator.instalacao")))
        {
            return 4;
        }

        try
        {
            // Joining with spaces keeps the arguments intact, since only no argument or the single
            // space-free switch gets here.
            using (var process = Process.Start(new ProcessStartInfo(licenseProgram, string.Join(" ", args))
            {
                UseShellExecute = false,
                WorkingDirectory = installDir
            }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A program that exists but cannot be started counts as missing.
            return 4;
        }
    }
}
