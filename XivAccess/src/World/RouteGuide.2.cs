/*
 * Drives turn-by-turn guidance toward the navigation's current destination, one game frame at a
 * time. Each OnUpdate checks the destination, territory and grounded state, then either prepares a
 * whole-zone archive corridor on a background task, advances a budgeted local route search, or
 * certifies a live aim point along the adopted route. The archive corridor is a list of
 * checkpoints, and each leg between them is a separate local search. All the work shares mutable
 * state: plan, progress, the checkpoints and the aim. AimFor returns only an aim published during
 * the same tick and destination choice, so OnUpdate must run before AimFor in each frame.
 */
using System.Diagnostics;
using System.Numerics;
using Dalamud.Game.ClientState.Objects;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.World;

/// <summary>Owns arrival beacons and the live-certified whole-zone route runtime.</summary>
internal sealed class RouteGuide : IDisposable
{
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly NavTarget navigation;
    private readonly RouteSearch search;
    private readonly ZoneSketch zoneSketch;
    private readonly ArchiveCorridorPlanner archivePlanner;
    private readonly ChainCertifier chains;
    private readonly CollisionQuery collision;
    private readonly DestinationWindow window;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly Journal log;
    /// <summary>
    /// Scratch list handed to every chains.Certify call in this class. Each caller clears it first,
    /// so a connector built by one certification never leaks into the next.
    /// </summary>
    private readonly List<RouteStep> aimChain = new();
    /// <summary>
    /// Drives the branch taken in OnUpdate. Idle with startPending set means a search is queued for
    /// a later frame rather than abandoned.
    /// </summary>
    private GuideState state;
    /// <summary>
    /// The route being followed. Null means there is nothing to steer along, though a search may
    /// still be running to produce one.
    /// </summary>
    private Route? plan;
    /// <summary>
    /// Non-null only while a corridor task is building or finished but not yet collected.
    /// UpdateArchive polls it once per frame and never blocks on it.
    /// </summary>
    private Task<ArchiveCorridor>? archiveTask;
    private CancellationTokenSource? archiveCancellation;
    /// <summary>
    /// Ordered corridor checkpoints, with archiveNext indexing the first one not yet reached. An
    /// empty array means no archive plan is active, and many branches test that.
    /// </summary>
    private ArchiveCheckpoint[] archiveCheckpoints = [];
    private int archiveNext;
    /// <summary>
    /// Grants one local re-search of the same checkpoint after a route loses attachment. A second
    /// loss rebuilds the whole archive corridor instead.
    /// </summary>
    private bool localCheckpointRepairAttempted;
    /// <summary>
    /// Stops StartSearch and TakeResult from starting the archive again for the same choice. Reset,
    /// a landing away from a planned descent, and moving away from a failure all clear it.
    /// </summary>
    private bool archiveAttempted;
    /// <summary>
    /// Stopwatch timestamp taken in BeginArchive. UpdateArchive fails the destination if no
    /// territory archive turns up within 10 seconds of it.
    /// </summary>
    private long archiveStartedTicks;
    private ArchiveDrop? archiveDrop;
    private long doorWaitStartedTicks;
    /// <summary>
    /// Destination position captured in BeginArchive. While any archive work is active, OnUpdate
    /// restarts the choice once the destination drifts more than RouteGoalDrift from this point.
    /// </summary>
    private Vector3 archiveGoal;
    /// <summary>
    /// Player position when the corridor task was launched. A finished corridor is thrown away if
    /// the player has since moved more than RouteGoalDrift from it.
    /// </summary>
    private Vector3 archiveStart;
    /// <summary>
    /// Set once a door crossing has been proven clear. OnUpdate consumes it exactly once as
    /// StartSearch's doorCleared argument, which lets that call route through the door checkpoint
    /// instead of rechecking it.
    /// </summary>
    private bool pendingDoorClear;
    /// <summary>
    /// Territory the current plan belongs to. Reset sets it to 0, so every caller of Reset that
    /// keeps guiding reassigns it immediately afterwards.
    /// </summary>
    private uint planTerritory;

    /// <summary>
    /// Index of the last route step the player has completed. -1 means the player is still at the
    /// origin, before the first step.
    /// </summary>
    private int progress = -1;

    // Progress is the projected arc-length of the player's own path along the route, accumulated
    // one sample at a time rather than remeasured on every frame.
    private float progressAlong;
    /// <summary>
    /// Position used for the previous progress sample. AdvanceProgress sizes its search window from
    /// how far the player moved since this point.
    /// </summary>
    private Vector3 progressSample;
    private bool haveProgressSample;

    /// <summary>The aim cue's whole view of the plan is this point; <see langword="null"/> means <i>do not step</i> and the reason is <see cref="aimRefusal"/>.</summary>
    private AimPoint? aim;
    private string aimRefusal = "nothing has been asked for yet";
    /// <summary>
    /// Refusal text from the last failed aim candidate. UpdateAim mutes the cue with it once every
    /// candidate in a frame has failed.
    /// </summary>
    private string lastRefusal = string.Empty;
    /// <summary>
    /// The last descent refusal that was logged. It is kept so an unchanged refusal is not written
    /// to the journal every frame.
    /// </summary>
    private string lastDropRefusal = string.Empty;
    /// <summary>
    /// Same de-duplication for the "cannot start yet" journal lines written by StartSearch.
    /// </summary>
    private string lastGroundedRefusal = string.Empty;
    /// <summary>
    /// Route step index of the last grounded aim. While airborne, steering continues from it, and
    /// RetainedAimIndex reuses it as the previous aim. -1 means no step is attached.
    /// </summary>
    private int airborneIndex = -1;
    /// <summary>
    /// True when the plan has not yet been joined to the player's real position. The next grounded
    /// UpdateAim then runs TryAnchor before any aim is published.
    /// </summary>
    private bool needsAnchor;

    /// <summary>
    /// Per-frame record of each candidate UpdateAim tried and why it failed. It is cleared at the
    /// start of each grounded aim pass and logged by ReportAimFailure.
    /// </summary>
    private readonly List<string> aimAttempts = new();
    /// <summary>
    /// Step indices already certified this frame. Different wanted distances can map to the same
    /// step, and this list keeps one step from being checked twice.
    /// </summary>
    private readonly List<int> aimTried = new();
    /// <summary>
    /// Navigation epoch of the choice being guided. -1 means none, and aims carry it so one made
    /// for an earlier choice is never returned.
    /// </summary>
    private long epoch = -1;
    /// <summary>
    /// Ensures the spoken failure and the window opening happen once per destination choice. Only
    /// Reset clears it.
    /// </summary>
    private bool announcedFailure;

    /// <summary>Where the last route failed; the player must move away from it before another
    /// try is made.</summary>
    private Vector3 failedAt;
    private bool haveFailedAt;
    /// <summary>
    /// Grounded state from the previous frame, or null right after Reset. Null means the first
    /// frame of a choice is never logged as a landing or a take-off.
    /// </summary>
    private bool? previousGrounded;
    /// <summary>
    /// Set whenever the plan object is replaced. RetainedAimIndex refuses to keep an index from the
    /// old plan, and ReportTurn uses it to explain a sharp swing.
    /// </summary>
    private bool planChangedSinceAim;
    /// <summary>
    /// Holds the guide in Guiding once the player is inside the arrival area, so Reset runs once
    /// rather than on every frame spent there.
    /// </summary>
    private bool walkingArrivalHold;
    private long searchStartedTicks;
    /// <summary>
    /// Timestamp of the last periodic search log. A value of 0 means ReportProgress has not been
    /// called since the search began.
    /// </summary>
    private long lastProgressTicks;
    private int progressReports;
    /// <summary>
    /// Asks OnUpdate to call StartSearch. StartSearch leaves it set when it must wait for a
    /// character or for grounded movement.
    /// </summary>
    private bool startPending;
    private string pendingStartReason = "you chose a destination";
    /// <summary>
    /// The wanted distance of the last candidate that certified. It halves on each failed frame
    /// down to 0.2, and the next far candidate is 1.5 times it, capped at RouteAimDistance.
    /// </summary>
    private float reach = 1.5f;

    /// <summary>
    /// Only stores the collaborators. No search or archive work begins until OnUpdate sees a
    /// destination.
    /// </summary>
    public RouteGuide(IObjectTable objects, IClientState clientState, NavTarget navigation,
        RouteSearch search, ZoneSketch zoneSketch, ArchiveCorridorPlanner archivePlanner,
        ChainCertifier chains,
        CollisionQuery collision, DestinationWindow window, ScreenReader speech,
        Configuration config, Journal log)
    {
        this.objects = objects;
        this.clientState = clientState;
        this.navigation = navigation;
        this.search = search;
        this.zoneSketch = zoneSketch;
        this.archivePlanner = archivePlanner;
        this.chains = chains;
        this.collision = collision;
        this.window = window;
        this.speech = speech;
        this.config = config;
        this.log = log;
    }

    /// <summary>Where the aim cue should point its bearing this movement frame; <see langword="null"/> means say nothing. Do <i>not</i> substitute <c>Navigation.Destination.Position</c>—that is exactly what this class exists so nothing has to do.</summary>
    public Vector3? AimFor(long tick)
    {
        // An aim counts only for the frame and the destination choice it was certified in. For
        // example, an aim stamped with tick 41 asked for at tick 42 yields null, so the caller
        // stays silent rather than steering on stale collision results.
        if (this.aim is not { } aim || aim.Tick != tick || aim.Epoch != epoch)
        {
            return null;
        }

        return aim.Point;
    }

    /// <summary>Why the last <see cref="AimFor"/> is null, spoken plainly rather than as a code.</summary>
    public string AimRefusal => aimRefusal;

    public GuideState State => state;

    /// <summary>
    /// A Searching state that still holds a plan means the old route is being followed while a
    /// replacement is worked out. Guiding without a plan reports the refusal text instead, for
    /// instance after arriving.
    /// </summary>
    public string Status => state switch
    {
        GuideState.Idle => "no destination to guide to",
        GuideState.Preparing => "preparing a whole-zone route: " + aimRefusal,
        GuideState.Searching => plan == null
            ? "working out a route: " + search.Status
            : "following the last route while working out a fresh one (" + AimWord() + ")",
        GuideState.Guiding => plan == null ? aimRefusal : $"guiding along a {plan!.Length:F0} yalm route ({AimWord()})",
        GuideState.Drop => "guiding a conditional descent (" + AimWord() + ")",
        GuideState.WaitingForPosition => "waiting for a certifiable position: " + aimRefusal,
        _ => plan == null ? "not guiding: " + aimRefusal : "not guiding: " + plan.Reason,
    };

