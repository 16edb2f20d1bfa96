using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Measures the frame-time cost of collision query VOLUME rather than count. Each tick it
/// issues a burst of real queries through <see cref="CollisionQuery"/>, and the frame period
/// the game reports at the top of the next tick is sampled as that burst's cost. The
/// useful number is the largest per-tick query count whose median frame period still matches
/// the zero-query baseline. Every query is issued from the foreground update.
///
/// A batch is cut short once its own timed query work reaches the in-tick ceiling. A cut batch
/// is reported as partial and ends escalation.
/// </summary>
internal sealed class QueryBench {
    /// <summary>
    /// Each stage runs for this many measured ticks, about a second and a half at 60 frames per
    /// second.
    /// </summary>
    private const int TicksPerStage = 90;
    /// <summary>
    /// A single frame longer than this ends the whole run at once rather than waiting for the stage
    /// median, so the stutter the benchmark causes stays bounded.
    /// </summary>
    private const double AbortFrameMilliseconds = 250;
    /// <summary>
    /// Ceiling on one batch's own timed query work inside a tick; reaching it cuts the batch short
    /// and marks the stage partial.
    /// </summary>
    private const double AbortBatchMilliseconds = 120;
    /// <summary>
    /// A stage whose median frame period exceeds this is the last one run, even when none of its
    /// batches were cut short.
    /// </summary>
    private const double StopEscalatingMedianMilliseconds = 33;

    /// <summary>
    /// Stage 0 issues no queries, so its median frame period is the baseline that every later stage
    /// is read against. Each later stage doubles the count.
    /// </summary>
    private static readonly int[] Stages = { 0, 4, 8, 16, 32, 64, 128, 256 };

    private readonly Journal log;
    private readonly IFramework framework;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly CollisionQuery collision;

    private bool running;
    private int stageIndex;
    private int tickInStage;
    private uint territory;
    private bool stageTruncated;
    private bool contractBroken;
    private bool skipTransitionTick;
    /// <summary>
    /// Advances once per completed batch so successive batches aim along different bearings, not
    /// the same sixteen directions at the same offset.
    /// </summary>
    private int bearingPhase;
    private int hits;
    private int misses;
    private int refused;

    private readonly Stopwatch stopwatch = new();

    // How many queries the tick whose frame is measured next issued; -1 when no tick is to be measured.
    private int previousTickQueries = -1;

    private readonly List<double> frameSamples = new();
    private readonly List<double> querySamples = new();
    private readonly List<int> issuedSamples = new();

    public QueryBench(Journal log, IFramework framework, IObjectTable objects, IClientState clientState, CollisionQuery collision) {
        this.log = log;
        this.framework = framework;
        this.objects = objects;
        this.clientState = clientState;
        this.collision = collision;
    }

    public bool Running => running;

    /// <returns>A one-line summary of what is about to happen, for the chat box.</returns>
    public string Start() {
        if (this.running) {
            return "the collision benchmark is already running; /xiva collision bench stop ends it";
        }
        if (this.objects.LocalPlayer is null) {
            return "no character in the world, so there is no collision to query";
        }

        this.running = true;
        this.stageIndex = 0;
        this.tickInStage = 0;
        this.contractBroken = false;
        // The first tick after starting only establishes a frame to measure from; the frame period
        // it reports carries no queries of this benchmark.
        this.skipTransitionTick = true;
        this.previousTickQueries = -1;
        this.territory = this.clientState.TerritoryType;
        this.ResetStage();

        this.log.Section("collision query benchmark");
        this.log.Line($"[bench] territory {this.territory}, {Stages.Length} stages of {TicksPerStage} ticks");
        this.log.Line(
            "[bench] workload per query, rotating: ground ray down 5y; swept sphere (client-chosen radius) over 1y; " +
            "horizontal ray 25y; upward ray 100y");
        this.log.Line("[bench] frame period is Dalamud's own IFramework.UpdateDelta, sampled at the top of the tick");

        // Worst case if every stage runs in full at 60 frames per second: 8 stages × 90 ticks / 60
        // = 12 seconds, not counting the ticks that close each stage.
        var worstSeconds = (Stages.Length * TicksPerStage) / 60.0;
        return $"collision benchmark started — about {worstSeconds:F0} seconds, the game will stutter on purpose. " +
               "Results go to the journal.";
    }

    /// <returns>A one-line summary, for the chat box.</returns>
    public string Stop() {
        if (!this.running) {
            return "the collision benchmark is not running";
        }

        this.Finish("stopped on request");
        return "collision benchmark stopped; partial results are in the journal";
    }

