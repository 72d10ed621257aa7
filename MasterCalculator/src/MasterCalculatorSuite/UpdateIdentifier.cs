/*
 * Checks an updater file the user selected before the hub runs it: its product name must be
 * MasterCalculator and its file version newer than the installed one; its SHA-256 is kept so that
 * Unchanged can refuse a file altered between the check and the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace MasterCalculatorSuite {
    internal sealed class UpdateCandidate {
        internal Version Version;
        internal string Path, Digest;
    }

    internal static class UpdateIdentifier {
        internal static string Hash(string path) {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        internal static UpdateCandidate Inspect(string path, Version installedVersion) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            if (info.ProductName != "MasterCalculator") throw new InvalidDataException("Este arquivo não é um atualizador MasterCalculator.");
            Version version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            if (version <= installedVersion) throw new InvalidDataException("Este atualizador não é mais novo que a versão instalada (" + installedVersion + ").");
            return new UpdateCandidate { Version = version, Path = System.IO.Path.GetFullPath(path), Digest = Hash(path) };
        }

        internal static bool Unchanged(UpdateCandidate candidate) {
            return File.Exists(candidate.Path) && Hash(candidate.Path) == candidate.Digest;
        }
    }
}
