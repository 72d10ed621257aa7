/*
 * Runs built programs through Programs, either as Mono processes or inside an AppDomain that
 * records their windows, and checks exit codes and window texts. Starter tests copy only the
 * starter and its marker into a temporary folder. They put shell scripts under the names of the
 * programs the starter launches, each writing its name and arguments to a file that is read back
 * afterwards. Licence tests expect refusal with exit code 4.
 */
using System;
using System.IO;
using MasterCalculator.Licensing;
using Xunit;

namespace MasterCalculator.Tests
{
    public class StarterTests
    {
        [Fact]
        public void WrongMarkerIsRefused()
        {
            string root = Programs.CopyRoot("MasterCalculator.Start.exe", "MasterCalculator.instalacao");
            // Overwrites the copied marker with different text, which the starter must not
            // recognise.
            File.WriteAllText(Path.Combine(root, "MasterCalculator.instalacao"), "6140b19b-fa47-49f1-9178-0d7e3f80bb64");
            string[] windows;
            Assert.Equal(1, Programs.Run(Path.Combine(root, "MasterCalculator.Start.exe"), out windows));
            Assert.Contains("Instalação MasterCalculator não reconhecida.", Assert.Single(windows));
        }

        // The program started is a script that records its name and arguments.
        static string Started(bool journal)
        {
            string root = Programs.CopyRoot("MasterCalculator.Start.exe", "MasterCalculator.instalacao"), record = Path.Combine(root, "iniciado.txt");
            // A journal file in .master-updates, here holding only "{}", is what makes the starter
            // launch recovery.
            if (journal) { Directory.CreateDirectory(Path.Combine(root, ".master-updates")); File.WriteAllText(Path.Combine(root, ".master-updates", "journal.json"), "{}"); }
            foreach (string name in new[] { "MasterCalculator.exe", "MasterCalculator.Recovery.exe" })
            {
                File.WriteAllText(Path.Combine(root, name), "#!/bin/sh\necho \"$(basename \"$0\") $@\" > \"" + record + "\"\n");
                // An empty host runs chmod directly instead of through mono.
                Programs.Process("/bin/chmod", "+x \"" + Path.Combine(root, name) + "\"", "");
            }
            Assert.Equal(0, Programs.Process(Path.Combine(root, "MasterCalculator.Start.exe")));
            // The script runs apart from the starter, so the record is polled for up to 50 × 100
            // ms, five seconds; if it never appears, ReadAllText throws and the test fails.
            for (int i = 0; i < 50 && !File.Exists(record); i++) System.Threading.Thread.Sleep(100);
            // Trim drops echo's newline and the trailing space left when no arguments are passed.
            return File.ReadAllText(record).Trim();
        }

        [Fact]
        public void JournalStartsRecoveryElseMainProgram()
        {
            Assert.Equal("MasterCalculator.Recovery.exe --recover", Started(true));
            Assert.Equal("MasterCalculator.exe", Started(false));
        }
    }

    public class LicenceProgramTests
    {
        [Fact]
        public void ActivationShowsDeviceRefusalAndCopiesSerial()
        {
            string[] windows;
            // The window is kept open 4000 ms and its "Copiar serial" button is pressed, while
            // licencas.url in the copied root points at servico-licencas.py.
            Assert.Equal(4, Programs.RunWithLicenceService("MasterCalculator.Licenca.exe", out windows, 4000, null, "Copiar serial"));
            // The message names the raw device, while the clipboard holds its display form from
            // Codec.DisplayDevice.
            string window = Assert.Single(windows), serial = Codec.DisplayDevice(Codec.MachineDevice());
            Assert.Contains("Licença não liberada para este PC: o dispositivo " + Codec.MachineDevice() + " não tem licença ativa neste serviço.", window);
            Assert.Contains("Serial copiado ✓", window);
            Assert.Contains("Área de transferência: " + serial, window);
        }

        [Fact]
        public void CheckModeRefusesAndOtherArgumentsAreWrong()
        {
            string exe = Path.Combine(Programs.Root, "MasterCalculator.Licenca.exe");
            Assert.Equal(2, Programs.Process(exe, "--errado"));
            Assert.Equal(4, Programs.Process(exe, "--verificar=calculadora"));
        }

        [Fact]
        public void ForwarderPassesArgumentsAndExitCode()
        {
            // The forwarder hands back the licence program's codes for the same arguments: 4 and
            // 2, as in the test above.
            Assert.Equal(4, Programs.Process(Path.Combine(Programs.Root, "Componentes", "MasterCalculator.Licenca.exe"), "--verificar=calculadora"));
            Assert.Equal(2, Programs.Process(Path.Combine(Programs.Root, "Componentes", "MasterCalculator.Licenca.exe"), "--mostrar"));
            // Alone, without the licence program beside the marker, it reports the program missing.
            string alone = Programs.CopyRoot(Path.Combine("Componentes", "MasterCalculator.Licenca.exe"));
            Assert.Equal(4, Programs.Process(Path.Combine(alone, "Componentes", "MasterCalculator.Licenca.exe")));
            // Any program standing as the licence program has its own exit code handed back.
            File.Copy(Path.Combine(Programs.Root, "MasterCalculator.UpdateIdleCheck.exe"), Path.Combine(alone, "MasterCalculator.Licenca.exe"));
            File.Copy(Path.Combine(Programs.Root, "MasterCalculator.instalacao"), Path.Combine(alone, "MasterCalculator.instalacao"));
            Assert.Equal(0, Programs.Process(Path.Combine(alone, "Componentes", "MasterCalculator.Licenca.exe")));
        }
    }

    public class UpdateIdleCheckTests
    {
        [Fact]
        public void NoProgramOfTheInstallFolderRunning()
        {
            // Under Mono, Program Files is "" and no process runs from it.
            Assert.Equal(0, Programs.Process(Path.Combine(Programs.Root, "MasterCalculator.UpdateIdleCheck.exe")));
        }
    }
}
