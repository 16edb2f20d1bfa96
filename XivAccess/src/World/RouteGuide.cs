/*
 * Turns the navigation's current destination into an aim point that is republished each tick, or
 * into silence with a spoken-style reason. OnUpdate is the single driver: it resets on a new
 * choice or territory, notices landings and arrival, and then either starts a RouteSearch,
 * prepares a whole-zone archive corridor on a background task, checks an Auto door crossing,
 * steers a conditional descent, or follows a committed RouteChain through UpdateAim. Finished
 * searches are dispatched by their SearchPurpose to adopt a route, splice a refused stretch or
 * rejoin a lost one. Failures climb a ladder: one local retry, then one archive rebuild per
 * stretch of progress, then Fail. The aim, its refusal text, the chain, the state and the archive
 * checkpoint arrays are shared fields that every step reads and rewrites in tick order.
 */
using System.Diagnostics;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.World;

/// <summary>
/// The only place a destination becomes an aim. Holds the committed route and
/// pulls the aim from it along by progress.
///
/// The aim is always a recorded point: either a checked run's next edge or a
/// certified point somewhere ahead along the route. When no certifiable aim
/// exists the answer is silence with a reason a keypress can read.
/// </summary>
internal sealed partial class RouteGuide : IDisposable
{
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly NavTarget navigation;
    private readonly RouteSearch search;
    private readonly ZoneSketch zoneSketch;
    private readonly ArchiveCorridorPlanner archivePlanner;
    private readonly ArchiveLayoutWatcher layoutWatcher;
    /// <summary>
    /// Checked runs are certified through this interface. The constructor fills it with the
    /// ChainCertifier it is given, while the static ChainCertifier helpers for sub-step counts are
    /// still called by class name.
    /// </summary>
    private readonly IStraightRuns runs;
    private readonly CollisionQuery collision;
    private readonly DestinationWindow window;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly Journal log;
    private readonly GuidanceTrace trace;

    // Seconds a prompt local search may run before the whole-zone archive is
    // prepared instead, or before a rejoin search gives way to a rebuild.
    private const double PromptSearchSeconds = 2;

    /// <summary>
    /// Evaluated afresh on each call, so a change to RouteLattice in the configuration takes effect
    /// on the next aim update. The lattice plus half a yalm is what is handed to
    /// RouteSearch.StreamingReach.
    /// </summary>
    private readonly Func<(Vector3 Centre, float Reach)?> streamingReach;
    /// <summary>
    /// Why the present leg began. It is handed to the trace when an archive corridor is requested
    /// and exposed through the LegCause property.
    /// </summary>
    private LegCause legCause;
    private GuideState state;
    /// <summary>
    /// The committed route being followed. It is null while a route is being worked out, while an
    /// archive is being prepared, at a conditional descent and after a failure; UpdateAim runs only
    /// when it is set.
    /// </summary>
    private RouteChain? chain;
    /// <summary>
    /// The off-thread corridor plan and its cancellation source. The source is disposed when the
    /// task's result is taken, and cancelled and disposed by Reset and Fail.
    /// </summary>
    private Task<ArchiveCorridor>? archiveTask;
    private CancellationTokenSource? archiveCancellation;
    /// <summary>
    /// A descent the archive could not prove in advance. While it is set, StartSearch steers toward
    /// its edge and, once there, hands over to the Drop state. Landing clears it, and the landing
    /// position decides whether its continuation checkpoints are used.
    /// </summary>
    private ArchiveDrop? archiveDrop;
    /// <summary>
    /// Index of the first archive checkpoint not yet passed. It equals the checkpoint count once
    /// every checkpoint is passed, which StartSearch treats as the end of the archive plan.
    /// </summary>
    private int archiveNext;
    /// <summary>
    /// Index into archivePath at which the current segment's chain begins. AdvanceMarkers subtracts
    /// it to turn a checkpoint's path index into a vertex number of the chain.
    /// </summary>
    private int segmentFirst;
    /// <summary>
    /// Set when the chain has run to the approach before a door. StartSearch then routes to that
    /// approach checkpoint with a local search instead of starting another segment that would end
    /// at the same place.
    /// </summary>
    private bool segmentEnded;
    /// <summary>
    /// Once set, StartSearch no longer opens an archive first, and an unreachable local result
    /// fails or tries another passage instead of escalating to the archive. Reset clears it, as do
    /// a landing away from the planned descent and a retry after moving from a failure.
    /// </summary>
    private bool archiveAttempted;
    /// <summary>
    /// Start of archive preparation. UpdateArchive gives the territory archive 10 seconds from here
    /// to become available before failing.
    /// </summary>
    private long archiveStartedTicks;
    /// <summary>
    /// Start of a live door-crossing check. A crossing still refused 5 seconds after this fails. An
    /// airborne tick restarts the clock, so the 5 seconds count only grounded checking.
    /// </summary>
    private long doorWaitStartedTicks;
    /// <summary>
    /// The detour proof's stage, ProofHolder or ProofOnward. CancelProof returns it to ProofHolder.
    /// </summary>
    private int proofStage;
    private long proofStartedTicks;
    private Task<ArchiveCorridor>? proofTask;
    private CancellationTokenSource? proofCancellation;

    // Detour proofing (see NavTarget.PendingDetourProof): its stages.
    private const int ProofHolder = 0;
    private const int ProofOnward = 1;
    /// <summary>
    /// CancelProof resets this to 0 together with the other proof fields.
    /// </summary>
    private int proofTarget;
    /// <summary>
    /// Read by Proven to say whether the holder was reached on the map or only by a live search.
    /// The live-search case is passed on to navigation.DetourProven.
    /// </summary>
    private bool proofHolderByMap;
    /// <summary>
    /// Proof cost counters that LogProofTiming reports: the number of archive plans, their total
    /// milliseconds and the time since the proof began.
    /// </summary>
    private int proofPlans;
    private double proofPlanMs;
    private long proofBeganTicks;
    private long proofPlanStartedTicks;

    // When a run of Closed readings of the door ahead began with the player
    // waiting in its range, or 0 for no run in hand.
    private long doorClosedSinceTicks;
    /// <summary>
    /// The last blocking layout object logged for a door crossing. A blocker is logged only when it
    /// differs from this, so a steady block is written once.
    /// </summary>
    private ulong loggedDoorBlocker;
    /// <summary>
    /// The destination's position when the archive was started. OnUpdate restarts the whole leg if
    /// the destination drifts farther than RouteGoalDrift from it while archive work is in hand.
    /// </summary>
    private Vector3 archiveGoal;
    /// <summary>
    /// The player's position when the corridor task was started. A result that arrives after the
    /// player has moved farther than RouteGoalDrift from here is discarded.
    /// </summary>
    private Vector3 archiveStart;
    /// <summary>
    /// A one-shot flag meaning the door ahead was just found open or crossable. OnUpdate consumes
    /// it into StartSearch's doorCleared argument, so the next search goes through the crossing
    /// instead of checking the door again.
    /// </summary>
    private bool pendingDoorClear;
    /// <summary>
    /// Permits one archive rebuild between two notes of progress. A second RequestRebuild before
    /// NoteProgress clears it goes straight to Fail.
    /// </summary>
    private bool rebuiltWithoutProgress;
    /// <summary>
    /// Permits one local re-search of a stretch along an archive plan. A second loss on the same
    /// stretch asks for a rebuild instead.
    /// </summary>
    private bool localRouteRetried;
    /// <summary>
    /// What the running RouteSearch is for. None means no search is advanced, so a search left in
    /// the RouteSearch object is ignored until another begins.
    /// </summary>
    private SearchPurpose searchPurpose;
    /// <summary>
    /// The chain a splice or rejoin search belongs to, and for a splice the chain's SpliceVersion
    /// at the start. A result is used only if these still match the chain being followed.
    /// </summary>
    private RouteChain? searchChain;
    private int searchSpliceVersion;
    /// <summary>
    /// The territory the plan was made in. Reset sets it to 0, so on the next tick with a
    /// destination the comparison with any non-zero live territory takes the restart branch.
    /// </summary>
    private uint planTerritory;
    /// <summary>
    /// Limits the spoken failure to one per Reset. Later failures in the same choice are only
    /// logged.
    /// </summary>
    private bool announcedFailure;
    /// <summary>
    /// Where the player stood at a failure or an unjudged start. The Failed and WaitingForPosition
    /// states retry only after the player has moved far enough from here.
    /// </summary>
    private Vector3 failedAt;
    private bool haveFailedAt;
    /// <summary>
    /// The grounded reading of the last tick. It is null after Reset, so the first tick after a
    /// reset never counts as a landing or a take-off.
    /// </summary>
    private bool? previousGrounded;
    /// <summary>
    /// Set whenever a new chain replaces the old one and cleared when an aim is sounded. ReportTurn
    /// uses it to say whether a sharp turn in the cue came from a new plan.
    /// </summary>
    private bool planChangedSinceAim;
    /// <summary>
    /// Set when the player enters the destination's walking arrival area. While it is set, OnUpdate
    /// returns early every tick. Stepping out again restarts the leg from the live position.
    /// </summary>
    private bool walkingArrivalHold;
    private long searchStartedTicks;
    private long lastProgressTicks;
    /// <summary>
    /// Counts five-second progress reports. Every second report also asks the search to log its
    /// progress boundary, which is once every ten seconds.
    /// </summary>
    private int progressReports;
    /// <summary>
    /// A new search is wanted but has not started. StartSearch leaves it set while the player is
    /// missing or airborne, and OnUpdate then does no further work that tick.
    /// </summary>
    private bool startPending;
    /// <summary>
    /// The published aim. Mute clears it, and AimFor hands it out only for the tick and epoch it
    /// was made on.
    /// </summary>
    private AimPoint? aim;

    // The scratch the guide's own checked runs are fetched into.
    private readonly List<RouteStep> aimChain = new();

    // What the player is walking, used to size the aim's lookahead.
    private readonly TravelSpeed speed = new();

    /// <summary>
    /// The committed archive plan: checkpoints in walking order, the door records named by
    /// checkpoints' DoorAfter, and the dense polyline that segments are cut from.
    /// </summary>
    private ArchiveCheckpoint[] archiveCheckpoints = [];
    private ArchiveDoor[] archiveDoors = [];
    private ArchivePathPoint[] archivePath = [];
    /// <summary>
    /// For each checkpoint, the index of the path point that names it, or -1 if no path point does.
    /// If several path points name one checkpoint, the last one wins. For example, path points 0, 7
    /// and 15 naming checkpoints 0, 1 and 2 give [0, 7, 15].
    /// </summary>
    private int[] checkpointPoint = [];
    /// <summary>
    /// The checkpoint the present segment's chain ends at, or -1 when no archive segment is being
    /// followed.
    /// </summary>
    private int segmentEnd = -1;
    /// <summary>
    /// The identity of the detour proof in hand, or -1 for none. OnUpdate cancels a leftover proof
    /// when navigation no longer asks for one.
    /// </summary>
    private long proofId = -1;
    private readonly List<string> proofReasons = new();
    /// <summary>
    /// The last door-probe log line. ProbeDoor writes a line only when its text changes, so
    /// repeated probes of a steady door are logged once.
    /// </summary>
    private string loggedDoorProbe = string.Empty;
    /// <summary>
    /// The chain vertex a running rejoin search is aiming for. TakeRejoin passes it to
    /// RouteChain.Rejoined to splice the local route in at that vertex.
    /// </summary>
    private int rejoinVertex = -1;
    /// <summary>
    /// The vertex count passed when the last rejoin was made, and its target. A later loss with no
    /// further progress avoids that target. For example, a rejoin made at passed vertex 12 to
    /// vertex 15 makes a new loss still at 12 avoid 15, while a loss at 13 avoids nothing.
    /// </summary>
    private int rejoinedAtPassed = int.MinValue;
    private int rejoinedTarget = -1;
    /// <summary>
    /// Why there is no aim. It is empty while an aim sounds, because Mute always stores a non-empty
    /// reason and a published aim clears it.
    /// </summary>
    private string aimRefusal = "nothing has been asked for yet";
    /// <summary>
    /// The last refusals that were logged, so a descent or grounding refusal that repeats every
    /// tick is written only when its wording changes.
    /// </summary>
    private string lastDropRefusal = string.Empty;
    private string lastGroundedRefusal = string.Empty;
    /// <summary>
    /// The step index the airborne aim starts from, or -1 if none. It is set when a grounded aim is
    /// sounded or a drop aim is published, and cleared whenever the chain is replaced or detached.
    /// </summary>
    private int airborneIndex = -1;
    /// <summary>
    /// The navigation epoch the present plan belongs to; -1 until the first choice is adopted.
    /// Results and aims made under another epoch are discarded.
    /// </summary>
    private long epoch = -1;
    private string pendingStartReason = "you chose a destination";

