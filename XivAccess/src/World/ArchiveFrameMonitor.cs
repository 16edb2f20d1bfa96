/*
 * Collects frame times while one or more Measure scopes are open and, on the first frame after the
 * last one closes, writes one percentile summary that includes every scope's note. Scopes count
 * themselves in and out of a shared counter with interlocked operations and hand their finished
 * notes over through a concurrent queue, so they may end off the frame thread. The lists are
 * touched only inside OnFrame. Between builds, valid frame times feed a rolling idle window, and
 * its median becomes the baseline quoted in the report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>Reports, in developer mode, how frame times behaved while maps were being built.</summary>
internal sealed partial class ArchiveFrameMonitor
{
    /// <summary>
    /// Upper bound on stored idle frame times. The oldest are dropped first, so the baseline is the
    /// median of at most the last 600 valid idle frames.
    /// </summary>
    private const int IdleFrames = 600;

    private readonly Action<string> report;
    private readonly ConcurrentQueue<string> finished = new();
    private readonly Queue<double> idle = new();
    private readonly List<double> window = new();
    private readonly List<string> notes = new();
    /// <summary>
    /// Number of open scopes. Any value above zero means a build is running.
    /// </summary>
    private int active;
    private double baseline = double.NaN;

    public ArchiveFrameMonitor(Action<string> report)
    {
        this.report = report;
    }

    public void OnFrame(TimeSpan delta)
    {
        if (!Journal.Developer)
        {
            // With developer mode off, pending notes and samples are thrown away, so switching it
            // back on later does not report stale builds.
            while (this.finished.TryDequeue(out _))
            {
            }

            this.window.Clear();
            this.notes.Clear();
            this.idle.Clear();
            this.baseline = double.NaN;
            return;
        }

        var milliseconds = delta.TotalMilliseconds;
        var valid = double.IsFinite(milliseconds) && milliseconds >= 0d;
        var building = Volatile.Read(ref this.active) > 0;

        while (this.finished.TryDequeue(out var note))
            this.notes.Add(note);

        if (building)
        {
            // The baseline is fixed once per build, from the idle frames gathered before the
            // build's first sampled frame.
            if (this.window.Count == 0)
                this.baseline = Percentile(this.idle.ToArray(), 0.5);

            if (valid)
                this.window.Add(milliseconds);

            return;
        }

        // The first frame after building ends closes the report and is not counted as idle. A note
        // with no sampled frames still triggers a report, which then gets the no-frame summary.
        if (this.window.Count > 0 || this.notes.Count > 0)
        {
            this.Close();
            return;
        }

        if (!valid)
            return;

        this.idle.Enqueue(milliseconds);
        while (this.idle.Count > IdleFrames)
            this.idle.Dequeue();
    }

    public IDisposable Measure(string label) => new Scope(this, label);

    private void Close()
    {
        var frames = this.window.ToArray();
        // Samples that arrive with no scope note are reported under a generic label.
        if (this.notes.Count == 0)
            this.notes.Add("a map");

        string summary;
        if (frames.Length == 0)
        {
            summary = "no frame was sampled while it ran";
        }
        else
        {
            Array.Sort(frames);
            var median = Percentile(frames, 0.5);
            // Counts frames slower than twice the median. For example, with a median of 16.7 ms,
            // only frames over 33.4 ms count.
            var slow = frames.Count(frame => frame > 2d * median);
            var idleMedian = double.IsFinite(this.baseline)
                ? this.baseline.ToString("F2", CultureInfo.InvariantCulture) + " ms"
                : "unknown";
            summary = string.Create(
                CultureInfo.InvariantCulture,
                $"{frames.Length} frames: period p50 {median:F2} ms, p95 {Percentile(frames, 0.95):F2}, p99 {Percentile(frames, 0.99):F2}, max {frames[frames.Length - 1]:F2}; {slow} over twice the median; idle median before it {idleMedian}");
        }

        Journal.DebugTo(this.report, $"[archive timing] while building {string.Join("; ", this.notes)}: {summary}");

        this.window.Clear();
        this.notes.Clear();
        this.baseline = double.NaN;
    }

    /// <summary>
    /// Nearest-rank percentile. With 10 values, 0.95 gives index ceil(9.5) - 1 = 9, the largest
    /// value, and 0.5 gives index 4, the fifth value. Empty input gives NaN, which Close shows as
    /// an unknown baseline. Unsorted input is sorted in a copy, so the caller's array is left as it
    /// was.
    /// </summary>
    private static double Percentile(double[] values, double fraction)
    {
        if (values.Length == 0)
            return double.NaN;

        var sorted = values;
        if (!IsSorted(sorted))
        {
            sorted = (double[])values.Clone();
            Array.Sort(sorted);
        }

        var index = (int)Math.Ceiling(fraction * sorted.Length) - 1;
        return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
    }

    private static bool IsSorted(double[] values)
    {
        for (var i = 1; i < values.Length; i++)
        {
            if (values[i] < values[i - 1])
                return false;
        }

        return true;
    }

    private sealed partial class Scope : IDisposable
    {
        private readonly ArchiveFrameMonitor owner;
        private readonly string label;
        private int disposed;
        /// <summary>
        /// These initializers record the GC pause total, collection counts, heap size and start
        /// time when the scope is created, so Dispose reports only the change during the build.
        /// </summary>
        private readonly TimeSpan pause = GC.GetTotalPauseDuration();
        private readonly int gen0 = GC.CollectionCount(0);
        private readonly int gen1 = GC.CollectionCount(1);
        private readonly int gen2 = GC.CollectionCount(2);
        private readonly long heap = GC.GetGCMemoryInfo().HeapSizeBytes;
        private readonly long started = Stopwatch.GetTimestamp();

        public Scope(ArchiveFrameMonitor owner, string label)
        {
            this.owner = owner;
            this.label = label;
            Interlocked.Increment(ref owner.active);
        }

        /// <summary>
        /// Ends the measurement once, however often it is called: the build's note, with its time and
        /// the collections and heap growth while it ran, waits for the frame that closes the report.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
                return;
            var elapsed = Stopwatch.GetElapsedTime(this.started).TotalMilliseconds;
            // The heap change is divided by 1,048,576 to give MB and is always written with a
            // sign, for example +12.5 or -3.0.
            this.owner.finished.Enqueue(string.Create(
                CultureInfo.InvariantCulture,
                $"{this.label} in {elapsed:F0} ms (collections gen0 {GC.CollectionCount(0) - this.gen0}, gen1 {GC.CollectionCount(1) - this.gen1}, "
                + $"gen2 {GC.CollectionCount(2) - this.gen2}, paused {(GC.GetTotalPauseDuration() - this.pause).TotalMilliseconds:F0} ms, "
                + $"heap {(GC.GetGCMemoryInfo().HeapSizeBytes - this.heap) / 1_048_576.0:+0.0;-0.0} MB)"));
            // The decrement comes after the enqueue, and OnFrame reads the counter before draining
            // the queue, so a frame that sees the build ended also finds its note.
            Interlocked.Decrement(ref this.owner.active);
        }
    }
}
