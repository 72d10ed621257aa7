using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Mono's drawing library is not safe across threads, and tests share the install mutex and licencas.url: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MasterCalculator.Tests
{
    // Runs a program of the layout as a user starts it: either as its own Mono process, or inside an
    // AppDomain whose base folder is the program's folder, where every window it opens is kept open for
    // a while, its buttons named in "click" are pressed, and it is closed with its texts recorded.
    sealed class Programs : MarshalByRefObject
    {
        public static string Root { get { return Path.Combine(Stubs.Repository, "out", "MasterCalculator"); } }

        // Copies the install root (or only the named files) into a new temporary folder.
        public static string CopyRoot(params string[] files)
        {
            string copy = Path.Combine(Path.GetTempPath(), "mc-" + Guid.NewGuid().ToString("N"));
            foreach (string dir in Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(dir.Replace(Root, copy));
            Directory.CreateDirectory(copy);
            foreach (string file in Directory.GetFiles(Root, "*", SearchOption.AllDirectories))
                if (files.Length == 0 || files.Contains(file.Substring(Root.Length + 1))) File.Copy(file, file.Replace(Root, copy));
            return copy;
        }

        public static int Process(string exe, string arguments = "", string host = "mono")
        {
            using (var process = System.Diagnostics.Process.Start(host == "" ? new ProcessStartInfo(exe, arguments) { UseShellExecute = false } : new ProcessStartInfo(host, "\"" + exe + "\" " + arguments) { UseShellExecute = false }))
            {
                if (!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(exe); }
                return process.ExitCode;
            }
        }

        public static int Run(string exe, out string[] windows, int openMs = 1000, string[] arguments = null, params string[] click)
        {
            var domain = AppDomain.CreateDomain(Path.GetFileName(exe), null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe) });
            try
            {
                var run = (Programs)domain.CreateInstanceFromAndUnwrap(typeof(Programs).Assembly.Location, typeof(Programs).FullName);
                return run.Execute(exe, arguments ?? new string[0], openMs, click, out windows);
            }
            finally { AppDomain.Unload(domain); }
        }

        // Runs a program from a copy of the root whose licencas.url points at a running licence stand-in.
        public static int RunWithLicenceService(string program, out string[] windows, int openMs, string[] arguments, params string[] click)
        {
            int port;
            using (var service = Stubs.Start("servico-licencas.py", out port))
            {
                string root = CopyRoot();
                File.WriteAllText(Path.Combine(root, "licencas.url"), "http://127.0.0.1:" + port + "/");
                try { return Run(Path.Combine(root, program), out windows, openMs, arguments, click); }
                finally { service.Kill(); }
            }
        }

        int Execute(string exe, string[] arguments, int openMs, string[] click, out string[] windows)
        {
            var shown = new List<string>();
            var seen = new Dictionary<Form, Stopwatch>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (!seen.ContainsKey(form)) { seen[form] = Stopwatch.StartNew(); foreach (Button button in Controls(form).OfType<Button>().Where(b => click.Contains(b.Text))) button.PerformClick(); }
                    if (seen[form].ElapsedMilliseconds < openMs) continue;
                    var texts = new List<string> { form.Text };
                    texts.AddRange(Controls(form).Select(c => c.Text));
                    // A message box draws its text itself; it is one of the window's string fields.
                    for (Type type = form.GetType(); type != typeof(Form); type = type.BaseType)
                        texts.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form)));
                    // Only the serial's copy button fills the clipboard; asking an owner that is gone waits long.
                    if (click.Contains("Copiar serial") && Clipboard.ContainsText()) texts.Add("Área de transferência: " + Clipboard.GetText());
                    shown.Add(string.Join("\n", texts.Where(t => !string.IsNullOrEmpty(t))));
                    form.Close();
                }
            };
            timer.Start();
            try { return AppDomain.CurrentDomain.ExecuteAssembly(exe, arguments); }
            finally { timer.Dispose(); windows = shown.ToArray(); }
        }

        static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (Control inner in Controls(child)) yield return inner; }
        }
    }
}