    /// <summary>
    /// Stores its collaborators. No work starts here; the first OnUpdate with a destination starts
    /// the first leg.
    /// </summary>
    public RouteGuide(IObjectTable objects, IClientState clientState, NavTarget navigation, RouteSearch search,
        ZoneSketch zoneSketch, ArchiveCorridorPlanner archivePlanner, ArchiveLayoutWatcher layoutWatcher,
        ChainCertifier chains, CollisionQuery collision, DestinationWindow window, ScreenReader speech,
        Configuration config, Journal log, GuidanceTrace trace)
    {
        this.objects = objects;
        this.clientState = clientState;
        this.navigation = navigation;
        this.search = search;
        this.zoneSketch = zoneSketch;
        this.archivePlanner = archivePlanner;
        this.layoutWatcher = layoutWatcher;
        runs = chains;
        this.collision = collision;
        this.window = window;
        this.speech = speech;
        this.config = config;
        this.log = log;
        this.trace = trace;
        streamingReach = () => RouteSearch.StreamingReach(this.config.RouteLattice + 0.5f);
    }

    /// <summary>
    /// Hands out the aim only when it was made on this very tick and under the present epoch. For
    /// example, an aim made on tick 40 answers AimFor(40) but gives null for AimFor(41) unless the
    /// update on tick 41 renewed it, so a stale aim is never heard.
    /// </summary>
    public Vector3? AimFor(long tick)
    {
        if (aim is { } current && current.Tick == tick && current.Epoch == epoch)
            return current.Point;
        return null;
    }

    // Why there is no aim, phrased as a step a person can take.
    public string AimRefusal => aimRefusal;

    public GuideState State => state;

    // The committed chain, or null until a chain is attached.
    internal object? Plan => chain;

    // The leg that produced the present plan.
    internal LegCause LegCause => legCause;

    // The committed archive's checkpoints and the index of the first one not yet passed.
    internal (ArchiveCheckpoint[] LocalCheckpoints, int NextCheckpoint) ArchiveProgress =>
        (archiveCheckpoints, archiveNext);

    /// <summary>
    /// A one-line account for display, built from the state, with the refusal or the
    /// sounding/silent word filling in the detail. The Guiding case with no chain is the arrival or
    /// already-within-reach case, where aimRefusal holds the reason.
    /// </summary>
    public string Status => state switch
    {
        GuideState.Idle => "no destination to guide to",
        GuideState.Preparing => $"preparing a whole-zone route: {aimRefusal}",
        GuideState.Searching => chain == null ? $"working out a route: {search.Status}"
                                              : $"following the last route while working out a fresh one ({AimWord()})",
        GuideState.Guiding => chain == null ? aimRefusal
                                            : $"guiding along a {chain?.Length:F0} yalm route ({AimWord()})",
        GuideState.Drop => $"guiding a conditional descent ({AimWord()})",
        GuideState.WaitingForPosition => $"waiting for a certifiable position: {aimRefusal}",
        _ => $"not guiding: {aimRefusal}",
    };

    /// <summary>
    /// Gives "sounding" while an aim exists, or "silent because" followed by the stored refusal.
    /// </summary>
    private string AimWord() => aim.HasValue ? "sounding" : "silent because " + aimRefusal;

    /// <summary>
    /// The per-tick driver, and the only entry point. The order matters: the detour proof pre-empts
    /// everything, a new choice resets before any archive check, the landing check runs before
    /// arrival, arrival runs before any search starts, and door crossings are settled before the
    /// aim is updated. The query budget is shared, so collision questions spent on the aim are
    /// subtracted before the search gets the remainder.
    /// </summary>
    public void OnUpdate(long tick, bool grounded, TimeSpan lastFramePeriod)
    {
        var territory = clientState.TerritoryType;
        // While navigation asks for a detour proof, that proof is the tick's only work and normal
        // guidance is left untouched.
        if (navigation.PendingDetourProof is { } proof)
        {
            UpdateDetourProof(proof, territory, grounded);
            return;
        }
        // Navigation no longer asks for a proof, so any leftover proof task or identity is
        // cancelled before normal guidance goes on.
        if (proofTask != null || proofId >= 0) CancelProof();

        var destination = navigation.Current;
        if (destination == null)
        {
            // With no destination, any guidance state or adopted epoch is cleared and the tick
            // ends.
            if (state != GuideState.Idle || epoch != -1) Reset("guidance stopped");
            return;
        }

        // A new navigation choice or a territory change restarts the leg. Reset zeroes
        // planTerritory, so the epoch and territory are stored after it.
        if (navigation.Epoch != epoch || territory != planTerritory)
        {
            Reset(string.Empty);
            epoch = navigation.Epoch;
            planTerritory = territory;
            startPending = true;
            pendingStartReason = "you chose a destination";
            legCause = LegCause.Start;
        }

        // Archive work counts as in hand while a corridor task runs, checkpoints or a descent are
        // held, or preparation has begun. The planned goal is then compared with the live
        // destination, because a corridor built for the old position would lead elsewhere.
        if (archiveTask != null || archiveCheckpoints.Length != 0 || archiveDrop.HasValue ||
            (archiveAttempted && state == GuideState.Preparing))
        {
            if (Separation(destination.Position, archiveGoal) > config.RouteGoalDrift)
            {
                Reset("the destination moved while the archive route was being prepared");
                epoch = navigation.Epoch;
                planTerritory = territory;
                startPending = true;
                pendingStartReason = "the destination moved";
                legCause = LegCause.DestinationMoved;
            }
        }

        var player = objects.LocalPlayer;
        // Player speed is sampled every tick, even when no aim is made, so the lookahead is
        // current when aiming resumes.
        if (player != null) speed.Note(player.Position, lastFramePeriod.TotalSeconds);

        // A change in grounding since the last tick. Taking off only logs; landing detaches the
        // chain and may settle a conditional descent.
        if (previousGrounded is { } wasGrounded && wasGrounded != grounded)
        {
            var position = objects.LocalPlayer?.Position;
            if (Journal.Developer)
                log.Debug($"[guide] {(grounded ? "landed" : "became airborne")}: " +
                    (position is { } at ? $"player ({at.X:F2}, {at.Y:F2}, {at.Z:F2})" : "player unavailable") +
                    ", route " + (chain == null ? "none" : $"{chain.Progress + 1}/{chain.Steps.Count}"));

            if (grounded && chain != null)
            {
                // Detaching makes the chain re-attach from the landing position on its next update
                // instead of trusting progress made before the jump.
                chain.Detach();
                airborneIndex = -1;
                legCause = LegCause.Landing;
            }

            // A landing after a conditional descent. The landing counts as planned within 3 yalms
            // horizontally and 0.75 vertically of the planned point; for example, landing 2.4
            // yalms away and 0.5 lower takes the continuation checkpoints.
            if (grounded && archiveDrop is { } drop)
            {
                legCause = LegCause.Landing;
                archiveDrop = null;
                chain = null;
                if (position is { } landed && Horizontal(landed, drop.Landing) <= 3f && MathF.Abs(landed.Y - drop.Landing.Y) <= 0.75f)
                {
                    // The continuation replaces the checkpoint list, and the pending search then
                    // checks it from the live position.
                    UseArchive(drop.Continuation, drop.ContinuationPath);
                    state = GuideState.Idle;
                    startPending = true;
                    pendingStartReason = "you landed near the planned continuation";
                    log.Debug($"[guide] landed by the conditional lower surface; checking {drop.Continuation.Length} archive checkpoints from your live position");
                }
                else
                {
                    // A landing elsewhere clears the attempted flag, so the pending StartSearch
                    // may prepare a whole-zone plan again from the real position.
                    archiveAttempted = false;
                    state = GuideState.Idle;
                    startPending = true;
                    pendingStartReason = "you landed away from the planned descent";
                    log.Debug("[guide] landing differed from the conditional archive point; preparing a new whole-zone plan from your actual position");
                }
            }
        }
        // Stored after the landing handling, so the next tick compares against this tick's
        // reading.
        previousGrounded = grounded;

        var self = objects.LocalPlayer;
        // An aetheryte's arrival is left to its guide: said once the player stands in its arrival area.
        if (self != null) navigation.AnnounceGuidedArrival(destination, self.Position);
        // Inside the walking arrival area the guide resets once, sets Guiding with no chain and
        // holds quietly, returning every tick until the player leaves.
        if (self != null && navigation.WalkingGoalReached(destination, self.Position))
        {
            if (!walkingArrivalHold)
            {
                Reset("you are within the destination's arrival area");
                epoch = navigation.Epoch;
                planTerritory = territory;
                state = GuideState.Guiding;
                walkingArrivalHold = true;
                log.Debug($"[guide] walking beacon ended at the verified arrival for {destination.Name}");
                trace.Arrived(destination.Name);
            }
            return;
        }

        // The player has left the arrival area after the hold, so a fresh leg starts from the live
        // position on this tick.
        if (walkingArrivalHold)
        {
            Reset("you left the destination's arrival area");
            epoch = navigation.Epoch;
            planTerritory = territory;
            startPending = true;
            pendingStartReason = "you left the destination's arrival area";
            legCause = LegCause.Start;
            log.Debug($"[guide] walking beacon resuming from your live position toward {destination.Name}");
        }

        // The door-cleared flag is consumed before StartSearch, so it applies to exactly one start
        // attempt.
        if (startPending)
        {
            var doorCleared = pendingDoorClear;
            pendingDoorClear = false;
            StartSearch(destination, territory, tick, grounded, pendingStartReason, doorCleared);
            // StartSearch leaves startPending set only while it cannot start (no player or not
            // grounded), and then nothing else should run this tick.
            if (startPending) return;
        }

        // Archive preparation or a door check. It goes on to the aim only if it produced a guided
        // chain this tick, as StartSearch does through BeginSegment, so the new chain is aimed
        // along at once.
        if (state == GuideState.Preparing)
        {
            UpdateArchive(destination, territory, tick, grounded);
            if (state != GuideState.Guiding || chain == null) return;
        }

        // At a conditional descent the aim comes from live steering lines, not from a chain.
        if (state == GuideState.Drop)
        {
            UpdateConditionalDropAim(tick, grounded);
            return;
        }

        // Waiting after a start with no certified move. The guide retries only once the grounded
        // player is at least RouteLattice from that spot, and uses the archive when the prepared
        // area already covers both ends.
        if (state == GuideState.WaitingForPosition)
        {
            var standing = objects.LocalPlayer;
            if (standing == null || !grounded || !haveFailedAt || Separation(standing.Position, failedAt) < config.RouteLattice)
                return;
            log.Debug($"[guide] moved {Separation(standing.Position, failedAt):F1} yalms from unjudged support; retrying the live route");
            haveFailedAt = false;
            legCause = LegCause.Retry;
            if (archivePlanner.HasPreparedArea(zoneSketch.ArchiveRoot, layoutWatcher.Current, standing.Position, destination.Position))
            {
                BeginArchive(destination);
                return;
            }
            StartSearch(destination, territory, tick, grounded, "you moved away from unjudged support", false);
            return;
        }

        // After a failure, a retry starts only once the player has moved more than RouteGoalDrift
        // from where the guide gave up. The attempted flag is cleared so the retry may use the
        // archive again.
        if (state == GuideState.Failed)
        {
            var moved = objects.LocalPlayer;
            if (!haveFailedAt || moved == null || Separation(moved.Position, failedAt) <= config.RouteGoalDrift)
                return;
            log.Debug($"[guide] you have moved {Separation(moved.Position, failedAt):F1} yalms since I gave up, so I am trying again from where you are now");
            state = GuideState.Idle;
            haveFailedAt = false;
            startPending = true;
            archiveAttempted = false;
            legCause = LegCause.Retry;
            StartSearch(destination, territory, tick, grounded, "you have moved since I gave up", false);
            if (startPending) return;
        }

        // The checkpoint just beyond a door, if one is in play: either the next checkpoint carries
        // a door, or the chain is approaching a barrier at segmentEnd. For example, with
        // segmentEnd 2 and a door on checkpoint 3, crossing is 3. It must be above 0 so the
        // checkpoint before it exists for ClearOfCrossing.
        var crossing = archiveNext < archiveCheckpoints.Length && archiveCheckpoints[archiveNext].DoorAfter != 0 ? archiveNext
            : ApproachingBarrier ? segmentEnd + 1 : -1;
        if (chain != null && !archiveDrop.HasValue && grounded && crossing > 0)
        {
            var beyond = objects.LocalPlayer;
            if (beyond != null && ClearOfCrossing(beyond.Position, crossing))
            {
                log.Debug($"[guide] live player is clear of Auto door 0x{archiveCheckpoints[crossing].DoorAfter:X8} on the far side at " +
                    $"({beyond.Position.X:F2},{beyond.Position.Y:F2},{beyond.Position.Z:F2}); passing checkpoint {crossing + 1}/{archiveCheckpoints.Length}");
                // The player is already past the door, so the far checkpoint counts as passed and
                // a fresh search starts from the live position toward what lies beyond.
                archiveNext = crossing + 1;
                NoteProgress();
                chain = null;
                airborneIndex = -1;
                legCause = LegCause.Handoff;
                Mute("you are through the planned crossing");
                StartSearch(destination, territory, tick, grounded, "you are through the planned crossing", false);
                return;
            }
        }

        // Reaching the approach checkpoint before a door ends this segment, so the next start
        // takes up the door check from there.
        if (chain != null && !archiveDrop.HasValue && grounded && ApproachingBarrier)
        {
            var arriving = objects.LocalPlayer;
            if (arriving != null && ArchiveCheckpoints.Contains(arriving.Position, archiveCheckpoints[segmentEnd].Position, archiveCheckpoints[segmentEnd].Radius))
            {
                log.Debug($"[guide] live player reached archive checkpoint {segmentEnd + 1}/{archiveCheckpoints.Length}; advancing before another aim");
                archiveNext = segmentEnd + 1;
                NoteProgress();
                chain = null;
                airborneIndex = -1;
                legCause = LegCause.Handoff;
                Mute("you reached the next archive checkpoint");
                StartSearch(destination, territory, tick, grounded, "you reached the next archive checkpoint", false);
                return;
            }
        }

        // The aim's collision questions come out of the tick's query budget first, and the search
        // gets the rest.
        var budget = config.RouteQueryBudget;
        var watch = Stopwatch.StartNew();
        if (chain != null) budget -= UpdateAim(tick, grounded);

        // A destination moving from a local, non-archive route's goal by more than RouteGoalDrift
        // starts a new search. The old chain is dropped at once, so no aim leads to the old goal.
        if (state == GuideState.Guiding && archiveCheckpoints.Length == 0 && !archiveDrop.HasValue &&
            chain is { } followed && Separation(destination.Position, followed.Goal) > config.RouteGoalDrift)
        {
            chain = null;
            airborneIndex = -1;
            legCause = LegCause.DestinationMoved;
            Mute("the destination moved; a complete route is being worked out again");
            StartSearch(destination, territory, tick, grounded, followed.GoalName + " has moved since the route was worked out", false);
        }

        // A splice search is dropped when the chain it was repairing has been replaced or has
        // started another splice, because its result could not be joined to the chain being
        // followed.
        if (searchPurpose == SearchPurpose.Splice &&
            (!ReferenceEquals(searchChain, chain) || searchChain?.SpliceVersion != searchSpliceVersion))
        {
            search.Cancel("the route it was repairing is no longer being followed");
            searchPurpose = SearchPurpose.None;
            searchChain = null;
        }

        if (searchPurpose != SearchPurpose.None)
        {
            ReportProgress();
            // The search gets only the milliseconds left of the tick's budget after the aim work
            // timed by the stopwatch, floored at zero.
            var remainingMs = config.RouteTickBudgetMs - watch.Elapsed.TotalMilliseconds;
            search.Advance(tick, territory, lastFramePeriod, Math.Max(0, budget), Math.Max(0d, remainingMs));
            if (search.State == RouteSearchState.Finished)
            {
                ReportOutcome();
                // The purpose is cleared before dispatch, because each handler may start a new
                // search and set a new purpose.
                var finished = searchPurpose;
                searchPurpose = SearchPurpose.None;
                switch (finished)
                {
                    case SearchPurpose.Splice:
                        TakeSplice(destination);
                        break;
                    case SearchPurpose.Rejoin:
                        TakeRejoin(destination);
                        break;
                    default:
                        TakeResult(destination);
                        break;
                }
            }
            else if (searchPurpose == SearchPurpose.Route && chain == null && archiveCheckpoints.Length == 0 && !archiveAttempted &&
                     Stopwatch.GetElapsedTime(searchStartedTicks).TotalSeconds >= PromptSearchSeconds)
            {
                // A plain route search that is still running after PromptSearchSeconds, with no
                // chain, no archive and no earlier archive attempt, gives way to a whole-zone
                // archive corridor.
                log.Debug($"[guide] the prompt local search has not completed after two seconds ({search.NodesExpanded} places, " +
                    $"{search.QueriesSpent} collision questions); preparing archive topology");
                BeginArchive(destination);
            }
            else if (searchPurpose == SearchPurpose.Rejoin &&
                     Stopwatch.GetElapsedTime(searchStartedTicks).TotalSeconds >= PromptSearchSeconds)
            {
                // A rejoin search is allowed the same two seconds. After that it is cancelled and
                // the whole-zone route is rebuilt, which counts against the one rebuild allowed
                // without progress.
                var spent = $"{search.NodesExpanded} places, {search.QueriesSpent} collision questions";
                search.Cancel("the rejoin search ran too long; the whole-zone route is being built again");
                searchPurpose = SearchPurpose.None;
                searchChain = null;
                RequestRebuild(destination, $"a local search to rejoin the route had not finished after {PromptSearchSeconds:F0} seconds ({spent})");
            }

            // While the first route is still being worked out and nothing sounds, the silence
            // reason is refreshed with the search's live status.
            if (state == GuideState.Searching && !aim.HasValue && chain == null && searchPurpose != SearchPurpose.None)
                Mute("a route to " + destination.Name + " is still being worked out - " + search.Status);
        }
    }

