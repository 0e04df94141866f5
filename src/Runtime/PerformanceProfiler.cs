/*
 * Times three kinds of calls from Stopwatch tick counts and reports them as snapshots, together
 * with managed heap size and garbage-collection counts. Callers pass elapsed ticks to
 * RecordSupportCall and RecordWearUpdater, which feed private accumulators that keep both lifetime
 * and per-window totals. SnapshotAndResetWindow converts these totals to milliseconds and then
 * clears only the window part, so each snapshot's window figures cover the calls made since the
 * previous snapshot. Collection counts are reported as differences from the counts read at the
 * previous snapshot.
 */
using System;
using System.Diagnostics;

namespace TelmeVia.Runtime
{
    internal sealed class PerformanceProfiler
    {
        private readonly TimingAccumulator replacementLookup = new TimingAccumulator();
        private readonly TimingAccumulator vanillaSupport = new TimingAccumulator();
        private readonly TimingAccumulator wearUpdater = new TimingAccumulator();
        /// <summary>
        /// Per-generation collection counts read at the previous snapshot; they are only subtracted
        /// once gcBaselineReady is true.
        /// </summary>
        private int lastGc0;
        private int lastGc1;
        private int lastGc2;
        private bool gcBaselineReady;

        /// <summary>
        /// Clears lifetime and window timings and drops the GC baseline, so the next snapshot
        /// reports zero collections rather than a count that spans the reset.
        /// </summary>
        internal void Reset()
        {
            replacementLookup.Reset();
            vanillaSupport.Reset();
            wearUpdater.Reset();
            gcBaselineReady = false;
            lastGc0 = 0;
            lastGc1 = 0;
            lastGc2 = 0;
        }

        /// <summary>
        /// Negative durations are dropped without being counted; vanillaPath chooses which
        /// accumulator receives the call.
        /// </summary>
        internal void RecordSupportCall(bool vanillaPath, long elapsedTicks)
        {
            if (elapsedTicks < 0L) return;
            if (vanillaPath) vanillaSupport.Add(elapsedTicks);
            else replacementLookup.Add(elapsedTicks);
        }

        internal void RecordWearUpdater(long elapsedTicks)
        {
            if (elapsedTicks >= 0L) wearUpdater.Add(elapsedTicks);
        }

        internal ProfilerSnapshot SnapshotAndResetWindow()
        {
            long managedBytes = 0L;
            int gc0Delta = 0;
            int gc1Delta = 0;
            int gc2Delta = 0;

            try
            {
                managedBytes = GC.GetTotalMemory(false);
                int gc0 = GC.CollectionCount(0);
                int gc1 = GC.CollectionCount(1);
                int gc2 = GC.CollectionCount(2);
                // On the first snapshot, or the first after Reset, there is no earlier count to
                // subtract, so the deltas stay zero; Math.Max keeps a delta from going negative.
                if (gcBaselineReady)
                {
                    gc0Delta = Math.Max(0, gc0 - lastGc0);
                    gc1Delta = Math.Max(0, gc1 - lastGc1);
                    gc2Delta = Math.Max(0, gc2 - lastGc2);
                }
                // The current counts become the baseline for the next snapshot whether or not
                // deltas were reported this time.
                lastGc0 = gc0;
                lastGc1 = gc1;
                lastGc2 = gc2;
                gcBaselineReady = true;
            }
            catch
            {
                // If a GC query throws, the snapshot is still built, with zero bytes, instead of
                // the call failing.
                managedBytes = 0L;
            }

            ProfilerSnapshot snapshot = new ProfilerSnapshot(
                replacementLookup.Snapshot(),
                vanillaSupport.Snapshot(),
                wearUpdater.Snapshot(),
                managedBytes,
                gc0Delta,
                gc1Delta,
                gc2Delta);

            // Windows are cleared only after the snapshot has been built, so the returned window
            // figures describe the window just ended and the next one starts from zero.
            replacementLookup.ResetWindow();
            vanillaSupport.ResetWindow();
            wearUpdater.ResetWindow();
            return snapshot;
        }

