/*
 * Starts a route search from the player's position toward the chosen navigation target, then
 * watches it from the foreground update and writes one report to the journal when it finishes.
 * Start refuses early when there is no character, no destination or the player is not grounded,
 * and it logs the configuration before the grounded check. On success it clears the reported flag,
 * and that is what arms OnUpdate. OnUpdate reports a finished search once; when the route is sound
 * and has steps, it schedules Recheck for the following frame, which re-certifies the leading
 * steps within one frame's query budget.
 */
using System.Linq;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Runs one route-search plan and writes every measurement to the journal. Nothing it reports is
/// reachable any other way, and nothing it does moves the player: it observes the search in
/// progress and the result when the search finishes.
/// </summary>
internal sealed class RoutePlanProbe {
    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly NavTarget navigation;
    private readonly RouteSearch search;
    private readonly RouteCertifier certifier;
    private readonly GameDirections compass;
    private readonly ZoneSketch sketch;
    private readonly RouteGuide guide;
    private readonly Configuration config;

    public RoutePlanProbe(
        Journal log,
        IObjectTable objects,
        IClientState clientState,
        NavTarget navigation,
        RouteSearch search,
        RouteCertifier certifier,
        GameDirections compass,
        ZoneSketch sketch,
        RouteGuide guide,
        Configuration config) {
        this.log = log;
        this.objects = objects;
        this.clientState = clientState;
        this.navigation = navigation;
        this.search = search;
        this.certifier = certifier;
        this.compass = compass;
        this.sketch = sketch;
        this.guide = guide;
        this.config = config;
    }

    /// <returns>What was started, for the chat box.</returns>
    public string Start(long tick) {
        log.Section("route plan");

        var player = objects.LocalPlayer;
        if (player is null) {
            log.Line("[plan] nothing planned - no character in the world");
            return "no character in the world, so there is nothing to route from";
        }

        var destination = navigation.Current;
        if (destination is null) {
            log.Line("[plan] nothing planned - no destination is chosen");
            return "choose a destination first with /xiva nav, then run this again";
        }

        var origin = player.Position;
        var territory = clientState.TerritoryType;

        log.Line($"[plan] territory {territory}, from ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}) to {destination.Name} at " +
            $"({destination.Position.X:F2}, {destination.Position.Y:F2}, {destination.Position.Z:F2}), {destination.Distance:F1} yalms away");
        log.Line($"[plan] lattice {config.RouteLattice:F2} yalms, height merge {config.RouteNodeHeightMerge:F3}, " +
            $"budget {config.RouteQueryBudget} queries and {config.RouteTickBudgetMs:F1} ms a frame, ceilings " +
            $"{config.RouteMaxSeconds:F0} seconds / {config.RouteMaxNodes} places / {config.RouteMaxRadius:F0} yalms, arrival " +
            $"within {config.ArrivalRadius:F1} yalms and {config.HeightThreshold:F1} of height");
        log.Line("[plan] ground sketch: " + sketch.Status);

        // The search assumes the ordinary walking solver, so a player in any other movement state
        // gets the refusal text in the journal and no search starts.
        if (!MovementRules.IsGrounded(player)) {
            log.Line("[plan] nothing planned - " + MovementRules.GroundedRefusal(player));
            return "you are not in the ordinary walking state, so no route can be worked out from here";
        }

        // A non-empty return is the search's reason for refusing; an empty one means the search
        // has begun, and OnUpdate then polls its state.
        var refusedBecause = search.Begin(
            origin, destination.Position, destination.Name, destination.Key, navigation.Epoch, territory, tick,
            null, null, null);
        if (refusedBecause.Length > 0) {
            log.Line("[plan] could not start - " + refusedBecause);
            return refusedBecause;
        }

        // This arms OnUpdate for this run and drops any re-check still queued from an earlier
        // route, so the next finished result is the one reported.
        reported = false;
        recheckPending = false;
        return "working out a route to " + destination.Name +
            ". /xiva status says how it is going, and the journal gets the whole thing when it finishes";
    }

