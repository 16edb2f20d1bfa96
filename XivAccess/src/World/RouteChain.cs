namespace XivAccess.World;

using System.Linq;

/// <summary>
/// Follows a route as a chain of stretches certified against live collision from where the player
/// stands. The chain extends itself along the archive's proposal, a stretch at a time within the
/// frame's collision budget, and asks for a local search where a stretch is refused. Nothing that
/// cannot be certified is ever walked.
/// </summary>
internal sealed class RouteChain
{
    /// <summary>
    /// Horizontal distance within which a point is no longer a target to walk to.
    /// </summary>
    private const float NearZero = 0.1f;

    /// <summary>
    /// Horizontal distance within which a point that is not the route's end counts as underfoot.
    /// </summary>
    private const float Underfoot = 0.35f;

    /// <summary>
    /// Smallest corridor within which the progress cursor is searched for along the route.
    /// </summary>
    private const float ProgressCorridor = 0.7f;

    private readonly IStraightRuns runs;
    private readonly ArchivePathPoint[] proposal;
    private readonly System.Collections.Generic.List<RouteStep> steps = new();
    private readonly System.Collections.Generic.Dictionary<int, System.Numerics.Vector3> reachedEnds = new();
    private readonly System.Collections.Generic.List<float> alongs = new();
    private readonly int[] vertexStep;
    private readonly System.Collections.Generic.List<RouteStep> scratch = new();
    private readonly System.Collections.Generic.List<string> tried = new();

    private readonly float endRadius;
    private int nextVertex;
    private int passedFloor = -1;
    private int progress = -1;
    private int aim = -1;
    private int pending = -1;
    private float progressAlong;
    private System.Numerics.Vector3 progressSample;
    private bool haveProgressSample;
    private System.Nullable<ChainSearch> splice;
    private bool spliceRunning;
    private int spliceVersion;
    private bool blocked;
    private string blockedReason = string.Empty;
    private bool reachLimited;

    private RouteChain(IStraightRuns runs, System.Numerics.Vector3 origin, System.Numerics.Vector3 goal, string goalName, ArchivePathPoint[] proposal, float endRadius)
    {
        this.runs = runs;
        this.Origin = origin;
        this.Goal = goal;
        this.GoalName = goalName;
        this.proposal = proposal;
        this.endRadius = endRadius;
        this.vertexStep = new int[proposal.Length];
        // -2 marks a proposal point not yet reached; -1 marks one reached at the origin before any
        // step.
        System.Array.Fill(this.vertexStep, -2);
    }

    /// <summary>
    /// Chain from the proposal the player takes and no certified connection yet.
    /// </summary>
    public static RouteChain FromProposal(IStraightRuns runs, ArchivePathPoint[] proposal, System.Numerics.Vector3 goal, string goalName, float endRadius) =>
        new(runs, proposal.Length is not 0 ? proposal[0].Position : goal, goal, goalName, proposal, endRadius);

    /// <summary>
    /// Chain from a finished route, without a proposal.
    /// </summary>
    public static RouteChain FromRoute(IStraightRuns runs, Route route)
    {
        var chain = new RouteChain(runs, route.Origin, route.Goal, route.GoalName, [], 0.0f);
        chain.steps.AddRange(route.Steps);
        chain.RecomputeAlongs();
        return chain;
    }

    /// <summary>
    /// A new chain that follows the given route up to the given proposal point and the rest of
    /// this chain's proposal after it, keeping the proposal points already walked past.
    /// </summary>
    public RouteChain Rejoined(Route route, int vertex)
    {
        var chain = new RouteChain(this.runs, route.Origin, this.Goal, this.GoalName, this.proposal, this.endRadius)
        {
            passedFloor = this.PassedVertex,
        };
        chain.steps.AddRange(route.Steps);
        chain.RecomputeAlongs();
        int last = chain.steps.Count - 1;
        // Every proposal point up to the rejoined one counts as reached at the rejoined route's
        // last step.
        for (int index = 0; index <= vertex && index < chain.vertexStep.Length; index++)
        {
            chain.vertexStep[index] = last;
        }

        // The next point to certify is clamped to the proposal's length, which marks the proposal
        // as fully used.
        chain.nextVertex = System.Math.Min(vertex + 1, proposal.Length);
        return chain;
    }

    public System.Numerics.Vector3 Origin { get; private set; }
    public System.Numerics.Vector3 Goal { get; }
    public string GoalName { get; }

    /// <summary>
    /// The certified steps of the chain.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<RouteStep> Steps => this.steps;

    /// <summary>
    /// Whether the chain's steps are certified from where the player stood when it was joined.
    /// </summary>
    public bool Attached { get; private set; }

    /// <summary>
    /// The last step the player has crossed, -1 before any.
    /// </summary>
    public int Progress => this.progress;

    /// <summary>
    /// Whether this chain follows an archive proposal.
    /// </summary>
    public bool HasProposal => this.proposal.Length is not 0;

    public bool Complete => this.nextVertex >= this.proposal.Length && this.splice is null && !this.blocked;
    public string BlockedReason => this.blockedReason;

    /// <summary>
    /// The connection the chain needs established to go on, or null when there is none waiting or
    /// it has already been started with <see cref="SpliceStarted"/>.
    /// </summary>
    public System.Nullable<ChainSearch> SpliceRequest => this.spliceRunning ? null : this.splice;

    /// <summary>
    /// Distinguishes a search that was asked for again from the one observed before it was asked.
    /// </summary>
    public int SpliceVersion => this.spliceVersion;

    /// <summary>
    /// The refusals of this frame's attempts, joined.
    /// </summary>
    public string Tried => string.Join(" | ", this.tried);