    private string AimWord() => aim is null ? "silent because " + aimRefusal : "sounding";

    /// <summary>Called from the game framework thread; does the search's and the aim's collision work itself.</summary>
    public void OnUpdate(long tick, bool grounded, TimeSpan lastFramePeriod)
    {
        // Read on every frame because a territory change invalidates the plan and the archive
        // exactly as a new destination choice does.
        var territory = clientState.TerritoryType;
        var destination = navigation.Current;

        if (destination is null)
        {
            // Resets only once. The epoch check also catches a Reset that left the state Idle
            // while the epoch was still set.
            if (state != GuideState.Idle || epoch != -1)
            {
                Reset("guidance stopped");
            }

            return;
        }

        // Reset clears planTerritory but leaves the epoch alone, so both are set after it. The
        // search itself is deferred through startPending to the start-pending block further down
        // in this same call.
        if (navigation.Epoch != epoch || territory != planTerritory)
        {
            Reset(string.Empty);
            epoch = navigation.Epoch;
            planTerritory = territory;
            startPending = true;
            pendingStartReason = "you chose a destination";
        }

        // Covers an archive that was attempted but produced no checkpoints yet while still
        // Preparing. This includes waiting for the territory archive, when there is no task, so a
        // moving destination is caught in that window too.
        var archiveMissingTarget = archiveCheckpoints.Length == 0 && archiveDrop is null && archiveAttempted &&
                                   state == GuideState.Preparing;
        // Example: if RouteGoalDrift is 3 and the destination has moved 4 yalms from archiveGoal,
        // the corridor no longer leads to it. The whole choice is therefore restarted from the
        // current position.
        if ((archiveTask != null || archiveCheckpoints.Length != 0 || archiveDrop is not null || archiveMissingTarget) && Separation(destination.Position, archiveGoal) > config.RouteGoalDrift)
        {
            Reset("the destination moved while the archive route was being prepared");
            epoch = navigation.Epoch;
            planTerritory = territory;
            startPending = true;
            pendingStartReason = "the destination moved";
        }

        if (previousGrounded is { } wasGrounded && wasGrounded != grounded)
        {
            var player = objects.LocalPlayer?.Position;
            log.Line($"[guide] {(grounded ? "landed" : "became airborne")}: " +
                     $"{(player is { } playerPosition ? $"player ({playerPosition.X:F2}, {playerPosition.Y:F2}, {playerPosition.Z:F2})" : "player unavailable")}, " +
                     $"route {(plan is null ? "none" : $"{progress + 1}/{plan.Steps.Count}")}");
            // Airborne movement can leave the route anywhere, so a landing discards progress and
            // forces a fresh TryAnchor from the landing point.
            if (grounded && plan != null)
            {
                progress = -1;
                needsAnchor = true;
                airborneIndex = -1;
            }

            // Ends a conditional descent. A landing within 3 yalms horizontally and 0.75
            // vertically of the planned point continues with the corridor beyond it. For example,
            // landing 2.5 yalms away and 0.5 lower qualifies, while 4 yalms away does not.
            if (grounded && archiveDrop is { } landedDrop)
            {
                archiveDrop = null;
                plan = null;
                if (player is { } position &&
                    Horizontal(position, landedDrop.Landing) <= 3f &&
                    MathF.Abs(position.Y - landedDrop.Landing.Y) <= 0.75f)
                {
                    archiveCheckpoints = landedDrop.Continuation;
                    archiveNext = 0;
                    localCheckpointRepairAttempted = false;
                    state = GuideState.Idle;
                    startPending = true;
                    pendingStartReason = "you landed near the planned continuation";
                    log.Line($"[guide] landed by the conditional lower surface; " +
                             $"checking {landedDrop.Continuation.Length} archive checkpoints from your live position");
                }
                else
                {
                    // Clearing archiveAttempted lets StartSearch build a new whole-zone corridor
                    // from the actual landing spot instead of reusing the old one.
                    archiveAttempted = false;
                    state = GuideState.Idle;
                    startPending = true;
                    pendingStartReason = "you landed away from the planned descent";
                    log.Line("[guide] landing differed from the conditional archive point; " +
                             "preparing a new whole-zone plan from your actual position");
                }
            }
        }

        previousGrounded = grounded;

        var goalPlayer = objects.LocalPlayer;
        // Reaching the arrival area stops all route work. Reset clears walkingArrivalHold, so the
        // flag is set after it, and later frames inside the area return here without resetting
        // again.
        if (goalPlayer is not null && navigation.WalkingGoalReached(destination, goalPlayer.Position))
        {
            if (!walkingArrivalHold)
            {
                Reset("you are within the destination's arrival area");
                epoch = navigation.Epoch;
                planTerritory = territory;
                state = GuideState.Guiding;
                walkingArrivalHold = true;
                log.Line($"[guide] walking beacon ended at the verified arrival for {destination.Name}");
            }

            return;
        }

        // Leaving the area after arriving starts a fresh route from wherever the player now
        // stands.
        if (walkingArrivalHold)
        {
            Reset("you left the destination's arrival area");
            epoch = navigation.Epoch;
            planTerritory = territory;
            startPending = true;
            pendingStartReason = "you left the destination's arrival area";
            log.Line($"[guide] walking beacon resuming from your live position toward {destination.Name}");
        }

        if (startPending)
        {
            // The door clearance is consumed here whether or not StartSearch can run this frame,
            // so it applies to one start attempt only.
            var clearing = pendingDoorClear;
            pendingDoorClear = false;
            StartSearch(destination, territory, tick, grounded, pendingStartReason, clearing);
            // StartSearch bails back to here too: still waiting for a character or for grounded
            // movement is a legitimate state, not a failure.
            if (startPending)
            {
                return;
            }
        }

        // While Preparing, the only work each frame is polling the archive or checking a door. No
        // aim is produced.
        if (state == GuideState.Preparing)
        {
            UpdateArchive(destination, territory, tick, grounded);
            return;
        }

        if (state == GuideState.Drop)
        {
            UpdateConditionalDropAim(tick, grounded);
            return;
        }

        // Retries only after grounded movement of at least RouteLattice from the spot where no
        // move could be certified. It prefers the archive when the prepared area covers both ends.
        if (state == GuideState.WaitingForPosition)
        {
            var player = objects.LocalPlayer;
            if (player is null || !grounded || !haveFailedAt ||
                Separation(player.Position, failedAt) < config.RouteLattice)
            {
                return;
            }

            log.Line($"[guide] moved {Separation(player.Position, failedAt):F1} " +
                     $"yalms from unjudged support; retrying the live route");
            haveFailedAt = false;
            if (archivePlanner.HasPreparedArea(zoneSketch.ArchiveRoot, player.Position, destination.Position))
            {
                BeginArchive(destination);
            }
            else
            {
                StartSearch(destination, territory, tick, grounded, "you moved away from unjudged support");
            }

            return;
        }

        // The retry after a failure needs more movement, strictly more than RouteGoalDrift. If
        // StartSearch starts straight away, the code falls through so the same frame can still aim
        // or search.
        if (state == GuideState.Failed)
        {
            var player = objects.LocalPlayer;
            if (!haveFailedAt || player is null ||
                Separation(player.Position, failedAt) <= config.RouteGoalDrift)
            {
                return;
            }

            // Standing in the same unreachable place for the rest of the session is not
            // persistence. Moving changes the question, so ask it again from where you are now.
            log.Line($"[guide] you have moved {Separation(player.Position, failedAt):F1} yalms " +
                     "since I gave up, so I am trying again from where you are now");
            state = GuideState.Idle;
            haveFailedAt = false;
            startPending = true;
            // Lets StartSearch choose the archive again, since the earlier attempt was judged from
            // the old position.
            archiveAttempted = false;
            StartSearch(destination, territory, tick, grounded, "you have moved since I gave up");
            if (startPending)
            {
                return;
            }
        }

        // Only checkpoints without a door behind them end a leg here. Door checkpoints are handled
        // by the door logic in UpdateArchive and TryAdvancePastOpenDoor.
        if (plan != null && archiveDrop == null && grounded &&
            archiveNext < archiveCheckpoints.Length && archiveCheckpoints[archiveNext].DoorAfter == 0 &&
            objects.LocalPlayer is { } checkpointPlayer &&
            ArchiveCheckpoints.Contains(checkpointPlayer.Position, archiveCheckpoints[archiveNext].Position,
                archiveCheckpoints[archiveNext].Radius))
        {
            // Live movement reaching a checkpoint means this route ends here. Starting from the
            // next checkpoint mutes the cue instead of giving bearing directions for a completed route.
            log.Line($"[guide] live player reached archive checkpoint {archiveNext + 1}/" +
                     $"{archiveCheckpoints.Length}; advancing before another aim");
            plan = null;
            localCheckpointRepairAttempted = false;
            progress = -1;
            airborneIndex = -1;
            needsAnchor = false;
            Mute("you reached the next archive checkpoint");
            StartSearch(destination, territory, tick, grounded,
                "you reached the next archive checkpoint");
            return;
        }

        // The query budget is shared: the aim rechecks spend first, the search gets what is left.
        var queriesLeft = config.RouteQueryBudget;

        // Times the aim work so the search receives only what is left of RouteTickBudgetMs for
        // this frame.
        var sliceWatch = Stopwatch.StartNew();
        if (plan != null)
        {
            // UpdateAim can spend more than the budget when one certification overruns it, so
            // queriesLeft may go negative. It is clamped before it reaches the search.
            queriesLeft -= UpdateAim(tick, grounded);
        }

        // The planner does not otherwise look at the destination again while Guiding, so a
        // destination that has moved away from the route's goal is replanned here.
        if (state == GuideState.Guiding && archiveCheckpoints.Length == 0 && archiveDrop == null &&
            plan is { } route && Separation(destination.Position, route.Goal) > config.RouteGoalDrift)
        {
            plan = null;
            progress = -1;
            airborneIndex = -1;
            Mute("the destination moved; a complete route is being worked out again");
            StartSearch(destination, territory, tick, grounded, route.GoalName + " has moved since the route was worked out");
        }

        if (state == GuideState.Searching)
        {
            ReportProgress();
            // Example: a 4 ms frame budget with 1.5 ms already spent on the aim leaves the search
            // 2.5 ms. An aim that took longer than the budget leaves the search 0 ms.
            var frameMs = Math.Max(0.0, config.RouteTickBudgetMs - sliceWatch.Elapsed.TotalMilliseconds);
            search.Advance(tick, territory, lastFramePeriod, Math.Max(0, queriesLeft), frameMs);
            if (search.State == RouteSearchState.Finished)
            {
                ReportOutcome();
                TakeResult(destination);
            }
            else if (plan is null && archiveCheckpoints.Length == 0 && !archiveAttempted &&
                     Stopwatch.GetElapsedTime(searchStartedTicks).TotalSeconds is >= 2)
            {
                log.Line($"[guide] the prompt local search has not completed after two " +
                         $"seconds ({search.NodesExpanded} places, {search.QueriesSpent} collision " +
                         "questions); preparing archive topology");
                BeginArchive(destination);
            }

            // A plan being followed keeps its own aim or refusal. The search status is used only
            // when nothing else is sounding.
            if (state == GuideState.Searching && aim is null && plan is null)
            {
                Mute("a route to " + destination.Name + " is still being worked out - " + search.Status);
            }
        }
    }

