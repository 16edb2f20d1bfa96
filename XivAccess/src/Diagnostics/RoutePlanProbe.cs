/*
 * Runs one diagnostic route search from a command through to a written report and a re-check one
 * frame later. Start checks that there is a character, a destination and the ordinary walking
 * state, then asks RouteSearch.Begin to start; any non-empty string Begin returns is a refusal
 * that is passed back to the caller. OnUpdate is polled repeatedly. Once a search this probe
 * started reaches Finished, OnUpdate writes it to the journal once through Report and
 * ReportCompass. For a sound route with steps, it then arms a Recheck for its next call. The
 * reported and recheckPending flags carry that sequence between calls, and Recheck can also be
 * called on its own.
 */
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

// Starts a route search, writes its result to the journal and re-checks the finished route.
internal sealed class RoutePlanProbe
{
    // Legs shorter than this many yalms are folded into the leg before them in the summary.
    private const float MinimumLeg = 1.0f;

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

    /// <summary>
    /// Set by OnUpdate after a sound route with steps is reported and consumed by its next call, so
    /// the re-check runs a frame after the report rather than in the same one; Start clears it so a
    /// new search cancels a re-check still waiting for the old result.
    /// </summary>
    private bool recheckPending;

    // Starts reported, so that nothing is printed at login for a search this probe never
    // started. Only a search it began is printed when it finishes.
    private bool reported = true;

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
        Configuration config)
    {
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

    /// <summary>
    /// Returns the text shown to the user. An early return leaves both flags untouched, so a failed
    /// start does not stop the report of a search this probe started earlier and has not yet
    /// reported.
    /// </summary>
    public string Start(long tick)
    {
        log.DebugSection("route plan");

        var player = this.objects.LocalPlayer;
        if (player is null)
        {
            this.log.Debug("[plan] nothing planned - no character in the world");
            return "no character in the world, so there is nothing to route from";
        }

        var destination = this.navigation.Current;
        if (destination is null)
        {
            this.log.Debug("[plan] nothing planned - no destination is chosen");
            return "choose a destination first with /xiva nav, then run this again";
        }

        var origin = player.Position;
        var territory = this.clientState.TerritoryType;
        // The position, target and settings are written before the walking-state check, so a
        // refused start still leaves its context in the journal.
        this.log.Debug($"[plan] territory {territory}, from ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}) to {destination.Name} at ({destination.Position.X:F2}, {destination.Position.Y:F2}, {destination.Position.Z:F2}), {destination.Distance:F1} yalms away");
        this.log.Debug($"[plan] lattice {this.config.RouteLattice:F2} yalms, height merge {this.config.RouteNodeHeightMerge:F3}, budget {this.config.RouteQueryBudget} queries and {this.config.RouteTickBudgetMs:F1} ms a frame, ceilings {this.config.RouteMaxSeconds:F0} seconds / {this.config.RouteMaxNodes} places / {this.config.RouteMaxRadius:F0} yalms, arrival within {this.config.ArrivalRadius:F1} yalms and {this.config.HeightThreshold:F1} of height");
        this.log.Debug($"[plan] ground sketch: {this.sketch.Status}");

        // A route is only worked out from the ordinary walking state.
        if (!MovementRules.IsGrounded(player))
        {
            this.log.Debug($"[plan] nothing planned - {MovementRules.GroundedRefusal(player)}");
            return "you are not in the ordinary walking state, so no route can be worked out from here";
        }

        // An empty string means the search was accepted; anything else is a refusal and is
        // returned word for word.
        var refusal = this.search.Begin(origin, destination.Position, destination.Name, destination.Key, this.navigation.Epoch, territory, tick);
        if (refusal.Length != 0)
        {
            this.log.Debug($"[plan] could not start - {refusal}");
            return refusal;
        }

        // The flags are reset only after Begin accepts. Clearing reported arms the single report
        // in OnUpdate, and clearing recheckPending stops a re-check queued for the previous result
        // from running against this search's result.
        this.reported = false;
        this.recheckPending = false;
        return $"working out a route to {destination.Name}. /xiva status says how it is going, and the journal gets the whole thing when it finishes";
    }

    /// <summary>
    /// Each call does at most one thing: it runs a pending re-check or it reports a newly finished
    /// search. It never does both, which keeps the report and the re-check on separate frames.
    /// </summary>
    public void OnUpdate()
    {
        if (this.recheckPending)
        {
            this.recheckPending = false;
            this.log.Debug($"[plan] re-checked on the next frame: {this.Recheck()}");
            return;
        }

        if (this.reported || this.search.State != RouteSearchState.Finished)
            return;
        // Set before the result is read, so a finished search with a null result is logged once
        // rather than on every frame.
        this.reported = true;

        var route = this.search.Result;
        if (route is null)
        {
            this.log.Line("[plan] the search finished with no result at all, which is a bug");
            return;
        }

        this.Report(route);

        // A sound route is tested against the ground again on the next frame.
        if (route.Steps.Count > 0 && route.Sound)
            this.recheckPending = true;
    }

    private void Report(Route route)
    {
        var stats = route.Stats;
        this.log.Debug($"[plan] {route.Outcome}: {route.Reason}");
        this.log.Debug($"[plan] {stats.NodesExpanded} places examined of {stats.NodesDiscovered} found, {stats.EdgesCertified} moves certified and {stats.EdgesRejected} rejected, {stats.StepsEvaluated} steps tested, {stats.QueriesUsed} collision questions, {stats.Slices} frames, {stats.Milliseconds:F1} ms of work");
        this.log.Debug($"[plan] {stats.Merges} arrivals folded together by the {this.config.RouteNodeHeightMerge:F3} yalm height tolerance, the largest of them {stats.LargestMergedHeight:F5} yalms");

        foreach (var entry in this.search.Rejections)
            this.log.Debug($"[plan] rejected {entry.Value} moves for {entry.Key}");

        // Each entry is a count, a reason and a verdict. The two filters are exact opposites, so
        // every entry lands in exactly one group: Unknown or Caution counts as conservative, any
        // other verdict as redundant.
        var reasons = this.search.Reasons.ToList();
        var conservative = reasons.Where(entry => entry.Item3 is StepVerdict.Unknown or StepVerdict.Caution).ToList();
        var redundant = reasons.Where(entry => entry.Item3 is not (StepVerdict.Unknown or StepVerdict.Caution)).ToList();

        if (conservative.Count > 0)
        {
            // Every line in this group is a move that could not be proved either way.
            this.log.Debug($"[plan] {conservative.Count} distinct reasons a move could not be proved either way. Each of these is somewhere the game has an answer and we do not — a defect on our side, not a property of the world, and this list is what gets traced next:");
            foreach (var (count, reason, _) in conservative)
                this.log.Debug($"[plan]   {count} times: {reason}");
        }

        if (redundant.Count > 0)
        {
            this.log.Debug($"[plan] {redundant.Count} distinct rules refused a move outright. These are reproductions of the client's own decisions, so a line here is only a defect if the rule is stricter than the client — which is exactly what the numbers in it are for:");
            foreach (var (count, reason, verdict) in redundant)
                this.log.Debug($"[plan]   {count} times, {verdict}: {reason}");
        }

        // Printed only when moves were rejected and none of them fell in the conservative group.
        if (conservative.Count == 0 && stats.EdgesRejected > 0)
            this.log.Debug("[plan] every rejected move was rejected by a rule we reproduce from the game's own code. Nothing was refused for want of a proof");

        // Printed on every result rather than only when a verdict could not be reached.
        this.log.Debug("[plan] standing caveat: every verdict here rests on the game's ordinary walking solver being the thing that would move you. Our test of that errs toward refusing rather than being exact — it still holds a few conservative refusals the game does not make, and three groups of the traced conditions are not implemented yet — so a verdict is 'as far as we can tell' rather than 'certainly'");

        // An unsound route stops here, before the step totals and the compass summary, so nothing
        // describes a plan that failed its own audit.
        if (!route.Sound)
        {
            this.log.Debug($"[plan] SELF-AUDIT FAILED - {route.AuditFailure}");
            this.log.Debug("[plan] the plan is not usable and nothing downstream may act on it");
            return;
        }

        this.log.Debug($"[plan] self-audit passed: {route.Steps.Count} steps form one continuous chain, each starting where the last ended and none longer than the client's own segment");

        // A sound route can still have no steps; without this return the totals and the compass
        // would have nothing to work on.
        if (route.Steps.Count == 0)
        {
            this.log.Debug("[plan] no route to describe");
            return;
        }

        // The default arm covers every outcome not named above, including any added later, and
        // labels it as not a route.
        var qualifier = route.Outcome switch
        {
            RouteOutcome.Arrived => "route",
            RouteOutcome.ArrivedConditional => "complete plan with a conditional drop",
            RouteOutcome.PartialToFrontier => "partial route, stopping at the edge of the loaded world",
            _ => "NOT a route - this is only how far the search had certified when it gave up",
        };
        this.log.Debug($"[plan] {qualifier}: {route.Length:F1} horizontal yalms in {route.Steps.Count} steps, ending {route.ShortfallToGoal:F1} yalms from {route.GoalName}");

        // Rises are counted separately from height. A positive HeightChange adds to climbed, and a
        // zero or negative one is subtracted from descended, so a change of -0.5 adds 0.5 there
        // and a zero change adds nothing.
        var rises = 0;
        float climbed = 0, descended = 0;
        foreach (var step in route.Steps)
        {
            if (step.RiseCertified)
                rises++;
            if (step.HeightChange > 0)
                climbed += step.HeightChange;
            else
                descended -= step.HeightChange;
        }
        this.log.Debug($"[plan] {rises} certified step-ups, {climbed:F2} yalms climbed and {descended:F2} descended in total, ending at height {route.End.Y:F2} from {route.Origin.Y:F2}");

        this.ReportCompass(route);
    }

    private void ReportCompass(Route route)
    {
        // When compass directions are unavailable, only the status is written, and the step totals
        // above are the last route output.
        if (!this.compass.Available)
        {
            this.log.Debug($"[plan] no turn-by-turn summary: {this.compass.Status()}");
            return;
        }

        // Merged on the way through rather than at the end: consecutive steps with the same
        // heading become one run.
        var runs = new List<(string Direction, float Distance)>();
        foreach (var step in route.Steps)
        {
            // The heading comes from the horizontal X and Z deltas only, so height is ignored. A
            // step with an empty heading is skipped, and its length goes into no run.
            var direction = this.compass.Of(step.To.X - step.From.X, step.To.Z - step.From.Z);
            if (direction.Length == 0)
                continue;

            // For example, steps of N 2, N 3, E 0.4 and N 5 give the runs N 5, E 0.4, N 5.
            if (runs.Count > 0 && runs[^1].Direction == direction)
                runs[^1] = (direction, runs[^1].Distance + step.Length);
            else
                runs.Add((direction, step.Length));
        }

        if (runs.Count == 0)
        {
            this.log.Debug("[plan] no turn-by-turn summary: no step had a readable heading");
            return;
        }

        // A short leg is attributed to the heading before it and its distance still counts
        // toward that one, so nothing travelled is forgotten.
        var merged = new List<(string Direction, float Distance)>();
        foreach (var run in runs)
        {
            // The first run is kept even when it is short, because there is nothing before it to
            // fold it into. In the example, E 0.4 folds into the first N, giving N 5.4 and N 5.
            // Two runs with the same heading can sit side by side after folding, because they are
            // not joined again.
            if (run.Distance >= MinimumLeg || merged.Count == 0)
                merged.Add(run);
            else
                merged[^1] = (merged[^1].Direction, merged[^1].Distance + run.Distance);
        }

        var qualifier = route.Outcome switch
        {
            RouteOutcome.Arrived => "the way there",
            RouteOutcome.ArrivedConditional => "the planned way there, with a landing to check live",
            RouteOutcome.PartialToFrontier => "the way as far as the loaded world reaches",
            _ => "as far as it got before giving up, which is NOT a way there",
        };

        var text = new System.Text.StringBuilder($"[plan] {qualifier}: ");
        for (var i = 0; i < merged.Count; i++)
        {
            if (i > 0)
                text.Append(", then ");
            // Distances are rounded to whole yalms here, so a leg of 5.4 reads as 5 while the
            // totals above keep two decimals.
            text.Append($"{merged[i].Direction} for {merged[i].Distance:F0} yalms");
        }
        this.log.Debug(text.ToString());

        // Stated outright, because a leg folded into the one before it keeps its distance but
        // not its direction.
        var folded = runs.Count - merged.Count;
        this.log.Debug($"[plan] that is {merged.Count} legs from {route.Steps.Count} steps{(folded > 0 ? $", with {folded} shorter than {MinimumLeg:F0} yalm folded into the leg before them - those are the sidesteps round obstacles, and their distance is counted but their direction is not shown" : string.Empty)}");
    }

    /// <summary>
    /// Reached from OnUpdate after a report, or called directly. Each refusal returns a message
    /// without certifying any steps.
    /// </summary>
    public string Recheck()
    {
        this.log.DebugSection("route recheck");

        var route = this.search.Result;
        if (route is null || route.Steps.Count == 0)
        {
            this.log.Debug("[recheck] there is no route to re-check");
            return "there is no route to re-check - run /xiva route to first";
        }

        var player = this.objects.LocalPlayer;
        if (player is null)
            return "no character in the world";

        // A route worked out in one zone says nothing about another, so a change of zone voids it
        // even if the coordinates happen to match.
        if (this.clientState.TerritoryType != route.Territory)
        {
            this.log.Debug("[recheck] the zone has changed since the route was worked out, so it is void");
            return "the zone has changed since that route was worked out, so it no longer means anything";
        }

        // Refused while guidance owns the tick rather than scheduled around it: two owners of one
        // per-frame budget is how a check that is supposed to cost nothing ends up dropping a frame.
        if (this.guide.State != GuideState.Idle)
        {
            this.log.Debug("[recheck] not run: guidance owns this frame's collision budget");
            return "guidance is running, so the re-check would spend a second frame's budget on top of it";
        }

        var grounded = MovementRules.IsGrounded(player);
        // Integer division gives the number of whole steps the per-frame budget can cover in the
        // worst case. For example, a budget of 100 with a per-step maximum of 12 gives 8, and a
        // budget below the per-step maximum gives 0, which is refused below.
        var maxSteps = this.config.RouteQueryBudget / StepTest.MaxQueriesPerStep;
        if (maxSteps < 1)
        {
            this.log.Debug($"[recheck] not run: the per-frame budget of {this.config.RouteQueryBudget} questions cannot cover even one step, which can cost {StepTest.MaxQueriesPerStep}");
            return "the per-frame collision budget is too small to re-check even one step - raise routebudget";
        }

        // The route is certified from where the player stands now, with their current walking
        // state, rather than from the point the route started at.
        var result = this.certifier.Certify(route, player.Position, grounded, maxSteps);
        this.log.Debug($"[recheck] {result.StepsCertified} of the next {maxSteps} steps still certify, {result.Distance:F2} yalms, {result.QueriesUsed} collision questions - {result.Reason}");

        // Any certified step is reported as the distance that still checks out. Zero steps passes
        // the certifier's reason back to the user.
        return result.StepsCertified == 0
            ? "none of the route certifies from where you are: " + result.Reason
            : $"the next {result.Distance:F1} yalms of the route still check out";
    }
}
