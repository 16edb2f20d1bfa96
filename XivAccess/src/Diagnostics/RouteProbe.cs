/*
 * Writes a diagnostic report to the journal on whether the character could take a step in each of
 * eight compass directions, starting from its own feet or from a named point. Nothing moves. Both
 * entry points follow the same order. They report the ground sketch tile against the starting
 * root, then certify with one downward ray that the root rests on support. Only after that do they
 * run the step test in each direction and log every verdict with the support probes behind it. The
 * caller gets a short sentence back, and the detail goes to the journal.
 */
using System;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Holds only its injected collaborators and keeps no counters or results of its own between runs,
/// so each call reads the player and queries the world again.
/// </summary>
internal sealed class RouteProbe
{
    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly ZoneSketch sketch;
    private readonly CollisionQuery collision;
    private readonly StepTest steps;
    private readonly GameDirections compass;
    private readonly SupportQuery support;

    public RouteProbe(Journal log, IObjectTable objects, IClientState clientState,
        ZoneSketch sketch, CollisionQuery collision, StepTest steps, GameDirections compass,
        SupportQuery support)
    {
        this.log = log;
        this.objects = objects;
        this.clientState = clientState;
        this.sketch = sketch;
        this.collision = collision;
        this.steps = steps;
        this.compass = compass;
        this.support = support;
    }

    // Probe from a named place, at your own height unless one is given. No movement takes place.
    public string RunAt(float x, float z, float? fromHeight)
    {
        log.DebugSection("route probe at a named place");
        var player = objects.LocalPlayer;
        if (player == null)
        {
            log.Debug("[route] nothing probed - no character in the world");
            return "no character in the world, so there is nothing to probe";
        }

        // A null height falls back to the character's own Y. For example, asking about (x, z) with
        // no height while standing at Y 20 probes from (x, 20, z).
        var height = fromHeight ?? player.Position.Y;
        var probePoint = new Vector3(x, height, z);
        log.Debug($"[route] territory {clientState.TerritoryType}, asked about ({x:F2}, {z:F2}), sweeping " +
            $"down from height {height:F2}" +
            (!fromHeight.HasValue ? " - your own height, since none was given" : string.Empty));
        // Only horizontal distance is logged because the Y component is zeroed before taking the
        // length. A point 3 across and 4 along is reported as 5.0 yalms whatever the height
        // difference.
        log.Debug($"[route] you are {ClientGeometry.Length(new Vector3(x - player.Position.X, 0f, z - player.Position.Z)):F1} " +
            "yalms away from it horizontally; anything past the streaming sphere of about 160 has no " +
            "collision loaded and will report nothing found");

        // Three outcomes end the run early. The first is no support at all. The second is support
        // whose selected hit fails the slope test. The third is ground that then fails the same
        // certification the character's own position gets in Run.
        var result = support.Evaluate(probePoint);
        if (!result.HasSupport)
        {
            log.Debug("[route] nothing was found under that place at all");
            return "nothing found under that place - written to the journal";
        }

        if (!result.Selected.SlopeValid)
        {
            log.Debug($"[route] what is under that place is not a floor: the surface at {result.Height:F2} fails " +
                "the slope test");
            return "found something there, but it is not a floor - written to the journal";
        }

        // The root is moved onto the found surface height, so the sketch report and the step tests
        // start from the floor rather than from the sweep height.
        var root = new Vector3(x, result.Height, z);
        log.Debug($"[route] walkable ground at height {result.Height:F2}, so probing from there");
        ReportSketch(root);
        // When this gate fails, no step is evaluated, so the journal holds only the sketch lines
        // and the reason.
        if (!SourceIsOnSupport(root, out var why))
        {
            log.Debug($"[route] {why} - so every direction is UNKNOWN and no step was judged");
            return "the ground there could not be certified as a place to stand from - see the journal";
        }
        ReportSteps(root);
        return $"probed ({x:F1}, {z:F1}) at height {result.Height:F2} - written to the journal";
    }