    /// <summary>Logged every five seconds while a search runs, so a long wait leaves a trail in
    /// the journal.</summary>
    private void ReportProgress()
    {
        // The first call only records the time, so the first journal line appears five seconds
        // into the search.
        var now = Stopwatch.GetTimestamp();
        if (lastProgressTicks == 0)
        {
            lastProgressTicks = now;
        }

        if ((double)(now - lastProgressTicks) / Stopwatch.Frequency < 5)
        {
            return;
        }

        lastProgressTicks = now;
        var seconds = (double)(now - searchStartedTicks) / Stopwatch.Frequency;
        var (edgesKept, edgesRejected) = search.Edges;
        log.Line($"[guide] still searching after {seconds:F0}s: {search.NodesExpanded} places " +
                 $"examined, {edgesKept} moves certified, {edgesRejected} rejected, {search.QueriesSpent} collision " +
                 $"questions, nearest so far {search.BestDistance:F1} yalms of the {search.StartDistance:F1} it started at");
        progressReports++;
        // Every second report, roughly every ten seconds, also asks the search to log its
        // boundary.
        if (progressReports % 2 == 0)
        {
            search.LogProgressBoundary();
        }
    }

    /// <summary>Told once, when the search finishes, so a wait that ran for minutes ends with the
    /// numbers instead of silence.</summary>
    private void ReportOutcome()
    {
        // A null result is left to TakeResult, which fails the destination for it.
        var route = search.Result;
        if (route is null)
        {
            return;
        }

        var stats = route.Stats;
        log.Line($"[guide] search finished as {route.Outcome}: {stats.NodesExpanded} places " +
                 $"examined of {stats.NodesDiscovered} found, {stats.EdgesCertified} moves certified and {stats.EdgesRejected} rejected, " +
                 $"{stats.StepsEvaluated} steps, {stats.QueriesUsed} collision " +
                 $"questions over {stats.Slices} frames and {stats.Milliseconds:F0} ms of work");
        log.Line($"[guide] it got from {search.StartDistance:F1} yalms away to " +
                 $"{search.BestDistance:F1}, so it closed " +
                 $"{search.StartDistance - search.BestDistance:F1} " +
                 $"yalms; the chain it kept is {route.Length:F1} yalms in {route.Steps.Count} steps");
        log.Line($"[guide] route heights: origin ({route.Origin.X:F2}, {route.Origin.Y:F2}, " +
                 $"{route.Origin.Z:F2}), end ({route.End.X:F2}, {route.End.Y:F2}, {route.End.Z:F2}), " +
                 $"goal ({route.Goal.X:F2}, {route.Goal.Y:F2}, {route.Goal.Z:F2}); player now " +
                 (objects.LocalPlayer is { } playerNow
                     ? $"({playerNow.Position.X:F2}, {playerNow.Position.Y:F2}, {playerNow.Position.Z:F2})"
                     : "unavailable"));
        // Points are written with the round-trip format so each coordinate in the journal
        // reproduces the exact float that was planned.
        if (route.HasCompletePlan)
        {
            for (var index = 0; index < route.Steps.Count; index++)
            {
                var routeStep = route.Steps[index];
                log.Line($"[route point] {index + 1}/{route.Steps.Count}: " +
                         $"({routeStep.To.X:R}, {routeStep.To.Y:R}, {routeStep.To.Z:R}), " +
                         $"{routeStep.Kind}");
            }
        }

        foreach (var reason in search.Rejections)
        {
            log.Line($"[guide] rejected {reason.Value} moves for {reason.Key}");
        }

        var (along, across) = search.Extent;
        log.Line($"[guide] it spread {along:F0} yalms towards the destination and {across:F0} " +
                 $"across, which is the shape of the ground it could actually reach");

        // Ranked, so the wall that turned the search is named instead of shrugged at.
        foreach (var blocker in search.Blockers)
        {
            log.Line($"[guide]   blocked {blocker.Value} times by {blocker.Key}");
        }

        foreach (var (steps, subject, failure) in search.Reasons)
        {
            // Collision queries that were refused or timed out mean the step was unproven rather
            // than shown to be blocked, and the wording keeps that difference.
            var verdict = failure is StepVerdict.CollisionRefused or StepVerdict.CollisionTimedOut
                ? "could not prove"
                : $"refused as {failure}";
            log.Line($"[guide]   {verdict}, {steps} times: {subject}");
        }
    }

    /// <summary>While launched, steering points at the route point attached on the ground;
    /// without one the cue stays silent.</summary>
    private int UpdateAirborneAim(Route route, Vector3 from, long tick)
    {
        // Airborne steering may only follow a step attached by an earlier grounded aim. After a
        // landing reset or a pending anchor it stays silent.
        if (!route.HasCompletePlan || needsAnchor || airborneIndex < 0 ||
            airborneIndex >= route.Steps.Count)
        {
            Mute("no completed route point was attached before this jump");
            return 0;
        }

        var attachedStep = route.Steps[airborneIndex];
        // A Drop step is never advanced past in the air. Otherwise the index may move at most
        // RouteProgressWindow steps ahead, and never beyond the last step.
        var advanceLimit = attachedStep.Kind == RouteEdgeKind.Drop
            ? airborneIndex
            : Math.Min(route.Steps.Count - 1, airborneIndex + config.RouteProgressWindow);
        // Consume a point once the next one is nearer than it.
        while (airborneIndex < advanceLimit &&
               (Separation(from, route.Steps[airborneIndex + 1].To) <
                    Separation(from, route.Steps[airborneIndex].To)))
        {
            airborneIndex++;
        }

        var step = route.Steps[airborneIndex];
        var point = step.To;
        var toward = point - from;
        var distance = toward.Length();
        if (!float.IsFinite(distance) || distance <= 0.0001f)
        {
            Mute("the airborne route point has no usable direction");
            return 0;
        }

        // Needs room for two sweeps, and the point may be at most twice RouteAimDistance away.
        if (distance > config.RouteAimDistance * 2 || config.RouteQueryBudget < 2)
        {
            Mute("the airborne route point is beyond the direct-line check or its query budget");
            return 0;
        }

        var direction = toward / distance;
        var inputPosition = MovementRules.BodyCentre(from);
        // The return value counts the queries spent. It is 1 when the first sweep does not miss,
        // and 2 once the second sweep has run.
        var outcome = collision.Sweep(inputPosition, 0.5f, direction,
            distance, MaterialFilters.BodyContact, out _);
        if (outcome != QueryOutcome.Miss)
        {
            Mute(outcome == QueryOutcome.Hit
                ? "the airborne route direction meets a body obstacle"
                : "the airborne body collision check was refused");
            return 1;
        }

        outcome = collision.Sweep(inputPosition, 0.5f, direction,
            distance, MaterialFilters.StageA, out _);
        if (outcome != QueryOutcome.Miss)
        {
            Mute(outcome == QueryOutcome.Hit
                ? "the airborne route direction meets a Stage A obstacle"
                : "the airborne Stage A collision check was refused");
            return 2;
        }

        aim = new AimPoint(point, tick, epoch);
        aimRefusal = string.Empty;
        return 2;
    }

    /// <summary>Steers a conditional descent: while airborne the line to the landing is tried
    /// first, otherwise a short line forward along the descent; either must pass both sweeps.</summary>
    private void UpdateConditionalDropAim(long tick, bool grounded)
    {
        if (archiveDrop is not { } drop || objects.LocalPlayer is not { } player)
        {
            Mute("the conditional descent or player is unavailable");
            return;
        }

        var position = player.Position;
        // On the ground more than 3 yalms horizontally from the edge, the descent no longer starts
        // here, so a new route to the edge is queued.
        if (grounded && Horizontal(position, drop.Edge) > 3f)
        {
            state = GuideState.Idle;
            startPending = true;
            pendingStartReason = "you moved away from the planned descent";
            Mute("rechecking the route to the conditional edge");
            return;
        }

        var toward = new Vector2(drop.Landing.X - drop.Edge.X, drop.Landing.Z - drop.Edge.Z);
        // The squared-length test rejects an edge and landing less than 0.1 yalm apart
        // horizontally, where normalising would be meaningless.
        if (toward.LengthSquared() < 0.01f)
        {
            Mute("the conditional descent has no horizontal direction");
            return;
        }

        toward = Vector2.Normalize(toward);
        // A point 0.8 yalm ahead at the player's own height, along the planned descent direction.
        var forward = position + new Vector3(toward.X * 0.8f, 0, toward.Y * 0.8f);

        // The per-frame guard ensures both airborne lines have enough budget together.
        if (!grounded && config.RouteQueryBudget < 4)
        {
            Mute("the collision budget cannot check both airborne descent lines");
            return;
        }

        var landingRefusal = string.Empty;
        // Only while airborne is the direct line to the landing tried first. On the ground the
        // forward line alone is used.
        if (!grounded && TryPublishClearDropLine(position, drop.Landing, tick, out landingRefusal))
        {
            lastDropRefusal = string.Empty;
            return;
        }

        if (TryPublishClearDropLine(position, forward, tick, out var forwardRefusal))
        {
            lastDropRefusal = string.Empty;
            return;
        }

        var refusal = grounded
            ? "descent steering: " + forwardRefusal
            : "descent landing line: " + landingRefusal +
              "; forward line: " + forwardRefusal;
        Mute(refusal);
        // The refusal is always muted, but it is logged only when its text changes.
        if (refusal != lastDropRefusal)
        {
            lastDropRefusal = refusal;
            log.Line("[guide] " + refusal);
        }
    }