    /// <summary>
    /// The certified length of the chain plus what remains of the proposal after it, in game units.
    /// </summary>
    public float Length => (this.alongs.Count is not 0 ? this.alongs[^1] : 0.0f) +
                            (this.nextVertex < this.proposal.Length ? Horizontal(this.End, this.proposal[this.nextVertex].Position) + this.proposal[^1].Along - this.proposal[this.nextVertex].Along : 0.0f);

    /// <summary>
    /// The last of the proposal's points the player has walked past.
    /// </summary>
    public int PassedVertex
    {
        get
        {
            int passed = -1;
            for (int index = 0; index < this.nextVertex && index < this.vertexStep.Length; index++)
            {
                // Counting stops at the first proposal point not yet reached or reached only on a
                // step after the progress, since points are walked in order; -2 marks a point
                // never reached.
                if (this.vertexStep[index] < -1 || this.vertexStep[index] > this.progress)
                {
                    break;
                }

                passed = index;
            }

            // The floor keeps points passed before a join or detach counted after the steps are
            // rebuilt.
            return System.Math.Max(passed, this.passedFloor);
        }
    }

    /// <summary>
    /// Certifies the next stretch from where the player stands and chooses the point to steer at.
    /// </summary>
    /// <param name="player">Where the player stands now.</param>
    /// <param name="grounded">Whether the player stands on the ground rather than in the air.</param>
    /// <param name="tick">The frame's capture. A certified step is one from this frame.</param>
    /// <param name="lookahead">How far ahead, in game units, to keep certified and aimed at.</param>
    /// <param name="budget">Collision questions for this frame.</param>
    /// <param name="reach">How far the collision the game has loaded around the player is known to extend, or null when it is not known to be loaded at all.</param>
    public ChainTick Update(System.Numerics.Vector3 player, bool grounded, long tick, float lookahead, int budget, System.Nullable<(System.Numerics.Vector3 Center, float Radius)> reach)
    {
        int available = budget;
        this.tried.Clear();
        int joined = 0;
        if (!this.Attached)
        {
            ChainTick attach = this.Attach(player, grounded, tick, lookahead, ref available);
            if (!this.Attached)
            {
                // While unattached, the tick reports how many questions the attempt spent, even
                // though no aim came of it.
                return attach with { Questions = budget - available };
            }

            joined = attach.Joined;
            if (attach.Event is ChainEvent.Sounding)
            {
                // Right after a join, the whole remaining budget goes to extending the chain,
                // because the aim for this frame is already chosen.
                this.CertifyAhead(tick, ref available, reach, float.PositiveInfinity);
                return attach with { Questions = budget - available };
            }
        }

        this.TrackProgress(player, lookahead);

        // The guidance stops at the next drop once the player has reached the step before it.
        int drop = this.NextDrop();
        // The guidance halts at a drop only once the step before it is crossed, so a drop still
        // further ahead does not stop the steering.
        if (drop >= 0 && drop == this.progress + 1)
        {
            this.aim = -1;
            this.pending = -1;
            return new(ChainEvent.AtDrop, default, -1, "checking the conditional drop ahead", budget - available, joined, false, drop);
        }

        // Certifying the lookahead ahead of the player only spends what is left above the cost of
        // one straight run across the lookahead.
        int certifyCost = (ChainCertifier.NominalSubSteps(System.Numerics.Vector3.Zero, new(lookahead, 0.0f, 0.0f)) + ChainCertifier.MaxExtraSubSteps) * StepTest.MaxQueriesPerStep;
        int reserved = System.Math.Max(0, available - certifyCost);
        int unspent = reserved;
        this.CertifyAhead(tick, ref unspent, reach, this.progressAlong + lookahead);
        // Only what this certification spent leaves the budget; the reserved part it left unused
        // stays available.
        available -= reserved - unspent;

        // Aim is never chosen at or beyond a drop; the step before the drop is the furthest
        // allowed.
        int limit = drop >= 0 ? drop - 1 : this.steps.Count - 1;
        var choice = this.ChooseAim(player, grounded, tick, lookahead, ref available, limit);
        if (choice.Event is not ChainEvent.Lost)
        {
            // What remains of the budget after aiming goes to certifying further ahead.
            this.CertifyAhead(tick, ref available, reach, float.PositiveInfinity);
        }

        return choice with { Questions = budget - available, Joined = joined };
    }

