/*
 * Holds the deadline of the last online approval. Expiry is judged by the wall clock and by the time
 * a Stopwatch has measured since the approval, so moving the clock back does not extend the permit.
 */
using System;
using System.Diagnostics;

namespace MeldeZa
{
    sealed class PermitClock
    {
        DateTime deadline = DateTime.MinValue, approvedUtc;
        long approvedTimestamp;

        internal void Update(DateTime deadline, DateTime utcNow, long stopwatchTimestamp)
        {
            this.deadline = deadline; approvedUtc = utcNow; approvedTimestamp = stopwatchTimestamp;
        }

        internal bool Expired(DateTime utcNow, long stopwatchTimestamp)
        {
            if (utcNow >= deadline) return true;
            double elapsed = (stopwatchTimestamp - approvedTimestamp) / (double)Stopwatch.Frequency;
            return deadline - approvedUtc <= TimeSpan.FromSeconds(elapsed);
        }
    }
}