    /// <summary>
    /// This is set after a sound route with steps is reported; the next OnUpdate uses it up by
    /// running Recheck instead of doing anything else.
    /// </summary>
    private bool recheckPending;

    private const float MinimumLeg = 1.0f;

    // Set when a run finishes, cleared once reported: a route is inspected exactly
    // once. Reporting again every tick would bury the finished report and whatever
    // was looked up after it instead of replacing it.
    private bool reported = true;

    public void OnUpdate() {
        if (recheckPending) {
            // Re-checked on the frame AFTER the search finished, never on the frame that
            // reports it.
            recheckPending = false;
            log.Line("[plan] re-checked on the next frame: " + Recheck());
            return;
        }

        // Nothing is reported until Start has armed a run and the search reaches Finished; because
        // the flag starts true, nothing is reported before the first Start.
        if (reported || search.State != RouteSearchState.Finished) {
            return;
        }

        // The flag is set before the result is read, so even a missing result is logged once
        // rather than every frame.
        reported = true;
        var route = search.Result;
        if (route is null) {
            log.Line("[plan] the search finished with no result at all, which is a bug");
            return;
        }

        this.Report(route);

        // A sound route with steps is re-checked from where the player then stands.
        if (route.Steps.Count > 0 && route.Sound) {
            this.recheckPending = true;
        }
    }

    private void Report(Route route) {
        var stats = route.Stats;

        log.Line($"[plan] {route.Outcome}: {route.Reason}");
        log.Line($"[plan] {stats.NodesExpanded} places examined of {stats.NodesDiscovered} found, {stats.EdgesCertified} moves certified and " +
            $"{stats.EdgesRejected} rejected, {stats.StepsEvaluated} steps tested, {stats.QueriesUsed} collision questions, {stats.Slices} " +
            $"frames, {stats.Milliseconds:F1} ms of work");
        log.Line($"[plan] {stats.Merges} arrivals folded together by the {config.RouteNodeHeightMerge:F3} " +
            $"yalm height tolerance, the largest of them {stats.LargestMergedHeight:F5} yalms");

        // One line per verdict with its rejection count comes ahead of the detailed reasons below.
        foreach (var (verdict, count) in this.search.Rejections) {
            log.Line($"[plan] rejected {count} moves for {verdict}");
        }

        // The two kinds are deliberately reported apart: one list is a place our evaluation
        // stopped short of an answer the client's own code has, the other is an answer that
        // was given. Collapsing them would bury the reasons that need tracing under the ones
        // that were merely refusals.
        var reasons = this.search.Reasons.ToList();
        // Each reason is a (count, detail, verdict) triple; Unknown and OutOfReach go to the
        // inconclusive list, and every other verdict goes to the refused list.
        var inconclusive = reasons
            .Where(entry => entry.Item3 is StepVerdict.Unknown or StepVerdict.OutOfReach)
            .ToList();
        var refused = reasons
            .Where(entry => entry.Item3 is not (StepVerdict.Unknown or StepVerdict.OutOfReach))
            .ToList();
        if (inconclusive.Count > 0) {
            log.Line($"[plan] {inconclusive.Count} distinct reasons a move could not be proved either way. Each of " +
                "these is somewhere the game has an answer and we do not — a defect on our side, not a property of the " +
                "world, and this list is what gets traced next:");
            foreach (var (count, detail, _) in inconclusive) {
                log.Line($"[plan]   {count} times: {detail}");
            }
        }

        if (refused.Count > 0) {
            log.Line($"[plan] {refused.Count} distinct rules refused a move outright. These are reproductions of " +
                "the client's own decisions, so a line here is only a defect if the rule is stricter than the client — which is exactly what the numbers in it are for:");
            foreach (var (count, detail, verdict) in refused) {
                log.Line($"[plan]   {count} times, {verdict}: {detail}");
            }
        }

        // This is logged only when moves were rejected and none of them for an inconclusive
        // reason.
        if (inconclusive.Count == 0 && stats.EdgesRejected > 0) {
            log.Line("[plan] every rejected move was rejected by a rule we reproduce from the game's own code. Nothing was refused for want of a proof");
        }

        log.Line("[plan] standing caveat: every verdict here rests on the game's ordinary walking solver being the " +
            "thing that would move you. Our test of that errs toward refusing rather than being exact — it still " +
            "holds a few conservative refusals the game does not make, and three groups of the traced conditions are " +
            "not implemented yet — so a verdict is 'as far as we can tell' rather than 'certainly'");

        // An unsound route stops the report here, so neither the outcome summary nor the compass
        // legs are written for it.
        if (!route.Sound) {
            log.Line("[plan] SELF-AUDIT FAILED - " + route.AuditFailure);
            log.Line("[plan] the plan is not usable and nothing downstream may act on it");
            return;
        }

        log.Line($"[plan] self-audit passed: {route.Steps.Count} steps form one continuous chain, each starting " +
            $"where the last ended and none longer than the client's own segment");

        // A sound route can still have no steps, and then there is nothing to total or condense.
        if (route.Steps.Count == 0) {
            log.Line("[plan] no route to describe");
            return;
        }

        // Every outcome not named above falls to the last arm, which labels the steps as partial
        // progress and never as a way there.
        var outcome = route.Outcome switch {
            RouteOutcome.Arrived => "route",
            RouteOutcome.ArrivedConditional => "complete plan with a conditional drop",
            RouteOutcome.PartialToFrontier => "partial route, stopping at the edge of the loaded world",
            _ => "NOT a route - this is only how far the search had certified when it gave up",
        };

        log.Line($"[plan] {outcome}: {route.Length:F1} horizontal yalms in {route.Steps.Count} steps, " +
            $"ending {route.ShortfallToGoal:F1} yalms from {route.GoalName}");

        var rises = 0;
        var climbed = 0f;
        var descended = 0f;
        // Positive changes add to the climb and all others to the descent; steps of +0.3, -0.5 and
        // +0.2 give 0.50 climbed and 0.50 descended, and a zero change adds nothing to either.
        foreach (var step in route.Steps) {
            if (step.RiseCertified) {
                rises++;
            }

            if (step.HeightChange > 0) {
                climbed += step.HeightChange;
            } else {
                descended -= step.HeightChange;
            }
        }

        log.Line($"[plan] {rises} certified step-ups, {climbed:F2} yalms climbed and {descended:F2} " +
            $"descended in total, ending at height {route.End.Y:F2} from {route.Origin.Y:F2}");

        this.ReportCompass(route);
    }