    private ChainTick Attach(System.Numerics.Vector3 player, bool grounded, long tick, float lookahead, ref int budget)
    {
        int allowed = budget / StepTest.MaxQueriesPerStep;
        if (allowed < 1)
        {
            return Quiet($"the per-frame collision budget of {budget} cannot cover a single step of attaching to the route, which can cost {StepTest.MaxQueriesPerStep}");
        }

        var candidates = new System.Collections.Generic.List<(int Index, int Vertex, System.Numerics.Vector3 Point, float Along, float Separation)>();
        bool anyBehind = false;
        void Consider(int index, int vertex, System.Numerics.Vector3 point, float along, bool passed)
        {
            int cost = ChainCertifier.NominalSubSteps(player, point);
            // A negative cost marks a distance that is not finite; such points, and those beyond
            // one frame's budget, are never candidates, not even as points behind.
            if (cost < 0 || cost > allowed)
            {
                return;
            }

            if (passed)
            {
                anyBehind = true;
                return;
            }

            candidates.Add((index, vertex, point, along, Separation(player, point)));
        }

        // The chain's own certified points are candidates, and the origin only while the player
        // stands exactly on it.
        if (this.steps.Count > 0)
        {
            // Exact equality is meant: the origin counts only while the player has not moved off
            // it at all.
            if (player == this.Origin)
            {
                Consider(-1, -1, this.Origin, 0.0f, false);
            }

            for (int index = 0; index < this.steps.Count; index++)
            {
                var step = this.steps[index];
                Consider(index, -1, step.To, this.alongs[index], this.Passed(index, player));
            }
        }

        float start = this.alongs.Count is not 0 ? this.alongs[^1] : 0.0f;
        for (int vertex = this.nextVertex; vertex < this.proposal.Length; vertex++)
        {
            // Proposal points past the certified end are placed along the route by the horizontal
            // gap from the end to the next proposal point plus the proposal's own distances
            // between points.
            float along = start + Horizontal(this.End, this.proposal[this.nextVertex].Position) + this.proposal[vertex].Along - this.proposal[this.nextVertex].Along;
            Consider(-2, vertex, this.proposal[vertex].Position, along, this.ProposalPassed(vertex, player));
        }

        if (candidates.Count is 0)
        {
            return Lost(anyBehind ? "every point of the route within this frame's collision budget is behind you" : "no point of the route is within this frame's collision budget of your current position", anyBehind);
        }

        // Standing on a point of the route, reaching it is not a search at all.
        foreach (var candidate in candidates)
        {
            if (candidate.Point == player)
            {
                this.JoinAt(candidate.Index, candidate.Vertex, new(), player);
                return Quiet("the route was joined exactly where you stand");
            }
        }

        // Only points at or past the nearest one along the route, and not underfoot, are joined.
        float nearestAlong = candidates.MinBy(candidate => candidate.Separation).Along;
        var ahead = candidates.Where(candidate => candidate.Along >= nearestAlong && Horizontal(player, candidate.Point) > NearZero).OrderByDescending(candidate => candidate.Along).ToList();

        // Within the lookahead, or else the nearest of those ahead.
        var forward = ahead.Where(candidate => candidate.Along <= nearestAlong + lookahead).ToList();
        if (forward.Count is 0 && ahead.Count > 0)
        {
            forward.Add(ahead[^1]);
        }

        if (forward.Count is 0)
        {
            return Lost("every point of the route near you is underfoot", false);
        }

        // The furthest point first, then the middle one and the nearest.
        var order = new System.Collections.Generic.List<int> { 0 };
        if (forward.Count > 2)
        {
            order.Add(forward.Count / 2);
        }

        if (forward.Count > 1)
        {
            order.Add(forward.Count - 1);
        }

        foreach (int offset in order)
        {
            var candidate = forward[offset];
            int affordable = budget / StepTest.MaxQueriesPerStep;
            if (affordable < 1)
            {
                break;
            }

            this.scratch.Clear();
            var outcome = this.runs.Certify(player, candidate.Point, grounded, tick, this.scratch, affordable);
            budget -= outcome.QueriesUsed;
            // A join at a proposal point allows up to 0.5 units of height difference, since the
            // run ends on ground found live; a join at a certified point must land exactly on it.
            if (!outcome.Certified || (candidate.Vertex >= 0 ? System.MathF.Abs(outcome.End.Y - candidate.Point.Y) > 0.5f : outcome.End != candidate.Point))
            {
                this.tried.Add($"join at {Horizontal(player, candidate.Point):F2} yalms, {outcome.SubSteps} sub-steps, {outcome.QueriesUsed} questions, {outcome.Failure}" + (outcome.Blocker.Length > 0 ? " by " + outcome.Blocker : string.Empty) + ": " + (outcome.Certified ? "the certified run reached a different floor" : outcome.Detail is { Length: > 0 } detail ? detail : outcome.Failure.ToString()));
                continue;
            }

            if (!this.JoinAt(candidate.Index, candidate.Vertex, this.scratch, player, tick, out string refusal))
            {
                this.tried.Add("the live connector did not join the route: " + refusal);
                continue;
            }

            // After a join the connector's last step is the one aimed at, which is the joined
            // route point.
            int aimed = this.scratch.Count - 1;
            this.aim = aimed;
            return new(ChainEvent.Sounding, this.steps[aimed].To, aimed, string.Empty, 0, this.scratch.Count, false, -1);
        }

        return Lost($"none of {forward.Count} route points within this frame's budget certified from where you " + "are: " + (this.tried.Count is 0 ? "the budget ran out first" : this.tried[^1]), false);
    }

    private bool JoinAt(int index, int vertex, System.Collections.Generic.List<RouteStep> connector, System.Numerics.Vector3 player, long tick, out string failure)
    {
        // A join at a certified point keeps the chain's steps after it; a join at a proposal point
        // keeps none.
        var join = vertex >= 0 ? connector[^1].To : this.Point(index);
        // Joining at proposal point keeps no later steps, because those after it are not yet
        // certified from this position.
        var rest = vertex >= 0 ? new System.Collections.Generic.List<RouteStep>() : this.steps.GetRange(index + 1, this.steps.Count - index - 1);
        if (!Join(connector, player, join, rest, tick, out var joined, out failure))
        {
            return false;
        }

        // The passed floor is fixed before the steps change, so proposal points already walked
        // stay counted as walked.
        this.passedFloor = this.PassedVertex;
        // How many old steps are dropped: all of them for a proposal join, or those up to and
        // including the join index otherwise; this is used to shift proposal-to-step indices.
        int removed = vertex >= 0 ? this.steps.Count : index + 1;
        this.steps.Clear();
        this.steps.AddRange(joined);
        this.Origin = player;
        this.RecomputeAlongs();
        if (vertex >= 0)
        {
            for (int offset = 0; offset <= vertex && offset < this.vertexStep.Length; offset++)
            {
                this.vertexStep[offset] = connector.Count - 1;
            }

            this.nextVertex = vertex + 1;
            this.ForgetRefusal();
        }
        else
        {
            // Proposal points reached before the join point now end on the connector; the others
            // move with the steps kept after it.
            for (int offset = 0; offset < this.nextVertex && offset < this.vertexStep.Length; offset++)
            {
                // An index after the join shifts by the connector's length minus the steps
                // removed; e.g. join at index 2 with 5 old steps removed 3, a 4-step connector
                // moves step 4 to 4 - 3 + 4 = 5.
                this.vertexStep[offset] = this.vertexStep[offset] < index ? connector.Count - 1 : this.vertexStep[offset] - removed + connector.Count;
            }
        }

        this.ResetFollowing();
        return true;
    }

