using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Measures what frame time costs when a pass asks the collision mesh a
/// given number of questions in one tick, at the query shapes this plugin
/// issues.
///
/// Stages double from a 0-query baseline up to 256 queries per tick; each
/// runs for <see cref="TicksPerStage"/> ticks and writes its frame and
/// query-block percentiles to the journal. Escalation stops when the median
/// frame passes <see cref="StopEscalatingMedianMilliseconds"/> or a stage's
/// batch is cut short by <see cref="AbortBatchMilliseconds"/>, and the run
/// ends at once on any frame past <see cref="AbortFrameMilliseconds"/>, on a
/// territory change, or on a refused query.
/// </summary>
internal sealed class QueryBench
{
    /// <summary>Frames measured per stage before the per-query cost is read.</summary>
    private const int TicksPerStage = 90;

    /// <summary>
    /// Any single frame past this ends the benchmark at once: a player is
    /// not being frozen for a quarter second so the roster can run to the end.
    /// </summary>
    private const double AbortFrameMilliseconds = 250d;

    /// <summary>
    /// The in-tick ceiling on the query block itself: a batch running past
    /// this stops issuing for that tick, and the stage it belongs to ends
    /// the escalation.
    /// </summary>
    private const double AbortBatchMilliseconds = 120d;

    /// <summary>
    /// The stage where further escalation stops: the median frame is at or
    /// past two 60 fps frames, and continuing would mean taking real
    /// freezes off a machine in order to measure how slow it is.
    /// </summary>
    private const double StopEscalatingMedianMilliseconds = 33d;

    /// <summary>
    /// 8 stages × 90 ticks = 720 measured ticks. At 60 fps that is about 12 seconds, plus one
    /// unmeasured tick at the start and one at each stage boundary.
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
    private int bearingPhase;
    private int hits;
    private int misses;
    private int refused;

    private readonly Stopwatch stopwatch = new();

    /// <summary>The queries issued in the previous tick; -1 when no measured tick precedes this one, so its frame is not sampled.</summary>
    private int previousTickQueries = -1;

    private readonly List<double> frameSamples = new();
    private readonly List<double> querySamples = new();

    /// <summary>What each tick that was actually measured really issued; below the requested count when a tick hit the in-tick ceiling and stopped there.</summary>
    private readonly List<int> issuedSamples = new();

    public QueryBench(Journal log, IFramework framework, IObjectTable objects, IClientState clientState, CollisionQuery collision)
    {
        this.log = log;
        this.framework = framework;
        this.objects = objects;
        this.clientState = clientState;
        this.collision = collision;
    }

    public bool Running => running;

    /// <summary>
    /// Starts a run; the return value goes to the chat. A second call while
    /// one is running is refused rather than resetting the results, so a stray
    /// re-run cannot throw away a partial table.
    /// </summary>
    public string Start()
    {
        if (running)
        {
            return "the collision benchmark is already running; /xiva collision bench stop ends it";
        }
        if (objects.LocalPlayer == null)
        {
            return "no character in the world, so there is no collision to query";
        }

        running = true;
        stageIndex = 0;
        tickInStage = 0;
        contractBroken = false;
        // The first tick after starting is not charged to any stage.
        skipTransitionTick = true;
        previousTickQueries = -1;
        territory = clientState.TerritoryType;
        ResetStage();

        log.DebugSection("collision query benchmark");
        log.Debug($"[bench] territory {territory}, {Stages.Length} stages of {TicksPerStage} ticks");
        log.Debug("[bench] workload per query, rotating: ground ray down 5y; swept sphere (client-chosen radius) over 1y; horizontal ray 25y; upward ray 100y");
        log.Debug("[bench] frame period is Dalamud's own IFramework.UpdateDelta, sampled at the top of the tick");

        // 8 × 90 / 60 = 12, so this tells the player "about 12 seconds". It assumes 60 fps and
        // ignores the transition ticks.
        var seconds = Stages.Length * TicksPerStage / 60d;
        return $"collision benchmark started — about {seconds:F0} seconds, the game will stutter on purpose. " +
               "Results go to the journal.";
    }

    public string Stop()
    {
        if (!running)
        {
            return "the collision benchmark is not running";
        }
        Finish("stopped on request");
        return "collision benchmark stopped; partial results are in the journal";
    }

