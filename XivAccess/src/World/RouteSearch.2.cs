using System.Diagnostics;
using System.Numerics;
using System.Text;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// What the search is doing, and why.
/// </summary>
public enum RouteSearchState
{
    /// <summary>Nothing has been asked yet.</summary>
    Idle,
    /// <summary>Working.</summary>
    Running,
    /// <summary>Finished — read <see cref="RouteSearch.Result"/>.</summary>
    Finished,
}

/// <summary>
/// Finds a route from where you stand to a destination, certifying every move against the game's own collision
/// a frame's allowance at a time.
/// </summary>
/// <remarks>
/// <para>
/// A straight run towards the arrival area is tried first. If it cannot be certified, the search works over a
/// lattice laid out along the horizontal line from the start to the destination, asking collision questions only
/// as far as the per-frame allowance and the frame's time budget permit.
/// </para>
/// <para>
/// When no route arrives, the stopping point is the place nearest the destination that is at least
/// <c>routeminimumgain</c> closer than the start and either has something interactable within
/// <c>routestopbeside</c> or, by the zone map, has ground carrying on <c>routestopahead</c> further towards the
/// destination. If no place qualifies, the route stops at the certified place that got nearest.
/// </para>
/// </remarks>
internal sealed class RouteSearch
{
    /// <summary>Bounds the second pass, which re-checks every step of the found chain — so a long zone cannot stall the frame finding a stopping point.</summary>
    private const int StopSignalLimit = 512;

    private readonly ChainCertifier chains;
    private readonly SupportQuery support;
    private readonly Configuration config;
    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly ZoneSketch sketch;

    // A report, not used for control: interactables that were close enough across but too far up or down,
    // and the smallest height gap among them.
    private int besideRejectedOnHeight;
    private float smallestRejectedHeightGap;

    private RouteSearchState state = RouteSearchState.Idle;
    private Route? result;
    private uint territory;
    private Vector3 origin;
    private Vector3 goal;
    private float arrivalRadius;
    private float heightThreshold;
    private float lowerThreshold;
    private bool horizontalArrival;           // radius-only endpoint, matching ArrivalArea.HorizontalOnly
    private long generation;                  // stamped into the finished route
    private float spacing;
    private int cardinalSubSteps;
    private int diagonalSubSteps;
    private Vector3 basisU;                   // unit vector from start to destination, horizontal — the lattice's outer axis
    private Vector3 basisV;                   // ...and its perpendicular, which is what the lattice widens along
    private int minI, maxI;
    private int minJ, maxJ;

    // Search state. The one priority queue everything orders by, and the records it points at.
    private readonly List<Node> nodes = new();
    private readonly Dictionary<long, List<int>> cells = new();
    private readonly PriorityQueue<int, float> open = new();

    // Every certified step; each node refers to the slice of it that reached it.
    private readonly List<RouteStep> stepPool = new();

    private float searchRadius;               // config.RouteMaxRadius widened to cover the destination

    // Reporting, not control. A run that ends because it reached this radius has lost nothing certified — but
    // the conclusion it reports is weaker than for one that ran out of reachable places, so the report has to
    // say which of the two happened.
    private bool touchedRadiusCeiling;

    private int refusals;
    private int indeterminate;
    private int conditionalDrops;

    // How many refusals each verdict accounted for.
    private readonly Dictionary<StepVerdict, int> rejections = new();

    private int carriedQueries;
    private bool grounded;                    // whether ground collision is live, passed to every certificate
    private int bestNode;
    private float bestDistance;
    private string pauseReason = string.Empty;
    private string goalName = string.Empty;
    private string goalKey = string.Empty;
    private string goalGround = string.Empty;
    private long choiceEpoch = -1; private long tick;
    private long startedAt;
    private float frontierDistance;           // nearest the loaded frontier got to the destination
    private int frontierNode = -1;
    private bool preciseArrivalAttempted;
    private int preciseArrivalRefusals;
    private bool preciseEndpointRequired;  // set once, in Begin
    private bool checkpointEndpoint; // a non-final checkpoint aims the straight run at the point itself
    private bool directAttempted;
    private bool directInProgress;
    private Vector3 directPosition;
    private Vector3 directTarget;
    private readonly List<(Vector3 End, int Start, int Count)> directParts = new();
    private int directPoolStart;

    // The search proper: A* over the spacing lattice, and the tree it found.
    private int expanding = -1;
    private int nextNeighbour;

    // What a run of it cost, and what it could not do.
    private int nodesExpanded;
    private int edgesCertified;
    private int edgesRejected;
    private int stepsEvaluated;

    private long queriesUsed;

    // What ends a slice early, and how it ended — so the reason there is not enough time in a frame can be
    // reported as one rather than guessed at.
    private int slices;
    private int slicesEndedOnClock;
    private int slicesEndedOnBudget;
    private int slicesEndedOnBoth;
    private int slicesStoodAside;     // a frame above `routebusyframems` never even started one — the distinction from the two above matters, because raising either of those would not have helped it
    private double milliseconds;
    // A slice's own stopwatch, kept so that Finish can add the slice that was in flight onto the total before the run
    // ends.
    private Stopwatch? sliceClock;

    // Whether an edge merged into a node that already held the same place at a different height, and by how
    // much.
    private int merges;
    private float largestMerged;

    // Each step boundary the search was turned back at, with how much route it said was still outstanding.
    private readonly List<BoundaryExample> boundaryExamples = new();

    // Why edges were refused, keyed on the reason text with its numbers left out, with a count and one example each.
    private readonly Dictionary<string, (int Count, string Example, StepVerdict Verdict)> reasons = new();
    private readonly Dictionary<string, int> blockers = new();

    public RouteSearch(ChainCertifier chains, SupportQuery support, Configuration config, Journal log, IObjectTable objects, ZoneSketch sketch)
    {
        this.chains = chains;
        this.support = support;
        this.config = config;
        this.log = log;
        this.objects = objects;
        this.sketch = sketch;
    }

    /// <summary>What the search is doing right now.</summary>
    public RouteSearchState State
    {
        get => state;
    }

    /// <summary>The finished route, or <c>null</c> until <see cref="State"/> is <see cref="RouteSearchState.Finished"/>.</summary>
    public Route Result
    {
        get => result!;
    }

    /// <summary>The destination's display name, for reports and announcements.</summary>
    public string GoalName => goalName;
    /// <summary>What, if anything, is under the goal — reported when the run ends, so a walk that was never going to arrive explains itself rather than looking like a failure to route.</summary>
    public string GoalGround => goalGround;

    /// <summary>How far from the destination it was standing when the search began — the scale a report is read against, since `arrived` and `no route` only mean something next to it.</summary>
    public float StartDistance { get; private set; }

    /// <summary>The closest it has got so far, distance to the arrival boundary.</summary>
    public float BestDistance
    {
        get => bestDistance;
    }

    // A mid-run record for the log: where the search has got to, its nearest boundaries and its most common
    // refusals and blockers, while it is still running.
    public void LogProgressBoundary()
    {
        if (state != RouteSearchState.Running)
        {
            return;
        }

        var (along, across) = Extent;

        log.Line(
            $"[route progress] nearest certified point ({nodes[bestNode].Position.X:F2}, {nodes[bestNode].Position.Y:F2}, {nodes[bestNode].Position.Z:F2}), {bestDistance:F1} yalms to arrival; explored {along:F1} by {across:F1} yalms; " +
            $"open entries {open.Count}; " +
            $"{(StreamingReach() is var r && r is not null ? $"streaming centre ({r.Value.Centre.X:F1}, {r.Value.Centre.Y:F1}, {r.Value.Centre.Z:F1}) radius {r.Value.Radius:F1}" : "streaming reach unavailable")}; " +
            $"{(frontierNode >= 0 ? $"loaded frontier nearest {frontierDistance:F1} yalms from goal" : "loaded frontier not yet reached")}");

        foreach (var example in boundaryExamples.OrderBy(entry => entry.Remaining).Take(4))
        {
            log.Line($"[route progress boundary] {example.Verdict}: from " +
                     $"({example.From.X:F2}, {example.From.Y:F2}, {example.From.Z:F2}) toward " +
                     $"({example.Towards.X:F2}, {example.Towards.Y:F2}, {example.Towards.Z:F2}); {example.Remaining:F1} yalms to arrival, mesh {example.Mesh}");
        }

        foreach (var (reason, count) in rejections.OrderByDescending(entry => entry.Value).Take(3))
        {
            log.Line($"[route progress refusal] {reason}: {count}");
        }

        foreach (var (id, count) in blockers.OrderByDescending(entry => entry.Value).Take(3))
        {
            log.Line($"[route progress blocker] {id}: {count}");
        }
    }

    /// <summary>Places examined so far.</summary>
    public int NodesExpanded
    {
        get => nodesExpanded;
    }

    /// <summary>
    /// Collision questions spent so far.
    /// </summary>
    public long QueriesSpent
    {
        get => queriesUsed;
    }

    /// <summary>(certified, rejected) transitions so far.</summary>
    public (int Certified, int Rejected) Edges
    {
        get => (edgesCertified, edgesRejected);
    }

