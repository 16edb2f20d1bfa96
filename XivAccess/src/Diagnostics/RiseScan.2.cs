/*
 * Checks that the player stands on certified support, then walks up to twenty real steps along
 * each of eight bearings 45 degrees apart, passing every step through the step test and logging
 * the results to the journal. Each walk starts from the player's position, moves on from the
 * grounded target each step returns, and stops at the first step that is not walkable. Run keeps
 * three running totals (certified rises, refused rises and collision queries) and passes them by
 * reference into every walk, so the closing line counts the whole scan.
 */
using System;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.World;

namespace XivAccess.Diagnostics;

/// <summary>
/// Walks outward from the player in eight compass directions in real steps and reports every
/// height change the step test measures, so the diagnostic answers the same question the
/// route search asks rather than a different, easier one.
/// </summary>
internal sealed class RiseScan {
    private const float Reach = 4f;
    /// <summary>
    /// This caps the steps taken per bearing, and it also sets the reach printed in the opening log
    /// line (steps times the segment length).
    /// </summary>
    private static readonly int StepsPerBearing = 20;

    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly SupportQuery support;
    private readonly StepTest steps;
    private readonly GameDirections compass;

    public RiseScan(Journal log, IObjectTable objects, SupportQuery support, StepTest steps, GameDirections compass) {
        this.log = log;
        this.objects = objects;
        this.support = support;
        this.steps = steps;
        this.compass = compass;
    }

    /// <returns>What was scanned and what the answer was, for the chat box.</returns>
    public string Run() {
        this.log.Section("rise scan");

        var player = this.objects.LocalPlayer;
        if (player is null) {
            this.log.Line("[rise] nothing scanned — no character in the world");
            return "no character in the world";
        }

        var origin = player.Position;
        var from = this.support.Evaluate(origin);
        // Without valid support there is no starting height to compare step results against, so
        // the scan stops before any step is tested.
        if (!from.HasValidSupport) {
            // Saying WHY matters: support that exists but is not a floor is not the same as no support.
            var why = from.HasSupport
                ? $"the surface under you is not a floor - it fails the slope test at {MovementRules.SlopeDegrees(from.Selected.Surface.SupportNormal):F1} deg"
                : from.Refusal;
            this.log.Line("[rise] no certified support where you are standing — " + why);
            return "you are not on certified support, so there is nothing to scan from";
        }

        var standingY = from.Height;
        this.log.Line($"[rise] from ({origin.X:F2}, {origin.Y:F2}, {origin.Z:F2}), support at Y {standingY:F4}");
        this.log.Line($"[rise] walking up to {StepsPerBearing * MovementRules.SegmentLength:F2} yalms along each of the " +
            $"eight bearings in {StepsPerBearing} real steps of {MovementRules.SegmentLength:F3}, reporting " +
            "every height change the step test measures");

        var reported = 0;
        var refusedRise = 0;
        // This starts with the queries the starting support check spent, so the total logged at
        // the end covers the whole scan and not just the walks.
        var queries = from.QueriesUsed;

        for (var bearingIndex = 0; bearingIndex < 8; bearingIndex++) {
            // Bearing 0 gives direction (0, 0, -1) and bearing 2 (π/2) gives (1, 0, 0); each index
            // turns a further 45 degrees.
            var angle = (bearingIndex * Math.PI) / 4;
            var direction = new Vector3((float)Math.Sin(angle), 0f, (float)-Math.Cos(angle));
            // The compass owns the mapping (GameDirections).
            var reading = this.compass.Of(direction.X, direction.Z);
            // An empty compass reading falls back to the raw angle, so index 3 is labelled
            // "bearing 135".
            var label = reading.Length > 0 ? reading : $"bearing {bearingIndex * 45}";

            this.Walk(label, origin, direction, ref reported, ref refusedRise, ref queries);
        }

        this.log.Line($"[rise] {reported} rise(s) certified through the client's raise sequence, {refusedRise} refused, {queries} queries used");
        if (reported == 0 && refusedRise == 0) {
            this.log.Line(
                "[rise] no step anywhere in reach resolved upward, so the step-up path was not exercised. There is " +
                "no scalar height band any more: the client's late rise gate is armed only when its narrow probe fails " +
                "the slope rule, which no certificate here allows, so what bounds a rise is the geometry — the " +
                "support probes, the upward clearance sweep, the classifier and the transition sweep. Run " +
                "this again whenever you happen to be somewhere else.");
        }

        return $"rise scan written to the journal: {reported} rise(s) certified, {refusedRise} refused";
    }

