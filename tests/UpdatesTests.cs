/*
 * Drives the update path against publicacao-atualizacoes.py from stubs/. A zipped release folder
 * is served as version 1.2.0, sequence 5. Its signed authorization is fetched with Latest, checked
 * by Verify, compared with the copied root by Newer, downloaded, and installed by
 * UpdateTransaction. Other tests tamper with token, dates and package, interrupt an install to
 * check Recover, and hold the install mutex; atualizacoes.url is written beside the test assembly
 * by every publishing test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using MasterCalculator.Updates;
using Xunit;

namespace MasterCalculator.Tests
{
    public class UpdatesTests
    {
        // A release folder whose package.zip replaces the starter's config and adds one new file.
        static string Release()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N")), files = Path.Combine(folder, "arquivos");
            Directory.CreateDirectory(Path.Combine(files, "Novo"));
            File.WriteAllText(Path.Combine(files, "MasterCalculator.Start.exe.config"), "<configuration />");
            File.WriteAllText(Path.Combine(files, "Novo", "leia.txt"), "novo");
            // Entries are relative to arquivos, so the zip holds MasterCalculator.Start.exe.config
            // at its root plus Novo/leia.txt.
            ZipFile.CreateFromDirectory(files, Path.Combine(folder, "package.zip"));
            return folder;
        }

        static Process Publish(string folder, out string key)
        {
            int port;
            // Serves the folder as version 1.2.0 with sequence 5, the values checked after
            // installing.
            var service = Stubs.Start("publicacao-atualizacoes.py", out port, "\"" + folder + "\" 1.2.0 5");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atualizacoes.url"), "http://127.0.0.1:" + port + "/");
            // This key is what Verify is given instead of the product's own.
            using (var web = new WebClient()) key = web.DownloadString("http://127.0.0.1:" + port + "/chave-publica.xml");
            return service;
        }

        [Fact]
        public void PublishedReleaseIsVerifiedDownloadedAndInstalled()
        {
            string key, root = Programs.CopyRoot();
            using (var service = Publish(Release(), out key))
            {
                try
                {
                    var latest = UpdatePolicy.Latest();
                    Assert.True((bool)latest["available"]);
                    string token = UpdatePolicy.Text(latest, "authorization");
                    var doc = UpdatePolicy.Verify(token, DateTime.UtcNow, true, key);
                    Assert.True(UpdatePolicy.Newer(doc, UpdatePolicy.InstalledVersion(root), UpdatePolicy.InstalledSequence(root)));
                    // Download leaves a prepared folder holding package.zip and authorization.txt
                    // with the exact token.
                    string prepared = UpdatePolicy.Download(token, doc);
                    Assert.Equal(token, File.ReadAllText(Path.Combine(prepared, "authorization.txt")));
                    UpdateTransaction.Install(root, doc, Path.Combine(prepared, "package.zip"), null);
                }
                finally { service.Kill(); }
            }
            // The package replaced the config and added Novo/leia.txt, the root now records 1.2.0
            // and 5, and no journal is left pending.
            Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(root, "MasterCalculator.Start.exe.config")));
            Assert.Equal("novo", File.ReadAllText(Path.Combine(root, "Novo", "leia.txt")));
            Assert.Equal("1.2.0", UpdatePolicy.InstalledVersion(root));
            Assert.Equal(5, UpdatePolicy.InstalledSequence(root));
            Assert.False(UpdateTransaction.Pending(root));
        }

        [Fact]
        public void TamperedSignatureDatesOrPackageAreRefused()
        {
            string key, release = Release();
            using (var service = Publish(release, out key))
            {
                try
                {
                    string token = UpdatePolicy.Text(UpdatePolicy.Latest(), "authorization");
                    string[] parts = token.Split('.');
                    // The token is two dot-separated parts; the first, base64 JSON, gets its
                    // sequence raised from 5 to 6 and is re-encoded while the second part is kept,
                    // so the signature no longer matches. The Replace depends on the payload
                    // spelling the field exactly as "sequence": 5.
                    string forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Replace("\"sequence\": 5", "\"sequence\": 6"))) + "." + parts[1];
                    Assert.Throws<CryptographicException>(() => UpdatePolicy.Verify(forged, DateTime.UtcNow, true, key));
                    // The product's own key did not sign the stand-in's release.
                    Assert.Throws<CryptographicException>(() => UpdatePolicy.Verify(token, DateTime.UtcNow, true, null));
                    // A verification time two days ahead is refused with InvalidDataException
                    // rather than a signature error.
                    Assert.Throws<InvalidDataException>(() => UpdatePolicy.Verify(token, DateTime.UtcNow.AddDays(2), true, key));
                    var doc = UpdatePolicy.Verify(token, DateTime.UtcNow, true, key);
                    // Replacing the served package after verification makes both the download and
                    // a direct install fail with InvalidDataException against the verified
                    // document.
                    File.WriteAllText(Path.Combine(release, "package.zip"), "trocado");
                    Assert.Throws<InvalidDataException>(() => UpdatePolicy.Download(token, doc));
                    Assert.Throws<InvalidDataException>(() => UpdateTransaction.Install(Programs.CopyRoot(), doc, Path.Combine(release, "package.zip"), null));
                }
                finally { service.Kill(); }
            }
        }

        static Dictionary<string, object> Document(string version, long sequence)
        {
            return new Dictionary<string, object> { { "version", version }, { "sequence", sequence } };
        }

        [Fact]
        public void NewerNeedsAHigherSequenceAndNoLowerVersion()
        {
            // The sequence must be strictly higher: 5 over 4 passes, 5 against 5 fails, and 6
            // fails when its version 1.1.0 is below the installed 1.2.0.
            Assert.True(UpdatePolicy.Newer(Document("1.2.0", 5), "1.2.0", 4));
            Assert.False(UpdatePolicy.Newer(Document("1.2.0", 5), "1.2.0", 5));
            Assert.False(UpdatePolicy.Newer(Document("1.1.0", 6), "1.2.0", 5));
        }

        [Fact]
        public void InterruptedInstallIsRolledBack()
        {
            string root = Programs.CopyRoot(), release = Release(), config = Path.Combine(root, "MasterCalculator.Start.exe.config");
            string before = File.ReadAllText(config);
            // Install is called without Verify here, so the document carries the package's SHA-256
            // as uppercase hex without dashes, as BitConverter gives it.
            var doc = Document("1.2.0", 5); doc["sha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(release, "package.zip")))).Replace("-", "");
            int done = 0;
            // The callback throws on its second call, after one call has gone through, leaving the
            // install half done.
            Assert.Throws<IOException>(() => UpdateTransaction.Install(root, doc, Path.Combine(release, "package.zip"), file => { if (done++ == 1) throw new IOException("interrompida"); }));
            Assert.True(UpdateTransaction.Pending(root));
            // Recover clears the journal and restores the earlier state: the original config, no
            // Novo/leia.txt and version 0.0.0.0.
            UpdateTransaction.Recover(root);
            Assert.False(UpdateTransaction.Pending(root));
            Assert.Equal(before, File.ReadAllText(config));
            Assert.False(File.Exists(Path.Combine(root, "Novo", "leia.txt")));
            Assert.Equal("0.0.0.0", UpdatePolicy.InstalledVersion(root));
        }

        [Fact]
        public void InstallingWhileTheInstallMutexIsHeld()
        {
            Assert.False(UpdatePolicy.Installing());
            using (var held = new ManualResetEvent(false)) using (var release = new ManualResetEvent(false))
            {
                // The mutex is taken on another thread so the test thread does not own it, and
                // released there because ReleaseMutex must run on the owning thread; the two
                // events order taking, checking and releasing.
                var worker = new Thread(() => { using (var mutex = new Mutex(true, "Global\\MasterCalculator.Update.Install")) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); } });
                worker.Start(); held.WaitOne();
                Assert.True(UpdatePolicy.Installing());
                release.Set(); worker.Join();
            }
        }

        [Fact]
        public void UpdaterRefusesArgumentsAndAnUnrecognisedInstallation()
        {
            Assert.Equal(2, Programs.Process(Path.Combine(Programs.Root, "MasterCalculator.Updater.exe"), "--instalar"));
            // Under Mono, Program Files is "" and the expected root is not an installation.
            string[] windows;
            // Recovery keeps its one window open 500 ms and exits with 1.
            Assert.Equal(1, Programs.Run(Path.Combine(Programs.Root, "MasterCalculator.Recovery.exe"), out windows, 500, new[] { "--recover" }));
            Assert.Contains("A atualização não foi concluída.", Assert.Single(windows));
        }
    }
}