    /// <summary>
    /// Logs search progress at most once every five seconds. The first call only starts the clock,
    /// so the first report comes five seconds after that.
    /// </summary>
    private void ReportProgress()
    {
        var now = Stopwatch.GetTimestamp();
        if (lastProgressTicks == 0) lastProgressTicks = now;
        if ((now - lastProgressTicks) / (double)Stopwatch.Frequency < 5) return;
        lastProgressTicks = now;

        var seconds = (now - searchStartedTicks) / (double)Stopwatch.Frequency;
        var (moves, rejected) = search.Edges;
        log.Debug($"[guide] still searching after {seconds:F0}s: {search.NodesExpanded} places examined, " +
            $"{moves} moves certified, {rejected} rejected, {search.QueriesSpent} collision " +
            $"questions, nearest so far {search.BestDistance:F1} yalms of the {search.StartDistance:F1} it started at");
        progressReports++;
        if (progressReports % 2 == 0) search.LogProgressBoundary();
    }

    // Every finished search states its result and what the collision system was
    // asked, so a slow or failed search is diagnosable.
    private void ReportOutcome()
    {
        // Logs the outcome, the cost counters, the distance closed, and for a complete plan every
        // route point. It then logs the rejection tallies, the search's extent, the blockers and
        // the reasons for refusals.
        var result = search.Result;
        if (result == null) return;

        var stats = result.Stats;
        log.Debug($"[guide] search finished as {result.Outcome}: {stats.NodesExpanded} places examined of {stats.NodesDiscovered} found, " +
            $"{stats.EdgesCertified} moves certified and {stats.EdgesRejected} rejected, " +
            $"{stats.StepsEvaluated} steps, {stats.QueriesUsed} collision questions over {stats.Slices} frames and {stats.Milliseconds:F0} ms of work");

        log.Debug($"[guide] it got from {search.StartDistance:F1} yalms away to {search.BestDistance:F1}, so it closed " +
            $"{search.StartDistance - search.BestDistance:F1} yalms; the chain it kept is {result.Length:F1} yalms in {result.Steps.Count} steps");

        if (Journal.Developer)
            log.Debug($"[guide] route heights: origin ({result.Origin.X:F2}, {result.Origin.Y:F2}, {result.Origin.Z:F2}), " +
                $"end ({result.End.X:F2}, {result.End.Y:F2}, {result.End.Z:F2}), " +
                $"goal ({result.Goal.X:F2}, {result.Goal.Y:F2}, {result.Goal.Z:F2}); " +
                $"player now {(objects.LocalPlayer is { } p ? $"({p.Position.X:F2}, {p.Position.Y:F2}, {p.Position.Z:F2})" : "unavailable")}");

        if (result.HasCompletePlan)
            for (var i = 0; i < result.Steps.Count; i++)
            {
                var step = result.Steps[i];
                log.Debug($"[route point] {i + 1}/{result.Steps.Count}: ({step.To.X:R}, {step.To.Y:R}, {step.To.Z:R}), {step.Kind}");
            }

        foreach (var rejection in search.Rejections)
            log.Debug($"[guide] rejected {rejection.Value} moves for {rejection.Key}");

        var (toward, across) = search.Extent;
        log.Debug($"[guide] it spread {toward:F0} yalms towards the destination and {across:F0} across, which is " +
            "the shape of the ground it could actually reach");

        foreach (var blocker in search.Blockers)
            log.Debug($"[guide]   blocked {blocker.Value} times by {blocker.Key}");

        foreach (var (count, from, verdict) in search.Reasons)
        {
            // Unknown and Unmeasured verdicts mean the step could not be proven either way, and
            // are worded differently from firm refusals.
            var said = verdict is StepVerdict.Unknown or StepVerdict.Unmeasured ? "could not prove" : $"refused as {verdict}";
            log.Debug($"[guide]   {said}, {count} times: {from}");
        }
    }

    /// <summary>
    /// Aims while in the air from a chain attached before the jump. Starting at airborneIndex, it
    /// moves forward while the next step's end is nearer than the present one, but not past
    /// RouteProgressWindow steps, and not at all from a Drop step. For example, at index 4 with a
    /// window of 3 and 10 steps it may reach index 7. The return value is the number of collision
    /// sweeps made: 0, 1 or 2.
    /// </summary>
    private int UpdateAirborneAim(RouteChain route, Vector3 from, long tick)
    {
        var steps = route.Steps;
        if (!route.Attached || airborneIndex < 0 || airborneIndex >= steps.Count)
        {
            Mute("no completed route point was attached before this jump");
            return 0;
        }

        var last = steps[airborneIndex].Kind == RouteEdgeKind.Drop
            ? airborneIndex
            : Math.Min(steps.Count - 1, airborneIndex + config.RouteProgressWindow);
        while (airborneIndex < last && Separation(from, steps[airborneIndex + 1].To) < Separation(from, steps[airborneIndex].To))
            airborneIndex++;

        var point = steps[airborneIndex].To;
        var offset = point - from;
        var distance = offset.Length();
        if (!float.IsFinite(distance) || distance <= 0.0001f)
        {
            Mute("the airborne route point has no usable direction");
            return 0;
        }
        // A target farther than twice the aim distance is not checked, and fewer than two queries
        // cannot pay for both sweeps.
        if (distance > config.RouteAimDistance * 2f || config.RouteQueryBudget < 2)
        {
            Mute("the airborne route point is beyond the direct-line check or its query budget");
            return 0;
        }

        var direction = offset / distance;
        var centre = MovementRules.BodyCentre(from);
        // The body sweep runs first; the Stage A sweep runs only if it is clear, and any hit or
        // refused query leaves the guide silent.
        var body = collision.Sweep(centre, MovementRules.BodyRadius, direction, distance, MaterialFilters.BodyContact, out _);
        if (body != QueryOutcome.Miss)
        {
            Mute(body == QueryOutcome.Hit ? "the airborne route direction meets a body obstacle" : "the airborne body collision check was refused");
            return 1;
        }
        var stageA = collision.Sweep(centre, MovementRules.BodyRadius, direction, distance, MaterialFilters.StageA, out _);
        if (stageA != QueryOutcome.Miss)
        {
            Mute(stageA == QueryOutcome.Hit ? "the airborne route direction meets a Stage A obstacle" : "the airborne Stage A collision check was refused");
            return 2;
        }

        aim = new AimPoint(point, tick, epoch);
        aimRefusal = string.Empty;
        return 2;
    }

    private void UpdateConditionalDropAim(long tick, bool grounded)
    {
        if (archiveDrop is not { } drop || objects.LocalPlayer is not { } player)
        {
            Mute("the conditional descent or player is unavailable");
            return;
        }

        var from = player.Position;
        if (grounded && Horizontal(from, drop.Edge) > 3f)
        {
            legCause = LegCause.Retry;
            state = GuideState.Idle;
            startPending = true;
            pendingStartReason = "you moved away from the planned descent";
            Mute("rechecking the route to the conditional edge");
            return;
        }

        // The heading is horizontal only; an edge and landing almost stacked vertically give no
        // direction.
        var heading = new Vector2(drop.Landing.X - drop.Edge.X, drop.Landing.Z - drop.Edge.Z);
        if (heading.LengthSquared() < 0.01f)
        {
            Mute("the conditional descent has no horizontal direction");
            return;
        }
        heading = Vector2.Normalize(heading);
        var forward = from + new Vector3(heading.X * 0.8f, 0f, heading.Y * 0.8f);

        // In the air both lines may need checking, two sweeps each, so fewer than four queries are
        // not enough.
        if (!grounded && config.RouteQueryBudget < 4)
        {
            Mute("the collision budget cannot check both airborne descent lines");
            return;
        }

        var landingRefusal = string.Empty;
        if (!grounded && TryPublishClearDropLine(from, drop.Landing, tick, out landingRefusal))
        {
            lastDropRefusal = string.Empty;
            return;
        }
        if (TryPublishClearDropLine(from, forward, tick, out var forwardRefusal))
        {
            lastDropRefusal = string.Empty;
            return;
        }

        var refusal = grounded
            ? "descent steering: " + forwardRefusal
            : "descent landing line: " + landingRefusal + "; forward line: " + forwardRefusal;
        Mute(refusal);
        // A refusal is written to the log only when its text changes, since the same refusal can
        // repeat every tick.
        if (refusal != lastDropRefusal)
        {
            lastDropRefusal = refusal;
            log.Line("[guide] " + refusal);
        }
    }