    private void JoinAt(int index, int vertex, System.Collections.Generic.List<RouteStep> connector, System.Numerics.Vector3 player)
    {
        // Standing on a route point needs no connecting stretch.
        this.passedFloor = this.PassedVertex;
        if (vertex >= 0)
        {
            this.steps.Clear();
            for (int offset = 0; offset <= vertex && offset < this.vertexStep.Length; offset++)
            {
                this.vertexStep[offset] = -1;
            }

            this.nextVertex = vertex + 1;
            this.ForgetRefusal();
        }
        else
        {
            this.steps.RemoveRange(0, index + 1);
            for (int offset = 0; offset < this.nextVertex && offset < this.vertexStep.Length; offset++)
            {
                // Indices before the join clamp to -1, meaning the proposal point is reached at
                // the origin.
                this.vertexStep[offset] = System.Math.Max(-1, this.vertexStep[offset] - index - 1);
            }
        }

        this.steps.InsertRange(0, connector);
        this.Origin = player;
        this.RecomputeAlongs();
        this.ResetFollowing();
    }

    private void ResetFollowing()
    {
        this.Attached = true;
        this.progress = -1;
        this.progressAlong = 0.0f;
        this.progressSample = this.Origin;
        this.haveProgressSample = true;
        this.aim = -1;
        this.pending = -1;
    }

    /// <summary>
    /// Joins a live connector from the player to a route point with the route's steps after that
    /// point. The connector must be walking steps certified this tick, and the joined route must
    /// pass the route audit.
    /// </summary>
    internal static bool Join(System.Collections.Generic.IReadOnlyList<RouteStep> connector, System.Numerics.Vector3 player, System.Numerics.Vector3 join, System.Collections.Generic.IReadOnlyList<RouteStep> rest, long tick, out System.Collections.Generic.List<RouteStep> joined, out string failure)
    {
        joined = new();
        failure = string.Empty;
        if (connector.Count is 0)
        {
            failure = "the route or live connector is not complete";
            return false;
        }

        // Exact equality is required at both ends, so the connector hands over to the route
        // without any gap.
        if (connector[0].From != player || connector[^1].To != join)
        {
            failure = "the live connector does not end at the route point";
            return false;
        }

        // Every connector step must be a walk certified on this very tick; a step from an earlier
        // frame does not count.
        if (connector.Any(step => step.Kind is not RouteEdgeKind.Walk || step.CertifiedAtTick != tick))
        {
            failure = "the connector is not a live-certified walking chain";
            return false;
        }

        joined = new(connector.Count + rest.Count);
        joined.AddRange(connector);
        joined.AddRange(rest);
        // The audit is told the route is complete only when it holds a drop, otherwise that it
        // ends at an archive gap.
        var outcome = joined.Any(step => step.Kind is RouteEdgeKind.Drop) ? RouteOutcome.Complete : RouteOutcome.ArchiveGap;
        failure = RouteSearch.Audit(joined, player, outcome);
        return failure.Length is 0;
    }

    /// <summary>
    /// Moves the progress cursor along behind the player: any certified step between it and the
    /// player has been crossed.
    /// </summary>
    private void TrackProgress(System.Numerics.Vector3 player, float lookahead)
    {
        // The search reach grows with how far the player moved since the last sample.
        float travelled = this.haveProgressSample ? Horizontal(this.progressSample, player) : 0.0f;
        // The search radius is at least 0.4 units and three times the distance moved plus 0.2;
        // e.g. moving 0.5 units gives 1.7.
        float reach = System.MathF.Max(0.4f, travelled * 3.0f + 0.2f);
        RouteProgress.Match match;
        if (RouteProgress.TryLocate(this.steps, player, this.progressAlong, reach, System.MathF.Max(ProgressCorridor, lookahead), 0.5f, out match))
        {
            this.progressAlong = match.Along;
            // Progress never moves back, even when the located match lies earlier.
            this.progress = System.Math.Max(this.progress, match.CompletedStep);
        }

        // The step being aimed at counts as reached once it is underfoot, or once the player has
        // walked past it; the route's own end only within the smaller distance.
        float underfoot = this.aim < this.steps.Count - 1 ? Underfoot : NearZero;
        if (this.aim > this.progress && this.aim < this.steps.Count && (Horizontal(player, this.Point(this.aim)) <= underfoot || this.Passed(this.aim, player)))
        {
            this.progress = this.aim;
            this.progressAlong = System.MathF.Max(this.progressAlong, this.AlongAt(this.aim));
        }

        this.progressSample = player;
        this.haveProgressSample = true;
    }

