/*
 * Exercises the online guard program and the MeldeZa helpers it uses. The tests cover exit codes
 * for a refused licence and for wrong arguments, the refusal while an update holds the global
 * install mutex, tracking of processes started from a module's folder, and the permit clock. The
 * process tests run real Mono or shell programs and wait for them, so they depend on timing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MeldeZa;
using Xunit;

namespace MasterCalculator.Tests
{
    public class GuardTests
    {
        static string Guard(string root) { return Path.Combine(root, "MasterCalculator.Online.Guard.exe"); }

        [Fact]
        public void RefusedLicenceIsShownAndEndsWith4()
        {
            string[] windows;
            // Exit code 4 marks the refusal, and the window text must carry the service's refusal
            // message.
            Assert.Equal(4, Programs.RunWithLicenceService("MasterCalculator.Online.Guard.exe", out windows, 300, new[] { "calculadora" }));
            Assert.Contains("não tem licença ativa neste serviço.", Assert.Single(windows));
        }

        [Fact]
        public void WrongArgumentsEndWith2()
        {
            // An unknown module name ends with 2, and so does an extra argument.
            Assert.Equal(2, Programs.Process(Guard(Programs.Root), "planilha"));
            Assert.Equal(2, Programs.Process(Guard(Programs.Root), "editor calculadora"));
        }

        [Fact]
        public void RefusesToOpenDuringAnUpdateInstall()
        {
            using (var held = new ManualResetEvent(false)) using (var release = new ManualResetEvent(false))
            {
                // The worker thread owns the named mutex for the whole guard run. held signals
                // once the mutex is taken, and release lets the same owning thread give it back,
                // as a Mutex requires.
                var worker = new Thread(() => { using (var mutex = new Mutex(true, "Global\\MasterCalculator.Update.Install")) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); } });
                worker.Start(); held.WaitOne();
                string[] windows;
                // The guard runs from a copied root and ends with 0 after only showing the update
                // message.
                try { Assert.Equal(0, Programs.Run(Guard(Programs.CopyRoot()), out windows, 300, new[] { "editor" })); }
                finally { release.Set(); worker.Join(); }
                Assert.Contains("A MasterCalculator está sendo atualizada.", Assert.Single(windows));
            }
        }

        // A module folder whose program starts a second program of the same folder and ends first.
        static string Module()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // sleep serves as the program the script starts in the background for 3 seconds, while
            // the script itself ends after 1.
            File.Copy("/bin/sleep", Path.Combine(folder, "ferramenta"));
            File.WriteAllText(Path.Combine(folder, "iniciar"), "#!/bin/sh\n\"$(dirname \"$0\")/ferramenta\" 3 &\nsleep 1\n");
            Programs.Process("/bin/chmod", "+x \"" + Path.Combine(folder, "iniciar") + "\"", "");
            return Path.Combine(folder, "iniciar");
        }

        [Fact]
        public void ModuleJobFollowsTheProcessesOfTheModuleFolder()
        {
            // With true, the job still lists the process the root left running from the module
            // folder. With false, nothing is listed once the root ends.
            using (var job = new ModuleJob(Module(), null, true))
            {
                Assert.Contains(job.RootPid, job.Pids());
                using (var root = Process.GetProcessById(job.RootPid)) root.WaitForExit();
                int handedOn = Assert.Single(job.Pids());
                Assert.NotEqual(job.RootPid, handedOn);
                // The guard rescans until the handed-on program has ended too.
                for (int i = 0; i < 100 && job.Pids().Count > 0; i++) Thread.Sleep(100);
                Assert.Empty(job.Pids());
            }
            using (var job = new ModuleJob(Module(), null, false))
            {
                using (var root = Process.GetProcessById(job.RootPid)) root.WaitForExit();
                Assert.Empty(job.Pids());
            }
        }

        [Fact]
        public void PermitExpiresByWallClockOrMeasuredTime()
        {
            var clock = new PermitClock();
            DateTime now = DateTime.UtcNow; long start = Stopwatch.GetTimestamp(), minute = Stopwatch.Frequency * 60;
            // A new clock that has never been updated counts as expired.
            Assert.True(clock.Expired(now, start));
            clock.Update(now.AddMinutes(10), now, start);
            Assert.False(clock.Expired(now.AddMinutes(5), start + 5 * minute));
            Assert.True(clock.Expired(now.AddMinutes(11), start + 5 * minute));
            // Moving the clock back does not extend the permit.
            Assert.True(clock.Expired(now.AddHours(-1), start + 11 * minute));
        }
    }
}