    private void Walk(string where, Vector3 start, Vector3 direction, ref int risesCertified, ref int risesRefused, ref int queries) {
        var at = start;
        var travelled = 0f;
        var largest = 0f;
        var largestAt = 0f;
        string detail = string.Empty;

        // An empty refusal means the ordinary grounded solver applies and the step test may use
        // it; otherwise every step is evaluated without it. The check and its log line run once
        // per bearing.
        var overlayOwnsTheOutcome = MovementRules.GroundedRefusal(this.objects.LocalPlayer);
        var useTheOverlayAsIs = overlayOwnsTheOutcome.Length == 0;

        if (!useTheOverlayAsIs) {
            this.log.Line(
                $"[rise] the ordinary grounded solver is not what would move you — {overlayOwnsTheOutcome} — so every " +
                "step reports Unknown");
        }

        for (var i = 0; i < StepsPerBearing; i++) {
            var target = StepTest.StepWithin(at, direction);
            var travel = Vector3.Distance(at, target);
            var result = this.steps.Evaluate(at, target, useTheOverlayAsIs);
            queries += result.QueriesUsed;

            // A step counts at most once: a certified rise is never also counted as refused, and
            // other verdicts that block a step count toward neither total.
            if (result.RiseCertified) {
                risesCertified++;
            } else if (result.Verdict is StepVerdict.ExceedsStepUp or StepVerdict.TransitionObstructed) {
                // A height gain the client's warp would decline, or one that
                // exists but lands somewhere it will not retain.
                risesRefused++;
            }

            // This compares magnitudes but keeps the sign, so a 0.3 drop beats a 0.2 rise and is
            // stored as -0.3; on a tie the earlier step stays.
            if (MathF.Abs(result.HeightChange) > MathF.Abs(largest)) {
                largest = result.HeightChange;
                // Distance is measured to the far end of this step, so two completed steps of 0.5
                // plus this one of 0.5 gives 1.5.
                largestAt = travelled + travel;
                detail = Describe(result);
            }

            // A step that cannot be walked ends this bearing, but the largest change so far, which
            // may come from that very step, is still summarised.
            if (!result.Walkable) {
                this.log.Line($"[rise] {where}: walked {travelled:F2} yalms, then {result.Verdict} at {travelled + travel:F2} — {Describe(result)}");
                this.Summarise(where, largest, largestAt, detail);
                return;
            }

            // The next step starts from where this one settled on the ground, not from the raw
            // target, so height changes chain along the real surface.
            at = result.GroundedTarget;
            travelled += travel;
        }

        this.log.Line($"[rise] {where}: walked the whole {travelled:F2} yalms, every step certified");
        this.Summarise(where, largest, largestAt, detail);
    }

    private static string Describe(StepResult result) {
        var detail = result.Detail;
        // Only an obstruction has a blocker worth naming; every other verdict reports the step
        // test's own detail text.
        if (result.Verdict != StepVerdict.Obstructed) {
            return detail;
        }

        var endpoint = result.Blocker.MeshPath;
        var blockedBy = endpoint is { Length: > 0 } ? endpoint : "an unnamed collider";
        return $"blocked {result.Blocker.Distance:F3} yalms along by {blockedBy} " +
               $"(material 0x{result.Blocker.EffectiveMaterial:X})";
    }

    private void Summarise(string where, float largest, float largestAt, string detail) {
        // Zero here means no step measured any height change, because any non-zero change would
        // have replaced the initial zero.
        if (largest == 0f) {
            this.log.Line($"[rise] {where}:   no step measured any height change at all");
            return;
        }

        // The custom format always shows a sign, for example +0.2500 for a rise and -0.1000 for a
        // drop.
        this.log.Line($"[rise] {where}:   largest single-step height change {largest:+0.0000;-0.0000;0.0000} at " +
            $"{largestAt:F2} yalms out" + (detail.Length > 0 ? $" — {detail}" : string.Empty));
    }
}