    public void OnUpdate()
    {
        if (!running)
        {
            return;
        }

        // Read first: the update delta is the period since the previous tick,
        // so it covers the queries issued during that tick.
        var frameMilliseconds = framework.UpdateDelta.TotalMilliseconds;

        var player = objects.LocalPlayer;
        if (player == null || clientState.TerritoryType != territory)
        {
            Finish("ended early: the player left the world or changed territory");
            return;
        }

        // Negative only after a tick that ran no batch. The 0-query baseline stage returns 0 here,
        // so its frames are still sampled.
        if (previousTickQueries >= 0)
        {
            // The abort check comes before the sample is added, so a frame that ends the run never
            // enters a stage's percentiles.
            if (frameMilliseconds > AbortFrameMilliseconds)
            {
                Finish(
                    $"ended early: a frame took {frameMilliseconds:F1} ms, past the {AbortFrameMilliseconds:F0} ms ceiling, " +
                    $"after a tick issuing {previousTickQueries} queries");
                return;
            }
            frameSamples.Add(frameMilliseconds);
        }

        // The first tick after starting neither runs a stage nor closes one,
        // so its frame is not charged to any stage.
        if (skipTransitionTick)
        {
            skipTransitionTick = false;
            // Kept at -1 so the next frame, which covers this idle tick, is not sampled.
            previousTickQueries = -1;
            return;
        }

        var stage = Stages[stageIndex];
        // A stage closes on the tick after its 90th batch. That tick's frame covers batch 90 and
        // was sampled above, giving each stage exactly 90 frame samples.
        if (tickInStage >= TicksPerStage)
        {
            CompleteStage(stage);
            if (!running)
            {
                return; // CompleteStage decided to stop
            }
            // This closing tick issues nothing, so the next frame covers no batch and is left
            // unsampled.
            previousTickQueries = -1;
            // Measure the first tick of the next stage from the next frame,
            // without this one's samples.
            return;
        }

        var issued = RunQueries(player.Position, stage);
        // A refused query is not "zero queries issued": it means a caller broke
        // the contract, and the numbers for the rest of this run cannot be
        // compared against the zero-query baseline.
        if (contractBroken)
        {
            Finish("ended early: a collision query was REFUSED mid-benchmark, so the caller contract was broken and every timing after that point is untrustworthy");
            return;
        }
        previousTickQueries = issued;
        tickInStage++;
    }

    /// <summary>
    /// Issues <paramref name="count"/> queries rotating four shapes, aimed
    /// from the player's body centre: a ray down to the ground, a swept sphere
    /// along a bearing, a horizontal ray along a bearing and a long upward ray.
    /// The bearing changes from query to query and from tick to tick.
    /// </summary>
    /// <returns>What was actually issued; short of <paramref name="count"/> only when a tick hit the in-tick ceiling and stopped there.</returns>
    private int RunQueries(Vector3 root, int count)
    {
        // No stopwatch, no query sample and no issued sample for a zero count. For the baseline,
        // CompleteStage then takes the requested 0 as issued and reports 0 ms per query.
        if (count == 0)
        {
            return 0;
        }

        var origin = MovementRules.BodyCentre(root);

        stopwatch.Restart();
        var issued = 0;
        for (var i = 0; i < count; i++)
        {
            var kind = i % 4;
            // The shape changes every query and the bearing every four queries, through 16
            // bearings of 22.5°. bearingPhase shifts the start by one each tick. For example, i =
            // 5 with phase 3 gives (1 + 3) % 16 = 4, which is 90°, so along = (1, 0, 0).
            var angle = ((i / 4) + bearingPhase) % 16 * Math.PI / 8d;
            var along = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));

            var outcome = kind switch
            {
                0 => collision.Ray(origin, new Vector3(0f, -1f, 0f), 6.01f, MaterialFilters.BodyContact, out _),
                1 => collision.Sweep(origin, MovementRules.BodyRadius, along, 1f, MaterialFilters.BodyContact, out _),
                2 => collision.Ray(origin, along, 25f, MaterialFilters.BodyContact, out _),
                _ => collision.Ray(origin, new Vector3(0f, 1f, 0f), 100f, MaterialFilters.BodyContact, out _),
            };

            switch (outcome)
            {
                case QueryOutcome.Hit: hits++; issued++; break;
                case QueryOutcome.Miss: misses++; issued++; break;
                // A refused query leaves without stopping the stopwatch or adding samples, and
                // OnUpdate then ends the run.
                default: refused++; contractBroken = true; return issued;
            }

