/*
 * Decides, for an actor standing on ground, whether a short horizontal move to a target point can
 * be given a definite outcome, and which outcome that is. Evaluate runs a fixed chain of stages:
 * input guards, a body sweep along the segment, a support evaluation at the target, slope and
 * endpoint-certificate checks, a drop limit, an upward clearance sweep and a diagonal transition
 * sweep. The first stage that fails decides the StepResult verdict. Every query issued up to that
 * point is counted and returned with the result. StepWithin is a separate static helper that
 * scales a direction into a target point within the step limit.
 */
namespace XivAccess.World;

/// <summary>
/// Tests whether a one-segment step along a direction, from a grounded actor, ends on a surface
/// whose outcome this library can certify as the client's own result.
/// </summary>
/// <remarks>
/// A step here is a horizontal move of no more than <see cref="MaxStepLength"/> yalms. It runs
/// a body sweep over the segment, evaluates the support at the destination, checks the slope and the
/// endpoint classifier certificate, rejects a drop past the client's threshold, and checks the upward
/// clearance and the diagonal transition before certifying the move.
/// </remarks>
internal sealed class StepTest
{
    /// <summary>
    /// The longest horizontal step, in yalms, that this test reproduces.
    /// </summary>
    public const float MaxStepLength = 0.2f;

    /// <summary>
    /// Issues every body sweep in Evaluate: along the segment, upward at the destination, and along
    /// the diagonal transition.
    /// </summary>
    private readonly CollisionQuery collision;
    /// <summary>
    /// Evaluates the support under the destination, and supplies the static certificate and
    /// preprocessing checks used after the slope test.
    /// </summary>
    private readonly SupportQuery support;

    public StepTest(CollisionQuery collision, SupportQuery support)
    {
        this.collision = collision;
        this.support = support;
    }

    public static int MaxQueriesPerStep => 6;

    /// <summary>
    /// Returns <paramref name="from"/> advanced along <paramref name="direction"/> scaled by
    /// <see cref="MaxStepLength"/>, or, when that overshoots <see cref="MaxStepLength"/>
    /// horizontally, by the longest scale a 32-iteration bisection finds that stays within it.
    /// </summary>
    public static System.Numerics.Vector3 StepWithin(System.Numerics.Vector3 from, System.Numerics.Vector3 direction)
    {
        // Measures only X and Z, so a vertical component in the direction never counts against the
        // step limit.
        float horizontal(System.Numerics.Vector3 reference, System.Numerics.Vector3 candidate)
            => ClientGeometry.Length(new(candidate.X - reference.X, 0, candidate.Z - reference.Z));

        var full = MaxStepLength;
        var atFull = from + (direction * full);
        // A direction whose horizontal length is at most 1 fits at full scale. For example, (1, 0,
        // 0) gives exactly 0.2 horizontally and is returned without bisection.
        if (horizontal(from, atFull) <= full)
        {
            return atFull;
        }

        // Starts at the origin point, so if no midpoint ever fits (for instance when the direction
        // holds NaN and every comparison fails), the start itself is returned.
        var best = from;
        var low = 0.0f;
        var high = full;
        // Keeps low as a scale known to fit and high as one that overshoots, halving the gap each
        // pass. For direction (3, 0, 4) the horizontal length is 5 × scale, so low converges to
        // about 0.04 and best to from + (0.12, 0.16 scaled Y, 0.16).
        for (var i = 0; i < 32; i++)
        {
            var mid = (low + high) * 0.5f;
            var atMid = from + (direction * mid);
            if (horizontal(from, atMid) <= full)
            {
                low = mid;
                best = atMid;
            }
            else
            {
                high = mid;
            }
        }

        return best;
    }

    /// <summary>
    /// Explains why the selected support surface produced no usable slope.
    /// </summary>
    private static string WhyNoSlope(SurfaceHit surface)
    {
        // The checks run from the most basic missing information to the most specific, so the
        // first reason that applies is the one reported.
        if (!surface.HasCollider)
        {
            return "the hit reported no collider at all, so the normal came from the raw hit field";
        }

        if (surface.Type == null)
        {
            return $"the collider's vtable is not one this build recognises (offset 0x{surface.VirtualTableOffset:X}), so no type-specific normal could be read";
        }

        if (surface.Type == FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Streamed)
        {
            return "the collider is Streamed, which the client's own normal extractor rejects";
        }

        // A zero normal skips this branch and falls through to the generic message. A normal with
        // Y of exactly 0 is reported as a wall.
        var supportNormal = surface.SupportNormal;
        if (supportNormal != System.Numerics.Vector3.Zero && supportNormal.Y <= 0)
        {
            return
                $"its normal points sideways or downwards (Y is {supportNormal.Y:F3}), and the client requires " +
                $"a positive Y before it measures any angle - a {surface.Type} face like this one is a " +
                $"wall or a ceiling, not ground";
        }

        return
            $"the collider is {surface.Type} and its normal came out unusable " +
            $"(reported {Show(surface.ReportedNormal)}, from the triangle {Show(surface.TriangleNormal)})";
    }

