/*
 * Logs how the step test judges one step in each of eight compass directions from a single
 * standing point, without moving anything. Run starts from the player's own root. RunAt first
 * drops a support query at the given x and z, requires walkable ground there, and anchors on it.
 * Both entry points then log the ground-sketch tile for the point and certify the point with
 * SourceIsOnSupport. Only when that passes do they call ReportSteps, which evaluates each
 * direction through StepTest and logs the verdict, support probe detail and query count. Every
 * method writes to the shared journal, and the public ones return a short summary for the caller.
 */
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

// Takes the player's own position (or a named place) as the starting point and walks
// the step decision in EIGHT fixed compass directions. Every decision is recorded with
// the exact measurements that produced it. The journal is the artifact, and it is meant
// to be compared against what is actually around the player.
//
// Read-only. No movement, no menu action, no synthesized input.
internal sealed class RouteProbe(
    Journal log,
    IObjectTable objects,
    IClientState clientState,
    ZoneSketch sketch,
    CollisionQuery collision,
    StepTest steps,
    GameDirections compass,
    SupportQuery support) {
    // A named place rather than a direction, probed the same way the eight compass
    // directions are. It is given as two numbers. When no height is given, the sweep
    // starts from the height the player is standing at.
    public string RunAt(float x, float z, float? fromHeight) {
        log.Section("route probe at a named place");
        var player = objects.LocalPlayer;
        // The player check comes first because the default sweep height and the distance line both
        // read the player's position.
        if (player is null) {
            log.Line("[route] nothing probed - no character in the world");
            return "no character in the world, so there is nothing to probe";
        }

        // With no height given, the sweep starts at the player's Y: a player at Y 42.3 asking
        // about (10, 20) gives the target (10, 42.3, 20).
        var startY = fromHeight ?? player.Position.Y;
        var target = new Vector3(x, startY, z);
        log.Line($"[route] territory {clientState.TerritoryType}, asked about ({x:F2}, {z:F2}), sweeping " +
                 $"down from height {startY:F2}" +
                 (fromHeight is null ? " - your own height, since none was given" : string.Empty));

        // Only horizontal distance is measured, since Y is zeroed: a player at (0, 5, 0) asking
        // about x 3, z 4 logs 5.0.
        log.Line($"[route] you are {ClientGeometry.Length(new Vector3(x - player.Position.X, 0f, z - player.Position.Z)):F1} " +
                 "yalms away from it horizontally; anything past the streaming sphere of about 160 has no " +
                 "collision loaded and will report nothing found");
        // The two early returns below mean ReportSteps only runs from a point whose selected
        // support passed the slope test.
        var root = support.Evaluate(target);
        if (!root.HasSupport) {
            log.Line("[route] nothing was found under that place at all");
            return "nothing found under that place - written to the journal";
        }

        if (!root.Selected.SlopeValid) {
            log.Line($"[route] what is under that place is not a floor: the surface at {root.Height:F2} fails " +
                     "the slope test");
            return "found something there, but it is not a floor - written to the journal";
        }

        // The anchor keeps the requested x and z but takes the support's height, so the later
        // checks measure from the floor that was found rather than from the sweep start.
        var anchor = new Vector3(x, root.Height, z);
        log.Line($"[route] walkable ground at height {root.Height:F2}, so probing from there");
        ReportSketch(anchor);
        // The found floor still has to pass the same rest-distance and support checks a player's
        // own root does, so a valid support hit alone does not start the steps.
        if (!SourceIsOnSupport(anchor, out var notOnSupport)) {
            log.Line($"[route] {notOnSupport} - so every direction is UNKNOWN and no step was judged");
            return "the ground there could not be certified as a place to stand from - see the journal";
        }

        ReportSteps(anchor);
        return $"probed ({x:F1}, {z:F1}) at height {root.Height:F2} - written to the journal";
    }

    /// <summary>
    /// Unlike RunAt, no support query picks the start; the player's root is used as it is, so only
    /// SourceIsOnSupport catches a player who is not standing on the ground.
    /// </summary>
    public string Run() {
        log.Section("route probe");
        var player = objects.LocalPlayer;
        if (player is null) {
            log.Line("[route] nothing probed — no character in the world");
            return "no character in the world, so there is nothing to probe";
        }

        var root = player.Position;
        log.Line($"[route] territory {clientState.TerritoryType}, " +
                 $"player root ({root.X:F2}, {root.Y:F2}, {root.Z:F2})");
        // Only MaxQueriesPerStep is read from StepTest; the 0.2 segment length in this text is a
        // literal.
        log.Line($"[route] step test costs at most {StepTest.MaxQueriesPerStep} queries per step — two " +
                 "for the corridor, two for the destination's paired support probes, and one " +
                 "each for the upward clearance and transition sweeps when the client performs them. " +
                 "It sweeps the real 0.5 movement sphere with the game's own contact filter, " +
                 "asks the game's two obstruction filters as the two separate ordered queries they are, " +
                 "and finds support with the game's own paired probes. Where " +
                 "it is still stricter than the game: it refuses rather than sliding along a " +
                 "contact, refuses a step longer than one client movement segment " +
                 $"({0.2f:F3} yalms), refuses a rise whose body " +
                 "sweep touches anything on the way rather than modelling the game's back-off, " +
                 "refuses anything outside the traced endpoint-classifier certificates, and refuses " +
                 "a descent steeper than the game would resolve on foot because where a fall lands " +
                 "cannot be certified");

        ReportSketch(root);

        // Every direction is judged from this root, so a root that cannot be certified skips all
        // eight.
        if (!SourceIsOnSupport(root, out var why)) {
            log.Line($"[route] {why} — so every direction is UNKNOWN and no step was judged");
            return "route probe written to the journal: the starting position could not be certified";
        }

        ReportSteps(root);
        return "route probe written to the journal";
    }

    // One downward ray from the body centre with the game's contact filter. The
    // surface it finds must sit where a grounded actor's would, and must itself be
    // walkable.
    private bool SourceIsOnSupport(Vector3 root, out string why) {
        // The ray reaches 2.01 below the body centre, well past the 1.01 rest distance checked
        // below, so a grounded actor's surface is always within its reach.
        var bodyCentre = MovementRules.BodyCentre(root);
        var narrow = collision.Ray(bodyCentre, new Vector3(0f, -1f, 0f), 2.01f, MaterialFilters.BodyContact,
            out var surface);
        // Refused and Miss are kept apart so the journal can tell a query that could not run from
        // one that found nothing.
        if (narrow == QueryOutcome.Refused) {
            why = "the query to certify where you are standing was refused";
            return false;
        }

        if (narrow == QueryOutcome.Miss) {
            why = "nothing below you passes the game's contact filter, so you are not on certified support";
            return false;
        }

        // A grounded actor's body centre rests 1.01 above the surface; any other
        // distance separates grounded from merely near.
        var restSag = MathF.Abs(surface.Distance - 1.01f);
        // For example, a hit at 1.03 gives a sag of 0.02 and passes; a hit at 1.10 gives 0.09 and
        // the root is rejected.
        if (restSag > 0.05f) {
            why = $"the surface below you is {restSag:F3} yalms from where a grounded actor's would be, so you " +
                  "may be jumping, falling, mounted or flying";
            return false;
        }

        // A surface at the right distance can still fail here, because the support test also
        // weighs its slope, reported in degrees when it fails.
        if (!MovementRules.IsSupport(surface, surface.SupportNormal)) {
            why = $"the surface below you is not support (slope {MovementRules.SlopeDegrees(surface.SupportNormal):F1} deg)";
            return false;
        }

        // An out parameter must be set on every path; callers read it only when the method returns
        // false.
        why = string.Empty;
        return true;
    }

    // The ground sketch's tile at this root, set against the root's own height.
    private void ReportSketch(Vector3 root) {
        // Capture is requested before the status, bounds and tile lookups, so all three are read
        // after it.
        sketch.EnsureCaptured();
        log.Line("[route] ground sketch: " + sketch.Status);

        if (sketch.ZoneBounds is (var mins, var maxes))
            log.Line($"[route] zone bounds ({mins.X:F1}, {mins.Y:F1}, {mins.Z:F1}) to " +
                     $"({maxes.X:F1}, {maxes.Y:F1}, {maxes.Z:F1}) — {maxes.X - mins.X:F0} by {maxes.Z - mins.Z:F0} yalms");

        // A null tile ends the report, since the consistency check below needs a tile's height
        // range.
        if (sketch.TileAt(root.X, root.Z, root.Y) is not { } tile) {
            log.Line("[route] no tile covers where you are standing — expected indoors or in an instance, " +
                     "worth noting if you are outside on open ground");
            return;
        }

        // One yalm of slack on each side: a tile from Y 10 to 12 accepts a root from Y 9 to 13.
        var containsPlayer = root.Y >= tile.Min.Y - 1f &&
                             root.Y <= tile.Max.Y + 1f;
        // A tile that spans most of a column says the agreement means little on its
        // own, so its breadth is reported for a reader to weigh.
        var thickness = tile.Max.Y - tile.Min.Y;
        // For example, a tile from Y 0 to 35 is 35 thick and is flagged as weak evidence, while
        // one from 10 to 12.5 is 2.5 thick and counts.
        var separation = thickness > 20f
            ? $"but that tile spans {thickness:F0} yalms vertically, so agreement here is nearly automatic " +
              "and confirms very little"
            : $"and that tile spans only {thickness:F1} yalms vertically, so the agreement is meaningful";
        log.Line($"[route] the tile under you is id {tile.MeshId}, height range {tile.Min.Y:F1} to " +
                 $"{tile.Max.Y:F1}, and your own Y is {root.Y:F1} - " +
                 (containsPlayer ? $"consistent, {separation}" : "INCONSISTENT: the sketch does not contain the player, so it must not be trusted"));
    }

    // Which collider the probe touched and what its material word was, with the
    // reported point and the height derived from it.
    private void ReportProbe(string which, in SupportProbe probe, Vector3 dropPoint) {
        // A probe that missed carries no surface, so nothing is logged for it.
        if (!probe.Hit)
            return;

        var point = probe.Surface.Point;
        // Y is zeroed, so the logged figure is how far sideways the reported point sits from the
        // drop column, not how far below it.
        var offset = new Vector3(point.X - dropPoint.X, 0f, point.Z - dropPoint.Z);
        var path = probe.Surface.MeshPath is { Length: > 0 } recorded ? recorded : "an unnamed collider";
        log.Line($"[route]   {which} probe touched {path} (material 0x{probe.Surface.Material:X}); " +
                 $"reported point ({point.X:F3}, {point.Y:F3}, {point.Z:F3}), {offset.Length():F3} yalms " +
                 $"sideways from the drop point; derived height Y {probe.Height:F4}");
    }

    /// <summary>
    /// A NaN slope is taken to mean no surface was found behind the blocker; otherwise
    /// GroundIsSupport picks between the walkable and not-walkable wording.
    /// </summary>
    private static string Obstruction(StepResult result) {
        var standing = float.IsNaN(result.SlopeDegrees)
            ? "and no standable surface was found behind it"
            : result.GroundIsSupport
                ? $"with walkable ground behind it at Y {result.GroundedTarget.Y:F2}"
                : $"and a surface behind it at Y {result.GroundedTarget.Y:F2} that is NOT walkable " +
                  $"(slope {result.SlopeDegrees:F1} deg, or too big a height change)";
        var path = result.Blocker.MeshPath is { Length: > 0 } recorded ? recorded : "an unnamed collider";
        return $"blocked {result.Blocker.Distance:F4} yalms along by {path}, {standing}";
    }

    private void ReportSteps(Vector3 root) {
        var totalQueries = 0;
        var walkable = 0;
        // An empty refusal means the ordinary grounded solver applies; with any text, the steps
        // are still evaluated, but with movementKnown false.
        var movementRefusal = MovementRules.GroundedRefusal(objects.LocalPlayer);
        var movementKnown = movementRefusal.Length == 0;
        if (!movementKnown)
            log.Line("[route] the ordinary grounded solver is not what would move you — " + movementRefusal +
                     " — so every step reports Unknown");

        for (var i = 0; i < 8; i++) {
            // Bearing i times 45 degrees maps to (sin, 0, -cos): i = 0 gives (0, 0, -1), i = 2
            // gives (1, 0, 0) and i = 4 gives (0, 0, 1), so bearings turn from negative Z toward
            // positive X, each as a unit vector.
            var bearing = i * Math.PI / 4.0;
            var direction = new Vector3((float)Math.Sin(bearing), 0f, (float)-Math.Cos(bearing));
            // The destination is computed from root and direction by StepWithin, and the step test
            // then judges the move from root to that destination.
            var destination = StepTest.StepWithin(root, direction);
            var result = steps.Evaluate(root, destination, movementKnown);
            totalQueries += result.QueriesUsed;
            if (result.Walkable)
                walkable++;

            var compassPoint = compass.Of(direction.X, direction.Z);
            // When the compass has no name for a direction, the bearing in degrees is used
            // instead, for example bearing 135 for i = 3.
            var heading = compassPoint.Length > 0 ? compassPoint : $"bearing {i * 45}";
            // HeightChange verdicts are split on sign: the guarded arm takes rises and the
            // unguarded arm after it takes zero and drops, so the two arms must stay in this
            // order.
            var outcome = result.Verdict switch {
                StepVerdict.Walkable =>
                    $"walkable - ground at Y {result.GroundedTarget.Y:F4}, height change " +
                    $"{result.HeightChange:+0.000000;-0.000000;0.000000}, slope {result.SlopeDegrees:F1} deg",
                StepVerdict.NoGround => "no ground found there at all, and nothing blocking either",
                StepVerdict.GroundNotSupport =>
                    $"there is ground but it is not support - slope {result.SlopeDegrees:F1} deg " +
                    "against 55.10 allowed, or the wrong material",
                StepVerdict.HeightChange when result.HeightChange > 0 =>
                    $"a rise of {result.HeightChange:+0.00;-0.00;0.00} is at or past the game's own climb " +
                    $"threshold of {0.51f:F2}, so THE GAME refuses this too - it is not our limit",
                StepVerdict.HeightChange =>
                    $"a drop of {result.HeightChange:+0.00;-0.00;0.00} is steeper than the game will resolve " +
                    "while keeping you on your feet, so it would start a fall instead. We refuse because " +
                    "where a fall ends is not certifiable - you keep steering in the air",
                StepVerdict.Obstructed => Obstruction(result),
                StepVerdict.RaiseNotEstablished =>
                    $"a rise of {result.HeightChange:+0.000000;-0.000000;0.000000} - NOT CERTIFIED: {result.Detail}",
                StepVerdict.NoHeadroom =>
                    $"the step up of {result.HeightChange:+0.00;-0.00;0.00} is within the limit, but something " +
                    $"overhead stops the body being raised into place - " +
                    $"{(result.Blocker.MeshPath is { Length: > 0 } path ? path : "an unnamed collider")}",
                _ => "UNKNOWN - a query was refused, so nothing is known about this direction"
            };

            // The RaiseNotEstablished outcome already embeds Detail, so it is not appended a
            // second time.
            var detail = result.Detail.Length > 0 && result.Verdict != StepVerdict.RaiseNotEstablished
                ? $" [{result.Detail}]"
                : string.Empty;
            log.Line($"[route] {heading}: {outcome}{detail} ({result.QueriesUsed} queries)");
            // The broad and narrow heights are logged to four places so they can be compared
            // against the chosen height. When there is no support, a line is written only if the
            // support query gave a refusal reason.
            if (result.Support.HasSupport) {
                log.Line($"[route]   support: broad hit at Y {result.Support.Broad.Height:F4} " +
                         $"(slope ok {result.Support.Broad.SlopeValid}); " +
                         (result.Support.Narrow.Hit
                             ? $"narrow hit at Y {result.Support.Narrow.Height:F4} (slope ok {result.Support.Narrow.SlopeValid}); " +
                               $"heights near {result.Support.HeightsNear}; selected " +
                               $"{(result.Support.SelectedNarrow ? "narrow" : "broad")}"
                             : "narrow MISSED, so the client would use the broad result") +
                         $"; chosen height Y {result.Support.Height:F4}");

                ReportProbe("broad", result.Support.Broad, destination);
                if (result.Support.Narrow.Hit)
                    ReportProbe("narrow", result.Support.Narrow, destination);
            } else if (result.Support.Refusal.Length > 0)
                log.Line("[route]   support: none — " + result.Support.Refusal);
        }

        // Only Walkable verdicts are counted, while the query total includes every direction,
        // whatever its verdict.
        log.Line($"[route] {walkable} of 8 directions walkable, {totalQueries} queries used in total — " +
                 "compare these against what you know of your surroundings before any of it is trusted");
    }
}
