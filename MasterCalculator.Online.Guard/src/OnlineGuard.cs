/*
 * Starts one named module only after a licence status allows it, then keeps a form watching that
 * module's processes until none remain. Main checks the arguments, an update-in-progress flag, a
 * per-module mutex and the licence before it builds a ModuleJob and runs GuardForm. The form
 * rescans the job's windows every 250 ms and queries the licence every 10 s. While blocked, it
 * disables each visible enabled window and records it in a dictionary; once the module is allowed
 * again, it re-enables the recorded windows. When the job reports no processes, it restores the
 * windows and closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using MasterCalculator.Licensing;
using MasterCalculator.Updates;

namespace MeldeZa {
sealed class GuardForm : Form {
 readonly ModuleJob job;
 readonly string module;
 readonly Func<LicenseStatus> query;
 readonly Timer scan = new Timer { Interval = 250 };
 readonly Timer poll = new Timer { Interval = 10000 };
 /// <summary>
 /// Maps each window this form disabled to the process id that owned it at that moment, so
 /// restoring can drop a handle that now belongs to another process.
 /// </summary>
 readonly Dictionary<IntPtr, uint> disabled = new Dictionary<IntPtr, uint>();
 readonly Label explanation = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = "Conferindo autorização..." };
 readonly Button retry = new Button { Text = "Verificar liberação", AutoSize = true }, save = new Button { Text = "Salvar alterações", AutoSize = true }, close = new Button { Text = "Fechar com segurança", AutoSize = true };
 readonly Func<DateTime> deadline;
 readonly PermitClock permitClock = new PermitClock();
 HashSet<int> pids = new HashSet<int>();
 /// <summary>
 /// blocked starts true, so the tool counts as paused until the first check succeeds.
 /// changingWindows stops Scan and Restore from re-entering while ChangeEnabled pumps messages.
 /// </summary>
 bool blocked = true, busy, finished, recovery, changingWindows;
 string message = "Conferindo autorização...";
internal bool IsBlocked { get { return blocked; } }
internal Task CheckNow() { return RefreshLicense(); }
internal void CheckWindows() { Scan(); }
internal GuardForm(ModuleJob job, string module, Func<LicenseStatus> query, Func<DateTime> deadline = null) {
  // When no deadline source is passed, OnlineClient.CurrentDeadline is read on each successful
  // check.
  this.job = job; this.module = module; this.query = query; this.deadline = deadline ?? (() => OnlineClient.CurrentDeadline); Text = "MasterCalculator — Autorização"; ClientSize = new Size(680, 250); MinimumSize = new Size(610, 250); Font = new Font("Segoe UI", 11F); BackColor = Color.FromArgb(240, 247, 248); ForeColor = Color.FromArgb(16, 36, 51); StartPosition = FormStartPosition.CenterScreen; MinimizeBox = true; MaximizeBox = false; ShowInTaskbar = true; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  var icon = new PictureBox { Location = new Point(24, 18), Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.Zoom, TabStop = false };
// If the icon cannot be converted, the picture box just stays empty.
try { icon.BackgroundImage = new Icon(Icon, 32, 32).ToBitmap(); } catch { }
var title = new Label { Text = "MASTER CALCULATOR", AutoSize = false, Width = 520, Height = 20, Left = 62, Top = 18, Font = new Font(Font.FontFamily, 8F, FontStyle.Bold), BackColor = Color.Transparent, ForeColor = ForeColor };
var subtitle = new Label { Text = "Controle de versão e liberação", AutoSize = false, Width = 520, Height = 20, Left = 62, Top = 35, Font = new Font(Font.FontFamily, 8.5F, FontStyle.Regular), BackColor = Color.Transparent, ForeColor = ForeColor };
  explanation.BackColor = Color.FromArgb(240, 247, 248); explanation.Top = 57; explanation.Padding = new Padding(24);
  var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, Padding = new Padding(12) };
  row.Controls.Add(retry); row.Controls.Add(save); row.Controls.Add(close);
  Controls.Add(explanation); Controls.Add(row); Controls.Add(subtitle); Controls.Add(title); Controls.Add(icon);
  retry.Click += async delegate {
    await RefreshLicense();
  };
  save.Click += delegate { SaveWork(); };
  close.Click += delegate { CloseWork(); };
  scan.Tick += delegate { Scan(); };
  poll.Tick += async delegate {
    await RefreshLicense();
  };
  Shown += async delegate {
    scan.Start(); poll.Start(); await RefreshLicense();
  };
  // While the module runs, closing only minimises the form; only Scan sets finished and closes it
  // for real.
  FormClosing += delegate(object sender, FormClosingEventArgs e) {
    if (!finished) { e.Cancel = true; WindowState = FormWindowState.Minimized; }
  };
 }
 async Task RefreshLicense() {
  // A timer tick that lands during a retry click returns here, so two queries never overlap.
  if (busy || finished) return;
  busy = true; retry.Enabled = false;
try {
// The query runs on the thread pool; the code after the await continues on the UI thread.
LicenseStatus current = await Task.Run(query);
bool allowed = current.Valid && ModuleAccess.Allows(current.Ticket, module);
// A valid licence that lacks this module gets its own message instead of the server's text.
message = allowed ? current.Message : (current.Valid ? "Este módulo foi retirado da licença." : current.Message);
if (allowed) {
  // The permit clock gets both wall time and a Stopwatch timestamp; Scan later asks it whether the
  // permit has expired.
  permitClock.Update(deadline(), DateTime.UtcNow, Stopwatch.GetTimestamp());
  SetBlocked(false);
} else SetBlocked(true);
  }
  catch { message = "Não foi possível renovar a autorização. Seus arquivos continuam abertos."; SetBlocked(true); }
  finally { busy = false; retry.Enabled = true; }
 }
 void SetBlocked(bool value) {
  // Focus is taken only when the state flips, so repeated failed checks every 10 s do not keep
  // activating the form.
  bool revealWindow = blocked != value;
  blocked = value;
  if (value) {
    explanation.Text = message + "\n\nNovas ações estão pausadas. Nenhum processo será encerrado à força. Você pode tentar salvar ou solicitar o fechamento normal da ferramenta.";
    if (!Visible) { Show(); WindowState = FormWindowState.Normal; }
    if (revealWindow) Activate();
  } else {
    // Clearing recovery on unblock means dialogs the user opened to save get paused again at the
    // next block.
    recovery = false;
    Restore();
    Hide();
  }
  // Applies the new state at once. When called from inside Scan, this nested Scan returns
  // immediately because changingWindows is set, so the windows change on the next tick.
  Scan();
}
 bool ChangeEnabled(IntPtr window, bool enabled) {
  // EnableWindow runs on a worker thread while the UI keeps pumping messages for up to about one
  // second, so a hung tool cannot freeze this form. Success is judged by reading the window's
  // state afterwards.
  Task<bool> attempt = Task.Run(() => NativeInput.EnableWindow(window, enabled));
  Stopwatch wait = Stopwatch.StartNew();
  while (!attempt.IsCompleted && wait.ElapsedMilliseconds < 1000) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
  return NativeInput.IsWindow(window) && NativeInput.IsWindowEnabled(window) == enabled;
}
 void Scan() {
  if (finished || changingWindows) return;
  changingWindows = true;
try {
// Refreshed on every pass; SaveWork and CloseWork reuse this set.
pids = job.Pids();
// No processes left means the tool exited, so timers stop, windows are restored and the form
// really closes.
if (pids.Count == 0) { finished = true; scan.Stop(); poll.Stop(); Restore(); Close(); return; }
// Expiry is checked only while unblocked. After SetBlocked returns here, the next tick, 250 ms
// later, disables the windows.
if (!blocked && permitClock.Expired(DateTime.UtcNow, Stopwatch.GetTimestamp())) {
  message = "A autorização precisa ser renovada. Seus arquivos permanecem abertos.";
  SetBlocked(true);
  return;
}
if (blocked) {
      foreach (IntPtr window in NativeInput.Windows(pids)) {
        if (!NativeInput.IsWindowVisible(window)) continue;
        if (recovery && NativeInput.RecoveryDialog(window)) continue;
        // Stops the loop if a licence check completing during the message pumping in ChangeEnabled
        // has unblocked the tool.
        if (!blocked) break;
        if (NativeInput.IsWindowEnabled(window)) {
          uint pid; NativeInput.GetWindowThreadProcessId(window, out pid);
          // Recorded before the attempt, so the window is still restored later even if disabling
          // timed out.
          disabled[window] = pid;
          if (!ChangeEnabled(window, false)) message = "O Windows não permitiu pausar esta janela. Feche a ferramenta normalmente e abra novamente pelo painel.";
        }
      }
      // Save is offered only when at least one save command was found for the job's processes.
      save.Enabled = NativeInput.Saves(pids).Count > 0;
    } else RestoreCore();
  } catch { message = "Não foi possível acompanhar a ferramenta. Seus processos foram preservados."; SetBlocked(true); }
  finally { changingWindows = false; }
 }
 void Restore() {
  if (changingWindows) return;
  changingWindows = true;
  try { RestoreCore(); } finally { changingWindows = false; }
}
 void RestoreCore() {
  // Iterates a copy because entries are removed inside the loop.
  foreach (var saved in new List<KeyValuePair<IntPtr, uint>>(disabled)) {
    uint pid; NativeInput.GetWindowThreadProcessId(saved.Key, out pid);
    // An entry is dropped when the handle is gone, its process changed, or re-enabling worked;
    // failed re-enables stay for the next pass.
    if (!NativeInput.IsWindow(saved.Key) || pid != saved.Value || ChangeEnabled(saved.Key, true)) disabled.Remove(saved.Key);
  }
 }
 void SaveWork() {
  // Uses the first save command found and posts its id as WM_COMMAND. Setting recovery keeps any
  // dialog it opens clickable.
  var saves = NativeInput.Saves(pids);
  if (saves.Count == 0) { MessageBox.Show(this, "Esta ferramenta não expõe um comando de salvar identificável. Use o fechamento normal; se ela oferecer salvar, confirme na janela dela.", "MasterCalculator"); return; }
  var command = saves[0];
  if (!NativeInput.Owned(command.Window, pids)) return;
  recovery = true; NativeInput.PostMessage(command.Window, NativeInput.WM_COMMAND, new IntPtr(command.Id), IntPtr.Zero);
 }
 void CloseWork() {
recovery = true;
IntPtr target = IntPtr.Zero;
IntPtr fallback = IntPtr.Zero;
// Picks the unowned visible window of the root process if there is one, else the last unowned one
// seen, else the first visible one. Example: owned dialog A, unowned child-process window B, then
// unowned root window C gives fallback A, then B, then C with a break, so WM_CLOSE goes to C.
foreach (IntPtr window in NativeInput.Windows(pids)) {
  if (!NativeInput.IsWindowVisible(window)) continue;
  if (NativeInput.RecoveryDialog(window)) continue;
  if (fallback == IntPtr.Zero) fallback = window;
  if (NativeInput.HasOwner(window)) continue;
  uint pid; NativeInput.GetWindowThreadProcessId(window, out pid);
  target = window;
  if (pid == job.RootPid) break;
}
if (target == IntPtr.Zero) target = fallback;
if (target != IntPtr.Zero) NativeInput.PostMessage(target, NativeInput.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
} 
 protected override void Dispose(bool disposing) {
  // Disposing stops both timers, re-enables the recorded windows and disposes the job.
  if (disposing) { scan.Dispose(); poll.Dispose(); Restore(); job.Dispose(); }
  base.Dispose(disposing);
 }
}
static class GuardProgram {
 /// <summary>
 /// Unknown module names throw, and Main reports that as exit code 1.
 /// </summary>
 internal static string ModulePath(string module) {
  string root = AppDomain.CurrentDomain.BaseDirectory;
  switch (module) {
case "calculadora": return Path.Combine(root, "Componentes", "Aplicativo", "MasterCalculator.exe");
case "editor": return Path.Combine(root, "Componentes", "Modulos", "Editor", "MasterCalculator.Editor.exe");
case "checksum": return Path.Combine(root, "MasterCalculator.Checksum.exe");
default: throw new ArgumentException("Módulo inválido.");
}
}
 /// <summary>
 /// Exit codes: 2 for bad arguments, 4 for a licence refusal, 1 for any exception, and 0 otherwise,
 /// including an update in progress or an already running guard.
 /// </summary>
 [STAThread] static int Main(string[] args) {
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  try {
if (args.Length != 1 || !ModuleAccess.IsModule(args[0])) return 2;
  string module = args[0];
  if (UpdatePolicy.Installing()) { MessageBox.Show("A MasterCalculator está sendo atualizada. Aguarde a conclusão para abrir ferramentas.", "MasterCalculator"); return 0; }
  // The Local\ name allows one guard per module within the current session.
  using (var mutex = new System.Threading.Mutex(false, @"Local\MasterCalculator.Online.Guard." + module)) {
    bool owner = false;
    try {
      // An abandoned mutex still hands ownership to this process, so a crashed earlier guard does
      // not lock the module out.
      try { owner = mutex.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { owner = true; }
      if (!owner) { MessageBox.Show("Esta ferramenta já está acompanhada pela MeldeZa. Use a barra de tarefas para voltar a ela.", "MasterCalculator"); return 0; }
      LicenseStatus current = OnlineClient.Status(DateTime.UtcNow);
      if (!current.Valid || !ModuleAccess.Allows(current.Ticket, module)) { MessageBox.Show(current.Valid ? "Este módulo não está liberado na licença." : current.Message, "MasterCalculator"); return 4; }
      string path = ModulePath(module);
      if (!File.Exists(path)) throw new FileNotFoundException("Instale a Master completa antes de usar esta atualização online.", path);
      ModuleJob job = new ModuleJob(path, null, module == "editor");
      // Disposing the form after the run also disposes the job.
      using (GuardForm form = new GuardForm(job, module, () => OnlineClient.Status(DateTime.UtcNow))) Application.Run(form);
    } finally { if (owner) mutex.ReleaseMutex(); }
  }
  return 0;
  }
  catch (Exception error) { MessageBox.Show("Não foi possível abrir a ferramenta com acompanhamento de licença.\n" + error.Message, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
 }
}
}
