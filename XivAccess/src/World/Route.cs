using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace XivAccess.World;

// A worked-out route and the offer built from it: everything minted for one
// committed target.
//
// Route is immutable: every property is set once in the constructor, and joining
// a live connector produces a new route rather than changing this one.
internal sealed class Route
{
    public Route(uint territory, Vector3 origin, Vector3 goal, string goalName, string goalKey, long epoch, long generation, RouteOutcome outcome, string reason, IReadOnlyList<RouteStep> steps, RouteStats stats, string auditFailure)
    {
        Territory = territory;
        Origin = origin;
        Goal = goal;
        GoalName = goalName;
        GoalKey = goalKey;
        Epoch = epoch;
        Generation = generation;
        Outcome = outcome;
        Reason = reason;
        Steps = steps;
        Stats = stats;
        AuditFailure = auditFailure;
    }

    public uint Territory { get; }
    public string GoalKey { get; }
    public long Epoch { get; }
    public long Generation { get; }
    public Vector3 Origin { get; }
    public Vector3 Goal { get; }
    public string GoalName { get; }
    public RouteOutcome Outcome { get; }
    public string Reason { get; }
    public IReadOnlyList<RouteStep> Steps { get; }
    public RouteStats Stats { get; }

    // Empty normally. Non-empty means the audit refused the route, and the reason
    // is kept rather than discarded.
    public string AuditFailure { get; }
    public bool Sound => AuditFailure.Length == 0;

    // ReachesGoal requires a sound plan that arrives; HasCompletePlan means only
    // that the recorded steps hold together, whether they arrive or stop short.
    public bool ReachesGoal => Outcome == RouteOutcome.Arrived && Sound;
    /// <summary>
    /// Sound is checked before the pattern, so an audited failure never counts as a complete plan
    /// even when the outcome would otherwise qualify.
    /// </summary>
    public bool HasCompletePlan => Sound && Outcome is RouteOutcome.Arrived or RouteOutcome.StoppedShort;

    public float Length
    {
        get
        {
            float total = 0f;
            foreach (var step in Steps)
            {
                total += step.Length;
            }
            return total;
        }
    }

    /// <summary>
    /// With no steps the route ends where it began, so ShortfallToGoal then measures from the
    /// origin.
    /// </summary>
    public Vector3 End => Steps.Count == 0 ? Origin : Steps[Steps.Count - 1].To;

    // Splice a live connector in front of the stored remainder after the actor has
    // moved away from the stored node. It must start at the live player, end exactly
    // at the chosen node, and then join the unchanged stored plan; the joined route
    // is audited again before it is handed out.
    public Route ConnectFrom(Vector3 player, int pointIndex, long tick, IReadOnlyList<RouteStep> connector, out string failure)
    {
        failure = string.Empty;
        if (!HasCompletePlan || pointIndex < -1 || pointIndex >= Steps.Count || connector.Count == 0)
        {
            failure = "the route or live connector is not complete";
            return null;
        }
        // pointIndex -1 means the connector rejoins at the route's origin, so the whole stored
        // plan follows it; otherwise it rejoins at the end of step pointIndex and only the later
        // steps are kept.
        Vector3 anchor = pointIndex < 0 ? Origin : Steps[pointIndex].To;
        // Positions are compared exactly, so a connector that starts or ends even slightly off the
        // player or the anchor is refused rather than snapped into place.
        if (connector[0].From != player || connector[connector.Count - 1].To != anchor)
        {
            failure = "the live connector does not end at the route point";
            return null;
        }
        // Every connector step must be a plain walk certified on this very tick; a step certified
        // earlier, or any other edge kind, rejects the whole splice.
        if (connector.Any(step => step.Kind != RouteEdgeKind.Walk || step.CertifiedAtTick != tick))
        {
            failure = "the connector is not a live-certified walking chain";
            return null;
        }
        // The capacity is the connector plus the stored steps after the anchor: with 3 connector
        // steps, 10 stored steps and pointIndex 4, that is 3 + 10 - 4 - 1 = 8.
        var joined = new List<RouteStep>(connector.Count + Steps.Count - pointIndex - 1);
        joined.AddRange(connector);
        for (int i = pointIndex + 1; i < Steps.Count; i++)
        {
            joined.Add(Steps[i]);
        }
        // The outcome is worked out again from the joined steps instead of being copied, so any
        // drop left in the kept remainder marks the new route as stopping short.
        var outcome = joined.Any(step => step.Kind == RouteEdgeKind.Drop) ? RouteOutcome.StoppedShort : RouteOutcome.Arrived;
        failure = RouteSearch.Audit(joined, player, outcome);
        return failure.Length == 0
            ? new Route(Territory, player, Goal, GoalName, GoalKey, Epoch, Generation, outcome, Reason, joined, Stats, failure)
            : null;
    }

