using System;
using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// The composed body-support selector: a broad capsule sweep, then the narrow probe that may
/// re-seat the support height when the two results lie close enough together.
/// </summary>
internal sealed class SupportQuery
{
    // The radii of the two capsule sweeps.
    public const float BroadRadius = 0.5f;
    public const float NarrowRadius = 0.005f;

    /// <summary>
    /// The sweep origin sits this far above the root. Derive subtracts it again, together with the
    /// sweep radius, to turn a contact height into a support height.
    /// </summary>
    public const float SupportLift = 1.011f;
    public const float ProbeDistance = 200f;
    /// <summary>
    /// Added to the broad-to-narrow gap in the status-2A test in Certify. That makes the test fire
    /// once the raw gap reaches 1.009 rather than 1.01.
    /// </summary>
    public const float HeightBias = 0.001f;

    /// <summary>The single-precision machine epsilon.</summary>
    public const float CompareEpsilon = 1.1920929E-07f;

    /// <summary>
    /// Just under a right angle, in radians. A support angle beyond it counts as steep.
    /// </summary>
    public const float SelectorAngle = 1.5697963f;

    private readonly CollisionQuery collision;

    public SupportQuery(CollisionQuery collision)
    {
        this.collision = collision;
    }

    /// <summary>
    /// The largest gap between the broad and the narrow support heights that still counts as near.
    /// </summary>
    public static float HeightsNearLimit => 1.01f;

    /// <summary>Evaluates the pair of support probes for the character whose root is <paramref name="root"/>.</summary>
    public SupportResult Evaluate(Vector3 root)
    {
        // Counts sweeps actually issued. It goes back on refusals too, so a refused broad sweep
        // reports 1 and a refused narrow sweep reports 2.
        int spent = 0;
        Vector3 origin = new Vector3(root.X, root.Y + SupportLift, root.Z);
        Vector3 direction = new Vector3(0f, -1f, 0f);

        // The broad sweep: radius 0.5, the body-contact filter.
        QueryOutcome broadOutcome = collision.Sweep(origin, BroadRadius, direction, ProbeDistance, MaterialFilters.BodyContact, out SurfaceHit hit);
        spent++;
        // A refusal and a clean miss are reported with separate reasons. Both stop before the
        // narrow sweep is issued.
        if (broadOutcome == QueryOutcome.Refused)
        {
            return SupportResult.Refused("the broad support sweep was refused", spent);
        }
        if (broadOutcome == QueryOutcome.Miss)
        {
            return SupportResult.Refused(
                "nothing below passes the client's contact filter", spent);
        }

        // The broad probe is derived first and always decides the result unless the narrow probe
        // is accepted below.
        SupportProbe primary = Derive(in hit, BroadRadius, origin);

        // The narrow probe: radius 0.005 and the same filter.
        QueryOutcome narrowOutcome = collision.Sweep(origin, NarrowRadius, direction, ProbeDistance, MaterialFilters.BodyContact, out SurfaceHit narrowHit);
        spent++;
        if (narrowOutcome == QueryOutcome.Refused)
        {
            return SupportResult.Refused("the narrow support sweep was refused", spent);
        }

        // A narrow miss leaves the default probe, with Hit false and height 0. It is returned as
        // the narrow payload unchanged.
        SupportProbe refinement = narrowOutcome == QueryOutcome.Hit
            ? Derive(in narrowHit, NarrowRadius, origin)
            : default;

        if (!refinement.Hit)
        {
            // The narrow probe missed, so the broad result stands and the narrow payload is the
            // zeroed record.
            return new SupportResult(true, primary.Height, false, false, primary, refinement, spent, string.Empty);
        }

        // Status 2B, in single precision: the broad and narrow support heights lie close together.
        bool near = primary.Height - refinement.Height <= HeightsNearLimit;

        bool acceptNarrow;
        // This tests the raw broad contact point's Y, not the derived broad height, against the
        // narrow height.
        if (near && !(hit.Point.Y - refinement.Height >= HeightsNearLimit) && refinement.SlopeValid)
        {
            acceptNarrow = true;
        }
        else if (near && !(hit.Point.Y - refinement.Height >= HeightsNearLimit) && !primary.SlopeValid)
        {
            acceptNarrow = true;
        }
        else
        {
            // A NaN angle, as from a zero normal, fails both comparisons. Unless the first two
            // arms applied, the broad height is then kept.
            float angle = SelectorAngleOf(primary.Surface.SupportNormal);
            // atan keeps the angle inside (-π/2, π/2). Here a negative angle means a normal with
            // negative Y, and a magnitude past SelectorAngle means a nearly horizontal normal. A
            // normal with Y exactly 0 and some horizontal part gives +∞ inside atan, so it counts
            // as steep.
            acceptNarrow = (angle < 0f || MathF.Abs(angle) > SelectorAngle) && near;
        }

        return new SupportResult(true, acceptNarrow ? refinement.Height : primary.Height, acceptNarrow, near, primary, refinement, spent, string.Empty);
    }

