/*
 * Runs as the updater executable in two stages. When the main window starts it with an action, it
 * checks the installation, copies itself and its update library into a fresh folder under
 * .master-updates, and starts that copy with --worker, so the installed updater files are not the
 * running image. The worker takes a global install mutex, waits for the calling window to exit,
 * and stops while any tool or installed component is still running. It then recovers any
 * interrupted transaction, checks the release against the live publication, installs it and starts
 * the main program again. Exit codes: 0 for done or handed off, 1 for a failure shown to the user,
 * 2 for unrecognised arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MasterCalculator.Updates;

namespace MeldeZa
{
    /// <summary>Assistente de atualização da MasterCalculator.</summary>
    internal static class UpdateAgent
    {
        /// <summary>
        /// Wraps each argument in double quotes so a folder path with spaces survives the worker's
        /// command line.
        /// </summary>
        private static string Quote(string s) { return "\"" + s + "\""; }

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            string root = AutoUpdate.ExpectedRoot;
            try
            {
                // Allowed counts are 1 or 4 from the main window (the action alone, or action,
                // target, process id and start ticks) and 2 or 5 once --worker is put in front.
                // For example, --apply "folder" 4242 ticks is 4 arguments, and the worker sees 5.
                if (args.Length != 1 && args.Length != 4 &&
                    args.Length != 2 && args.Length != 5) return 2;
                bool worker = args[0] == "--worker";
                int offset = worker ? 1 : 0;
                string action = args[offset];
                if (action != "--apply" && action != "--recover") return 2;
                // The installation must contain the marker file with exactly this identifier after
                // trimming. Otherwise nothing is touched and the error path reports it.
                if (!Directory.Exists(root) || !File.Exists(
                    Path.Combine(root, "MasterCalculator.instalacao")) ||
                    File.ReadAllText(Path.Combine(root,
                    "MasterCalculator.instalacao")).Trim() !=
                    "6140B19B-FA47-49F1-9178-0D7E3F80BB64")
                    throw new InvalidDataException(
                        "Instalação MasterCalculator não reconhecida.");

                // Walks from the install folder up to the drive root. A reparse point at any
                // level, such as a junction or a symbolic link, stops the update because the
                // folder could then resolve somewhere else.
                for (string item = root; item != null;
                    item = Path.GetDirectoryName(item))
                    if ((File.GetAttributes(item) &
                        FileAttributes.ReparsePoint) != 0)
                        throw new IOException(
                            "Pasta de instalação redirecionada; atualização preservada.");

                string executable = Assembly.GetExecutingAssembly().Location;
                // The trailing separator keeps a sibling folder such as MasterCalculatorOld from
                // passing the prefix test.
                string prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(executable).StartsWith(prefix,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Atualizador fora da instalação protegida.");

                // First stage: the copy goes to a unique agent folder so that separate hand-offs
                // do not collide, and the library is copied only when it sits next to the
                // executable. The original arguments are quoted again and passed after --worker,
                // and this process exits with 0 without waiting.
                if (!worker)
                {
                    string copyDir = Path.Combine(root, ".master-updates",
                        "agent-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(copyDir);
                    File.Copy(executable,
                        Path.Combine(copyDir, "MasterCalculator.Updater.exe"));
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(executable),
                        "MasterCalculator.Updates.dll")))
                        File.Copy(Path.Combine(Path.GetDirectoryName(executable),
                            "MasterCalculator.Updates.dll"),
                            Path.Combine(copyDir, "MasterCalculator.Updates.dll"));
                    string work = "--worker " + string.Join(" ",
                        Array.ConvertAll(args, Quote));
                    Process.Start(new ProcessStartInfo(
                        Path.Combine(copyDir, "MasterCalculator.Updater.exe"), work)
                    { UseShellExecute = false, WorkingDirectory = copyDir });
                    return 0;
                }

                // Only one worker installs at a time. A second worker exits with 0 without
                // restarting the program, and an abandoned mutex left by a crashed worker is taken
                // over.
                using (Mutex mutex = new Mutex(false, "Global\\MasterCalculator.Update.Install"))
                {
                    bool owned = false;
                    try
                    {
                        try { owned = mutex.WaitOne(0); }
                        catch (AbandonedMutexException) { owned = true; }
                        if (!owned) return 0;
                        // With five arguments the worker waits up to 30 seconds for the calling
                        // window. The start-time check makes sure the id still belongs to that
                        // window, and a different process with the same id is ignored. An id that
                        // no longer exists throws ArgumentException, which means the window has
                        // already exited.
                        if (args.Length == 5)
                        {
                            int parentPid = int.Parse(args[3]);
                            long started = long.Parse(args[4]);
                            try
                            {
                                using (Process parent =
                                    Process.GetProcessById(parentPid))
                                    if (parent.StartTime.ToUniversalTime()
                                        .Ticks == started &&
                                        !parent.WaitForExit(30000))
                                        throw new IOException(
                                            "A janela principal continua aberta; atualização adiada.");
                            }
                            catch (ArgumentException) { }
                        }
                        // Tools are checked again because they may have been opened between the
                        // window's check and this point.
                        if (AutoUpdate.ToolsBusy()) throw new IOException(
                            "Há ferramentas abertas. A atualização foi adiada para preservar seus arquivos.");

                        // Any other process whose image lies inside the installation but outside
                        // .master-updates blocks the install. Another copy of the installed
                        // updater first gets 5 seconds to exit; if it is still running, it then
                        // fails the prefix test as well. Processes whose module path cannot be
                        // read, because access is denied or they have exited, are skipped.
                        foreach (Process process in Process.GetProcesses())
                            using (process)
                            {
                                try
                                {
                                    if (process.Id == Process.GetCurrentProcess().Id) continue;
                                    string path = process.MainModule.FileName;
                                    if (string.Equals(path, Path.Combine(root,
                                        "MasterCalculator.Updater.exe"),
                                        StringComparison.OrdinalIgnoreCase) &&
                                        process.WaitForExit(5000)) continue;
                                    if (path.StartsWith(prefix,
                                        StringComparison.OrdinalIgnoreCase) &&
                                        !path.StartsWith(Path.Combine(root,
                                        ".master-updates") +
                                        Path.DirectorySeparatorChar,
                                        StringComparison.OrdinalIgnoreCase))
                                        throw new IOException(
                                            "Um componente da MasterCalculator ainda está aberto.");
                                }
                                catch (System.ComponentModel.Win32Exception) { }
                                catch (InvalidOperationException) { }
                            }

                        // Recovery runs before either action, so with --recover it is the only
                        // work done before the program restarts.
                        UpdateTransaction.Recover(root);
                        if (action == "--apply")
                        {
                            string source = Path.GetFullPath(args[2]);
                            string authorizationPath = Path.Combine(source,
                                "authorization.txt");
                            // The size limit is checked before the file is read into memory;
                            // anything over 2,000,000 bytes is rejected.
                            if (new FileInfo(authorizationPath).Length >
                                2000000L) throw new InvalidDataException(
                                    "Publicação inválida.");
                            string authorization =
                                File.ReadAllText(authorizationPath);
                            Dictionary<string,object>
                                doc = UpdatePolicy.Verify(authorization,
                                DateTime.UtcNow, true, null);
                            // The publication is queried again at install time. The release must
                            // still be available, and its verified sequence and hash must equal
                            // those of the stored authorization, so a package prepared earlier is
                            // not installed after it has been withdrawn or replaced.
                            Dictionary<string,object>
                                live = UpdatePolicy.Latest();
                            object available;
                            if (!live.TryGetValue("available", out available) ||
                                !Convert.ToBoolean(available))
                                throw new IOException(
                                    "A publicação foi retirada. A versão atual foi preservada.");
                            Dictionary<string,object>
                                liveDoc = UpdatePolicy.Verify(
                                    UpdatePolicy.Text(live, "authorization"),
                                    DateTime.UtcNow, true, null);
                            if (UpdatePolicy.Number(liveDoc, "sequence") !=
                                UpdatePolicy.Number(doc, "sequence") ||
                                UpdatePolicy.Text(liveDoc, "sha256") !=
                                UpdatePolicy.Text(doc, "sha256"))
                                throw new IOException(
                                    "Há outra publicação. Consulte a atualização novamente.");
                            // From here on the live document is used, and it must still be newer
                            // than the installed release.
                            doc = liveDoc;
                            if (!UpdatePolicy.Newer(doc,
                                UpdatePolicy.InstalledVersion(root),
                                UpdatePolicy.InstalledSequence(root)))
                                throw new InvalidDataException(
                                    "Atualização anterior ou incompatível; instalação preservada.");
                            UpdateTransaction.Install(root, doc,
                                Path.Combine(source, "package.zip"), null);
                            AutoUpdate.Log("Atualização instalada: " +
                                UpdatePolicy.Text(doc, "version"));
                        }
                    }
                    finally { if (owned) mutex.ReleaseMutex(); }
                }
                // The main program restarts only after the work succeeded and the mutex was
                // released; failures go to the catch below instead.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(root, "MasterCalculator.exe"))
                { UseShellExecute = true, WorkingDirectory = root });
                return 0;
            }
            catch (Exception ex)
            {
                // Every failure, including each check above, ends here. It is logged and shown to
                // the user, and exit code 1 is returned without restarting the program.
                AutoUpdate.Log("Atualização preservada/recuperada: " + ex.Message);
                MessageBox.Show("A atualização não foi concluída. " +
                    "Os arquivos de recuperação foram preservados.\n\n" + ex.Message,
                    "MasterCalculator", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return 1;
            }
        }
    }
}