    /// <summary>
    /// Publishes the aim only after both the BodyContact and StageA sweeps miss along the whole
    /// line. Any other result fills refusal and leaves aim untouched.
    /// </summary>
    private bool TryPublishClearDropLine(Vector3 from, Vector3 point, long tick, out string refusal)
    {
        refusal = string.Empty;
        var toward = point - from;
        var distance = toward.Length();
        if (!float.IsFinite(distance) || distance <= 0f)
        {
            refusal = "the steering distance is invalid";
            return false;
        }

        if (distance > config.RouteAimDistance * 2)
        {
            refusal = $"the steering point is {distance:F1} yalms away, past the " +
                      $"{config.RouteAimDistance * 2:F1} yalm aim limit";
            return false;
        }

        if (config.RouteQueryBudget < 2)
        {
            refusal = "the collision budget cannot check two body sweeps";
            return false;
        }

        var direction = toward / distance;
        var inputPosition = MovementRules.BodyCentre(from);
        var outcome = collision.Sweep(inputPosition, 0.5f, direction,
            distance, MaterialFilters.BodyContact, out _);
        if (outcome != QueryOutcome.Miss)
        {
            refusal = outcome == QueryOutcome.Hit
                ? "BodyContact meets an obstacle"
                : "BodyContact collision check was refused";
            return false;
        }

        outcome = collision.Sweep(inputPosition, 0.5f, direction,
            distance, MaterialFilters.StageA, out _);
        if (outcome != QueryOutcome.Miss)
        {
            refusal = outcome == QueryOutcome.Hit
                ? "Stage A meets an obstacle"
                : "Stage A collision check was refused";
            return false;
        }

        aim = new AimPoint(point, tick, epoch);
        aimRefusal = string.Empty;
        return true;
    }

    /// <summary>Returns the collision queries spent.</summary>
    private int UpdateAim(long tick, bool grounded)
    {
        // Called only while plan is non-null. The grounded flag chooses between airborne steering
        // and full chain certification.
        var route = plan!;
        var player = objects.LocalPlayer;
        if (player is null || route.Steps.Count == 0)
        {
            Mute("there is no character in the world");
            return 0;
        }

        if (!grounded)
        {
            return UpdateAirborneAim(route, player.Position, tick);
        }

        var from = player.Position;
        var spent = 0;

        // A route that was never attached to the player's real position cannot be walked from.
        if (needsAnchor)
        {
            if (!TryAnchor(route, from, grounded, tick, ref spent, out var refusal))
            {
                Mute(refusal);
                log.Line("[guide] " + refusal);
                plan = null;
                needsAnchor = false;
                if (state == GuideState.Searching)
                {
                    search.Cancel("the player landed off the route being searched");
                }

                state = GuideState.Idle;
                startPending = true;
                pendingStartReason = "the completed route did not attach from your landing";
            }

            return spent;
        }

        // Kept so the failure log can show how progress moved during this frame.
        var before = progress;
        aimAttempts.Clear();
        aimTried.Clear();

        // Where the player's own path has got to, by arc-length along the route—accumulated from
        // sample to sample rather than remeasured, and never reaching back past a point the player
        // has plainly passed.
        AdvanceProgress(route, from);

        // A door skip replaces the whole aim pass for this frame, and its queries are counted even
        // when it declines.
        if (TryAdvancePastOpenDoor(from, tick, grounded,
                config.RouteQueryBudget - spent, out var doorSpent))
        {
            return spent + doorSpent;
        }

        spent += doorSpent;

        // Only a drop that is the very next step switches to drop steering. A drop further ahead
        // only clamps candidates below.
        var nextDrop = NextDrop(route);
        if (nextDrop == progress + 1)
        {
            return spent + UpdateDropAim(route, nextDrop, from, tick, grounded, config.RouteQueryBudget - spent);
        }

        // The budget is counted in whole steps of StepTest.MaxQueriesPerStep queries each. Fewer
        // than one affordable step means nothing can be certified this frame.
        var affordableSteps = (config.RouteQueryBudget - spent) / StepTest.MaxQueriesPerStep;
        if (affordableSteps < 1)
        {
            // Not "ground changed": a chain being refused because the per-frame budget is smaller
            // than one step is nothing to do with the ground, and saying it was masks the fact
            // that RouteQueryBudget is set too low to follow any route at all.
            Mute($"the per-frame collision budget of {config.RouteQueryBudget} cannot cover a single " +
                 $"step, which can cost {StepTest.MaxQueriesPerStep}");
            return spent;
        }

        // At the last step the leg is done. With an archive plan the player must actually stand
        // inside the current checkpoint before the next leg starts, otherwise the route is
        // repaired.
        if (progress >= route.Steps.Count - 1)
        {
            Mute("you have reached the end of the route I worked out to " + route.GoalName);
            if (state != GuideState.Searching && navigation.Current is { } destination)
            {
                if (archiveCheckpoints.Length != 0)
                {
                    if (archiveNext >= archiveCheckpoints.Length ||
                        !ArchiveCheckpoints.Contains(from, archiveCheckpoints[archiveNext].Position,
                            archiveCheckpoints[archiveNext].Radius))
                    {
                        QueueRepair("the local route ended outside its archive checkpoint");
                        return spent;
                    }

                    archiveNext++;
                    localCheckpointRepairAttempted = false;
                }

                StartSearch(destination, planTerritory, tick, grounded, "you reached the end of the route");
            }
            return spent;
        }

        // The retained aim first, then the far, middle and near candidates; the first one that
        // certifies is the aim, and most frames need only the first.
        var candidates = new List<(int Index, float Wanted)>();
        // The previous aim index is offered first, at the current reach, so a frame that is
        // steering well usually costs a single certification.
        var repeatingAim = aim is not null
            ? RetainedAimIndex(route, from, progress, airborneIndex, planChangedSinceAim)
            : -1;
        if (repeatingAim >= 0)
        {
            candidates.Add((repeatingAim, reach));
        }

        foreach (var wanted in Candidates())
        {
            candidates.Add((TargetIndex(route, from, wanted), wanted));
        }

        // The budget is rechecked before each candidate because every certification spends part of
        // it.
        foreach (var candidate in candidates)
        {
            var queriesLeft = config.RouteQueryBudget - spent;
            if (queriesLeft / StepTest.MaxQueriesPerStep < 1)
            {
                break;
            }

            // Caps the number of sub-steps Certify may take so one candidate cannot spend more
            // than what is left.
            var framePerStep = queriesLeft / StepTest.MaxQueriesPerStep;
            var index = candidate.Index;
            if (index >= route.Steps.Count)
            {
                continue;
            }

            // Never aim past the edge of a drop still ahead.
            if (nextDrop >= 0)
            {
                index = Math.Min(index, nextDrop - 1);
            }

            // Skips points already completed, indices of Count or above (meaning no point ahead),
            // and steps already tried under another wanted distance.
            if (index <= progress || index >= route.Steps.Count || aimTried.Contains(index))
            {
                continue;
            }

            aimTried.Add(index);
            var point = route.Steps[index].To;
            aimChain.Clear();
            var result = chains.Certify(from, point, grounded, tick, aimChain, framePerStep);
            spent += result.QueriesUsed;

            // The chain must end exactly at the route point. A certified chain that ends elsewhere
            // reached ground the route was not planned on.
            if (result.Certified && result.End == point)
            {
                ReportTurn(from, point);
                aim = new AimPoint(point, tick, epoch);
                airborneIndex = index;
                planChangedSinceAim = false;
                aimRefusal = string.Empty;
                // Remembers the distance that worked, so the next frame's far candidate starts at
                // 1.5 times it.
                reach = candidate.Wanted;
                return spent;
            }

            lastRefusal = result.Certified
                ? "the ground on the way is not the ground the route was worked out on"
                : result.Detail.Length > 0
                    ? result.Detail
                    : "the way ahead could not be certified";
            aimAttempts.Add(
                $"want {candidate.Wanted:F2} -> step {index + 1}/{route.Steps.Count} " +
                $"at {Horizontal(from, point):F2} yalms, {result.SubSteps} sub-steps of " +
                $"{framePerStep} allowed, {result.QueriesUsed} questions, {result.Failure}" +
                (result.Blocker.Length > 0 ? " by " + result.Blocker : string.Empty) +
                ": " + lastRefusal);
        }

        // Each failed frame halves the reach, never below 0.2. For example, 1.5 becomes 0.75, then
        // 0.375, then 0.2.
        reach = Math.Max(0.2f, reach * 0.5f);
        // Nothing was tried, and even the nearest choice lies past the last point, so the player
        // has outrun the route.
        if (aimTried.Count == 0 && TargetIndex(route, from, 0.2f) >= route.Steps.Count)
        {
            lastRefusal = "you have walked past the route points I could aim at";
        }

        Mute(lastRefusal);
        ReportAimFailure(route, from, before, grounded, tick, ref spent);
        // The route is discarded after the failure is recorded. QueueRepair decides whether to
        // re-search locally or use the archive.
        QueueRepair(aimTried.Count == 0
            ? "all remaining route points are behind your live position"
            : "the route stopped checking out from where you are");
        return spent;
    }

    private IEnumerable<float> Candidates()
    {
        // Example: with reach 1.5 and a large enough RouteAimDistance, the candidates are 2.25,
        // 1.125 and 0.2. With reach 0.2 they are 0.3 and 0.2, because the middle value of 0.15 is
        // not above 0.2.
        var far = Math.Min(config.RouteAimDistance, reach * 1.5f);
        var near = 0.2f;
        var mid = far * 0.5f;
        yield return far;
        if (mid > near)
        {
            yield return mid;
        }

        yield return near;
    }