    /// <summary>
    /// Publishes the point as the aim when two body sweeps along the straight line, BodyContact
    /// then Stage A, both miss. Otherwise it fills refusal with the first reason and returns false.
    /// The distance is capped at twice RouteAimDistance.
    /// </summary>
    private bool TryPublishClearDropLine(Vector3 from, Vector3 point, long tick, out string refusal)
    {
        refusal = string.Empty;
        var offset = point - from;
        var distance = offset.Length();
        if (!float.IsFinite(distance) || distance <= 0f)
        {
            refusal = "the steering distance is invalid";
            return false;
        }
        if (distance > config.RouteAimDistance * 2f)
        {
            refusal = $"the steering point is {distance:F1} yalms away, past the {config.RouteAimDistance * 2f:F1} yalm aim limit";
            return false;
        }
        if (config.RouteQueryBudget < 2)
        {
            refusal = "the collision budget cannot check two body sweeps";
            return false;
        }

        var direction = offset / distance;
        var centre = MovementRules.BodyCentre(from);
        var body = collision.Sweep(centre, MovementRules.BodyRadius, direction, distance, MaterialFilters.BodyContact, out _);
        if (body != QueryOutcome.Miss)
        {
            refusal = body == QueryOutcome.Hit ? "BodyContact meets an obstacle" : "BodyContact collision check was refused";
            return false;
        }
        var stageA = collision.Sweep(centre, MovementRules.BodyRadius, direction, distance, MaterialFilters.StageA, out _);
        if (stageA != QueryOutcome.Miss)
        {
            refusal = stageA == QueryOutcome.Hit ? "Stage A meets an obstacle" : "Stage A collision check was refused";
            return false;
        }

        aim = new AimPoint(point, tick, epoch);
        aimRefusal = string.Empty;
        return true;
    }

    /// <summary>
    /// Aims along the committed chain and returns the collision queries it spent. In the air it
    /// defers to the airborne aim. On the ground, an open door at a barrier may end the segment
    /// first. Otherwise the chain's update is sized by a speed-based lookahead and a capped
    /// allowance, its event is acted on, and a splice is started if the chain asks for one and no
    /// search is running.
    /// </summary>
    private int UpdateAim(long tick, bool grounded)
    {
        var route = chain!;
        var player = objects.LocalPlayer;
        if (player == null)
        {
            Mute("there is no character in the world");
            return 0;
        }
        if (!grounded) return UpdateAirborneAim(route, player.Position, tick);

        var from = player.Position;
        if (TryAdvancePastOpenDoor(from, tick, grounded, config.RouteQueryBudget, out var queries))
            return queries;

        // The lookahead grows with walking speed and with the beacon's repeat interval, bounded by
        // the configured aim distance and maximum.
        var interval = BeaconDriver.IntervalFor(navigation.RateDistance, config);
        var lookahead = RouteChain.Lookahead(speed.Speed, interval, config.RouteAimDistance, config.RouteAimMaxDistance);
        // The chain may spend at most RouteGuidanceBudget, and never more than the queries left
        // after the door check, floored at zero. For example, a guidance budget of 8, a query
        // budget of 12 and 6 spent on a door probe leave min(8, 6) = 6.
        var allowance = Math.Max(0, Math.Min(config.RouteGuidanceBudget, config.RouteQueryBudget - queries));
        var update = route.Update(from, grounded, tick, lookahead, allowance, streamingReach());
        queries += update.Questions;
        // Polyline progress may pass archive checkpoints; this is done before the event handling,
        // which may drop the chain.
        AdvanceMarkers(route);

        switch (update.Event)
        {
            case ChainEvent.Sounding:
                if (update.Joined > 0)
                    log.Debug($"[guide] joined {update.Joined} live-certified steps from your live position " +
                        $"at ({from.X:F2},{from.Y:F2},{from.Z:F2}); the join is the first aim, on this tick");
                ReportTurn(from, update.Aim);
                aim = new AimPoint(update.Aim, tick, epoch);
                // The steering index is saved so that a jump from here steers along the steps near
                // this aim.
                airborneIndex = route.SteeringIndex(update.AimIndex, config.RouteAimDistance);
                planChangedSinceAim = false;
                aimRefusal = string.Empty;
                break;
            case ChainEvent.AtDrop:
                // The drop check gets only the queries the chain update left.
                queries += UpdateDropAim(route.Steps, update.Drop, from, tick, grounded, config.RouteQueryBudget - queries);
                break;
            case ChainEvent.Ended:
                EndOfChain(route, tick, grounded, update.Reason);
                break;
            case ChainEvent.Blocked:
                Mute(update.Reason);
                log.Line("[guide] the route ahead cannot be followed further: " + update.Reason);
                trace.RouteLost(false);
                // A blocked chain goes through the loss ladder without trying to rejoin it.
                Lose(route, from, tick, grounded, update.Reason, lookahead, false);
                break;
            case ChainEvent.Lost:
                Mute(update.Reason);
                log.Line($"[aim] failed live attachment: you at ({from.X:F2}, {from.Y:F2}, {from.Z:F2}); " +
                    $"{(route.Attached ? $"progress {route.Progress + 1}/{route.Steps.Count}" : "not yet attached")}; " +
                    $"lookahead {lookahead:F2}; tried [{route.Tried}]");
                trace.RouteLost(update.AllBehind);
                // A lost attachment may be rejoined by a local search before any rebuild.
                Lose(route, from, tick, grounded, update.Reason, lookahead, true);
                break;
            default:
                Mute(update.Reason);
                break;
        }

        // A splice is begun only when no other search is running. A pending request is seen again
        // on a later tick.
        if (chain is { } current && current.SpliceRequest is { } request && searchPurpose == SearchPurpose.None)
            BeginSplice(current, request, tick);
        return queries;
    }

    /// <summary>
    /// Logs, in developer mode, a cue that swung by more than 90 degrees, from the angle between
    /// the horizontal unit directions to the old and new aims. For example, an old aim due +X and a
    /// new one due -X give 180 degrees and are logged, while +X to +Z gives 90 and is not.
    /// </summary>
    private void ReportTurn(Vector3 from, Vector3 point)
    {
        if (!Journal.Developer || aim is not { } previous) return;

        var before = new Vector3(previous.Point.X - from.X, 0f, previous.Point.Z - from.Z);
        var after = new Vector3(point.X - from.X, 0f, point.Z - from.Z);
        if (!ClientGeometry.TryNormalise(before, out var was, out _) || !ClientGeometry.TryNormalise(after, out var now, out _))
            return;

        var turn = MathF.Acos(Math.Clamp(was.X * now.X + was.Z * now.Z, -1f, 1f)) * 180f / MathF.PI;
        if (turn <= 90f) return;

        log.Debug($"[aim] the cue turned {turn:F0} degrees: from ({previous.Point.X:F2}, {previous.Point.Z:F2}) " +
            $"to ({point.X:F2}, {point.Z:F2}), you at ({from.X:F2}, {from.Z:F2}); " +
            (planChangedSinceAim
                ? "the route was replaced since the last cue, so this is a different plan"
                : "the same plan, so this is the aim moving along it"));
    }

    /// <summary>
    /// Handles the end of a chain. For an archive segment ending at a barrier, progress stops at
    /// the approach and a search leads to it. A segment ending at the last checkpoint marks every
    /// checkpoint passed, so StartSearch settles arrival or makes a final live route. A local route
    /// starts a fresh search only when none is running.
    /// </summary>
    private void EndOfChain(RouteChain route, long tick, bool grounded, string reason)
    {
        Mute(reason);
        var destination = navigation.Current;
        if (destination == null) return;

        if (route.HasProposal && segmentEnd >= 0)
        {
            chain = null;
            airborneIndex = -1;
            if (IsBarrier(segmentEnd))
            {
                // Max keeps progress already past the approach, while segmentEnded makes
                // StartSearch treat that approach checkpoint as reached.
                archiveNext = Math.Max(archiveNext, segmentEnd);
                segmentEnded = true;
                StartSearch(destination, planTerritory, tick, grounded, "the route reached the approach to a planned crossing", false);
                return;
            }
            archiveNext = archiveCheckpoints.Length;
            legCause = LegCause.Handoff;
            StartSearch(destination, planTerritory, tick, grounded, "you reached the end of the whole-zone route", false);
            return;
        }

        if (searchPurpose == SearchPurpose.None)
        {
            chain = null;
            StartSearch(destination, planTerritory, tick, grounded, "you reached the end of the route", false);
        }
    }

    /// <summary>
    /// The loss ladder. A whole-zone chain tries a rejoin search (if asked) and otherwise rebuilds.
    /// A local chain escalates to the archive when the prepared area covers both ends. An archive
    /// stretch is searched again once before a rebuild, and anything else simply restarts.
    /// </summary>
    private void Lose(RouteChain route, Vector3 from, long tick, bool grounded, string reason, float lookahead, bool rejoin)
    {
        chain = null;
        airborneIndex = -1;
        if (searchPurpose == SearchPurpose.Splice)
        {
            search.Cancel("the route it was repairing was lost");
            searchPurpose = SearchPurpose.None;
        }

        var destination = navigation.Current;
        if (destination == null) return;

        if (route.HasProposal)
        {
            if (rejoin)
            {
                // The last rejoin target is avoided while no vertex has been passed since that
                // rejoin, so a failing rejoin point is not chosen again and again.
                var avoid = route.PassedVertex <= rejoinedAtPassed ? rejoinedTarget : -1;
                if (route.RejoinTarget(from, lookahead, config.RouteGuidanceBudget, avoid, out var why) is { } target)
                {
                    legCause = LegCause.Rejoin;
                    trace.Rejoin();
                    var refusal = BeginLocalSearch(SearchPurpose.Rejoin, route, from, target.Goal, target.Radius, target.Height, destination, tick);
                    if (refusal.Length == 0)
                    {
                        rejoinVertex = target.Vertex;
                        rejoinedAtPassed = route.PassedVertex;
                        rejoinedTarget = target.Vertex;
                        state = GuideState.Searching;
                        Mute("the route is being rejoined from where you are");
                        log.Debug($"[guide] rejoining the whole-zone route at its point " +
                            $"({target.Goal.X:F2},{target.Goal.Y:F2},{target.Goal.Z:F2}), {Horizontal(from, target.Goal):F1} yalms away, " +
                            "by a local search from your live position");
                        return;
                    }
                    // This refusal wording means the rejoin point is already at hand. The rest of
                    // the whole-zone route is then joined directly by a new segment from
                    // archiveNext.
                    if (refusal.Contains("already within reach", StringComparison.Ordinal))
                    {
                        log.Debug("[guide] the rejoin point is already within reach; joining the rest of the whole-zone route from here");
                        BeginSegment(destination);
                        return;
                    }
                    reason = reason + "; a local search from here could not start: " + refusal;
                }
                else
                {
                    reason = reason + "; " + why;
                }
            }
            RequestRebuild(destination, reason);
            return;
        }

        // A local route lost where the archive already covers both ends is replaced by a
        // whole-zone rebuild instead of another local search.
        if (archiveCheckpoints.Length == 0 && objects.LocalPlayer is { } player &&
            archivePlanner.HasPreparedArea(zoneSketch.ArchiveRoot, layoutWatcher.Current, player.Position, destination.Position))
        {
            RequestRebuild(destination, reason);
            return;
        }

        if (archiveCheckpoints.Length != 0)
        {
            if (localRouteRetried)
            {
                RequestRebuild(destination, reason + "; the same stretch's route was already searched again once");
                return;
            }
            localRouteRetried = true;
        }

        // A running search is left alone; otherwise the next tick starts a fresh one from the live
        // position.
        if (state != GuideState.Searching)
        {
            state = GuideState.Idle;
            startPending = true;
            pendingStartReason = reason;
            legCause = LegCause.Retry;
        }
    }

    /// <summary>
    /// Passing a checkpoint restores the one rebuild and one local retry that losses may use.
    /// </summary>
    private void NoteProgress()
    {
        rebuiltWithoutProgress = false;
        localRouteRetried = false;
    }

    /// <summary>
    /// The first call rebuilds the whole-zone route; a second call before any progress fails the
    /// destination.
    /// </summary>
    private void RequestRebuild(Destination destination, string reason)
    {
        if (rebuiltWithoutProgress)
        {
            Fail(destination, reason);
            return;
        }
        rebuiltWithoutProgress = true;
        legCause = LegCause.Rebuild;
        log.Line("[guide] rebuilding the whole-zone route from your live position: " + reason);
        BeginArchive(destination);
    }

    /// <summary>
    /// Starts a local search from the chain's certified end round a stretch that live collision
    /// refused. On start the chain records the splice version the result must match. An "already
    /// within reach" refusal marks the splice as reached, and any other refusal marks it failed.
    /// </summary>
    private void BeginSplice(RouteChain route, ChainSearch request, long tick)
    {
        var destination = navigation.Current;
        if (destination == null) return;

        trace.StretchRefused();
        log.Debug($"[guide] live collision refused the route ahead from ({request.From.X:F2},{request.From.Y:F2},{request.From.Z:F2}): " +
            $"{request.Refusal}; searching locally to its point ({request.Goal.X:F2},{request.Goal.Y:F2},{request.Goal.Z:F2})");

        var refusal = BeginLocalSearch(SearchPurpose.Splice, route, request.From, request.Goal, request.Radius, request.Height, destination, tick);
        if (refusal.Length == 0)
        {
            route.SpliceStarted();
            searchSpliceVersion = route.SpliceVersion;
            return;
        }
        if (refusal.Contains("already within reach", StringComparison.Ordinal))
        {
            route.SpliceReached();
            return;
        }
        route.SpliceFailed(refusal);
        trace.StretchUnrepaired();
        log.Line("[guide] the refused stretch ahead could not be searched: " + refusal);
    }