    /// <summary>Drives one tick per frame. Called from the plugin's foreground update.</summary>
    public void OnUpdate() {
        if (!this.running) {
            return;
        }

        // Read before anything else in the tick, because it describes the frame that has just
        // ended, not the work this tick is about to do.
        var frameMilliseconds = this.framework.UpdateDelta.TotalMilliseconds;

        var player = this.objects.LocalPlayer;
        if (player is null || this.clientState.TerritoryType != this.territory) {
            this.Finish("ended early: the player left the world or changed territory");
            return;
        }

        // The frame that just ended is the one that carried the previous tick's queries.
        if (this.previousTickQueries >= 0) {
            if (frameMilliseconds > AbortFrameMilliseconds) {
                this.Finish($"ended early: a frame took {frameMilliseconds:F1} ms, past the {AbortFrameMilliseconds:F0} ms ceiling, " +
                    $"after a tick issuing {this.previousTickQueries} queries");
                return;
            }
            this.frameSamples.Add(frameMilliseconds);
        }

        // One tick is skipped at start, and ticks are also skipped as each stage closes, so a
        // frame that straddles two workloads is never sampled into either stage.
        if (this.skipTransitionTick) {
            this.skipTransitionTick = false;
            this.previousTickQueries = -1;
            return;
        }

        // Closing a stage takes a tick of its own that issues nothing. Setting previousTickQueries
        // to -1 keeps the next frame from being sampled into the new stage.
        if (this.tickInStage >= TicksPerStage) {
            this.CompleteStage(Stages[this.stageIndex]);
            if (!this.running) {
                return;
            }
            this.previousTickQueries = -1;
            return;
        }

        var issued = this.RunQueries(player.Position, Stages[this.stageIndex]);
        // A refusal means the query never ran, so any timing taken afterwards no longer measures
        // the workload the stage claims to measure.
        if (this.contractBroken) {
            this.Finish("ended early: a collision query was REFUSED mid-benchmark, so the caller contract was broken " +
                "and every timing after that point is untrustworthy");
            return;
        }

        this.previousTickQueries = issued;
        this.tickInStage++;
    }

    /// <summary>
    /// Issues one batch of <paramref name="count"/> queries, rotating through four kinds so the
    /// costs are not measured in isolation, with the bearings turning from batch to batch. The
    /// batch is cut short once its own timed work reaches the in-tick ceiling.
    /// </summary>
    private int RunQueries(Vector3 root, int count) {
        if (count == 0) {
            return 0;
        }

        var origin = MovementRules.BodyCentre(root);
        this.stopwatch.Restart();
        var issued = 0;
        for (var i = 0; i < count; i++) {
            var kind = i % 4;
            // Four consecutive queries share one bearing, and the bearing steps by 22.5 degrees.
            // For example, i = 9 with phase 3 gives (2 + 3) % 16 = 5, which is 112.5 degrees.
            var angle = ((i / 4 + this.bearingPhase) % 16) * Math.PI / 8;
            // Degree 0 points along −Z and angles increase toward +X, the same convention RiseScan
            // uses for its eight bearings.
            var bearing = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));

            var outcome = kind switch {
                0 => this.collision.Ray(origin, new Vector3(0f, -1f, 0f), 6.01f, MaterialFilters.BodyContact, out _),
                1 => this.collision.Sweep(origin, 0.5f, bearing, 1f, MaterialFilters.BodyContact, out _),
                2 => this.collision.Ray(origin, bearing, 25f, MaterialFilters.BodyContact, out _),
                _ => this.collision.Ray(origin, new Vector3(0f, 1f, 0f), 100f, MaterialFilters.BodyContact, out _),
            };

            switch (outcome) {
                case QueryOutcome.Hit:
                    this.hits++;
                    issued++;
                    break;
                case QueryOutcome.Miss:
                    this.misses++;
                    issued++;
                    break;
                default:
                    this.refused++;
                    this.contractBroken = true;
                    // Returns before the stopwatch is stopped and before the batch is recorded, so
                    // a refused batch adds no sample; OnUpdate then ends the run.
                    return issued;
            }