    /// <summary>
    /// Probes from the character's current feet position. Unlike RunAt, it does no support sweep
    /// first and relies on SourceIsOnSupport alone to confirm the character is standing.
    /// </summary>
    public string Run()
    {
        log.DebugSection("route probe");
        var player = objects.LocalPlayer;
        if (player == null)
        {
            log.Debug("[route] nothing probed — no character in the world");
            return "no character in the world, so there is nothing to probe";
        }

        var root = player.Position;
        log.Debug($"[route] territory {clientState.TerritoryType}, " +
            $"player root ({root.X:F2}, {root.Y:F2}, {root.Z:F2})");
        // The message is fixed text, but its numbers come from StepTest's constants. The query
        // count and segment length therefore follow those constants if they change.
        log.Debug($"[route] step test costs at most {StepTest.MaxQueriesPerStep} queries per step — two " +
            "for the corridor, two for the destination's paired support probes, and one each for the " +
            "upward clearance and transition sweeps when the client performs them. It sweeps the real " +
            $"0.5 movement sphere with the game's own contact filter, asks the game's two obstruction " +
            $"filters as the two separate ordered queries they are, and finds support with the game's " +
            $"own paired probes. Where it is still stricter than the game: it refuses rather than " +
            $"sliding along a contact, refuses a step longer than one client movement segment " +
            $"({StepTest.MaxStepLength:F3} yalms), refuses a rise whose body sweep touches " +
            $"anything on the way rather than modelling the game's back-off, refuses anything " +
            $"outside the traced endpoint-classifier certificates, and refuses a descent steeper " +
            $"than the game would resolve on foot because where a fall lands cannot be certified");

        ReportSketch(root);

        // Probing only makes sense from ground the game agrees is support.
        if (!SourceIsOnSupport(root, out var why))
        {
            log.Debug($"[route] {why} — so every direction is UNKNOWN and no step was judged");
            return "route probe written to the journal: the starting position could not be certified";
        }

        ReportSteps(root);
        return "route probe written to the journal";
    }

    /// <summary>
    /// Casts one ray straight down from the body centre through the body-contact filter. It accepts
    /// the root only when the ray hits, the hit lies BodyCentreHeight below the start to within
    /// 0.05, and the surface passes the support test. On failure, why carries the reason used in
    /// the caller's log line; on success it is empty.
    /// </summary>
    private bool SourceIsOnSupport(Vector3 root, out string why)
    {
        // The support query is cast from the body centre; the player's root is the feet.
        var from = MovementRules.BodyCentre(root);
        // The ray reaches at most 2.01 below the body centre, so a surface further down than that
        // counts as a miss.
        var outcome = collision.Ray(from, new Vector3(0f, -1f, 0f), 2.01f,
            MaterialFilters.BodyContact, out var surface);

        if (outcome == QueryOutcome.Refused)
        {
            why = "the query to certify where you are standing was refused";
            return false;
        }
        if (outcome == QueryOutcome.Miss)
        {
            why = "nothing below you passes the game's contact filter, so you are not on certified support";
            return false;
        }
        // A grounded actor's feet sit BodyCentreHeight below the cast start, so the hit distance
        // should equal it. A hit 0.03 away from that passes, while one 0.3 away fails.
        var distance = System.MathF.Abs(surface.Distance - MovementRules.BodyCentreHeight);
        if (distance > 0.05f)
        {
            why = $"the surface below you is {distance:F3} yalms from where a grounded actor's would be, so you " +
                "may be jumping, falling, mounted or flying";
            return false;
        }
        // The slope reported on failure is computed from SupportNormal, the same normal the
        // support test is given.
        if (!MovementRules.IsSupport(surface, surface.SupportNormal))
        {
            why = $"the surface below you is not support (slope " +
                $"{MovementRules.SlopeDegrees(surface.SupportNormal):F1} deg)";
            return false;
        }

        why = string.Empty;
        return true;
    }