    /// <summary>One sentence on what is going on.</summary>
    public string Status
    {
        get => state switch
        {
            RouteSearchState.Idle => "no route has been asked for",
            RouteSearchState.Running => pauseReason.Length > 0
                ? $"working out a route to {goalName}, paused because {pauseReason} ({nodesExpanded} places examined so far)"
                : $"working out a route to {goalName}: {nodesExpanded} places examined, {edgesCertified} moves certified, {queriesUsed} collision questions asked",
            _ => result is null
                ? "a route finished but its result went missing, which is a bug"
                : $"{result.Outcome}: {result.Reason}",
        };
    }

    /// <param name="start">
    /// Where the route begins.
    /// </param>
    /// <returns>An empty string if the search began; otherwise the reason it could not.</returns>
    public string Begin(Vector3 start, Vector3 destination, string destinationName, string destinationKey, long choiceEpoch, uint currentTerritory, long currentTick,
        float? checkpointRadius = null, float? checkpointHeight = null, ArrivalArea? finalArrival = null)
    {
        Reset(); territory = currentTerritory;
        origin = start;
        goal = destination;
        checkpointEndpoint = checkpointRadius is not null;
        arrivalRadius   = finalArrival?.Radius          ?? checkpointRadius ?? config.ArrivalRadius;
        heightThreshold = finalArrival?.Above           ?? checkpointHeight ?? config.HeightThreshold;
        lowerThreshold  = finalArrival?.Below           ?? checkpointHeight ?? config.HeightThreshold;
        horizontalArrival = finalArrival?.HorizontalOnly ?? false;
        if (!float.IsFinite(arrivalRadius) || arrivalRadius <= 0f || !float.IsFinite(heightThreshold) || heightThreshold <= 0f || !float.IsFinite(lowerThreshold) || lowerThreshold <= 0f)
        {
            return "the route arrival settings are invalid";
        }

        goalName = destinationName; goalKey = destinationKey;
        this.choiceEpoch = choiceEpoch; generation++; tick = currentTick;
        spacing = config.RouteLattice;

        // A spacing that is zero or negative is divided by below, and a tiny one makes the lattice useless, so it
        // is refused here rather than carried through half a search.
        if (!float.IsFinite(spacing) || spacing < 0.01f)
        {
            return $"the route lattice spacing is {spacing}, which is not a usable distance";
        }

        // A non-finite destination would make every lattice index and the search itself non-finite.
        if (!float.IsFinite(destination.X) || !float.IsFinite(destination.Y) || !float.IsFinite(destination.Z))
        {
            return "the destination position is not a finite point";
        }

        // The lattice is laid out along the horizontal line from the start to the destination.
        var span = destination - start;
        var seg = new Vector3(span.X, 0f, span.Z);
        var segLen = seg.Length();
        // When the start and destination coincide horizontally, any direction serves, so the X
        // axis is used.
        basisU = segLen > 0f ? seg / segLen : new Vector3(1, 0, 0);
        if (!float.IsFinite(basisU.X) || !float.IsFinite(basisU.Z))
        {
            basisU = new Vector3(1, 0, 0); // destination coincides with the start horizontally
        }

        basisV = new(-basisU.Z, 0, basisU.X);          // perpendicular on the horizontal plane
        // This is the farthest horizontal distance from the start at which a point can still lie
        // inside the arrival area.
        var arrivalDistance = segLen + arrivalRadius; // a lattice point no further than this from the start can still reach the zone

        // The range ceiling has to contain the destination itself, or it would discard the very route it found.
        searchRadius = MathF.Max(config.RouteMaxRadius, arrivalDistance);
        if (searchRadius > config.RouteMaxRadius)
        {
            log.Line($"[route] the destination is {segLen:F1} yalms away and the search range is set to {config.RouteMaxRadius:F0}, so the range would have excluded the destination itself. " +
                     $"Raised to {searchRadius:F1} for this search — enough to contain it and no more. " +
                     $"Raise `routerange` if a route needs to go wide of it");
        }

        var toGoal = goal - origin;
        var iFloat = (toGoal.X * basisU.X + toGoal.Z * basisU.Z) / spacing;
        var jFloat = (toGoal.X * basisV.X + toGoal.Z * basisV.Z) / spacing;

        // An index that is not finite or does not fit an int cannot be placed on the lattice.
        if (!float.IsFinite(iFloat) || !float.IsFinite(jFloat)
            || MathF.Abs(iFloat) > 2_147_483_648f || MathF.Abs(jFloat) > 2_147_483_648f)
        {
            return "the destination could not be placed on the search lattice at all";
        }

        // The lattice point nearest the goal is generally not within the arrival radius of it, so a search
        // confined to lattice positions alone could exhaust its frontier one step short of arrival. When that
        // happens a final certified straight-line segment from the reached lattice position is attempted before
        // reporting failure.
        var nearestI = (int)MathF.Round(iFloat);
        var nearestJ = (int)MathF.Round(jFloat);
        var gapToGoal = HorizontalDistance(LatticePoint(nearestI, nearestJ), goal);
        // When the nearest lattice point already lies inside the arrival area, no off-lattice
        // finish is needed and PreciseArrivalTarget never offers one.
        preciseEndpointRequired = gapToGoal > arrivalRadius;
        if (preciseEndpointRequired)
        {
            log.Line($"[route] the nearest {spacing:F2}-yalm lattice point is {gapToGoal:F2} yalms from {destinationName}, outside its {arrivalRadius:F2}-yalm arrival area; a live-certified off-lattice " +
                     $"finish is required");
        }

        // This is checked after the lattice setup, because IsArrival depends on the arrival
        // settings already being assigned.
        if (IsArrival(start))
        {
            return $"you are already within reach of {destinationName}, so there is nothing to route";
        }

        // Where you stand has to have valid support before any step from it can be judged.
        var first = support.Evaluate(start);
        queriesUsed += first.QueriesUsed;
        carriedQueries = first.QueriesUsed;

        if (!first.HasValidSupport)
        {
            return first.HasSupport
                ? $"the surface you are standing on does not pass the game's own support test at {MovementRules.SlopeDegrees(first.Selected.Surface.SupportNormal):F1} degrees, so no step from here can be judged"
                : $"where you are standing has no certifiable support ({first.Refusal}), so no step from here can be judged";
        }

        log.Line($"[route] start support at ({start.X:F2}, {start.Y:F2}, {start.Z:F2}): " +
                 $"height {first.Height:F2}, collider {first.Selected.Surface.Type?.ToString() ?? "unknown"}, " +
                 $"layout 0x{first.Selected.Surface.LayoutObjectId:X}, " +
                 $"mesh {first.Selected.Surface.MeshPath ?? "(none)"}");
        var startSurface = first.Selected.Surface;
        if (startSurface.Type == ColliderType.Mesh && startSurface.MeshPath is { Length: > 0 })
        {
            var baseTransform = startSurface.MeshWorld;
            log.Line($"[route geometry] path {startSurface.MeshPath}; " +
                     $"triangle ({startSurface.V1.X:R},{startSurface.V1.Y:R},{startSurface.V1.Z:R}) " +
                     $"({startSurface.V2.X:R},{startSurface.V2.Y:R},{startSurface.V2.Z:R}) " +
                     $"({startSurface.V3.X:R},{startSurface.V3.Y:R},{startSurface.V3.Z:R}); " +
                     $"matrix rows ({baseTransform.M11:R},{baseTransform.M12:R},{baseTransform.M13:R}) " +
                     $"({baseTransform.M21:R},{baseTransform.M22:R},{baseTransform.M23:R}) " +
                     $"({baseTransform.M31:R},{baseTransform.M32:R},{baseTransform.M33:R}) " +
                     $"({baseTransform.M41:R},{baseTransform.M42:R},{baseTransform.M43:R}); " +
                     $"material 0x{startSurface.Material:X16}; " +
                     $"world bounds ({startSurface.MeshWorldBounds.Min.X:R},{startSurface.MeshWorldBounds.Min.Y:R},{startSurface.MeshWorldBounds.Min.Z:R}) " +
                     $"to ({startSurface.MeshWorldBounds.Max.X:R},{startSurface.MeshWorldBounds.Max.Y:R},{startSurface.MeshWorldBounds.Max.Z:R})");
        }

        // Sub-steps needed to cross exactly one lattice interval — the geometric floor a direct edge needs,
        // before the carve-up run adds its alignment snaps and gravity fallback on top.
        cardinalSubSteps = NominalFor(spacing);
        diagonalSubSteps = NominalFor(spacing * MathF.Sqrt(2f));

        // An edge's worst case is its floor plus two more steps, each costing `MaxQueriesPerStep`, so the budget
        // has to fit at least one diagonal move.
        var diagonalCost = (diagonalSubSteps + 2) * StepTest.MaxQueriesPerStep;

        if (config.RouteQueryBudget < diagonalCost)
        {
            return $"one move on a {spacing:F2} yalm lattice can cost {diagonalCost} collision questions " +
                   $"and the budget is {config.RouteQueryBudget} a frame, so the search could never " +
                   $"finish a single move. Raise routebudget or lower routelattice";
        }

        // The root is the only node with Parent -1. Reconstruct stops there, so the root itself
        // contributes no steps.
        var root = new Node { I = 0, J = 0, Position = start, G = 0f, F = Heuristic(start), Parent = -1 };

        nodes.Add(root);
        cells[CellKey(0, 0)] = new() { 0 };
        open.Enqueue(0, root.F);
        bestNode = 0;

        // Cleared here rather than once in Advance's start guard, so a second attempt in the same
        // session reports its own shortfalls and not a running total of every one before it.
        slicesEndedOnClock = 0;
        slicesEndedOnBudget = 0;
        slicesEndedOnBoth = 0;
        slicesStoodAside = 0;
        besideRejectedOnHeight = 0;
        smallestRejectedHeightGap = float.PositiveInfinity;
        // StartDistance is the same measure as BestDistance, taken once at the start.
        bestDistance = RemainingToArrival(start);
        StartDistance = bestDistance;

        // What is under the destination, reported when the run ends. When there is nothing under it at all,
        // that is said on its own.
        var goalSupport = support.Evaluate(destination);
        if (!goalSupport.HasSupport)
        {
            var beyond = StreamingReach();
            float distance = beyond is null
                ? float.NaN
                : ClientGeometry.Length(new Vector3(destination.X - beyond.Value.Centre.X, 0, destination.Z - beyond.Value.Centre.Z));

            // When the destination is beyond the loaded sphere, that is given as the reason there
            // is no ground, rather than claiming there is none.
            goalGround = beyond is not null && distance > beyond.Value.Radius
                ? $"it is {distance:F0} yalms out, past the {beyond.Value.Radius:F0} the game keeps collision loaded " +
                  $"for, so nothing can be said about the ground there until you are nearer"
                : "nothing at all is under it within reach of a support probe";
        }
        else
        {
            // A floor under the goal that fails the slope test is reported as such.
            if (!goalSupport.Selected.SlopeValid)
            {
                goalGround = $"what is under it is not a floor - the surface it found at {goalSupport.Height:F1} fails the " +
                             $"slope test";
            }
            else
            {
                var gap = destination.Y - goalSupport.Height;
                var groundSnapshot = goalSupport.Selected.Surface;

                log.Line($"[route] goal support at ({destination.X:F2}, {destination.Y:F2}, {destination.Z:F2}): " +
                         $"height {goalSupport.Height:F2}, collider {groundSnapshot.Type?.ToString() ?? "unknown"}, " +
                         $"layout 0x{groundSnapshot.LayoutObjectId:X}, " +
                         $"mesh {groundSnapshot.MeshPath ?? "(none)"}");

                // Arrival counted horizontally ignores height, so no ground note is given.
                goalGround = horizontalArrival
                    ? string.Empty
                    : gap <= heightThreshold && gap >= -lowerThreshold
                        ? $"there is walkable ground under it at {goalSupport.Height:F1}, {gap:F1} below the marker"
                        : $"the nearest walkable ground under it is at {goalSupport.Height:F1}, which is {gap:F1} " +
                          $"below the marker - outside the {lowerThreshold:F1} below / {heightThreshold:F1} above arrival band that counts as " +
                          $"the same place, so no standable point there can ever count as arriving";
            }
        }

        queriesUsed += goalSupport.QueriesUsed;
        startedAt = Stopwatch.GetTimestamp();
        state = RouteSearchState.Running;

        return string.Empty;
    }