        /// <summary>
        /// Sums call count, ticks and the largest single duration twice: once over the
        /// accumulator's lifetime and once over the current window.
        /// </summary>
        private sealed class TimingAccumulator
        {
            private long lifetimeCalls;
            private long lifetimeTicks;
            private long lifetimeMaximumTicks;
            private long windowCalls;
            private long windowTicks;
            private long windowMaximumTicks;

            /// <summary>
            /// Example: adding 300 and then 100 ticks gives 2 calls, 400 ticks and a maximum of
            /// 300, in both the lifetime and the window fields.
            /// </summary>
            internal void Add(long ticks)
            {
                ++lifetimeCalls;
                lifetimeTicks += ticks;
                if (ticks > lifetimeMaximumTicks) lifetimeMaximumTicks = ticks;
                ++windowCalls;
                windowTicks += ticks;
                if (ticks > windowMaximumTicks) windowMaximumTicks = ticks;
            }

            internal TimingSnapshot Snapshot()
            {
                return new TimingSnapshot(
                    lifetimeCalls,
                    TicksToMilliseconds(lifetimeTicks),
                    TicksToMilliseconds(lifetimeMaximumTicks),
                    windowCalls,
                    TicksToMilliseconds(windowTicks),
                    TicksToMilliseconds(windowMaximumTicks));
            }

            internal void ResetWindow()
            {
                windowCalls = 0L;
                windowTicks = 0L;
                windowMaximumTicks = 0L;
            }

            internal void Reset()
            {
                lifetimeCalls = 0L;
                lifetimeTicks = 0L;
                lifetimeMaximumTicks = 0L;
                ResetWindow();
            }

            /// <summary>
            /// Non-positive tick counts map to zero; otherwise ticks are scaled by
            /// Stopwatch.Frequency, e.g. 25,000 ticks at a frequency of 10,000,000 per second give
            /// 2.5 ms.
            /// </summary>
            private static double TicksToMilliseconds(long ticks)
            {
                return ticks <= 0L ? 0d : ticks * 1000d / Stopwatch.Frequency;
            }
        }
    }

    internal struct TimingSnapshot
    {
        internal long LifetimeCalls;
        internal double LifetimeMilliseconds;
        internal double LifetimeMaximumMilliseconds;
        internal long WindowCalls;
        internal double WindowMilliseconds;
        internal double WindowMaximumMilliseconds;

        internal TimingSnapshot(long lifetimeCalls, double lifetimeMilliseconds, double lifetimeMaximumMilliseconds, long windowCalls, double windowMilliseconds, double windowMaximumMilliseconds)
        {
            LifetimeCalls = lifetimeCalls;
            LifetimeMilliseconds = lifetimeMilliseconds;
            LifetimeMaximumMilliseconds = lifetimeMaximumMilliseconds;
            WindowCalls = windowCalls;
            WindowMilliseconds = windowMilliseconds;
            WindowMaximumMilliseconds = windowMaximumMilliseconds;
        }

        /// <summary>
        /// Milliseconds times 1000 divided by calls gives the mean per call in microseconds, e.g.
        /// 1.5 ms over 3 calls gives 500; zero calls give 0 instead of a division by zero.
        /// </summary>
        internal double WindowAverageMicroseconds { get { return WindowCalls <= 0L ? 0d : WindowMilliseconds * 1000d / WindowCalls; } }
        internal double LifetimeAverageMicroseconds { get { return LifetimeCalls <= 0L ? 0d : LifetimeMilliseconds * 1000d / LifetimeCalls; } }
    }

    internal struct ProfilerSnapshot
    {
        internal TimingSnapshot ReplacementLookup;
        internal TimingSnapshot VanillaSupport;
        internal TimingSnapshot WearUpdater;
        internal long ManagedBytes;
        internal int Gen0Collections;
        internal int Gen1Collections;
        internal int Gen2Collections;

        internal ProfilerSnapshot(TimingSnapshot replacementLookup, TimingSnapshot vanillaSupport, TimingSnapshot wearUpdater, long managedBytes, int gc0, int gc1, int gc2)
        {
            ReplacementLookup = replacementLookup;
            VanillaSupport = vanillaSupport;
            WearUpdater = wearUpdater;
            ManagedBytes = managedBytes;
            Gen0Collections = gc0;
            Gen1Collections = gc1;
            Gen2Collections = gc2;
        }
    }
}
