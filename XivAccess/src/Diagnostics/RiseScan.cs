using System;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Walks outward along the eight bearings from wherever the player is
/// standing, in the step the step test takes (<see cref="StepTest"/>), until
/// a step is not walkable or the bearing's steps run out, and reports the
/// largest height change met along the way, how many rises were certified
/// and how many were refused.
/// </summary>
internal sealed class RiseScan
{
    /// <summary>
    /// How far each bearing is meant to reach, in yalms.
    /// </summary>
    private const float Reach = 4f;

    /// <summary>
    /// Each bearing takes at most this many steps. A bearing that stays walkable throughout stops
    /// here, however far it has walked.
    /// </summary>
    private static readonly int StepsPerBearing = 20;

    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly SupportQuery support;
    private readonly StepTest steps;
    private readonly GameDirections compass;

    public RiseScan(Journal log, IObjectTable objects, SupportQuery support, StepTest steps, GameDirections compass)
    {
        this.log = log;
        this.objects = objects;
        this.support = support;
        this.steps = steps;
        this.compass = compass;
    }

    /// <returns>What was reported, for the chat line; the detail is in the journal.</returns>
    public string Run()
    {
        log.DebugSection("rise scan");

        var player = objects.LocalPlayer;
        if (player == null)
        {
            log.Debug("[rise] nothing scanned — no character in the world");
            return "no character in the world";
        }

        var origin = player.Position;
        var here = support.Evaluate(origin);
        // HasSupport alone says nothing about whether that floor passes the
        // slope rule, so state which refusal the player is actually under.
        if (!here.HasValidSupport)
        {
            string why;
            if (!here.HasSupport)
            {
                why = here.Refusal;
            }
            else
            {
                var floor = here.Selected!.Surface;
                why = $"the surface under you is not a floor - it fails the slope test at " +
                      $"{MovementRules.SlopeDegrees(floor.SupportNormal):F1} deg";
            }
            // Developer trace; the chat line states the same thing.
            log.Debug($"[rise] no certified support where you are standing — {why}");
            return "you are not on certified support, so there is nothing to scan from";
        }

        log.Debug($"[rise] from ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}), support at Y {here.Height:F4}");
        // The reach in the next line is computed as 20 × 0.2 = 4.00 yalms. The distance each
        // bearing actually walked is reported by Walk.
        log.Debug(
            $"[rise] walking up to {StepsPerBearing * StepTest.MaxStepLength:F2} yalms along each of the " +
            $"eight bearings in {StepsPerBearing} real steps of {StepTest.MaxStepLength:F3}, reporting " +
            "every height change the step test measures");

        var certified = 0;
        var refused = 0;
        // The support probe's queries are counted in the total, along with every step's.
        var queries = here.QueriesUsed;
        for (var bearing = 0; bearing < 8; bearing++)
        {
            var angle = bearing * Math.PI / 4d;
            // Bearing 0 is (0, 0, -1) and bearing 2 (90°) is (1, 0, 0), in 45° increments.
            var direction = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));
            var named = compass.Of(direction.X, direction.Z);
            // When the compass gives no name, the bearing is labelled in degrees, for example
            // "bearing 135" for bearing 3.
            var label = named.Length > 0 ? named : $"bearing {bearing * 45}";
            Walk(label, origin, direction, ref certified, ref refused, ref queries);
        }
        log.Debug($"[rise] {certified} rise(s) certified through the client's raise sequence, {refused} refused, {queries} queries used");

        if (certified == 0 && refused == 0)
        {
            log.Debug(
                "[rise] no step anywhere in reach resolved upward, so the step-up path was not exercised. "
                + "There is no scalar height band any more: the client's late rise gate is armed only when "
                + "its narrow probe fails the slope rule, which no certificate here allows, so what bounds a "
                + "rise is the geometry — the support probes, the upward clearance sweep, the classifier and "
                + "the transition sweep. Run this again whenever you happen to be somewhere else.");
        }

        return $"rise scan written to the journal: {certified} rise(s) certified, {refused} refused";
    }

    private void Walk(
        string where, Vector3 start, Vector3 direction, ref int risesCertified, ref int risesRefused, ref int queries)
    {
        var current = start;
        var walked = 0f;
        var biggest = 0f;
        var biggestAt = 0f;
        var biggestDetail = string.Empty;

        // Whether the ordinary grounded solver applies is read once per bearing.
        var refusal = MovementRules.GroundedRefusal(objects.LocalPlayer);
        // Walk runs once per bearing, so a refusal here is logged once for each of the eight
        // bearings.
        var grounded = refusal.Length == 0;
        if (!grounded)
        {
            log.Debug("[rise] the ordinary grounded solver is not what would move you — " + refusal + " — so every step reports Unknown");
        }

        for (var i = 0; i < StepsPerBearing; i++)
        {
            var target = StepTest.StepWithin(current, direction);
            var distance = Vector3.Distance(current, target);

            var result = steps.Evaluate(current, target, grounded);
            queries += result.QueriesUsed;

            if (result.RiseCertified)
            {
                risesCertified++;
            }
            else if (result.Verdict is StepVerdict.Obstructed or StepVerdict.GroundChanged or StepVerdict.FallArc)
            {
                risesRefused++;
            }

            var change = result.HeightChange;
            // The strict comparison keeps the first of equal magnitudes. The sign is kept, so a
            // drop is reported as negative.
            if (Math.Abs(change) > Math.Abs(biggest))
            {
                biggest = change;
                // The distance to the far end of the step that produced the change.
                biggestAt = walked + distance;
                biggestDetail = Describe(result);
            }

            // An unwalkable step has already been weighed for the largest change above, so the
            // change it measured is still reported.
            if (!result.Walkable)
            {
                log.Debug(
                    $"[rise] {where}: walked {walked:F2} yalms, " +
                    $"then {result.Verdict} at {walked + distance:F2} — {Describe(result)}");
                Summarise(where, biggest, biggestAt, biggestDetail);
                return;
            }

            // The next step starts from the grounded target, so the heights follow the floor
            // instead of the raw target.
            current = result.GroundedTarget;
            walked += distance;
        }

        log.Debug($"[rise] {where}: walked the whole {walked:F2} yalms, every step certified");
        Summarise(where, biggest, biggestAt, biggestDetail);
    }

    private static string Describe(StepResult result)
    {
        var detail = result.Detail;
        if (result.Verdict != StepVerdict.Obstructed)
        {
            return detail;
        }
        // For an obstruction, the fields the decision was made on make the
        // refusal judgeable later without re-running it.
        var meshPath = result.Blocker.MeshPath;
        // A null or empty mesh path are both reported as unnamed.
        var blocker = string.IsNullOrEmpty(meshPath) ? "an unnamed collider" : meshPath;
        return $"blocked {result.Blocker.Distance:F3} yalms along by {blocker} " +
               $"(material 0x{result.Blocker.EffectiveMaterial:X})";
    }

    /// <summary>
    /// The one line per bearing worth reading: the largest single-step height
    /// change met along it, where, and what the step test said about it.
    /// </summary>
    private void Summarise(string where, float largest, float largestAt, string detail)
    {
        // Exactly zero only when no step, including a first step that was unwalkable, measured any
        // change.
        if (largest == 0f)
        {
            log.Debug($"[rise] {where}:   no step measured any height change at all");
            return;
        }

        log.Debug(
            $"[rise] {where}:   largest single-step height change {largest:+0.0000;-0.0000;0.0000} " +
            $"at {largestAt:F2} yalms out" +
            (detail.Length > 0 ? " — " + detail : string.Empty));
    }
}