    /// <summary>
    /// Stops the search where it stands and uses the best route it has certified so far.
    /// </summary>
    public void Cancel(string why)
    {
        if (state != RouteSearchState.Running)
        {
            return;
        }

        Finish(RouteOutcome.LimitReached, why, bestNode);
    }

    /// <summary>
    /// Advances the search by one frame's allowance. Cheap while nothing is chosen, and finishes the moment a
    /// complete route is certified rather than continuing to look for a better one.
    /// </summary>
    public void Advance(long currentTick, uint currentTerritory, TimeSpan lastFramePeriod, int queryBudget, double millisecondBudget)
    {
        if (state != RouteSearchState.Running)
        {
            return;
        }

        tick = currentTick;

        var elapsed = (double)(Stopwatch.GetTimestamp() - startedAt) / Stopwatch.Frequency;
        if (elapsed >= config.RouteMaxSeconds)
        {
            var reachedCeiling = touchedRadiusCeiling
                ? $" It was also pruning at its {searchRadius:F0} yalm range ceiling, which is the more " +
                  $"actionable of the two - raise `routerange` before raising `routeseconds`."
                : string.Empty;

            Finish(RouteOutcome.LimitReached, $"the search gave up after {elapsed:F0} seconds without finding a way through. That is a " +
                 $"limit of ours and not a statement that there is no way there — and it is a defect to fix rather than a ceiling to raise, so the journal above says how far it actually got.{reachedCeiling}");
            return;
        }

        if (currentTerritory != territory)
        {
            Finish(RouteOutcome.WrongTerritory, "the zone changed while the route was being worked out, so it was abandoned");
            return;
        }

        // A frame already over the limit stands the search aside before it does anything of its own, so it adds
        // nothing to a frame that is already late.
        if (config.RouteBusyFrameMs > 0f && lastFramePeriod.TotalMilliseconds > config.RouteBusyFrameMs)
        {
            pauseReason = $"the game's last frame took {lastFramePeriod.TotalMilliseconds:F1} ms, over the " +
                          $"{config.RouteBusyFrameMs:F1} ms at which the search stands aside";
            slicesStoodAside++;
            return;
        }

        // Ground collision is treated as live on every slice, and each certificate is given this
        // flag.
        grounded = true;
        pauseReason = string.Empty;
        ++slices;

        var sliceClock = Stopwatch.StartNew();
        this.sliceClock = sliceClock;
        // Questions already spent in Begin on the start support come out of the first slice's
        // budget only.
        var frameQueries = queryBudget - carriedQueries;
        carriedQueries = 0;
        var reached = StreamingReach();
        if (!directAttempted)
        {
            directAttempted = true;
            StartDirectArrival(reached);
        }

        // While the straight run is still going, or once it has finished the search, the lattice
        // does not run in this frame.
        if (directInProgress && ContinueDirectArrival(reached, ref frameQueries))
        {
            return;
        }

        while (state == RouteSearchState.Running)
        {
            // What ends this slice on the clock, and whether the budget would have ended it too.
            if (sliceClock.Elapsed.TotalMilliseconds >= millisecondBudget)
            {
                // A clock stop also counts as a budget stop when the next edge would not have fit
                // anyway, so the summary can tell "both" apart from "clock alone".
                if (expanding >= 0 && frameQueries < WorstEdgeCost(expanding, nextNeighbour))
                {
                    ++slicesEndedOnBoth;
                }
                else
                {
                    ++slicesEndedOnClock;
                }

                break;
            }

            // A node is only chosen when none is half-expanded. Expansion resumes mid-neighbour
            // across frames through expanding and nextNeighbour.
            if (expanding < 0)
            {
                if (nodesExpanded >= config.RouteMaxNodes)
                {
                    Finish(RouteOutcome.LimitReached, $"the search stopped at its ceiling of {config.RouteMaxNodes} places examined. " +
                         $"That is a limit of ours, not a statement that there is no way there" +
                         $"{(touchedRadiusCeiling ? $", and it was also pruning at its {searchRadius:F0} yalm range ceiling" : string.Empty)}");
                    break;
                }

                if (!TakeNextNode())
                {
                    FinishExhausted();
                    break;
                }

                // The arrival test runs when a node is taken rather than when it is created, so
                // the first arrival dequeued wins by priority.
                if (IsArrival(nodes[expanding].Position))
                {
                    var finalConditional = nodes[expanding].Conditional;
                    Finish(finalConditional ? RouteOutcome.ArrivedConditional : RouteOutcome.Arrived,
                         finalConditional
                             ? $"a complete plan to {goalName} includes a drop whose actual landing must be checked while you move"
                             : $"a route to {goalName} was certified one step at a time against the game's own collision",
                         expanding);
                    break;
                }
            }

            // A node close to the arrival area tries to finish directly under the same certificate used by every
            // lattice step — at a point inside the area, rather than the nearest lattice probe.
            if (!preciseArrivalAttempted && PreciseArrivalTarget(nodes[expanding].Position) is { } precise)
            {
                var nominal = ChainCertifier.NominalSubSteps(nodes[expanding].Position, precise);
                var required = nominal < 1 ? int.MaxValue : (nominal + 2) * StepTest.MaxQueriesPerStep;

                // The precise finish is measured against the configured allowance, not this
                // frame's remainder. A cost it can never afford is dropped for good, while a
                // shortfall that is only this frame's waits for the next.
                if (required > config.RouteQueryBudget)
                {
                    // A cost above even the whole allowance can never be paid, so it is not retried.
                    preciseArrivalAttempted = true;
                    refusals++;
                    if (refusals <= 8)
                    {
                        log.Line($"[route] precise finish needs {required} collision " +
                                 $"questions from this reached position, over the {config.RouteQueryBudget}-question allowance");
                    }
                }
                else if (frameQueries < required)
                {
                    // The shortfall is then this frame's: the same node retries next frame, against a full allowance.
                    ++slicesEndedOnBudget;
                    break;
                }
                else
                {
                    preciseArrivalAttempted = true;
                    var spent = CertifyPreciseArrival(expanding, precise, nominal, reached);
                    frameQueries -= spent;
                    queriesUsed += spent;
                }
            }

            // Refuse a lattice edge before certification when even its most expensive chain — its floor plus two
            // more steps — cannot fit the allowance configured.
            var worstCost = WorstEdgeCost(expanding, nextNeighbour);
            // An edge that could never fit the configured budget is skipped without asking any
            // question, and the search moves on to the next neighbour.
            if (worstCost > config.RouteQueryBudget)
            {
                refusals++;
                if (refusals <= 8)
                {
                    log.Line($"[route] move refused without a query: from this exact position " +
                             $"it needs {worstCost} collision questions, but routebudget is {config.RouteQueryBudget}");
                }

                nextNeighbour++;
                // The neighbour count includes the extra self-point move only for an off-lattice
                // node.
                if (nextNeighbour >= Neighbours.Length + (nodes[expanding].OffLattice ? 1 : 0))
                {
                    // An off-lattice node also tries its own lattice point.
                    nodes[expanding].Closed = true;
                    expanding = -1;
                    nextNeighbour = 0;
                    nodesExpanded++;
                }

                continue;
            }

            // Breaking before this edge leaves nextNeighbour unchanged, so the same edge is tried
            // first next frame.
            if (frameQueries < worstCost)
            {
                // What ends this slice, and why there is not enough time in this frame. Counted rather than reported as
                // it happens, because a slice is tried several times a second — the summary after `slices` is what
                // says whether the time or the budget is the one doing the stopping.
                ++slicesEndedOnBudget;
                break;
            }

            var used = ExpandNeighbour(expanding, nextNeighbour, reached);
            frameQueries -= used;
            queriesUsed += used;
            nextNeighbour++;

            if (nextNeighbour >= Neighbours.Length + (nodes[expanding].OffLattice ? 1 : 0))
            {
                nodes[expanding].Closed = true;
                expanding = -1;
                nextNeighbour = 0;
                nodesExpanded++;
            }
        }

        sliceClock.Stop();
        // Finish clears the field after adding the in-flight time itself. This check stops the
        // same slice being counted twice.
        if (this.sliceClock != null)
        {
            milliseconds += sliceClock.Elapsed.TotalMilliseconds;
        }

        this.sliceClock = null;
    }