            // Checked after each query, so a cut batch always completes at least one query and can
            // overrun the ceiling by the cost of that last query.
            if (this.stopwatch.Elapsed.TotalMilliseconds >= AbortBatchMilliseconds) {
                this.stageTruncated = true;
                break;
            }
        }

        this.stopwatch.Stop();
        this.bearingPhase++;
        this.querySamples.Add(this.stopwatch.Elapsed.TotalMilliseconds);
        this.issuedSamples.Add(issued);
        return issued;
    }

    private void CompleteStage(int perTick) {
        var frames = this.frameSamples.ToArray();
        var queries = this.querySamples.ToArray();
        Array.Sort(frames);
        Array.Sort(queries);

        var medianFrame = Percentile(frames, 0.5);
        // With no issued samples the stage is treated as complete at its nominal count, so the
        // zero-query stage is never reported as partial.
        var medianIssued = this.issuedSamples.Count == 0 ? perTick : MedianInt(this.issuedSamples);
        // Median block time divided by median issued count. For example, a 2.4 ms block over 32
        // queries gives 0.075 ms per query. For the zero stage this is 0.
        var perQuery = medianIssued > 0 && queries.Length != 0 ? Percentile(queries, 0.5) / medianIssued : 0;

        // The note is what stops a partial figure being read as a whole one.
        var partial = medianIssued == perTick
            ? string.Empty
            : $" PARTIAL: the batch was cut short at a median of {medianIssued} of {perTick} queries " +
              $"by the {AbortBatchMilliseconds:F0} ms in-tick ceiling";

        this.log.Line(
            $"[bench] {perTick,4} queries/tick - frame ms median {medianFrame:F2} " +
            $"p90 {Percentile(frames, 0.9):F2} p99 {Percentile(frames, 0.99):F2} max {Max(frames):F2}; " +
            $"query block ms median {Percentile(queries, 0.5):F3} p99 {Percentile(queries, 0.99):F3}; " +
            $"per query {perQuery:F4} ms; frames over 20ms {CountOver(frames, 20)}/{frames.Length}" +
            partial);

        var stopWithNextStage = medianFrame > StopEscalatingMedianMilliseconds;
        // Both stop conditions are read before ResetStage clears stageTruncated. A truncated stage
        // takes priority over a slow median when choosing the reason given.
        var stopWithAbortedStage = this.stageTruncated;
        this.stageIndex++;
        this.tickInStage = 0;
        this.ResetStage();

        if (stopWithAbortedStage) {
            this.Finish($"stopped escalating: {perTick} queries/tick could not complete inside the " +
                $"{AbortBatchMilliseconds:F0} ms in-tick ceiling");
            return;
        }

        if (stopWithNextStage) {
            this.Finish($"stopped escalating: {perTick} queries/tick already pushed the median frame to {medianFrame:F1} ms");
            return;
        }

        if (this.stageIndex >= Stages.Length) {
            this.Finish("completed all stages");
        }
    }

    private static int MedianInt(List<int> values) {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        // For an even count this picks the upper of the two middle values rather than averaging
        // them.
        return sorted[sorted.Length / 2];
    }

    /// <summary>Clears every per-stage buffer.</summary>
    private void ResetStage() {
        this.frameSamples.Clear();
        this.querySamples.Clear();
        this.issuedSamples.Clear();
        this.stageTruncated = false;
    }

    private void Finish(string why) {
        this.running = false;
        this.log.Line($"[bench] {why}");
        this.log.Line($"[bench] {this.hits} queries struck a surface, {this.misses} found nothing, {this.refused} were REFUSED by the caller contract and never ran");
        this.log.Line($"[bench] {this.collision.Describe()}");
        this.log.Line("[bench] the useful number is the largest queries/tick whose median frame period matches the zero-query baseline");
        this.hits = 0;
        this.misses = 0;
        this.refused = 0;
        this.previousTickQueries = -1;
        // Cleared so that a later Start, which sets it again, begins from a known state.
        this.skipTransitionTick = false;
        this.contractBroken = false;
    }

    private static double Percentile(double[] sorted, double fraction) {
        if (sorted.Length == 0) {
            return 0;
        }

        // Nearest-rank on an already sorted array. For example, with 90 samples, fraction 0.9
        // gives round(80.1) = 80.
        var index = (int)Math.Clamp(Math.Round(fraction * (sorted.Length - 1)), 0d, sorted.Length - 1);
        return sorted[index];
    }

    private static double Max(double[] sorted) {
        return sorted.Length != 0 ? sorted[sorted.Length - 1] : 0;
    }

    private static int CountOver(double[] sorted, double threshold) {
        var count = 0;
        // Counts down from the top of the sorted array and stops at the first value at or below
        // the threshold, so the input must be sorted ascending.
        for (var i = sorted.Length - 1; i >= 0 && sorted[i] > threshold; i--) {
            count++;
        }

        return count;
    }
}