    /// <summary>
    /// The route condensed to the compass headings a player follows, so the journal carries the
    /// same instruction the stepper would give without the caller having to count steps off the
    /// log. Consecutive steps under the same heading run as one leg; a leg shorter than
    /// <see cref="MinimumLeg"/> is folded into the leg before it, so its distance is still
    /// counted but its direction is not shown.
    /// </summary>
    private void ReportCompass(Route route) {
        // Without a usable compass there are no headings, so the summary is replaced by the
        // compass's own status text.
        if (!compass.Available) {
            log.Line("[plan] no turn-by-turn summary: " + compass.Status());
            return;
        }

        // Raw legs are runs of consecutive steps under one heading, before short legs are folded.
        var raw = new System.Collections.Generic.List<(string Heading, float Length)>();
        foreach (var step in route.Steps) {
            // The heading uses only the horizontal part of each step; a step with an empty heading
            // is dropped, so its length appears in no leg.
            var heading = compass.Of(step.To.X - step.From.X, step.To.Z - step.From.Z);
            if (heading.Length == 0) {
                continue;
            }

            // Runs of the same heading merge here, so N 0.5 followed by N 0.5 becomes one N leg of
            // 1.0.
            if (raw.Count > 0 && raw[^1].Heading == heading) {
                raw[^1] = (heading, raw[^1].Length + step.Length);
            } else {
                raw.Add((heading, step.Length));
            }
        }

        if (raw.Count == 0) {
            log.Line("[plan] no turn-by-turn summary: no step had a readable heading");
            return;
        }

        var legs = new System.Collections.Generic.List<(string Heading, float Length)>();
        foreach (var (heading, length) in raw) {
            // The first leg is kept however short, since there is no earlier leg to fold it into.
            // Folding can leave two neighbouring legs with the same heading: raw legs N 5, NE 0.4,
            // N 3 become N 5.4 then N 3, and these are not merged again.
            if (length >= MinimumLeg || legs.Count == 0) {
                legs.Add((heading, length));
            } else {
                legs[^1] = (legs[^1].Heading, legs[^1].Length + length);
            }
        }

        var outcome = route.Outcome switch {
            RouteOutcome.Arrived => "the way there",
            RouteOutcome.ArrivedConditional => "the planned way there, with a landing to check live",
            RouteOutcome.PartialToFrontier => "the way as far as the loaded world reaches",
            _ => "as far as it got before giving up, which is NOT a way there",
        };

        var text = new System.Text.StringBuilder("[plan] " + outcome + ": ");
        for (var i = 0; i < legs.Count; i++) {
            if (i > 0) {
                text.Append(", then ");
            }

            // Lengths print with no decimals, so a first leg of 0.4 yalms reads as 0 yalms.
            text.Append($"{legs[i].Heading} for {legs[i].Length:F0} yalms");
        }

        log.Line(text.ToString());

        // Each folded raw leg removes exactly one entry, so this difference is the number of short
        // legs absorbed.
        var folded = raw.Count - legs.Count;
        log.Line($"[plan] that is {legs.Count} legs from {route.Steps.Count} steps" +
            (folded > 0
                ? $", with {folded} shorter than {MinimumLeg:F0} yalm folded into the leg before them - " +
                  "those are the sidesteps round obstacles, and their distance is counted but their direction is not shown"
                : string.Empty));
    }

