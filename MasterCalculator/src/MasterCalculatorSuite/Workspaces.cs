/*
 * Protected work: Prepare copies a chosen file into a new folder of the store as a preserved
 * original (backup) and a working copy, and never writes to the chosen file. The recent list, newest
 * first and at most 20, is kept in recentes.txt (one tab-separated line per item). Export copies the
 * working copy to a temporary file beside the destination, checks its SHA-256 against the working
 * copy, keeps a copy of an existing destination and only then puts the new file in its place, so a
 * failed copy leaves the destination intact. ClearRecents empties the list and keeps every file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MasterCalculatorSuite {
    internal sealed class WorkItem {
        internal string Name, Module, Working, Backup;
        public override string ToString() { return Name + " · " + Module + " · " + Working; }
    }

    internal sealed class Workspaces {
        internal static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculator", "Trabalhos"); } }

        private readonly string root;
        private string ListPath { get { return Path.Combine(root, "recentes.txt"); } }

        internal Workspaces(string root) { this.root = root; }

        internal WorkItem Prepare(string source, string module) {
            string folder = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(folder, "original"));
            WorkItem item = new WorkItem { Name = Path.GetFileName(source), Module = module, Backup = Path.Combine(folder, "original", Path.GetFileName(source)), Working = Path.Combine(folder, Path.GetFileName(source)) };
            File.Copy(source, item.Backup);
            File.Copy(source, item.Working);
            List<WorkItem> items = Recent();
            items.Insert(0, item);
            File.WriteAllLines(ListPath, items.Take(20).Select(i => string.Join("\t", i.Name, i.Module, i.Working, i.Backup)));
            return item;
        }

        internal List<WorkItem> Recent() {
            if (!File.Exists(ListPath)) return new List<WorkItem>();
            return File.ReadAllLines(ListPath).Select(line => line.Split('\t')).Where(parts => parts.Length == 4)
                .Select(parts => new WorkItem { Name = parts[0], Module = parts[1], Working = parts[2], Backup = parts[3] }).Take(20).ToList();
        }

        internal void Export(WorkItem item, string destination) {
            string temporary = destination + ".exportando";
            try {
                File.Copy(item.Working, temporary, true);
                if (UpdateIdentifier.Hash(temporary) != UpdateIdentifier.Hash(item.Working)) throw new IOException("A cópia exportada não confere com a cópia de trabalho.");
                if (File.Exists(destination)) File.Replace(temporary, destination, destination + ".anterior");
                else File.Move(temporary, destination);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        internal void ClearRecents() {
            if (File.Exists(ListPath)) File.Delete(ListPath);
        }
    }
}
