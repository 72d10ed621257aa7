/*
 * Shows this PC's serial in a read-only box with a copy button and checks the license service.
 * Every check goes through RefreshLicense: on first show, on the retry button, and every 15
 * seconds after the first check ends. Each check runs the status query off the UI thread and shows
 * the returned message. When the license is valid, the dialog either closes with OK or, in view
 * mode, stays open and lists the active tools and the expiry. Closing the form stops and disposes
 * the timer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MasterCalculator.Licensing;

namespace MeldeZa
{
    internal sealed class Activation : Form
    {
        readonly Label status = new Label{ Dock = DockStyle.Fill, Padding = new Padding(24), Text = "Conectando ao serviço de licenças..." };
        readonly Button retry = new Button{ Text = "Verificar liberação", Height = 44, Dock = DockStyle.Bottom, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 119, 255), ForeColor = Color.White };
        readonly Timer timer = new Timer{ Interval = 15000 };
        bool busy;
        readonly bool view;

        internal Activation(bool view = false, bool preview = false)
        {
            this.view = view;
            Text = "MasterCalculator — Licença deste PC";
            Width = 740; Height = 470; MinimumSize = new Size(650, 440);
            StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 11);
            BackColor = Color.FromArgb(3, 6, 12); ForeColor = Color.FromArgb(238, 242, 247);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Padding = new Padding(24); AutoScaleMode = AutoScaleMode.Dpi;
            Label title = new Label{ Text = "Licença deste PC", Font = new Font("Segoe UI", 23, FontStyle.Bold), Dock = DockStyle.Top, Height = 60 };
            Label sub = new Label{ Text = "MASTER CALCULATOR  /  SEU ACESSO, SUAS FERRAMENTAS", Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(0, 119, 255), Dock = DockStyle.Top, Height = 30 };
            TextBox serial = new TextBox{ Text = OnlineClient.DeviceSerial, ReadOnly = true, Dock = DockStyle.Top, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 13),
                BackColor = Color.FromArgb(12, 19, 30), ForeColor = Color.FromArgb(238, 242, 247) };
            Button copy = new Button{ Text = "Copiar serial", Dock = DockStyle.Top, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(13, 49, 80) };
            copy.FlatAppearance.BorderSize = 0;
            copy.Click += delegate { try { Clipboard.SetText(serial.Text); copy.Text = "Serial copiado ✓"; } catch { copy.Text = "Tente copiar novamente"; } };
            status.BackColor = Color.FromArgb(12, 19, 30); status.ForeColor = Color.FromArgb(238, 242, 247); status.Padding = new Padding(24); status.Font = new Font("Segoe UI", 12);
            retry.FlatAppearance.BorderSize = 0;
            // Docking is laid out from the last added control first, so title sits topmost,
            // followed by sub, serial, copy and the spacer panel. Retry sits at the bottom, and
            // status fills the space that remains.
            Controls.Add(status); Controls.Add(retry); Controls.Add(new Panel{ Dock = DockStyle.Top, Height = 16 }); Controls.Add(copy);
            Controls.Add(serial); Controls.Add(sub); Controls.Add(title);
            retry.Click += async delegate { await RefreshLicense(); };
            // In preview mode nothing checks automatically. Otherwise the timer only starts after
            // the first check finishes, and is skipped if the form was disposed in the meantime.
            if (!preview) Shown += async delegate { await RefreshLicense(); if (!IsDisposed) timer.Start(); };
            timer.Tick += async delegate { await RefreshLicense(); };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }

        async System.Threading.Tasks.Task RefreshLicense()
        {
            // The busy flag stops a timer tick or a button click from starting a second request
            // while one is still running.
            if (busy || IsDisposed) return;
            busy = true; retry.Enabled = false;
            try
            {
                // The await resumes on the UI thread, so the controls below can be updated
                // directly.
                LicenseStatus current = await System.Threading.Tasks.Task.Run(() => OnlineClient.Status(DateTime.UtcNow));
                // The form may have been disposed while the request was running.
                if (IsDisposed) return;
                status.Text = current.Message;
                if (current.Valid)
                {
                    if (view)
                    {
                        status.Text = "●  ACESSO ATIVO\n\nFerramentas liberadas\n" + current.Ticket.ModulesText + "\n\nValidade: " + current.Ticket.ExpiryText;
                        retry.Text = "Atualizar situação";
                    }
                    else
                    {
                        // Setting DialogResult on the modal form ends ShowDialog with OK, which
                        // Main turns into exit code 0.
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                }
            }
            finally
            {
                // The finally block re-enables retry even when the status query throws.
                busy = false;
                if (!IsDisposed) retry.Enabled = true;
            }
        }
    }
}