    private ChainTick ChooseAim(System.Numerics.Vector3 player, bool grounded, long tick, float lookahead, ref int budget, int limit)
    {
        int available = budget;
        float ahead = this.progressAlong + lookahead;
        int nearest = -1, far = -1;
        for (int index = this.progress + 1; index <= limit; index++)
        {
            if (!this.Valid(index, player))
            {
                continue;
            }

            nearest = nearest < 0 ? index : nearest;
            if (this.alongs[index] > ahead)
            {
                break;
            }

            far = index;
        }

        // When no valid point lies within the lookahead, the nearest valid point is the far one.
        far = far < 0 ? nearest : far;

        // The valid point between the nearest and the far one closest to half the lookahead.
        int middle = -1;
        if (nearest >= 0 && far > nearest + 1)
        {
            float target = this.progressAlong + lookahead * 0.5f;
            float gap = float.PositiveInfinity;
            for (int index = nearest + 1; index < far; index++)
            {
                if (!this.Valid(index, player))
                {
                    continue;
                }

                float separation = System.MathF.Abs(this.alongs[index] - target);
                if (separation < gap)
                {
                    gap = separation;
                    middle = index;
                }
            }
        }

        // A point pinned last frame is tried first, then the point already being steered at, then
        // the far, middle and nearest points.
        int refused = 0, unaffordable = 0, held = this.aim;
        var outcomes = new System.Collections.Generic.HashSet<int>();
        this.reachedEnds.Clear();
        // The pinned point is used only while it is still ahead of the current aim and the
        // progress, within the limit and the lookahead, and valid.
        if (this.pending > held && this.pending > this.progress && this.pending <= limit && this.pending <= far && this.Valid(this.pending, player))
        {
            int pinned = this.pending;
            this.pending = -1;
            outcomes.Add(pinned);
            switch (this.TryRun(player, pinned, grounded, tick, ref budget))
            {
                case RunResult.Reached:
                    return this.Sound(pinned);
                case RunResult.Refused:
                    refused++;
                    break;
                default:
                    unaffordable++;
                    break;
            }
        }

        // A pin lasts one frame only; it is cleared whether or not it was used.
        this.pending = -1;

        // The point already being steered at is kept while the player is still short of it; when it
        // is still reachable, a later point that is reachable too is pinned for the next frame.
        if (held > this.progress && held <= limit && this.Retainable(held, player) && outcomes.Add(held))
        {
            switch (this.TryRun(player, held, grounded, tick, ref budget))
            {
                case RunResult.Reached:
                    int later = this.Between(held, far, player);
                    // While the held aim still certifies, the far point and then one midway are
                    // tried, and the first that also certifies is pinned for the next frame; the
                    // aim itself does not change in this frame.
                    foreach (int candidate in new[] { far, later })
                    {
                        if (candidate > held && outcomes.Add(candidate) && this.TryRun(player, candidate, grounded, tick, ref budget) is RunResult.Reached)
                        {
                            this.pending = candidate;
                            break;
                        }
                    }

                    return this.Sound(held);
                case RunResult.Refused:
                    refused++;
                    break;
                default:
                    unaffordable++;
                    break;
            }
        }

        foreach (int index in new[] { far, middle, nearest })
        {
            // The hash set keeps any point from being certified twice in one frame.
            if (index < 0 || !outcomes.Add(index))
            {
                continue;
            }

            switch (this.TryRun(player, index, grounded, tick, ref budget))
            {
                case RunResult.Reached:
                    return this.Sound(index);
                case RunResult.Refused:
                    refused++;
                    break;
                default:
                    unaffordable++;
                    break;
            }
        }

        this.aim = -1;
        if (nearest < 0)
        {
            if (limit < this.steps.Count - 1)
            {
                return Lost("every route point before the conditional drop is behind you", true);
            }

            if (this.Complete)
            {
                return new(ChainEvent.Ended, default, -1, "you have reached the end of the route I worked out to " + this.GoalName, 0, 0, false, -1);
            }

            if (this.blocked)
            {
                return new(ChainEvent.Blocked, default, -1, "the route ahead could not be certified: " + this.blockedReason, 0, 0, false, -1);
            }

            // The route ahead is not certified yet: this is reported as waiting.
            string reason;
            if (this.splice is { } splice)
            {
                reason = "a way round a refused stretch ahead is being worked out: " + splice.Refusal;
            }
            else if (this.reachLimited)
            {
                reason = "the collision the game has loaded does not yet reach the next stretch of the route";
            }
            else
            {
                reason = "the route ahead is still being checked against live collision";
            }

            return Quiet(reason);
        }

        // Only when nothing was refused and something was too costly is the lack of budget
        // reported; a distant nearest point means the player is lost, otherwise the tick waits
        // quietly.
        if (refused is 0 && unaffordable > 0)
        {
            int nearestCost = ChainCertifier.NominalSubSteps(player, this.Point(nearest));
            // Checked against the budget as it stood before any attempt this frame.
            if (nearestCost < 0 || nearestCost > available / StepTest.MaxQueriesPerStep)
            {
                return Lost($"no point of the route ahead is within this frame's collision budget of where you " + $"are; the nearest is {Horizontal(player, this.Point(nearest)):F1} yalms away", false);
            }

            return Quiet($"the per-frame collision budget of {budget} questions left cannot cover a straight " + "run to the route ahead");
        }

        return Lost(this.tried.Count is 0 ? "the way ahead could not be certified" : this.tried[^1], false);
    }

    /// <summary>
    /// The valid step between the two whose distance along the route is closest to their midpoint,
    /// or -1 when there is none.
    /// </summary>
    private int Between(int from, int to, System.Numerics.Vector3 player)
    {
        if (to <= from + 1)
        {
            return -1;
        }

        float target = (this.AlongAt(from) + this.AlongAt(to)) * 0.5f;
        int best = -1;
        float gap = float.PositiveInfinity;
        for (int index = from + 1; index < to; index++)
        {
            if (!this.Valid(index, player))
            {
                continue;
            }

            float separation = System.MathF.Abs(this.alongs[index] - target);
            if (separation < gap)
            {
                gap = separation;
                best = index;
            }
        }

        return best;
    }