    /// <summary>Told when a frame's chosen aim is not the previous one with its coordinates
    /// changed, but a different plan: at a junction or a re-route the cue may legitimately jump,
    /// but an unexplained 90-degree swing of the heading is the fault that has to be findable in
    /// a journal afterwards, because what the player felt was a sharp turn.</summary>
    private void ReportTurn(Vector3 from, Vector3 point)
    {
        // With no previous aim there is no heading to compare against.
        if (aim is not { } previous)
        {
            return;
        }

        // Only horizontal bearings from the player are compared, so a change in height alone never
        // counts as a turn.
        var before = new Vector3(previous.Point.X - from.X, 0, previous.Point.Z - from.Z);
        var after = new Vector3(point.X - from.X, 0, point.Z - from.Z);
        if (!ClientGeometry.TryNormalise(before, out var b, out _) ||
            !ClientGeometry.TryNormalise(after, out var a, out _))
        {
            return;
        }

        // The dot product is clamped to the range -1 to 1 so rounding cannot push Acos outside its
        // domain. Only swings above 90 degrees are logged.
        var degrees = MathF.Acos(Math.Clamp(b.X * a.X + b.Z * a.Z, -1, 1)) * 180f / MathF.PI;
        if (degrees <= 90f)
        {
            return;
        }

        log.Line($"[aim] the cue turned {degrees:F0} degrees: from ({previous.Point.X:F2}, {previous.Point.Z:F2}) " +
                 $"to ({point.X:F2}, {point.Z:F2}), you at ({from.X:F2}, {from.Z:F2}); " +
                 (planChangedSinceAim ? "the route was replaced since the last cue, so this is a different plan"
                                      : "the same plan, so this is the aim moving along it"));
    }

    /// <summary>A miss is only actionable if what it tried is in the record: which points, from
    /// where, how much of them certified, and on which face the ground fell short.</summary>
    private void ReportAimFailure(Route route, Vector3 from, int wasProgress, bool grounded, long tick,
        ref int spent)
    {
        // Progress is clamped to the last step, and the gap is measured from the last completed
        // point, or from the origin before the first step.
        var index = Math.Min(progress, route.Steps.Count - 1);
        var attachedGap = index >= 0 ? Horizontal(from, route.Steps[index].To) : Horizontal(from, route.Origin);
        var control = "not checked";
        var next = index + 1;
        // Certifies the route's own next step from its planned start, spending from the shared
        // budget. This separates a broken route from a player who has left an intact route.
        if (next < route.Steps.Count && (config.RouteQueryBudget - spent) / StepTest.MaxQueriesPerStep >= 1)
        {
            // The step the route itself says comes next, end to end, ignoring where the player is.
            var step = route.Steps[next];
            aimChain.Clear();
            var verdict = chains.Certify(step.From, step.To, grounded, tick, aimChain,
                (config.RouteQueryBudget - spent) / StepTest.MaxQueriesPerStep);
            spent += verdict.QueriesUsed;
            control = verdict.Certified && verdict.End == step.To
                ? "the route's own next edge still certifies, so the route is intact"
                : $"the route's own next edge no longer certifies ({verdict.Failure}: {verdict.Detail})";
        }

        var attachment = index < 0
            ? "before the first step"
            : $"at step {index + 1}/{route.Steps.Count}";
        log.Line($"[aim] failed live attachment: you at ({from.X:F2}, {from.Y:F2}, {from.Z:F2}); " +
                 $"attached {attachment}, {attachedGap:F2} yalms from it, " +
                 $"progress {wasProgress + 1} -> {progress + 1}; reach now {reach:F2}; " +
                 $"tried [{string.Join(" | ", aimAttempts)}]; control: {control}");
    }

    /// <summary>Connects the player to <i>some</i> point on the route, fully certified.</summary>
    private bool TryAnchor(Route route, Vector3 from, bool grounded, long tick, ref int spent, out string refusal)
    {
        // Standing exactly on the origin needs no connector, and the route is used unchanged.
        if (from == route.Origin)
        {
            progress = -1;
            progressAlong = 0;
            progressSample = from;
            haveProgressSample = true;
            needsAnchor = false;
            refusal = string.Empty;
            return true;
        }

        // Nearest first, and a candidate is only attempted if its nominal sub-step count fits this
        // frame's remaining budget.
        var budget = (config.RouteQueryBudget - spent) / StepTest.MaxQueriesPerStep;
        if (budget < 1)
        {
            refusal = "the collision budget ran out while attaching to the route";
            return false;
        }

        var candidates = new List<(int Index, float Distance)>();

        // Index -1 stands for the route origin. A negative nominal count marks a point with no
        // usable sub-step count.
        var nominalOrigin = ChainCertifier.NominalSubSteps(from, route.Origin);
        if (nominalOrigin >= 0 && nominalOrigin <= budget)
        {
            candidates.Add((-1, Separation(from, route.Origin)));
        }

        for (var index = 0; index < route.Steps.Count; index++)
        {
            var point = route.Steps[index].To;
            var nominal = ChainCertifier.NominalSubSteps(from, point);
            if (nominal >= 0 && nominal <= budget)
            {
                candidates.Add((index, Separation(from, point)));
            }
        }

        candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        var lastFailure = string.Empty;
        foreach (var candidate in candidates)
        {
            var index = candidate.Index;
            var point = index < 0 ? route.Origin : route.Steps[index].To;
            // Standing on a route point attaches the original route with progress at that point.
            if (from == point)
            {
                // Standing exactly on a node is trivially attached, for no collision work.
                progress = index;
                // Progress along is the sum of step lengths up to and including this index. For
                // example, steps of 1, 2 and 3 yalms give 6 at index 2.
                progressAlong = index < 0 ? 0 : route.Steps.Take(index + 1).Sum(step => step.Length);
                progressSample = from;
                haveProgressSample = true;
                needsAnchor = false;
                refusal = string.Empty;
                return true;
            }

            // Recomputed because each earlier failed certification spent part of the budget.
            var remaining = (config.RouteQueryBudget - spent) / StepTest.MaxQueriesPerStep;
            if (remaining < 1)
            {
                refusal = "the collision budget ran out while attaching to the route";
                return false;
            }

            aimChain.Clear();
            var result = chains.Certify(from, point, grounded, tick, aimChain, remaining);
            spent += result.QueriesUsed;
            if (result.Certified && result.End == point)
            {
                // A failed join is not final. The loop goes on to the next nearest candidate.
                var anchored = route.ConnectFrom(from, index, tick, aimChain, out var connectFailure);
                if (anchored is null)
                {
                    lastFailure = $"the live connector did not join the route: {connectFailure}";
                    continue;
                }
                // The joined route replaces the plan, so every later index refers to the connected
                // route.
                plan = anchored;
                // The joined route starts at the player, so progress starts again from its head.
                progress = -1;
                progressAlong = 0;
                progressSample = from;
                haveProgressSample = true;
                airborneIndex = -1;
                planChangedSinceAim = true;
                needsAnchor = false;
                refusal = string.Empty;
                log.Line($"[guide] joined {result.SubSteps} live-certified steps to route " +
                         $"point {index + 1}/{route.Steps.Count}; " +
                         $"{anchored.Steps.Count} steps remain");
                return true;
            }

            // Only the last failure survives into the refusal, and it comes from the farthest
            // candidate tried.
            lastFailure = result.Certified
                ? "the certified run reached a different floor"
                : result.Detail.Length > 0 ? result.Detail : result.Failure.ToString();
        }

        refusal = candidates.Count == 0
            ? "no route point is within this frame's collision budget of your current position"
            : "none of " + candidates.Count + " route points within this frame's budget certified from " +
              "where you are: " + lastFailure;
        return false;
    }

    /// <summary>arc-length progress, accumulated (<see cref="RouteProgress"/>).</summary>
    private void AdvanceProgress(Route route, Vector3 from)
    {
        // The window grows with movement since the last sample. Still, it is 0.4. After moving 1
        // yalm it is 3.2. The first sample after a reset counts as no movement.
        var moved = haveProgressSample ? Horizontal(progressSample, from) : 0;
        var window = MathF.Max(0.4f, moved * 3 + 0.2f);
        var before = progress;
        if (RouteProgress.TryLocate(route, from, progressAlong, window, 0.7f,
                0.5f, out var match))
        {
            progressAlong = match.Along;

            // Never backwards: every node this passes is reached.
            progress = Math.Max(progress, match.CompletedStep);
            // Logs each time progress crosses a multiple of ten, and once on reaching the last
            // step. For example, going from 8 to 10 changes 9/10=0 to 11/10=1, which is logged.
            if ((progress + 1) / 10 != (before + 1) / 10 ||
                (progress == route.Steps.Count - 1 && before != progress))
            {
                log.Line($"[guide] live route progress {before + 1} -> {progress + 1}/{route.Steps.Count}, " +
                         $"player ({from.X:F2},{from.Y:F2},{from.Z:F2}), {match.Across:F2} yalms " +
                         "from the route");
            }
        }

        // The sample moves even when locating fails, so the next window reflects only the movement
        // of the next frame.
        progressSample = from;
        haveProgressSample = true;
    }

    /// <summary>The point an aim at <paramref name="wanted"/> yalms along the route says, moved on
    /// past any point the player already stands on or has passed.</summary>
    private int TargetIndex(Route route, Vector3 from, float wanted)
    {
        // Defaults to the last step when the remaining route is shorter than the wanted distance.
        var target = route.Steps.Count - 1;
        if (wanted <= 0.2f)
        {
            // The near candidate always starts from the next step after progress and simply skips
            // points already passed.
            return AdvancePastPlayer(route, from, progress + 1, wanted);
        }

        // Example: remaining steps of 0.5, 0.8 and 1.0 yalms with 1.2 wanted give a running total
        // of 1.3 at the second step, so progress+2 is chosen. The total runs from each step's
        // start, not from the player.
        var along = 0f;
        for (var index = progress + 1; index < route.Steps.Count; index++)
        {
            along += route.Steps[index].Length;
            if (along >= wanted)
            {
                target = index;
                break;
            }
        }

        return AdvancePastPlayer(route, from, target, wanted);
    }

    // A point the player stands on or is already beyond along its own step is never handed out as
    // an aim; nor, for a wider aim, is a point nearer than the wanted distance unless it is the last.
    private static int AdvancePastPlayer(Route route, Vector3 from, int target, float wanted)
    {
        for (; target < route.Steps.Count; target++)
        {
            var step = route.Steps[target];
            // A point within 0.1 yalm horizontally counts as already stood on.
            if (Horizontal(from, step.To) <= 0.1f)
            {
                continue;
            }

            var direction = step.To - step.From;
            var player = from - step.To;
            // A positive horizontal dot product puts the player beyond the point along its step.
            // For example, a step from x=0 to x=2 with the player at x=3 gives 2 times 1, which is
            // 2, so the point is passed.
            if (direction.X * player.X + direction.Z * player.Z > 0f)
            {
                continue; // passed this point
            }

            // For the wider candidates, points nearer than the wanted distance are skipped so the
            // aim looks far enough ahead. The last point is exempt so the route can still finish.
            if (wanted > 0.2f && Horizontal(from, step.To) < wanted && target < route.Steps.Count - 1)
            {
                continue;
            }

            return target;
        }

        // Count means no point remains ahead. Callers treat any index of Count or above as nothing
        // to aim at.
        return route.Steps.Count;
    }

