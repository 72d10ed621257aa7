/*
 * Builds a sidebar-and-content window whose pages are rebuilt in code from the current
 * Preferences, and starts three tool modules through a guard executable once a licence gate
 * passes. Rebuild disposes every control, then calls BuildShell and ShowPage. ShowPage empties the
 * shared content panel, marks the active sidebar button and calls one page builder chosen by id.
 * Module cards register their status labels in a shared list, and a 750 ms timer refreshes that
 * list through UpdateStatuses, which also releases processes that have exited. Slow work such as
 * preparing or exporting files, connection tests and updater checks goes through Background, which
 * runs one operation at a time on the thread pool and hands the result back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MasterCalculatorSuite {
    /// <summary>
    /// The main window. All page state lives in the fields below and in locals captured by the
    /// click handlers of each page, so a page loses any unsaved input whenever ShowPage or Rebuild
    /// recreates it.
    /// </summary>
    internal sealed class Hub : Form {
        /// <summary>
        /// Module definitions keyed by id ("calculadora", "editor", "checksum"). ShowPage sends any
        /// page id it does not recognise here, so only these ids are valid page ids besides the
        /// fixed pages.
        /// </summary>
        private readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();
        /// <summary>
        /// Sidebar buttons keyed by page id. Rebuild clears this map before BuildShell refills it,
        /// because AddNav's Dictionary.Add throws on a duplicate key.
        /// </summary>
        private readonly Dictionary<string, RoundButton> navigation = new Dictionary<string, RoundButton>();
        /// <summary>
        /// Status labels on the current page, paired with their modules. ShowPage clears the list
        /// before building a page, so the timer only updates labels that are still visible.
        /// </summary>
        private readonly List<KeyValuePair<Module, Label>> statuses = new List<KeyValuePair<Module, Label>>();
        /// <summary>
        /// Created once and kept for the life of the form. Rebuild detaches it before disposing the
        /// other controls, and ShowPage disposes only its children.
        /// </summary>
        private readonly Panel content = new BufferedPanel();
        /// <summary>
        /// A Windows Forms timer, so its ticks run on the UI thread and can touch controls and
        /// module state without locking.
        /// </summary>
        private readonly System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer();
        /// <summary>
        /// Images this form owns and disposes in Dispose.
        /// </summary>
        private readonly List<Image> images = new List<Image>();
        /// <summary>
        /// The install directory. Module paths, the icon, the logo and the licence tool's working
        /// directory are all resolved against it.
        /// </summary>
        private readonly string root;
        internal Preferences Preferences;
        /// <summary>
        /// When false, Apply and Restore change settings in memory only and write nothing to
        /// Preferences.FilePath.
        /// </summary>
        private readonly bool persist;
        /// <summary>
        /// Id of the page on screen. The file-preparation callback reads it to refresh the files
        /// page only if the user is still on that page.
        /// </summary>
        private string page = "inicio";
        /// <summary>
        /// Re-entrancy guard for Rebuild. A nested call while a rebuild is running returns at once.
        /// </summary>
        private bool building;
        private Image artwork;
        private Icon ownedIcon;
        /// <summary>
        /// True while a Background operation is pending. It is set on the UI thread and cleared in
        /// the UI-thread callback, and the utility pages read it to ignore clicks.
        /// </summary>
        private bool utilityBusy;

        /// <summary>
        /// Native DWM call used in OnHandleCreated to set a window attribute on the title bar.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Normal constructor. It loads preferences from the user file and saves later changes back
        /// to it.
        /// </summary>
        internal Hub(string directory) : this(directory, Preferences.Load(Preferences.FilePath), true) { }

        /// <summary>
        /// The save flag becomes persist. Passing false lets a caller supply preferences without
        /// ever writing the settings file.
        /// </summary>
        internal Hub(string directory, Preferences preferences, bool save) {
            Preferences = preferences;
            persist = save;
            // Apply runs before any Theme colour or FontSize is read below, the same order Rebuild
            // uses.
            Preferences.Apply();
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            root = directory;
            // The initial client size of 1140×720 and the minimum of 1010×680 can exceed a small
            // screen. OnLoad clamps both to the working area.
            Text = "MasterCalculator"; BackColor = Theme.Background; ForeColor = Theme.Text; Font = new Font("Segoe UI", Preferences.FontSize); StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1140, 720); MinimumSize = new Size(1010, 680);
            AutoScaleMode = AutoScaleMode.Font;
            // RelativePath and Dependencies are relative to root. Launch combines root with
            // RelativePath, and CheckAvailability receives root to check the files.
            modules.Add("calculadora", new Module { Id = "calculadora", Name = "Calculadora", Subtitle = "Diagnóstico e soluções", Description = "Acesse suas ferramentas de diagnóstico em um só lugar.", RelativePath = Path.Combine("Componentes", "Aplicativo", "MasterCalculator.exe"),
                Dependencies = new string[] { Path.Combine("Componentes", "Aplicativo", "AlfaCalculadora.exe"), Path.Combine("Componentes", "Aplicativo", "MasterCalculator.Appearance.dll") } });
            modules.Add("editor", new Module { Id = "editor", Name = "Editor", Subtitle = "Arquivos e edição", Description = "Abra o editor e continue trabalhando com seus arquivos.", RelativePath = Path.Combine("Componentes", "Modulos", "Editor", "MasterCalculator.Editor.exe"),
                Dependencies = new string[] { Path.Combine("Componentes", "Modulos", "Editor", "EditorLocal.exe"), Path.Combine("Componentes", "Modulos", "Editor", "RemoChips.exe"), Path.Combine("Componentes", "Modulos", "Editor", "MasterCalculator.Licensing.dll") } });
            // Only this module sets LicenseModule. Launch passes LicenseModule ?? id to the
            // licence gate, so the other two are checked under their own ids.
            modules.Add("checksum", new Module { Id = "checksum", Name = "Checksum", Subtitle = "Verificação e correção", Description = "Verifique e corrija os checksums dos seus arquivos.", RelativePath = "MasterCalculator.Checksum.exe", LicenseModule = "checksum",
                Dependencies = new string[] { "MasterCalculator.Licensing.dll", Path.Combine("Componentes", "Modulos", "Checksum", "FTAG", "F.exe"), Path.Combine("Componentes", "Modulos", "Checksum", "FTAG", "KSCktrl.dll"), Path.Combine("Componentes", "Modulos", "Checksum", "FTAG", "VehicleList.s3db") } });
            // LoadImages must run before Rebuild because BuildShell and BuildHome read artwork.
            // The timer starts last, so its first refresh happens after the first page exists.
            LoadImages(); Rebuild("inicio"); monitor.Interval = 750; monitor.Tick += delegate { UpdateStatuses(); }; monitor.Start();
        }

        /// <summary>
        /// Fits the window to the screen it opens on before it is shown.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // MinimumSize is shrunk first. Otherwise Windows would enforce the old minimum when
            // Size is clamped on the next line. Example: a working area of 1366×650 gives a
            // minimum of 1010×650.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
            // Centres the clamped window in the working area. With a working area 1366 wide and a
            // window 1140 wide, Left = area.Left + 113.
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            // Maximizing after centring leaves the restored bounds centred when the user
            // un-maximizes.
            if (Preferences.Maximized) WindowState = FormWindowState.Maximized;
        }

        /// <summary>
        /// Requests a title-bar attribute from DWM as soon as the native handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                int enabled = 1;
                // Attribute 20 is tried first. Attribute 19 is tried only if that call returns a
                // nonzero HRESULT.
                int result = DwmSetWindowAttribute(Handle, 20, ref enabled, sizeof(int));
                if (result != 0) DwmSetWindowAttribute(Handle, 19, ref enabled, sizeof(int));
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
        }

        /// <summary>
        /// Loads the optional window icon and logo from the install folder. A missing file is
        /// skipped silently, and a file that fails to load is logged and skipped.
        /// </summary>
        private void LoadImages() {
            string iconPath = Path.Combine(root, "Componentes", "Aplicativo", "MasterCalculator.ico");
            if (File.Exists(iconPath)) {
                // The icon is kept in ownedIcon so Dispose can free it.
                try { ownedIcon = new Icon(iconPath); Icon = ownedIcon; } catch (Exception error) { Program.Log("Ícone: " + error.Message); }
            }
            string logo = Path.Combine(root, "visual", "MasterCalculator-logo.png");
            if (File.Exists(logo)) {
                // The logo is copied into a new Bitmap and the loaded image is disposed at once,
                // which releases the lock Image.FromFile keeps on the file. The copy is added to
                // images for disposal.
                try { using (Image loaded = Image.FromFile(logo)) artwork = new Bitmap(loaded); images.Add(artwork); } catch (Exception error) { Program.Log("Imagem: " + error.Message); }
            }
        }

        /// <summary>
        /// Picks one of three translations by Preferences.Language. Any value other than "en" or
        /// "es", including null, gives the Portuguese text.
        /// </summary>
        internal string T(string pt, string en, string es) {
            return Preferences.Language == "en" ? en : Preferences.Language == "es" ? es : pt;
        }

        private string ModuleName(string id) {
            // Any id other than "calculadora" or "editor" is shown as "Checksum".
            return id == "calculadora" ? T("Calculadora", "Calculator", "Calculadora") : id == "editor" ? T("Editor", "Editor", "Editor") : "Checksum";
        }

        private string Subtitle(string id) {
            return id == "calculadora" ? T("Diagnóstico e soluções", "Diagnostics and solutions", "Diagnóstico y soluciones") : id == "editor" ? T("Arquivos e edição", "Files and editing", "Archivos y edición") : T("Verificação e correção", "Verification and correction", "Verificación y corrección");
        }

        /// <summary>
        /// Translates the Portuguese status string from Module.Status. An unrecognised status keeps
        /// its original text in Portuguese, but reads "Unable to open" in English or Spanish.
        /// </summary>
        private string StatusText(Module module) {
            string status = module.Status(root);
            switch (status) {
                case "Disponível": return T(status, "Available", "Disponible");
                case "Em execução": return T(status, "Running", "En ejecución");
                case "Componente ausente": return T(status, "Missing component", "Componente ausente");
                case "Componente danificado": return T(status, "Damaged component", "Componente dañado");
                case "Componente indisponível": return T(status, "Component unavailable", "Componente no disponible");
                default: return T(status, "Unable to open", "No se pudo abrir");
            }
        }

        /// <summary>
        /// Rebuilds the whole window after a change of language, text size or colours, then shows
        /// page id.
        /// </summary>
        internal void Rebuild(string id) {
            if (building) { return; }
            building = true;
            SuspendLayout();
            try {
                // Detaching content first keeps the long-lived panel out of the disposal loop on
                // the next line.
                Controls.Remove(content);
                // The controls are copied into a list first, because disposing a control removes
                // it from Controls and would break a live enumeration.
                foreach (Control control in new List<Control>(GetControls(Controls))) control.Dispose();
                navigation.Clear();
                // Applies the new preferences before the theme values and font are read on the
                // next line.
                Preferences.Apply();
                BackColor = Theme.Background; ForeColor = Theme.Text; Font = new Font("Segoe UI", Preferences.FontSize);
                BuildShell(); ShowPage(id);
            } finally {
                ResumeLayout(true);
                building = false;
                Invalidate(true);
            }
        }

        /// <summary>
        /// Creates a top-docked label whose font tracks the text-size setting. The base size is
        /// shifted by FontSize − 10, so with FontSize 12 a size of 10 becomes 12 pt and 25 becomes
        /// 27 pt.
        /// </summary>
        private Label LabelAt(string text, float size, Color color, int height, bool bold) {
            return new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size + (Preferences.FontSize - 10), bold ? FontStyle.Bold : FontStyle.Regular), Height = height, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, Dock = DockStyle.Top };
        }

        /// <summary>
        /// Builds the right-hand sidebar, with brand, navigation and footer, and attaches content
        /// and the sidebar to the form.
        /// </summary>
        private void BuildShell() {
            BufferedPanel side = new BufferedPanel { Dock = DockStyle.Right, Width = 220, BackColor = Theme.Sidebar, Padding = new Padding(18, 22, 18, 18) };
            BufferedPanel brand = new BufferedPanel { Dock = DockStyle.Top, Height = 92 };
            // The BrandMark is placed only when the logo loaded. Otherwise a bold text label
            // stands in for it.
            if (artwork != null) {
                BrandMark logo = new BrandMark { Location = new Point(0, 0), Size = new Size(184, 62) };
                brand.Controls.Add(logo);
            }
            else brand.Controls.Add(new Label { Text = "MasterCalculator", ForeColor = Theme.Blue, Font = new Font("Segoe UI", 17, FontStyle.Bold), AutoSize = true, Location = new Point(4, 8) });
            brand.Controls.Add(new Label { Text = T("SEU CENTRO DE FERRAMENTAS", "YOUR TOOL CENTER", "TU CENTRO DE HERRAMIENTAS"), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 7.5F), AutoSize = true, Location = new Point(5, 66) });

            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Sidebar };
            AddNav(nav, "inicio", T("Início", "Home", "Inicio"));
            AddNav(nav, "configuracoes", T("Configurações", "Settings", "Configuración"));
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 118 };
            RoundButton license = new RoundButton { Dock = DockStyle.Top, Text = T("Licença deste PC", "This PC’s license", "Licencia de este PC"), Height = 43 };
            license.Click += delegate {
                // Starts the licence tool from the hub's own base directory with the "--mostrar"
                // argument and root as its working directory. Any start failure is shown in a
                // message box.
                try { Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterCalculator.Licenca.exe"), "--mostrar") { UseShellExecute = true, WorkingDirectory = root }); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); }
            };
            // Shows the version from InstalledVersion above the tagline.
            footer.Controls.Add(new Label { Dock = DockStyle.Bottom, Height = 61, Text = "v" + InstalledVersion + "\n" + T("MASTERCALCULATOR\nSeu trabalho, conectado.", "MASTERCALCULATOR\nYour work, connected.", "MASTERCALCULATOR\nTu trabajo, conectado."), ForeColor = Theme.Muted, Font = new Font("Segoe UI", 8), TextAlign = ContentAlignment.BottomLeft });
            footer.Controls.Add(license);
            // Docking follows reverse z-order, so brand, which is added last, takes the top first,
            // footer the bottom, and nav fills the rest.
            side.Controls.Add(nav); side.Controls.Add(footer); side.Controls.Add(brand);
            content.Dock = DockStyle.Fill; content.Padding = new Padding(30, 24, 30, 24); content.BackColor = Theme.Background;
            // content is added before side so that side docks right first and content fills what
            // remains.
            Controls.Add(content); Controls.Add(side);
        }

        /// <summary>
        /// Adds one sidebar button that opens page id and records it in navigation so ShowPage can
        /// highlight it.
        /// </summary>
        private void AddNav(FlowLayoutPanel host, string id, string text) {
            RoundButton button = new RoundButton { Text = text, Width = 184, Height = 46, Margin = new Padding(0, 0, 0, 10), BackColor = Theme.Sidebar, AccessibleName = text, ForeColor = Theme.Text };
            button.Click += delegate { ShowPage(id); };
            host.Controls.Add(button);
            navigation.Add(id, button);
        }

        /// <summary>
        /// Replaces the content panel's children with the page for id, highlights the matching
        /// sidebar button and refreshes status labels right away.
        /// </summary>
        private void ShowPage(string id) {
            content.SuspendLayout();
            // statuses is cleared here because the page builders below add the labels of the new
            // page to it.
            page = id; statuses.Clear();
            // Children are removed and disposed one at a time from index 0 until the collection is
            // empty.
            while (content.Controls.Count > 0) { Control control = content.Controls[0]; content.Controls.Remove(control); control.Dispose(); }
            // Only "inicio" and "configuracoes" have sidebar buttons. The files, diagnostics and
            // updates pages leave every button inactive.
            foreach (KeyValuePair<string, RoundButton> item in navigation) { item.Value.Active = item.Key == id; item.Value.Invalidate(); }
            if (id == "inicio") BuildHome();
            else if (id == "configuracoes") BuildSettings();
            else if (id == "arquivos") BuildFiles();
            else if (id == "diagnostico") BuildDiagnostics();
            else if (id == "atualizacao") BuildUpdates();
            else BuildModulePage(modules[id]);
            content.ResumeLayout(true);
            content.Invalidate(true);
            // Fills the new status labels now rather than up to 750 ms later, and replaces the
            // untranslated text that BuildModulePage puts there.
            UpdateStatuses();
        }

        /// <summary>
        /// Builds a 120-px page header. Labels are added bottom, then title, then eyebrow, so the
        /// eyebrow docks at the very top and the title sits just below it.
        /// </summary>
        private Panel Header(string eyebrow, string title, string subtitle) {
            Panel panel = new Panel { Dock = DockStyle.Top, Height = 120 };
            Label sub = LabelAt(subtitle, 10, Theme.Muted, 38, false); sub.Dock = DockStyle.Bottom;
            Label main = LabelAt(title, 25, Theme.Text, 49, true); main.Dock = DockStyle.Top;
            Label small = LabelAt(eyebrow, 8, Theme.Blue, 24, true);
            panel.Controls.Add(sub); panel.Controls.Add(main); panel.Controls.Add(small);
            return panel;
        }

        /// <summary>
        /// Builds the home page: a banner, three module cards, a note and shortcut buttons, all
        /// placed by hand in the board's Layout handler.
        /// </summary>
        private void BuildHome() {
            Panel header = Header("MASTERCALCULATOR", T("Seu laboratório digital", "Your digital laboratory", "Tu laboratorio digital"), T("Escolha uma ferramenta e continue seu trabalho.", "Choose a tool and continue your work.", "Elige una herramienta y continúa tu trabajo."));
            BufferedPanel board = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            Surface hero = new Surface { Artwork = artwork };
            Label caption = LabelAt(T("Tudo pronto para começar.", "Ready to get started.", "Todo listo para empezar."), 18, Theme.Text, 52, true);
            caption.Dock = DockStyle.None; caption.Location = new Point(24, 17);
            Label text = LabelAt(T("Suas ferramentas, no seu ritmo.", "Your tools, at your pace.", "Tus herramientas, a tu ritmo."), 10, Theme.Muted, 42, false);
            text.Dock = DockStyle.None; text.Location = new Point(25, 72);
            hero.Controls.Add(caption); hero.Controls.Add(text); board.Controls.Add(hero);
            Surface[] cards = new Surface[] { ModuleCard(modules["calculadora"], 0), ModuleCard(modules["editor"], 1), ModuleCard(modules["checksum"], 2) };
            foreach (Surface card in cards) { card.Dock = DockStyle.None; board.Controls.Add(card); }
            Label note = LabelAt(T("Cada ferramenta mantém sua própria janela. Alterne entre elas quando quiser.", "Each tool keeps its own window. Switch between them whenever you like.", "Cada herramienta tiene su propia ventana. Cambia entre ellas cuando quieras."), 9, Theme.Muted, 48, false);
            note.Dock = DockStyle.None; board.Controls.Add(note);
            FlowLayoutPanel tools = new FlowLayoutPanel { WrapContents = true, BackColor = Theme.Background };
            RoundButton recent = new RoundButton { Text = T("Arquivos recentes e backups", "Recent files and backups", "Archivos recientes y copias"), Width = 285, Height = 44, BackColor = Theme.Gold };
            recent.Click += delegate { ShowPage("arquivos"); };
            tools.Controls.Add(recent);
            RoundButton diagnostics = new RoundButton { Text = T("Diagnóstico de conexão", "Connection diagnostics", "Diagnóstico de conexión"), Width = 250, Height = 44 };
            diagnostics.Click += delegate { ShowPage("diagnostico"); };
            tools.Controls.Add(diagnostics);
            board.Controls.Add(tools);
            // Setting Bounds inside the handler can raise Layout again. The arranging flag makes
            // such nested calls return at once.
            bool arranging = false;
            board.Layout += delegate {
                if (arranging) { return; }
                arranging = true;
                try {
                    // Usable width leaves out the vertical scroll bar when it is visible, with a
                    // floor of 240 px.
                    int width = Math.Max(240, board.ClientSize.Width - (board.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0));
                    // At 690 px or more the cards sit side by side. Below that they stack.
                    bool wide = width >= 690;
                    hero.Bounds = new Rectangle(0, 0, width, 146);
                    caption.Width = Math.Max(100, (int)(width * 0.55) - 30);
                    text.Width = caption.Width;
                    // In the wide layout two 14-px gaps (28 px) are removed before the width is
                    // split into three.
                    int cardWidth = wide ? (width - 28) / 3 : width;
                    // Example with width 900: cardWidth = 290, x positions 0, 304 and 608, and the
                    // third card gets 900 − 608 = 292 so rounding never leaves a gap. In the
                    // narrow layout the cards stack at y = 168, 422 and 676, each 238 tall.
                    for (int i = 0; i < 3; i++) cards[i].Bounds = new Rectangle(wide ? i * (cardWidth + 14) : 0, 168 + (wide ? 0 : i * 254), wide && i == 2 ? width - (2 * (cardWidth + 14)) : cardWidth, 238);
                    // The note goes below the last card. Wide cards end at 406, so the note is at
                    // 420. Stacked cards end at 914, so it is at 930.
                    int noteTop = wide ? 420 : 930;
                    note.Bounds = new Rectangle(2, noteTop, width - 4, 55);
                    tools.Bounds = new Rectangle(0, noteTop + 65, width, 110);
                    // The scroll height covers the note and the tools strip: 605 px wide, 1115 px
                    // narrow.
                    board.AutoScrollMinSize = new Size(0, noteTop + 185);
                } finally { arranging = false; }
            };
            content.Controls.Add(board);
            content.Controls.Add(header);
        }

        /// <summary>
        /// Builds one module card. Position 0 gets the primary button style, and the status label
        /// is registered in statuses for timer updates.
        /// </summary>
        private Surface ModuleCard(Module module, int position) {
            bool primary = position == 0;
            Surface card = new Surface { Dock = DockStyle.Fill, Margin = new Padding(position == 0 ? 0 : 7, 0, position == 2 ? 0 : 7, 0) };
            Label status = LabelAt(StatusText(module), 8.5F, Theme.Blue, 24, false); status.Dock = DockStyle.None; status.SetBounds(22, 18, 300, 24);
            statuses.Add(new KeyValuePair<Module, Label>(module, status));
            Label title = LabelAt(ModuleName(module.Id), 21, Theme.Text, 38, true); title.Dock = DockStyle.None; title.SetBounds(20, 48, 300, 38);
            Label subtitle = LabelAt(Subtitle(module.Id), 10, Theme.Muted, 36, false); subtitle.Dock = DockStyle.None; subtitle.SetBounds(22, 91, 300, 36);
            RoundButton open = new RoundButton { Text = T("Abrir ", "Open ", "Abrir ") + ModuleName(module.Id).ToLowerInvariant(), Primary = primary, BackColor = Theme.Gold, ForeColor = primary ? Theme.Blue : Theme.Text, Left = 22, Top = 155, Height = 43, Width = 285, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            open.Click += delegate { Launch(module.Id); };
            card.Controls.Add(status); card.Controls.Add(title); card.Controls.Add(subtitle); card.Controls.Add(open);
            // Keeps the button 65 px above the card's bottom but never above y = 138, and
            // stretches the button and labels to the card width minus 44 px with a floor of 120.
            // Example: a client height of 238 puts the button at y = 173.
            card.Layout += delegate {
                int width = Math.Max(120, card.ClientSize.Width - 44);
                Rectangle bounds = new Rectangle(22, Math.Max(138, card.ClientSize.Height - 65), width, 43);
                // Bounds are set only when they change, so the handler does not trigger another
                // layout for nothing.
                if (open.Bounds != bounds) open.Bounds = bounds;
                status.Width = width; title.Width = width; subtitle.Width = width;
            };
            return card;
        }

        /// <summary>
        /// Builds the settings form. Edits stay in controls and in the picked copy until Apply, so
        /// leaving the page discards them.
        /// </summary>
        private void BuildSettings() {
            Panel header = Header("MASTERCALCULATOR", T("Configurações", "Settings", "Configuración"), T("Personalize a interface principal do seu jeito.", "Make the main interface your own.", "Personaliza la interfaz principal a tu gusto."));
            BufferedPanel body = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(20), BackColor = Theme.Card };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            // Appends one 44-px row with a caption in column 0 and the editor control in column 1.
            Action<string, Control> put = delegate(string title, Control control) {
                form.RowCount++; form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
                Label label = LabelAt(title, 10, Theme.Text, 40, false); label.Dock = DockStyle.Fill;
                control.Dock = DockStyle.Fill; control.Margin = new Padding(4, 5, 4, 5);
                form.Controls.Add(label, 0, form.RowCount - 1); form.Controls.Add(control, 1, form.RowCount - 1);
            };
            ComboBox language = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
            language.Items.AddRange(new object[] { "Português", "English", "Español" });
            // Any language other than "en" or "es" selects Portuguese, matching the fallback in T.
            language.SelectedIndex = Preferences.Language == "en" ? 1 : Preferences.Language == "es" ? 2 : 0;
            put(T("Idioma", "Language", "Idioma"), language);
            ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11F) };
            size.Items.AddRange(new object[] { T("Normal", "Normal", "Normal"), T("Maior", "Larger", "Mayor"), T("Grande", "Large", "Grande") });
            // The list has three entries, so FontSize must be 10, 11 or 12. The index is FontSize
            // − 10.
            size.SelectedIndex = Preferences.FontSize - 10;
            put(T("Tamanho dos textos", "Text size", "Tamaño del texto"), size);
            CheckBox maximize = new CheckBox { Checked = Preferences.Maximized, Text = T("Abrir maximizado", "Start maximized", "Iniciar maximizado"), ForeColor = Theme.Text };
            put(T("Inicialização", "Startup", "Inicio de la aplicación"), maximize);
            CheckBox confirm = new CheckBox { Checked = Preferences.ConfirmOpen, Text = T("Confirmar antes de abrir", "Confirm before opening", "Confirmar antes de abrir"), ForeColor = Theme.Text };
            put(T("Abertura das ferramentas", "Opening tools", "Apertura de herramientas"), confirm);
            FlowLayoutPanel shortcuts = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            foreach (string route in new string[] { "arquivos", "diagnostico", "atualizacao" }) {
                RoundButton link = new RoundButton { Width = 190, Height = 40, BackColor = Theme.Gold, Text = route == "arquivos" ? T("Trabalhos e backups", "Work and backups", "Trabajos y copias") : route == "diagnostico" ? T("Diagnóstico de conexão", "Connection diagnostics", "Diagnóstico de conexión") : T("Versão e atualização", "Version and updates", "Versión y actualización") };
                link.Click += delegate { ShowPage(route); }; shortcuts.Controls.Add(link);
            }
            form.RowCount++; form.RowStyles.Add(new RowStyle(SizeType.AutoSize)); form.Controls.Add(shortcuts, 0, form.RowCount - 1); form.SetColumnSpan(shortcuts, 2);
            // The colours are copied so that choosing colours does not touch the live preferences
            // before Apply.
            Dictionary<string, Color> picked = new Dictionary<string, Color>(Preferences.Colors);
            Dictionary<string, Button> chips = new Dictionary<string, Button>();
            ComboBox preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            preset.Items.AddRange(new object[] { T("Personalizado", "Custom", "Personalizado"), T("Master oficial", "Official Master", "Master oficial"), T("Escuro", "Dark", "Oscuro"), T("Alto contraste", "High contrast", "Alto contraste") });
            preset.SelectedIndex = 0;
            put(T("Tema pronto", "Preset theme", "Tema predefinido"), preset);
            // Entry 0, "Custom", leaves the colours as they are. Entries 1–3 pass index − 1 to
            // Preferences.Preset and copy its colours into picked and onto any chip for the same
            // key.
            preset.SelectedIndexChanged += delegate {
                if (preset.SelectedIndex == 0) { return; }
                foreach (KeyValuePair<string, Color> item in Preferences.Preset(preset.SelectedIndex - 1)) {
                    picked[item.Key] = item.Value; Button button; if (!chips.TryGetValue(item.Key, out button)) { continue; }
                    // The hex label drops alpha by masking with 0xFFFFFF, so an ARGB of (255, 18,
                    // 52, 86) reads "#123456". Colours brighter than 0.55 get black text, others
                    // white.
                    button.BackColor = item.Value; button.ForeColor = item.Value.GetBrightness() > 0.55 ? Color.Black : Color.White; button.Text = "#" + (item.Value.ToArgb() & 0xFFFFFF).ToString("X6");
                }
            };
            // These captions are matched to Preferences.ColorKeys by index, so the two arrays must
            // stay the same length and order.
            string[] labels = new string[] { T("Texto principal", "Main text", "Texto principal"), T("Texto secundário", "Secondary text", "Texto secundario"), T("Botões principais", "Primary buttons", "Botones principales"), T("Detalhes e destaques", "Accent details", "Detalles y acentos"), T("Seleção e botões secundários", "Selection and secondary buttons", "Selección y botones secundarios"), T("Fundo da página", "Page background", "Fondo de página"), T("Cartões e painéis", "Cards and panels", "Tarjetas y paneles"), T("Barra lateral", "Sidebar", "Barra lateral"), T("Bordas", "Borders", "Bordes"), T("Texto dos botões principais", "Primary button text", "Texto de botones principales") };
            for (int i = 0; i < Preferences.ColorKeys.Length; i++) {
                string key = Preferences.ColorKeys[i];
                // picked must hold an entry for every key in ColorKeys, or this indexer throws.
                Button choose = new Button { BackColor = picked[key], ForeColor = picked[key].GetBrightness() > 0.55 ? Color.Black : Color.White, Text = "#" + (picked[key].ToArgb() & 0xFFFFFF).ToString("X6"), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, AccessibleName = labels[i] };
                chips[key] = choose;
                choose.Click += delegate {
                    using (ColorDialog dialog = new ColorDialog { Color = picked[key], FullOpen = true, AnyColor = true }) {
                        // A cancelled dialog leaves both the colour and the chip unchanged.
                        if (dialog.ShowDialog(this) == DialogResult.OK) { picked[key] = dialog.Color; choose.BackColor = dialog.Color; choose.ForeColor = dialog.Color.GetBrightness() > 0.55 ? Color.Black : Color.White; choose.Text = "#" + (dialog.Color.ToArgb() & 0xFFFFFF).ToString("X6"); }
                    }
                };
                put(labels[i], choose);
            }
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, BackColor = Theme.Card };
            RoundButton apply = new RoundButton { Text = T("Aplicar e salvar", "Apply and save", "Aplicar y guardar"), Primary = true, Width = 215, Height = 44 };
            // Builds a fresh Preferences from the controls. The index maps back to "pt", "en" or
            // "es", and FontSize becomes index + 10.
            apply.Click += delegate {
                Preferences next = new Preferences { Language = language.SelectedIndex == 1 ? "en" : language.SelectedIndex == 2 ? "es" : "pt", FontSize = size.SelectedIndex + 10, Maximized = maximize.Checked, ConfirmOpen = confirm.Checked };
                foreach (KeyValuePair<string, Color> item in picked) next.Colors[item.Key] = item.Value;
                // Preferences is replaced and the window rebuilt only after a save succeeds, or at
                // once when persist is false. A failed save keeps the old settings and the page.
                try { if (persist) next.Save(Preferences.FilePath); Preferences = next; Rebuild("configuracoes"); }
                catch (Exception error) { MessageBox.Show(this, T("Não foi possível salvar: ", "Unable to save: ", "No se pudo guardar: ") + error.Message, "MasterCalculator"); }
            };
            Button restore = new Button { Text = T("Restaurar padrões", "Restore defaults", "Restaurar valores"), Width = 215, Height = 44, BackColor = SystemColors.Control, ForeColor = SystemColors.ControlText, UseVisualStyleBackColor = true };
            restore.Click += delegate {
                // Defaults come from a new Preferences. As with Apply, they take effect only once
                // the save succeeds.
                try { Preferences fresh = new Preferences(); if (persist) fresh.Save(Preferences.FilePath); Preferences = fresh; Rebuild("configuracoes"); }
                catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); }
            };
            buttons.Controls.Add(apply); buttons.Controls.Add(restore);
            form.RowCount++; form.RowStyles.Add(new RowStyle(SizeType.AutoSize)); form.Controls.Add(buttons, 0, form.RowCount - 1); form.SetColumnSpan(buttons, 2);
            Label note = LabelAt(T("Idioma e cores se aplicam à interface principal. As ferramentas mantêm suas interfaces próprias. As preferências ficam salvas neste usuário do Windows.", "Language and colors apply to the main interface. Tools keep their own interfaces. Preferences are saved for this Windows user.", "El idioma y los colores se aplican a la interfaz principal. Las herramientas mantienen sus propias interfaces. Las preferencias se guardan para este usuario de Windows."), 9, Theme.Muted, 75, false);
            form.RowCount++; form.RowStyles.Add(new RowStyle(SizeType.Absolute, 85)); form.Controls.Add(note, 0, form.RowCount - 1); form.SetColumnSpan(note, 2);
            body.Controls.Add(form); content.Controls.Add(body); content.Controls.Add(header);
        }

        internal static string InstalledVersion { get { return FileVersionInfo.GetVersionInfo(typeof(Hub).Assembly.Location).FileVersion ?? "0.0.0.0"; } }

        /// <summary>
        /// Runs work on a thread pool thread and then done with its result on the UI thread. A
        /// second call while one is pending shows a wait message and returns.
        /// </summary>
        private void Background(Func<string> work, Action<string> done) {
            if (utilityBusy) { MessageBox.Show(this, T("Aguarde a operação em andamento.", "Please wait for the current operation.", "Espera a que termine la operación actual."), "MasterCalculator"); return; }
            utilityBusy = true;
            // work must not touch controls because it runs off the UI thread. The callers pass
            // delegates that only call storage or inspection code and set captured locals.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                string result = null; Exception failure = null;
                try { result = work(); } catch (Exception error) { failure = error; }
                // If work threw, its message is shown and done is skipped. Exceptions from done
                // are also shown. utilityBusy is cleared before either, on the UI thread.
                try { if (!IsDisposed && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { utilityBusy = false; if (IsDisposed) { return; } if (failure != null) MessageBox.Show(this, failure.Message, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Warning); else { try { done(result); } catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); } } }); }
                catch (InvalidOperationException) { }
            });
        }
        /// <summary>
        /// Opens Explorer with the file selected. The path is made absolute and quoted so spaces
        /// survive.
        /// </summary>
        private void ShowFile(string file) { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(file) + "\"") { UseShellExecute = true }); }

        /// <summary>
        /// Builds the protected-work page, where files are prepared into the Workspaces store,
        /// reopened, revealed or exported.
        /// </summary>
        private void BuildFiles() {
            Panel header = Header("MASTERCALCULATOR", T("Trabalhos protegidos", "Protected work", "Trabajos protegidos"), T("Original preservado, cópia de trabalho e exportação conferida.", "Preserved original, working copy and verified export.", "Original preservado, copia de trabajo y exportación verificada."));
            BufferedPanel body = new BufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(18), BackColor = Theme.Card };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Label note = LabelAt(T("A proteção vale para arquivos preparados aqui. Na ferramenta, abra a cópia da pasta de trabalho indicada. Arquivos abertos diretamente nas ferramentas não passam por este fluxo.", "Protection covers files prepared here. In the tool, open the copy in the indicated work folder. Files opened directly in tools do not use this workflow.", "La protección cubre los archivos preparados aquí. En la herramienta, abre la copia de la carpeta indicada. Los archivos abiertos directamente en las herramientas no pasan por este flujo."), 10, Theme.Muted, 90, false); form.Controls.Add(note);
            ComboBox module = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 34, Dock = DockStyle.Top, Font = new Font("Segoe UI", 11F) };
            module.Items.AddRange(new object[] { ModuleName("calculadora"), ModuleName("editor"), ModuleName("checksum") }); module.SelectedIndex = 1; form.Controls.Add(module);
            Workspaces storage = new Workspaces(Workspaces.DefaultRoot);
            RoundButton prepare = new RoundButton { Text = T("Preparar arquivo e abrir ferramenta", "Prepare file and open tool", "Preparar archivo y abrir herramienta"), Primary = true, Dock = DockStyle.Top, Height = 46, Margin = new Padding(0, 12, 0, 16) };
            // The licence is checked before the file dialog opens, so an unlicensed tool never
            // prompts for a file.
            prepare.Click += delegate {
                // The combo index maps to a module id in the same order the names were added.
                string target = new string[] { "calculadora", "editor", "checksum" }[module.SelectedIndex];
                if (!MasterCalculator.Licensing.LicenseGate.Ensure(target)) { return; }
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = T("Arquivos de dados|*.bin;*.ori;*.hex;*.eep;*.dat|Todos os arquivos|*.*", "Data files|*.bin;*.ori;*.hex;*.eep;*.dat|All files|*.*", "Archivos de datos|*.bin;*.ori;*.hex;*.eep;*.dat|Todos los archivos|*.*"), CheckFileExists = true, Multiselect = false }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) {
                        string source = dialog.FileName; WorkItem prepared = null;
                        // Prepare runs in the background and returns the working copy path.
                        // prepared is set on the pool thread.
                        Background(delegate { prepared = storage.Prepare(source, target); return prepared.Working; }, delegate(string path) {
                            // The page is refreshed so the new item appears, but only if the user
                            // has not moved on.
                            if (page == "arquivos") ShowPage("arquivos");
                            // A clipboard failure is ignored. Opening the tool and revealing the
                            // file still go ahead.
                            try { Clipboard.SetText(path); } catch { }
                            Launch(target); ShowFile(path);
                            MessageBox.Show(this, T("Cópia preparada. Na ferramenta, abra este arquivo (o caminho também foi copiado):\n", "Working copy prepared. Open this file in the tool (its path was also copied):\n", "Copia preparada. Abre este archivo en la herramienta (también se copió la ruta):\n") + path, "MasterCalculator");
                        });
                    }
                }
            };
            form.Controls.Add(prepare);
            form.Controls.Add(LabelAt(T("Arquivos recentes · até 20 trabalhos", "Recent files · up to 20 work items", "Archivos recientes · hasta 20 trabajos"), 13, Theme.Text, 38, true));
            ListBox list = new ListBox { Dock = DockStyle.Top, Height = 220, HorizontalScrollbar = true, BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Segoe UI", 11F) };
            foreach (WorkItem item in storage.Recent()) list.Items.Add(item);
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            form.Controls.Add(list);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 14, 0, 14) };
            // With nothing selected it throws. The addAction wrapper turns that exception into a
            // message box.
            Func<WorkItem> selected = delegate { WorkItem item = list.SelectedItem as WorkItem; if (item == null) { throw new InvalidOperationException(T("Selecione um trabalho da lista.", "Select a work item from the list.", "Selecciona un trabajo de la lista.")); } return item; };
            // Adds a shortcut button whose action runs in a try block, so any exception becomes a
            // message box instead of escaping the click.
            Action<string, Action> addAction = delegate(string label, Action action) { RoundButton button = new RoundButton { Text = label, Width = 210, Height = 43, BackColor = Theme.Gold }; button.Click += delegate { try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); } }; actions.Controls.Add(button); };
            // The working copy must still exist. The clipboard and Explorer steps run only if
            // Launch returns true.
            addAction(T("Continuar trabalho", "Continue work", "Continuar trabajo"), delegate { WorkItem item = selected(); if (!File.Exists(item.Working)) { throw new FileNotFoundException(T("Cópia de trabalho ausente.", "Working copy is missing.", "Falta la copia de trabajo.")); } if (Launch(item.Module)) { try { Clipboard.SetText(item.Working); } catch { } ShowFile(item.Working); } });
            addAction(T("Ver original preservado", "Show preserved original", "Ver original preservado"), delegate { ShowFile(selected().Backup); });
            // Suggests the working item's name with "_modificado" before the extension, so
            // "data.bin" becomes "data_modificado.bin". The export runs in the background and then
            // reveals the result.
            addAction(T("Exportar resultado", "Export result", "Exportar resultado"), delegate { WorkItem item = selected(); using (SaveFileDialog save = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(item.Name) + "_modificado" + Path.GetExtension(item.Name), Filter = T("Arquivo de dados|*.*", "Data file|*.*", "Archivo de datos|*.*"), OverwritePrompt = true }) { if (save.ShowDialog(this) == DialogResult.OK) { string destination = save.FileName; Background(delegate { storage.Export(item, destination); return destination; }, delegate(string path) { ShowFile(path); }); } } });
            // After confirmation only the recent list is cleared, and the page is rebuilt to show
            // the empty list.
            addAction(T("Limpar lista de recentes", "Clear recent list", "Limpiar lista de recientes"), delegate { if (MessageBox.Show(this, T("Limpar somente a lista? Arquivos de trabalho e backups serão mantidos.", "Clear the list only? Working files and backups will be kept.", "¿Limpiar solo la lista? Se conservarán los archivos y las copias."), "MasterCalculator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { storage.ClearRecents(); ShowPage("arquivos"); } });
            form.Controls.Add(actions);
            form.Controls.Add(LabelAt(T("Ao exportar sobre um destino existente, uma cópia dele é preservada antes da substituição. O arquivo original selecionado nunca é substituído por este fluxo.", "Exporting over an existing destination preserves a copy before replacement. This workflow never replaces the originally selected file.", "Al exportar sobre un destino existente, se conserva una copia antes de sustituirlo. Este flujo nunca sustituye el archivo original seleccionado."), 9, Theme.Muted, 80, false));
            body.Controls.Add(form); content.Controls.Add(body); content.Controls.Add(header);
        }

        /// <summary>
        /// Builds the connection-test page. The last report is kept in report until the page is
        /// rebuilt.
        /// </summary>
        private void BuildDiagnostics() {
            Panel header = Header("MASTERCALCULATOR", T("Diagnóstico de conexão", "Connection diagnostics", "Diagnóstico de conexión"), T("Confira rede, servidor e conexão segura; salve um relatório para suporte.", "Check network, server and secure connection; save a support report.", "Comprueba red, servidor y conexión segura; guarda un informe de soporte."));
            BufferedPanel body = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62 };
            RoundButton run = new RoundButton { Text = T("Testar conexão", "Test connection", "Probar conexión"), Primary = true, Width = 195 };
            RoundButton save = new RoundButton { Text = T("Salvar relatório", "Save report", "Guardar informe"), Width = 195, Enabled = false };
            buttons.Controls.Add(run); buttons.Controls.Add(save);
            TextBox output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Consolas", 10F), Text = T("Clique em Testar conexão. O teste não altera proxy, certificados, firewall ou contas.", "Click Test connection. The test does not change proxy, certificates, firewall or accounts.", "Pulsa Probar conexión. La prueba no cambia proxy, certificados, firewall ni cuentas.") };
            string report = null;
            // The button is disabled while the test runs. On success the report is also written to
            // a log under LocalAppData. IO and access errors there are ignored so the on-screen
            // result still appears, and the IsDisposed check covers leaving the page meanwhile.
            run.Click += delegate { if (utilityBusy) { return; } run.Enabled = false; output.Text = T("Testando... isso pode levar alguns segundos.", "Testing... this can take a few seconds.", "Probando... puede tardar unos segundos."); Background(delegate { return ConnectionDiagnostics.Run(Preferences.Language); }, delegate(string text) { report = text; string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MasterCalculatorOnlineTeste"); try { Directory.CreateDirectory(dataFolder); File.WriteAllText(Path.Combine(dataFolder, "conexao-manual.log"), text, System.Text.Encoding.UTF8); } catch (IOException) { } catch (UnauthorizedAccessException) { } if (!run.IsDisposed) { run.Enabled = true; save.Enabled = true; output.Text = text; } }); };
            // The saved report adds at most the last 65536 bytes of the calculator's diagnostic
            // log. That log is opened with FileShare.ReadWrite so it can be read while another
            // process keeps it open for writing.
            save.Click += delegate{ if (report == null) { return; } using (SaveFileDialog dialog = new SaveFileDialog{ FileName="Diagnostico MasterCalculator.txt", Filter="Text|*.txt", OverwritePrompt=true }) { if (dialog.ShowDialog(this)==DialogResult.OK) { try { string combined=report; string diagnostic=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MasterCalculator","conexao-diagnostico.log"); if(File.Exists(diagnostic)){ using(FileStream stream=new FileStream(diagnostic,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){ if(stream.Length>65536){ stream.Seek(-65536,SeekOrigin.End); } using(StreamReader reader=new StreamReader(stream,System.Text.Encoding.UTF8)){ combined+="\r\n--- Erros registrados na Calculadora ---\r\n"+reader.ReadToEnd(); } } } File.WriteAllText(dialog.FileName, combined, System.Text.Encoding.UTF8); } catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); } } } };
            body.Controls.Add(output); body.Controls.Add(buttons); content.Controls.Add(body); content.Controls.Add(header);
        }

        /// <summary>
        /// Builds the updater page. A selected file is inspected first and can be run only
        /// afterwards.
        /// </summary>
        private void BuildUpdates() {
            Panel header = Header("MASTERCALCULATOR", T("Versão e atualização", "Version and updates", "Versión y actualización"), T("Versão instalada: ", "Installed version: ", "Versión instalada: ") + InstalledVersion);
            BufferedPanel body = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 65 };
            RoundButton link = new RoundButton { Text = T("Selecionar atualizador", "Select updater", "Seleccionar actualizador"), Width = 220, Primary = true };
            RoundButton execute = new RoundButton { Text = T("Executar atualizador", "Run updater", "Ejecutar actualizador"), Width = 220, Enabled = false };
            buttons.Controls.Add(link); buttons.Controls.Add(execute);
            TextBox details = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BackColor = Theme.Card, ForeColor = Theme.Text, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 11F), Text = T("Escolha o atualizador MasterCalculator. A identificação do produto e a versão são conferidas antes da execução. Use o arquivo recebido do seu fornecedor.", "Choose the MasterCalculator updater. Product identity and version are checked before running. Use the file received from your supplier.", "Elige el actualizador MasterCalculator. Se comprueban el producto y la versión antes de ejecutarlo. Usa el archivo recibido de tu proveedor.") };
            UpdateCandidate candidate = null;
            link.Click += delegate {
                if (utilityBusy) { return; }
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "MasterCalculator updater|*.exe", CheckFileExists = true }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) {
                        // A new selection resets candidate and disables Run, so a file that failed
                        // inspection cannot be started.
                        string path = dialog.FileName; candidate = null; execute.Enabled = false; details.Text = T("Conferindo arquivo...", "Checking file...", "Comprobando archivo...");
                        // Inspect gets the installed version for comparison. The text shows the
                        // version, path and SHA-256 digest found.
                        Background(delegate { candidate = UpdateIdentifier.Inspect(path, new Version(InstalledVersion)); return "MasterCalculator\r\nv" + candidate.Version + "\r\n" + candidate.Path + "\r\n\r\nSHA-256: " + candidate.Digest; }, delegate(string text) { if (!details.IsDisposed) { details.Text = text; execute.Enabled = true; } });
                    }
                }
            };
            execute.Click += delegate {
                if (candidate == null) { return; }
                Background(delegate {
                    // Checks the file again just before starting it. A file changed since
                    // inspection is refused and must be selected again.
                    if (!UpdateIdentifier.Unchanged(candidate)) { throw new InvalidDataException(T("O arquivo mudou após a conferência. Selecione novamente.", "The file changed after checking. Select it again.", "El archivo cambió tras la comprobación. Selecciónalo de nuevo.")); }
                    return candidate.Path;
                }, delegate(string path) {
                    try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) }); }
                    catch (Exception error) { MessageBox.Show(this, error.Message, "MasterCalculator"); }
                });
            };
            body.Controls.Add(details); body.Controls.Add(buttons); content.Controls.Add(body); content.Controls.Add(header);
        }

        /// <summary>
        /// Builds a single-module page from the module's own Name, Subtitle and Description. The
        /// status label starts with the raw status text until the UpdateStatuses call at the end of
        /// ShowPage translates it.
        /// </summary>
        private void BuildModulePage(Module module) {
            Panel header = Header("SUAS FERRAMENTAS", module.Name, module.Description);
            Surface surface = new Surface { Dock = DockStyle.Top, Height = 289 };
            Label status = LabelAt(module.Status(root), 10, Theme.Blue, 32, false);
            statuses.Add(new KeyValuePair<Module, Label>(module, status));
            Label title = LabelAt(module.Subtitle, 21, Theme.Text, 56, true);
            Label text = LabelAt("Abra a ferramenta para começar. Seus arquivos continuam sob seu controle.", 10, Theme.Muted, 52, false);
            RoundButton open = new RoundButton { Text = T("Abrir ", "Open ", "Abrir ") + ModuleName(module.Id).ToLowerInvariant(), Primary = true, Width = 230, Height = 45, Dock = DockStyle.Bottom };
            open.Click += delegate { Launch(module.Id); };
            // The controls are added bottom-up, so status, which is added last, docks at the top.
            surface.Controls.Add(open); surface.Controls.Add(text); surface.Controls.Add(title); surface.Controls.Add(status);
            Panel page = new Panel { Dock = DockStyle.Fill }; page.Controls.Add(surface); content.Controls.Add(page); content.Controls.Add(header);
        }

        /// <summary>
        /// Starts a module through the guard executable. It returns true when the module is
        /// started, already running or started less than 4 s ago, and false when the id is unknown
        /// or the open is declined, unlicensed, blocked by a missing component or fails.
        /// </summary>
        internal bool Launch(string id) {
            Module module;
            if (!modules.TryGetValue(id, out module)) return false;
            // The confirmation comes before the licence gate, so a "No" never triggers a licence
            // check.
            if (Preferences.ConfirmOpen && MessageBox.Show(this, T("Abrir ", "Open ", "Abrir ") + ModuleName(id) + "?", "MasterCalculator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            if (!MasterCalculator.Licensing.LicenseGate.Ensure(module.LicenseModule ?? id)) return false;
            if (module.IsRunning) {
                MessageBox.Show(this, module.Name + " já está em execução. Use a barra de tarefas para voltar à ferramenta.", "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Information); return true;
            }
            // Debounce: a second click 2 s after a start returns true without starting another
            // process.
            if ((DateTime.UtcNow - module.LaunchTime).TotalSeconds < 4) return true;
            string executable = Path.GetFullPath(Path.Combine(root, module.RelativePath));
            // A non-null result describes the first problem file. Its State "AUSENTE" reads as
            // missing, "INVÁLIDO" as invalid, and anything else as inaccessible.
            FileInspection missingFile = module.CheckAvailability(root, true);
            if (missingFile != null) {
                module.LastError = missingFile.RelativePath + ": " + missingFile.State;
                UpdateStatuses();
                Program.Log("Módulo indisponível: " + module.LastError + "; " + missingFile.Error);
                MessageBox.Show(this, "Não foi possível abrir o " + module.Name.ToLowerInvariant() + ".\nComponente " + (missingFile.State == "AUSENTE" ? "ausente" : missingFile.State == "INVÁLIDO" ? "inválido" : "inacessível") + ": " + missingFile.RelativePath + "\n" + missingFile.Error, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try {
                // Releases the handle of any earlier process before it is replaced.
                if (module.Process != null) { module.Process.Dispose(); module.Process = null; }
                // The guard executable from the hub's base directory receives the module id as its
                // only argument.
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MasterCalculator.Online.Guard.exe"), id) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = true };
                module.LaunchTime = DateTime.UtcNow; module.LastError = null; module.Process = Process.Start(info);
                // Process.Start can return null with shell execute, which is logged as an
                // unavailable PID.
                Program.Log("Aberto módulo " + id + "; PID=" + (module.Process == null ? "indisponível" : module.Process.Id.ToString()));
                UpdateStatuses(); return true;
            } catch (Exception error) {
                module.LastError = error.Message; Program.Log("Falha ao abrir " + id + ": " + error.ToString()); UpdateStatuses();
                MessageBox.Show(this, "Não foi possível abrir o " + module.Name.ToLowerInvariant() + ".\n" + error.Message, "MasterCalculator", MessageBoxButtons.OK, MessageBoxIcon.Error); return false;
            }
        }

        /// <summary>
        /// Releases handles of modules whose process has ended, then rewrites every registered
        /// status label with its translated status and colour.
        /// </summary>
        private void UpdateStatuses() {
            foreach (Module module in modules.Values) {
                if (module.Process != null && !module.IsRunning) {
                    // ExitCode can throw, for example when the process is not accessible, so
                    // logging it is best-effort.
                    try { Program.Log("Módulo " + module.Id + " terminou; código=" + module.Process.ExitCode); } catch { }
                    module.Process.Dispose(); module.Process = null;
                }
            }
            foreach (KeyValuePair<Module, Label> item in statuses) {
                // Labels disposed with an old page are skipped. A running module's label is drawn
                // brown, all others in the theme blue.
                if (!item.Value.IsDisposed) { item.Value.Text = StatusText(item.Key); item.Value.ForeColor = item.Key.IsRunning ? Color.FromArgb(113, 71, 13) : Theme.Blue; }
            }
        }

        /// <summary>
        /// Renders the home page to a PNG at path, showing the form only as long as needed and
        /// restoring its visibility and taskbar setting afterwards.
        /// </summary>
        internal void SavePreview(string path) {
            bool wasVisible = Visible; bool wasInTaskbar = ShowInTaskbar;
            try {
                ShowInTaskbar = false; ShowPage("inicio"); Show(); Application.DoEvents(); LayoutPreview(this); Refresh(); Update(); Application.DoEvents();
                // DrawToBitmap captures the whole window at its current size.
                using (Bitmap bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size)); bitmap.Save(path, ImageFormat.Png); }
            } finally { if (!wasVisible) Hide(); ShowInTaskbar = wasInTaskbar; }
        }

        /// <summary>
        /// Forces handle creation and layout down the tree, so controls that were never shown have
        /// real bounds before capture.
        /// </summary>
        private static void LayoutPreview(Control control) {
            control.CreateControl(); control.PerformLayout();
            foreach (Control child in control.Controls) LayoutPreview(child);
        }

        /// <summary>
        /// The timer is stopped first so no tick runs on disposed state, and module process handles
        /// are released.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                monitor.Stop(); monitor.Dispose();
                foreach (Module module in modules.Values) if (module.Process != null) { module.Process.Dispose(); module.Process = null; }
            }
            base.Dispose(disposing);
            if (disposing) {
                // Images and the icon are freed only after base.Dispose has disposed the child
                // controls, such as the banner Surface that holds artwork.
                foreach (Image image in images) image.Dispose(); images.Clear();
                if (ownedIcon != null) { ownedIcon.Dispose(); ownedIcon = null; }
            }
        }

        /// <summary>
        /// Yields the controls lazily. Rebuild copies them into a list before disposing, since
        /// disposal changes the collection.
        /// </summary>
        private static IEnumerable<Control> GetControls(Control.ControlCollection controls) {
            foreach (Control control in controls) yield return control;
        }
    }

}