    private enum RunResult { Reached, Refused, Unaffordable }
    private RunResult TryRun(System.Numerics.Vector3 player, int index, bool grounded, long tick, ref int budget)
    {
        var target = this.Point(index);
        int cost = ChainCertifier.NominalSubSteps(player, target);
        // The measured count refines the nominal one and is what must fit the budget.
        int measured = cost < 0 ? -1 : ChainCertifier.MeasuredSubSteps(player, target, cost);
        int allowed = budget / StepTest.MaxQueriesPerStep;
        if (measured < 0 || measured > allowed)
        {
            return RunResult.Unaffordable;
        }

        this.scratch.Clear();
        var outcome = this.runs.Certify(player, target, grounded, tick, this.scratch, allowed);
        budget -= outcome.QueriesUsed;
        // A run counts as reached only if it lands on the target with the ground the step was
        // worked out on.
        if (outcome.Landed(target, this.GroundAt(index)))
        {
            this.reachedEnds[index] = outcome.End;
            return RunResult.Reached;
        }

        string detail = outcome.Certified ? "the ground on the way is not the ground the route was worked out on" : outcome.Detail is { Length: > 0 } ? outcome.Detail : "the way ahead could not be certified";
        this.tried.Add($"step {index + 1}/{this.steps.Count} at {Horizontal(player, target):F2} yalms, {outcome.SubSteps} sub-steps of {allowed} allowed, {outcome.QueriesUsed} questions, {outcome.Failure}" + (outcome.Blocker.Length > 0 ? $" by {outcome.Blocker}" : string.Empty) + ": " + detail);
        return RunResult.Refused;
    }

    private ChainTick Sound(int index)
    {
        // Steered at the point the certified run ended on, when there is one, rather than the
        // route's own point.
        this.aim = index;
        // Steering uses where the certified run actually ended, which can differ slightly from the
        // route's point.
        var target = this.reachedEnds.TryGetValue(index, out var end) ? end : this.Point(index);
        return new(ChainEvent.Sounding, target, index, string.Empty, 0, 0, false, -1);
    }

    private static ChainTick Quiet(string reason) => new(ChainEvent.Quiet, default, -1, reason, 0, 0, false, -1);
    private static ChainTick Lost(string reason, bool allBehind) => new(ChainEvent.Lost, default, -1, reason, 0, 0, allBehind, -1);

    /// <summary>
    /// Extends the certified chain along the proposal for as long as this frame's budget allows,
    /// up to the given distance along the route, stopping at collision that is not loaded, at a
    /// refused stretch, and while a connection is pending.
    /// </summary>
    private void CertifyAhead(long tick, ref int budget, System.Nullable<(System.Numerics.Vector3 Center, float Radius)> reach, float until)
    {
        this.reachLimited = false;
        // Extension stops while a local search is pending or the chain is blocked, so nothing is
        // added past a refused stretch until it is resolved.
        while (this.Attached && this.nextVertex < this.proposal.Length && this.splice is null && !this.blocked)
        {
            float end = this.alongs.Count is not 0 ? this.alongs[^1] : 0.0f;
            // The distance is checked before each stretch, so the last stretch added may reach
            // beyond it.
            if (end > until)
            {
                break;
            }

            var certifiedEnd = this.End;
            var point = this.proposal[this.nextVertex];

            // Nothing is certified against collision the game is not known to have loaded.
            if (reach is not { } loaded || Horizontal(loaded.Center, point.Position) > loaded.Radius)
            {
                this.reachLimited = true;
                break;
            }

            float separation = Horizontal(certifiedEnd, point.Position);
            // A proposal point lying on the certified end horizontally is counted as reached
            // without a run, provided the height agrees within 0.5 units.
            if (separation <= 0.0f)
            {
                if (System.MathF.Abs(certifiedEnd.Y - point.Position.Y) > 0.5f)
                {
                    this.Refuse(certifiedEnd, "the certified ground here is not the ground the archive proposed");
                    break;
                }

                this.vertexStep[this.nextVertex] = this.steps.Count - 1;
                this.nextVertex++;
                continue;
            }

            int allowed = budget / StepTest.MaxQueriesPerStep;
            int cost = ChainCertifier.NominalSubSteps(certifiedEnd, point.Position);
            if (cost < 0)
            {
                this.Refuse(certifiedEnd, "the next stretch's length is not a finite distance");
                break;
            }

            // A stretch that does not fit in the budget is advanced over in part, at the certified
            // end's height, and the point's ground is only checked once the whole stretch is run.
            var advance = point.Position;
            // Two sub-steps beyond the nominal count are kept spare; only a stretch that fits
            // whole is checked against the proposed point's height and counts the point as
            // reached.
            bool checkFar = cost + ChainCertifier.MaxExtraSubSteps <= allowed;
            if (!checkFar)
            {
                int load = allowed - ChainCertifier.MaxExtraSubSteps;
                if (load < 1)
                {
                    // Fewer than three sub-steps left in the budget: the stretch waits for the
                    // next frame.
                    break;
                }

                // Each budgeted sub-step covers 0.2 units, with 5% held back; e.g. 10 sub-steps
                // allowed leave a load of 8, so 8 * 0.2 * 0.95 = 1.52 units of a 4-unit stretch, a
                // fraction of 0.38.
                float fraction = load * StepTest.MaxStepLength * 0.95f / separation;
                // The partial advance keeps the certified end's height, because the ground under
                // an intermediate point is not known from the proposal.
                advance = new(float.Lerp(certifiedEnd.X, point.Position.X, fraction), certifiedEnd.Y, float.Lerp(certifiedEnd.Z, point.Position.Z, fraction));
            }

            int added = this.steps.Count;
            var outcome = this.runs.Certify(certifiedEnd, advance, true, tick, this.steps, allowed);
            budget -= outcome.QueriesUsed;
            if (!outcome.Certified)
            {
                this.Refuse(certifiedEnd, (outcome.Detail is { Length: > 0 } ? outcome.Detail : outcome.Failure.ToString()) + (outcome.Blocker.Length > 0 ? " by " + outcome.Blocker : string.Empty));
                break;
            }

            if (checkFar && System.MathF.Abs(outcome.End.Y - point.Position.Y) > 0.5f)
            {
                // A run that lands more than 0.5 units off the proposed height is taken back
                // whole, so the chain never holds steps that end on a different floor.
                this.steps.RemoveRange(added, this.steps.Count - added);
                this.Refuse(certifiedEnd, $"the certified ground at the next route point is {outcome.End.Y - point.Position.Y:F2} " + "yalms from the ground the archive proposed");
                break;
            }

            this.AppendAlongs(added);
            if (checkFar)
            {
                this.vertexStep[this.nextVertex] = this.steps.Count - 1;
                this.nextVertex++;
            }
        }
    }

