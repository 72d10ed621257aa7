/*
 * Scans running processes and exits with 10 at the first one running a file from the
 * MasterCalculator folder under Program Files that is not one of the three listed names, otherwise
 * with 0. Processes whose path cannot be read are skipped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MeldeZa
{
    /// <summary>
    /// Exit values:
    /// 0 - no other process from the installation directory is running - it's safe to silently install an update.
    /// 10 - another process from the installation directory is running - make the user cancel the install.
    /// </summary>
    static class UpdateIdleCheck
    {
        static int Main()
        {
            // The trailing separator limits the prefix test to files inside this folder, so a
            // sibling folder such as "MasterCalculator2" does not match.
            var installDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "MasterCalculator") + Path.DirectorySeparatorChar;
            var fileNames = new[]
            {
                "MasterCalculator.exe",
                "MasterCalculator.Licenca.exe",
                "MasterCalculator.Start.exe",
            };

            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Reading MainModule can throw for processes this one may not inspect or that
                    // have already exited; the catches below skip those processes.
                    var path = process.MainModule.FileName;
                    var isIgnored =
                        !path.StartsWith(installDir, StringComparison.OrdinalIgnoreCase)
                        || fileNames.Contains(Path.GetFileName(path));
                    // Returning from inside try still runs finally, so the matching process is
                    // disposed.
                    if (!isIgnored)
                        return 10;
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
                finally
                {
                    process.Dispose();
                }
            }

            // Reached only when no process runs an unlisted file from the folder.
            return 0;
        }
    }
}
