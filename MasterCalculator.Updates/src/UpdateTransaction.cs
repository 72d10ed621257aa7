/*
 * Replaces the installed files with a package's under a journal (root/.master-updates/journal.json,
 * which the starter also looks for). The package is unpacked into a staging folder first; the journal
 * lists the files that are replaced and those that are new, and each old file is moved into a backup
 * folder before the new one takes its place. Once every file is in place the journal is removed, the
 * version and sequence are recorded and the old files deleted. Recover undoes an install that stopped
 * midway: it puts the backed-up files back, deletes the new ones and removes the journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;

namespace MasterCalculator.Updates
{
    public static class UpdateTransaction
    {
        static string Work(string root, string name) { return Path.Combine(root, ".master-updates", name); }

        public static bool Pending(string root)
        {
            return File.Exists(Work(root, "journal.json"));
        }

        static void Write(string file, object value)
        {
            File.WriteAllText(file + ".tmp", new JavaScriptSerializer().Serialize(value));
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        }

        static void Clean(string root)
        {
            foreach (string name in new[] { "staging", "backup" })
                if (Directory.Exists(Work(root, name))) Directory.Delete(Work(root, name), true);
        }

        public static void Install(string root, Dictionary<string, object> doc, string packageZip, Action<string> progress)
        {
            if (!string.Equals(UpdatePolicy.Sha256(packageZip), UpdatePolicy.Text(doc, "sha256"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O pacote não confere com a publicação.");
            string staging = Work(root, "staging"), backup = Work(root, "backup");
            Clean(root);
            ZipFile.ExtractToDirectory(packageZip, staging);
            var files = Directory.GetFiles(staging, "*", SearchOption.AllDirectories).Select(f => f.Substring(staging.Length + 1)).ToList();
            var replaced = files.Where(f => File.Exists(Path.Combine(root, f))).ToList();
            Write(Work(root, "journal.json"), new Dictionary<string, object> { { "replaced", replaced }, { "created", files.Except(replaced).ToList() } });
            foreach (string file in files)
            {
                if (progress != null) progress(file);
                string target = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, file)));
                    File.Move(target, Path.Combine(backup, file));
                }
                File.Move(Path.Combine(staging, file), target);
            }
            File.Delete(Work(root, "journal.json"));
            Write(Work(root, "installed.json"), new Dictionary<string, object> { { "version", UpdatePolicy.Text(doc, "version") }, { "sequence", UpdatePolicy.Number(doc, "sequence") } });
            Clean(root);
        }

        public static void Recover(string root)
        {
            if (!Pending(root)) return;
            var journal = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Work(root, "journal.json")));
            foreach (string file in (object[])journal["replaced"])
            {
                string saved = Path.Combine(Work(root, "backup"), file), target = Path.Combine(root, file);
                if (!File.Exists(saved)) continue;
                if (File.Exists(target)) File.Delete(target);
                File.Move(saved, target);
            }
            foreach (string file in (object[])journal["created"])
                if (File.Exists(Path.Combine(root, file))) File.Delete(Path.Combine(root, file));
            File.Delete(Work(root, "journal.json"));
            Clean(root);
        }
    }
}