    /// <summary>
    /// Asks for a local search from the certified end past the refused stretch, to the proposal
    /// point after the next one.
    /// </summary>
    private void Refuse(System.Numerics.Vector3 end, string detail)
    {
        // The search targets the point after the next one, clamped to the last, so the refused
        // stretch is bypassed rather than retried.
        int next = System.Math.Min(this.nextVertex + 1, this.proposal.Length - 1);
        this.splice = new(end, this.proposal[next].Position, this.RadiusFor(next), 0.5f, next, detail);
        this.spliceRunning = false;
        // The version rises on every new request, so a caller can tell a repeated request from the
        // one it saw before.
        this.spliceVersion++;
    }

    private void ForgetRefusal()
    {
        this.splice = null;
        this.spliceRunning = false;
        this.blocked = false;
        this.blockedReason = string.Empty;
        // Clearing also bumps the version, so a search result for the forgotten request can be
        // told apart.
        this.spliceVersion++;
    }

    /// <summary>
    /// Only the proposal's last point uses the goal's radius; others use the checkpoint radius.
    /// </summary>
    private float RadiusFor(int vertex) => vertex == this.proposal.Length - 1 ? this.endRadius : ArchiveCheckpoints.Radius;

    /// <summary>
    /// The index of the first step after the progress that is a drop, or -1 when the route holds
    /// none ahead.
    /// </summary>
    private int NextDrop()
    {
        for (int index = this.progress + 1; index < this.steps.Count; index++)
        {
            if (this.steps[index].Kind is RouteEdgeKind.Drop)
            {
                return index;
            }
        }

        return -1;
    }

    private bool Valid(int index, System.Numerics.Vector3 player) => Horizontal(player, this.Point(index)) > NearZero && !this.Passed(index, player);

    /// <summary>
    /// Whether the point being steered at may stay the aim: <see cref="Valid"/> and not yet
    /// within <see cref="Underfoot"/>.
    /// </summary>
    private bool Retainable(int index, System.Numerics.Vector3 player) => this.Valid(index, player) && Horizontal(player, this.Point(index)) > Underfoot;

    /// <summary>
    /// Whether the player has walked past the step's end along the step's own direction.
    /// </summary>
    private bool Passed(int index, System.Numerics.Vector3 player)
    {
        if (index < 0)
        {
            return false;
        }

        var step = this.steps[index];
        return Forward(step.From, step.To, player);
    }

    private bool ProposalPassed(int vertex, System.Numerics.Vector3 player) => vertex > 0 && Forward(this.proposal[vertex - 1].Position, this.proposal[vertex].Position, player);

    /// <summary>
    /// Positive when the player lies beyond the step's end in the step's horizontal direction, i.e.
    /// the dot product of the step with the offset from its end.
    /// </summary>
    private static bool Forward(System.Numerics.Vector3 from, System.Numerics.Vector3 to, System.Numerics.Vector3 player) => (to.X - from.X) * (player.X - to.X) + (to.Z - from.Z) * (player.Z - to.Z) > 0.0f;

    private string Audit()
    {
        bool hasDrop = this.steps.Any(step => step.Kind is RouteEdgeKind.Drop);
        return this.steps.Count is 0 ? string.Empty : RouteSearch.Audit(this.steps, this.Origin, hasDrop ? RouteOutcome.Complete : RouteOutcome.ArchiveGap);
    }

    private System.Numerics.Vector3 End => this.steps.Count > 0 ? this.steps[^1].To : this.Origin;
    private System.Numerics.Vector3 Point(int index) => index >= 0 ? this.steps[index].To : this.Origin;
    private GroundKey GroundAt(int index) => index >= 0 && index < this.steps.Count ? this.steps[index].Ground : default;
    private float AlongAt(int index) => index >= 0 ? this.alongs[index] : 0.0f;

    private void RecomputeAlongs()
    {
        this.alongs.Clear();
        this.AppendAlongs(0);
    }

    private void AppendAlongs(int from)
    {
        float along = from > 0 ? this.alongs[from - 1] : 0.0f;
        for (int index = from; index < this.steps.Count; index++)
        {
            along += this.steps[index].Length;
            this.alongs.Add(along);
        }
    }

    /// <summary>
    /// How far to look ahead of the player: how far the player moves in one interval at the given
    /// speed, clamped between the floor and the cap, and the floor when that is not finite.
    /// </summary>
    public static float Lookahead(float speed, float interval, float floor, float cap)
    {
        float reach = speed * interval;
        if (!float.IsFinite(reach))
        {
            reach = floor;
        }

        // A cap below the floor is raised to the floor so the clamp range is never empty; e.g.
        // speed 6 over 0.5 gives 3, clamped into the floor and cap.
        return System.Math.Clamp(reach, floor, System.MathF.Max(floor, cap));
    }

    /// <summary>
    /// The step to steer at for a cue: the furthest step from the one after the progress up to the
    /// cue that lies within the given reach of the progress cursor.
    /// </summary>
    public int SteeringIndex(int cue, float reach)
    {
        if (cue < 0 || cue >= this.steps.Count)
        {
            return -1;
        }

        // The steering step never goes before the one after the progress, and never after the cue.
        int index = System.Math.Min(cue, this.progress + 1);
        for (int candidate = index + 1; candidate <= cue; candidate++)
        {
            if (this.alongs[candidate] > this.progressAlong + reach)
            {
                break;
            }

            index = candidate;
        }

        return index;
    }

