/*
 * A tool module of the hub: its program and dependency files relative to the install root, the
 * process the hub last started for it, and its status. CheckAvailability returns the first file that
 * is missing ("AUSENTE"), damaged ("INVÁLIDO": empty, or a program or library without the "MZ"
 * header) or unreadable (the error's state), or null when all are in place; the quick form used for
 * the status labels only checks that the files exist.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MasterCalculatorSuite {
    internal sealed class FileInspection {
        internal string RelativePath, State, Error;
    }

    internal sealed class Module {
        internal string Id, Name, Subtitle, Description, RelativePath, LicenseModule, LastError;
        internal string[] Dependencies = new string[0];
        internal DateTime LaunchTime = DateTime.MinValue;
        internal Process Process;

        internal bool IsRunning {
            get { try { return Process != null && !Process.HasExited; } catch (InvalidOperationException) { return false; } }
        }

        internal string Status(string root) {
            if (IsRunning) return "Em execução";
            FileInspection problem = CheckAvailability(root, false);
            if (problem == null) return LastError == null ? "Disponível" : "Falha ao abrir: " + LastError;
            return problem.State == "AUSENTE" ? "Componente ausente" : problem.State == "INVÁLIDO" ? "Componente danificado" : "Componente indisponível";
        }

        internal FileInspection CheckAvailability(string root, bool readContents) {
            string[] files = new string[Dependencies.Length + 1];
            files[0] = RelativePath; Dependencies.CopyTo(files, 1);
            foreach (string file in files) {
                string path = Path.Combine(root, file);
                if (!File.Exists(path)) return new FileInspection { RelativePath = file, State = "AUSENTE", Error = "Arquivo não encontrado." };
                if (!readContents) continue;
                try {
                    using (FileStream stream = File.OpenRead(path)) {
                        bool program = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
                        if (stream.Length == 0 || (program && (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')))
                            return new FileInspection { RelativePath = file, State = "INVÁLIDO", Error = "Arquivo vazio ou corrompido." };
                    }
                } catch (Exception error) {
                    return new FileInspection { RelativePath = file, State = "INACESSÍVEL", Error = error.Message };
                }
            }
            return null;
        }
    }
}