    /// <summary>
    /// Starts a search toward a point with its own arrival radius and height, passing no arrival
    /// area. It returns the search's refusal, and an empty string means the search is running and
    /// its purpose, chain and clocks are recorded.
    /// </summary>
    private string BeginLocalSearch(SearchPurpose purpose, RouteChain route, Vector3 from, Vector3 goal, float radius, float height,
        Destination destination, long tick)
    {
        var refusal = search.Begin(from, goal, destination.Name, destination.Key, epoch, planTerritory, tick, radius, height, null);
        if (refusal.Length > 0) return refusal;

        searchPurpose = purpose;
        searchChain = route;
        searchStartedTicks = Stopwatch.GetTimestamp();
        lastProgressTicks = searchStartedTicks;
        progressReports = 0;
        return string.Empty;
    }

    /// <summary>
    /// A result is ours only if it was made under the present epoch and territory for the same
    /// destination key, and navigation has not moved to another epoch since.
    /// </summary>
    private bool OurResult(Route result, Destination destination) =>
        navigation.Epoch == epoch && result.Epoch == epoch &&
        string.Equals(result.GoalKey, destination.Key, StringComparison.Ordinal) &&
        result.Territory == planTerritory;

    /// <summary>
    /// Joins a finished splice search into the chain it was made for. A result for a replaced or
    /// respliced chain is discarded; a failed join or an incomplete result is recorded on the chain
    /// and traced.
    /// </summary>
    private void TakeSplice(Destination destination)
    {
        var route = searchChain;
        searchChain = null;
        var result = search.Result;
        if (result == null || route == null || !ReferenceEquals(route, chain) || route.SpliceVersion != searchSpliceVersion ||
            !OurResult(result, destination))
        {
            log.Debug("[guide] a finished local search belonged to a route no longer followed and was discarded");
            return;
        }

        if (result.HasCompletePlan && result.Steps.Count > 0)
        {
            if (route.Splice(result, out var why))
            {
                log.Debug($"[guide] a local search joined {result.Steps.Count} certified steps round the " +
                    "refused stretch; certifying the whole-zone route continues beyond it");
                return;
            }
            trace.StretchUnrepaired();
            log.Line("[guide] the local search round the refused stretch could not be joined: " + why);
            return;
        }

        route.SpliceFailed($"{result.Outcome}: {result.Reason}");
        trace.StretchUnrepaired();
        log.Line($"[guide] the refused stretch ahead could not be repaired by a local search from the " +
            $"route's certified end: {result.Outcome}: {result.Reason}");
    }

    /// <summary>
    /// Replaces the chain with the rejoined one, spliced at rejoinVertex, when the local result is
    /// sound and complete. Otherwise it asks for a rebuild.
    /// </summary>
    private void TakeRejoin(Destination destination)
    {
        var route = searchChain;
        searchChain = null;
        var result = search.Result;
        if (result == null || route == null || !OurResult(result, destination))
        {
            log.Debug("[guide] a finished rejoin search belonged to an older choice and was discarded");
            return;
        }

        if (result.Sound && result.HasCompletePlan && result.Steps.Count > 0)
        {
            // The rejoined chain is attached from the live position on the next tick, so no aim
            // sounds on this one.
            chain = route.Rejoined(result, rejoinVertex);
            state = GuideState.Guiding;
            airborneIndex = -1;
            planChangedSinceAim = true;
            Mute("the rejoined route is being attached from your current position");
            log.Debug($"[guide] rejoined the whole-zone route by a {result.Length:F1} yalm local route; checking live attachment next tick");
            trace.LocalRouteAdopted(result.Length);
            return;
        }

        RequestRebuild(destination, $"a local search from your position could not rejoin the route: {result.Outcome}: {result.Reason}");
    }

    /// <summary>
    /// Passes archive checkpoints as the chain's passed vertex overtakes their path points, shifted
    /// by segmentFirst. For example, with segmentFirst 40, a checkpoint at path point 55 is passed
    /// once PassedVertex reaches 15. At a barrier it stops one checkpoint short, so the approach is
    /// passed only by the door handling.
    /// </summary>
    private void AdvanceMarkers(RouteChain route)
    {
        if (!route.HasProposal || segmentEnd < 0 || checkpointPoint.Length == 0) return;

        var passed = route.PassedVertex;
        if (passed < 0) return;

        var last = IsBarrier(segmentEnd) ? segmentEnd - 1 : segmentEnd;
        var before = archiveNext;
        while (archiveNext <= last && archiveNext < checkpointPoint.Length && checkpointPoint[archiveNext] - segmentFirst <= passed)
            archiveNext++;
        if (archiveNext != before) NoteProgress();
    }

    /// <summary>
    /// Looks up the door named on the far checkpoint and asks whether the player is clear of it on
    /// the side away from the checkpoint before it. A door with no record gives false.
    /// </summary>
    private bool ClearOfCrossing(Vector3 player, int far)
    {
        var beyond = archiveCheckpoints[far];
        foreach (var door in archiveDoors)
            if (door.Key == beyond.DoorAfter)
                return ArchiveCheckpoints.ClearOfDoor(player, archiveCheckpoints[far - 1].Position, beyond.Position, door);
        return false;
    }

    /// <summary>
    /// True while the present segment ends before a door and its approach checkpoint has not been
    /// passed.
    /// </summary>
    private bool ApproachingBarrier => IsBarrier(segmentEnd) && archiveNext <= segmentEnd;

    /// <summary>
    /// Checkpoint c is a barrier when checkpoint c+1 carries a door: the door lies between c and
    /// c+1, as ProbeDoor and ClearOfCrossing treat it. The last checkpoint is never a barrier.
    /// </summary>
    private bool IsBarrier(int checkpoint) =>
        checkpoint >= 0 && checkpoint + 1 < archiveCheckpoints.Length && archiveCheckpoints[checkpoint + 1].DoorAfter != 0;

    /// <summary>
    /// The path point of the last passed checkpoint, so a segment begins where the previous one
    /// ended. At the start it is 0, and it is -1 if that checkpoint has no path point.
    /// </summary>
    private int SegmentFirstPoint()
    {
        if (archiveNext > 0 && archiveNext - 1 < checkpointPoint.Length)
            return checkpointPoint[archiveNext - 1];
        return 0;
    }

    /// <summary>
    /// Installs checkpoints and a polyline and resets all progress through them. Door records are
    /// cleared only for an empty plan; otherwise the caller sets them afterwards.
    /// </summary>
    private void UseArchive(ArchiveCheckpoint[] checkpoints, ArchivePathPoint[] path)
    {
        rejoinedAtPassed = int.MinValue;
        rejoinedTarget = -1;
        archiveCheckpoints = checkpoints;
        archivePath = path;
        if (checkpoints.Length == 0) archiveDoors = [];
        archiveNext = 0;
        segmentEnd = -1;
        segmentFirst = 0;
        segmentEnded = false;
        checkpointPoint = new int[checkpoints.Length];
        Array.Fill(checkpointPoint, -1);
        for (var i = 0; i < path.Length; i++)
        {
            var checkpoint = path[i].Checkpoint;
            if (checkpoint >= 0 && checkpoint < checkpoints.Length)
                checkpointPoint[checkpoint] = i;
        }
    }

    /// <summary>
    /// Cuts the polyline from the last passed checkpoint up to the first barrier or the last
    /// checkpoint, and makes it the chain. For example, with 6 checkpoints, a door on checkpoint 4
    /// and archiveNext 1, the end walks 1, 2, 3 and stops at 3. A checkpoint missing from the path,
    /// or out of order, fails the destination.
    /// </summary>
    private void BeginSegment(Destination destination)
    {
        var end = archiveNext;
        while (end < archiveCheckpoints.Length - 1 && !IsBarrier(end)) end++;

        var first = SegmentFirstPoint();
        var last = end < checkpointPoint.Length ? checkpointPoint[end] : -1;
        if (last < first || first < 0 || last >= archivePath.Length)
        {
            Fail(destination, "the whole-zone route's polyline does not contain its own checkpoints");
            return;
        }

        rejoinedAtPassed = int.MinValue;
        rejoinedTarget = -1;
        segmentEnd = end;
        segmentFirst = first;
        segmentEnded = false;
        // An approach before a door uses that checkpoint's own radius; other segment ends use the
        // standard archive radius.
        var radius = IsBarrier(end) ? archiveCheckpoints[end].Radius : ArchiveCheckpoints.Radius;
        chain = RouteChain.FromProposal(runs, archivePath[first..(last + 1)], destination.Position, destination.Name, radius);
        state = GuideState.Guiding;
        startPending = false;
        airborneIndex = -1;
        planChangedSinceAim = true;
        Mute("the whole-zone route is being joined from your live position");

        if (Journal.Developer)
            log.Debug($"[guide] following the whole-zone route's polyline: {last - first + 1} points, " +
                $"{archivePath[last].Along - archivePath[first].Along:F1} yalms, to checkpoint {end + 1}/{archiveCheckpoints.Length}" +
                (IsBarrier(end) ? $", the approach to Auto door 0x{archiveCheckpoints[end + 1].DoorAfter:X8}" : string.Empty));
    }

    /// <summary>
    /// Aims at a planned drop. When the landing is more than one sub-step away, it first leads to
    /// the drop edge, if a checked run reaches that edge on the ground the previous step ended on.
    /// At the edge it expects a one-step check to stop at once with a height change whose proposed
    /// lower support matches the planned landing. The return value is the queries used.
    /// </summary>
    private int UpdateDropAim(IReadOnlyList<RouteStep> steps, int index, Vector3 from, long tick, bool grounded, int budget)
    {
        var drop = steps[index];
        // The query budget is turned into whole steps; less than one step's worth cannot check
        // anything.
        var stepBudget = budget / StepTest.MaxQueriesPerStep;
        if (stepBudget < 1)
        {
            Mute("the collision budget cannot check the drop from here");
            return 0;
        }

        var subSteps = ChainCertifier.NominalSubSteps(from, drop.To);
        if (subSteps != 1 || ChainCertifier.MeasuredSubSteps(from, drop.To, subSteps) != 1)
        {
            aimChain.Clear();
            var approach = runs.Certify(from, drop.From, grounded, tick, aimChain, stepBudget);
            // The ground to match is the previous step's only when that step ends exactly at the
            // drop edge; otherwise no particular ground is required.
            var edgeGround = index > 0 && steps[index - 1].To == drop.From ? steps[index - 1].Ground : default;
            if (approach.Landed(drop.From, edgeGround))
            {
                aim = new AimPoint(drop.From, tick, epoch);
                airborneIndex = index;
                aimRefusal = string.Empty;
            }
            else
            {
                RecordDropFailure("the planned drop edge is not connected to where you stand now: " +
                    (approach.Detail.Length > 0 ? approach.Detail : "the checked run reached different ground"), from, drop, tick, grounded);
            }
            return approach.QueriesUsed;
        }

        aimChain.Clear();
        var direct = runs.Certify(from, drop.To, grounded, tick, aimChain, 1);
        // The lower support matches if it lies at the landing's X and Z or on the same ground, and
        // within RouteNodeHeightMerge of the landing's height.
        var supported = direct.HasProposedSupport &&
            ((direct.ProposedSupport.X == drop.To.X && direct.ProposedSupport.Z == drop.To.Z) || direct.ProposedGround.Matches(drop.Ground)) &&
            MathF.Abs(direct.ProposedSupport.Y - drop.To.Y) <= config.RouteNodeHeightMerge;
        // The one-step check must fail with HeightChange at the player's own position, with
        // nothing certified before it, for the drop to still stand as measured.
        if (direct.Failure != StepVerdict.HeightChange || direct.FailedFrom != from || direct.CertifiedPrefix == null ||
            direct.CertifiedPrefix.Count != 0 || !supported)
        {
            RecordDropFailure("the planned drop no longer has the measured lower support from here: " +
                (direct.Detail.Length > 0 ? direct.Detail : direct.Failure.ToString()), from, drop, tick, grounded);
            return direct.QueriesUsed;
        }

        aim = new AimPoint(drop.To, tick, epoch);
        airborneIndex = index;
        aimRefusal = string.Empty;
        return direct.QueriesUsed;
    }

    /// <summary>
    /// Logs the failed drop with the player and the edge, then treats the chain as lost, with a
    /// rejoin allowed.
    /// </summary>
    private void RecordDropFailure(string reason, Vector3 from, RouteStep drop, long tick, bool grounded)
    {
        Mute(reason);
        log.Line($"[guide] conditional drop check failed: " +
            $"you at ({from.X:F2}, {from.Y:F2}, {from.Z:F2}); " +
            $"edge ({drop.From.X:F2}, {drop.From.Y:F2}, {drop.From.Z:F2}) to " +
            $"({drop.To.X:F2}, {drop.To.Y:F2}, {drop.To.Z:F2}); {reason}");
        trace.RouteLost(false);
        if (chain is { } route)
            Lose(route, from, tick, grounded, "the conditional drop no longer checks out from where you are", config.RouteAimDistance, true);
    }

