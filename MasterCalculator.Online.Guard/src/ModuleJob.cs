/*
 * Starts a module's program and tracks its processes: the process it started and, when the module
 * has a folder of its own, every process whose image lies in that folder, since its program may hand
 * the work on to another process there. Pids is empty once all of them have ended. Nothing here ends
 * a process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MasterCalculator.Tests")]

namespace MeldeZa
{
    sealed class ModuleJob : IDisposable
    {
        readonly Process root;
        readonly string folder;

        internal int RootPid { get { return root.Id; } }

        internal ModuleJob(string path, string arguments, bool followFolder)
        {
            root = Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
            // The trailing separator keeps a sibling folder from passing the prefix test.
            if (followFolder) folder = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        }

        internal HashSet<int> Pids()
        {
            var pids = new HashSet<int>();
            root.Refresh();
            if (!root.HasExited) pids.Add(root.Id);
            if (folder == null) return pids;
            foreach (Process process in Process.GetProcesses())
                using (process)
                {
                    // Processes whose image cannot be read, or that have just exited, are skipped.
                    try { if (process.MainModule.FileName.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) pids.Add(process.Id); }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                }
            return pids;
        }

        public void Dispose() { root.Dispose(); }
    }
}