    /// <summary>The previous aim is kept while it is still ahead of the player, on the same plan,
    /// and not already reached; otherwise -1.</summary>
    internal static int RetainedAimIndex(
        Route route, Vector3 from, int progress, int previousIndex, bool planChanged)
    {
        // Keeps the old index only on the same plan, ahead of progress, more than 0.35 yalm away,
        // and not yet passed. The passed test reuses AdvancePastPlayer at the near distance.
        if (planChanged || previousIndex <= progress || previousIndex >= route.Steps.Count ||
            !(Horizontal(from, route.Steps[previousIndex].To) > 0.35f) ||
            AdvancePastPlayer(route, from, previousIndex, 0.2f) != previousIndex)
        {
            return -1;
        }

        return previousIndex;
    }

    private int NextDrop(Route route)
    {
        // Finds the first Drop step after progress, or -1. UpdateAim uses it both to enter drop
        // steering and to cap candidates.
        for (var index = progress + 1; index < route.Steps.Count; index++)
        {
            if (route.Steps[index].Kind == RouteEdgeKind.Drop)
            {
                return index;
            }
        }

        return -1;
    }

    private int UpdateDropAim(Route route, int index, Vector3 from, long tick, bool grounded,
        int budget)
    {
        var step = route.Steps[index];
        // Counted in whole steps, as everywhere else, so a budget smaller than one step cannot
        // check even the edge.
        var affordableSteps = budget / StepTest.MaxQueriesPerStep;
        if (affordableSteps < 1)
        {
            Mute("the collision budget cannot check the drop from here");
            return 0;
        }

        // More than one sub-step from the landing, whether by the nominal or the measured count,
        // means the player is not yet at the edge. Steering then goes to the drop step's start
        // instead.
        var nominal = ChainCertifier.NominalSubSteps(from, step.To);
        if (nominal != 1 || ChainCertifier.MeasuredSubSteps(from, step.To, nominal) != 1)
        {
            // Not yet at the edge: steer to the edge itself first.
            aimChain.Clear();
            var verdict = chains.Certify(from, step.From, grounded, tick, aimChain, affordableSteps);
            if (verdict.Certified && verdict.End == step.From)
            {
                aim = new AimPoint(step.From, tick, epoch);
                airborneIndex = index;
                aimRefusal = string.Empty;
            }
            else
            {
                RecordDropFailure("the planned drop edge is not connected to where you stand now: " +
                    (verdict.Detail.Length > 0 ? verdict.Detail : "the checked run reached different ground"), from, step);
            }

            return verdict.QueriesUsed;
        }

        // At the edge: the single sub-step must fall from here onto the measured lower support.
        aimChain.Clear();
        // At the edge, the one-step certification must fail with HeightChange from exactly this
        // position, having certified nothing. Its proposed support must also match the planned
        // landing in X and Z, and in Y within RouteNodeHeightMerge. That failure shape is what
        // proves the drop.
        var outcome = chains.Certify(from, step.To, grounded, tick, aimChain, 1);
        var landingMatches = outcome.HasProposedSupport &&
            outcome.ProposedSupport.X == step.To.X && outcome.ProposedSupport.Z == step.To.Z &&
            MathF.Abs(outcome.ProposedSupport.Y - step.To.Y) <= config.RouteNodeHeightMerge;
        if (outcome.Failure != StepVerdict.HeightChange || outcome.FailedFrom != from ||
            outcome.CertifiedPrefix is null || outcome.CertifiedPrefix.Count != 0 || !landingMatches)
        {
            RecordDropFailure("the planned drop no longer has the measured lower support from here: " +
                (outcome.Detail.Length > 0 ? outcome.Detail : outcome.Failure.ToString()), from, step);
            return outcome.QueriesUsed;
        }

        // Only then is the aim placed on the landing itself.
        aim = new AimPoint(step.To, tick, epoch);
        airborneIndex = index;
        aimRefusal = string.Empty;
        return outcome.QueriesUsed;
    }

    private void RecordDropFailure(string reason, Vector3 from, RouteStep drop)
    {
        // Any drop failure mutes the cue, logs both ends of the drop, and discards the route
        // through QueueRepair.
        Mute(reason);
        log.Line($"[guide] conditional drop check failed: " +
                 $"you at ({from.X:F2}, {from.Y:F2}, {from.Z:F2}); " +
                 $"edge ({drop.From.X:F2}, {drop.From.Y:F2}, {drop.From.Z:F2}) to " +
                 $"({drop.To.X:F2}, {drop.To.Y:F2}, {drop.To.Z:F2}); {reason}");
        QueueRepair("the conditional drop no longer checks out from where you are");
    }

    private void QueueRepair(string reason)
    {
        // Clears the route and its progress but leaves the archive checkpoints in place, so the
        // recovery below can reuse them.
        log.Line("[guide] discarding the disconnected route: " + reason);
        plan = null;
        progress = -1;
        haveProgressSample = false;
        airborneIndex = -1;
        needsAnchor = false;

        // With a prepared area, recovery goes in order: retry a door approach the player is
        // standing on, then retry the current checkpoint once locally, then rebuild the corridor.
        if (objects.LocalPlayer is { } player &&
            navigation.Current is { } destination &&
            archivePlanner.HasPreparedArea(zoneSketch.ArchiveRoot, player.Position, destination.Position))
        {
            // Applies only when the player is within 0.5 yalm of a door-approach checkpoint whose
            // next checkpoint lies behind a door.
            if (archiveNext + 1 < archiveCheckpoints.Length &&
                archiveCheckpoints[archiveNext].DoorApproach &&
                archiveCheckpoints[archiveNext + 1].DoorAfter != 0 &&
                ArchiveCheckpoints.Contains(player.Position, archiveCheckpoints[archiveNext].Position,
                    0.5f))
            {
                if (ArchiveCheckpoints.NotBeyondApproach(player.Position,
                        archiveCheckpoints[archiveNext].Position,
                        archiveCheckpoints[archiveNext + 1].Position))
                {
                    state = GuideState.Idle;
                    startPending = true;
                    pendingStartReason = "the precise door approach needs a fresh live route";
                    log.Line("[guide] keeping the nearby door approach; retrying its live route " +
                             "from your current position");
                    return;
                }
            }

            if (archiveCheckpoints.Length != 0 && !localCheckpointRepairAttempted)
            {
                localCheckpointRepairAttempted = true;
                state = GuideState.Idle;
                startPending = true;
                pendingStartReason = "the local route lost attachment; checking the same checkpoint from your position";
                log.Line($"[guide] keeping archive checkpoint {archiveNext + 1}/{archiveCheckpoints.Length}; " +
                         "retrying its live route from your current position");
                return;
            }

            log.Line("[guide] the live route lost attachment again; querying the prepared territory " +
                     "mesh from your current position");
            BeginArchive(destination);
            return;
        }

        // Without an archive, a running search is left alone because its result will replace the
        // route. Otherwise a new start is queued with this reason.
        if (state != GuideState.Searching)
        {
            state = GuideState.Idle;
            startPending = true;
            pendingStartReason = reason;
        }
    }

    private void Adopt(Route candidate)
    {
        plan = candidate;

        // The route is attached from the player's actual position on the next tick.
        progress = -1;
        progressAlong = 0;
        haveProgressSample = false;
        airborneIndex = -1;
        // The adopted route is aimed along only after TryAnchor has joined it to the player's live
        // position on the next grounded update.
        needsAnchor = true;
        planChangedSinceAim = true;
        Mute("the complete route is being attached from your current position");
        log.Line($"[guide] completed {candidate.Length:F1} yalm route adopted; " +
                 "checking live attachment next tick");
    }

    private void BeginArchive(Destination destination)
    {
        // The corridor supersedes any local search. Every per-leg field is cleared so nothing from
        // the old leg survives into the new plan.
        search.Cancel("the complete archive corridor is replacing this local search");
        plan = null;
        archiveCheckpoints = [];
        archiveDrop = null;
        archiveNext = 0;
        localCheckpointRepairAttempted = false;
        progress = -1;
        progressAlong = 0;
        haveProgressSample = false;
        airborneIndex = -1;
        needsAnchor = false;
        // Marks the archive as tried for this choice, which stops StartSearch and TakeResult from
        // starting it again in a loop.
        archiveAttempted = true;
        archiveStartedTicks = Stopwatch.GetTimestamp();
        archiveGoal = destination.Position;
        state = GuideState.Preparing;
        startPending = false;
        Mute("waiting for the current territory archive");
        log.Line("[guide] preparing a complete archive corridor to " + destination.Name);
    }