    /// <summary>
    /// Wraps a finished route as the chain. No aim sounds until the next tick's update attaches it
    /// from the live position.
    /// </summary>
    private void Adopt(Route candidate)
    {
        chain = RouteChain.FromRoute(runs, candidate);
        airborneIndex = -1;
        planChangedSinceAim = true;
        Mute("the complete route is being attached from your current position");
        log.Debug($"[guide] completed {candidate.Length:F1} yalm route adopted; checking live attachment next tick");
        trace.LocalRouteAdopted(candidate.Length);
    }

    /// <summary>
    /// Abandons any local search and chain, empties the archive plan and enters Preparing. The
    /// corridor task itself is started by UpdateArchive once the territory archive is ready and the
    /// player is grounded.
    /// </summary>
    private void BeginArchive(Destination destination)
    {
        search.Cancel("the complete archive corridor is replacing this local search");
        searchPurpose = SearchPurpose.None;
        searchChain = null;
        chain = null;
        UseArchive([], []);
        archiveDrop = null;
        airborneIndex = -1;
        archiveAttempted = true;
        localRouteRetried = false;
        archiveGoal = destination.Position;
        archiveStartedTicks = Stopwatch.GetTimestamp();
        state = GuideState.Preparing;
        startPending = false;
        Mute("waiting for the current territory archive");
        log.Debug($"[guide] preparing a complete archive corridor to {destination.Name}");
        trace.ArchiveRequested(legCause);
    }

    /// <summary>
    /// Sums the horizontal length of the corridor's turn points and, in developer mode, lists them
    /// and the checkpoints. After a conditional descent, the continuation is listed as the
    /// checkpoints.
    /// </summary>
    private void LogArchivePlan(ArchiveCorridor corridor)
    {
        var length = 0f;
        for (var i = 1; i < corridor.Points.Length; i++)
            length += Horizontal(corridor.Points[i - 1], corridor.Points[i]);

        if (corridor.Points.Length != 0 && Journal.Developer)
            log.Debug($"[archive turns] {corridor.Points.Length} turn points, {length:F1} yalms horizontally: " +
                ListOf(corridor.Points, point => $"({point.X:F2},{point.Y:F2},{point.Z:F2})"));

        var checkpoints = corridor.ConditionalDrop is { } drop ? drop.Continuation : corridor.Checkpoints;
        if (checkpoints.Length != 0 && Journal.Developer)
            log.Debug($"[archive checkpoints] {checkpoints.Length}" +
                (corridor.ConditionalDrop.HasValue ? " after the conditional descent" : string.Empty) + ": " +
                ListOf(checkpoints, mark => $"({mark.Position.X:F2},{mark.Position.Y:F2},{mark.Position.Z:F2})" +
                    (mark.DoorAfter != 0 ? $" door 0x{mark.DoorAfter:X8}" : mark.DoorApproach ? " door approach" : string.Empty)));

        trace.ArchivePlanned(length, checkpoints.Length);
    }

    /// <summary>
    /// Serves two jobs in the Preparing state. With checkpoints held and the next one carrying a
    /// door, it checks the crossing live: Open hands over, Closed leads back to the approach and
    /// waits, and Unknown tries a certified run through. Otherwise it starts the corridor task and,
    /// once done, installs its plan or chooses an alternative.
    /// </summary>
    private void UpdateArchive(Destination destination, uint territory, long tick, bool grounded)
    {
        if (archiveCheckpoints.Length != 0 && archiveNext < archiveCheckpoints.Length)
        {
            var next = archiveCheckpoints[archiveNext];
            // A next checkpoint with no door needs no crossing check, so the search to it starts
            // straight away.
            if (next.DoorAfter == 0)
            {
                StartSearch(destination, territory, tick, grounded, "the next archive checkpoint", false);
                return;
            }

            var player = objects.LocalPlayer;
            if (player == null || !grounded)
            {
                doorWaitStartedTicks = Stopwatch.GetTimestamp();
                Mute("the planned crossing is waiting for grounded collision");
                return;
            }

            // The approach is the checkpoint before the door. When the door is on the first
            // checkpoint, the player's own position stands in for it.
            var approach = archiveNext - 1;
            var near = approach >= 0 ? archiveCheckpoints[approach].Position : player.Position;
            var nearRadius = approach >= 0 ? archiveCheckpoints[approach].Radius : ArchiveCheckpoints.Radius;
            var atApproach = approach >= 0 && ArchiveCheckpoints.Contains(player.Position, near, nearRadius);
            var opening = ProbeDoor(next.DoorAfter, near, next.Position, out var probeQueries);
            // A closed door counts toward the 5-second wait only while the player is at the
            // approach and inside the door's trigger range, if it has one. With no approach
            // checkpoint, any Closed reading counts.
            var waitingInRange = opening == DoorOpening.Closed &&
                (approach < 0 || (atApproach && (!HasDoorRange(next.DoorAfter) || InsideDoorRange(next.DoorAfter, player.Position))));
            if (!waitingInRange) doorClosedSinceTicks = 0;
            else if (doorClosedSinceTicks == 0) doorClosedSinceTicks = Stopwatch.GetTimestamp();

            if (opening == DoorOpening.Open)
            {
                log.Debug($"[guide] Auto door 0x{next.DoorAfter:X8} is open; starting checkpoint {archiveNext + 1}/{archiveCheckpoints.Length}");
                legCause = LegCause.Handoff;
                pendingDoorClear = true;
                startPending = true;
                pendingStartReason = "the planned crossing is clear";
                state = GuideState.Idle;
                Mute("the planned crossing is clear; preparing its live route");
                return;
            }

            if (opening == DoorOpening.Closed)
            {
                // Closed while the player is away from the approach: progress steps back so the
                // next search leads to the approach checkpoint itself.
                if (!atApproach && approach >= 0)
                {
                    archiveNext = approach;
                    segmentEnd = approach;
                    segmentEnded = true;
                    legCause = LegCause.Retry;
                    startPending = true;
                    pendingStartReason = "the door ahead is closed; leading back to its approach";
                    state = GuideState.Idle;
                    Mute("the door ahead is closed; leading back to its approach");
                    return;
                }

                aimChain.Clear();
                // At the approach, the guide aims back to it while a checked run there can be
                // certified, so the player is kept in place while the door stays shut.
                var back = approach >= 0
                    ? runs.Certify(player.Position, near, grounded, tick, aimChain,
                        Math.Max(1, (config.RouteQueryBudget - probeQueries) / StepTest.MaxQueriesPerStep))
                    : default;
                if (back.Certified)
                {
                    aim = new AimPoint(near, tick, epoch);
                    aimRefusal = string.Empty;
                }
                else
                {
                    Mute("waiting for the door ahead to open" + (back.Detail is { Length: > 0 } detail ? ": " + detail : string.Empty));
                }

                var closedFor = doorClosedSinceTicks == 0 ? 0d : (Stopwatch.GetTimestamp() - doorClosedSinceTicks) / (double)Stopwatch.Frequency;
                if (closedFor >= 5)
                {
                    log.Line($"[guide] Auto door 0x{next.DoorAfter:X8} stayed closed for 5 s " +
                        "with the player waiting in its range at its approach");
                    Fail(destination, "the door ahead stayed closed");
                }
                return;
            }

            aimChain.Clear();
            // Unknown door state: a run straight to the far checkpoint is certified, and it counts
            // as clear only if it ends within half a yalm of that checkpoint's height.
            var steps = config.RouteQueryBudget / StepTest.MaxQueriesPerStep;
            if (steps < 1)
            {
                Fail(destination, "the collision budget cannot check one step of the planned crossing");
                return;
            }

            var through = runs.Certify(player.Position, next.Position, grounded, tick, aimChain, steps);
            if (through.Certified && MathF.Abs(through.End.Y - next.Position.Y) <= 0.5f)
            {
                log.Debug($"[guide] Auto door 0x{next.DoorAfter:X8} has a live clear crossing; " +
                    $"starting checkpoint {archiveNext + 1}/{archiveCheckpoints.Length}");
                legCause = LegCause.Handoff;
                pendingDoorClear = true;
                startPending = true;
                pendingStartReason = "the planned crossing is clear";
                state = GuideState.Idle;
                Mute("the planned crossing is clear; preparing its live route");
                return;
            }

            // Zero queries used means the run could not be checked at all with the present
            // settings, which no amount of waiting changes.
            if (through.QueriesUsed == 0)
            {
                log.Line($"[guide] Auto door 0x{next.DoorAfter:X8} could not be checked: " + through.Detail);
                Fail(destination, "the planned crossing could not be checked with the current route settings");
                return;
            }

            if (through.BlockerLayoutId != 0 && through.BlockerLayoutId != loggedDoorBlocker)
            {
                loggedDoorBlocker = through.BlockerLayoutId;
                log.Debug($"[guide] Auto door 0x{next.DoorAfter:X8} crossing blocked by layout object " +
                    $"0x{through.BlockerLayoutId:X16} from {(through.Blocker.Length > 0 ? through.Blocker : "an unnamed collider")}");
            }

            Mute("the planned crossing is still blocked by live collision: " +
                (through.Detail.Length > 0 ? through.Detail : "ground height differs from the archive"));
            if ((Stopwatch.GetTimestamp() - doorWaitStartedTicks) / (double)Stopwatch.Frequency >= 5)
            {
                log.Line($"[guide] Auto door 0x{next.DoorAfter:X8} live crossing refused: {through.Detail}; " +
                    $"{through.QueriesUsed} collision questions on the last check");
                Fail(destination, "the planned crossing ahead remains blocked by live collision from the safe approach point");
            }
            return;
        }

        if (archiveTask == null)
        {
            // Only an archive captured for this territory is used. Without one, the guide waits up
            // to 10 seconds from BeginArchive before failing.
            var root = zoneSketch.CapturedTerritory == territory ? zoneSketch.ArchiveRoot : null;
            if (root == null)
            {
                if ((Stopwatch.GetTimestamp() - archiveStartedTicks) / (double)Stopwatch.Frequency >= 10)
                    Fail(destination, "the territory archive was not available: " + zoneSketch.Status);
                return;
            }

            var starter = objects.LocalPlayer;
            if (starter == null)
            {
                Mute("the character is unavailable while preparing the archive route");
                return;
            }
            if (!grounded)
            {
                Mute("waiting for a grounded position before preparing the archive route");
                return;
            }

            archiveCancellation = new CancellationTokenSource();
            archiveStart = starter.Position;
            var area = navigation.PlanningAreaFor(destination);
            // The corridor is planned on a background task from the grounded position, toward the
            // destination's planning area with a 0.5 value passed in, and can be cancelled through
            // archiveCancellation.
            archiveTask = archivePlanner.PlanAsync(root, layoutWatcher.Current, starter.Position, destination.Position, area, 0.5f,
                archiveCancellation.Token);
            Mute("the whole-zone corridor is being built off the game thread");
            return;
        }

        // The task is polled once per tick; GetResult below rethrows any exception it ended with,
        // which the catch turns into a failure.
        if (!archiveTask.IsCompleted) return;

        ArchiveCorridor corridor;
        try
        {
            corridor = archiveTask.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Fail(destination, $"archive planning stopped ({ex.GetType().Name}: {ex.Message})");
            return;
        }

        archiveTask = null;
        archiveCancellation?.Dispose();
        archiveCancellation = null;

        var mover = objects.LocalPlayer;
        if (mover == null)
        {
            Mute("the character is unavailable after archive planning");
            return;
        }
        // With the task cleared and the state still Preparing, the next call starts a fresh
        // corridor from the live position.
        if (Separation(mover.Position, archiveStart) > config.RouteGoalDrift)
        {
            log.Debug("[guide] the player moved while the archive was building; rebuilding from the live position");
            Mute("rebuilding the archive corridor from your current position");
            return;
        }

        if (!corridor.HasPath || (corridor.Checkpoints.Length == 0 && !corridor.ConditionalDrop.HasValue))
        {
            // For quest markers, exit volumes, and holders already searched live, alternatives are
            // tried in order: the next passage on the map, a warp within the area, a live round of
            // refused passages, and finally a live search with the quest area left unbounded.
            if (destination.IsQuestMarker || destination.ExitVolume.HasValue || navigation.DetourHolderSearchedLive(destination.Key))
            {
                var refusal = "the archive map has no way through: " + corridor.Failure;
                if (navigation.TryPassageOnMap(destination.Key, refusal))
                {
                    Reset("trying the next passage on the archive map");
                    return;
                }
                if (navigation.TryDetourFirst(destination.Key, refusal))
                {
                    Reset("trying a warp within this area");
                    return;
                }
                if (navigation.BeginLiveRound(destination.Key))
                {
                    Reset("searching live the passages the archive map refused");
                    return;
                }
                log.Line($"[guide] archive could not reach the destination area of {destination.Name}: {corridor.Failure}; " +
                    "checking live collision from the current position");
                navigation.ResolveQuestArea(destination.Key, float.PositiveInfinity);
                StartSearch(destination, territory, tick, grounded, "the archive could not prove an approach to the destination area", false);
                return;
            }

            // Other destinations can only try the next mapped passage before failing.
            var failure = corridor.Failure.Length > 0 ? corridor.Failure : "the archive produced no usable checkpoints";
            if (navigation.TryNextPassage(destination.Key, failure))
            {
                Reset("trying the next mapped passage");
                return;
            }
            Fail(destination, failure);
            return;
        }

        UseArchive(corridor.Checkpoints, corridor.Path);
        navigation.NoteArchiveReached(destination.Key);
        archiveDoors = corridor.ConditionalDoors;

        // The end the corridor reaches sets the quest area radius: its horizontal distance from
        // the destination plus the arrival radius. For example, an end 12 yalms off with an
        // arrival radius of 3 gives 15.
        Vector3? reached = null;
        if (corridor.Points.Length != 0)
            reached = corridor.Points[^1];
        else if (corridor.ConditionalDrop is { } descent && descent.Continuation is { Length: > 0 } continuation)
            reached = continuation[^1].Position;
        if (reached is { } end)
            navigation.ResolveQuestArea(destination.Key, Horizontal(end, destination.Position) + config.ArrivalRadius);

        archiveDrop = corridor.ConditionalDrop;
        LogArchivePlan(corridor);
        if (archiveDrop is { } drop)
            log.Debug($"[guide] archive proposes a conditional descent from ({drop.Edge.X:F2},{drop.Edge.Y:F2},{drop.Edge.Z:F2}) toward " +
                $"({drop.Landing.X:F2},{drop.Landing.Y:F2},{drop.Landing.Z:F2}), then {drop.Continuation.Length} checkpoints; " +
                "live collision must prove the approach and actual landing before continuing");
        else
            log.Debug($"[guide] whole-zone archive plan has {archiveCheckpoints.Length} checkpoints on a {corridor.Path.Length}-point polyline " +
                $"and {corridor.ConditionalDoors.Length} conditional Auto doors; {corridor.UnknownAssets} archive assets remain unknown " +
                "and each sound target still requires live collision");

        // The plan is in place, and StartSearch turns it into a segment, a door check or a descent
        // approach.
        StartSearch(destination, territory, tick, grounded, "the whole-zone plan is ready", false);
    }

