/*
 * Covers the hub program and the types behind it. The tests check opening a module when the
 * licence service refuses, saving and loading preferences, workspace copies with recents and
 * exports, checking an updater file before use, module status from its files, and the connection
 * diagnostics report. Files go into fresh temporary folders, and program runs use the licence
 * service script on its own port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using MasterCalculatorSuite;
using Xunit;

namespace MasterCalculator.Tests
{
    public class HubTests
    {
        static string Temporary()
        {
            // A GUID name gives each call its own folder, so tests do not share files.
            string folder = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder); return folder;
        }

        [Fact]
        public void OpeningAModuleRunsTheLicenceProgramAndRefuses()
        {
            // The licence program's window is closed by ending its process, as a user closing it.
            bool licenceShown = false;
            var watcher = new Thread(() =>
            {
                // Polls /proc about every 100 ms for up to 300 rounds, roughly 30 seconds, looking
                // for a command line that names the licence program.
                for (int i = 0; i < 300 && !licenceShown; i++, Thread.Sleep(100))
                    foreach (string folder in Directory.GetDirectories("/proc"))
                        try
                        {
                            if (!File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("MasterCalculator.Licenca.exe")) continue;
                            // Leaves the licence window open for two seconds before its process is
                            // killed.
                            Thread.Sleep(2000);
                            using (var process = Process.GetProcessById(int.Parse(Path.GetFileName(folder)))) process.Kill();
                            licenceShown = true;
                        }
                        catch (Exception) { }
            });
            watcher.Start();
            string[] windows;
            // Clicking Abrir calculadora in the hub is what starts the licence program the watcher
            // waits for.
            Programs.RunWithLicenceService("MasterCalculator.exe", out windows, 1000, null, "Abrir calculadora");
            watcher.Join();
            Assert.True(licenceShown);
            string hub = Assert.Single(windows);
            Assert.Contains("Seu laboratório digital", hub);
            // Exactly three lines of the hub's window text must read Componente ausente.
            Assert.Equal(3, hub.Split('\n').Count(line => line == "Componente ausente"));
        }

        [Fact]
        public void PreferencesAreSavedLoadedAndReadSafely()
        {
            string file = Path.Combine(Temporary(), "preferencias.txt");
            var chosen = new Preferences { Language = "es", FontSize = 12, ConfirmOpen = true };
            chosen.Colors[Preferences.ColorKeys[5]] = Color.FromArgb(255, 18, 52, 86);
            chosen.Save(file);
            var loaded = Preferences.Load(file);
            Assert.Equal("es", loaded.Language); Assert.Equal(12, loaded.FontSize); Assert.True(loaded.ConfirmOpen);
            Assert.Equal(Color.FromArgb(255, 18, 52, 86), loaded.Colors[Preferences.ColorKeys[5]]);
            Assert.Equal(Preferences.ColorKeys.Length, Preferences.Preset(2).Count);
            // An unknown language, a font size of 15 and an unreadable colour are each replaced by
            // defaults: pt, 10 and the default colour.
            File.WriteAllLines(file, new[] { "idioma=fr", "tamanho=15", Preferences.ColorKeys[0] + "=azul" });
            var damaged = Preferences.Load(file);
            Assert.Equal("pt", damaged.Language); Assert.Equal(10, damaged.FontSize);
            Assert.Equal(new Preferences().Colors[Preferences.ColorKeys[0]], damaged.Colors[Preferences.ColorKeys[0]]);
        }

        [Fact]
        public void WorkspacesKeepOriginalsListRecentsAndExportSafely()
        {
            string folder = Temporary(), first = Path.Combine(folder, "a.bin"), second = Path.Combine(folder, "b.bin");
            File.WriteAllText(first, "um"); File.WriteAllText(second, "dois");
            var storage = new Workspaces(Path.Combine(folder, "trabalhos"));
            var a = storage.Prepare(first, "editor"); var b = storage.Prepare(second, "checksum");
            // The most recent preparation comes first.
            Assert.Equal(new[] { "b.bin", "a.bin" }, storage.Recent().Select(item => item.Name));
            File.WriteAllText(b.Working, "alterado");
            // Edits go to the working copy, while the source file and its backup keep the original
            // text.
            Assert.Equal("dois", File.ReadAllText(second)); Assert.Equal("dois", File.ReadAllText(b.Backup));
            string destination = Path.Combine(folder, "saida.bin");
            File.WriteAllText(destination, "antigo");
            storage.Export(b, destination);
            Assert.Equal("alterado", File.ReadAllText(destination));
            // Export keeps the overwritten destination's old content beside it under the .anterior
            // suffix.
            Assert.Equal("antigo", File.ReadAllText(destination + ".anterior"));
            // A working copy that is gone fails the export and leaves the destination as it was.
            File.Delete(a.Working);
            Assert.ThrowsAny<IOException>(() => storage.Export(a, destination));
            Assert.Equal("alterado", File.ReadAllText(destination));
            // After twenty more preparations on top of the two earlier ones, the list holds 20
            // entries.
            for (int i = 0; i < 20; i++) storage.Prepare(first, "editor");
            Assert.Equal(20, storage.Recent().Count);
            storage.ClearRecents();
            Assert.Empty(storage.Recent());
            // Clearing recents empties only the list; the working and backup files stay.
            Assert.True(File.Exists(b.Working) && File.Exists(b.Backup));
        }

        [Fact]
        public void UpdaterThatIsNotNewerOrAnotherProductIsRefused()
        {
            string updater = Path.Combine(Programs.Root, "MasterCalculator.Updater.exe");
            // The built updater is refused when the current version is already 1.0.0.0. A program
            // that is not an updater is refused even against 0.9.
            Assert.Throws<InvalidDataException>(() => UpdateIdentifier.Inspect(updater, new Version(1, 0, 0, 0)));
            Assert.Throws<InvalidDataException>(() => UpdateIdentifier.Inspect("/bin/sleep", new Version(0, 9)));
            string copy = Path.Combine(Temporary(), "atualizador.exe");
            File.Copy(updater, copy);
            var candidate = UpdateIdentifier.Inspect(copy, new Version(0, 9));
            Assert.Equal(new Version(1, 0, 0, 0), candidate.Version);
            Assert.True(UpdateIdentifier.Unchanged(candidate));
            // Unchanged compares the file with its state when inspected, so appending one byte
            // reports a change.
            File.AppendAllText(copy, "x");
            Assert.False(UpdateIdentifier.Unchanged(candidate));
        }

        [Fact]
        public void ModuleStatusFollowsItsFiles()
        {
            string root = Temporary();
            var module = new Module { RelativePath = "ferramenta.exe", Dependencies = new[] { "apoio.dll" } };
            Assert.Equal("Componente ausente", module.Status(root));
            File.WriteAllText(Path.Combine(root, "ferramenta.exe"), "MZ programa"); File.WriteAllText(Path.Combine(root, "apoio.dll"), "");
            Assert.Equal("Disponível", module.Status(root));
            var problem = module.CheckAvailability(root, true);
            // With true, the check flags the empty dependency as INVÁLIDO, although Status
            // reported the module available.
            Assert.Equal("apoio.dll", problem.RelativePath); Assert.Equal("INVÁLIDO", problem.State);
        }
    }

    public class ConnectionDiagnosticsTests
    {
        [Fact]
        public void ReportsTheLicenceServiceConnection()
        {
            int port;
            using (var service = Stubs.Start("servico-licencas.py", out port))
            {
                // Points licencas.url at the running service before the diagnostics run.
                OnlineClientTests.Address("http://127.0.0.1:" + port + "/");
                try { Assert.Contains("Conexão: OK", ConnectionDiagnostics.Run("pt")); }
                finally { service.Kill(); }
            }
            // Nothing listens on a free port, so the English report must show the failure.
            OnlineClientTests.Address("http://127.0.0.1:" + Stubs.FreePort() + "/");
            Assert.Contains("Connection: failed", ConnectionDiagnostics.Run("en"));
        }
    }
}
