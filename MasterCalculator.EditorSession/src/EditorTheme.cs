/*
 * Colours and the rounded outline that the editor's pop-up menus are painted with; the
 * owner-draw state bits of a native menu item; and the menu entry type the host interfaces pass.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MasterCalculator.Tests")]

namespace MasterCalculator.EditorSession
{
    internal static class EditorTheme
    {
        internal static readonly Color Background = Color.FromArgb(255, 255, 255);
        internal static readonly Color Text = Color.FromArgb(24, 27, 35);
        internal static readonly Color Muted = Color.FromArgb(104, 101, 120);
        internal static readonly Color Purple = Color.FromArgb(124, 58, 237);
        internal static readonly Color Border = Color.FromArgb(221, 214, 238);

        /// <summary>
        /// A closed outline with quarter-circle corners of the given radius, as the submenu card draws it.
        /// </summary>
        internal static GraphicsPath Round(RectangleF bounds, float radius)
        {
            return SubmenuCard.Shape(bounds, radius);
        }
    }

    /// <summary>
    /// DRAWITEMSTRUCT itemState bits (ODS_*) of Win32 owner-drawn menu items.
    /// </summary>
    internal static class MenuShellHook
    {
        internal const uint OdsSelected = 0x0001, OdsGrayed = 0x0002, OdsDisabled = 0x0004, OdsChecked = 0x0008;
    }

    public sealed class EditorMenuEntry
    {
    }
}
