/*
 * A sealed holder with no logic, whose public fields callers set and read directly; each field
 * starts at zero until written.
 */
namespace MasterCalculator.EditorSession
{
    public sealed class NativePopupResult
    {
        /// <summary>
        /// Unsigned, unlike the signed counters below, so it cannot hold negative values.
        /// </summary>
        public uint Selected;
        public int Error;
        public int Notifications;
        public int Draws;
        public int Measures;
        public int FullDraws;
        public int SelectionDraws;
        public int ReentrantNotifications;
        public int IdleRepaints;
        public int DelayedRepaints;
    }
}