    /// <summary>
    /// Releases the chain from the player, keeping which proposal points have been walked past.
    /// </summary>
    public void Detach()
    {
        this.passedFloor = this.PassedVertex;
        this.Attached = false;
        this.progress = -1;
        this.aim = -1;
        this.pending = -1;
        this.progressAlong = 0.0f;
        this.haveProgressSample = false;
    }

    /// <summary>
    /// Records that the chain's pending connection has been started.
    /// </summary>
    public void SpliceStarted() => this.spliceRunning = true;

    /// <summary>
    /// Splices the chain's pending connection in. The connection must start at the end of what
    /// has been certified, which is where the search was asked from.
    /// </summary>
    /// <param name="route">The search's certified route.</param>
    /// <param name="failure">Why it cannot be spliced, when it cannot.</param>
    /// <returns>Whether it could be.</returns>
    public bool Splice(Route route, out string failure)
    {
        failure = string.Empty;
        if (this.splice is not { } connection)
        {
            failure = "no local search was requested for this chain";
            return false;
        }

        // A route that does not begin exactly at the certified end blocks the chain rather than
        // leaving a gap.
        if (!route.HasCompletePlan || route.Steps.Count is 0 || route.Steps[0].From != this.End)
        {
            this.SpliceFailed("the local search's route does not start at the chain's certified end");
            failure = this.blockedReason;
            return false;
        }

        int first = this.steps.Count;
        this.steps.AddRange(route.Steps);

        // The joined chain is audited as a whole; a refused join is taken back.
        string rejection = this.Audit();
        if (rejection.Length > 0)
        {
            // The added steps are removed before blocking, so a refused splice leaves the chain as
            // it was.
            this.steps.RemoveRange(first, this.steps.Count - first);
            this.SpliceFailed("the joined chain failed its own audit: " + rejection);
            failure = this.blockedReason;
            return false;
        }

        this.RecomputeAlongs();
        // Every proposal point up to the search's target is reached at the spliced route's last
        // step.
        for (int index = this.nextVertex; index <= connection.Vertex && index < this.vertexStep.Length; index++)
        {
            this.vertexStep[index] = this.steps.Count - 1;
        }

        this.nextVertex = System.Math.Min(connection.Vertex + 1, this.proposal.Length);
        this.splice = null;
        this.spliceRunning = false;
        return true;
    }

    /// <summary>
    /// Marks the pending connection's target as reached without splicing a route in.
    /// </summary>
    public void SpliceReached()
    {
        if (this.splice is not { } connection)
        {
            return;
        }

        for (int index = this.nextVertex; index <= connection.Vertex && index < this.vertexStep.Length; index++)
        {
            this.vertexStep[index] = this.steps.Count - 1;
        }

        this.nextVertex = System.Math.Min(connection.Vertex + 1, this.proposal.Length);
        this.splice = null;
        this.spliceRunning = false;
    }

    /// <summary>
    /// Gives up on the pending connection: the chain is blocked with the given reason.
    /// </summary>
    public void SpliceFailed(string reason)
    {
        this.blocked = true;
        this.blockedReason = reason;
        this.splice = null;
        this.spliceRunning = false;
    }

    /// <summary>
    /// Works out which proposal point to rejoin from where the player stands: the first point past
    /// those already walked and the given one that is not behind the player and lies at least the
    /// lookahead away, or the proposal's last point.
    /// </summary>
    public System.Nullable<ChainSearch> RejoinTarget(System.Numerics.Vector3 player, float lookahead, int budget, int after, out string refusal)
    {
        refusal = string.Empty;
        if (this.proposal.Length is 0)
        {
            refusal = "the route followed is not the whole-zone route";
            return null;
        }

        // The rejoin starts after whichever is later, the points walked past or the last one
        // rejoined.
        int lowest = System.Math.Max(0, System.Math.Max(this.PassedVertex, after) + 1);
        if (lowest >= this.proposal.Length)
        {
            refusal = "no point of the route lies beyond the last one rejoined";
            return null;
        }

        int target = this.proposal.Length - 1;
        // The last point is never tested; it is the fallback when no earlier point is far enough
        // ahead and not behind.
        for (int vertex = lowest; vertex < this.proposal.Length - 1; vertex++)
        {
            if (!this.ProposalPassed(vertex, player) && Horizontal(player, this.proposal[vertex].Position) >= lookahead)
            {
                target = vertex;
                break;
            }
        }

        var point = this.proposal[target].Position;
        int perFrame = budget / StepTest.MaxQueriesPerStep;
        int subSteps = ChainCertifier.NominalSubSteps(player, point);
        if (subSteps < 0 || subSteps > perFrame)
        {
            // One sub-step covers 0.2 units, so the reach shown is the sub-steps one frame affords
            // times 0.2.
            refusal = $"the route's next point ahead of your progress is {Horizontal(player, point):F1} yalms away, " + $"beyond the {perFrame * StepTest.MaxStepLength:F1} yalms one frame's straight runs can reach";
            return null;
        }

        return new(player, point, this.RadiusFor(target), 0.5f, target, string.Empty);
    }

    private static float Horizontal(System.Numerics.Vector3 a, System.Numerics.Vector3 b) => new System.Numerics.Vector2(b.X - a.X, b.Z - a.Z).Length();

    /// <summary>
    /// Distance between two points in all three dimensions.
    /// </summary>
    private static float Separation(System.Numerics.Vector3 a, System.Numerics.Vector3 b) => System.Numerics.Vector3.Distance(a, b);
}