    // Takes the open node with the lowest priority that has not since been closed, and returns true when there
    // is one to take.
    private bool TakeNextNode()
    {
        while (open.TryDequeue(out var index, out _))
        {
            // The queue has no decrease-key, so replaced nodes stay in it closed and are dropped
            // here.
            if (nodes[index].Closed)
            {
                continue;
            }

            expanding = index;
            nextNeighbour = 0;
            // Each newly taken node gets one precise-finish attempt of its own.
            preciseArrivalAttempted = false;
            return true;
        }

        return false;
    }

    // A point just inside the arrival area along the line to the goal, for a node within two lattice intervals of
    // its edge — or none when no off-lattice finish is needed.
    private Vector3? PreciseArrivalTarget(Vector3 from)
    {
        if (!preciseEndpointRequired)
        {
            return null;
        }

        var distance = HorizontalDistance(from, goal);
        if (!float.IsFinite(distance) || distance <= arrivalRadius || distance > arrivalRadius + 2f * spacing)
        {
            return null;
        }

        // This places the target 0.9 of the arrival radius from the goal, a tenth inside the
        // boundary. For example, with distance 3, radius 1 and fraction (3 - 0.9) / 3 = 0.7, the
        // target lands 0.9 from the goal.
        var fraction = (distance - arrivalRadius * 0.9f) / distance;
        return new Vector3(float.Lerp(from.X, goal.X, fraction), from.Y, float.Lerp(from.Z, goal.Z, fraction));
    }

    private int CertifyPreciseArrival(int from, Vector3 target, int nominal, (Vector3 Centre, float Radius)? reach)
    {
        var node = nodes[from];
        if (reach is { } loaded && HorizontalDistance(target, loaded.Centre) > loaded.Radius)
        {
            return 0;
        }

        var poolStart = stepPool.Count;
        var run = chains.Certify(node.Position, target, grounded, tick, stepPool, nominal + 2);
        stepsEvaluated += run.StepsEvaluated;
        // A certified run that still ends outside the arrival area is rolled back just like a
        // failed one. Only an actual arrival produces a finish node.
        if (!run.Certified || !IsArrival(run.End))
        {
            stepPool.RemoveRange(poolStart, stepPool.Count - poolStart);
            preciseArrivalRefusals++;
            if (preciseArrivalRefusals <= 8)
            {
                log.Line($"[route precise] from certified position " +
                         $"({node.Position.X:F2},{node.Position.Y:F2},{node.Position.Z:F2}) " +
                         $"to the arrival area failed: " +
                         (run.Certified ? "the reached ground is outside the arrival height or radius" : run.Detail.Length > 0 ? run.Detail : run.Failure.ToString()));
            }

            if (!run.Certified && run.Failure == StepVerdict.Unknown)
            {
                refusals++;
            }

            if (!run.Certified && run.Failure == StepVerdict.RaiseNotEstablished)
            {
                indeterminate++;
            }

            return run.QueriesUsed;
        }

        var g = node.G + HorizontalDistance(node.Position, run.End);
        var finish = new Node
        {
            Position = run.End, G = g, F = g, Parent = from, StepStart = poolStart, StepCount = stepPool.Count - poolStart,
            OffLattice = true, Conditional = node.Conditional,
        };
        nodes.Add(finish);
        // The finish node is enqueued with priority g and no heuristic, since it is already inside
        // the area. IsArrival confirms it when it is taken.
        open.Enqueue(nodes.Count - 1, g);
        edgesCertified++;
        log.Line($"[route precise] certified {finish.StepCount} final movement " +
                 $"steps from a reached position to the {arrivalRadius:F2}-yalm arrival area");
        Consider(nodes.Count - 1, run.End);
        return run.QueriesUsed;
    }

    // Certifies one move from a node towards a neighbouring lattice point, and returns the collision questions it cost.
    private int ExpandNeighbour(int from, int direction, (Vector3 Centre, float Radius)? reach)
    {
        var node = nodes[from];
        // An index equal to Neighbours.Length is the extra neighbour an off-lattice node tries:
        // offset (0, 0), meaning its own lattice point.
        var (di, dj) = direction == Neighbours.Length ? default : Neighbours[direction];
        var i = node.I + di;
        var j = node.J + dj;
        var target = LatticePoint(i, j);

        if (reach is { } loaded)
        {
            var dx = target.X - loaded.Centre.X;
            var dz = target.Z - loaded.Centre.Z;
            // A target outside the loaded sphere costs no questions. The nearest such node is
            // remembered as the frontier, because FinishExhausted reports that in preference to
            // anything else.
            if (dx * dx + dz * dz > loaded.Radius * loaded.Radius)
            {
                var distance = HorizontalDistance(node.Position, goal);
                if (distance < frontierDistance)
                {
                    frontierDistance = distance;
                    frontierNode = from;
                }

                return 0;
            }
        }

        var ox = target.X - origin.X;
        var oz = target.Z - origin.Z;
        // The range ceiling is measured from the origin, not from the node. Reaching it is
        // recorded only for the report.
        if (ox * ox + oz * oz > searchRadius * searchRadius)
        {
            touchedRadiusCeiling = true;
            return 0;
        }

        var nominal = ChainCertifier.NominalSubSteps(node.Position, target);
        if (nominal < 0)
        {
            return 0;
        }

        var poolStart = stepPool.Count;
        var run = chains.Certify(node.Position, target, grounded, tick, stepPool, nominal + 2);
        var spent = run.QueriesUsed;
        stepsEvaluated += run.StepsEvaluated;
        if (!run.Certified)
        {
            edgesRejected++;
            rejections[run.Failure] = rejections.GetValueOrDefault(run.Failure) + 1;
            if (run.Failure is StepVerdict.HeightChange or StepVerdict.Obstructed or StepVerdict.RaiseNotEstablished)
            {
                RememberBoundary(run);
            }

            if (run.Failure == StepVerdict.HeightChange)
            {
                ConsiderDrop(node, from, run);
            }

            if (run.Failure == StepVerdict.Obstructed)
            {
                var blocker = run.Blocker.Length > 0 ? run.Blocker : "(an unnamed collider)";
                blockers[blocker] = blockers.GetValueOrDefault(blocker) + 1;
            }

            if (run.Failure == StepVerdict.RaiseNotEstablished)
            {
                indeterminate++;
            }

            var key = ReasonKey(run.Detail);
            reasons[key] = reasons.TryGetValue(key, out var seen)
                ? (seen.Count + 1, seen.Example, seen.Verdict)
                : (1, run.Detail, run.Failure);

            if (run.Failure == StepVerdict.Unknown)
            {
                refusals++;
                if (refusals <= 8)
                {
                    log.Line($"[route] a step could not be judged at ({target.X:F2}, {target.Z:F2}): {run.Detail}");
                }
            }

            return spent;
        }

        var end = run.End;
        edgesCertified++;
        var g = node.G + HorizontalDistance(node.Position, end);
        var count = stepPool.Count - poolStart;
        var existing = FindNode(i, j, end, node.Conditional);
        // A cheaper or equal node already holding this spot makes the new edge redundant, so its
        // steps are removed again. That keeps the pool tail owned only by nodes.
        if (existing >= 0 && nodes[existing].G <= g)
        {
            stepPool.RemoveRange(poolStart, count);
            return spent;
        }

        // A costlier node it replaces is closed so that its stale queue entry is skipped. The node
        // being expanded is never closed from here, so its remaining neighbours still get tried.
        if (existing >= 0 && existing != expanding)
        {
            nodes[existing].Closed = true;
        }

        var next = new Node
        {
            I = i, J = j, Position = end, G = g, F = g + Heuristic(end), Parent = from, StepStart = poolStart, StepCount = count,
            Conditional = node.Conditional,
        };
        nodes.Add(next);
        var index = nodes.Count - 1;
        if (!cells.TryGetValue(CellKey(i, j), out var cell))
        {
            cells[CellKey(i, j)] = cell = new List<int>();
        }

        cell.Add(index);
        // The bounds feed Extent only and play no part in the search itself.
        if (i < minI)
        {
            minI = i;
        }

        if (i > maxI)
        {
            maxI = i;
        }

        if (j < minJ)
        {
            minJ = j;
        }

        if (j > maxJ)
        {
            maxJ = j;
        }

        open.Enqueue(index, next.F);
        Consider(index, end);
        return spent;
    }