    /// <summary>
    /// Ends a barrier segment early when the crossing is already passable. At the approach, or
    /// within the door's range at the approach's height within half a yalm, an Open probe suffices
    /// and a Closed one keeps following the chain. Otherwise, standing within half a yalm of a
    /// door-approach checkpoint, a certified run through that ends at the far checkpoint's height
    /// also suffices.
    /// </summary>
    private bool TryAdvancePastOpenDoor(Vector3 from, long tick, bool grounded, int budget, out int queries)
    {
        queries = 0;
        if (!grounded || archiveDrop.HasValue || !ApproachingBarrier) return false;

        var approach = archiveCheckpoints[segmentEnd];
        var crossing = archiveCheckpoints[segmentEnd + 1];
        if (crossing.DoorAfter == 0) return false;

        var atApproach = ArchiveCheckpoints.Contains(from, approach.Position, approach.Radius);
        if (atApproach || (InsideDoorRange(crossing.DoorAfter, from) && MathF.Abs(from.Y - approach.Position.Y) <= 0.5f))
        {
            var opening = ProbeDoor(crossing.DoorAfter, approach.Position, crossing.Position, out queries);
            if (opening == DoorOpening.Open)
            {
                log.Debug($"[guide] Auto door 0x{crossing.DoorAfter:X8} is open with the player " +
                    $"{(atApproach ? "at its approach" : "in its range")}; crossing from the live position");
                AdvanceToCrossing();
                return true;
            }
            if (opening == DoorOpening.Closed) return false;
        }

        if (!approach.DoorApproach || !ArchiveCheckpoints.Contains(from, approach.Position, 0.5f)) return false;

        var subSteps = ChainCertifier.NominalSubSteps(from, crossing.Position);
        // The run gets its nominal sub-steps plus the extra allowed, and is skipped when the
        // budget's step count cannot cover that.
        if (subSteps < 1 || subSteps > budget / StepTest.MaxQueriesPerStep - ChainCertifier.MaxExtraSubSteps) return false;

        aimChain.Clear();
        var run = runs.Certify(from, crossing.Position, grounded, tick, aimChain, subSteps + ChainCertifier.MaxExtraSubSteps);
        queries += run.QueriesUsed;
        if (!run.Certified || MathF.Abs(run.End.Y - crossing.Position.Y) > 0.5f) return false;

        log.Debug($"[guide] Auto door 0x{crossing.DoorAfter:X8} has a live clear " +
            "crossing from the near side; advancing without another precise approach");
        AdvanceToCrossing();
        return true;
    }

    /// <summary>
    /// Marks the far checkpoint as next, restores the retry allowances, and queues a door-cleared
    /// start for the next tick with the chain dropped.
    /// </summary>
    private void AdvanceToCrossing()
    {
        archiveNext = segmentEnd + 1;
        NoteProgress();
        legCause = LegCause.Handoff;
        pendingDoorClear = true;
        startPending = true;
        pendingStartReason = "the planned crossing is clear";
        chain = null;
        airborneIndex = -1;
        state = GuideState.Idle;
        Mute("the planned crossing is clear; preparing its live route");
    }

    /// <summary>
    /// Casts a horizontal probe ray through the doorway of each archive record for this door,
    /// BodyContact first and Stage A only on a miss. Open needs every ray to miss; a hit on the
    /// door's own collider gives Closed and stops; any other hit, refused ray or unrecorded door
    /// gives Unknown. The queries made are returned through queries.
    /// </summary>
    private DoorOpening ProbeDoor(ulong doorId, Vector3 near, Vector3 far, out int queries)
    {
        queries = 0;
        var across = new Vector3(far.X - near.X, 0f, far.Z - near.Z);
        if (!(across.LengthSquared() > 0f) || !float.IsFinite(across.LengthSquared()))
            return DoorOpening.Unknown;
        across = Vector3.Normalize(across);

        var known = false;
        var why = string.Empty;
        var opening = DoorOpening.Open;
        foreach (var door in archiveDoors)
        {
            if (door.Key != doorId) continue;
            known = true;

            Vector3 centre, normal;
            float reach;
            if (ArchiveCheckpoints.DoorPlane(door, near, far, out var planeCentre, out var planeNormal, out var halfDepth, out _))
            {
                centre = planeCentre;
                normal = planeNormal;
                reach = halfDepth + 0.5f;
            }
            else
            {
                centre = (door.Min + door.Max) * 0.5f;
                var half = (door.Max - door.Min) * 0.5f;
                normal = across;
                // Without a door plane, the ray spans the box's half-extent along the crossing
                // direction plus half a yalm each side. For example, half-extents of 1 in X and
                // 0.25 in Z crossed along Z give a reach of 0.75 and a ray 1.5 yalms long.
                reach = MathF.Abs(across.X) * half.X + MathF.Abs(across.Z) * half.Z + 0.5f;
            }

            var outcome = collision.Ray(centre - normal * reach, normal, reach * 2f, MaterialFilters.BodyContact, out var hit);
            queries++;
            if (outcome == QueryOutcome.Miss)
            {
                outcome = collision.Ray(centre - normal * reach, normal, reach * 2f, MaterialFilters.StageA, out hit);
                queries++;
            }

            if (outcome != QueryOutcome.Miss)
            {
                if (outcome == QueryOutcome.Hit && door.Owns(hit.LayoutObjectId))
                {
                    opening = DoorOpening.Closed;
                    why = $"its own collider 0x{hit.LayoutObjectId:X16} is in the doorway";
                    break;
                }
                opening = DoorOpening.Unknown;
                why = outcome == QueryOutcome.Hit
                    ? $"layout object 0x{hit.LayoutObjectId:X16} that is not the door is in the doorway"
                    : "a probe ray was refused";
            }
        }

        if (!known)
        {
            opening = DoorOpening.Unknown;
            why = "the door has no collision box in the archive";
        }

        var line = $"[guide] Auto door 0x{doorId:X8} probe: {opening}" + (why.Length > 0 ? ", " + why : string.Empty);
        if (line != loggedDoorProbe)
        {
            loggedDoorProbe = line;
            log.Debug(line);
        }
        return opening;
    }

    /// <summary>
    /// True if any record for this door carries a trigger transform.
    /// </summary>
    private bool HasDoorRange(ulong doorId)
    {
        foreach (var door in archiveDoors)
            if (door.Key == doorId && door.TriggerWorld.HasValue)
                return true;
        return false;
    }

    /// <summary>
    /// Maps the player into the trigger's local space; inside means within ±1 on local X and Z,
    /// with height ignored. A record whose matrix cannot be inverted is skipped, and the first
    /// invertible match decides.
    /// </summary>
    private bool InsideDoorRange(ulong doorId, Vector3 player)
    {
        foreach (var door in archiveDoors)
        {
            if (door.Key == doorId && door.TriggerWorld is { } trigger && Matrix4x4.Invert(trigger, out var inverse))
            {
                var local = Vector3.Transform(player, inverse);
                return MathF.Abs(local.X) <= 1f && MathF.Abs(local.Z) <= 1f;
            }
        }
        return false;
    }

    /// <summary>
    /// Decides what the next leg is, from the live grounded position. In order: it may open the
    /// archive first; steer to or enter a conditional descent; skip checkpoints already stood in;
    /// settle arrival at the archive's end; enter a door check; begin a polyline segment; and
    /// otherwise start a local search to the next checkpoint or to the destination itself.
    /// </summary>
    private void StartSearch(Destination destination, uint territory, long tick, bool grounded, string why, bool doorCleared = false)
    {
        var player = objects.LocalPlayer;
        // Without a grounded character nothing can start; the start stays pending and the reason
        // is logged only when it changes.
        if (player == null || !grounded)
        {
            startPending = true;
            var waiting = player == null ? "there is no character in the world yet" : MovementRules.GroundedRefusal(player);
            if (waiting != lastGroundedRefusal)
            {
                lastGroundedRefusal = waiting;
                log.Line("[guide] cannot start yet: " + waiting);
                if (player != null)
                    log.Debug($"[guide] grounded state: {MovementRules.GroundedReport(player)}");
            }
            aimRefusal = waiting;
            return;
        }
        lastGroundedRefusal = string.Empty;

        // The archive is tried first, once per leg, for quest markers, exit volumes, destinations
        // over 70 yalms away horizontally, and an aetheryte whose arrival area already holds the
        // player.
        if (archiveCheckpoints.Length == 0 && !archiveAttempted &&
            (destination.IsQuestMarker || destination.ExitVolume.HasValue ||
             Horizontal(player.Position, destination.Position) > 70f ||
             (navigation.IsAetheryte(destination) && navigation.ArrivalFor(destination).Contains(player.Position, destination.Position))))
        {
            BeginArchive(destination);
            return;
        }

        var goal = destination.Position;
        float? radius = null;
        float? height = null;
        if (archiveDrop is { } drop)
        {
            // Within half a yalm of the drop edge both horizontally and vertically, the descent is
            // steered live; otherwise the search goes to the edge with a half-yalm radius and
            // height.
            if (Horizontal(player.Position, drop.Edge) <= 0.5f && MathF.Abs(player.Position.Y - drop.Edge.Y) <= 0.5f)
            {
                chain = null;
                state = GuideState.Drop;
                startPending = false;
                Mute("checking a live steering line at the conditional descent");
                return;
            }
            goal = drop.Edge;
            radius = 0.5f;
            height = 0.5f;
        }
        else if (archiveCheckpoints.Length != 0)
        {
            // Checkpoints the player already stands in are passed here, so a search never targets
            // one that is already reached.
            var before = archiveNext;
            while (archiveNext < archiveCheckpoints.Length &&
                   ArchiveCheckpoints.Contains(player.Position, archiveCheckpoints[archiveNext].Position, archiveCheckpoints[archiveNext].Radius))
                archiveNext++;
            if (archiveNext != before)
            {
                // A door clearance was for the checkpoint that was next before this advance, so it
                // no longer applies.
                doorCleared = false;
                NoteProgress();
                legCause = LegCause.Handoff;
            }

            // Past the last checkpoint the archive plan is dropped. Arrival is confirmed against
            // the real arrival area, and if the player is outside it the search below goes to the
            // destination itself.
            if (archiveNext >= archiveCheckpoints.Length)
            {
                chain = null;
                UseArchive([], []);
                if (navigation.ArrivalFor(destination).Contains(player.Position, destination.Position))
                {
                    state = GuideState.Guiding;
                    Mute("you are within the destination's arrival area");
                    navigation.AnnounceGuidedArrival(destination, player.Position);
                    trace.Arrived(destination.Name);
                    return;
                }
                log.Debug("[guide] the last archive checkpoint is outside the actual arrival area from the player's live position; checking a final live route");
            }
            else
            {
                var next = archiveCheckpoints[archiveNext];
                if (next.DoorAfter != 0 && !doorCleared)
                {
                    startPending = false;
                    chain = null;
                    state = GuideState.Preparing;
                    doorWaitStartedTicks = Stopwatch.GetTimestamp();
                    doorClosedSinceTicks = 0;
                    log.Debug($"[guide] checking Auto door 0x{next.DoorAfter:X8} " +
                        $"from player ({player.Position.X:F2},{player.Position.Y:F2},{player.Position.Z:F2}) toward " +
                        $"({next.Position.X:F2},{next.Position.Y:F2},{next.Position.Z:F2})");
                    Mute("checking live collision before the planned crossing");
                    return;
                }

                // The chain stopped at this checkpoint as a barrier approach, so a local search
                // leads to it instead of a new segment.
                var reachedApproach = segmentEnded && archiveNext == segmentEnd;
                if (next.DoorAfter == 0 && !reachedApproach)
                {
                    BeginSegment(destination);
                    return;
                }

                if (next.DoorApproach)
                    log.Debug($"[guide] routing to the next Auto door's near-side " +
                        $"approach ({next.Position.X:F2},{next.Position.Y:F2},{next.Position.Z:F2}) with a {next.Radius:F2}-yalm arrival area");

                goal = next.Position;
                radius = next.Radius;
                height = 0.5f;
            }
            chain = null;
            airborneIndex = -1;
        }

        // A checkpoint or edge goal uses its own radius and height; only the destination itself
        // uses the navigation's arrival area.
        var refusal = search.Begin(player.Position, goal, destination.Name, destination.Key, epoch, territory, tick, radius, height,
            radius.HasValue ? default(ArrivalArea?) : navigation.ArrivalFor(destination));
        startPending = false;
        if (refusal.Length == 0)
        {
            state = GuideState.Searching;
            searchPurpose = SearchPurpose.Route;
            searchChain = null;
            searchStartedTicks = Stopwatch.GetTimestamp();
            lastProgressTicks = searchStartedTicks;
            progressReports = 0;
            log.Debug($"[guide] {why}: working out a route to {destination.Name}, {search.StartDistance:F0} yalms away, " +
                $"budget {config.RouteQueryBudget} questions and {config.RouteTickBudgetMs:F1} ms a frame, " +
                $"weight {config.RouteHeuristicWeight:F2}, giving up after {config.RouteMaxSeconds:F0} seconds. " +
                $"At the destination itself, {search.GoalGround}");
            return;
        }

        // An "already within reach" refusal means the goal is at hand: a descent is steered, a
        // checkpoint is passed and a start is queued for the next tick, or the destination counts
        // as reached.
        if (refusal.Contains("already within reach", StringComparison.Ordinal))
        {
            if (archiveDrop.HasValue)
            {
                state = GuideState.Drop;
                chain = null;
                Mute("checking a live steering line at the conditional descent");
                return;
            }
            if (archiveCheckpoints.Length != 0)
            {
                archiveNext++;
                segmentEnded = false;
                legCause = LegCause.Handoff;
                state = GuideState.Idle;
                startPending = true;
                Mute("the next archive checkpoint is already within reach");
                return;
            }
            state = GuideState.Guiding;
            chain = null;
            Mute("you are already within reach of " + destination.Name);
            log.Debug($"[guide] no route needed: already within reach of {destination.Name}");
            trace.Arrived(destination.Name);
            return;
        }

        Fail(destination, refusal);
    }