            // The in-tick ceiling: a batch that cannot finish inside it ends
            // here, and the stage is then reported as cut short.
            if (stopwatch.Elapsed.TotalMilliseconds >= AbortBatchMilliseconds)
            {
                stageTruncated = true;
                break;
            }
        }

        stopwatch.Stop();
        // Not reached on a refusal or a zero-count tick, so those leave the bearing rotation where
        // it was.
        bearingPhase++;
        querySamples.Add(stopwatch.Elapsed.TotalMilliseconds);
        issuedSamples.Add(issued);
        return issued;
    }

    private void CompleteStage(int perTick)
    {
        var frames = frameSamples.ToArray();
        var queries = querySamples.ToArray();
        Array.Sort(frames);
        Array.Sort(queries);

        var frameMedian = Percentile(frames, 0.5);
        var issued = issuedSamples.Count == 0 ? perTick : MedianInt(issuedSamples);
        // The median block time divided by the median issued count. For example, 2.0 ms for 64
        // queries gives 0.0313 ms per query.
        var perQuery = issued > 0 && queries.Length > 0 ? Percentile(queries, 0.5) / issued : 0d;

        var cut = issued == perTick
            ? string.Empty
            : $" PARTIAL: the batch was cut short at a median of {issued} of {perTick} queries " +
              $"by the {AbortBatchMilliseconds:F0} ms in-tick ceiling";
        log.Debug(
            $"[bench] {perTick,4} queries/tick - frame ms median {frameMedian:F2} " +
            $"p90 {Percentile(frames, 0.90):F2} p99 {Percentile(frames, 0.99):F2} max {Max(frames):F2}; " +
            $"query block ms median {Percentile(queries, 0.5):F3} p99 {Percentile(queries, 0.99):F3}; " +
            $"per query {perQuery:F4} ms; frames over 20ms {CountOver(frames, 20d)}/{frames.Length}" +
            cut);

        // Both are captured before ResetStage clears the stage state. Truncation is tested first,
        // so that cause is the one reported when both apply.
        var slowDown = frameMedian > StopEscalatingMedianMilliseconds;
        var wasTruncated = stageTruncated;
        // Advanced before the checks, so after the last stage this equals Stages.Length.
        stageIndex++;
        tickInStage = 0;
        ResetStage();

        if (wasTruncated)
        {
            Finish(
                $"stopped escalating: {perTick} queries/tick could not complete inside " +
                $"the {AbortBatchMilliseconds:F0} ms in-tick ceiling");
        }
        else if (slowDown)
        {
            Finish(
                $"stopped escalating: {perTick} queries/tick already pushed the median frame " +
                $"to {frameMedian:F1} ms");
        }
        else if (stageIndex >= Stages.Length)
        {
            Finish("completed all stages");
        }
    }

    /// <summary>
    /// The middle of the issued counts of the ticks that were measured (the
    /// upper one for an even count), as a whole number of queries, so a cut
    /// batch reports a count that actually ran.
    /// </summary>
    private static int MedianInt(List<int> values)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        // For an even count the upper middle is taken: [1, 2, 3, 4] gives index 2, which is 3.
        return sorted[sorted.Length / 2];
    }

    private void ResetStage()
    {
        frameSamples.Clear();
        querySamples.Clear();
        issuedSamples.Clear();
        stageTruncated = false;
    }

    private void Finish(string why)
    {
        // Stage samples are not cleared here; Start's ResetStage clears them before the next run.
        // The counters are zeroed only after the summary lines above have been written.
        running = false;
        log.Debug($"[bench] {why}");
        log.Debug($"[bench] {hits} queries struck a surface, {misses} found nothing, " +
                  $"{refused} were REFUSED by the caller contract and never ran");
        log.Debug($"[bench] {collision.Describe()}");
        log.Debug("[bench] the useful number is the largest queries/tick whose median frame period matches the zero-query baseline");
        hits = 0;
        misses = 0;
        refused = 0;
        previousTickQueries = -1;
        skipTransitionTick = false;
        contractBroken = false;
    }

    /// <summary>
    /// Nearest-rank percentile from a sorted array: the position the fraction
    /// names is rounded to the closest element.
    /// </summary>
    private static double Percentile(double[] sorted, double fraction)
    {
        if (sorted.Length == 0)
        {
            return 0d;
        }
        // Math.Round rounds halves to even. For 90 samples, 0.5 gives 44.5, which becomes 44; 0.90
        // gives 80.1, which becomes 80; 0.99 gives 88.11, which becomes 88.
        var index = (int)Math.Clamp(Math.Round(fraction * (sorted.Length - 1)), 0, sorted.Length - 1);
        return sorted[index];
    }

    /// <summary>The largest value in a sorted array; 0 for an empty one.</summary>
    private static double Max(double[] sorted)
    {
        return sorted.Length == 0 ? 0d : sorted[^1];
    }

    private static int CountOver(double[] sorted, double threshold)
    {
        var count = 0;
        // Walks down from the largest sample and stops at the first one not over the threshold.
        // This relies on the array being sorted.
        for (var i = sorted.Length - 1; i >= 0 && sorted[i] > threshold; i--)
        {
            count++;
        }
        return count;
    }
}
