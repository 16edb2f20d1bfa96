/*
 * Plans a walking route from the player's position to a destination, as a best-first search that
 * runs in time slices over movement steps checked against the game's collision. Begin checks the
 * arrival settings, lays a lattice whose first axis points at the destination, probes the ground
 * at the start and at the goal, and seeds the open queue with the start. Advance is then called
 * once per frame with live query and millisecond budgets. It first tries a straight run to the
 * goal, then expands lattice neighbours, off-lattice finishes into the arrival area and
 * conditional drops. Every certified edge appends its steps to one shared step pool and adds a
 * node that records its parent and its range in that pool. Finish picks an end node, rebuilds the
 * step chain by following parents, audits it and publishes Result, and Reset clears the state so
 * the next Begin starts afresh.
 */
using System.Diagnostics;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using ColliderType = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType;
using Framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework;

namespace XivAccess.World;

// The route search proper. A node enters the graph only if the exact
// trajectory that reaches it was certified, so every node is reachable from
// the start.
//
// NODE MERGING. Positions are keyed to a horizontal lattice cell rather than
// searched as an unbounded graph, and a cell keeps every height at which a
// certified path arrives, merging only arrivals within the configured height.
//
// LEAVING THE LATTICE. Where the nearest lattice point lies outside the
// arrival area, the final step is certified from a reached position into the
// arrival area itself. That step exists in no lattice cell.
//
// DROPS. A failed step whose proposed support lies below the step threshold is
// admitted only as the conditional Drop kind, whose landing must be checked
// while it is walked rather than at planning.
//
// LIVE BUDGETS. The caller's numbers are read fresh every slice rather than
// captured when the search begins.
internal sealed class RouteSearch(ChainCertifier chains, SupportQuery support, Configuration config,
    Journal log, IObjectTable objects, ZoneSketch sketch)
{
    private readonly ChainCertifier chains = chains;
    private readonly SupportQuery support = support;
    private readonly Configuration config = config;
    private readonly Journal log = log;
    private readonly IObjectTable objects = objects;
    private readonly ZoneSketch sketch = sketch;

    /// <summary>
    /// Caps how many candidate nodes ChooseStop checks for an interactable or a terrain signal.
    /// Once the cap is reached, nearer candidates are skipped and the search is reported as
    /// truncated.
    /// </summary>
    private const int StopSignalLimit = 512;

    /// <summary>
    /// Begin calls Reset, which sets Idle, and only a Begin that passes every check sets Running.
    /// Finish sets Finished, so a refused Begin leaves the search Idle with Result null.
    /// </summary>
    public RouteSearchState State { get; private set; } = RouteSearchState.Idle;

    /// <summary>The best route found, or null until one has finished.</summary>
    public Route? Result { get; private set; }

    public string GoalName => goalName;

    /// <summary>What the ground under the destination itself turned out to be.</summary>
    public string GoalGround => goalGround;

    /// <summary>
    /// The remaining-to-arrival figure at the start, measured by RemainingToArrival and set once in
    /// Begin, so progress can be judged against BestDistance.
    /// </summary>
    public float StartDistance { get; private set; }

    /// <summary>
    /// The smallest remaining-to-arrival that any node has reached. Reset sets it to float.MaxValue
    /// and a certified straight run sets it to 0.
    /// </summary>
    public float BestDistance => bestDistance;

    public int NodesExpanded => nodesExpanded;

    /// <summary>
    /// Includes the start and goal support probes made in Begin, not only the queries spent on
    /// edges.
    /// </summary>
    public long QueriesSpent => queriesUsed;

    /// <summary>
    /// The rejected count covers only failed lattice-neighbour edges. Failed precise finishes and
    /// failed straight runs are not counted here.
    /// </summary>
    public (int, int) Edges => (edgesCertified, edgesRejected);

    /// <summary>
    /// A node's index is its identity: parent links, open-queue entries and cell lists all refer to
    /// it. Nodes are therefore only ever appended during a search, and superseded ones are marked
    /// Closed instead of being removed.
    /// </summary>
    private readonly List<Node> nodes = [];
    /// <summary>
    /// Keyed by CellKey. A cell can hold several heights, conditional and unconditional variants,
    /// and drop landings, which are filed under their parent's cell. Precise-finish nodes and
    /// straight-run nodes are never added here, so FindNode never merges with them.
    /// </summary>
    private readonly Dictionary<long, List<int>> cells = [];
    /// <summary>
    /// Prioritised by F. Stale entries are tolerated: a superseded or already expanded node stays
    /// queued, and TakeNextNode skips it because it is Closed.
    /// </summary>
    private readonly PriorityQueue<int, float> open = new();

    /// <summary>
    /// Holds the certified steps of every edge. Each node owns the contiguous range from StepStart
    /// for StepCount entries. When a run is discarded, its steps are cut off the end of the pool so
    /// that later ranges stay contiguous.
    /// </summary>
    private readonly List<RouteStep> stepPool = [];
    /// <summary>
    /// One entry per certified segment of the straight run, giving its end and its pool range. They
    /// become a chain of nodes only if the whole run arrives.
    /// </summary>
    private readonly List<(Vector3 Position, int Start, int Count)> directParts = [];
    private readonly Dictionary<StepVerdict, int> rejections = [];
    /// <summary>
    /// Keyed by ReasonKey, so failure messages that differ only in their numbers share one entry.
    /// Each entry keeps the first message as its sample, together with that message's verdict.
    /// </summary>
    private readonly Dictionary<string, (int Count, string Sample, StepVerdict Verdict)> reasons = [];
    private readonly Dictionary<string, int> blockers = [];
    /// <summary>
    /// Holds at most six failed steps per verdict, those whose target lay nearest the arrival area,
    /// for the progress and boundary logs.
    /// </summary>
    private readonly List<BoundaryExample> boundaryExamples = [];
    /// <summary>
    /// One failed step as the logs report it. The blocker fields are filled only for Obstructed
    /// failures.
    /// </summary>
    private readonly record struct BoundaryExample(
        StepVerdict Verdict, Vector3 From, Vector3 Towards, bool HasSupport,
        Vector3 Support, string Mesh, float Remaining,
        ulong BlockerLayoutId = 0, ColliderType? BlockerType = null);
    /// <summary>
    /// Non-empty only while the most recent Advance stood aside for a slow frame. Status shows it
    /// as the pause reason.
    /// </summary>
    private string pauseReason = string.Empty;
    private string goalName = string.Empty;
    private string goalKey = string.Empty;
    private string goalGround = string.Empty;

    /// <summary>
    /// Counts interactables that were close enough across in BesideSomething but too far up or
    /// down. It is used only in ChooseStop's diagnostic line.
    /// </summary>
    private int besideRejectedOnHeight;
    private float smallestRejectedHeightGap;
    /// <summary>
    /// Lattice bounds of the nodes that lattice moves have reached, used by Extent. They start at 0
    /// because the start node sits in cell (0, 0).
    /// </summary>
    private int minI;
    private int maxI;
    private int minJ;
    private int maxJ;
    /// <summary>
    /// The zone at Begin. Advance abandons the search as WrongTerritory once the zone reported to
    /// it differs.
    /// </summary>
    private uint territory;
    /// <summary>
    /// Both the player's start and lattice point (0, 0). The lattice and the search radius are laid
    /// out from it.
    /// </summary>
    private Vector3 origin;
    private Vector3 goal;
    /// <summary>
    /// The arrival area used by IsArrival. heightThreshold bounds how far the goal may sit above a
    /// position and lowerThreshold how far it may sit below.
    /// </summary>
    private float arrivalRadius;
    private float heightThreshold;
    private float lowerThreshold;
    private bool horizontalArrival;
    /// <summary>
    /// Stamped on the Route. Reset leaves it alone, so it keeps increasing across searches, and
    /// Begin increments it even when a later check refuses the search.
    /// </summary>
    private long generation;
    private float spacing;
    private Vector3 basisU;
    private Vector3 basisV;
    /// <summary>
    /// Nominal sub-step counts for a straight and a diagonal lattice move, fixed in Begin. The
    /// diagonal figure sizes the up-front budget check.
    /// </summary>
    private int cardinalSubSteps;
    private int diagonalSubSteps;

    // The placement the search settled for its goal. Zero is never used as a
    // sentinel.
    private long choiceEpoch = -1;
    // The node being expanded and the next neighbour to try within it, so that
    // expansion resumes across slices.
    private int expanding = -1;
    /// <summary>
    /// An index into Neighbours. A value equal to Neighbours.Length selects the extra (0, 0) move
    /// that an off-lattice node uses to step onto its own cell's lattice point.
    /// </summary>
    private int nextNeighbour = 0;
    // Whether the finish into the arrival area has been tried for the node
    // being expanded.
    private bool preciseArrivalAttempted;
    /// <summary>
    /// Counts failed precise finishes, used only to limit their debug lines to eight.
    /// </summary>
    private int preciseArrivalRefusals;
    // Whether a final off-lattice edge must certify for this destination. It
    // is decided once, at Begin, from whether the nearest lattice point lies
    // inside the destination's arrival area.
    private bool preciseEndpointRequired;
    // A checkpoint's straight run aims at the point itself rather than inside
    // its arrival area.
    private bool checkpointEndpoint;
    /// <summary>
    /// Ensures the straight run is started at most once per search, on the first slice that is not
    /// stood aside.
    /// </summary>
    private bool directAttempted;
    private bool directInProgress;
    /// <summary>
    /// The end of the last certified segment of the straight run. The next segment starts here, at
    /// this height.
    /// </summary>
    private Vector3 directPosition;
    private Vector3 directTarget;
    /// <summary>
    /// Where the straight run's steps begin in the pool. Nothing else appends to the pool while the
    /// run is in progress, so everything from here on belongs to it.
    /// </summary>
    private int directPoolStart;
    /// <summary>
    /// The frame tick that is passed to Certify and stamped on drop steps. Begin sets it and each
    /// Advance refreshes it.
    /// </summary>
    private long tick;
    /// <summary>
    /// The timestamp at the end of Begin. RouteMaxSeconds is measured from it, so frames spent
    /// standing aside count too.
    /// </summary>
    private long startedAt;
    /// <summary>
    /// The start probe's queries, which are deducted once from the first working slice's budget.
    /// The goal probe is counted in the total but is not carried into any slice.
    /// </summary>
    private int carriedQueries;
    /// <summary>
    /// False after Reset and true from the first working slice on. It is passed to every Certify
    /// call.
    /// </summary>
    private bool grounded;
    private int bestNode;
    private float bestDistance;
    /// <summary>
    /// Set when a lattice target lies beyond searchRadius. It changes which limit the finishing
    /// messages name.
    /// </summary>
    private bool touchedRadiusCeiling;
    /// <summary>
    /// Counts steps that could not be judged (an Unknown verdict) and moves whose worst-case cost
    /// exceeds the configured budget. Any such count turns a LimitReached or NoCertifiedRoute
    /// outcome into Refused.
    /// </summary>
    private int refusals;
    /// <summary>
    /// Counts RaiseNotEstablished failures, meaning moves that were neither certified nor ruled
    /// out.
    /// </summary>
    private int indeterminate;
    private int conditionalDrops;
    /// <summary>
    /// The horizontal range from origin that lattice targets may reach. It is never smaller than
    /// the configured range.
    /// </summary>
    private float searchRadius;
    /// <summary>
    /// How close, horizontally, the frontier node is to the goal. It starts at float.MaxValue so
    /// the first node that hits the streaming edge takes the role.
    /// </summary>
    private float frontierDistance;
    // The node whose streamed ground came closest to the destination, for
    // `FinishExhausted` to send the player walking.
    private int frontierNode = -1;
    /// <summary>
    /// Non-null only during a working slice. If Finish runs mid-slice it adds the slice time and
    /// clears this, so Advance does not add the same time again.
    /// </summary>
    private Stopwatch? sliceClock;
    private int nodesExpanded;
    private int edgesCertified;
    private int edgesRejected;
    private int stepsEvaluated;
    private long queriesUsed;
    private int slices;
    private double milliseconds;
    private int merges;
    private float largestMerged;
    // Why each slice stopped, counted rather than remembered.
    private int slicesEndedOnClock;
    private int slicesEndedOnBudget;
    private int slicesEndedOnBoth;
    private int slicesStoodAside;

    /// <summary>
    /// Writes a developer-only snapshot of a running search: the nearest certified point, the
    /// explored extent, the streaming sphere, the frontier, the four boundary examples nearest
    /// arrival, and the three most common refusals and blockers. It reads nodes[bestNode], which is
    /// safe to index only because Running is set after Begin has added the start node.
    /// </summary>
    public void LogProgressBoundary()
    {
        if (!Journal.Developer || State != RouteSearchState.Running) return;
        var nearest = nodes[bestNode].Position;
        var (along, across) = Extent;
        var reach = StreamingReach();
        var streaming = reach is { } loaded
            ? $"streaming centre ({loaded.Centre.X:F1}, {loaded.Centre.Y:F1}, {loaded.Centre.Z:F1}) " +
              $"radius {loaded.Radius:F1}; "
            : "streaming reach unavailable; ";
        log.Debug($"[route progress] nearest certified point ({nearest.X:F2}, {nearest.Y:F2}, {nearest.Z:F2}), " +
            $"{bestDistance:F1} yalms to arrival; explored {along:F1} by {across:F1} yalms; open entries {open.Count}; " +
            streaming +
            (frontierNode >= 0 ? $"loaded frontier nearest {frontierDistance:F1} yalms from goal" : "loaded frontier not yet reached"));
        foreach (var example in boundaryExamples.OrderBy(entry => entry.Remaining).Take(4))
            log.Debug($"[route progress boundary] {example.Verdict}: from " +
                $"({example.From.X:F2}, {example.From.Y:F2}, {example.From.Z:F2}) toward " +
                $"({example.Towards.X:F2}, {example.Towards.Y:F2}, {example.Towards.Z:F2}); " +
                $"{example.Remaining:F1} yalms to arrival, mesh {example.Mesh}");
        foreach (var (verdict, count) in rejections.OrderByDescending(entry => entry.Value).Take(3))
            log.Debug($"[route progress refusal] {verdict}: {count}");
        foreach (var (blocker, count) in blockers.OrderByDescending(entry => entry.Value).Take(3))
            log.Debug($"[route progress blocker] {blocker}: {count}");
    }

    public string Status
    {
        get
        {
            // The Finished arm reports Result's outcome and reason, which Finish may already have
            // rewritten to Refused.
            return State switch
            {
                RouteSearchState.Idle => "no route has been asked for",
                RouteSearchState.Running => pauseReason.Length > 0
                    ? $"working out a route to {goalName}, paused because {pauseReason} " +
                      $"({nodesExpanded} places examined so far)"
                    : $"working out a route to {goalName}: {nodesExpanded} places examined, {edgesCertified} moves certified, " +
                      $"{queriesUsed} collision questions asked",
                _ => Result is null
                    ? "a route finished but its result went missing, which is a bug"
                    : $"{Result.Outcome}: {Result.Reason}",
            };
        }
    }

    /// <summary>
    /// Begins a search.
    /// <paramref name="finalArrival" />, when given, is the arrival area the
    /// final leg ends at and overrides the checkpoint figures.
    /// </summary>
    /// <param name="start">The player's position.</param>
    /// <param name="destination">Where the route should lead.</param>
    /// <returns>
    /// Empty if the search could begin; otherwise what stopped it.
    /// </returns>
    public string Begin(Vector3 start, Vector3 destination, string destinationName,
        string destinationKey, long choiceEpoch, uint currentTerritory, long currentTick,
        float? checkpointRadius = null, float? checkpointHeight = null, ArrivalArea? finalArrival = null)
    {
        // Resetting first means that a Begin refused by any check below leaves an Idle search with
        // no Result, whatever the previous search left.
        Reset();
        territory = currentTerritory;
        origin = start;
        goal = destination;
        // Set whenever a checkpoint radius is passed, even if finalArrival overrides the figures.
        // It makes the straight run aim at the goal point itself instead of just inside its
        // arrival area.
        checkpointEndpoint = checkpointRadius is not null;
        // Each figure is taken from finalArrival first, then from the checkpoint figures, then
        // from configuration. For example, checkpointRadius 2 with no finalArrival gives a 2-yalm
        // radius. A single checkpointHeight sets both the upper and the lower height limit.
        arrivalRadius = finalArrival?.Radius ?? checkpointRadius ?? config.ArrivalRadius;
        heightThreshold = finalArrival?.Above ?? checkpointHeight ?? config.HeightThreshold;
        lowerThreshold = finalArrival?.Below ?? checkpointHeight ?? config.HeightThreshold;
        horizontalArrival = finalArrival?.HorizontalOnly ?? false;
        // Every figure must be finite and positive. IsArrival, Heuristic and PreciseArrivalTarget
        // compare against them, and a NaN or zero figure would make arrival never true or make the
        // comparisons meaningless.
        if (!float.IsFinite(arrivalRadius) || arrivalRadius <= 0 ||
            !float.IsFinite(heightThreshold) || heightThreshold <= 0 ||
            !float.IsFinite(lowerThreshold) || lowerThreshold <= 0)
            return "the route arrival settings are invalid";
        goalName = destinationName;
        goalKey = destinationKey;
        this.choiceEpoch = choiceEpoch;
        generation++;
        tick = currentTick;
        spacing = config.RouteLattice;
        // A zero, negative or non-finite spacing cannot make a lattice.
        if (!float.IsFinite(spacing) || spacing < 0.01f)
            return $"the route lattice spacing is {spacing}, which is not a usable distance";
        // Checked before the destination is used to build the lattice axes and the search radius.
        if (!float.IsFinite(destination.X) || !float.IsFinite(destination.Y) || !float.IsFinite(destination.Z))
            return "the destination position is not a finite point";
        // The walking axes are derived from the destination, so U points at it.
        var horizontal = new Vector3(destination.X - start.X, 0, destination.Z - start.Z);
        // This is zero when the start lies straight above or below the goal, and the fallback
        // below then uses the X axis for U.
        var distanceToGoal = horizontal.Length();
        basisU = distanceToGoal > 0 ? horizontal / distanceToGoal : new Vector3(1, 0, 0);
        // A non-finite start makes the division produce NaN. Falling back to the X axis keeps the
        // lattice usable in that case.
        if (!float.IsFinite(basisU.X) || !float.IsFinite(basisU.Z))
            basisU = new Vector3(1, 0, 0);
        // V is U turned a quarter turn, so the pair is orthonormal as well.
        basisV = new Vector3(-basisU.Z, 0, basisU.X);
        // The range is raised just enough to contain the arrival area. For example, a configured
        // range of 100, a goal 130 yalms away and a 3-yalm radius give 133.
        searchRadius = MathF.Max(config.RouteMaxRadius, distanceToGoal + arrivalRadius);
        if (searchRadius > config.RouteMaxRadius)
            log.Debug($"[route] the destination is {distanceToGoal:F1} yalms away and the search range is set to " +
                $"{config.RouteMaxRadius:F0}, so the range would have excluded the destination itself. " +
                $"Raised to {searchRadius:F1} for this search — enough to contain it and no more. " +
                "Raise `routerange` if a route needs to go wide of it");
        // Projects the goal onto the lattice axes in cell units. For example, a goal 10.4 yalms
        // along U with 1-yalm spacing gives I 10.4 and J 0. That rounds to cell (10, 0), whose
        // lattice point lies 0.4 yalms from the goal.
        var relative = goal - origin;
        var destinationI = (relative.X * basisU.X + relative.Z * basisU.Z) / spacing;
        var destinationJ = (relative.X * basisV.X + relative.Z * basisV.Z) / spacing;
        // The int range is checked before the casts below, because casting a float beyond that
        // range gives no meaningful cell.
        if (!float.IsFinite(destinationI) || !float.IsFinite(destinationJ) ||
            MathF.Abs(destinationI) > int.MaxValue || MathF.Abs(destinationJ) > int.MaxValue)
            return "the destination could not be placed on the search lattice at all";
        var nearestPointDistance = HorizontalDistance(
            LatticePoint((int)MathF.Round(destinationI), (int)MathF.Round(destinationJ)), goal);
        // This is decided once for the whole search. For example, with 2-yalm spacing and a
        // 0.5-yalm radius, a nearest point 0.8 yalms from the goal means no lattice node can
        // arrive, so PreciseArrivalTarget is switched on.
        preciseEndpointRequired = nearestPointDistance > arrivalRadius;
        if (preciseEndpointRequired)
            log.Debug($"[route] the nearest {spacing:F2}-yalm lattice point is {nearestPointDistance:F2} yalms from {destinationName}, outside its " +
                $"{arrivalRadius:F2}-yalm arrival area; a live-certified off-lattice finish is required");
        if (IsArrival(start))
            return $"you are already within reach of {destinationName}, so there is nothing to route";
        // Every edge starts from certified support, so the start must have valid support. The
        // queries spent here count in the total and are carried into the first slice.
        var startSupport = support.Evaluate(start);
        queriesUsed += startSupport.QueriesUsed;
        carriedQueries = startSupport.QueriesUsed;
        // HasSupport false means nothing could be certified underfoot. Support that is found but
        // fails validity is reported with its slope instead.
        if (!startSupport.HasValidSupport)
        {
            if (!startSupport.HasSupport)
                return $"where you are standing has no certifiable support ({startSupport.Refusal}), so no step from here can be judged";
            return "the surface you are standing on does not pass the game's own support test at " +
                $"{MovementRules.SlopeDegrees(startSupport.Selected.Surface.SupportNormal):F1} degrees, so no " +
                "step from here can be judged";
        }
        var surface = startSupport.Selected.Surface;
        log.Debug($"[route] start support at ({start.X:F2}, {start.Y:F2}, {start.Z:F2}): " +
            $"height {startSupport.Height:F2}, collider {surface.Type?.ToString() ?? "unknown"}, " +
            $"layout 0x{surface.LayoutObjectId:X}, mesh {surface.MeshPath ?? "(none)"}");
        // The full geometry dump is written only for mesh colliders that have a path. The R format
        // writes floats that round-trip exactly.
        if (surface.Type == ColliderType.Mesh && surface.MeshPath is { Length: > 0 })
        {
            var w = surface.MeshWorld;
            log.Debug($"[route geometry] path {surface.MeshPath}; " +
                $"triangle ({surface.V1.X:R},{surface.V1.Y:R},{surface.V1.Z:R}) ({surface.V2.X:R},{surface.V2.Y:R},{surface.V2.Z:R}) ({surface.V3.X:R},{surface.V3.Y:R},{surface.V3.Z:R}); " +
                $"matrix rows ({w.M11:R},{w.M12:R},{w.M13:R}) ({w.M21:R},{w.M22:R},{w.M23:R}) ({w.M31:R},{w.M32:R},{w.M33:R}) ({w.M41:R},{w.M42:R},{w.M43:R}); " +
                $"material 0x{surface.Material:X16}; " +
                $"world bounds ({surface.MeshWorldBounds.Min.X:R},{surface.MeshWorldBounds.Min.Y:R},{surface.MeshWorldBounds.Min.Z:R}) " +
                $"to ({surface.MeshWorldBounds.Max.X:R},{surface.MeshWorldBounds.Max.Y:R},{surface.MeshWorldBounds.Max.Z:R})");
        }
        // NominalFor divides a length by the maximum step length, rounds up and returns at least
        // 1. For example, with a 1-yalm lattice and a 0.5-yalm step limit, the diagonal of about
        // 1.414 yalms gives 3.
        cardinalSubSteps = NominalFor(spacing);
        diagonalSubSteps = NominalFor(spacing * MathF.Sqrt(2));
        // The worst diagonal move, plus the certifier's extra sub-steps, times the queries per
        // step. If the configured per-slice budget is smaller, no diagonal move could ever fit in
        // one slice, so the search is refused before it starts.
        var worstEdgeQueries = (diagonalSubSteps + ChainCertifier.MaxExtraSubSteps) * StepTest.MaxQueriesPerStep;
        if (config.RouteQueryBudget < worstEdgeQueries)
            return $"one move on a {spacing:F2} yalm lattice can cost {worstEdgeQueries} collision questions " +
                $"and the budget is {config.RouteQueryBudget} a frame, so the search could never " +
                "finish a single move. Raise routebudget or lower routelattice";
        // The root node: Parent -1 stops Reconstruct, and its position is the start itself, which
        // is also lattice point (0, 0).
        var initial = new Node { I = 0, J = 0, Position = start, G = 0, F = Heuristic(start), Parent = -1 };
        nodes.Add(initial);
        cells[CellKey(0, 0)] = [0];
        open.Enqueue(0, initial.F);
        bestNode = 0;
        slicesEndedOnClock = 0;
        slicesEndedOnBudget = 0;
        slicesEndedOnBoth = 0;
        slicesStoodAside = 0;
        besideRejectedOnHeight = 0;
        smallestRejectedHeightGap = float.PositiveInfinity;
        // Uses the same measure as Consider, so any later node that improves on it becomes
        // bestNode.
        bestDistance = RemainingToArrival(start);
        StartDistance = bestDistance;

        // An unreachable destination almost always means the player never
        // streamed geometry there, and that is worth saying at once rather than
        // inferring from a "no route" later.
        var goalSupport = support.Evaluate(destination);
        // The goal probe only decides the message in goalGround; the search does not depend on it.
        // The three branches are no support, support that fails the slope test, and walkable
        // ground.
        if (!goalSupport.HasSupport)
        {
            var reach = StreamingReach();
            // The horizontal distance from the streaming centre to the destination. It is NaN when
            // the reach is unknown, and the short-circuit below then falls through to the generic
            // message.
            var beyond = reach is null ? float.NaN
                : ClientGeometry.Length(new Vector3(destination.X - reach.Value.Centre.X, 0, destination.Z - reach.Value.Centre.Z));
            goalGround = reach is not null && beyond > reach.Value.Radius
                ? $"it is {beyond:F0} yalms out, past the {reach.Value.Radius:F0} the game keeps collision loaded " +
                    "for, so nothing can be said about the ground there until you are nearer"
                : "nothing at all is under it within reach of a support probe";
        }
        else if (!goalSupport.Selected.SlopeValid)
        {
            // The ground is there, it just is not a floor, so there is nowhere
            // to stand on it.
            goalGround = "what is under it is not a floor - the surface it found at " +
                $"{goalSupport.Height:F1} fails the slope test";
        }
        else
        {
            // Positive when the marker sits above the ground. For example, a marker at 12 over
            // ground at 10 gives 2, which is outside the band when heightThreshold is 1.5.
            var below = destination.Y - goalSupport.Height;
            var goalSurface = goalSupport.Selected.Surface;
            log.Debug($"[route] goal support at ({destination.X:F2}, {destination.Y:F2}, {destination.Z:F2}): " +
                $"height {goalSupport.Height:F2}, collider {goalSurface.Type?.ToString() ?? "unknown"}, " +
                $"layout 0x{goalSurface.LayoutObjectId:X}, mesh {goalSurface.MeshPath ?? "(none)"}");
            // For a horizontal-only arrival the height of the ground does not matter, so no ground
            // note is given.
            goalGround = horizontalArrival ? string.Empty
                : below <= heightThreshold && below >= -lowerThreshold
                    ? $"there is walkable ground under it at {goalSupport.Height:F1}, {below:F1} below the marker"
                    : $"the nearest walkable ground under it is at {goalSupport.Height:F1}, which is {below:F1} " +
                      $"below the marker - outside the {lowerThreshold:F1} below / {heightThreshold:F1} above arrival band that counts as " +
                      "the same place, so no standable point there can ever count as arriving";
        }
        queriesUsed += goalSupport.QueriesUsed;

        // Taken last, so the RouteMaxSeconds limit measures search time and not Begin's own
        // probes.
        startedAt = Stopwatch.GetTimestamp();
        // Running before the first slice, so the panel has something to follow
        // from the moment the player asks for a route.
        State = RouteSearchState.Running;
        return string.Empty;
    }

    /// <summary>
    /// Does nothing unless a search is running. It ends the search at bestNode without calling
    /// ChooseStop, and Finish may still turn the outcome into Refused.
    /// </summary>
    public void Cancel(string why)
    {
        if (State != RouteSearchState.Running) return;
        Finish(RouteOutcome.LimitReached, why, bestNode);
    }

    public void Advance(long currentTick, uint currentTerritory, TimeSpan lastFramePeriod,
        int queryBudget, double millisecondBudget)
    {
        // Does nothing when idle or finished, so callers may call it every frame.
        if (State != RouteSearchState.Running) return;
        tick = currentTick;

        var elapsed = (Stopwatch.GetTimestamp() - startedAt) / (double)Stopwatch.Frequency;
        // The wall-clock limit is checked before the zone and busy-frame checks, so even a search
        // that keeps standing aside gives up in time.
        if (elapsed >= config.RouteMaxSeconds)
        {
            var radiusNote = touchedRadiusCeiling
                ? $" It was also pruning at its {searchRadius:F0} yalm range ceiling, which is the more " +
                  "actionable of the two - raise `routerange` before raising `routeseconds`."
                : string.Empty;
            Finish(RouteOutcome.LimitReached,
                $"the search gave up after {elapsed:F0} seconds without finding a way through. That is a " +
                "limit of ours and not a statement that there is no way there — and it is a defect to fix rather than a ceiling to raise, so the journal above says how far it actually got." +
                radiusNote);
            return;
        }
        if (currentTerritory != territory)
        {
            Finish(RouteOutcome.WrongTerritory, "the zone changed while the route was being worked out, so it was abandoned");
            return;
        }
        // A busy frame skips the whole slice and its budget is not carried over. It is counted for
        // the pacing summary. A setting of zero or less disables the check.
        if (config.RouteBusyFrameMs > 0 && lastFramePeriod.TotalMilliseconds > config.RouteBusyFrameMs)
        {
            pauseReason = $"the game's last frame took {lastFramePeriod.TotalMilliseconds:F1} ms, " +
                $"over the {config.RouteBusyFrameMs:F1} ms at which the search stands aside";
            slicesStoodAside++;
            return;
        }

        grounded = true;
        pauseReason = string.Empty;
        slices++;
        var clock = Stopwatch.StartNew();
        sliceClock = clock;
        // The caller's budget is read fresh for each slice. For example, a 300-query budget with a
        // 12-query start probe leaves 288 for the first slice and the full 300 afterwards.
        var budget = queryBudget - carriedQueries;
        carriedQueries = 0;
        // Read once per slice. When the reach is null, streaming limits are not applied to lattice
        // moves and the straight run is never started.
        var reach = StreamingReach();
        if (!directAttempted)
        {
            directAttempted = true;
            StartDirectArrival(reach);
        }
        // While the straight run continues, one segment is certified and the slice ends. A false
        // return means the run was discarded, and lattice work goes on in this same slice with the
        // budget that is left.
        if (directInProgress && ContinueDirectArrival(reach, ref budget))
            return;

        while (State == RouteSearchState.Running)
        {
            // A slice is counted as ending on both limits when the next edge would not have fitted
            // the remaining budget either.
            if (clock.Elapsed.TotalMilliseconds >= millisecondBudget)
            {
                if (expanding >= 0 && budget < WorstEdgeCost(expanding, nextNeighbour))
                    slicesEndedOnBoth++;
                else
                    slicesEndedOnClock++;
                break;
            }
            // A new node is taken only when none is part-way through expansion. The node ceiling
            // is checked here, so a node that has started expanding always finishes.
            if (expanding < 0)
            {
                if (nodesExpanded >= config.RouteMaxNodes)
                {
                    Finish(RouteOutcome.LimitReached,
                        $"the search stopped at its ceiling of {config.RouteMaxNodes} places examined. " +
                        "That is a limit of ours, not a statement that there is no way there" +
                        (touchedRadiusCeiling ? $", and it was also pruning at its {searchRadius:F0} yalm range ceiling" : string.Empty));
                    break;
                }
                if (!TakeNextNode())
                {
                    FinishExhausted();
                    break;
                }
                // Arrival is tested when a node is dequeued, not when it is found, so the arriving
                // node chosen is the one with the lowest priority still in the queue.
                if (IsArrival(nodes[expanding].Position))
                {
                    var conditional = nodes[expanding].Conditional;
                    Finish(conditional ? RouteOutcome.ArrivedConditional : RouteOutcome.Arrived,
                        conditional
                            ? "a complete plan to " + goalName + " includes a drop whose actual landing must be checked while you move"
                            : "a route to " + goalName + " was certified one step at a time against the game's own collision",
                        expanding);
                    break;
                }
            }
            // Tried once per node, before its neighbours, and only when PreciseArrivalTarget
            // returns a target.
            if (!preciseArrivalAttempted && PreciseArrivalTarget(nodes[expanding].Position) is { } target)
            {
                var nominal = ChainCertifier.NominalSubSteps(nodes[expanding].Position, target);
                // A nominal count below 1 means the move cannot be measured, so its cost becomes
                // int.MaxValue and it falls into the refusal branch.
                var cost = nominal < 1 ? int.MaxValue : (nominal + ChainCertifier.MaxExtraSubSteps) * StepTest.MaxQueriesPerStep;
                // A cost above the configured allowance could never fit in any slice. It is marked
                // attempted and counted as a refusal so that it is not retried.
                if (cost > config.RouteQueryBudget)
                {
                    preciseArrivalAttempted = true;
                    refusals++;
                    if (refusals <= 8)
                        log.Line($"[route] precise finish needs {cost} collision " +
                            $"questions from this reached position, over the {config.RouteQueryBudget}-question allowance");
                }
                else
                {
                    // This slice cannot pay for it, but the attempt is left unmarked so the next
                    // slice retries the same node.
                    if (budget < cost)
                    {
                        slicesEndedOnBudget++;
                        break;
                    }
                    preciseArrivalAttempted = true;
                    var used = CertifyPreciseArrival(expanding, target, nominal, reach);
                    budget -= used;
                    queriesUsed += used;
                }
            }
            var worst = WorstEdgeCost(expanding, nextNeighbour);
            // A worst case above the configured allowance is refused without spending a query, and
            // the neighbour index still advances. WorstEdgeCost returns int.MaxValue for a move it
            // cannot measure, so such moves count as refusals here.
            if (worst > config.RouteQueryBudget)
            {
                refusals++;
                if (refusals <= 8)
                    log.Line($"[route] move refused without a query: from this exact position " +
                        $"it needs {worst} collision questions, but routebudget is {config.RouteQueryBudget}");
            }
            else
            {
                // The slice ends with nextNeighbour unchanged, so the same move is tried first in
                // the next slice.
                if (budget < worst)
                {
                    slicesEndedOnBudget++;
                    break;
                }
                var spent = ExpandNeighbour(expanding, nextNeighbour, reach);
                budget -= spent;
                queriesUsed += spent;
            }
            nextNeighbour++;
            // Off-lattice nodes get one extra move, the (0, 0) move onto their own cell's lattice
            // point.
            if (nextNeighbour >= Neighbours.Length + (nodes[expanding].OffLattice ? 1 : 0))
            {
                // A node is closed, and counted as expanded, only after all of its moves have been
                // tried.
                nodes[expanding].Closed = true;
                expanding = -1;
                nextNeighbour = 0;
                nodesExpanded++;
            }
        }

        clock.Stop();
        // Finish clears sliceClock once it has added the slice time, which keeps that time from
        // being added twice.
        if (sliceClock is not null)
            milliseconds += clock.Elapsed.TotalMilliseconds;
        sliceClock = null;
    }

    /// <summary>
    /// Skips queue entries whose node was closed, either as superseded or as already expanded, and
    /// resets the per-node expansion state.
    /// </summary>
    private bool TakeNextNode()
    {
        while (open.TryDequeue(out var index, out _))
        {
            if (nodes[index].Closed) continue;
            expanding = index;
            nextNeighbour = 0;
            preciseArrivalAttempted = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gives a target only from positions outside the arrival radius and within two lattice
    /// spacings of it. The target lies on the horizontal line to the goal, 0.9 of the radius short
    /// of it, at the position's own height. For example, a radius of 1 and a distance of 2.5 give a
    /// fraction of (2.5 − 0.9) / 2.5 = 0.64.
    /// </summary>
    private Vector3? PreciseArrivalTarget(Vector3 from)
    {
        if (!preciseEndpointRequired) return null;
        var distance = HorizontalDistance(from, goal);
        if (!float.IsFinite(distance) || distance <= arrivalRadius || distance > arrivalRadius + 2f * spacing)
            return null;
        var fraction = (distance - arrivalRadius * 0.9f) / distance;
        return new Vector3(float.Lerp(from.X, goal.X, fraction), from.Y, float.Lerp(from.Z, goal.Z, fraction));
    }

    /// <summary>
    /// Certifies the off-lattice final leg. A target outside the streaming reach is skipped at no
    /// cost and is not counted as a refusal. Success requires a certified run whose end passes
    /// IsArrival, so a run that lands at the wrong height also fails. On failure its steps are cut
    /// from the pool and only Unknown and RaiseNotEstablished verdicts are counted.
    /// </summary>
    private int CertifyPreciseArrival(int from, Vector3 target, int nominal, (Vector3 Centre, float Radius)? reach)
    {
        var node = nodes[from];
        if (reach is { } loaded && HorizontalDistance(target, loaded.Centre) > loaded.Radius)
            return 0;
        var poolStart = stepPool.Count;
        var run = chains.Certify(node.Position, target, grounded, tick, stepPool, nominal + ChainCertifier.MaxExtraSubSteps);
        stepsEvaluated += run.StepsEvaluated;
        if (!run.Certified || !IsArrival(run.End))
        {
            stepPool.RemoveRange(poolStart, stepPool.Count - poolStart);
            preciseArrivalRefusals++;
            if (preciseArrivalRefusals <= 8 && Journal.Developer)
                log.Debug($"[route precise] from certified position " +
                    $"({node.Position.X:F2},{node.Position.Y:F2},{node.Position.Z:F2}) " +
                    "to the arrival area failed: " +
                    (!run.Certified
                        ? run.Detail.Length > 0 ? run.Detail : run.Failure.ToString()
                        : "the reached ground is outside the arrival height or radius"));
            if (!run.Certified && run.Failure == StepVerdict.Unknown)
                refusals++;
            if (!run.Certified && run.Failure == StepVerdict.RaiseNotEstablished)
                indeterminate++;
            return run.QueriesUsed;
        }
        // Cost is horizontal distance only. The heuristic is zero inside the arrival radius, so F
        // equals G for this node.
        var cost = node.G + HorizontalDistance(node.Position, run.End);
        var arrived = new Node
        {
            Position = run.End, G = cost, F = cost, Parent = from, StepStart = poolStart,
            StepCount = stepPool.Count - poolStart, OffLattice = true, Conditional = node.Conditional,
        };
        nodes.Add(arrived);
        open.Enqueue(nodes.Count - 1, cost);
        edgesCertified++;
        log.Debug($"[route precise] certified {arrived.StepCount} final movement " +
            $"steps from a reached position to the {arrivalRadius:F2}-yalm arrival area");
        Consider(nodes.Count - 1, run.End);
        return run.QueriesUsed;
    }

    /// <summary>
    /// Tries one move from a node to a lattice point. Targets outside the streaming reach or the
    /// search radius cost nothing and record the frontier or the range ceiling. A failed run feeds
    /// the diagnostics and may yield a conditional drop. A certified run becomes a node unless a
    /// node already in that cell, at the same spot and within the height merge, is at least as
    /// cheap.
    /// </summary>
    private int ExpandNeighbour(int from, int direction, (Vector3 Centre, float Radius)? reach)
    {
        var node = nodes[from];
        // The extra direction, equal to Neighbours.Length, maps to (0, 0), which is the node's own
        // cell.
        var (di, dj) = direction != Neighbours.Length ? Neighbours[direction] : (0, 0);
        var i = node.I + di;
        var j = node.J + dj;
        var target = LatticePoint(i, j);
        if (reach is { } loaded)
        {
            var dx = target.X - loaded.Centre.X;
            var dz = target.Z - loaded.Centre.Z;
            if (dx * dx + dz * dz > loaded.Radius * loaded.Radius)
            {
                // The frontier is the expanding node nearest the goal whose move ran off the
                // loaded scene. FinishExhausted may end the route there.
                var left = HorizontalDistance(node.Position, goal);
                if (left < frontierDistance)
                {
                    frontierDistance = left;
                    frontierNode = from;
                }
                return 0;
            }
        }
        var ox = target.X - origin.X;
        var oz = target.Z - origin.Z;
        if (ox * ox + oz * oz > searchRadius * searchRadius)
        {
            touchedRadiusCeiling = true;
            return 0;
        }
        var nominal = ChainCertifier.NominalSubSteps(node.Position, target);
        // A negative nominal count means the move cannot be measured, so it is skipped without a
        // query.
        if (nominal < 0) return 0;
        var poolStart = stepPool.Count;
        var run = chains.Certify(node.Position, target, grounded, tick, stepPool, nominal + ChainCertifier.MaxExtraSubSteps);
        var spent = run.QueriesUsed;
        stepsEvaluated += run.StepsEvaluated;
        if (!run.Certified)
        {
            edgesRejected++;
            rejections[run.Failure] = rejections.GetValueOrDefault(run.Failure) + 1;
            // Only these four verdicts can describe where the walkable region ends, so only they
            // are kept as boundary examples.
            if (run.Failure is StepVerdict.Obstructed or StepVerdict.HeightChange or StepVerdict.NoSupport
                or StepVerdict.RaiseNotEstablished)
                RememberBoundary(run);
            // A height change may still be a drop to lower ground, which ConsiderDrop admits as a
            // conditional node.
            if (run.Failure == StepVerdict.HeightChange)
                ConsiderDrop(node, from, run);
            if (run.Failure == StepVerdict.Obstructed)
            {
                var blocker = run.Blocker.Length > 0 ? run.Blocker : "(an unnamed collider)";
                blockers[blocker] = blockers.GetValueOrDefault(blocker) + 1;
            }
            if (run.Failure == StepVerdict.RaiseNotEstablished)
                indeterminate++;
            var key = ReasonKey(run.Detail);
            reasons[key] = reasons.TryGetValue(key, out var seen)
                ? (seen.Count + 1, seen.Sample, seen.Verdict)
                : (1, run.Detail, run.Failure);
            if (run.Failure == StepVerdict.Unknown)
            {
                refusals++;
                if (refusals <= 8)
                    log.Line($"[route] a step could not be judged at ({target.X:F2}, {target.Z:F2}): {run.Detail}");
            }
            return spent;
        }
        var end = run.End;
        edgesCertified++;
        // G counts horizontal distance only, so climbing adds no cost.
        var cost = node.G + HorizontalDistance(node.Position, end);
        var count = stepPool.Count - poolStart;
        var existing = FindNode(i, j, end, node.Conditional);
        // An equal or cheaper existing node wins, and this run's steps are cut from the pool end,
        // which is the only place they can be because nothing was appended after them.
        if (existing >= 0 && nodes[existing].G <= cost)
        {
            stepPool.RemoveRange(poolStart, count);
            return spent;
        }
        // The superseded node is closed so that its stale queue entry is skipped. The node being
        // expanded is left alone because Advance closes it once its moves are done.
        if (existing >= 0 && existing != expanding)
            nodes[existing].Closed = true;
        var reached = new Node
        {
            I = i, J = j, Position = end, G = cost, F = cost + Heuristic(end), Parent = from,
            StepStart = poolStart, StepCount = count, Conditional = node.Conditional,
        };
        nodes.Add(reached);
        var index = nodes.Count - 1;
        if (!cells.TryGetValue(CellKey(i, j), out var cell))
            cells[CellKey(i, j)] = cell = [];
        cell.Add(index);
        if (i < minI) minI = i;
        if (i > maxI) maxI = i;
        if (j < minJ) minJ = j;
        if (j > maxJ) maxJ = j;
        open.Enqueue(index, reached.F);
        Consider(index, end);
        return spent;
    }

    /// <summary>
    /// Admits a failed move as a Drop only if there is a proposed support and a certified prefix,
    /// the slope is finite, and the landing lies exactly under the failed target. The landing must
    /// also be lower than the failed step's start by more than the step height. The node is filed
    /// in the parent's cell, merges only with other conditional nodes, and carries the prefix plus
    /// one Drop step.
    /// </summary>
    private void ConsiderDrop(Node parent, int parentIndex, ChainOutcome run)
    {
        if (!run.HasProposedSupport || run.CertifiedPrefix is null || !float.IsFinite(run.ProposedSlopeDegrees) ||
            run.ProposedSupport.Y >= run.FailedFrom.Y - MovementRules.StepHeight ||
            run.ProposedSupport.X != run.FailedTarget.X || run.ProposedSupport.Z != run.FailedTarget.Z)
            return;
        var landing = run.ProposedSupport;
        var cost = parent.G + HorizontalDistance(parent.Position, landing);
        var existing = FindNode(parent.I, parent.J, landing, true);
        if (existing >= 0 && nodes[existing].G <= cost) return;
        if (existing >= 0 && existing != expanding)
            nodes[existing].Closed = true;
        var poolStart = stepPool.Count;
        stepPool.AddRange(run.CertifiedPrefix);
        stepPool.Add(new RouteStep(run.FailedFrom, landing, RouteEdgeKind.Drop, landing.Y - run.FailedFrom.Y,
            run.ProposedSlopeDegrees, false, tick) { Ground = run.ProposedGround });
        var lattice = LatticePoint(parent.I, parent.J);
        var drop = new Node
        {
            I = parent.I, J = parent.J, Position = landing, G = cost, F = cost + Heuristic(landing),
            Parent = parentIndex, StepStart = poolStart, StepCount = stepPool.Count - poolStart,
            Conditional = true, OffLattice = landing.X != lattice.X || landing.Z != lattice.Z,
        };
        nodes.Add(drop);
        conditionalDrops++;
        var index = nodes.Count - 1;
        cells[CellKey(parent.I, parent.J)].Add(index);
        open.Enqueue(index, drop.F);
        Consider(index, landing);
    }

    /// <summary>
    /// Keeps failed steps that came nearest to arrival. A step within 0.5 yalm of an existing one
    /// of the same verdict, at both ends, replaces it only if nearer. Below six per verdict it is
    /// appended. Otherwise it replaces the one of its verdict that is farthest from arrival, if it
    /// is nearer. For example, with six examples at 4 to 9 yalms, a new one at 5 replaces the one
    /// at 9.
    /// </summary>
    private void RememberBoundary(ChainOutcome run)
    {
        var towards = run.HasProposedSupport ? run.ProposedSupport : run.FailedTarget;
        var remaining = RemainingToArrival(towards);
        if (!float.IsFinite(remaining)) return;
        var obstructed = run.Failure == StepVerdict.Obstructed;
        var sample = new BoundaryExample(run.Failure, run.FailedFrom, run.FailedTarget, run.HasProposedSupport,
            towards, obstructed ? run.Blocker : run.SupportMesh, remaining,
            obstructed ? run.BlockerLayoutId : 0, obstructed ? run.BlockerType : null);
        for (var index = 0; index < boundaryExamples.Count; index++)
        {
            var existing = boundaryExamples[index];
            if (existing.Verdict == sample.Verdict &&
                Vector3.DistanceSquared(existing.From, sample.From) < 0.25f &&
                Vector3.DistanceSquared(existing.Towards, sample.Towards) < 0.25f)
            {
                if (sample.Remaining < existing.Remaining)
                    boundaryExamples[index] = sample;
                return;
            }
        }
        if (boundaryExamples.Count(entry => entry.Verdict == sample.Verdict) < 6)
        {
            boundaryExamples.Add(sample);
            return;
        }
        var farthest = boundaryExamples.FindIndex(entry => entry.Verdict == sample.Verdict);
        for (var index = farthest + 1; index < boundaryExamples.Count; index++)
        {
            if (boundaryExamples[index].Verdict == sample.Verdict &&
                boundaryExamples[index].Remaining > boundaryExamples[farthest].Remaining)
                farthest = index;
        }
        if (sample.Remaining < boundaryExamples[farthest].Remaining)
            boundaryExamples[farthest] = sample;
    }

    /// <summary>
    /// Picks the end node when Finish is not told which node to use. It skips the root and nodes
    /// that gain less than RouteMinimumGain over the start. Among the rest it chooses the node
    /// horizontally nearest the goal that has an interactable beside it or terrain carrying on past
    /// it. If none qualifies, it falls back to bestNode.
    /// </summary>
    private int ChooseStop()
    {
        if (nodes.Count == 0) return bestNode;
        if (config.RouteStopBeside <= 0 && config.RouteStopAhead <= 0)
        {
            log.Debug("[guide] both stopping-point signals are switched off, so the route stops at the point that got nearest");
            return bestNode;
        }
        var interactables = Interactables();
        var chosen = -1;
        var closest = float.PositiveInfinity;
        var because = string.Empty;
        var worth = 0;
        var checkedCount = 0;
        var besideCount = 0;
        var aheadCount = 0;
        var truncated = false;
        for (var index = 1; index < nodes.Count; index++)
        {
            var position = nodes[index].Position;
            if (RemainingToArrival(origin) - RemainingToArrival(position) < config.RouteMinimumGain) continue;
            worth++;
            var distance = HorizontalDistance(position, goal);
            // closest tightens only when a candidate is signalled, so unsignalled nodes keep
            // passing this test and keep using the StopSignalLimit allowance.
            if (distance >= closest) continue;
            if (checkedCount >= StopSignalLimit)
            {
                truncated = true;
                continue;
            }
            checkedCount++;
            var beside = BesideSomething(position, interactables);
            var ahead = GroundCarriesOn(position);
            if (beside) besideCount++;
            if (ahead) aheadCount++;
            if (beside || ahead)
            {
                closest = distance;
                chosen = index;
                because = beside
                    ? "there is something you can interact with beside it"
                    : $"the zone map says ground carries on {config.RouteStopAhead:F0} yalms past it towards the destination";
            }
        }
        if (Journal.Developer)
            log.Debug($"[guide] {worth} places were worth stopping at; of the {checkedCount} whose surroundings " +
                $"were actually checked, {besideCount} had something interactable beside them and {aheadCount} had ground carrying on past them" +
                (checkedCount > 0 && aheadCount == checkedCount ? " - the ground signal spoke for all of them, so it is not discriminating here" : string.Empty) +
                (truncated ? $" - and it stopped checking after {StopSignalLimit}, so a nearer signalled place may have been missed" : string.Empty) +
                (besideRejectedOnHeight > 0
                    ? $". {besideRejectedOnHeight} things were close enough across but too far up or " +
                      $"down, the nearest by {smallestRejectedHeightGap:F1} yalms against a limit of {heightThreshold:F1}"
                    : ". Nothing was turned away on height alone"));
        if (chosen < 0)
        {
            if (Journal.Developer)
                log.Debug(truncated
                    ? $"[guide] none of the {checkedCount} places it checked had anything interactable beside them " +
                      "or ground carrying on past them, and it stopped checking before the rest, so the route stops at the point that got nearest"
                    : "[guide] nothing worth walking to had anything interactable beside it or ground carrying on past it, so the route stops at the point that got nearest");
            return bestNode;
        }
        log.Debug($"[guide] it stops {closest:F1} yalms from {goalName} because {because}, rather than at the " +
            $"point that got nearest ({bestDistance:F1} yalms)");
        return chosen;
    }

    /// <summary>
    /// True for the first interactable within RouteStopBeside horizontally and within
    /// heightThreshold up or down. Interactables that are near across but too far up or down are
    /// counted for the diagnostic instead.
    /// </summary>
    private bool BesideSomething(Vector3 position, List<Vector3> beside)
    {
        if (config.RouteStopBeside <= 0) return false;
        foreach (var other in beside)
        {
            var gap = MathF.Abs(position.Y - other.Y);
            if (HorizontalDistance(position, other) > config.RouteStopBeside) continue;
            if (gap > heightThreshold)
            {
                besideRejectedOnHeight++;
                if (gap < smallestRejectedHeightGap)
                    smallestRejectedHeightGap = gap;
            }
            else
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks RouteStopAhead yalms past the position towards the goal in the zone sketch. An unknown
    /// answer counts as no, and so does a position straight above or below the goal, where there is
    /// no direction.
    /// </summary>
    private bool GroundCarriesOn(Vector3 position)
    {
        if (config.RouteStopAhead <= 0) return false;
        if (!ClientGeometry.TryNormalise(new Vector3(goal.X - position.X, 0, goal.Z - position.Z), out var direction, out _))
            return false;
        var x = position.X + direction.X * config.RouteStopAhead;
        var z = position.Z + direction.Z * config.RouteStopAhead;
        return sketch.TerrainCovers(x, z) ?? false;
    }

    /// <summary>
    /// A snapshot, taken once per ChooseStop, of the positions of valid, targetable objects of the
    /// listed kinds.
    /// </summary>
    private List<Vector3> Interactables()
    {
        var positions = new List<Vector3>();
        foreach (IGameObject candidate in objects)
        {
            if (!candidate.IsValid() || !candidate.IsTargetable) continue;
            if (candidate.ObjectKind is ObjectKind.EventNpc or ObjectKind.Treasure or ObjectKind.Aetheryte
                or ObjectKind.GatheringPoint or ObjectKind.EventObj)
                positions.Add(candidate.Position);
        }
        return positions;
    }

    /// <summary>
    /// A strict comparison, so on a tie the node found earlier stays best.
    /// </summary>
    private void Consider(int index, Vector3 position)
    {
        var remaining = RemainingToArrival(position);
        if (remaining < bestDistance)
        {
            bestDistance = remaining;
            bestNode = index;
        }
    }

    /// <summary>
    /// For example, with a goal at height 10, heightThreshold 2 and lowerThreshold 1, positions
    /// from 8 to 11 inside the radius count as arrived.
    /// </summary>
    private bool IsArrival(Vector3 position) =>
        HorizontalDistance(position, goal) <= arrivalRadius &&
        (horizontalArrival || goal.Y - position.Y <= heightThreshold && position.Y - goal.Y <= lowerThreshold);

    /// <summary>
    /// Returns the cheapest node in the cell that shares the conditional flag and the exact X and Z
    /// and lies within RouteNodeHeightMerge vertically, or −1. Every match is counted as a merge,
    /// including those where the new arrival later turns out cheaper.
    /// </summary>
    private int FindNode(int i, int j, Vector3 position, bool conditional)
    {
        if (!cells.TryGetValue(CellKey(i, j), out var cell)) return -1;
        var found = -1;
        var cheapest = float.PositiveInfinity;
        foreach (var index in cell)
        {
            var node = nodes[index];
            var height = MathF.Abs(node.Position.Y - position.Y);
            if (node.Conditional == conditional && node.Position.X == position.X && node.Position.Z == position.Z &&
                height <= config.RouteNodeHeightMerge && node.G < cheapest)
            {
                found = index;
                cheapest = nodes[index].G;
            }
        }
        if (found >= 0)
        {
            merges++;
            var merged = MathF.Abs(nodes[found].Position.Y - position.Y);
            if (merged > largestMerged)
                largestMerged = merged;
        }
        return found;
    }

    /// <summary>
    /// Counts only the horizontal distance beyond the arrival radius. A weight above 1 makes the
    /// search greedier, at the cost of no longer guaranteeing the shortest route.
    /// </summary>
    private float Heuristic(Vector3 position)
    {
        var remaining = MathF.Max(0, HorizontalDistance(position, goal) - arrivalRadius);
        if (remaining <= 0) return 0;
        if (config.RouteHeuristicWeight != 1f)
            return remaining * config.RouteHeuristicWeight;
        return remaining;
    }

    /// <summary>
    /// Lattice points take the start's height because both axes are horizontal. For example, an
    /// origin at (100, 5, 200), 1-yalm spacing and U = (0.6, 0, 0.8) give point (2, 0) at (101.2,
    /// 5, 201.6).
    /// </summary>
    private Vector3 LatticePoint(int i, int j) => origin + basisU * (i * spacing) + basisV * (j * spacing);

    /// <summary>
    /// Prices the same target as ExpandNeighbour but from the node's actual position, so an
    /// off-lattice node can cost more than the figure checked in Begin.
    /// </summary>
    private int WorstEdgeCost(int from, int neighbour)
    {
        var node = nodes[from];
        var (di, dj) = neighbour != Neighbours.Length ? Neighbours[neighbour] : (0, 0);
        var target = LatticePoint(node.I + di, node.J + dj);
        var nominal = ChainCertifier.NominalSubSteps(node.Position, target);
        return nominal >= 0 ? (nominal + ChainCertifier.MaxExtraSubSteps) * StepTest.MaxQueriesPerStep : int.MaxValue;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b) =>
        ClientGeometry.Length(new Vector3(b.X - a.X, 0, b.Z - a.Z));

    /// <summary>
    /// Turns the vertical excess beyond heightThreshold, taken either way, into the horizontal run
    /// needed to climb it at the steepest allowed slope. For example, at a 45-degree limit a 3-yalm
    /// excess counts as 3 yalms. The larger of that and the horizontal shortfall is returned.
    /// </summary>
    internal static float Remaining(Vector3 position, Vector3 goal, float arrivalRadius, float heightThreshold)
    {
        var across = HorizontalDistance(position, goal) - arrivalRadius;
        var vertical = MathF.Abs(position.Y - goal.Y) - heightThreshold;
        if (across < 0) across = 0;
        if (vertical <= 0) return across;
        return MathF.Max(across, vertical / MathF.Tan(MovementRules.MaxSupportSlopeRadians));
    }

    /// <summary>
    /// Like Remaining, but the height gap comes from the asymmetric arrival band, so a
    /// horizontal-only arrival can drop the height term.
    /// </summary>
    private float RemainingToArrival(Vector3 position)
    {
        var across = MathF.Max(0, HorizontalDistance(position, goal) - arrivalRadius);
        var vertical = new ArrivalArea(arrivalRadius, heightThreshold, lowerThreshold, horizontalArrival, false, null)
            .VerticalGap(position, goal);
        return MathF.Max(across, vertical / MathF.Tan(MovementRules.MaxSupportSlopeRadians));
    }

    /// <summary>
    /// Positive when the end is nearer arrival than the origin.
    /// </summary>
    internal static float Gain(Vector3 origin, Vector3 end, Vector3 goal, float arrivalRadius, float heightThreshold) =>
        Remaining(origin, goal, arrivalRadius, heightThreshold) - Remaining(end, goal, arrivalRadius, heightThreshold);

    private static int NominalFor(float length) => Math.Max(1, (int)MathF.Ceiling(length / StepTest.MaxStepLength));

    private (Vector3 Centre, float Radius)? StreamingReach() => StreamingReach(spacing + 0.5f);

    /// <summary>
    /// Reads the client's collision streaming sphere and shrinks it by the margin. The search's own
    /// margin is one spacing plus half a yalm, so a 200-yalm sphere with 1-yalm spacing gives
    /// 198.5. It returns null if the collision scene is unavailable or nothing is left after the
    /// margin.
    /// </summary>
    internal static unsafe (Vector3 Centre, float Radius)? StreamingReach(float margin)
    {
        var framework = Framework.Instance();
        var collision = framework == null ? null : framework->BGCollisionModule;
        var scene = collision == null ? null : collision->SceneManager;
        if (scene == null) return null;
        var sphere = scene->StreamingSphere;
        var radius = sphere.W - margin;
        if (!float.IsFinite(radius) || radius <= 0) return null;
        return (new Vector3(sphere.X, sphere.Y, sphere.Z), radius);
    }

    /// <summary>
    /// Called when the queue empties. A frontier wins over the range ceiling, and both win over a
    /// plain no-route outcome.
    /// </summary>
    private void FinishExhausted()
    {
        if (frontierNode >= 0)
        {
            Finish(RouteOutcome.PartialToFrontier,
                "the certified route runs out at the edge of the collision the game has loaded, still " +
                $"{frontierDistance:F0} yalms from {goalName}. What lies beyond it is not " +
                "knowable from here — walking towards it is what loads more", frontierNode);
            return;
        }
        if (touchedRadiusCeiling)
        {
            Finish(RouteOutcome.LimitReached,
                $"the search reached its {searchRadius:F0} yalm range ceiling before finding a way " +
                "through. That is a limit of ours, not a statement that there is no way there - raise `routerange`");
            return;
        }
        var unsettled = indeterminate > 0
            ? $", and {indeterminate} of the moves it tried were ones it could neither certify nor " +
              "rule out, so some of what it turned away from may well be walkable"
            : string.Empty;
        Finish(RouteOutcome.NoCertifiedRoute,
            "every place this search could reach was examined and none of them gets within reach of " + goalName +
            unsettled + ". That is what could be certified, not a claim that there is no way");
    }

    /// <summary>
    /// State is set first, so the Advance loop stops after this returns. The route ends at insistOn
    /// when one is given, otherwise at ChooseStop's pick. Stopping on a limit or exhausting the
    /// search with any refusal on record becomes Refused.
    /// </summary>
    private void Finish(RouteOutcome outcome, string reason, int? insistOn = null)
    {
        State = RouteSearchState.Finished;
        var end = insistOn ?? ChooseStop();
        var steps = Reconstruct(end);
        if (sliceClock is not null)
        {
            milliseconds += sliceClock.Elapsed.TotalMilliseconds;
            sliceClock = null;
        }
        if (refusals > 0 && outcome is RouteOutcome.LimitReached or RouteOutcome.NoCertifiedRoute)
        {
            outcome = RouteOutcome.Refused;
            reason = $"{refusals} steps could not be judged at all — either the collision question was " +
                "refused by our own safety rules, or a position along the way had no support we could certify. " +
                "Either way part of the ground was never settled, so nothing can be claimed about reaching " + goalName;
        }
        var onBudget = slicesEndedOnBudget;
        var onClock = slicesEndedOnClock;
        var onBoth = slicesEndedOnBoth;
        // Stood-aside frames do not count as slices, so when they outnumber the working slices,
        // the busy client frames paced the search, not the query and clock limits.
        var pacing = slicesStoodAside > slices ? "the client's own busy frames were the limit, so raising either would not have helped"
            : onBudget == 0 && onClock == 0 && onBoth == 0 ? "neither limit was ever reached, so the search was not being paced by them"
            : onBoth >= onBudget && onBoth >= onClock ? "they mostly ran out together, so raising one alone will not help"
            : onBudget > onClock ? "`routebudget` is the one worth raising"
            : onClock > onBudget ? "`routems` is the one worth raising"
            : "they bound it equally often";
        log.Debug($"[guide] of {slices} slices, {slicesEndedOnBudget} ran out of the {config.RouteQueryBudget}-question budget, " +
            $"{slicesEndedOnClock} ran out of the {config.RouteTickBudgetMs:F1} ms clock and {slicesEndedOnBoth} ran out of both; " +
            $"it stood aside on {slicesStoodAside} busy frames. So {pacing}");
        log.Debug($"[route] considered {conditionalDrops} lower-support drop transitions; " +
            "each landing remains conditional until observed in play");
        var stats = new RouteStats(nodesExpanded, nodes.Count, edgesCertified, edgesRejected, indeterminate,
            stepsEvaluated, queriesUsed, slices, milliseconds, merges, largestMerged);
        // Boundary examples are logged only when the route fell short.
        if (outcome is not (RouteOutcome.Arrived or RouteOutcome.ArrivedConditional))
        {
            foreach (var example in boundaryExamples.OrderBy(entry => entry.Remaining))
            {
                var blocker = example.Verdict != StepVerdict.Obstructed
                    ? string.Empty
                    : $"; blocker layout 0x{example.BlockerLayoutId:X16}, collider " +
                      (example.BlockerType?.ToString() ?? "of an unmapped class");
                log.Debug($"[route boundary] {example.Verdict}: from " +
                    $"({example.From.X:F2}, {example.From.Y:F2}, {example.From.Z:F2}) toward " +
                    $"({example.Towards.X:F2}, {example.Towards.Y:F2}, {example.Towards.Z:F2}); " +
                    $"{(example.HasSupport ? "proposed support" : "unresolved target")} " +
                    $"({example.Support.X:F2}, {example.Support.Y:F2}, {example.Support.Z:F2}), {example.Remaining:F1} yalms to arrival, " +
                    $"mesh {example.Mesh}" + blocker);
            }
        }
        Result = new Route(territory, origin, goal, goalName, goalKey, choiceEpoch, generation, outcome, reason,
            steps, stats, Audit(steps, origin, outcome));
    }

    /// <summary>
    /// Returns empty when the chain holds together, otherwise the first broken rule. The rules are:
    /// the first step starts at origin; an outcome that claims arrival or a frontier has steps;
    /// each step is finite and no longer than the step limit; each step starts where the last
    /// ended; a Drop descends more than the step height; and Drop steps appear if and only if the
    /// outcome is ArrivedConditional.
    /// </summary>
    internal static string Audit(List<RouteStep> chain, Vector3 origin, RouteOutcome outcome)
    {
        if (chain.Count > 0 && chain[0].From != origin)
            return "the first step does not start where the route says it begins, so the chain was stitched together from the wrong place";
        if (chain.Count == 0 &&
            outcome is RouteOutcome.Arrived or RouteOutcome.ArrivedConditional or RouteOutcome.PartialToFrontier)
            return $"the outcome is {outcome} but there are no steps, so nothing was actually certified";
        var hasDrop = false;
        for (var index = 0; index < chain.Count; index++)
        {
            var step = chain[index];
            if (!IsFinite(step.From) || !IsFinite(step.To))
                return $"step {index + 1} has a position that is not a finite point";
            var length = step.Length;
            if (!float.IsFinite(length) || length <= 0)
                return $"step {index + 1} has a length of {length}, which is not a distance that was walked";
            if (length > StepTest.MaxStepLength)
                return $"step {index + 1} measures {length:R} yalms, past the client's own {StepTest.MaxStepLength:R} subdivision limit, so its certificate cannot hold";
            if (index > 0 && chain[index - 1].To != step.From)
                return $"step {index + 1} does not start where step {index} ended, so the chain is not continuous " +
                    "and the induction every certificate rests on is broken";
            if (step.Kind == RouteEdgeKind.Drop)
            {
                hasDrop = true;
                if (step.From.Y - step.To.Y <= MovementRules.StepHeight)
                    return $"step {index + 1} is marked Drop but does not cross the client's step threshold";
            }
        }
        if (outcome == RouteOutcome.Arrived && hasDrop)
            return "a route was labelled fully certified but contains a conditional drop";
        if (outcome == RouteOutcome.ArrivedConditional && !hasDrop)
            return "a route was labelled conditional but contains no drop";
        return string.Empty;
    }

    private static bool IsFinite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Follows parent links from the end node to the root, which contributes no steps, then
    /// reverses the collected pool ranges and copies them out. For example, a chain from the root
    /// to A to B yields A's steps, then B's.
    /// </summary>
    private List<RouteStep> Reconstruct(int endNode)
    {
        var parts = new List<(int Start, int Count)>();
        var current = endNode;
        while (current >= 0)
        {
            var node = nodes[current];
            if (node.Parent < 0) break;
            parts.Add((node.StepStart, node.StepCount));
            current = node.Parent;
        }
        parts.Reverse();
        var steps = new List<RouteStep>();
        foreach (var (start, count) in parts)
            for (var index = 0; index < count; index++)
                steps.Add(stepPool[start + index]);
        return steps;
    }

    public IEnumerable<KeyValuePair<StepVerdict, int>> Rejections => rejections.OrderByDescending(pair => pair.Value);

    public IEnumerable<(int, string, StepVerdict)> Reasons =>
        reasons.Values.Select(entry => (entry.Count, entry.Sample, entry.Verdict)).OrderByDescending(entry => entry.Count);

    public IEnumerable<KeyValuePair<string, int>> Blockers => blockers.OrderByDescending(pair => pair.Value);

    /// <summary>
    /// Only lattice moves widen the bounds, so off-lattice nodes add nothing to the extent.
    /// </summary>
    public (float, float) Extent => ((maxI - minI) * spacing, (maxJ - minJ) * spacing);

    /// <summary>
    /// Removes numbers so similar failures share a key: digits and '.', '-' and '+' are dropped,
    /// and runs of whitespace become one space. Hex literals starting with 0x are kept whole. For
    /// example, "step 3 blocked at 1.25 by 0x1A2B" becomes "step blocked at by 0x1A2B". Hyphens
    /// inside words are dropped too.
    /// </summary>
    private static string ReasonKey(string detail)
    {
        if (string.IsNullOrEmpty(detail)) return "(no reason given)";
        var key = new System.Text.StringBuilder(detail.Length);
        var pendingSpace = false;
        for (var index = 0; index < detail.Length; index++)
        {
            var character = detail[index];
            // A "0x" with no hex digits after it falls through, and its '0' is dropped as a digit.
            if (character == '0' && index + 1 < detail.Length && (detail[index + 1] == 'x' || detail[index + 1] == 'X'))
            {
                var end = index + 2;
                while (end < detail.Length && char.IsAsciiHexDigit(detail[end])) end++;
                if (end > index + 2)
                {
                    if (pendingSpace && key.Length > 0) key.Append(' ');
                    pendingSpace = false;
                    key.Append(detail, index, end - index);
                    index = end - 1;
                    continue;
                }
            }
            if (char.IsAsciiDigit(character) || character is '.' or '-' or '+') continue;
            if (char.IsWhiteSpace(character))
            {
                pendingSpace = true;
            }
            else
            {
                if (pendingSpace && key.Length > 0) key.Append(' ');
                pendingSpace = false;
                key.Append(character);
            }
        }
        return key.ToString();
    }

    /// <summary>
    /// Starts a straight run only when the streaming reach is known and the target lies inside it.
    /// The target is on the start-to-goal line at the start's height, 0.9 of the radius short of
    /// the goal, or at the goal itself for a checkpoint. For example, a 2-yalm radius aims 1.8
    /// yalms short.
    /// </summary>
    private void StartDirectArrival((Vector3 Centre, float Radius)? reach)
    {
        if (reach is not { } loaded || !float.IsFinite(arrivalRadius) || arrivalRadius <= 0) return;
        var distance = HorizontalDistance(origin, goal);
        if (!float.IsFinite(distance) || distance <= arrivalRadius) return;
        var inset = checkpointEndpoint ? 0 : arrivalRadius * 0.9f;
        directTarget = new Vector3(goal.X - basisU.X * inset, origin.Y, goal.Z - basisU.Z * inset);
        if (HorizontalDistance(directTarget, loaded.Centre) > loaded.Radius) return;
        directPosition = origin;
        directPoolStart = stepPool.Count;
        directParts.Clear();
        directInProgress = true;
    }

    /// <summary>
    /// Certifies one segment per slice. A certified last segment that passes IsArrival becomes a
    /// chain of off-lattice nodes from the root and finishes the search as Arrived. Any failure
    /// discards the whole run, and the search falls back to the lattice.
    /// </summary>
    private bool ContinueDirectArrival((Vector3 Centre, float Radius)? reach, ref int budget)
    {
        if (reach is not { } loaded ||
            HorizontalDistance(directPosition, loaded.Centre) > loaded.Radius ||
            HorizontalDistance(directTarget, loaded.Centre) > loaded.Radius)
        {
            DiscardDirectArrival("the streamed collision scene no longer contains the straight run");
            return false;
        }
        // The allowance is counted in sub-steps, not questions. The slice budget is capped at 320
        // questions, and 2 sub-steps are kept back to match the nominal + 2 ceiling passed to
        // Certify. For example, at 6 questions per step a full slice gives 320 / 6 - 2 = 51
        // sub-steps.
        var allowance = Math.Min(budget, 320) / StepTest.MaxQueriesPerStep - ChainCertifier.MaxExtraSubSteps;
        if (allowance < 1)
        {
            DiscardDirectArrival("the configured question allowance cannot fit one direct segment");
            return false;
        }
        var remaining = HorizontalDistance(directPosition, directTarget);
        // The 0.95 keeps the segment slightly shorter than allowance full-length steps. The
        // nominal check below discards the run if it still exceeds the allowance.
        var reachable = allowance * StepTest.MaxStepLength * 0.95f;
        // For example, 40 yalms left with 20 reachable gives 0.5, so the segment ends halfway.
        // When nothing is left, the division gives infinity, which clamps to 1.
        var fraction = MathF.Min(1, reachable / remaining);
        var last = fraction >= 1;
        // Each segment keeps the height of the last certified end, and Certify finds the ground
        // along the way.
        var next = new Vector3(float.Lerp(directPosition.X, directTarget.X, fraction), directPosition.Y,
            float.Lerp(directPosition.Z, directTarget.Z, fraction));
        var nominal = ChainCertifier.NominalSubSteps(directPosition, next);
        if (nominal < 1 || nominal > allowance)
        {
            DiscardDirectArrival("the next direct segment exceeded its question allowance");
            return false;
        }
        var poolStart = stepPool.Count;
        var run = chains.Certify(directPosition, next, grounded, tick, stepPool, nominal + ChainCertifier.MaxExtraSubSteps);
        budget -= run.QueriesUsed;
        queriesUsed += run.QueriesUsed;
        stepsEvaluated += run.StepsEvaluated;
        if (!run.Certified)
        {
            DiscardDirectArrival($"the straight run stopped at {run.Failure} on " +
                (run.Blocker.Length > 0 ? run.Blocker : "an unnamed surface"));
            return false;
        }
        directParts.Add((run.End, poolStart, stepPool.Count - poolStart));
        directPosition = run.End;
        if (!last) return true;
        if (!IsArrival(run.End))
        {
            DiscardDirectArrival("the straight run ended outside the arrival height or radius");
            return false;
        }
        // Each segment's node points to the previous one, with the root as the first parent. G is
        // the horizontal distance from origin, because these nodes are never expanded.
        var parent = 0;
        foreach (var part in directParts)
        {
            nodes.Add(new Node
            {
                Position = part.Position, G = HorizontalDistance(origin, part.Position), Parent = parent,
                StepStart = part.Start, StepCount = part.Count, OffLattice = true,
            });
            parent = nodes.Count - 1;
        }
        bestNode = parent;
        bestDistance = 0;
        edgesCertified += directParts.Count;
        directInProgress = false;
        log.Debug($"[route direct] certified arrival in {stepPool.Count - directPoolStart} steps " +
            $"across {directParts.Count} slices");
        Finish(RouteOutcome.Arrived, "a straight route to " + goalName + " was certified against the game's collision", parent);
        return true;
    }

    /// <summary>
    /// Everything from directPoolStart to the end of the pool belongs to the run, because Advance
    /// returns after each segment before any lattice work.
    /// </summary>
    private void DiscardDirectArrival(string reason)
    {
        stepPool.RemoveRange(directPoolStart, stepPool.Count - directPoolStart);
        directParts.Clear();
        directInProgress = false;
        log.Debug($"[route direct] {reason}; using the lattice");
    }

    /// <summary>
    /// Clears all per-search state. generation, territory and the goal fields are not cleared:
    /// Begin overwrites them, and generation keeps counting.
    /// </summary>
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
        searchRadius = 0;
        horizontalArrival = false;
        blockers.Clear();
        minI = maxI = minJ = maxJ = 0;
        State = RouteSearchState.Idle;
        Result = null;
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
        queriesUsed = 0;
        slices = 0;
        milliseconds = 0;
        merges = 0;
        largestMerged = 0;
    }

    /// <summary>
    /// i fills the high 32 bits and j the low 32. Casting j to uint stops a negative j from
    /// sign-extending over i. For example, (0, −1) becomes 0x00000000FFFFFFFF and does not collide
    /// with row −1.
    /// </summary>
    private static long CellKey(int i, int j) => (long)i << 32 | (uint)j;

    /// <summary>
    /// The first move is along U, which from the start points at the destination. The rest follow
    /// round towards V and on through all eight directions.
    /// </summary>
    private static readonly (int, int)[] Neighbours =
        [(1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)];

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

/// <summary>
/// Begin moves to Running only on success, Finish moves to Finished, and the next Begin returns to
/// Idle through Reset.
/// </summary>
internal enum RouteSearchState
{
    /// <summary>Nothing has been asked yet.</summary>
    Idle,
    /// <summary>Working.</summary>
    Running,
    /// <summary>Finished — read <see cref="RouteSearch.Result"/>.</summary>
    Finished,
}

/// <summary>
/// A snapshot taken in Finish. NodesDiscovered counts every node ever added, including superseded
/// and straight-run nodes.
/// </summary>
internal sealed record RouteStats(int NodesExpanded, int NodesDiscovered, int EdgesCertified, int EdgesRejected, int Indeterminate, int StepsEvaluated, long QueriesUsed,
    int Slices, double Milliseconds, int Merges, float LargestMergedHeight);