    /// <summary>The angle of a surface normal from the vertical, signed by the normal's Y.</summary>
    private static float SelectorAngleOf(Vector3 normal)
    {
        float radicand = normal.X * normal.X + normal.Z * normal.Z;
        // Dividing by Y makes the sign of the result follow the normal's Y.
        return MathF.Atan(MathF.Sqrt(radicand) / normal.Y);
    }

    /// <summary>Refines a swept surface into a support probe.</summary>
    private static SupportProbe Derive(in SurfaceHit hit, float radius, Vector3 origin)
    {
        // The closest point on the swept triangle bounds the support height from above.
        if (!ClientGeometry.TryClosestPointOnTriangle(hit.Point, hit.V1, hit.V2, hit.V3, out Vector3 candidate))
        {
            // No finite closest point: report a probe that did not hit.
            return new SupportProbe(false, 0f, false, hit);
        }

        // With contact Y 11.511 and the broad radius 0.5, raw = 11.511 - (0.5 + 1.011) = 10.0.
        float raw = hit.Point.Y - (radius + SupportLift);
        float candidateHeight = candidate.Y;
        Vector3 normal = hit.SupportNormal;
        float slopeRadians = MovementRules.SlopeRadians(normal);

        // A NaN slope counts as invalid, so no vertical-line height is tried for it.
        bool slopeValid = !float.IsNaN(slopeRadians) && slopeRadians < MovementRules.MaxSupportSlopeRadians;

        // On a valid slope, the height where the vertical line through the origin meets the
        // triangle replaces the closest point's height.
        if (slopeValid && Geometry.VerticalLineOnTriangle(new Vector3(origin.X, 0f, origin.Z), hit.V1, hit.V2, hit.V3, normal, out float y))
        {
            candidateHeight = y;
        }

        // The closest-point height caps the result, and raw is the floor beneath the vertical-line
        // or closest-point height. For example, with candidate.Y 10.2, candidateHeight 10.1 and raw
        // 10.0 the result is 10.1. If candidateHeight is 9.8, raw lifts it to 10.0.
        float height = MathF.Min(candidate.Y, MathF.Max(candidateHeight, raw));
        return new SupportProbe(true, height, slopeValid, hit);
    }

    /// <summary>
    /// The classifier certificate without endpoint history. It uses <see cref="EndpointHistory.None"/>,
    /// so the status-2A certificate is never given through this entry point.
    /// </summary>
    public static ClassifierCertificate CertifiesClassifierFree(
        in SupportResult support,
        Vector3 candidateBodyCentre,
        bool completeCertificateOnly = false) =>
        Certify(in support, candidateBodyCentre, EndpointHistory.None, completeCertificateOnly);

    /// <summary>
    /// The classifier certificate with the endpoint history of the current call, which supplies the
    /// prior root.
    /// </summary>
    public static ClassifierCertificate CertifiesClassifierFreeAtFirstEndpoint(
        in SupportResult support,
        Vector3 candidateBodyCentre,
        in EndpointHistory history,
        bool completeCertificateOnly = false) =>
        Certify(in support, candidateBodyCentre, history, completeCertificateOnly);