    // Horizontal distance from where the route ends to the goal.
    public float ShortfallToGoal
    {
        get
        {
            var end = End;
            return new Vector3(Goal.X - end.X, 0f, Goal.Z - end.Z).Length();
        }
    }
}

// Re-checks a route from the actor's current position and reports how much of it
// can still be walked.
internal sealed class RouteCertifier
{
    private readonly StepTest steps;

    public RouteCertifier(StepTest steps)
    {
        this.steps = steps;
    }

    // Walks the route point by point from the actor, stopping at the first step that
    // no longer certifies. The prefix that did certify is still offered.
    //
    // Each certified step continues from the ground it actually reached, and the
    // walked distance is measured horizontally.
    public RouteLead Certify(Route route, Vector3 from, bool actorGrounded, int maxSteps)
    {
        if (route.Steps.Count == 0)
        {
            return new RouteLead(0, from, 0f, StepVerdict.Unknown, "the plan has no steps in it", 0);
        }

        // A mid-air or diving actor is answered as unknown rather than walked.
        if (!actorGrounded)
        {
            return new RouteLead(0, from, 0f, StepVerdict.Unknown, "you are not in the ordinary grounded state, so none of the plan can be re-checked", 0);
        }

        Vector3 current = from;
        int usableUpTo = 0;
        int queries = 0;
        float walked = 0f;
        // Only the first maxSteps steps are checked; any later steps are left uncertified and are
        // counted in neither usableUpTo nor the walked distance.
        int verified = Math.Min(maxSteps, route.Steps.Count);
        for (int i = 0; i < verified; i++)
        {
            var stop = route.Steps[i].To;
            // Each check starts from the ground the previous step actually reached, not from the
            // planned point, so small drift is carried forward into the next check.
            var test = steps.Evaluate(current, stop, true);
            queries += test.QueriesUsed;

            // A step that still certifies but has come out somewhere else is not the
            // same step, so the route needs working out again.
            if (test.Walkable && test.GroundedTarget != stop)
            {
                return new RouteLead(usableUpTo, current, walked, StepVerdict.Unknown, $"step {i + 1} still certifies, but the ground it reaches is at height {test.GroundedTarget.Y:F3} where the route was worked out at {stop.Y:F3} — so this " +
                                                                                              "is not the same place any more and the route needs working out again", queries);
            }

            if (!test.Walkable)
            {
                // Only a failure on the first step with this verdict is read as the actor having
                // moved away from the start; later failures report the step's own detail.
                string reason = i == 0 && test.Verdict == StepVerdict.RaiseNotEstablished
                    ? "you are no longer close enough to where this route starts for it to " +
                      "be re-checked from here, so it needs working out again from where you are"
                    : $"step {i + 1} of the route no longer certifies: {test.Detail}";
                return new RouteLead(usableUpTo, current, walked, test.Verdict, reason, queries);
            }

            var certified = test.GroundedTarget;
            // Height is left out, so climbing or dropping adds nothing to the walked distance.
            walked += new Vector3(certified.X - current.X, 0f, certified.Z - current.Z).Length();
            current = certified;
            usableUpTo = i + 1;
        }

        return new RouteLead(usableUpTo, current, walked, StepVerdict.Walkable, usableUpTo == route.Steps.Count ? "the whole route still certifies" : $"the first {usableUpTo} steps still certify", queries);
    }
}
