/*
 * Records route-following while the developer journal is on, one session per chosen destination,
 * territory and navigation epoch. OnUpdate runs once per tick and feeds Update, which opens or
 * closes sessions and samples sound, cost, movement, checkpoints and beeps into counters and
 * histograms. The route hook methods (ArchiveRequested through StretchUnrepaired) add to the same
 * counters, and Begin clears those counters at the start of each session. Trace writes throttled
 * per-tick lines. Summarize writes the closing report once per session, when guidance stops, the
 * destination or territory changes, or Arrived reports an arrival. Any exception stops the
 * recorder for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Dalamud.Plugin.Services;
using XivAccess.Audio;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Developer-only breadcrumbs for route-following. Aggregates are bounded
/// by route quality classes, heights, checkpoints, routes, clock ticks,
/// beep intervals, question/cost bands, and the fixed reason vocabulary;
/// the summary names at most sixteen quiet reasons.
/// Normal play pays one flag read. If diagnostics break, stop quietly.
/// </summary>
internal sealed class GuidanceTrace(Journal log, IObjectTable objects, NavTarget navigation)
{
    /// <summary>The common on-course trace interval, about a tenth of a second.</summary>
    private const int TraceEveryTicks = 6;
    /// <summary>
    /// Tick interval used when the player has not moved, the state text is unchanged and no beep
    /// onset is waiting to be reported.
    /// </summary>
    private const int StationaryTraceEveryTicks = 60;
    /// <summary>
    /// Movement of at most this many yalms, horizontally or vertically, since the last written
    /// trace counts as standing still.
    /// </summary>
    private const float StationaryYalms = 0.05f;
    /// <summary>
    /// A single-tick horizontal step longer than this is left out of the walked distance.
    /// </summary>
    private const float TeleportYalms = 5.0f;
    private const int MaxReasonLines = 16;
    /// <summary>
    /// Questions per tick are counted in buckets 0 to 8192, and any larger count lands in the last
    /// bucket.
    /// </summary>
    private const int QuestionBuckets = 8192;
    private const int MillisecondBuckets = 10_000;
    /// <summary>
    /// Each guide-time bucket is a hundredth of a millisecond wide, so 2.345 ms divides to 234.5
    /// and truncates into bucket 234; everything at or above 100 ms shares bucket 10000.
    /// </summary>
    private const float MillisecondBucketWidth = 0.01f;

    /// <summary>The vocabulary the quiet histogram is keyed by; numbers fold into #.</summary>
    private static readonly Regex Numbers = new(@"-?\d+(\.\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Once set, OnUpdate and Arrived return at once for the rest of the process. The hook counters
    /// keep counting, because they do not check this flag.
    /// </summary>
    private bool failed;
    /// <summary>
    /// An arrival reported before Update has begun a session for the current epoch; it is written
    /// right after that session begins.
    /// </summary>
    private string? pendingArrival;
    private bool active;
    private bool summarized;

    /// <summary>
    /// A value of -1 matches no epoch, so the first enabled tick always begins a session.
    /// </summary>
    private long epoch = -1;
    private string name = string.Empty;
    private uint territory;
    private long startTimestamp;
    private long ticks;
    private long audibleTicks;
    private long quietTicks;
    private long quietRun;
    private long longestQuiet;
    private int quietEpisodes;
    private long maxQuestions;
    private double maxMilliseconds;
    private double walked;
    private int archivePlans;
    private int rebuilds;
    private int destinationReplans;
    private int localRoutes;
    private int checkpointsReached;
    private int lost;
    private int lostBehind;
    private int rejoins;
    private int stretchesRefused;
    private int stretchesUnrepaired;
    private long beepsHeard;
    private long beepsRendered;
    private Vector3? lastPosition;
    private Vector3? lastSource;
    private Vector3 lastSourcePlayer;
    /// <summary>
    /// Compared by reference with guide.Plan to tell whether the previous audible source came from
    /// the same plan.
    /// </summary>
    private object? lastSourcePlan;
    private ArchiveCheckpoint[]? lastCheckpoints;
    private int lastCheckpointNext;
    /// <summary>
    /// A value of -1 means no whole-zone plan has been recorded yet this session; only the first
    /// plan's length is kept.
    /// </summary>
    private float firstArchiveLength = -1f;
    private readonly List<int> archiveCheckpointCounts = [];
    private float firstLocalLength = -1f;
    private Vector3? lastPublished;
    private Vector3 lastTracePosition;
    private bool lastAudible = true;

    /// <summary>
    /// A value of -1 marks a missing baseline, so the first onset reading after Begin counts no
    /// beeps.
    /// </summary>
    private long lastHeard = -1;
    private long lastRendered = -1;

    private string lastReason = string.Empty;
    private string lastReasonKey = string.Empty;
    /// <summary>
    /// This sentinel makes the first trace of a session write whatever the interval.
    /// </summary>
    private long lastTraceTick = long.MinValue;
    private string lastTraceState = string.Empty;
    private bool lastTraceAudible;
    private long windowQuestions;

    /// <summary>
    /// The tick and the aim of the most recent heard beep, held until the next written trace line
    /// reports them.
    /// </summary>
    private long onsetTick = -1;
    private Vector3? onsetSource;
    private bool onsetPending;

    /// <summary>
    /// Maps each number-folded quiet reason to its total quiet ticks and the number of quiet runs
    /// that began under it.
    /// </summary>
    private readonly Dictionary<string, (long Ticks, int Episodes)> quiet = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> turns = new(StringComparer.Ordinal);
    /// <summary>
    /// One extra slot, so the clamped top value still has an index.
    /// </summary>
    private readonly int[] questionHistogram = new int[QuestionBuckets + 1];
    private readonly int[] millisecondHistogram = new int[MillisecondBuckets + 1];

    #region Entry points — failure segregated

    /// <summary>
    /// Enabled by the main beacon hook before any route-following material
    /// is sampled. The counts describe the work guidance performed.
    /// </summary>
    public void OnUpdate(long tick, bool grounded, long questions, double milliseconds, uint currentTerritory,
        RouteGuide guide, BeaconDriver driver, BeepOnsets onsets)
    {
        if (failed) return;

        // Because active is cleared here, switching the journal back on begins a fresh session on
        // the next tick instead of resuming the old one.
        if (!Journal.Developer)
        {
            // Turning the journal off ends the recording: nothing should
            // later write a final destination into an idle recorder.
            active = false;
            pendingArrival = null;
            return;
        }

        try
        {
            Update(tick, grounded, questions, milliseconds, currentTerritory, guide, driver, onsets);
        }
        catch (Exception exception)
        {
            Stop(exception);
        }
    }

    /// <summary>
    /// One tick of recording: starts, restarts or closes the session as the
    /// destination changes, then samples sound, cost and movement.
    /// </summary>
    private void Update(long tick, bool grounded, long questions, double milliseconds, uint currentTerritory,
        RouteGuide guide, BeaconDriver driver, BeepOnsets onsets)
    {
        // With no destination, any open session is closed as stopped and the pending arrival is
        // dropped.
        var destination = navigation.Current;
        if (destination is null)
        {
            if (active && !summarized)
                Summarize("guidance stopped before arrival");
            active = false;
            pendingArrival = null;
            return;
        }

        // A new epoch or territory closes the open session with the reason that applies and starts
        // a new one. An arrival deferred by Arrived is then written against the new session, which
        // ends it at once, so the rest of this tick is skipped at the summarized check.
        if (!active || navigation.Epoch != epoch || currentTerritory != territory)
        {
            if (active && !summarized)
                Summarize(currentTerritory != territory
                    ? "the territory changed before arrival"
                    : "another destination was chosen before arrival");
            Begin(tick, destination, currentTerritory);
            if (pendingArrival is { } arrival)
            {
                pendingArrival = null;
                Summarize("arrived at " + arrival);
            }
        }
        else if (summarized && guide.State is GuideState.Following or GuideState.Drop)
        {
            // After a summary for the same destination, recording starts again once the guide is
            // back to Following or Drop.
            Begin(tick, destination, currentTerritory);
        }

        if (summarized) return;

        var position = objects.LocalPlayer?.Position;
        var outcome = driver.LastTick;
        // The driver outcome counts only if it was produced on this same tick; otherwise the tick
        // is treated as quiet, with its own reason.
        var ran = outcome.Tick == tick;
        var source = ran ? outcome.Source : null;
        var reason = !ran ? "the beacon driver did not run this tick"
            : source is null ? (outcome.QuietReason.Length > 0 ? outcome.QuietReason : "no reason was given")
            : string.Empty;

        ticks++;
        // Negative question counts clamp to bucket 0.
        questionHistogram[Math.Clamp(questions, 0L, QuestionBuckets)]++;
        maxQuestions = Math.Max(maxQuestions, questions);
        windowQuestions += questions;
        millisecondHistogram[(int)Math.Clamp(milliseconds / MillisecondBucketWidth, 0d, MillisecondBuckets)]++;
        maxMilliseconds = Math.Max(maxMilliseconds, milliseconds);

        // A jump longer than a teleport threshold is not walking.
        if (position is { } here && lastPosition is { } previous)
        {
            // Distance is measured in X and Z only, so climbing or falling adds nothing to the
            // walked total.
            var step = Horizontal(previous, here);
            if (step <= TeleportYalms) walked += step;
        }

        // Checkpoints and beeps are counted before lastPublished is updated, so a beep heard now
        // is paired with the aim published on the previous tick.
        CountCheckpoints(guide);
        CountBeeps(tick, onsets);

        // A tick is audible only when there is both a source and a player position.
        if (source is { } aim && position is { } player)
        {
            audibleTicks++;
            quietRun = 0;
            NoteTurn(aim, player, grounded, guide);
            lastSource = aim;
            lastSourcePlayer = player;
            lastSourcePlan = guide.Plan;
            lastAudible = true;
        }
        else
        {
            // In this branch a present source means the position was missing; the reason is then
            // still empty and is replaced here.
            if (source.HasValue) reason = "the player's position is unavailable";

            // The regex runs only when the reason text changes. A reason such as "waited 12.5 s"
            // becomes the key "waited # s", which keeps the histogram to a fixed vocabulary.
            if (!string.Equals(reason, lastReason, StringComparison.Ordinal))
            {
                lastReason = reason;
                lastReasonKey = Numbers.Replace(reason, "#");
            }

            var key = lastReasonKey;
            quietTicks++;
            quietRun++;
            quiet.TryGetValue(key, out var sofar);
            // A quiet episode begins on the first quiet tick after an audible one. Begin sets
            // lastAudible to true, so quiet at the start of a session opens an episode.
            var newEpisode = lastAudible;
            if (newEpisode) quietEpisodes++;
            quiet[key] = (sofar.Ticks + 1, sofar.Episodes + (newEpisode ? 1 : 0));
            longestQuiet = Math.Max(longestQuiet, quietRun);
            lastAudible = false;
        }

        // lastPublished is null on quiet ticks, so a beep first noticed on the tick after a quiet
        // one has no aim attached.
        lastPublished = source;
        if (position is { } current) lastPosition = current;
        Trace(tick, position, grounded, guide, source, reason, questions, milliseconds);
    }

    /// <summary>Summarises the recording when the destination is reached.</summary>
    public void Arrived(string destination)
    {
        if (failed || !Journal.Developer) return;

        // If the recorder has not yet begun a session for the current epoch, the arrival is held
        // until Update does.
        if (!active || navigation.Epoch != epoch)
        {
            pendingArrival = destination;
            return;
        }

        if (summarized) return;

        try
        {
            Summarize($"arrived at {destination}");
        }
        catch (Exception exception)
        {
            Stop(exception);
        }
    }

    /// <summary>Permanently disables the recorder without speaking or changing guidance.</summary>
    private void Stop(Exception exception)
    {
        failed = true;
        log.Line($"[guide trace] stopped for this session after {exception.GetType().Name}: {exception.Message}; guidance itself is unaffected");
    }

    #endregion

    #region Hook vocabulary

    /// <summary>A rebuild is the expensive event the recorder exists to surface.</summary>
    public void ArchiveRequested(LegCause cause)
    {
        // Requests for any other cause are not counted here.
        if (cause == LegCause.Rebuild)
            rebuilds++;
        else if (cause == LegCause.DestinationMoved)
            destinationReplans++;
    }

    public void ArchivePlanned(float length, int checkpoints)
    {
        archivePlans++;
        if (firstArchiveLength < 0f) firstArchiveLength = length;
        // One entry per whole-zone plan, listed in order in the summary.
        archiveCheckpointCounts.Add(checkpoints);
    }

    public void LocalRouteAdopted(float length)
    {
        localRoutes++;
        if (firstLocalLength < 0f) firstLocalLength = length;
    }

    public void RouteLost(bool allBehind)
    {
        lost++;
        if (allBehind) lostBehind++;
    }

    public void Rejoin() => rejoins++;

    public void StretchRefused() => stretchesRefused++;

    public void StretchUnrepaired() => stretchesUnrepaired++;

    #endregion

    #region Session bookkeeping

    /// <summary>Starts a fresh recording for a destination.</summary>
    private void Begin(long tick, Destination destination, uint currentTerritory)
    {
        // Resets every per-session counter and baseline. lastSourcePlayer, lastTracePosition and
        // the cached reason pair keep their values, and each is guarded or overwritten before it
        // matters.
        active = true;
        summarized = false;
        epoch = navigation.Epoch;
        territory = currentTerritory;
        name = destination.Name;
        startTimestamp = Stopwatch.GetTimestamp();
        ticks = 0;
        audibleTicks = 0;
        quietTicks = 0;
        quietRun = 0;
        longestQuiet = 0;
        quietEpisodes = 0;
        quiet.Clear();
        turns.Clear();
        Array.Clear(questionHistogram);
        Array.Clear(millisecondHistogram);
        maxQuestions = 0;
        maxMilliseconds = 0;
        walked = 0;
        archivePlans = 0;
        rebuilds = 0;
        destinationReplans = 0;
        firstArchiveLength = -1f;
        archiveCheckpointCounts.Clear();
        localRoutes = 0;
        firstLocalLength = -1f;
        checkpointsReached = 0;
        lost = 0;
        lostBehind = 0;
        rejoins = 0;
        stretchesRefused = 0;
        stretchesUnrepaired = 0;
        beepsHeard = 0;
        beepsRendered = 0;
        lastPosition = null;
        lastAudible = true;
        lastPublished = null;
        lastSource = null;
        lastSourcePlan = null;
        lastCheckpoints = null;
        lastCheckpointNext = 0;
        lastHeard = -1;
        lastRendered = -1;
        lastTraceTick = long.MinValue;
        lastTraceState = string.Empty;
        lastTraceAudible = false;
        windowQuestions = 0;
        onsetTick = -1;
        onsetSource = null;
        onsetPending = false;
    }

    /// <summary>
    /// The checkpoint array's identity tells whether the held progress still
    /// describes the current plan; a new plan only sets the baseline.
    /// </summary>
    private void CountCheckpoints(RouteGuide guide)
    {
        var (checkpoints, next) = guide.ArchiveProgress;

        // A different array instance means a new plan, so the progress index is only taken as the
        // baseline.
        if (!ReferenceEquals(checkpoints, lastCheckpoints))
        {
            lastCheckpoints = checkpoints;
            lastCheckpointNext = next;
            return;
        }

        // Only forward movement counts. For example, next going from 2 to 5 adds 3; falling back
        // to 4 adds nothing but lowers the baseline.
        if (next > lastCheckpointNext)
            checkpointsReached += next - lastCheckpointNext;

        lastCheckpointNext = next;
    }

    /// <summary>
    /// Counts beeps heard and rendered since the last tick; the first
    /// reading only sets the baseline.
    /// </summary>
    private void CountBeeps(long tick, BeepOnsets onsets)
    {
        var audible = onsets.Audible;
        var rendered = onsets.Rendered;

        // For example, Audible rising from 10 to 12 adds 2 heard beeps and marks an onset at this
        // tick.
        if (lastHeard >= 0 && audible > lastHeard)
        {
            beepsHeard += audible - lastHeard;
            onsetTick = tick;
            onsetSource = lastPublished;
            onsetPending = true;
        }

        if (lastRendered >= 0 && rendered > lastRendered)
            beepsRendered += rendered - lastRendered;

        lastHeard = audible;
        lastRendered = rendered;
    }

    #endregion

    #region Turns and quiet windows

    /// <summary>
    /// A turn is the source vector rotating: progress moves the source
    /// forwards along the same direction, so a negative cosine is real
    /// back-tracking, labelled by its antecedent.
    /// </summary>
    private void NoteTurn(Vector3 source, Vector3 player, bool grounded, RouteGuide guide)
    {
        if (lastSource is not { } previous) return;

        // Both vectors run from the player to the source in the X–Z plane, one for the previous
        // audible tick and one for this tick.
        var before = new Vector2(previous.X - lastSourcePlayer.X, previous.Z - lastSourcePlayer.Z);
        var after = new Vector2(source.X - player.X, source.Z - player.Z);
        var lengths = before.Length() * after.Length();
        // A zero-length vector has no direction, so the tick is skipped rather than dividing by
        // zero.
        if (!float.IsFinite(lengths) || lengths <= 0f) return;

        var agreement = Math.Clamp(Vector2.Dot(before, after) / lengths, -1f, 1f);
        // Only a negative cosine, a rotation over 90 degrees, is noted. For example, before (1,0)
        // and after (-1,0.1) give a cosine of about -0.995, or roughly 174 degrees.
        if (agreement >= 0f) return;

        var degrees = MathF.Acos(agreement) * 180f / MathF.PI;
        // The first matching cause is used: a changed plan is named by its leg cause, then
        // airborne, then Drop, then a previous source within half a yalm of the player.
        var cause = guide.Plan != lastSourcePlan ? CauseWord(guide.LegCause)
            : !grounded ? "airborne steering"
            : guide.State == GuideState.Drop ? "descent steering"
            : Horizontal(previous, player) <= 0.5f ? "underfoot"
            : "same plan";
        turns[cause] = turns.GetValueOrDefault(cause) + 1;
        log.Debug($"[guide turn] {degrees:F0} degrees, {cause}: source ({previous.X:F2},{previous.Z:F2}) "
            + $"to ({source.X:F2},{source.Z:F2}), player ({player.X:F2},{player.Z:F2})");
    }

    private static string CauseWord(LegCause cause) => cause switch
    {
        LegCause.Start => "first plan",
        LegCause.Handoff => "handoff",
        LegCause.Rejoin => "rejoin search",
        LegCause.Rebuild => "whole-zone rebuild",
        LegCause.DestinationMoved => "destination moved",
        LegCause.Landing => "landing",
        _ => "retry",
    };

    #endregion

    #region Bounded trace

    private void Trace(long tick, Vector3? position, bool grounded, RouteGuide guide,
        Vector3? source, string reason, long questions, double milliseconds)
    {
        var state = source is { } aim
            ? $"{guide.State} aim=({aim.X:F2},{aim.Z:F2})"
            : $"{guide.State} quiet=\"{reason}\"";

        // A stationary player is traced less often; a change of audibility
        // always writes through.
        var moved = position is { } p
            && (Horizontal(p, lastTracePosition) > StationaryYalms || MathF.Abs(p.Y - lastTracePosition.Y) > StationaryYalms);
        // The difference is taken only after the sentinel check, since tick minus long.MinValue
        // would overflow.
        var since = lastTraceTick == long.MinValue ? long.MaxValue : tick - lastTraceTick;
        var changed = source.HasValue != lastTraceAudible;
        // A change of audibility always writes. Otherwise the short interval applies when the
        // player moved, the state text changed or a beep onset is waiting, and the long interval
        // applies in every other case.
        if (!changed && since < (moved || state != lastTraceState || onsetPending ? TraceEveryTicks : StationaryTraceEveryTicks))
            return;

        var (checkpoints, next) = guide.ArchiveProgress;
        var sb = new StringBuilder(220);
        sb.Append("[guide trace] tick=").Append(tick);
        sb.Append(position is { } at ? $" at=({at.X:F2},{at.Y:F2},{at.Z:F2})" : " at=none");
        sb.Append(grounded ? " grounded" : " airborne");
        sb.Append(' ').Append(state);
        sb.Append($" q={questions}/{windowQuestions} ms={milliseconds:F2}");
        if (checkpoints.Length > 0)
            sb.Append($" checkpoint={Math.Min(next + 1, checkpoints.Length)}/{checkpoints.Length}");
        sb.Append($" leg={guide.LegCause}");
        sb.Append($" beeps={beepsHeard}");
        if (onsetPending)
        {
            sb.Append($" beep@{onsetTick}");
            if (onsetSource is { } fixedAim)
                sb.Append($"=({fixedAim.X:F2},{fixedAim.Z:F2})");
        }

        log.Debug(sb.ToString());
        lastTraceTick = tick;
        if (position is { } traced) lastTracePosition = traced;
        lastTraceState = state;
        lastTraceAudible = source.HasValue;
        // q prints this tick's questions over the total accumulated since the previous written
        // line, including this tick.
        windowQuestions = 0;
        onsetPending = false;
    }

    #endregion

    #region Summary

    private void Summarize(string outcome)
    {
        summarized = true;
        var seconds = (double)(Stopwatch.GetTimestamp() - startTimestamp) / Stopwatch.Frequency;

        log.Debug($"[guide summary] {name}: {outcome} after {ticks} ticks ({seconds:F1} s)");

        var route = firstArchiveLength >= 0f ? $"first whole-zone plan {firstArchiveLength:F1} yalms"
            : firstLocalLength >= 0f ? $"first local route {firstLocalLength:F1} yalms" : "no route";
        // Prefers the first whole-zone plan's length over the first local route's. When neither
        // exists both are -1, and the greater-than-zero check drops the ratio; for example, 150
        // yalms walked on a 100-yalm plan prints 1.50.
        var denominator = firstArchiveLength >= 0f ? firstArchiveLength : firstLocalLength;
        var ratio = denominator > 0f ? $" ({walked / denominator:F2} times the route)" : string.Empty;
        log.Debug($"[guide summary] route: {route}; walked {walked:F1} yalms horizontally{ratio}");

        var checkpoints = archiveCheckpointCounts.Count > 0 ? $" ({string.Join(", ", archiveCheckpointCounts)} checkpoints)" : string.Empty;
        log.Debug($"[guide summary] plans: {archivePlans} whole-zone{checkpoints}, {rebuilds} of them "
            + $"rebuilds and {destinationReplans} for a moved destination; {localRoutes} local routes "
            + $"adopted; {checkpointsReached} checkpoints reached; lost the route {lost} times, "
            + $"{lostBehind} with every remaining point behind; {rejoins} rejoin searches; "
            + $"{stretchesRefused} refused stretches searched locally, {stretchesUnrepaired} of them "
            + "unrepaired");

        log.Debug($"[guide summary] sound: {audibleTicks} audible ticks, {quietTicks} quiet in {quietEpisodes} "
            + $"episodes, longest {longestQuiet} ticks; {beepsHeard} beeps heard "
            + $"of {beepsRendered} rendered");

        var shown = 0;
        long folded = 0;
        var folds = 0;
        // Reasons are ordered by quiet ticks, largest first. The first sixteen get their own
        // lines, and the ticks of the rest are added into one folded line.
        foreach (var (reason, (duration, episodes)) in quiet.OrderByDescending(pair => pair.Value.Ticks))
        {
            if (shown < MaxReasonLines)
            {
                log.Debug($"[guide summary] quiet {duration} ticks in {episodes} episodes: {reason}");
                shown++;
            }
            else
            {
                folded += duration;
                folds++;
            }
        }

        if (folds > 0)
            log.Debug($"[guide summary] quiet {folded} more ticks under {folds} other reasons");

        // Only turns over 90 degrees reach this dictionary, grouped by cause word.
        var totalTurns = turns.Values.Sum();
        var causes = totalTurns == 0 ? string.Empty : " (" + string.Join(", ", turns.OrderByDescending(pair => pair.Value).Select(pair => $"{pair.Key} {pair.Value}")) + ")";
        log.Debug($"[guide summary] turns over 90 degrees: {totalTurns}{causes}");

        // Guide-time percentiles are bucket indexes scaled back to milliseconds by the bucket
        // width.
        log.Debug($"[guide summary] questions per tick over {ticks} ticks: p50 {Percentile(questionHistogram, 0.50)}, "
            + $"p95 {Percentile(questionHistogram, 0.95)}, max {maxQuestions}; guide time p50 {Percentile(millisecondHistogram, 0.50) * MillisecondBucketWidth:F2} ms, "
            + $"p95 {Percentile(millisecondHistogram, 0.95) * MillisecondBucketWidth:F2} ms, max {maxMilliseconds:F2} ms");
    }

    /// <summary>Nearest bucket at or above the requested share of recorded ticks.</summary>
    private static int Percentile(int[] histogram, double share)
    {
        long total = 0;
        foreach (var count in histogram) total += count;
        if (total == 0) return 0;

        // The required count is at least 1, so the first non-empty bucket can answer. For example,
        // with counts [5,10,5] the p50 needs 10, the running sum reaches 15 at index 1, and 1 is
        // returned.
        var need = Math.Max(1L, (long)Math.Ceiling(share * total));
        long seen = 0;
        for (var index = 0; index < histogram.Length; index++)
        {
            seen += histogram[index];
            if (seen >= need) return index;
        }

        return histogram.Length - 1;
    }

    #endregion

    /// <summary>
    /// Ignores Y, so heights play no part in distances built from it.
    /// </summary>
    private static float Horizontal(Vector3 a, Vector3 b) => new Vector2(b.X - a.X, b.Z - a.Z).Length();
}