    private void UpdateArchive(Destination destination, uint territory, long tick, bool grounded)
    {
        if (archiveCheckpoints.Length != 0 && archiveNext < archiveCheckpoints.Length)
        {
            var checkpoint = archiveCheckpoints[archiveNext];
            // A checkpoint with no door simply starts the local leg toward it.
            if (checkpoint.DoorAfter == 0)
            {
                StartSearch(destination, territory, tick, grounded, "the next archive checkpoint");
                return;
            }

            // The door wait timer restarts whenever the player is unavailable or airborne, so the
            // 5-second limit counts only continuous grounded checking.
            if (objects.LocalPlayer is not { } here || !grounded)
            {
                doorWaitStartedTicks = Stopwatch.GetTimestamp();
                Mute("the planned crossing is waiting for grounded collision");
                return;
            }

            aimChain.Clear();
            var checkBudget = config.RouteQueryBudget / StepTest.MaxQueriesPerStep;
            if (checkBudget < 1)
            {
                Fail(destination, "the collision budget cannot check one step of the planned crossing");
                return;
            }

            var clear = chains.Certify(here.Position, checkpoint.Position, grounded, tick,
                aimChain, checkBudget);
            // The crossing must certify and end within 0.5 yalm of the checkpoint's height.
            if (clear.Certified && MathF.Abs(clear.End.Y - checkpoint.Position.Y) <= 0.5f)
            {
                log.Line($"[guide] Auto door 0x{checkpoint.DoorAfter:X8} has a live clear crossing; " +
                         $"starting checkpoint {archiveNext + 1}/{archiveCheckpoints.Length}");
                // Goes back through Idle so the next OnUpdate calls StartSearch with the clearance
                // consumed from pendingDoorClear.
                pendingDoorClear = true;
                startPending = true;
                pendingStartReason = "the planned crossing is clear";
                state = GuideState.Idle;
                Mute("the planned crossing is clear; preparing its live route");
            }
            else
            {
                // Zero queries means the check never ran, so waiting would not change anything and
                // the destination fails at once.
                if (clear.QueriesUsed == 0)
                {
                    log.Line($"[guide] Auto door 0x{checkpoint.DoorAfter:X8} could not be checked: " +
                             clear.Detail);
                    Fail(destination,
                        "the planned crossing could not be checked with the current route settings");
                    return;
                }

                Mute("the planned crossing is still blocked by live collision: " +
                     (clear.Detail.Length > 0 ? clear.Detail : "ground height differs from the archive"));
                // Example: a door still blocked 5 or more seconds after the wait began fails the
                // destination. Before that it only mutes the cue and tries again each frame.
                if ((double)(Stopwatch.GetTimestamp() - doorWaitStartedTicks) / Stopwatch.Frequency >= 5)
                {
                    log.Line($"[guide] Auto door 0x{checkpoint.DoorAfter:X8} live crossing refused: " +
                             $"{clear.Detail}; {clear.QueriesUsed} collision questions on the last check");
                    Fail(destination,
                        "the planned crossing ahead remains blocked by live collision from the safe approach point");
                }
            }

            return;
        }

        if (archiveTask == null)
        {
            // An archive captured for another territory is treated as absent.
            var archiveRoot = zoneSketch.CapturedTerritory == territory ? zoneSketch.ArchiveRoot : null;
            if (archiveRoot is null)
            {
                if (Stopwatch.GetElapsedTime(archiveStartedTicks).TotalSeconds >= 10)
                {
                    Fail(destination, "the territory archive was not available: " +
                         zoneSketch.Status);
                }

                return;
            }

            if (objects.LocalPlayer is not { } player)
            {
                Mute("the character is unavailable while preparing the archive route");
                return;
            }

            if (!grounded)
            {
                Mute("waiting for a grounded position before preparing the archive route");
                return;
            }

            // Each task gets its own cancellation source. Fail and Reset cancel it if the choice
            // ends before the corridor is collected.
            archiveCancellation = new CancellationTokenSource();
            archiveStart = player.Position;
            archiveTask = archivePlanner.PlanAsync(
                    archiveRoot,
                    player.Position,
                    destination.Position,
                    navigation.ArrivalFor(destination),
                    0.5f,
                    archiveCancellation.Token);
            Mute("the whole-zone corridor is being built off the game thread");
            return;
        }

        // Polled each frame, so the game thread never blocks on corridor planning.
        if (!archiveTask.IsCompleted)
        {
            return;
        }

        ArchiveCorridor corridor;
        try
        {
            // The task is already complete here. GetResult rethrows its exception directly rather
            // than wrapped in an AggregateException, and any exception fails the destination.
            corridor = archiveTask.GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            Fail(destination, $"archive planning stopped ({error.GetType().Name}: {error.Message})");
            return;
        }

        // The task is collected once and released before its result is used.
        archiveTask = null;
        archiveCancellation?.Dispose();
        archiveCancellation = null;
        if (objects.LocalPlayer is not { } current)
        {
            Mute("the character is unavailable after archive planning");
            return;
        }

        // The task field is already null, so returning leaves Preparing to launch a new corridor
        // from the live position on the next frame.
        if (Separation(current.Position, archiveStart) > config.RouteGoalDrift)
        {
            log.Line("[guide] the player moved while the archive was building; rebuilding from the live position");
            Mute("rebuilding the archive corridor from your current position");
            return;
        }

        // With the precedence spelled out, this reads as "no path, or no checkpoints and no drop".
        // Either way the corridor gives nothing to follow.
        if (!corridor.HasPath || corridor.Checkpoints.Length == 0 && corridor.ConditionalDrop is null)
        {
            // Quest markers and exits may lie outside the archived area; live collision may
            // still find the way there.
            if (destination.IsQuestMarker || destination.ExitVolume is not null)
            {
                log.Line("[guide] archive could not reach the destination area: " + corridor.Failure
                    + "; checking live collision from the current position");
                StartSearch(destination, territory, tick, grounded,
                    "the archive could not prove an approach to the destination area");
                return;
            }

            Fail(destination, corridor.Failure.Length > 0 ? corridor.Failure : "the archive produced no usable checkpoints");
            return;
        }

        // Leg progress restarts at the first checkpoint of the new corridor.
        archiveCheckpoints = corridor.Checkpoints;
        archiveDrop = corridor.ConditionalDrop;
        archiveNext = 0;
        localCheckpointRepairAttempted = false;
        if (archiveDrop is { } drop)
        {
            log.Line($"[guide] archive proposes a conditional descent from " +
                     $"({drop.Edge.X:F2},{drop.Edge.Y:F2},{drop.Edge.Z:F2}) toward " +
                     $"({drop.Landing.X:F2},{drop.Landing.Y:F2},{drop.Landing.Z:F2}), " +
                     $"then {drop.Continuation.Length} checkpoints; live collision must prove the " +
                     "approach and actual landing before continuing");
        }
        else
        {
            log.Line($"[guide] whole-zone archive plan has {archiveCheckpoints.Length} " +
                     $"short checkpoints and {corridor.ConditionalDoors.Length} conditional Auto doors; " +
                     $"{corridor.UnknownAssets} archive assets remain unknown and each sound target still " +
                     "requires live collision");
        }

        // Starts the first leg. StartSearch chooses the drop edge or the next checkpoint from the
        // state just set.
        StartSearch(destination, territory, tick, grounded, "the whole-zone plan is ready");
    }

    /// <summary>Only from the exact door approach checkpoint reached in live play: when the
    /// crossing behind the door certifies from there, the approach is skipped.</summary>
    private bool TryAdvancePastOpenDoor(Vector3 from, long tick, bool grounded, int budget, out int queries)
    {
        queries = 0;
        // Needs grounded play, no pending descent, and a checkpoint after the current one.
        if (!grounded || archiveDrop is not null || archiveNext + 1 >= archiveCheckpoints.Length)
        {
            return false;
        }

        var checkpoint = archiveCheckpoints[archiveNext];
        var target = archiveCheckpoints[archiveNext + 1];
        if (!checkpoint.DoorApproach || target.DoorAfter == 0 ||
            !ArchiveCheckpoints.Contains(from, checkpoint.Position, 0.5f))
        {
            return false;
        }

        // Leaves two steps of slack. Example: with 8 affordable steps, a crossing of 5 nominal
        // steps qualifies because 5 is at most 6, and it is certified with up to 7.
        var nominalSteps = ChainCertifier.NominalSubSteps(from, target.Position);
        if (nominalSteps < 1 || nominalSteps > budget / StepTest.MaxQueriesPerStep - 2)
        {
            return false;
        }

        aimChain.Clear();
        var outcome = chains.Certify(from, target.Position, grounded, tick, aimChain,
            nominalSteps + 2);
        queries = outcome.QueriesUsed;
        // The crossing must certify and finish within 0.5 yalm of the target's height.
        if (!outcome.Certified || MathF.Abs(outcome.End.Y - target.Position.Y) > 0.5f)
        {
            return false;
        }

        log.Line($"[guide] Auto door 0x{target.DoorAfter:X8} has a live clear " +
                 $"crossing from the near side; advancing without another precise approach");
        // Moving on to the door's far-side checkpoint and keeping the clearance means StartSearch
        // routes to it without rechecking the door.
        archiveNext++;
        localCheckpointRepairAttempted = false;
        pendingDoorClear = true;
        startPending = true;
        pendingStartReason = "the planned crossing is clear";
        // Drop the current route and mute the cue, but keep the door clearance.
        plan = null;
        progress = -1;
        airborneIndex = -1;
        needsAnchor = false;
        state = GuideState.Idle;
        Mute("the planned crossing is clear; preparing its live route");
        return true;
    }