    private static string Show(System.Numerics.Vector3 v)
        => $"({v.X:F3}, {v.Y:F3}, {v.Z:F3})";

    /// <summary>
    /// Each early return builds a StepResult whose query count covers only the work done before it.
    /// The seventh argument becomes true once the endpoint certificate stage has been reached, and
    /// the final argument is true only for a certified rise.
    /// </summary>
    public StepResult Evaluate(System.Numerics.Vector3 from, System.Numerics.Vector3 towards, bool actorGrounded)
    {
        var queries = 0;

        // A jump or fall, or a forced-movement state, is a different branch of the update
        // function entirely. Refusing to say anything beats quietly computing the grounded
        // answer for someone who asked about a falling actor.
        if (!actorGrounded)
        {
            // Returns before any query, so a refused non-grounded request reports zero queries
            // used.
            return new StepResult(
                StepVerdict.Refused, default, 0.0f, float.NaN, queries, default, false,
                "the actor is not in the ordinary grounded state (jump/fall phase must be 0 and movement state must be Normal), so the client's grounded movement solve — the only thing this test reproduces — is not what would run",
                default, false);
        }

        // This start-height body centre is the origin for both the segment sweep and the later
        // diagonal transition sweep.
        var body = MovementRules.BodyCentre(from);
        // The vertical difference between from and towards is dropped here. Only the horizontal
        // length is checked against the limit, and the destination height comes from the support
        // query instead.
        var horizontalDelta = new System.Numerics.Vector3(towards.X - from.X, 0, towards.Z - from.Z);
        var requestedLength = ClientGeometry.Length(horizontalDelta);

        SurfaceHit sweptGroundSurface = default;
        var sweptGroundFound = false;

        // This check must come before the range checks, because NaN fails both <= 0 and >
        // MaxStepLength and would otherwise reach the sweep.
        if (!float.IsFinite(requestedLength))
        {
            return new StepResult(
                StepVerdict.Refused, default, 0.0f, float.NaN, queries, default, false,
                "the requested step length is not a finite number", default, false);
        }

        // A target directly above or below the start has zero horizontal length and is reported as
        // not certifiable rather than refused.
        if (requestedLength <= 0)
        {
            return new StepResult(
                StepVerdict.NotCertifiable, default, 0.0f, float.NaN, queries, default, false,
                "the step has no horizontal motion, and the client's segment solver is not entered at all for that, so there is no sequence to reproduce",
                default, false);
        }

        // For example, a 0.25-yalm step is rejected here without any query. A caller can use
        // StepWithin to build a target that passes this check.
        if (requestedLength > MaxStepLength)
        {
            return new StepResult(
                StepVerdict.NotCertifiable, default, 0.0f, float.NaN, queries, default, false,
                $"the step is {requestedLength:R} yalms, longer than the client's {MaxStepLength:R} " +
                $"subdivision limit, so its segmented movement prefix and the contact response between its segments would have to be reproduced first",
                default, false);
        }

        // The body is swept over the segment first; a contact there, or a credited Stage A
        // hit when the body sweep is clear, marks the step as ending on swept ground.
        if (requestedLength > 0)
        {
            // Normalising the horizontal delta keeps the sweep flat even when towards differs in
            // height from the start.
            if (!ClientGeometry.TryNormalise(horizontalDelta, out var sweepDirection, out _))
            {
                return new StepResult(
                    StepVerdict.Refused, default, 0.0f, float.NaN, queries, default, false,
                    "the step direction could not be normalised to a finite vector", default, false);
            }

            // The sweep reaches 0.01 past the target, so a 0.2 step sweeps 0.21. Contacts just
            // beyond the endpoint therefore still count as swept ground.
            const float sweepClearance = 0.01f;
            var sweepDistance = requestedLength + sweepClearance;
            var sweepOutcome = collision.Sweep(
                body,
                MovementRules.BodyRadius,
                sweepDirection,
                sweepDistance,
                MaterialFilters.BodyContact,
                out var blockingSurface);
            queries++;

            if (sweepOutcome == QueryOutcome.Refused)
            {
                return new StepResult(
                    StepVerdict.Refused, default, 0.0f, float.NaN, queries, default, false,
                    string.Empty, default, false);
            }

            // An accepted sweep means a contact. Its surface is kept, but the verdict waits until
            // the support evaluation has run, so the result can still carry the support data.
            if (sweepOutcome == QueryOutcome.Accepted)
            {
                sweptGroundFound = true;
                sweptGroundSurface = blockingSurface;
            }
            else
            {
                // A second sweep with the StageA filter runs only when the body-contact sweep is
                // clear. It can raise the query count for this stage to two.
                var stageASweep = collision.Sweep(
                    body,
                    MovementRules.BodyRadius,
                    sweepDirection,
                    sweepDistance,
                    MaterialFilters.StageA,
                    out var stageASweepSurface);
                queries++;

                if (stageASweep == QueryOutcome.Refused)
                {
                    return new StepResult(
                        StepVerdict.Refused, default, 0.0f, float.NaN, queries, default, false,
                        string.Empty, default, false);
                }

                if (stageASweep == QueryOutcome.Accepted)
                {
                    sweptGroundFound = true;
                    sweptGroundSurface = stageASweepSurface;
                }
            }
        }

        // Support is sampled at the target X and Z but at the starting height, so the ground found
        // is relative to the actor's current level.
        var afterSweep = support.Evaluate(
            new System.Numerics.Vector3(towards.X, from.Y, towards.Z));
        queries += afterSweep.QueriesUsed;

        // A failure without support is treated as a refusal only when its text contains "refused".
        // Any other unsupported outcome becomes NoSupport below.
        if (afterSweep.Refusal.Length > 0 && !afterSweep.HasSupport && afterSweep.Refusal.Contains("refused"))
        {
            return new StepResult(
                StepVerdict.Refused, default, 0.0f, float.NaN, queries, default,
                false, afterSweep.Refusal, afterSweep, false);
        }

        if (!afterSweep.HasSupport)
        {
            return new StepResult(
                StepVerdict.NoSupport, default, 0.0f, float.NaN, queries, default,
                false, afterSweep.Refusal, afterSweep, false);
        }

        // Reads the pass that the support query chose, narrow or broad. That pass's surface normal
        // gives the slope reported by every later verdict.
        var whichPass = afterSweep.SelectedNarrow ? afterSweep.Narrow : afterSweep.Broad;
        var surface = whichPass.Surface;
        var slope = MovementRules.SlopeDegrees(surface.SupportNormal);
        var providedHeight = afterSweep.Height;
        var certifiedPosition = new System.Numerics.Vector3(towards.X, providedHeight, towards.Z);

        // A swept contact wins over the slope and certificate checks. movedEarly is true when the
        // support height is finite and within StepHeight of the start. For example, a support 0.1
        // below the start with a larger StepHeight sets it.
        if (sweptGroundFound)
        {
            var movedEarly = float.IsFinite(providedHeight) &&
                             System.MathF.Abs(providedHeight - from.Y) <= MovementRules.StepHeight;
            return new StepResult(
                StepVerdict.Obstructed,
                certifiedPosition,
                providedHeight - from.Y,
                slope,
                queries,
                sweptGroundSurface,
                movedEarly,
                "the body sweep contacted an obstructing surface",
                afterSweep,
                false);
        }

        // A NaN slope means no usable normal, and WhyNoSlope explains why. Otherwise the angle was
        // computed but the pass marked it invalid.
        if (!whichPass.SlopeValid)
        {
            var reason = float.IsNaN(slope)
                ? "the selected support surface is not a floor at all - " + WhyNoSlope(whichPass.Surface)
                : $"the selected support surface fails the slope test at {slope:F1} deg";
            return new StepResult(
                StepVerdict.SlopeRejected, certifiedPosition, 0.0f, slope, queries, default,
                false, reason, afterSweep, false);
        }

        // Seeds the endpoint history from the starting height for the certificate check below.
        var destinationHistory = requestedLength > 0
            ? EndpointHistory.FreshFirstDestinationEndpoint(from.Y)
            : EndpointHistory.None;

        var vertical = providedHeight - from.Y;

        // The destination body centre at the starting height. It feeds the certificate and is also
        // the origin of the upward clearance sweep.
        var restoredBody = MovementRules.BodyCentre(new System.Numerics.Vector3(towards.X, from.Y, towards.Z));
        var certificate = SupportQuery.CertifiesClassifierFreeAtFirstEndpoint(in afterSweep, restoredBody, in destinationHistory, true);
        // Either a high-angle preprocessing result or a certificate that is not free stops the
        // step. The certificate's own explanation is appended to the reason.
        if (SupportQuery.PreprocessHighAngle(in afterSweep) || !certificate.Free)
        {
            return new StepResult(
                StepVerdict.NotCertifiable, certifiedPosition, vertical, slope, queries, default, true,
                "the endpoint classifier is not certified free here - " + certificate.Why, afterSweep, false);
        }

        // From here on, the certificate's postprocessed height replaces the support height for the
        // drop, clearance, transition and final results.
        var selectedHeight = certificate.PostprocessedSelectedHeight;
        if (!float.IsFinite(selectedHeight))
        {
            return new StepResult(
                StepVerdict.NotCertifiable, certifiedPosition, vertical, slope, queries, default, true,
                "the certificate that held does not establish the postprocessed selected height the client carries forward, so which sequence the client would run cannot be determined",
                afterSweep, false);
        }

        var selectedPosition = new System.Numerics.Vector3(towards.X, selectedHeight, towards.Z);
        // The comparison is strict, so a drop of exactly StepHeight still passes. Rises never trip
        // this check, because the difference is negative for them.
        var dropTooFar = from.Y - selectedHeight > MovementRules.StepHeight;
        var move = selectedHeight - from.Y;

        if (dropTooFar)
        {
            return new StepResult(
                StepVerdict.DangerousDropRejected, selectedPosition, move, slope, queries, default, true,
                $"the drop of {from.Y - selectedHeight:F4} is past the client's {MovementRules.StepHeight:F7} " +
                "threshold, so it restores the starting height and advances only sideways - the lower " +
                "ground is never its endpoint, so there is nothing here to step onto",
                afterSweep,
                false);
        }

        // Only rises get a clearance sweep. It goes straight up by the rise amount from the
        // restored body, with no extra margin, unlike the other sweeps.
        if (selectedHeight > from.Y)
        {
            var clearanceOutcome = collision.Sweep(
                restoredBody, MovementRules.BodyRadius, System.Numerics.Vector3.UnitY, move, MaterialFilters.BodyContact, out var clearanceHit);
            queries++;

            if (clearanceOutcome == QueryOutcome.Refused)
            {
                return new StepResult(
                    StepVerdict.Refused, selectedPosition, move, slope, queries, default, true,
                    "the upward clearance sweep was refused", afterSweep, false);
            }

            if (clearanceOutcome == QueryOutcome.Accepted)
            {
                return new StepResult(
                    StepVerdict.NoHeadroom, selectedPosition, move, slope, queries, clearanceHit, true,
                    "the upward sweep at the destination contacted something", afterSweep, false);
            }
        }

        // Positive when the destination is lower than the start, and negative for a rise.
        var verticalDifference = from.Y - selectedHeight;

        // Runs for any rise, and for a drop of up to StepHeight, when the height change is at
        // least CompareEpsilon in size. Destinations level with the start within that epsilon skip
        // the transition sweep.
        if (System.MathF.Abs(verticalDifference) >= SupportQuery.CompareEpsilon && verticalDifference <= MovementRules.StepHeight)
        {
            // The offset between the two body centres is diagonal whenever the heights differ.
            // This is the path the final sweep tests.
            var offset = MovementRules.BodyCentre(selectedPosition) - body;
            var span = ClientGeometry.Length(offset);
            if (!float.IsFinite(span))
            {
                return new StepResult(
                    StepVerdict.Refused, selectedPosition, move, slope, queries, default, true,
                    "the transition span is not a finite number", afterSweep, false);
            }

            if (span > 0.0f)
            {
                if (!ClientGeometry.TryNormalise(offset, out var direction, out _))
                {
                    return new StepResult(
                        StepVerdict.Refused, selectedPosition, move, slope, queries, default, true,
                        "the transition direction could not be normalised to a finite vector", afterSweep, false);
                }

                var transitionOutcome = collision.Sweep(
                    body, MovementRules.BodyRadius, direction, span + 0.01f, MaterialFilters.BodyContact, out var transitionHit);
                queries++;

                if (transitionOutcome == QueryOutcome.Refused)
                {
                    return new StepResult(
                        StepVerdict.Refused, selectedPosition, move, slope, queries, default, true,
                        "the transition sweep was refused", afterSweep, false);
                }

                // Hits past span, inside the 0.01 margin, are ignored. Because of the negated
                // comparison, a NaN hit distance counts as an obstruction.
                if (transitionOutcome == QueryOutcome.Accepted && !(transitionHit.Distance > span))
                {
                    return new StepResult(
                        StepVerdict.Obstructed, selectedPosition, move, slope, queries, transitionHit, true,
                        "the diagonal transition sweep to the raised position contacted something, and the " +
                        "client's back-off and re-aim from there is not reproduced", afterSweep, false);
                }
            }
        }

        // Reached only after every stage passed. The last argument is true only when the selected
        // height is above the start.
        return new StepResult(
            StepVerdict.Certified, selectedPosition, move, slope, queries, default, true,
            $"certified: vertical move {move:F4}, {certificate.Why}",
            afterSweep,
            move > 0);
    }
}
