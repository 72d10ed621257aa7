/*
 * Paints pop-up menus by overriding ToolStripProfessionalRenderer hooks. Menu items and separators
 * are both drawn by SubmenuCard.Draw, which gets the item's state flags, a rank and the vertical
 * DPI. The image margin and check glyph are left unpainted, while text, the submenu chevron and
 * the rounded border take EditorTheme colours, muted when the item is disabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MasterCalculator.EditorSession
{
    internal sealed class EditorPopupRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Turns off the base class's rounded corners, since OnRenderToolStripBorder draws its own
        /// rounded outline.
        /// </summary>
        internal EditorPopupRenderer() { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { e.Graphics.Clear(EditorTheme.Background); }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            int rank = 0;
            // Rank counts only ToolStripMenuItem entries up to and including this item. For Items
            // [A, separator, B], B gets rank 2. With no owner, rank stays 0.
            if (e.Item.Owner != null) foreach (ToolStripItem item in e.Item.Owner.Items) { if (item is ToolStripMenuItem) rank++; if (item == e.Item) break; }
            ToolStripMenuItem menu = e.Item as ToolStripMenuItem;
            // Hover and press both count as highlighted. The false argument marks a normal item,
            // where the separator call passes true.
            SubmenuCard.Draw(e.Graphics, new Rectangle(Point.Empty, e.Item.Size), e.Item.Selected || e.Item.Pressed, !e.Item.Enabled, menu != null && menu.Checked, false, rank, (int)e.Graphics.DpiY);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? EditorTheme.Text : EditorTheme.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The chevron points right: 4 px wide and 8 px tall, centred on the arrow rectangle.
            float cx = e.ArrowRectangle.Left + e.ArrowRectangle.Width / 2f;
            float cy = e.ArrowRectangle.Top + e.ArrowRectangle.Height / 2f;
            using (Pen pen = new Pen(e.Item.Enabled ? EditorTheme.Purple : EditorTheme.Muted, 1.8f))
                e.Graphics.DrawLines(pen, new PointF[] { new PointF(cx - 2f, cy - 4f), new PointF(cx + 2f, cy), new PointF(cx - 2f, cy + 4f) });
        }

        /// <summary>
        /// Left empty so the base check mark is not drawn; the checked state is passed to the card
        /// instead.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            SubmenuCard.Draw(e.Graphics, new Rectangle(Point.Empty, e.Item.Size), false, false, false, true, 0, (int)e.Graphics.DpiY);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Subtracting 1 keeps the pen inside the strip, and Math.Max keeps each side at least
            // 1.
            using (var path = EditorTheme.Round(new RectangleF(0, 0, Math.Max(1, e.ToolStrip.Width - 1), Math.Max(1, e.ToolStrip.Height - 1)), 9f))
            using (var pen = new Pen(EditorTheme.Border))
                e.Graphics.DrawPath(pen, path);
        }
    }
}