    // The sketch has to agree with where the player is, or everything it is read against is wrong.
    private void ReportSketch(Vector3 root)
    {
        // Capture is ensured before any read, so Status, ZoneBounds and TileAt have a sketch to
        // report from.
        sketch.EnsureCaptured();
        log.Debug($"[route] ground sketch: {sketch.Status}");

        var bounds = sketch.ZoneBounds;
        if (bounds.HasValue)
        {
            var b = bounds.Value;
            // The size figure is the X and Z extents. Bounds from (-100, 0, -50) to (300, 40, 250)
            // log as 400 by 300 yalms.
            log.Debug($"[route] zone bounds ({b.Item1.X:F1}, {b.Item1.Y:F1}, {b.Item1.Z:F1}) to " +
                $"({b.Item2.X:F1}, {b.Item2.Y:F1}, {b.Item2.Z:F1}) — {b.Item2.X - b.Item1.X:F0} by " +
                $"{b.Item2.Z - b.Item1.Z:F0} yalms");
        }

        var tile = sketch.TileAt(root.X, root.Z, root.Y);
        if (tile.HasValue)
        {
            var t = tile.Value;
            // One yalm of slack is allowed either side of the tile's vertical range. A tile
            // spanning Y 10 to 14 accepts a root anywhere from 9 to 15.
            var inRange = root.Y >= t.Min.Y - 1f && root.Y <= t.Max.Y + 1f;
            var verticalSpan = t.Max.Y - t.Min.Y;
            // A tile taller than this spans stacked areas, so agreement is nearly guaranteed and
            // proves close to nothing.
            var weakness = verticalSpan > 20f
                ? $"but that tile spans {verticalSpan:F0} yalms vertically, so agreement here is nearly automatic " +
                  "and confirms very little"
                : $"and that tile spans only {verticalSpan:F1} yalms vertically, so the agreement is meaningful";
            log.Debug($"[route] the tile under you is id {t.MeshId}, height range " +
                $"{t.Min.Y:F1} to {t.Max.Y:F1}, and your own Y is {root.Y:F1} - " +
                (inRange ? "consistent, " + weakness
                    : "INCONSISTENT: the sketch does not contain the player, so it must not be trusted"));
        }
        else
        {
            log.Debug("[route] no tile covers where you are standing — expected indoors or in an " +
                "instance, worth noting if you are outside on open ground");
        }
    }

    /// <summary>
    /// Logs one support probe against the point it was dropped at, and a missed probe writes
    /// nothing. The sideways offset uses only X and Z, so it measures how far from the drop column
    /// the probe touched.
    /// </summary>
    private void ReportProbe(string which, in SupportProbe probe, Vector3 dropPoint)
    {
        if (!probe.Hit)
            return;
        var point = probe.Surface.Point;
        var off = new Vector3(point.X - dropPoint.X, 0f, point.Z - dropPoint.Z);
        var mesh = probe.Surface.MeshPath is { Length: > 0 } path ? path : "an unnamed collider";
        log.Debug($"[route]   {which} probe touched {mesh} (material 0x{probe.Surface.Material:X}); " +
            $"reported point ({point.X:F3}, {point.Y:F3}, {point.Z:F3}), {off.Length():F3} yalms sideways " +
            $"from the drop point; derived height Y {probe.Height:F4}");
    }

    // A wall the body cannot step over, reported as what actually stopped it.
    private static string Obstruction(StepResult result)
    {
        // A NaN slope marks that no surface was found behind the blocker. Otherwise the ground is
        // described as walkable or not according to GroundIsSupport.
        var ground = float.IsNaN(result.SlopeDegrees)
            ? "and no standable surface was found behind it"
            : (result.GroundIsSupport
                ? $"with walkable ground behind it at Y {result.GroundedTarget.Y:F2}"
                : $"and a surface behind it at Y {result.GroundedTarget.Y:F2} that is NOT walkable " +
                  $"(slope {result.SlopeDegrees:F1} deg, or too big a height change)");
        var mesh = result.Blocker.MeshPath is { Length: > 0 } p ? p : "an unnamed collider";
        return $"blocked {result.Blocker.Distance:F4} yalms along by {mesh}, {ground}";
    }