    private void StartSearch(Destination destination, uint territory, long tick, bool grounded, string why,
        bool doorCleared = false)
    {
        // Without a character or grounded footing, no search can start. startPending stays set so
        // OnUpdate tries again on a later frame.
        var player = objects.LocalPlayer;
        if (player is null || !grounded)
        {
            startPending = true;
            var refusal = player is null
                ? "there is no character in the world yet"
                : MovementRules.GroundedRefusal(player);
            // Only a change in the refusal text is logged, which keeps an airborne or loading
            // stretch from filling the journal.
            if (refusal != lastGroundedRefusal)
            {
                lastGroundedRefusal = refusal;
                log.Line("[guide] cannot start yet: " + refusal);
                if (player is not null)
                {
                    log.Line("[guide] grounded state: " + MovementRules.GroundedReport(player));
                }
            }

            aimRefusal = refusal;
            return;
        }

        lastGroundedRefusal = string.Empty;
        // Before any archive attempt, the archive is used for quest markers, exits, goals more
        // than 70 yalms away horizontally, and an aetheryte whose arrival area already contains
        // the player.
        if (archiveCheckpoints.Length == 0 && !archiveAttempted &&
            (destination.IsQuestMarker || destination.ExitVolume is not null ||
             Horizontal(player.Position, destination.Position) > 70 ||
             (navigation.IsAetheryte(destination) &&
              navigation.ArrivalFor(destination).Contains(player.Position, destination.Position))))
        {
            BeginArchive(destination);
            return;
        }

        var end = destination.Position;
        float? endRadius = null;
        float? verticalTolerance = null;
        if (archiveDrop is { } drop)
        {
            // Within 0.5 yalm of the drop edge, both across and in height, the player is at the
            // descent and steering takes over. Otherwise a search to the edge is started with the
            // same tolerance.
            if (Horizontal(player.Position, drop.Edge) <= 0.5f &&
                MathF.Abs(player.Position.Y - drop.Edge.Y) <= 0.5f)
            {
                plan = null;
                state = GuideState.Drop;
                startPending = false;
                Mute("checking a live steering line at the conditional descent");
                return;
            }

            end = drop.Edge;
            endRadius = 0.5f;
            verticalTolerance = 0.5f;
        }
        else if (archiveCheckpoints.Length != 0)
        {
            var before = archiveNext;
            // Skips every checkpoint the player already stands in, so a leg never starts toward a
            // point already reached.
            while (archiveNext < archiveCheckpoints.Length &&
                   ArchiveCheckpoints.Contains(player.Position, archiveCheckpoints[archiveNext].Position,
                       archiveCheckpoints[archiveNext].Radius))
            {
                archiveNext++;
            }

            // A crossing checked from an older position is not the same crossing once the
            // departure point has moved.
            if (archiveNext != before)
            {
                doorCleared = false;
                localCheckpointRepairAttempted = false;
            }

            // With all checkpoints passed, guidance finishes only inside the real arrival area.
            // Otherwise the end stays the destination, and a final live route is searched with its
            // arrival area.
            if (archiveNext >= archiveCheckpoints.Length)
            {
                plan = null;
                archiveCheckpoints = [];
                var arrivalBeforeCertify = navigation.ArrivalFor(destination);
                if (arrivalBeforeCertify.Contains(player.Position, destination.Position))
                {
                    state = GuideState.Guiding;
                    Mute("you are within the destination's arrival area");
                    navigation.AnnounceGuidedArrival(destination, player.Position);
                    return;
                }

                log.Line("[guide] the last archive checkpoint is outside the actual arrival area from the player's live position; checking a final live route");
            }
            else
            {
                var checkpoint = archiveCheckpoints[archiveNext];
                // A door checkpoint without a proven clearance sends the guide back to Preparing,
                // where UpdateArchive tests the crossing with live collision first.
                if (checkpoint.DoorAfter != 0 && !doorCleared)
                {
                    plan = null;
                    state = GuideState.Preparing;
                    startPending = false;
                    doorWaitStartedTicks = Stopwatch.GetTimestamp();
                    log.Line($"[guide] checking Auto door 0x{checkpoint.DoorAfter:X8} " +
                             $"from player ({player.Position.X:F2},{player.Position.Y:F2},{player.Position.Z:F2}) toward " +
                             $"({checkpoint.Position.X:F2},{checkpoint.Position.Y:F2},{checkpoint.Position.Z:F2})");
                    Mute("checking live collision before the planned crossing");
                    return;
                }

                if (checkpoint.DoorApproach)
                {
                    log.Line($"[guide] routing to the next Auto door's near-side " +
                             $"approach ({checkpoint.Position.X:F2},{checkpoint.Position.Y:F2},{checkpoint.Position.Z:F2}) " +
                             $"with a {checkpoint.Radius:F2}-yalm arrival area");
                }

                end = checkpoint.Position;
                endRadius = checkpoint.Radius;
                verticalTolerance = 0.5f;
            }

            // Each new leg drops the previous leg's route, so the next plan starts without anchor
            // or progress state.
            plan = null;
            progress = -1;
            airborneIndex = -1;
            needsAnchor = false;
        }

        startPending = false;
        // An empty string from Begin means the search started. Any other text explains why it
        // could not.
        var request = search.Begin(player.Position, end, destination.Name, destination.Key, epoch,
            territory, tick, endRadius, verticalTolerance,
            endRadius.HasValue ? default(ArrivalArea?) : navigation.ArrivalFor(destination));

        if (request.Length == 0)
        {
            state = GuideState.Searching;
            searchStartedTicks = Stopwatch.GetTimestamp();
            lastProgressTicks = searchStartedTicks;
            progressReports = 0;
            log.Line(
                $"[guide] {why}: working out a route to {destination.Name}, " +
                $"{search.StartDistance:F0} yalms away, budget " +
                $"{config.RouteQueryBudget} questions and " +
                $"{config.RouteTickBudgetMs:F1} ms a frame, " +
                $"weight {config.RouteHeuristicWeight:F2}, giving up after " +
                $"{config.RouteMaxSeconds:F0} seconds. At the destination itself, " +
                $"{search.GoalGround}");
            return;
        }

        // Recognised by its text. Already being within reach of a drop edge, a checkpoint or the
        // destination each moves straight to the next stage without a route.
        if (request.Contains("already within reach", StringComparison.Ordinal))
        {
            if (archiveDrop is not null)
            {
                state = GuideState.Drop;
                plan = null;
                Mute("checking a live steering line at the conditional descent");
                return;
            }

            if (archiveCheckpoints.Length != 0)
            {
                // Advances past the checkpoint, and the next leg starts on the following frame
                // through startPending.
                archiveNext++;
                localCheckpointRepairAttempted = false;
                state = GuideState.Idle;
                startPending = true;
                Mute("the next archive checkpoint is already within reach");
                return;
            }

            state = GuideState.Guiding;
            plan = null;
            Mute("you are already within reach of " + destination.Name);
            log.Line("[guide] no route needed: already within reach of " + destination.Name);
            return;
        }

        Fail(destination, request);
    }

    private void TakeResult(Destination destination)
    {
        var route = search.Result;
        if (route is null)
        {
            Fail(destination, "the search finished with no result, which is a bug");
            return;
        }

        // A result from an earlier choice or a different goal is discarded without failing the
        // current destination.
        if (navigation.Epoch != epoch || route.Epoch != epoch || route.GoalKey != destination.Key)
        {
            log.Line("[guide] a finished route belonged to an older choice and was discarded");
            return;
        }

        if (!route.Sound)
        {
            Fail(destination, "the route failed its own consistency check: " + route.AuditFailure);
            return;
        }

        if (!route.HasCompletePlan || route.Steps.Count == 0 || route.Territory != planTerritory)
        {
            // A refusal with no certified moves after the archive was tried means the start
            // position itself cannot be certified. The guide waits for the player to move
            // RouteLattice away rather than failing.
            if (route.Outcome == RouteOutcome.Refused && search.Edges.Item1 == 0 &&
                archiveAttempted &&
                objects.LocalPlayer is { } unproven)
            {
                failedAt = unproven.Position;
                haveFailedAt = true;
                state = GuideState.WaitingForPosition;
                Mute("live ground support cannot be certified at this position; move a little and I will try again");
                log.Line($"[guide] live start has no certified move at " +
                         $"({unproven.Position.X:F2},{unproven.Position.Y:F2},{unproven.Position.Z:F2}); " +
                         $"waiting for {config.RouteLattice:F1} yalm movement: {route.Reason}");
                return;
            }

            // The remaining cases are tried in order: first archive attempt, corridor rebuild
            // after a failed local retry, the next mapped passage, and finally failure.
            if (archiveCheckpoints.Length == 0 && !archiveAttempted &&
                (route.Outcome is RouteOutcome.Refused or RouteOutcome.Inconclusive))
            {
                BeginArchive(destination);
                return;
            }

            if (archiveCheckpoints.Length != 0 && localCheckpointRepairAttempted &&
                route.Outcome is RouteOutcome.Refused or RouteOutcome.Inconclusive)
            {
                log.Line("[guide] the same checkpoint could not be reached by a fresh live route; " +
                         "rebuilding the archive corridor from your position");
                BeginArchive(destination);
                return;
            }

            if (route.Outcome is RouteOutcome.Refused or RouteOutcome.Inconclusive &&
                navigation.TryNextPassage(destination.Key, route.Reason))
            {
                Reset("trying the next mapped passage");
                return;
            }

            Fail(destination, route.Reason);
            return;
        }

        // Guiding begins at once, but no aim sounds until Adopt's anchor has joined the route to
        // the live position.
        state = GuideState.Guiding;
        Adopt(route);

        log.Line($"[guide] following a complete {route.Length:F1} yalm plan to {route.GoalName} " +
                 $"({route.Steps.Count} steps, {route.Steps.Count(step => step.Kind == RouteEdgeKind.Drop)} " +
                 $"conditional drops)");
    }

    private void Fail(Destination destination, string reason)
    {
        // Cancels any corridor task and clears the archive plan, so a later retry starts from
        // nothing.
        archiveCancellation?.Cancel();
        archiveCancellation?.Dispose();
        archiveCancellation = null;
        archiveTask = null;
        archiveCheckpoints = [];
        archiveDrop = null;
        pendingDoorClear = false;
        state = GuideState.Failed;
        plan = null;
        aimRefusal = reason;
        Mute(reason);

        var player = objects.LocalPlayer;
        // The failure position is what OnUpdate measures against to decide when the player has
        // moved far enough to try again.
        haveFailedAt = player is not null;
        if (player is not null)
        {
            failedAt = player.Position;
        }

        log.Line($"[guide] NO ROUTE to {destination.Name}: {reason}");

        // Announced once per destination choice.
        if (announcedFailure)
        {
            return;
        }

        announcedFailure = true;
        speech.SayImportant($"I cannot work out a way to {destination.Name}. {reason}");
        window.RequestOpenOn(destination.Category);
    }

    private void Mute(string why)
    {
        // Clearing the aim makes AimFor return null this frame, and the reason is available
        // through AimRefusal.
        aim = null;
        aimRefusal = why;
    }

    private void Reset(string why)
    {
        // Clears every piece of plan, archive and attachment state but not epoch. Callers that
        // keep guiding set epoch and planTerritory again straight after it.
        archiveCancellation?.Cancel();
        archiveCancellation?.Dispose();
        archiveCancellation = null;
        archiveTask = null;
        archiveCheckpoints = [];
        archiveDrop = null;
        pendingDoorClear = false;
        archiveNext = 0;
        localCheckpointRepairAttempted = false;
        archiveAttempted = false;
        state = GuideState.Idle;
        plan = null;
        planTerritory = 0;
        progress = -1;
        progressAlong = 0;
        haveProgressSample = false;
        airborneIndex = -1;
        needsAnchor = false;
        announcedFailure = false;
        // Clearing startPending here means each caller that wants a new route sets it again, with
        // its own reason.
        startPending = false;
        pendingStartReason = "you chose a destination";
        haveFailedAt = false;
        previousGrounded = null;
        walkingArrivalHold = false;
        lastDropRefusal = string.Empty;
        aimChain.Clear();
        // An empty reason falls back to the initial "nothing asked" text.
        Mute(why.Length > 0 ? why : "nothing has been asked for yet");
    }

    public void Dispose()
    {
        // Cancels any corridor task through Reset before the planner is disposed.
        Reset("guidance stopped");
        archivePlanner.Dispose();
    }

    private static float Horizontal(Vector3 a, Vector3 b)
    {
        // Ignores height. For example, from (0,0,0) to (3,5,4) it gives 5.
        var dx = b.X - a.X;
        var dz = b.Z - a.Z;
        return new Vector3(dx, 0, dz).Length();
    }

    private static float Separation(Vector3 a, Vector3 b)
    {
        // Full 3D distance. The same points give the square root of 50, about 7.07, so the height
        // difference counts here.
        return new Vector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z).Length();
    }

    /// <summary>
    /// Tick and Epoch tie an aim point to the frame and the destination choice it was certified in,
    /// which AimFor checks before returning it.
    /// </summary>
    public readonly record struct AimPoint(Vector3 Point, long Tick, long Epoch);
}