    // A refused move onto lower support becomes a conditional drop: its certified prefix plus one Drop step onto the
    // proposed landing, whose real landing has to be checked while moving.
    private void ConsiderDrop(Node parent, int parentIndex, ChainOutcome run)
    {
        // A drop is only taken when the proposed landing is more than 0.51 yalms below where the
        // chain failed, sits exactly under the failed target horizontally, and has a finite slope.
        // Anything else is left as a plain refusal.
        if (!run.HasProposedSupport || run.CertifiedPrefix == null || !float.IsFinite(run.ProposedSlopeDegrees)
            || run.ProposedSupport.Y >= run.FailedFrom.Y - 0.51f
            || run.ProposedSupport.X != run.FailedTarget.X || run.ProposedSupport.Z != run.FailedTarget.Z)
        {
            return;
        }

        var landing = run.ProposedSupport;
        var g = parent.G + HorizontalDistance(parent.Position, landing);
        // A drop node is filed under its parent's lattice cell, not the target's. It only merges
        // with another conditional node at that exact landing.
        var existing = FindNode(parent.I, parent.J, landing, true);
        if (existing >= 0 && nodes[existing].G <= g)
        {
            return;
        }

        if (existing >= 0 && existing != expanding)
        {
            nodes[existing].Closed = true;
        }

        var poolStart = stepPool.Count;
        // The certified prefix is copied into the pool before the Drop step, so the node's slice
        // replays the walked steps and then the drop.
        stepPool.AddRange(run.CertifiedPrefix);
        stepPool.Add(new RouteStep(run.FailedFrom, landing, RouteEdgeKind.Drop, landing.Y - run.FailedFrom.Y, run.ProposedSlopeDegrees, false, tick));
        var latticePoint = LatticePoint(parent.I, parent.J);
        var drop = new Node
        {
            I = parent.I, J = parent.J, Position = landing, G = g, F = g + Heuristic(landing), Parent = parentIndex,
            StepStart = poolStart, StepCount = stepPool.Count - poolStart, Conditional = true,
            OffLattice = landing.X != latticePoint.X || landing.Z != latticePoint.Z,
        };
        nodes.Add(drop);
        conditionalDrops++;
        var index = nodes.Count - 1;
        // The parent's cell always exists, because every node is added to its own cell when it is
        // created.
        cells[CellKey(parent.I, parent.J)].Add(index);
        open.Enqueue(index, drop.F);
        Consider(index, landing);
    }

    // Keeps at most six examples per verdict, the ones with the least route left, merging near-duplicates.
    private void RememberBoundary(ChainOutcome run)
    {
        var point = run.HasProposedSupport ? run.ProposedSupport : run.FailedTarget;
        var remaining = RemainingToArrival(point);
        if (!float.IsFinite(remaining))
        {
            return;
        }

        var sample = new BoundaryExample(run.Failure, run.FailedFrom, run.FailedTarget, run.HasProposedSupport, point,
            run.Failure == StepVerdict.Obstructed ? run.Blocker : run.SupportMesh, remaining);
        for (var i = 0; i < boundaryExamples.Count; i++)
        {
            var seen = boundaryExamples[i];
            // Examples count as duplicates when both endpoints lie within 0.5 yalms (squared
            // distance 0.25).
            if (seen.Verdict == sample.Verdict
                && Vector3.DistanceSquared(seen.From, sample.From) < 0.25f
                && Vector3.DistanceSquared(seen.Towards, sample.Towards) < 0.25f)
            {
                if (sample.Remaining < seen.Remaining)
                {
                    boundaryExamples[i] = sample;
                }

                return;
            }
        }

        // While a verdict has fewer than six examples, a new one is simply added. After that, it
        // replaces the entry with the most remaining distance, but only if it is nearer.
        if (boundaryExamples.Count(entry => entry.Verdict == sample.Verdict) < 6)
        {
            boundaryExamples.Add(sample);
            return;
        }

        var worst = boundaryExamples.FindIndex(entry => entry.Verdict == sample.Verdict);
        for (var n = worst + 1; n < boundaryExamples.Count; n++)
        {
            if (boundaryExamples[n].Verdict == sample.Verdict && boundaryExamples[n].Remaining > boundaryExamples[worst].Remaining)
            {
                worst = n;
            }
        }

        if (sample.Remaining < boundaryExamples[worst].Remaining)
        {
            boundaryExamples[worst] = sample;
        }
    }

    // Where a route that did not arrive should stop: the place nearest the destination that gains enough over the
    // start and has a signal, or failing that the place that got nearest.
    private int ChooseStop()
    {
        if (nodes.Count == 0)
        {
            return bestNode;
        }

        if (config.RouteStopBeside <= 0f && config.RouteStopAhead <= 0f)
        {
            log.Line("[guide] both stopping-point signals are switched off, so the route stops at the point that got nearest");
            return bestNode;
        }

        var interactables = Interactables();
        var chosen = -1;
        var chosenDistance = float.PositiveInfinity;
        var because = string.Empty;
        var worth = 0;
        var checkedCount = 0;
        var besideCount = 0;
        var aheadCount = 0;
        var capped = false;
        // The loop starts at 1 to skip the root.
        for (var v = 1; v < nodes.Count; v++)
        {
            var position = nodes[v].Position;
            // The gain is measured as remaining distance to arrival. A node must be at least
            // RouteMinimumGain closer than the origin to qualify.
            if (RemainingToArrival(origin) - RemainingToArrival(position) < config.RouteMinimumGain)
            {
                continue;
            }

            worth++;
            var distance = HorizontalDistance(position, goal);
            // Only a node nearer than the current choice needs its signals checked, so the checks
            // shrink as the choice improves.
            if (distance >= chosenDistance)
            {
                continue;
            }

            // Once the cap is reached, nearer candidates are counted as skipped, and the choice
            // stays the best one found so far.
            if (checkedCount >= StopSignalLimit)
            {
                capped = true;
                continue;
            }

            checkedCount++;
            var beside = BesideSomething(position, interactables);
            var ahead = GroundCarriesOn(position);
            if (beside)
            {
                besideCount++;
            }

            if (ahead)
            {
                aheadCount++;
            }

            if (beside || ahead)
            {
                chosenDistance = distance;
                chosen = v;
                because = beside
                    ? "there is something you can interact with beside it"
                    : $"the zone map says ground carries on {config.RouteStopAhead:F0} yalms past it " + "towards the destination";
            }
        }

        log.Line($"[guide] {worth} places were worth stopping at; of the {checkedCount} whose surroundings " +
                 $"were actually checked, {besideCount} had something interactable beside them and {aheadCount} had ground carrying on past them" +
                 (checkedCount > 0 && aheadCount == checkedCount ? " - the ground signal spoke for all of them, so it is not discriminating here" : string.Empty) +
                 (capped ? $" - and it stopped checking after {StopSignalLimit}, so a nearer signalled place may " + "have been missed" : string.Empty) +
                 (besideRejectedOnHeight > 0
                     ? $". {besideRejectedOnHeight} things were close enough across but too far up or " +
                       $"down, the nearest by {smallestRejectedHeightGap:F1} yalms against a limit of {heightThreshold:F1}"
                     : ". Nothing was turned away on height alone"));

        if (chosen < 0)
        {
            log.Line(capped
                ? $"[guide] none of the {checkedCount} places it checked had anything interactable beside them " +
                  "or ground carrying on past them, and it stopped checking before the rest, so the route stops at the point that got nearest"
                : "[guide] nothing worth walking to had anything interactable beside it or ground carrying on past it, so the route stops at the point that got nearest");
            return bestNode;
        }

        log.Line($"[guide] it stops {chosenDistance:F1} yalms from {goalName} because {because}, rather than at the " +
                 $"point that got nearest ({bestDistance:F1} yalms)");
        return chosen;
    }

