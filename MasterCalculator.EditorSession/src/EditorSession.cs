/*
 * Gates and paints the look of native popup menu items. NativePopupPaintGate tracks one
 * menu-tracking session. Begin records the windows that were already visible. Initialize gives
 * each menu handle a generation number and a deadline, and TryMark lets a matching window through
 * once per generation, after that deadline. End clears everything. SubmenuCard works out
 * DPI-scaled item sizes and draws a card with GDI+. NativeMenuPaint saves a device context, clips
 * and colours it, and draws either a card or a flat fill. Disposing it restores the saved state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MasterCalculator.EditorSession
{
    /// <summary>
    /// All state is keyed by native handles and lasts for one session; Begin calls End first, so
    /// each session starts empty.
    /// </summary>
    internal sealed class NativePopupPaintGate
    {
        /// <summary>
        /// Candidates must match this process id and thread id, and the constructor rejects zero
        /// for either.
        /// </summary>
        private readonly uint process;
        private readonly uint thread;
        /// <summary>
        /// Source of the millisecond times that deadlines are set from and compared against; it can
        /// be injected so tests control time.
        /// </summary>
        private readonly Func<long> clock;
        private readonly int delayMilliseconds;
        /// <summary>
        /// Windows that were visible before tracking began; IsEligible always rejects them.
        /// </summary>
        private readonly HashSet<IntPtr> visibleBeforeTrack = new HashSet<IntPtr>();
        /// <summary>
        /// For each menu handle, the generation and deadline of its latest opening.
        /// </summary>
        private readonly Dictionary<IntPtr, Opening> generations = new Dictionary<IntPtr, Opening>();
        /// <summary>
        /// For each window, the menu and generation it was last marked for, so each opening is
        /// marked only once.
        /// </summary>
        private readonly Dictionary<IntPtr, Claim> claims = new Dictionary<IntPtr, Claim>();
        /// <summary>
        /// Reset to 0 by End, so the first Initialize yields 1, and Generation can use 0 to mean
        /// unknown.
        /// </summary>
        private int nextGeneration;
        private bool active;
        /// <summary>
        /// Defaults to the Stopwatch clock and a 300 ms delay.
        /// </summary>
        internal NativePopupPaintGate(uint process, uint thread)
            : this(process, thread, MonotonicMilliseconds, 300)
        {
        }
        internal NativePopupPaintGate(uint process, uint thread, Func<long> clock, int delayMilliseconds)
        {
            // A zero thread id is also reported under the "process" parameter name.
            if (process == 0 || thread == 0) throw new ArgumentOutOfRangeException("process");
            if (clock == null) throw new ArgumentNullException("clock");
            if (delayMilliseconds < 0 || delayMilliseconds > 5000) throw new ArgumentOutOfRangeException("delayMilliseconds");
            this.process = process;
            this.thread = thread;
            this.clock = clock;
            this.delayMilliseconds = delayMilliseconds;
        }
        internal void Begin(IEnumerable<IntPtr> alreadyVisible)
        {
            End();
            // Zero handles are skipped, and duplicates collapse in the set.
            if (alreadyVisible != null) foreach (IntPtr window in alreadyVisible) if (window != IntPtr.Zero) visibleBeforeTrack.Add(window);
            active = true;
        }
        internal void Initialize(IntPtr menu)
        {
            if (!active || menu == IntPtr.Zero) return;
            Opening opening;
            // Every call gets a fresh number, even for the same menu, which makes older claims
            // stale: reopen a menu after generation 1 and it becomes 2, so TryMark can succeed
            // again for the same window.
            opening.Generation = nextGeneration = nextGeneration + 1;
            // checked turns a clock value near long.MaxValue into an OverflowException instead of
            // a wrapped negative deadline.
            opening.Deadline = checked(clock() + delayMilliseconds);
            generations[menu] = opening;
        }
        internal void Uninitialize(IntPtr menu)
        {
            // Claims are kept, but without a generation entry the menu is no longer eligible.
            generations.Remove(menu);
        }
        internal void DelayAfterMemoryPaint(IntPtr menu)
        {
            Opening opening;
            if (!active || !generations.TryGetValue(menu, out opening)) return;
            // Math.Max only ever moves the deadline later: with deadline 1300, clock 1200 and
            // delay 300, it becomes 1500; with clock 900 it stays 1300.
            opening.Deadline = Math.Max(opening.Deadline, checked(clock() + delayMilliseconds));
            generations[menu] = opening;
        }
        internal int Generation(IntPtr menu)
        {
            Opening opening;
            return generations.TryGetValue(menu, out opening) ? opening.Generation : 0;
        }
        internal long MillisecondsUntilDue(IntPtr menu)
        {
            Opening opening;
            // Gives -1 for an unknown menu and 0 once due; deadline 1500 at clock 1400 gives 100.
            return generations.TryGetValue(menu, out opening) ? Math.Max(0, opening.Deadline - clock()) : -1;
        }
        internal bool IsEligible(NativePopupPaintCandidate candidate)
        {
            // Every condition must hold; the class name is compared exactly and case-sensitively.
            return active
                && candidate.Window != IntPtr.Zero && candidate.Menu != IntPtr.Zero && candidate.Exists && candidate.Visible
                && candidate.Process == process && candidate.Thread == thread
                && string.Equals(candidate.ClassName, "#32768", StringComparison.Ordinal)
                && candidate.MenuInfoValid && candidate.MenuAllowed
                && !visibleBeforeTrack.Contains(candidate.Window) && generations.ContainsKey(candidate.Menu);
        }
        internal bool TryMark(NativePopupPaintCandidate candidate)
        {
            if (!IsEligible(candidate)) return false;
            Opening current = generations[candidate.Menu];
            // Returns false before the deadline without recording a claim, so the caller can try
            // again later.
            if (clock() < current.Deadline) return false;
            int generation = current.Generation;
            Claim claim;
            // Only the same window with the same menu and generation is refused; a different menu
            // or a newer generation replaces the claim.
            if (claims.TryGetValue(candidate.Window, out claim)
                && claim.Menu == candidate.Menu && claim.Generation == generation) return false;
            Claim replacement;
            replacement.Menu = candidate.Menu;
            replacement.Generation = generation;
            claims[candidate.Window] = replacement;
            return true;
        }
        internal void End()
        {
            // Clearing active makes Initialize, DelayAfterMemoryPaint and IsEligible refuse
            // everything until the next Begin.
            active = false;
            nextGeneration = 0;
            visibleBeforeTrack.Clear();
            generations.Clear();
            claims.Clear();
        }
        private struct Claim { internal IntPtr Menu; internal int Generation; }
        private struct Opening { internal int Generation; internal long Deadline; }
        private static long MonotonicMilliseconds()
        {
            long ticks = Stopwatch.GetTimestamp();
            // Splits the ticks into whole seconds plus a remainder so that ticks * 1000 cannot
            // overflow: at a frequency of 10,000,000, ticks 25,000,000 gives 2 * 1000 + 5,000,000
            // * 1000 / 10,000,000 = 2500.
            return ticks / Stopwatch.Frequency * 1000 + ticks % Stopwatch.Frequency * 1000 / Stopwatch.Frequency;
        }
    }
    internal static class SubmenuCard
    {
        internal static int Scale(int value, int dpi)
        {
            // DPI is clamped to 96..384 and the result is at least 1. Math.Round rounds halves to
            // even: 18 at 120 DPI is 22.5, which gives 22; 340 at 72 DPI clamps to 96 and stays
            // 340.
            return Math.Max(1, (int)Math.Round(value * Math.Max(96, Math.Min(384, dpi)) / 96.0));
        }
        internal static Size Measure(uint width, uint height, bool separator, int dpi)
        {
            // Height errors are also reported under "width".
            if (width > 32767 || height > 32767) throw new ArgumentOutOfRangeException("width");
            // At 96 DPI, a 200 × 20 content size becomes width max(340, 288) = 340 and height
            // max(56, 44) = 56; separators are always a fixed scaled 18 high.
            return new Size(Math.Min(32767, Math.Max(Scale(340, dpi), (int)width + Scale(88, dpi))),
                separator ? Scale(18, dpi) : Math.Min(32767, Math.Max(Scale(56, dpi), (int)height + Scale(24, dpi))));
        }
        internal static Rectangle Content(Rectangle bounds, bool separator, int dpi)
        {
            if (separator) return bounds;
            int marker = Scale(56, dpi), right = Scale(16, dpi), vertical = Scale(12, dpi);
            // If the bounds are too small for the marker column, right margin and vertical
            // padding, they are returned unchanged rather than inverted.
            if (bounds.Width <= marker + right || bounds.Height <= vertical * 2) return bounds;
            return Rectangle.FromLTRB(bounds.Left + marker, bounds.Top + vertical, bounds.Right - right, bounds.Bottom - vertical);
        }
        internal static GraphicsPath Shape(RectangleF r, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The corner diameter is capped at the shorter side, so large radii give a pill shape;
            // zero or negative falls back to a plain rectangle.
            float diameter = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
            if (diameter <= 0f) { path.AddRectangle(r); return path; }
            // The arcs run clockwise from the top-left corner, and CloseFigure joins the last arc
            // back to the first.
            path.AddArc(r.Left, r.Top, diameter, diameter, 180f, 90f);
            path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270f, 90f);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
        internal static void Draw(Graphics graphics, Rectangle bounds, bool selected, bool disabled, bool check, bool separator, int ordinal, int dpi)
        {
            // The state is restored in finally, which also covers the early returns for separators
            // and checks.
            GraphicsState outerState = graphics.Save();
            try
            {
                // Intersect keeps any clip the caller set and adds the item bounds to it.
                graphics.SetClip(bounds, CombineMode.Intersect);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Color page = Color.FromArgb(241, 246, 249), border = Color.FromArgb(211, 226, 230);
                Color teal = Color.FromArgb(0, 113, 123), mono = Color.FromArgb(88, 109, 124);
                using (SolidBrush pageBrush = new SolidBrush(page)) graphics.FillRectangle(pageBrush, bounds);
                // Uses the same DPI clamp as Scale, but as an unrounded float.
                float scale = Math.Max(96, Math.Min(384, dpi)) / 96f;
                if (separator)
                {
                    using (Pen pen = new Pen(border))
                        graphics.DrawLine(pen, bounds.Left + 18 * scale, bounds.Top + bounds.Height / 2f, bounds.Right - 18 * scale, bounds.Top + bounds.Height / 2f);
                    using (SolidBrush dot = new SolidBrush(Color.FromArgb(92, 225, 201)))
                        graphics.FillEllipse(dot, bounds.Left + 8 * scale, bounds.Top + bounds.Height / 2f - 2 * scale, 4 * scale, 4 * scale);
                    return;
                }
                // Insets the card by 5 horizontally and 4 vertically; Math.Max keeps both sides
                // positive for tiny bounds.
                RectangleF cardRect = new RectangleF(bounds.Left + 5 * scale, bounds.Top + 4 * scale,
                    Math.Max(1, bounds.Width - 10 * scale), Math.Max(1, bounds.Height - 8 * scale));
                using (GraphicsPath card = Shape(cardRect, 12 * scale))
                {
                    using (SolidBrush cardBrush = new SolidBrush(selected ? Color.FromArgb(207, 237, 231) : Color.White)) graphics.FillPath(cardBrush, card);
                    using (Pen pen = new Pen(selected ? teal : border, selected ? 1.4f : 1f)) graphics.DrawPath(pen, card);
                }
                if (selected)
                {
                    // The accent bar for a selected item runs down the card's left edge, inset 13
                    // from the top and bottom, and is never shorter than a scaled 4.
                    using (GraphicsPath edge = Shape(new RectangleF(cardRect.Left + 1, cardRect.Top + 13 * scale, 4 * scale, Math.Max(4 * scale, cardRect.Height - 26 * scale)), 2 * scale))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(92, 225, 201))) graphics.FillPath(brush, edge);
                }
                // A scaled 28-pixel square, centred vertically and placed 10 in from the card's
                // left edge.
                RectangleF markerRect = new RectangleF(cardRect.Left + 10 * scale, cardRect.Top + (cardRect.Height - 28 * scale) / 2f, 28 * scale, 28 * scale);
                using (GraphicsPath marker = Shape(markerRect, 9 * scale))
                using (SolidBrush markerBrush = new SolidBrush(selected ? Color.White : page)) graphics.FillPath(markerBrush, marker);
                if (check)
                {
                    using (Pen checkPen = new Pen(disabled ? mono : teal, 1.8f * scale))
                        graphics.DrawLines(checkPen, new[] { new PointF(markerRect.Left + 7 * scale, markerRect.Top + 14 * scale), new PointF(markerRect.Left + 12 * scale, markerRect.Top + 19 * scale), new PointF(markerRect.Left + 21 * scale, markerRect.Top + 9 * scale) });
                    // A checked item shows only the tick, so the ordinal label is skipped.
                    return;
                }
                // The size is given in pixels, so it already includes the DPI scale.
                using (Font font = new Font("Segoe UI", 10 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush labelBrush = new SolidBrush(disabled ? mono : teal))
                using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    graphics.DrawString(ordinal > 0 ? ordinal.ToString("00") : "·", font, labelBrush, markerRect, center);
            }
            finally
            {
                graphics.Restore(outerState);
            }
        }
    }

    /// <summary>
    /// Painting happens in the constructor; Dispose must follow to restore the device context it
    /// saved.
    /// </summary>
    internal sealed class NativeMenuPaint : IDisposable
    {
        /// <summary>
        /// The failure value returned by SetBkColor and SetTextColor.
        /// </summary>
        private const uint InvalidColor = uint.MaxValue;
        private readonly IntPtr dc;
        /// <summary>
        /// The SaveDC result; 0 means there is nothing to restore, and it is zeroed before
        /// restoring so a restore happens at most once.
        /// </summary>
        private int savedState;
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int SaveDC(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool RestoreDC(IntPtr dc, int saved);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int IntersectClipRect(IntPtr dc, int left, int top, int right, int bottom);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern int SetBkMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern uint SetBkColor(IntPtr dc, uint color);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern uint SetTextColor(IntPtr dc, uint color);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateSolidBrush(uint color);
        [DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr value);
        [DllImport("gdi32.dll")]
        private static extern bool GdiFlush();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int FillRect(IntPtr dc, ref Rect bounds, IntPtr brush);

        /// <summary>
        /// No ordinal, not a separator, 96 DPI and no cards, so only a flat fill is painted.
        /// </summary>
        internal NativeMenuPaint(IntPtr dc, int left, int top, int right, int bottom, uint state, bool paintBackground)
            : this(dc, left, top, right, bottom, state, paintBackground, 0, false, 96, false)
        {
        }
        internal NativeMenuPaint(IntPtr dc, int left, int top, int right, int bottom, uint state, bool paintBackground, int ordinal, bool separator, int dpi, bool cards)
        {
            if (dc == IntPtr.Zero) throw new ArgumentException("A menu draw DC is required.", "dc");
            // Computed in long so that extreme edges, such as right near int.MaxValue with a
            // negative left, cannot overflow.
            long width = (long)right - left, height = (long)bottom - top;
            if (width <= 0 || height <= 0 || width > 32767 || height > 32767)
                throw new ArgumentOutOfRangeException("right", "The menu item rectangle is invalid.");
            this.dc = dc;
            // Saved before any change, so restoring undoes the clip, background mode and colours
            // together.
            savedState = SaveDC(dc);
            if (savedState == 0) throw ApiError("SaveDC");
            try
            {
                if (IntersectClipRect(dc, left, top, right, bottom) == 0) throw ApiError("IntersectClipRect");
                // The background follows the selected bit, and the text colour follows either the
                // grayed or the disabled bit.
                uint background = (state & MenuShellHook.OdsSelected) != 0 ? Rgb(234, 218, 251) : Rgb(255, 255, 255);
                uint foreground = (state & (MenuShellHook.OdsGrayed | MenuShellHook.OdsDisabled)) != 0 ? Rgb(104, 101, 120) : Rgb(24, 27, 35);
                if (SetBkMode(dc, 1) == 0) throw ApiError("SetBkMode");
                if (SetBkColor(dc, background) == InvalidColor) throw ApiError("SetBkColor");
                if (SetTextColor(dc, foreground) == InvalidColor) throw ApiError("SetTextColor");
                if (paintBackground)
                {
                    // The Graphics is disposed before GdiFlush, and the card receives the same
                    // state bits as the colour choice.
                    if (cards) using (Graphics graphics = Graphics.FromHdc(dc))
                        SubmenuCard.Draw(graphics, Rectangle.FromLTRB(left, top, right, bottom), (state & MenuShellHook.OdsSelected) != 0, (state & (MenuShellHook.OdsGrayed | MenuShellHook.OdsDisabled)) != 0, (state & MenuShellHook.OdsChecked) != 0, separator, ordinal, dpi);
                    else
                    {
                        IntPtr brush = CreateSolidBrush(background);
                        if (brush == IntPtr.Zero) throw ApiError("CreateSolidBrush");
                        try
                        {
                            Rect bounds = new Rect(left, top, right, bottom);
                            if (FillRect(dc, ref bounds, brush) == 0) throw ApiError("FillRect");
                        }
                        finally { if (!DeleteObject(brush)) throw ApiError("DeleteObject"); }
                    }
                }
                // Flushes batched GDI calls so failures surface here instead of later.
                if (!GdiFlush()) throw ApiError("GdiFlush");
            }
            catch
            {
                // Restores without checking the result and rethrows the original error; savedState
                // is zeroed first so a later Dispose does nothing.
                int saved = savedState;
                savedState = 0;
                RestoreDC(dc, saved);
                GdiFlush();
                throw;
            }
        }
        public void Dispose()
        {
            // Repeated calls return early. A flush is attempted even if the restore failed, and
            // the restore error is reported first.
            int saved = savedState;
            if (saved == 0) return;
            savedState = 0;
            bool restored = RestoreDC(dc, saved);
            Exception restoreFailure = restored ? null : ApiError("RestoreDC");
            bool flushed = GdiFlush();
            if (restoreFailure != null) throw restoreFailure;
            if (!flushed) throw ApiError("GdiFlush");
        }

        private static uint Rgb(int red, int green, int blue)
        {
            // Packs red into the low byte, then green, then blue: Rgb(1, 2, 3) is 0x030201.
            return (uint)red | ((uint)green << 8) | ((uint)blue << 16);
        }
        private static Exception ApiError(string operation)
        {
            int error = Marshal.GetLastWin32Error();
            // A zero last error is replaced by a fixed nonzero code, so the exception still
            // carries an error number.
            return new Win32Exception(error == 0 ? 31 : error, operation + " failed while painting a menu item.");
        }
        /// <summary>
        /// Four ints in declaration order, passed by reference to FillRect as its rectangle.
        /// </summary>
        private struct Rect
        {
            internal int Left, Top, Right, Bottom;
            internal Rect(int left, int top, int right, int bottom)
            {
                Left = left; Top = top; Right = right; Bottom = bottom;
            }
        }
    }
}
