/*
 * Example: a window with a menu bar whose drop-down is painted by EditorPopupRenderer (enabled,
 * checked and disabled items, a separator and a submenu). The menu opens by itself when shown.
 */
using System;
using System.Windows.Forms;

namespace MasterCalculator.EditorSession
{
    internal static class Exemplo
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var form = new Form { Text = "MasterCalculator — Menu do editor", Width = 520, Height = 360 };
            var menu = new MenuStrip { Renderer = new EditorPopupRenderer() };
            var file = new ToolStripMenuItem("Arquivo");
            var recent = new ToolStripMenuItem("Recentes");
            recent.DropDownItems.Add("exemplo.bin");
            file.DropDownItems.Add("Abrir...");
            file.DropDownItems.Add(new ToolStripMenuItem("Salvar automaticamente") { Checked = true });
            file.DropDownItems.Add(new ToolStripMenuItem("Exportar") { Enabled = false });
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add(recent);
            file.DropDownItems.Add("Sair", null, delegate { form.Close(); });
            file.DropDown.Renderer = menu.Renderer;
            menu.Items.Add(file);
            form.Controls.Add(menu);
            form.MainMenuStrip = menu;
            form.Shown += delegate { file.ShowDropDown(); };
            Application.Run(form);
        }
    }
}
