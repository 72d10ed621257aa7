/*
 * The hub's painted controls: a double-buffered panel, a rounded button (Primary fills it with the
 * primary colour, Active marks the page on screen), a rounded card surface that can show artwork at
 * its right side, and the brand mark that paints the logo file of the install folder (nothing when
 * the file is absent).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace MasterCalculatorSuite {
    internal class BufferedPanel : Panel {
        internal BufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
    }

    internal sealed class RoundButton : Button {
        internal bool Primary, Active;

        internal RoundButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; Height = 44; }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            Color fill = Primary ? Theme.Primary : Active ? Theme.Gold : BackColor, text = Primary ? Theme.PrimaryText : ForeColor;
            if (!Enabled) text = Theme.Muted;
            using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 10)) using (Brush brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }

    internal sealed class Surface : BufferedPanel {
        internal Image Artwork;

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Background);
            using (GraphicsPath path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), 14)) using (Brush brush = new SolidBrush(Theme.Card)) using (Pen pen = new Pen(Theme.Border)) { e.Graphics.FillPath(brush, path); e.Graphics.DrawPath(pen, path); }
            if (Artwork != null && Artwork.Height > 0) {
                int height = Height - 24, width = Artwork.Width * height / Artwork.Height;
                e.Graphics.DrawImage(Artwork, new Rectangle(Width - width - 12, 12, width, height));
            }
        }
    }

    internal sealed class BrandMark : Control {
        private readonly Image logo;

        internal BrandMark() {
            DoubleBuffered = true;
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "visual", "MasterCalculator-logo.png");
            try { if (File.Exists(path)) using (Image loaded = Image.FromFile(path)) logo = new Bitmap(loaded); } catch (Exception error) { Program.Log("Logotipo: " + error.Message); }
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (logo == null || logo.Height == 0) return;
            float scale = Math.Min((float)Width / logo.Width, (float)Height / logo.Height);
            e.Graphics.DrawImage(logo, 0, 0, logo.Width * scale, logo.Height * scale);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }
    }
}
