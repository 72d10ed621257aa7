/*
 * Hides a window owned by another process while it starts up, then restores how it looked before.
 * Conceal adds the layered extended style if the window lacks it and sets its alpha to zero. It
 * records what to restore in a per-handle Snapshot. Before and after each change, the window's
 * identity (handle, process, thread, class name) and the caller's validate delegate are checked
 * again. Calling Conceal again on the same window reasserts transparency, and attributes the
 * window set on itself become the new restore target. Reveal or Dispose puts every recorded window
 * back and gathers the failures into one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MasterCalculator.EditorSession
{
    internal sealed class NativeStartupPresentation : IDisposable
    {
        /// <summary>
        /// Index that selects the extended window style in the Get/SetWindowLong calls.
        /// </summary>
        private const int ExtendedStyleIndex = -20;
        private const long Layered = 0x00080000L;
        private const uint AlphaFlag = 2u;
        private const byte FullyTransparent = 0;

        /// <summary>
        /// Per-window record: Window, Pid, Thread and ClassName fix the identity at capture, and
        /// the other fields track what to restore and what was last enforced.
        /// </summary>
        private sealed class Snapshot
        {
            internal IntPtr Window;
            internal uint Pid;
            internal uint Thread;
            /// <summary>
            /// ColorKey, Flags and Alpha are the attributes that restore writes back, used only
            /// when AddedLayered is false.
            /// </summary>
            internal uint ColorKey;
            internal uint Flags;
            /// <summary>
            /// Values last written by this class, so a later read can tell whether the window
            /// changed its own attributes since.
            /// </summary>
            internal uint EnforcedKey;
            internal uint EnforcedFlags;
            internal byte Alpha;
            internal string ClassName;
            /// <summary>
            /// True when the layered bit was added here, so restore strips the bit instead of
            /// rewriting attributes.
            /// </summary>
            internal bool AddedLayered;
            internal bool Applied;
            /// <summary>
            /// Set between adding the layered bit and a successful SetLayeredWindowAttributes, so
            /// restore knows that only the style bit was touched.
            /// </summary>
            internal bool PendingLayer;
        }

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr window);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, StringBuilder name, int length);

        [DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetLayeredWindowAttributes", SetLastError = true)]
        private static extern bool GetLayeredWindowAttributes(IntPtr window, out uint key, out byte alpha, out uint flags);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr window, int index, int value);

        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        private static extern void SetLastError(uint error);

        private readonly Func<IntPtr, bool> validate;
        private readonly Action<string> log;
        /// <summary>
        /// One snapshot per handle. Reveal keeps restored entries with Applied false, and a later
        /// Conceal replaces them with a fresh capture.
        /// </summary>
        private readonly Dictionary<IntPtr, Snapshot> snapshots = new Dictionary<IntPtr,Snapshot>();
        private bool disposed;

        /// <summary>
        /// log may be null, in which case Trace does nothing.
        /// </summary>
        internal NativeStartupPresentation(Func<IntPtr, bool> validate, Action<string> log)
        {
            if (validate == null) throw new ArgumentNullException("validate");
            this.validate = validate;
            this.log = log;
        }

        /// <summary>
        /// The handle is captured and validated first, so a dead, zero or unvalidated handle throws
        /// before any style is read or written.
        /// </summary>
        internal void Conceal(IntPtr window)
        {
            if (disposed) throw new ObjectDisposedException("NativeStartupPresentation");
            Snapshot snapshot = Capture(window);
            if (!validate(window)) throw new InvalidOperationException("A janela nao pertence a apresentacao inicial validada.");
            Snapshot existing;
            // A window already concealed here only needs transparency reasserted. If that fails,
            // it is restored before the exception propagates.
            if (snapshots.TryGetValue(window, out existing) && existing.Applied)
            {
                if (!Matches(existing)) throw new InvalidOperationException("A identidade da janela inicial mudou.");
                try
                {
                    MaintainConcealment(existing);
                }
                catch (Exception ex)
                {
                    RollBackAndThrow(existing, ex);
                    // Reached only when the rollback succeeded. A failed rollback throws an
                    // AggregateException from inside RollBackAndThrow.
                    throw;
                }
                return;
            }
            long existingStyle = (long)ExtendedStyle(window);
            // When the bit is missing, ColorKey, Alpha and Flags keep their zero defaults. That
            // does no harm, because restore then removes the layer rather than writing those
            // values.
            snapshot.AddedLayered = (existingStyle & Layered) == 0L;
            // An already-layered window must have its current attributes read. If the read fails,
            // nothing has been changed yet and the exception leaves the window untouched.
            if (!snapshot.AddedLayered && !GetLayeredWindowAttributes(
                window, out snapshot.ColorKey, out snapshot.Alpha, out snapshot.Flags))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "A transparencia original nao pode ser restaurada; a janela foi preservada.");
            }
            if (!Matches(snapshot) || !validate(window)) throw new InvalidOperationException("A janela mudou antes da apresentacao inicial.");

            // The snapshot is stored and marked Applied before any write. Otherwise Restore would
            // return early in the catch below and leave a half-changed window.
            snapshots[window] = snapshot;
            snapshot.Applied = true;
            try
            {
                if (snapshot.AddedLayered)
                {
                    SetExtendedStyle(window, (IntPtr)(existingStyle | Layered));
                    snapshot.PendingLayer = true;
                }
                // Keeps the original key and flags and adds only the alpha flag. For example,
                // original flags 0x1 become 0x3.
                uint flags = snapshot.Flags | AlphaFlag;
                if (!SetLayeredWindowAttributes(window, snapshot.ColorKey, FullyTransparent, flags))
                    throw ApiError("SetLayeredWindowAttributes");
                snapshot.PendingLayer = false;
                snapshot.EnforcedKey = snapshot.ColorKey;
                snapshot.EnforcedFlags = flags;
                // Identity and validation are rechecked after the write, because the window may
                // have been destroyed or reused during it.
                if (!Matches(snapshot) || !validate(window))
                    throw new InvalidOperationException("A janela mudou durante a apresentacao inicial.");
                uint key; byte alpha; uint attrs;
                // Reads back through Windows to confirm that the layer exists, alpha is zero and
                // the alpha flag is set.
                if (((long)ExtendedStyle(window) & Layered) == 0L ||
                    !GetLayeredWindowAttributes(window, out key, out alpha, out attrs) ||
                    alpha != FullyTransparent || (attrs & AlphaFlag) == 0) throw new InvalidOperationException("O Windows nao confirmou a apresentacao inicial transparente.");
                Trace("NativeStartupConcealed pid=" + snapshot.Pid + " method=layered-alpha added=" +
                    (snapshot.AddedLayered ? "1" : "0"));
            }
            catch (Exception ex)
            {
                RollBackAndThrow(snapshot, ex);
                throw;
            }
        }

        /// <summary>
        /// Adopts any attributes the window set on itself as the new restore target. It returns
        /// early when the enforced values are still in place, and otherwise re-adds the layer if
        /// needed and rewrites alpha zero.
        /// </summary>
        private void MaintainConcealment(Snapshot snapshot)
        {
            long style = ObserveLatestNativeIntent(snapshot);
            if (!Matches(snapshot) || !validate(snapshot.Window)) throw new InvalidOperationException("A janela mudou durante a apresentacao inicial.");
            bool hidden = (style & Layered) == 0L;
            uint key, attrs;
            byte alpha;
            // A layered window that still shows exactly the enforced key, flags and zero alpha
            // needs no write.
            if (!hidden && GetLayeredWindowAttributes(snapshot.Window, out key, out alpha, out attrs) &&
                alpha == FullyTransparent && key == snapshot.EnforcedKey && attrs == snapshot.EnforcedFlags)
                return;
            if (hidden)
            {
                SetExtendedStyle(snapshot.Window, (IntPtr)(style | Layered));
                snapshot.PendingLayer = true;
            }
            uint enforcedFlags = snapshot.Flags | AlphaFlag;
            if (!SetLayeredWindowAttributes(snapshot.Window, snapshot.ColorKey, FullyTransparent, enforcedFlags))
                throw ApiError("ReassertStartupAlpha");
            snapshot.PendingLayer = false;
            snapshot.EnforcedKey = snapshot.ColorKey;
            snapshot.EnforcedFlags = enforcedFlags;
            // Unlike the first conceal, the check here demands an exact match of key and flags,
            // not just the alpha flag bit.
            if (!GetLayeredWindowAttributes(snapshot.Window, out key, out alpha, out attrs) ||
                alpha != FullyTransparent || key != snapshot.EnforcedKey || attrs != snapshot.EnforcedFlags)
                throw new InvalidOperationException("O Windows nao confirmou a apresentacao inicial transparente.");
            Trace("NativeStartupAlphaReasserted alpha=" + FullyTransparent +
                " flags=" + attrs.ToString("x") + " key=" + key.ToString("x"));
        }

        /// <summary>
        /// Treats any difference from the last enforced values as the window's own intent and
        /// updates the snapshot so a later restore reproduces it. It returns the current extended
        /// style.
        /// </summary>
        private long ObserveLatestNativeIntent(Snapshot snapshot)
        {
            long style = (long)ExtendedStyle(snapshot.Window);
            // Layer removed by the window itself: recorded as unlayered with alpha 255, so restore
            // only makes sure the layered bit is off.
            if ((style & Layered) == 0L)
            {
                snapshot.AddedLayered = true;
                snapshot.ColorKey = 0;
                snapshot.Alpha = byte.MaxValue;
                snapshot.Flags = 0;
                Trace("NativeStartupPresentationDrift layer=0 alpha=255 flags=0 key=0");
                return style;
            }
            uint key, flags;
            byte alpha;
            if (!GetLayeredWindowAttributes(snapshot.Window, out key, out alpha, out flags))
            {
                // Clearing Applied makes the rollback's Restore return without touching a window
                // whose attributes can no longer be read.
                snapshot.Applied = false;
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(),
                    "A camada nativa mudou para uma apresentacao que deve ser preservada.");
            }
            // For example, if the window set alpha 200 with flags 0x2, those become the values
            // restore writes back, in place of the original ones.
            if (alpha != FullyTransparent || key != snapshot.EnforcedKey || flags != snapshot.EnforcedFlags)
            {
                snapshot.AddedLayered = false;
                snapshot.ColorKey = key;
                snapshot.Alpha = alpha;
                snapshot.Flags = flags;
                Trace("NativeStartupPresentationDrift layer=1 alpha=" + alpha +
                    " flags=" + flags.ToString("x") + " key=" + key.ToString("x"));
            }
            return style;
        }

        /// <summary>
        /// Throws only when the restore itself fails, combining both exceptions. Otherwise it
        /// returns so the caller can rethrow the original. Validation is not rechecked here, since
        /// a failing validate may be what caused the rollback.
        /// </summary>
        private void RollBackAndThrow(Snapshot snapshot, Exception original)
        {
            try { Restore(snapshot, false); }
            catch (Exception rollback) { throw new AggregateException("A apresentacao inicial precisa concluir sua restauracao.", original, rollback); }
        }

        /// <summary>
        /// Reports the style as it was before concealment, hiding the layered bit only when this
        /// class added it and the window still matches and validates. For example, current
        /// 0x00080100 becomes 0x00000100.
        /// </summary>
        internal IntPtr OriginalExtendedStyle(IntPtr window, IntPtr current)
        {
            Snapshot snapshot;
            if (snapshots.TryGetValue(window, out snapshot) && snapshot.Applied &&
                snapshot.AddedLayered && Matches(snapshot) && validate(window))
                return (IntPtr)((long)current & ~Layered);
            return current;
        }

        internal void Reveal()
        {
            var failures = new List<Exception>();
            // Iterates over a copy, because entries are removed from the dictionary inside the
            // loop.
            foreach (Snapshot snapshot in new List<Snapshot>(snapshots.Values))
            {
                try
                {
                    bool stateDrift = Restore(snapshot, true);
                    if (!Matches(snapshot)) snapshots.Remove(snapshot.Window);
                    // A validation change is reported as a failure even though the window was
                    // restored.
                    if (stateDrift) failures.Add(new InvalidOperationException(
                        "A validacao mudou; a apresentacao inicial aplicada foi revertida."));
                }
                catch (Exception ex) { failures.Add(ex); }
            }
            // Every snapshot is attempted before the collected failures are thrown together.
            if (failures.Count != 0) throw new AggregateException(
                "Nao foi possivel restaurar toda a apresentacao inicial.", failures.ToArray());
        }

        /// <summary>
        /// Returns whether validation no longer holds. A snapshot that is not applied, or whose
        /// window lost its identity, is left alone and reports no drift.
        /// </summary>
        private bool Restore(Snapshot snapshot, bool recheckValidation)
        {
            if (!snapshot.Applied || !Matches(snapshot)) return false;
            bool stateDrift = false;
            if (recheckValidation)
            {
                // An exception from validate counts as drift rather than stopping the restore.
                try { stateDrift = !validate(snapshot.Window); }
                catch { stateDrift = true; }
            }
            if (!Matches(snapshot)) return stateDrift;
            // Attributes were never set, so clearing the added layered bit is the whole restore.
            if (snapshot.PendingLayer)
            {
                long raw = (long)ExtendedStyle(snapshot.Window);
                if ((raw & Layered) != 0L)
                    SetExtendedStyle(snapshot.Window, (IntPtr)(raw & ~Layered));
                snapshot.PendingLayer = false;
                snapshot.Applied = false;
                return stateDrift;
            }
            long currentStyle = ObserveLatestNativeIntent(snapshot);
            // If the layered bit is already gone, there is nothing to write and the snapshot is
            // just marked done.
            if ((currentStyle & Layered) != 0L)
            {
                if (snapshot.AddedLayered)
                {
                    // Removing the layer discards the transparency with it. The re-read confirms
                    // that the bit really cleared.
                    SetExtendedStyle(snapshot.Window, (IntPtr)(currentStyle & ~Layered));
                    if (((long)ExtendedStyle(snapshot.Window) & Layered) != 0L) throw new InvalidOperationException("A camada temporaria nao foi removida.");
                }
                else
                {
                    // Writes back the recorded or adopted attributes and then requires an exact
                    // read-back match.
                    if (!SetLayeredWindowAttributes(snapshot.Window, snapshot.ColorKey, snapshot.Alpha, snapshot.Flags))
                        throw ApiError("RestoreLayeredWindowAttributes");
                    uint key, flags;
                    byte alpha;
                    if (!GetLayeredWindowAttributes(snapshot.Window, out key, out alpha, out flags) ||
                        key != snapshot.ColorKey || alpha != snapshot.Alpha || flags != snapshot.Flags)
                        throw new InvalidOperationException("A transparencia original nao foi restaurada.");
                }
            }
            snapshot.Applied = false;
            Trace("NativeStartupRevealed pid=" + snapshot.Pid + " method=layered-alpha");
            return stateDrift;
        }

        /// <summary>
        /// If Reveal throws, snapshots stay and disposed stays false, so Dispose can be called
        /// again. After a complete dispose, Conceal throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (disposed && snapshots.Count == 0) return;
            Reveal();
            snapshots.Clear();
            disposed = true;
        }

        /// <summary>
        /// Records the process id, thread id and class name that Matches later compares. Class
        /// names longer than the 256-character buffer are cut the same way in both places.
        /// </summary>
        private static Snapshot Capture(IntPtr window)
        {
            if (window == IntPtr.Zero || !IsWindow(window))
                throw new ArgumentException("A janela inicial nao esta disponivel.", "window");
            uint pid;
            uint thread = GetWindowThreadProcessId(window, out pid);
            var builder = new StringBuilder(256);
            if (pid == 0 || thread == 0 || GetClassName(window, builder, builder.Capacity) == 0)
                throw new InvalidOperationException("A identidade da janela nao pode ser confirmada.");
            return new Snapshot { Window = window, Pid = pid, Thread = thread, ClassName = builder.ToString() };
        }

        /// <summary>
        /// A handle alone is not proof of the same window. Thread id (the call's return value),
        /// process id and class name must all be equal, with the class compared ordinally.
        /// </summary>
        private static bool Matches(Snapshot snapshot)
        {
            if (snapshot == null || !IsWindow(snapshot.Window)) return false;
            uint pid;
            if (GetWindowThreadProcessId(snapshot.Window, out pid) != snapshot.Thread || pid != snapshot.Pid) return false;
            var builder = new StringBuilder(256);
            return GetClassName(snapshot.Window, builder, builder.Capacity) > 0 &&
                string.Equals(builder.ToString(), snapshot.ClassName, StringComparison.Ordinal);
        }

        /// <summary>
        /// A style of zero is a valid value, so the last error is cleared first, and only zero
        /// together with a nonzero error counts as failure. 64-bit processes use the pointer-sized
        /// call.
        /// </summary>
        private static IntPtr ExtendedStyle(IntPtr window)
        {
            SetLastError(0);
            IntPtr style = IntPtr.Size == 8 ? GetWindowLongPtr(window, ExtendedStyleIndex) :
                new IntPtr(GetWindowLong(window, ExtendedStyleIndex));
            if (style == IntPtr.Zero && Marshal.GetLastWin32Error() != 0) throw ApiError("GetWindowLong");
            return style;
        }

        /// <summary>
        /// The previous style returned by the set call may also legitimately be zero, hence the
        /// same cleared-error check.
        /// </summary>
        private static void SetExtendedStyle(IntPtr window, IntPtr style)
        {
            SetLastError(0);
            IntPtr result = IntPtr.Size == 8 ? SetWindowLongPtr(window, ExtendedStyleIndex, style) :
                new IntPtr(SetWindowLong(window, ExtendedStyleIndex, style.ToInt32()));
            if (result == IntPtr.Zero && Marshal.GetLastWin32Error() != 0) throw ApiError("SetWindowLong");
        }

        private static Exception ApiError(string operation)
        {
            int error = Marshal.GetLastWin32Error();
            // A zero last error is replaced with a fixed nonzero code.
            return new System.ComponentModel.Win32Exception(error == 0 ? 31 : error, operation + " failed while preparing the editor.");
        }

        private void Trace(string message)
        {
            if (log == null) return;
            // Logging exceptions are swallowed, so a failing logger cannot interrupt concealment
            // or restoration.
            try { log(message); } catch { }
        }
    }

    public interface IEditorStartupPresentation
    {
        void PrepareStartupPresentation();
    }

    /// <summary>
    /// Contract for the embedded editor surface: menu reading and invocation, attaching to a host
    /// panel handle with a size, resizing, state queries and closing.
    /// </summary>
    public interface IEditorSurfaceAdapter
    {
        List<EditorMenuEntry> ReadMenu();
        void RefreshChildren(EditorMenuEntry entry);
        void ShowNativePopup(EditorMenuEntry entry, int screenX, int screenY);

        /// <summary>
        /// Takes the host panel's native handle and the initial width and height, and returns a
        /// bool result.
        /// </summary>
        bool Attach(IntPtr panelHandle, int width, int height);

        void Resize(int width, int height);

        bool IsAlive { get; }

        bool IsReady { get; }

        bool HasModal { get; }

        bool HasToolbar { get; }

        bool ToolbarVisible { get; set; }

        string DocumentTitle { get; }

        /// <summary>
        /// Returns a bool, distinct from Detach, which returns nothing.
        /// </summary>
        bool RequestClose();

        void Detach();

        void Invoke(EditorMenuEntry entry);

        void FocusEditor();
    }

    /// <summary>
    /// Describes a popup window by the same process, thread and class identity that Matches uses,
    /// together with its menu handle and state flags.
    /// </summary>
    internal struct NativePopupPaintCandidate
    {
        internal IntPtr Window;
        internal IntPtr Menu;
        internal uint Process;
        internal uint Thread;
        internal string ClassName;
        internal bool Exists;
        internal bool Visible;
        internal bool MenuInfoValid;
        internal bool MenuAllowed;
    }
}