    /// <summary>
    /// Takes a finished route search. A result for an older choice is dropped and an unsound one
    /// fails. An incomplete one waits for movement, escalates to the archive, tries another passage
    /// or fails; a complete one is adopted.
    /// </summary>
    private void TakeResult(Destination destination)
    {
        var result = search.Result;
        if (result == null)
        {
            Fail(destination, "the search finished with no result, which is a bug");
            return;
        }
        if (navigation.Epoch != epoch || result.Epoch != epoch || !string.Equals(result.GoalKey, destination.Key, StringComparison.Ordinal))
        {
            log.Debug("[guide] a finished route belonged to an older choice and was discarded");
            return;
        }
        if (!result.Sound)
        {
            Fail(destination, "the route failed its own consistency check: " + result.AuditFailure);
            return;
        }

        if (!result.HasCompletePlan || result.Steps.Count == 0 || result.Territory != planTerritory)
        {
            // A refusal with no move certified at all, after the archive was tried, means the
            // ground under the player could not be judged, so the guide waits for the player to
            // move rather than failing.
            if (result.Outcome == RouteOutcome.Refused && search.Edges.Item1 == 0 && archiveAttempted && objects.LocalPlayer is { } player)
            {
                failedAt = player.Position;
                haveFailedAt = true;
                state = GuideState.WaitingForPosition;
                Mute("live ground support cannot be certified at this position; move a little and I will try again");
                log.Line($"[guide] live start has no certified move at " +
                    $"({player.Position.X:F2},{player.Position.Y:F2},{player.Position.Z:F2}); " +
                    $"waiting for {config.RouteLattice:F1} yalm movement: {result.Reason}");
                return;
            }

            // Unreachable or timed-out local searches are the ones that may escalate to the
            // archive, and only when no archive has been tried yet.
            var unreached = result.Outcome is RouteOutcome.Unreachable or RouteOutcome.TimedOut;
            if (archiveCheckpoints.Length == 0 && !archiveAttempted && unreached)
            {
                BeginArchive(destination);
                return;
            }
            if (unreached && navigation.TryNextPassage(destination.Key, result.Reason))
            {
                Reset("trying the next mapped passage");
                return;
            }
            Fail(destination, result.Reason);
            return;
        }

        state = GuideState.Guiding;
        Adopt(result);
        log.Debug($"[guide] following a complete {result.Length:F1} yalm plan to {result.GoalName} " +
            $"({result.Steps.Count} steps, {result.Steps.Count(step => step.Kind == RouteEdgeKind.Drop)} conditional drops)");
    }

    /// <summary>
    /// Gives up on the destination unless navigation first offers refused passages to search live.
    /// It stops archive work, records where the player stood for a later retry, logs every failure,
    /// and speaks only the first failure since Reset, opening the destination window on that
    /// category.
    /// </summary>
    private void Fail(Destination destination, string reason)
    {
        if (navigation.TryRefusedBeforeFailing(destination.Key, reason))
        {
            Reset("searching live the passages the archive map passed over");
            return;
        }

        archiveCancellation?.Cancel();
        archiveCancellation?.Dispose();
        archiveCancellation = null;
        archiveTask = null;
        UseArchive([], []);
        archiveDrop = null;
        pendingDoorClear = false;
        searchPurpose = SearchPurpose.None;
        searchChain = null;
        state = GuideState.Failed;
        chain = null;
        aimRefusal = reason;
        Mute(reason);

        var player = objects.LocalPlayer;
        haveFailedAt = player != null;
        if (player != null) failedAt = player.Position;

        log.Line("[guide] NO ROUTE to " + destination.Name + ": " + reason);
        if (announcedFailure) return;
        announcedFailure = true;
        speech.SayImportant("I cannot work out a way to " + destination.Name + ". " + reason);
        window.RequestOpenOn(destination.Category);
    }

    /// <summary>
    /// Silences the aim; an empty reason is replaced so that a missing aim always has a reason to
    /// read out.
    /// </summary>
    private void Mute(string why)
    {
        aim = null;
        aimRefusal = why.Length > 0 ? why : "the guide gave no reason, which is a bug";
    }

    /// <summary>
    /// Returns to Idle with no plan. It keeps the epoch, the leg cause, the proof fields, the speed
    /// samples and the rejoin avoidance. Zeroing planTerritory and previousGrounded makes the next
    /// tick restart cleanly without counting a landing.
    /// </summary>
    private void Reset(string why)
    {
        archiveCancellation?.Cancel();
        archiveCancellation?.Dispose();
        archiveCancellation = null;
        archiveTask = null;
        UseArchive([], []);
        archiveDrop = null;
        pendingDoorClear = false;
        archiveAttempted = false;
        NoteProgress();
        searchPurpose = SearchPurpose.None;
        searchChain = null;
        rejoinVertex = -1;
        state = GuideState.Idle;
        chain = null;
        planTerritory = 0;
        airborneIndex = -1;
        announcedFailure = false;
        startPending = false;
        pendingStartReason = "you chose a destination";
        haveFailedAt = false;
        previousGrounded = null;
        walkingArrivalHold = false;
        lastDropRefusal = string.Empty;
        aimChain.Clear();
        Mute(why.Length > 0 ? why : "nothing has been asked for yet");
    }

    /// <summary>
    /// Stops guidance and any proof, then disposes the archive planner, which this guide treats as
    /// its own.
    /// </summary>
    public void Dispose()
    {
        Reset("guidance stopped");
        CancelProof();
        archivePlanner.Dispose();
    }

    /// <summary>
    /// Names the single onward target, or counts them when there are several.
    /// </summary>
    private static string DescribeTargets(DetourProof proof)
    {
        if (proof.Targets.Length != 1)
            return $"any of {proof.Targets.Length} passages onward";
        return proof.Targets[0].Destination.Name;
    }

    /// <summary>
    /// An arrival area of ArrivalRadius with HeightThreshold both above and below.
    /// </summary>
    private ArrivalArea DepartureArea() =>
        new(config.ArrivalRadius, config.HeightThreshold, config.HeightThreshold, false, false, null);

    /// <summary>
    /// Reports a proven detour to navigation with a sentence saying how it was proven, including
    /// how many earlier departures its landing is not joined to. The proof is cancelled before
    /// navigation is told.
    /// </summary>
    private void Proven(DetourProof proof)
    {
        var how = (proofHolderByMap ? "its holder" : "its holder by a live search, as the map has no walk there,") +
            " and the way on from its landing are reached" +
            (proof.Departures.Length != 0 ? $", and its landing is not joined to {proof.Departures.Length} earlier departure(s)" : string.Empty);
        LogProofTiming(proof, "proven");
        var byLiveSearch = !proofHolderByMap;
        CancelProof();
        navigation.DetourProven(proof.Id, byLiveSearch, how);
        Mute($"a route to {proof.Holder.Name} is still being worked out - {proof.Warp.Label} is proven; preparing " +
            "the walk to its holder");
    }

    /// <summary>
    /// Reports an unproven detour. Navigation either lets guidance go on from a reset or supplies
    /// the failure, which fails the present destination, or only silences the aim when there is
    /// none.
    /// </summary>
    private void Unproven(DetourProof proof, string reason)
    {
        LogProofTiming(proof, "not proven");
        CancelProof();
        var outcome = navigation.DetourUnproven(proof.Id, reason);
        if (outcome.Continue)
        {
            Reset("a warp within this area was not proven on the map; going on");
            return;
        }
        if (navigation.Current is { } destination)
        {
            Fail(destination, outcome.Failure);
            return;
        }
        Mute(outcome.Failure);
    }

    private void LogProofTiming(DetourProof proof, string verdict)
    {
        if (!Journal.Developer) return;
        log.Debug($"[guide timing] proof of {proof.Warp.Label}: {verdict} after " +
            $"{Stopwatch.GetElapsedTime(proofBeganTicks).TotalMilliseconds:F0} ms, {proofPlans} archive plans taking {proofPlanMs:F0} ms");
    }

    /// <summary>
    /// Cancels and disposes any proof task and returns every proof marker to its idle value.
    /// </summary>
    private void CancelProof()
    {
        proofCancellation?.Cancel();
        proofCancellation?.Dispose();
        proofCancellation = null;
        proofTask = null;
        proofId = -1;
        proofStage = ProofHolder;
        proofTarget = 0;
    }

    /// <summary>
    /// Distance on the ground plane only, ignoring height.
    /// </summary>
    private static float Horizontal(Vector3 a, Vector3 b) => new Vector3(b.X - a.X, 0f, b.Z - a.Z).Length();

    private static float Separation(Vector3 a, Vector3 b) => new Vector3(b.X - a.X, b.Y - a.Y, b.Z - a.Z).Length();

    /// <summary>
    /// Joins at most 200 formatted items with spaces and counts the rest. For example, 250 items
    /// give 200 entries followed by "... 50 more".
    /// </summary>
    internal static string ListOf<T>(IReadOnlyList<T> items, Func<T, string> format) =>
        string.Join(" ", items.Take(200).Select(format)) +
        (items.Count > 200 ? $" ... {items.Count - 200} more" : string.Empty);

    /// <summary>
    /// An aim is tied to the tick and epoch it was made for, which is what AimFor checks.
    /// </summary>
    public readonly record struct AimPoint(Vector3 Point, long Tick, long Epoch);

    /// <summary>
    /// The probe's verdict on a door: Open lets the crossing go ahead, Closed waits at the
    /// approach, and Unknown needs a certified run through.
    /// </summary>
    private enum DoorOpening
    {
        Open,
        Closed,
        Unknown,
    }

    /// <summary>
    /// Which handler a finished search goes to; None means no search is advanced.
    /// </summary>
    private enum SearchPurpose
    {
        None,
        Route,
        Splice,
        Rejoin,
    }
}