    private bool BesideSomething(Vector3 position, List<Vector3> beside)
    {
        if (config.RouteStopBeside <= 0f)
        {
            return false;
        }

        foreach (var thing in beside)
        {
            var rise = MathF.Abs(position.Y - thing.Y);
            if (HorizontalDistance(position, thing) > config.RouteStopBeside)
            {
                continue;
            }

            // An object within reach across but outside the height limit is counted for the report
            // and does not qualify the place.
            if (rise > heightThreshold)
            {
                besideRejectedOnHeight++;
                if (rise < smallestRejectedHeightGap)
                {
                    smallestRejectedHeightGap = rise;
                }
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    private bool GroundCarriesOn(Vector3 position)
    {
        if (config.RouteStopAhead <= 0f)
        {
            return false;
        }

        if (!ClientGeometry.TryNormalise(new Vector3(goal.X - position.X, 0f, goal.Z - position.Z), out var direction, out _))
        {
            return false;
        }

        var x = position.X + direction.X * config.RouteStopAhead;
        var z = position.Z + direction.Z * config.RouteStopAhead;
        // An unknown answer from the zone map counts as no ground.
        return sketch.TerrainCovers(x, z).GetValueOrDefault();
    }

    // Positions of targetable NPCs, treasure, aetherytes, gathering points and event objects.
    private List<Vector3> Interactables()
    {
        var found = new List<Vector3>();
        foreach (var obj in objects)
        {
            if (obj.IsValid() && obj.IsTargetable
                && obj.ObjectKind is ObjectKind.EventNpc or ObjectKind.Treasure or ObjectKind.Aetheryte or ObjectKind.GatheringPoint or ObjectKind.EventObj)
            {
                found.Add(obj.Position);
            }
        }

        return found;
    }

    private void Consider(int index, Vector3 position)
    {
        var remaining = RemainingToArrival(position);
        if (remaining < bestDistance)
        {
            bestDistance = remaining;
            bestNode = index;
        }
    }

    private bool IsArrival(Vector3 position)
    {
        return HorizontalDistance(position, goal) <= arrivalRadius
               && (horizontalArrival || (goal.Y - position.Y <= heightThreshold && position.Y - goal.Y <= lowerThreshold));
    }

    // The cheapest node in a cell at exactly this horizontal position, within the merge height and of the same
    // conditionality, or -1.
    private int FindNode(int i, int j, Vector3 position, bool conditional)
    {
        if (!cells.TryGetValue(CellKey(i, j), out var cell))
        {
            return -1;
        }

        var found = -1;
        var lowest = float.PositiveInfinity;
        foreach (var index in cell)
        {
            var node = nodes[index];
            var rise = MathF.Abs(node.Position.Y - position.Y);
            // Merging needs exact horizontal equality. Nodes reached at slightly different
            // positions in the same cell stay separate.
            if (node.Conditional == conditional && node.Position.X == position.X && node.Position.Z == position.Z
                && rise <= config.RouteNodeHeightMerge && node.G < lowest)
            {
                found = index;
                lowest = nodes[index].G;
            }
        }

        if (found >= 0)
        {
            merges++;
            var merged = MathF.Abs(nodes[found].Position.Y - position.Y);
            if (merged > largestMerged)
            {
                largestMerged = merged;
            }
        }

        return found;
    }

    // Horizontal distance left to the arrival boundary, scaled by the configured weight.
    private float Heuristic(Vector3 position)
    {
        // The heuristic is zero inside the arrival radius. A weight above 1 makes it overestimate,
        // trading optimal length for speed.
        var remaining = MathF.Max(0f, HorizontalDistance(position, goal) - arrivalRadius);
        if (remaining <= 0f)
        {
            return 0f;
        }

        if (config.RouteHeuristicWeight != 1f)
        {
            return remaining * config.RouteHeuristicWeight;
        }

        return remaining;
    }

    /// <summary>How far the lattice has spread along and across the start–destination line, in yalms.</summary>
    public (float Along, float Across) Extent => ((maxI - minI) * spacing, (maxJ - minJ) * spacing);

    /// <summary>Why transitions were refused, most common first.</summary>
    public IEnumerable<KeyValuePair<StepVerdict, int>> Rejections => rejections.OrderByDescending(pair => pair.Value);

    /// <summary>Every refusal, with a count and one example of it, for the report.</summary>
    public IEnumerable<(int Count, string Detail, StepVerdict Verdict)> Reasons => reasons.Values.OrderByDescending(entry => entry.Count);

    /// <summary>Colliders steps ran into, for the report.</summary>
    public IEnumerable<KeyValuePair<string, int>> Blockers => blockers.OrderByDescending(pair => pair.Value);

    private static string ReasonKey(string detail)
    {
        if (string.IsNullOrEmpty(detail))
        {
            return "(no reason given)";
        }

        var key = new StringBuilder(detail.Length);
        var pendingSpace = false;
        for (var i = 0; i < detail.Length; i++)
        {
            var c = detail[i];

            // A hexadecimal literal is an identity, not a varying measurement.  Keeping it intact prevents
            // two different zone ids or layout ids from being reported as one reason.
            if (c == '0' && i + 1 < detail.Length && (detail[i + 1] == 'x' || detail[i + 1] == 'X'))
            {
                // The hex literal is kept only when at least one hex digit follows "0x". A lone
                // "0x" falls through to the digit-stripping below.
                var end = i + 2;
                while (end < detail.Length && Uri.IsHexDigit(detail[end]))
                {
                    end++;
                }

                if (end > i + 2)
                {
                    if (pendingSpace && key.Length > 0)
                    {
                        key.Append(' ');
                    }

                    pendingSpace = false;
                    key.Append(detail, i, end - i);
                    i = end - 1;
                    continue;
                }
            }

            // Digits, signs and decimal points are dropped, so reasons that differ only in their
            // measurements share one key.
            if (char.IsAsciiDigit(c) || c == '.' || c == '-' || c == '+')
            {
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                pendingSpace = true;
                continue;
            }

            if (pendingSpace && key.Length > 0)
            {
                key.Append(' ');
            }

            pendingSpace = false;
            key.Append(c);
        }

        return key.ToString();
    }

    /// <summary>One boundary the search was turned back at.</summary>
    private readonly record struct BoundaryExample(
        StepVerdict Verdict,
        Vector3 From,
        Vector3 Towards,
        bool HasSupport,
        Vector3 Support,
        string Mesh,
        float Remaining);

    // Reached when the open queue is empty. If any expansion ran into the edge of the loaded collision, that edge is
    // what is reported; otherwise the range ceiling, or plainly that nothing reachable arrives.
    private void FinishExhausted()
    {
        // The certified route ran into the edge of what the game has loaded, so walking towards it loads more.
        if (frontierNode >= 0)
        {
            Finish(RouteOutcome.PartialToFrontier,
                $"the certified route runs out at the edge of the collision the game has loaded, still " +
                $"{frontierDistance:F0} yalms from {goalName}. What lies beyond it is not " +
                $"knowable from here — walking towards it is what loads more",
                frontierNode);
            return;
        }

        // Reached the range ceiling rather than the ground running out, and said as what it is rather than as
        // no result: raising routerange is the answer, and `routeseconds` is not.
        if (touchedRadiusCeiling)
        {
            Finish(RouteOutcome.LimitReached,
                $"the search reached its {searchRadius:F0} yalm range ceiling before finding a way " +
                $"through. That is a limit of ours, not a statement that there is no way there - raise `routerange`");
            return;
        }

        var blameable = indeterminate > 0
            ? $", and {indeterminate} of the moves it tried were ones it could neither certify nor " +
              $"rule out, so some of what it turned away from may well be walkable"
            : string.Empty;

        Finish(RouteOutcome.NoCertifiedRoute,
            $"every place this search could reach was examined and none of them gets within reach of {goalName}{blameable}. " +
            $"That is what could be certified, not a claim that there is no way");
    }

    // One place for every way the search stops.
    private void Finish(RouteOutcome outcome, string reason, int? insistOn = null)
    {
        state = RouteSearchState.Finished;
        // When no node is insisted on, the stopping point comes from ChooseStop. The chain is
        // therefore built before the refusal rewrite below, and that rewrite never changes which
        // node the route ends at.
        var endNode = insistOn ?? ChooseStop();
        var chain = Reconstruct(endNode);
        // Any slice still in flight is added to the total here, because Advance only adds the
        // slice after its loop, and Finish may be called inside that loop.
        if (sliceClock is { } closingClock)
        {
            milliseconds += closingClock.Elapsed.TotalMilliseconds;
            sliceClock = null;
        }

        // Steps that could not be judged at all turn a negative result into a refusal rather than a finding.
        if (refusals > 0 && (outcome == RouteOutcome.PartialToFrontier || outcome == RouteOutcome.NoCertifiedRoute))
        {
            outcome = RouteOutcome.Refused;
            reason = $"{refusals} steps could not be judged at all — either the collision question was " +
                     $"refused by our own safety rules, or a position along the way had no support we could certify. Either way part of the ground was never settled, so nothing can be claimed about reaching " +
                     $"{goalName}";
        }

        // Which limit this run actually ended against.
        var byBudget = slicesEndedOnBudget;
        var byClock = slicesEndedOnClock;
        var bothAtOnce = slicesEndedOnBoth;
        // Standing aside on more frames than were sliced means busy frames dominated, and that is
        // reported ahead of either limit.
        var reading = slicesStoodAside > slices
            ? "the client's own busy frames were the limit, so raising either would not have helped"
            : byBudget == 0 && byClock == 0 && bothAtOnce == 0
                ? "neither limit was ever reached, so the search was not being paced by them"
                : bothAtOnce >= byBudget && bothAtOnce >= byClock
                    ? "they mostly ran out together, so raising one alone will not help"
                    : byBudget > byClock ? "`routebudget` is the one worth raising"
                        : byClock > byBudget ? "`routems` is the one worth raising"
                            : "they bound it equally often";

        log.Line($"[guide] of {slices} slices, {byBudget} ran out of the {config.RouteQueryBudget}-question budget, {byClock} ran out of the {config.RouteTickBudgetMs:F1} ms clock and {bothAtOnce} ran out of both; " +
                 $"it stood aside on {slicesStoodAside} busy frames. So {reading}");
        log.Line($"[route] considered {conditionalDrops} lower-support drop transitions; " +
                 $"each landing remains conditional until observed in play");
        var statsValue = new RouteStats(nodesExpanded, nodes.Count, edgesCertified, edgesRejected, indeterminate, stepsEvaluated, queriesUsed, slices, milliseconds, merges, largestMerged);

        // Every run that did not arrive logs where it was turned back, nearest to arrival first.
        if (outcome is not (RouteOutcome.Arrived or RouteOutcome.ArrivedConditional))
        {
            foreach (var example in boundaryExamples.OrderBy(entry => entry.Remaining))
            {
                log.Line($"[route boundary] {example.Verdict}: from " +
                         $"({example.From.X:F2}, {example.From.Y:F2}, {example.From.Z:F2}) toward " +
                         $"({example.Towards.X:F2}, {example.Towards.Y:F2}, {example.Towards.Z:F2}); {(example.HasSupport ? "proposed support" : "unresolved target")} " +
                         $"({example.Support.X:F2}, {example.Support.Y:F2}, {example.Support.Z:F2}), {example.Remaining:F1} yalms to arrival, " +
                         $"mesh {example.Mesh}");
            }
        }

        result = new(territory, origin, goal, goalName, goalKey, choiceEpoch, generation, outcome, reason, chain, statsValue, Audit(chain, origin, outcome));
    }

    // The one place a finished route is checked against the certificate before anything walks it. Only the
    // *structural* halves of it can be confirmed from here — continuity, the nominal bound — because a step's own
    // safety was certified against the world as it was at that moment, which this cannot re-measure.
    internal static string Audit(System.Collections.Generic.List<RouteStep> chain, Vector3 origin, RouteOutcome outcome)
    {
        // The root carries no steps, so the first certified step has to begin exactly at the
        // origin passed to Begin.
        if (chain.Count > 0 && chain[0].From != origin)
        {
            return "the first step does not start where the route says it begins, so the chain was stitched together from the wrong place";
        }

        // An arrival with no steps certified nothing.
        if (chain.Count == 0 && outcome is RouteOutcome.Arrived or RouteOutcome.ArrivedConditional or RouteOutcome.ReservationBlocked)
        {
            return $"the outcome is {outcome} but there are no steps, so nothing was actually certified";
        }

        var sawDrop = false;

        for (var i = 0; i < chain.Count; i++)
        {
            var step = chain[i];
            if (!IsFinite(step.From) || !IsFinite(step.To))
            {
                return $"step {i + 1} has a position that is not a finite point";
            }

            var length = step.Length;
            if (!float.IsFinite(length) || length <= 0f)
            {
                return $"step {i + 1} has a length of {length}, which is not a distance that was walked";
            }

            // 0.2 yalms is the same per-step ceiling that NominalFor and the direct run divide by.
            if (length > 0.2f)
            {
                return $"step {i + 1} measures {length:R} yalms, past the client's own {0.2f:R} subdivision limit, so its certificate cannot hold";
            }

            if (i > 0 && chain[i - 1].To != step.From)
            {
                return $"step {i + 1} does not start where step {i} ended, so the chain is not continuous " +
                       $"and the induction every certificate rests on is broken";
            }

            if (step.Kind == RouteEdgeKind.Drop)
            {
                sawDrop = true;

                // A Drop edge must describe a real downward crossing past the client's step threshold.
                if (step.From.Y - step.To.Y <= 0.51f)
                {
                    return $"step {i + 1} is marked Drop but does not cross the client's step threshold";
                }
            }
        }

        if (outcome == RouteOutcome.Arrived && sawDrop)
        {
            return "a route was labelled fully certified but contains a conditional drop";
        }

        if (outcome == RouteOutcome.ArrivedConditional && !sawDrop)
        {
            return "a route was labelled conditional but contains no drop";
        }

        return string.Empty;
    }

    private static bool IsFinite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    // The chain, read back off the parents. Each node accounts for the steps that were walked to reach it.
    private List<RouteStep> Reconstruct(int endNode)
    {
        var slices = new List<(int Start, int Count)>();
        var index = endNode;
        while (index >= 0)
        {
            var current = nodes[index];
            if (current.Parent < 0)
            {
                break;
            }

            slices.Add((current.StepStart, current.StepCount));
            index = current.Parent;
        }

        slices.Reverse();
        var chain = new List<RouteStep>();
        foreach (var (start, count) in slices)
        {
            for (var i = 0; i < count; i++)
            {
                chain.Add(stepPool[start + i]);
            }
        }

        return chain;
    }

    // One lattice point, in global coordinates. Reconstructing it from the index each time makes a node's
    // position depend only on where it falls in the lattice, rather than on whether the step that reached it
    // was exact.
    private Vector3 LatticePoint(int i, int j)
    {
        return origin + basisU * (i * spacing) + basisV * (j * spacing);
    }

    // The worst a transition from this node could cost, before a collision question has been asked of it — its nominal subdivision
    // plus two more steps' worth of questions.
    private int WorstEdgeCost(int from, int neighbour)
    {
        var node = nodes[from];
        var (di, dj) = neighbour == Neighbours.Length ? default : Neighbours[neighbour];
        var target = LatticePoint(node.I + di, node.J + dj);
        var nominal = ChainCertifier.NominalSubSteps(node.Position, target);

        return nominal >= 0 ? (nominal + 2) * StepTest.MaxQueriesPerStep : int.MaxValue;
    }

    // Horizontal only: the arrival width is measured on the ground plane, and a height difference alone does not move
    // you anywhere horizontally.
    private static float HorizontalDistance(Vector3 a, Vector3 b)
        => ClientGeometry.Length(new Vector3(b.X - a.X, 0, b.Z - a.Z));

    // Distance left to an arrival area: horizontal distance to its boundary, or the height excess turned into a
    // horizontal run along the limiting slope, whichever is larger.
    internal static float Remaining(Vector3 position, Vector3 goal, float arrivalRadius, float heightThreshold)
    {
        var horizontal = HorizontalDistance(position, goal) - arrivalRadius;
        var vertical = MathF.Abs(position.Y - goal.Y) - heightThreshold;
        if (horizontal < 0f)
        {
            horizontal = 0f;
        }

        if (vertical <= 0f)
        {
            return horizontal;
        }

        // 0.9616765 radians is about 55.1 degrees; dividing the height excess by its tangent turns
        // it into an equivalent horizontal run. For example, 1.43 yalms of excess height becomes
        // about 1.0 yalm of run, which is then compared with the horizontal shortfall.
        var run = vertical / MathF.Tan(0.9616765f);
        return MathF.Max(horizontal, run);
    }

    // The same measure against this search's own arrival area, with its separate limits above and below.
    private float RemainingToArrival(Vector3 position)
    {
        var horizontal = MathF.Max(0f, HorizontalDistance(position, goal) - arrivalRadius);
        // Unlike Remaining, this uses separate limits above and below through
        // ArrivalArea.VerticalGap, with the same slope conversion.
        var vertical = new ArrivalArea(arrivalRadius, heightThreshold, lowerThreshold, horizontalArrival, false, null).VerticalGap(position, goal);
        return MathF.Max(horizontal, vertical / MathF.Tan(0.9616765f));
    }

    internal static float Gain(Vector3 origin, Vector3 end, Vector3 goal, float arrivalRadius, float heightThreshold)
    {
        return Remaining(origin, goal, arrivalRadius, heightThreshold) - Remaining(end, goal, arrivalRadius, heightThreshold);
    }

    private static int NominalFor(float length)
    {
        // This gives at least one sub-step, one per 0.2 yalms rounded up. A 0.5-yalm interval
        // needs 3; its diagonal of about 0.707 needs 4.
        return Math.Max(1, (int)MathF.Ceiling(length / 0.2f));
    }

    // The sphere the game keeps collision streamed in for, shrunk by a lattice interval and a margin, or none.
    private unsafe (Vector3 Centre, float Radius)? StreamingReach()
    {
        var framework = Framework.Instance();
        var module = framework == null ? null : framework->BGCollisionModule;
        var scene = module == null ? null : module->SceneManager;
        if (scene == null)
        {
            return null;
        }

        var sphere = scene->StreamingSphere;
        // The streamed radius is shrunk by one lattice interval and half a yalm. A target accepted
        // just inside the sphere then still has collision around its neighbours.
        var radius = sphere.W - spacing - 0.5f;
        if (!float.IsFinite(radius) || radius <= 0f)
        {
            return null;
        }

        return (new Vector3(sphere.X, sphere.Y, sphere.Z), radius);
    }

    // Sets up a straight run from the start to just inside the arrival area, if it lies within loaded collision.
    private void StartDirectArrival((Vector3 Centre, float Radius)? reach)
    {
        if (reach is not { } loaded || !float.IsFinite(arrivalRadius) || arrivalRadius <= 0f)
        {
            return;
        }

        var distance = HorizontalDistance(origin, goal);
        if (!float.IsFinite(distance) || distance <= arrivalRadius)
        {
            return;
        }

        var inset = checkpointEndpoint ? 0f : arrivalRadius * 0.9f;
        // The target is set at the start's height and on the start–goal line, a tenth of the
        // radius inside the area. A checkpoint instead aims at the point itself.
        directTarget = new Vector3(goal.X - basisU.X * inset, origin.Y, goal.Z - basisU.Z * inset);
        if (HorizontalDistance(directTarget, loaded.Centre) > loaded.Radius)
        {
            return;
        }

        directPosition = origin;
        directPoolStart = stepPool.Count;
        directParts.Clear();
        directInProgress = true;
    }

    // Certifies the next piece of the straight run within this frame's allowance. True while the run continues or
    // once it has finished the search; false when it was abandoned for the lattice.
    private bool ContinueDirectArrival((Vector3 Centre, float Radius)? reach, ref int budget)
    {
        if (reach is not { } loaded
            || HorizontalDistance(directPosition, loaded.Centre) > loaded.Radius
            || HorizontalDistance(directTarget, loaded.Centre) > loaded.Radius)
        {
            DiscardDirectArrival("the streamed collision scene no longer contains the straight run");
            return false;
        }

        // The per-frame question allowance is capped at 320, converted to steps, and reduced by
        // the two extra steps a chain may add. Below one usable step, the straight run is
        // abandoned.
        var allowance = Math.Min(budget, 320) / StepTest.MaxQueriesPerStep - 2;
        if (allowance < 1)
        {
            DiscardDirectArrival("the configured question allowance cannot fit one direct segment");
            return false;
        }

        var remaining = HorizontalDistance(directPosition, directTarget);
        // Each step covers at most 0.2 yalms, and the segment is held to 95% of that reach so
        // rounding in NominalSubSteps stays within the allowance. For example, 10 steps allow a
        // segment of 1.9 yalms.
        var reachable = allowance * 0.2f * 0.95f;
        var fraction = MathF.Min(1f, reachable / remaining);
        var last = fraction >= 1f;
        var next = new Vector3(float.Lerp(directPosition.X, directTarget.X, fraction), directPosition.Y, float.Lerp(directPosition.Z, directTarget.Z, fraction));
        var nominal = ChainCertifier.NominalSubSteps(directPosition, next);
        // The nominal count is checked again against the allowance, because the planned length is
        // only an estimate of what the certifier will subdivide it into.
        if (nominal < 1 || nominal > allowance)
        {
            DiscardDirectArrival("the next direct segment exceeded its question allowance");
            return false;
        }

        var poolStart = stepPool.Count;
        var run = chains.Certify(directPosition, next, grounded, tick, stepPool, nominal + 2);
        budget -= run.QueriesUsed;
        queriesUsed += run.QueriesUsed;
        stepsEvaluated += run.StepsEvaluated;
        if (!run.Certified)
        {
            DiscardDirectArrival($"the straight run stopped at {run.Failure} on " + (run.Blocker.Length > 0 ? run.Blocker : "an unnamed surface"));
            return false;
        }

        directParts.Add((run.End, poolStart, stepPool.Count - poolStart));
        directPosition = run.End;
        if (!last)
        {
            return true;
        }

        if (!IsArrival(run.End))
        {
            DiscardDirectArrival("the straight run ended outside the arrival height or radius");
            return false;
        }

        // The straight-run pieces become a chain of off-lattice nodes under the root (index 0), so
        // Reconstruct can read the steps back in order.
        var parent = 0;
        foreach (var part in directParts)
        {
            nodes.Add(new Node
            {
                Position = part.End, G = HorizontalDistance(origin, part.End), Parent = parent, StepStart = part.Start, StepCount = part.Count,
                OffLattice = true,
            });
            parent = nodes.Count - 1;
        }

        bestNode = parent;
        bestDistance = 0f;
        edgesCertified += directParts.Count;
        directInProgress = false;
        log.Line($"[route direct] certified arrival in {stepPool.Count - directPoolStart} steps " +
                 $"across {directParts.Count} slices");
        // insistOn is passed so Finish ends at the last direct node rather than running
        // ChooseStop.
        Finish(RouteOutcome.Arrived, $"a straight route to {goalName} was certified against the game's collision", parent);
        return true;
    }

    private void DiscardDirectArrival(string reason)
    {
        // Everything from where the run began is removed. No lattice node exists yet while the run
        // is in progress, so nothing else owns those steps.
        stepPool.RemoveRange(directPoolStart, stepPool.Count - directPoolStart);
        directParts.Clear();
        directInProgress = false;
        log.Line($"[route direct] {reason}; using the lattice");
    }

    private void Reset()
    {
        nodes.Clear();
        cells.Clear();
        open.Clear();
        stepPool.Clear();
        directParts.Clear();
        rejections.Clear();
        boundaryExamples.Clear();
        reasons.Clear();
        searchRadius = 0f;
        horizontalArrival = false;
        blockers.Clear();
        minI = maxI = minJ = maxJ = 0;
        state = RouteSearchState.Idle;
        result = null;
        pauseReason = string.Empty;
        expanding = -1;
        nextNeighbour = 0;
        preciseArrivalAttempted = false;
        preciseArrivalRefusals = 0;
        preciseEndpointRequired = false;
        checkpointEndpoint = false;
        directAttempted = false;
        directInProgress = false;
        directPosition = default;
        directTarget = default;
        directPoolStart = 0;
        grounded = false;
        bestNode = 0;
        slicesEndedOnClock = 0;
        slicesEndedOnBudget = 0;
        slicesEndedOnBoth = 0;
        slicesStoodAside = 0;
        besideRejectedOnHeight = 0;
        smallestRejectedHeightGap = float.PositiveInfinity;
        bestDistance = float.MaxValue;
        touchedRadiusCeiling = false;
        refusals = 0;
        indeterminate = 0;
        conditionalDrops = 0;
        carriedQueries = 0;
        frontierNode = -1;
        frontierDistance = float.MaxValue;
        sliceClock = null;
        nodesExpanded = 0;
        edgesCertified = 0;
        edgesRejected = 0;
        stepsEvaluated = 0;
        queriesUsed = 0L;
        slices = 0;
        milliseconds = 0d;
        merges = 0;
        largestMerged = 0f;
    }

    private static long CellKey(int i, int j)
    {
        // The i index goes in the high 32 bits and j, reinterpreted as unsigned, in the low 32, so
        // negative j values do not sign-extend over i. For example, (0, -1) keys to
        // 0x00000000FFFFFFFF and (-1, 0) keys to 0xFFFFFFFF00000000.
        return ((long)i << 32) | (uint)j;
    }

    private static readonly (int, int)[] Neighbours =
    {
        (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1),
    };

    /// <summary>
    /// The steps that reached a node are its StepCount entries from StepStart in stepPool. Parent
    /// indexes into nodes, and -1 marks the root.
    /// </summary>
    private sealed class Node
    {
        public int I;
        public int J;
        public Vector3 Position;
        public float G;
        public float F;
        public int Parent;
        public int StepStart;
        public int StepCount;
        public bool Closed;
        public bool Conditional;
        public bool OffLattice;
    }
}

/// <summary>What it cost, for telling the two things here worth telling apart.</summary>
public sealed record RouteStats(int Nodes, int VisitesRecorded, int Certified, int Rejected, int Indeterminate, int Steps, long CollisionQueries,
    int Slices, double Milliseconds, int Merges, float LargestMerge);