    /// <summary>
    /// Certifies the broad classifier and none of the outer policy, or refuses with a reason.
    /// </summary>
    private static ClassifierCertificate Certify(
        in SupportResult support,
        Vector3 candidateBodyCentre,
        in EndpointHistory history,
        bool completeCertificateOnly)
    {
        // A non-finite input or support height cannot certify anything.
        if (!float.IsFinite(candidateBodyCentre.Y) || !float.IsFinite(support.Height))
        {
            return ClassifierCertificate.Refused("a non-finite value was involved, so nothing is certified");
        }

        if (!support.Broad.Hit)
        {
            return ClassifierCertificate.Refused("the broad support probe did not hit, so there is no certificate");
        }

        float broadHeight = support.Broad.Height;

        // Inclusive, so a broad height equal to the candidate body centre still supports the
        // certificates that need it.
        bool lowSupportHypothesis = broadHeight <= candidateBodyCentre.Y;

        // Certificates issued on a narrow miss, or on the radius test, carry NaN as their height,
        // not a support height.
        if (!support.Narrow.Hit)
        {
            if (completeCertificateOnly)
            {
                return ClassifierCertificate.Refused(
                    "the narrow probe missed, and the complete rise certificate requires both paired probes to hit");
            }

            if (lowSupportHypothesis)
            {
                return new ClassifierCertificate(
                    true,
                    float.NaN,
                    "narrow-miss certificate");
            }

            return ClassifierCertificate.Refused(
                "narrow probe missed but the broad height is above the candidate body centre");
        }

        if (!support.Narrow.SlopeValid)
        {
            return ClassifierCertificate.Refused(
                "both probes hit but the narrow surface fails the slope test");
        }

        SurfaceHit primary = support.Broad.Surface;

        // support.Height may be the narrow height, so the broad height and contact point are
        // checked here in their own right.
        if (!float.IsFinite(broadHeight) || !float.IsFinite(support.Narrow.Height) || !float.IsFinite(primary.Point.Y))
        {
            return ClassifierCertificate.Refused(
                "the broad height, the narrow height or the broad contact point is not finite, so nothing about the classifier is certified");
        }

        if (!ClientGeometry.TryClosestPointOnTriangle(primary.Point, primary.V1, primary.V2, primary.V3, out Vector3 closest))
        {
            return ClassifierCertificate.Refused(
                "the closest point on the broad triangle is not a finite point, so nothing is certified");
        }

        float distance = Vector3.Distance(closest, candidateBodyCentre);

        // The radius certificate is skipped when only the complete certificate is wanted. The
        // status-2A test below then decides.
        if (distance < BroadRadius && !completeCertificateOnly)
        {
            return new ClassifierCertificate(true, float.NaN, $"both-hit radius certificate: closest broad-triangle point is {distance:F4} from the candidate " +
                $"body centre, inside {BroadRadius}");
        }

        // The client's status-2A condition on the gap between the broad contact and the narrow height.
        bool primaryNeedsSlopeCheck = 1.0100000038f <= primary.Point.Y - support.Narrow.Height + HeightBias;

        // This certificate carries the narrow height, not the broad one.
        if (!primaryNeedsSlopeCheck && lowSupportHypothesis)
        {
            return new ClassifierCertificate(
                true,
                support.Narrow.Height,
                "ordinary-ground certificate: status 2A is impossible and the working broad height is provably the initial one, which is at or below the candidate body " +
                "centre");
        }

        // Every path inside this block returns. A certificate reached with status 2A and a fresh
        // endpoint is therefore always decided here.
        if (primaryNeedsSlopeCheck && history.FreshFirstEndpoint)
        {
            if (!float.IsFinite(history.PriorRootY))
            {
                return ClassifierCertificate.Refused(
                    "the prior root supplied to this endpoint is not finite, so the status-2A certificate does not apply");
            }

            if (!support.Broad.SlopeValid)
            {
                return ClassifierCertificate.Refused(
                    "the status-2A certificate needs the broad surface to pass the slope rule, and it does not");
            }

            if (!TriangleProvesContactInequality(in primary))
            {
                return ClassifierCertificate.Refused(
                    "the broad triangle is degenerate or entirely zero, so it cannot be shown to differ from the solver's zeroed prior-contact record");
            }

            // The two arms of the certificate:
            //   prior root above the broad height: priorRoot.y - hBroad <= step threshold
            //   otherwise:                         closest.y - priorRoot.y < step threshold
            if (history.PriorRootY > broadHeight)
            {
                // The first arm allows exactly 0.51. The second arm below requires strictly less
                // than 0.51.
                if (!(history.PriorRootY - broadHeight <= MovementRules.StepHeight))
                {
                    return ClassifierCertificate.Refused(
                        $"the prior root is {history.PriorRootY - broadHeight:F4} above the broad height, past " +
                        $"the {MovementRules.StepHeight:F7} step threshold, so the status-2A certificate " +
                        "does not apply");
                }
            }
            else if (!(closest.Y - history.PriorRootY < MovementRules.StepHeight))
            {
                return ClassifierCertificate.Refused(
                    $"the closest broad-triangle point is {closest.Y - history.PriorRootY:F4} above the " +
                    "prior root, and the status-2A certificate needs strictly under " +
                    $"{MovementRules.StepHeight:F7}");
            }

            // Checked only after both arms pass, so a step-threshold refusal takes precedence over
            // this one.
            if (!lowSupportHypothesis)
            {
                return ClassifierCertificate.Refused(
                    $"the initial broad height {broadHeight:F4} is above the candidate body centre {candidateBodyCentre.Y:F4}, so status 2B is not defeated");
            }

            // This repeats the comparison that chose the arm above, so the text always names the
            // arm that was tested.
            string arm = history.PriorRootY > broadHeight
                ? "first arm: the prior root is within the step threshold above the broad height, so the " +
                  "selection is provably zero and the working broad height provably the initial one"
                : "second arm: the client's own closest point on the broad triangle is strictly within " +
                  "the step threshold above the prior root, so the selection is provably zero and the " +
                  "working broad height provably the initial one";
            return new ClassifierCertificate(true, broadHeight, "status-2A certificate, " + arm);
        }

        string reason;
        // Reaching here without status 2A means only that the broad height is above the body
        // centre.
        if (!primaryNeedsSlopeCheck)
        {
            reason = $"the initial broad height {broadHeight:F4} is above the candidate body centre {candidateBodyCentre.Y:F4}";
        }
        else if (!history.FreshFirstEndpoint)
        {
            reason = $"the client's status-2A condition holds (centre offset <= {primary.Point.Y - support.Narrow.Height:F4} " +
                "+ bias), and this call has no endpoint-history proof, so the certificate covering it is unavailable here";
        }
        else
        {
            reason = $"the client's status-2A condition holds (centre offset <= {primary.Point.Y - support.Narrow.Height:F4} " +
                "+ bias) and the certificate that covers it did not apply";
        }

        return ClassifierCertificate.Refused(reason);
    }

    /// <summary>Whether a swept triangle has finite corners that are not all zero.</summary>
    private static bool TriangleProvesContactInequality(in SurfaceHit hit)
    {
        // Only a non-finite corner or three all-zero corners fail. Other degenerate triangles
        // pass.
        return AllFinite(hit.V1) && AllFinite(hit.V2) && AllFinite(hit.V3) &&
            (hit.V1 != Vector3.Zero || hit.V2 != Vector3.Zero || hit.V3 != Vector3.Zero);
    }

    private static bool AllFinite(Vector3 v)
    {
        return float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }

    /// <summary>Whether the broad surface's slope is undefined or beyond the selector angle.</summary>
    public static bool PreprocessHighAngle(in SupportResult support)
    {
        if (!support.Broad.Hit)
        {
            // A broad miss is never treated as high-angle.
            return false;
        }

        float angle = MovementRules.SlopeRadians(support.Broad.Surface.SupportNormal);

        // Unlike Derive, where a NaN slope is simply invalid, a NaN slope here counts as
        // high-angle.
        return float.IsNaN(angle) || MathF.Abs(angle) > SelectorAngle;
    }
}
