/*
 * Adds an update status strip to the main window and runs the whole check cycle from it. On first
 * show, every 15 minutes and on click, one async check asks for the latest release, verifies its
 * authorization, downloads and caches the package, and then, once no tool holds its session mutex,
 * starts the installed updater and closes the window. Locals captured by the delegates carry the
 * state between runs: a reentrancy flag, the prepared folder with its hash, and a next-allowed
 * time that is also kept in a small file. The updater process calls ToolsBusy and ExpectedRoot as
 * well before it installs anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MasterCalculator.Updates;

namespace MeldeZa
{
    /// <summary>Assistente de atualização da MasterCalculator.</summary>
    public static class AutoUpdate
    {
        /// <summary>
        /// ToolsBusy counts a tool as open when another process currently holds one of these named
        /// mutexes; a name that does not exist is treated as that tool being closed.
        /// </summary>
        private static readonly string[] BusyNames = new string[]
        {
            "Local\\MasterCalculator.Editor.Session",
            "Local\\MasterCalculator.Checksum.Session",
            "Local\\MasterCalculator.Online.Guard.calculadora",
            "Local\\MasterCalculator.Online.Guard.editor",
            "Local\\MasterCalculator.Online.Guard.checksum"
        };

        /// <summary>
        /// Returns true as soon as one mutex exists and cannot be taken at once. A missing mutex is
        /// skipped, and one taken here, even if abandoned, is released again so the probe never
        /// keeps it. Any other exception from opening, such as access denied, is not caught and
        /// reaches the caller.
        /// </summary>
        public static bool ToolsBusy()
        {
            foreach (string name in BusyNames)
            {
                try
                {
                    using (Mutex m = Mutex.OpenExisting(name))
                    {
                        bool owned = false;
                        try
                        {
                            // A zero timeout makes this a non-blocking probe; an abandoned mutex
                            // means its owner ended, so it counts as free.
                            try { owned = m.WaitOne(0); }
                            catch (AbandonedMutexException) { owned = true; }
                            if (!owned) return true;
                        }
                        finally { if (owned) m.ReleaseMutex(); }
                    }
                }
                catch (WaitHandleCannotBeOpenedException) { }
            }
            return false;
        }

        /// <summary>
        /// This is the only folder where automatic updates run; both Attach and the updater compare
        /// their own location against it.
        /// </summary>
        public static string ExpectedRoot
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), "MasterCalculator");
            }
        }

        /// <summary>
        /// Appends one UTC line in round-trip format to the per-user updates.log. Every failure is
        /// swallowed so that logging cannot break an update check or the updater's error path.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "MasterCalculator", "Updates");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "updates.log"),
                    DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine);
            }
            catch { }
        }

        public static void Attach(Form hub)
        {
            // BaseDirectory normally ends with a separator, so it is trimmed before the
            // comparison: C:\Program Files\MasterCalculator\ becomes C:\Program
            // Files\MasterCalculator and matches. A copy running from any other folder gets no
            // status strip and no timer.
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(root, ExpectedRoot,
                StringComparison.OrdinalIgnoreCase))
            {
                Log("Atualização automática aguarda instalação da versão completa.");
                return;
            }

            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            // 900000 ms is 15 minutes, which matches the retry text shown after a failure.
            timer.Interval = 900000;

            // These locals are captured by every delegate below and form the checker's state for
            // the window's lifetime. The busy flag keeps a tick or a click from starting a second
            // check while one is still awaiting.
            bool busy = false;
            string prepared = null;
            string preparedHash = null;
            string throttle = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "MasterCalculator", "Updates", "next-check.utc");
            DateTime nextAllowed = DateTime.MinValue;
            // If the file holds text that TryParse cannot read, nextAllowed becomes MinValue and
            // checks are allowed at once.
            if (File.Exists(throttle))
                DateTime.TryParse(File.ReadAllText(throttle), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out nextAllowed);

            Label status = new Label();
            status.Dock = DockStyle.Bottom;
            status.Height = 28;
            status.Text = "Verificando atualizações…";
            status.Padding = new Padding(20, 4, 0, 0);
            status.ForeColor = Color.FromArgb(0, 114, 124);
            status.BackColor = Color.FromArgb(225, 244, 240);
            hub.Controls.Add(status);
            status.BringToFront();

            // While the hold time saved by an earlier launch is still in force, the strip only
            // invites a manual click.
            if (DateTime.UtcNow < nextAllowed)
                status.Text = "Atualizações automáticas · clique para verificar";

            // Runs on the UI thread between awaits, so it sets status directly; only the release
            // query and the download are moved to the thread pool.
            Func<Task> check = async delegate
            {
                if (busy || hub.IsDisposed) return;
                if (DateTime.UtcNow < nextAllowed) return;
                busy = true;
                try
                {
                    // An interrupted install takes priority over new releases. The marker
                    // --recover stands in place of a folder path, so the launch below asks the
                    // updater to recover instead of apply.
                    if (UpdateTransaction.Pending(root))
                    {
                        status.Text = "Recuperando atualização interrompida…";
                        prepared = "--recover";
                    }
                    else
                    {
                        Dictionary<string, object> latest =
                            await Task.Run(delegate { return UpdatePolicy.Latest(); });
                        // The window may have closed while the query ran, so the check stops
                        // before it touches any control.
                        if (hub.IsDisposed) return;
                        object available;
                        if (!latest.TryGetValue("available", out available) ||
                            !Convert.ToBoolean(available))
                        {
                            status.Text = "MasterCalculator está atualizada";
                            return;
                        }

                        // The token is verified against the current time, and the release is
                        // accepted only when Newer places it beyond the installed version and
                        // sequence.
                        string token = UpdatePolicy.Text(latest, "authorization");
                        Dictionary<string, object> doc = UpdatePolicy.Verify(
                            token, DateTime.UtcNow, true, null);
                        if (!UpdatePolicy.Newer(doc, UpdatePolicy.InstalledVersion(root),
                            UpdatePolicy.InstalledSequence(root)))
                        {
                            status.Text = "MasterCalculator está atualizada";
                            return;
                        }

                        status.Text = "Baixando versão " + UpdatePolicy.Text(doc, "version") +
                            " com verificação de segurança…";
                        // A package downloaded earlier in this session is reused when the release
                        // hash is unchanged and package.zip still exists. In that case only the
                        // fresh authorization token is written next to it, so the updater verifies
                        // the current one.
                        if (prepared == null || preparedHash !=
                            UpdatePolicy.Text(doc, "sha256") ||
                            !File.Exists(Path.Combine(prepared, "package.zip")))
                        {
                            prepared = await Task.Run(delegate
                            {
                                return UpdatePolicy.Download(token, doc);
                            });
                            preparedHash = UpdatePolicy.Text(doc, "sha256");
                        }
                        else
                        {
                            File.WriteAllText(Path.Combine(prepared, "authorization.txt"), token);
                        }
                        if (hub.IsDisposed) return;
                        status.Text = "Atualização pronta. Será instalada quando as ferramentas estiverem fechadas.";
                    }

                    // Installation starts only when no tool holds its mutex. Otherwise the
                    // prepared folder is kept and the next tick tries again.
                    if (prepared != null && !ToolsBusy())
                    {
                        Process current = Process.GetCurrentProcess();
                        // The updater gets four arguments: the action, its target (the folder, or
                        // "." for recovery), this process id and its UTC start ticks. The id and
                        // start time together let it wait for this exact window, even if the id is
                        // later reused.
                        string arguments = (prepared == "--recover" ?
                            "--recover ." : "--apply \"" + prepared + "\"") +
                            " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks;
                        try
                        {
                            // The one-hour hold is saved before the start, so a window reopened by
                            // the updater does not launch it again straight away. The hold stays
                            // set even if the start fails, which pauses automatic checks until a
                            // click clears it.
                            nextAllowed = DateTime.UtcNow.AddHours(1);
                            Directory.CreateDirectory(Path.GetDirectoryName(throttle));
                            File.WriteAllText(throttle, nextAllowed.ToString("o"));
                            Process.Start(new ProcessStartInfo(
                                Path.Combine(root, "MasterCalculator.Updater.exe"), arguments)
                            { UseShellExecute = true, WorkingDirectory = root });
                            // Closing the window ends the updater's wait on this process.
                            hub.Close();
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            status.Text = "Instalação adiada. A versão atual continua disponível.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a rejected authorization, is logged and shown. The
                    // timer keeps running, so the next tick retries unless the hold time blocks
                    // it.
                    Log(ex.GetType().Name + ": " + ex.Message);
                    if (!hub.IsDisposed)
                        status.Text = "Não foi possível verificar atualização agora. " +
                            "Nova tentativa automática em 15 minutos.";
                }
                finally { busy = false; }
            };

            status.Cursor = Cursors.Hand;
            status.Click += async delegate
            {
                // A click clears only the in-memory hold; the file keeps its value for later
                // launches.
                nextAllowed = DateTime.MinValue;
                await check();
            };
            hub.Shown += async delegate
            {
                // The timer starts after the first check finishes, so periodic checks begin 15
                // minutes later. It never starts if that check already closed the window.
                await check();
                if (!hub.IsDisposed) timer.Start();
            };
            timer.Tick += async delegate { await check(); };
            // Stopping and disposing here keeps ticks from reaching a check after the window is
            // gone.
            hub.FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }
    }
}