    /// <summary>
    /// Re-certifies the finished route from where the player stands now, through the same
    /// <see cref="RouteCertifier"/> the guidance uses, over as many steps as one frame's
    /// query budget can cover.
    /// </summary>
    public string Recheck() {
        log.Section("route recheck");

        var route = search.Result;
        if (route is null || route.Steps.Count == 0) {
            log.Line("[recheck] there is no route to re-check");
            return "there is no route to re-check - run /xiva route to first";
        }

        var player = objects.LocalPlayer;
        // A missing character returns without a journal line, unlike the other refusals here.
        if (player is null) {
            return "no character in the world";
        }

        // The route's positions only have meaning in the territory it was planned in.
        if (clientState.TerritoryType != route.Territory) {
            log.Line("[recheck] the zone has changed since the route was worked out, so it is void");
            return "the zone has changed since that route was worked out, so it no longer means anything";
        }

        // While guidance is in any state but Idle it is spending this frame's collision budget, so
        // the re-check declines instead of adding its own queries on top.
        if (guide.State != RouteGuideState.Idle) {
            log.Line("[recheck] not run: guidance owns this frame's collision budget");
            return "guidance is running, so the re-check would spend a second frame's budget on top of it";
        }

        var wasGrounded = MovementRules.IsGrounded(player);

        // Steps are budgeted at their worst-case cost using integer division; a budget of 100
        // queries at 12 per step covers 8 steps, and a budget below one step's cost gives 0.
        var window = config.RouteQueryBudget / StepTest.MaxQueriesPerStep;
        if (window < 1) {
            log.Line($"[recheck] not run: the per-frame budget of {config.RouteQueryBudget} questions " +
                $"cannot cover even one step, which can cost {StepTest.MaxQueriesPerStep}");
            return "the per-frame collision budget is too small to re-check even one step - raise routebudget";
        }

        // The grounded state is read just beforehand and passed in with the current position, and
        // at most window steps are examined.
        var lead = certifier.Certify(route, player.Position, wasGrounded, window);

        log.Line($"[recheck] {lead.StepsCertified} of the next {window} steps still certify, {lead.Distance:F2} " +
            $"yalms, {lead.QueriesUsed} collision questions - {lead.Reason}");

        // The chat reply separates the case where no step certifies from a certified lead, whose
        // distance is rounded to one decimal.
        return lead.StepsCertified == 0
            ? "none of the route certifies from where you are: " + lead.Reason
            : $"the next {lead.Distance:F1} yalms of the route still check out";
    }
}