    /// <summary>
    /// Runs the step test once per compass point from root, counting walkable directions and total
    /// queries. Each verdict is logged, followed by the destination's support probes.
    /// </summary>
    private void ReportSteps(Vector3 root)
    {
        var walkable = 0;
        var queries = 0;

        // The grounded solver's own refusal, asked once rather than per direction.
        var groundedRefusal = MovementRules.GroundedRefusal(objects.LocalPlayer);
        var groundedSignal = groundedRefusal.Length == 0;
        if (!groundedSignal)
        {
            log.Debug($"[route] the ordinary grounded solver is not what would move you — " +
                $"{groundedRefusal} — so every step reports Unknown");
        }

        for (var i = 0; i < 8; i++)
        {
            // Bearings advance in 45 degree steps, with bearing 0 pointing along -Z. i = 0 gives
            // heading (0, 0, -1), i = 2 gives (1, 0, 0), and i = 4 gives (0, 0, 1).
            var bearing = i * (Math.PI / 4);
            var heading = new Vector3((float)Math.Sin(bearing), 0f, (float)(-Math.Cos(bearing)));
            // StepWithin turns the unit heading into a destination from root. The same dest is the
            // drop point that ReportProbe measures sideways offsets against.
            var dest = StepTest.StepWithin(root, heading);
            var result = steps.Evaluate(root, dest, groundedSignal);
            queries += result.QueriesUsed;
            if (result.Walkable)
                walkable++;

            var name = compass.Of(heading.X, heading.Z);
            // When the compass has no name for the heading, the label falls back to the bearing in
            // degrees. For example, i = 3 gives "bearing 135".
            var label = name.Length > 0 ? name : $"bearing {i * 45}";
            // Any verdict not listed falls through to the UNKNOWN text, which attributes it to a
            // refused query.
            var text = result.Verdict switch
            {
                StepVerdict.Walkable => $"walkable - ground at Y {result.GroundedTarget.Y:F4}, " +
                    $"height change {result.HeightChange:+0.000000;-0.000000;0.000000}, slope " +
                    $"{result.SlopeDegrees:F1} deg",
                StepVerdict.NoGround => "no ground found there at all, and nothing blocking either",
                StepVerdict.GroundNotSupport => $"there is ground but it is not support - slope " +
                    $"{result.SlopeDegrees:F1} deg against 55.10 " +
                    "allowed, or the wrong material",
                StepVerdict.HeightChange => result.HeightChange > 0
                    ? $"a rise of {result.HeightChange:+0.00;-0.00;0.00} is at or past the game's own climb " +
                      $"threshold of {MovementRules.StepHeight:F2}, so THE GAME refuses this too - it is not our limit"
                    : $"a drop of {result.HeightChange:+0.00;-0.00;0.00} is steeper than the game will resolve " +
                      "while keeping you on your feet, so it would start a fall instead. We refuse because " +
                      "where a fall ends is not certifiable - you keep steering in the air",
                StepVerdict.Obstructed => Obstruction(result),
                StepVerdict.EndpointContact => "the game makes a contact at this endpoint rather than a " +
                    $"step, height change {result.HeightChange:+0.000000;-0.000000;0.000000}",
                StepVerdict.RaiseNotEstablished => $"a rise of " +
                    $"{result.HeightChange:+0.000000;-0.000000;0.000000} - NOT CERTIFIED: {result.Detail}",
                StepVerdict.NoHeadroom => $"the step up of {result.HeightChange:+0.00;-0.00;0.00} is " +
                    "within the limit, but something overhead stops the body being raised into place - " +
                    (result.Blocker.MeshPath is { Length: > 0 } blocker ? blocker : "an unnamed collider"),
                _ => "UNKNOWN - a query was refused, so nothing is known about this direction",
            };
            // RaiseNotEstablished already includes Detail in its own text, so it is excluded here
            // to avoid writing it twice.
            var detail = result.Detail.Length > 0 && result.Verdict != StepVerdict.RaiseNotEstablished
                ? " [" + result.Detail + "]" : string.Empty;
            log.Debug($"[route] {label}: {text}{detail} ({result.QueriesUsed} queries)");

            // Without support, only a refusal reason is logged. A direction with no support and no
            // refusal text logs nothing further.
            if (!result.Support.HasSupport)
            {
                if (result.Support.Refusal.Length > 0)
                    log.Debug($"[route]   support: none — {result.Support.Refusal}");
                continue;
            }
            log.Debug($"[route]   support: broad hit at Y {result.Support.Broad.Height:F4} " +
                $"(slope ok {result.Support.Broad.SlopeValid}); " +
                $"{(result.Support.Narrow.Hit ? $"narrow hit at Y {result.Support.Narrow.Height:F4} (slope ok {result.Support.Narrow.SlopeValid}); heights near {result.Support.HeightsNear}; selected {(result.Support.SelectedNarrow ? "narrow" : "broad")}" : "narrow MISSED, so the client would use the broad result")}" +
                $"; chosen height Y {result.Support.Height:F4}");
            // Report every hit, not only the chosen one.
            ReportProbe("broad", result.Support.Broad, dest);
            if (result.Support.Narrow.Hit)
                ReportProbe("narrow", result.Support.Narrow, dest);
        }
        // The totals count all eight directions, including those that ended without support or
        // were skipped by the continue above.
        log.Debug($"[route] {walkable} of 8 directions walkable, {queries} queries used in total — " +
            "compare these against what you know of your surroundings before any of it is trusted");
    }
}
