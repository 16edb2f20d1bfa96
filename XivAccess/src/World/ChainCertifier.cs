namespace XivAccess.World;

/// <summary>
/// Splits a straight horizontal run into sub-steps of at most 0.2 yalms each, certifies them one by
/// one through StepTest, and appends a RouteStep per certified sub-step.
/// </summary>
internal sealed class ChainCertifier : IStraightRuns
{
    /// <summary>
    /// The number of sub-steps beyond the nominal count that MeasuredSubSteps may try before it
    /// gives up.
    /// </summary>
    public const int MaxExtraSubSteps = 2;

    private readonly StepTest steps;

    public ChainCertifier(StepTest steps)
    {
        this.steps = steps;
    }

    public ChainOutcome Certify(System.Numerics.Vector3 from, System.Numerics.Vector3 target, bool grounded, long tick, System.Collections.Generic.List<RouteStep> into, int maxSubSteps)
    {
        // Marks where this call's steps begin, so a refusal can roll back exactly what this call
        // appended and nothing before it.
        int lengthAt = into.Count;

        int nominal = ChainCertifier.NominalSubSteps(from, target);
        if (nominal < 0) {
            return new ChainOutcome(false, from, 0, 0, 0, StepVerdict.Unknown, "the run's length is not a finite distance", string.Empty, default, default, false, default, string.Empty, null, float.NaN);
        }

        int subs = ChainCertifier.MeasuredSubSteps(from, target, nominal);
        if (subs < 0) {
            return new ChainOutcome(false, from, 0, 0, 0, StepVerdict.Unknown, $"the run could not be split into sub-steps that all measure within {StepTest.MaxStepLength:R} yalms, even with {ChainCertifier.MaxExtraSubSteps} spare", string.Empty, default, default, false, default, string.Empty, null, float.NaN);
        }

        // Checked before any step is evaluated, so a run over budget costs no queries and leaves
        // the list unchanged.
        if (subs > maxSubSteps) {
            return new ChainOutcome(false, from, subs, 0, 0, StepVerdict.Unknown, $"the run needs {subs} sub-steps and only {maxSubSteps} were allowed, so it was " + "refused before spending anything rather than half-walked", string.Empty, default, default, false, default, string.Empty, null, float.NaN);
        }

        System.Numerics.Vector3 anchor = from;
        int nQueriesRun = 0;

        for (int i = 1; i <= subs; ++i) {
            float frac = (float)i / subs;
            // Only X and Z are interpolated. Y comes from the previous grounded point, so each
            // sub-step starts at the height the last one actually reached.
            System.Numerics.Vector3 to = new(float.Lerp(from.X, target.X, frac), anchor.Y, float.Lerp(from.Z, target.Z, frac));

            StepResult result = this.steps.Evaluate(anchor, to, grounded);
            nQueriesRun += result.QueriesUsed;

            if (!result.Walkable) {
                RouteStep[] appendedSoFar = null;
                // The steps certified so far are copied out before the rollback only for a height
                // change that found valid support, so the caller can still see the partial walk.
                if (result.Verdict == StepVerdict.HeightChange && result.Support.HasValidSupport) {
                    appendedSoFar = into.GetRange(lengthAt, into.Count - lengthAt).ToArray();
                }

                // Any refusal removes every step this call added, so the list never holds a
                // half-walked run.
                into.RemoveRange(lengthAt, into.Count - lengthAt);
                return new ChainOutcome(false, from, subs, i, nQueriesRun, result.Verdict, result.Detail, result.Blocker.MeshPath ?? string.Empty, anchor, to, result.Support.HasSupport, result.GroundedTarget, result.Support.Selected.Surface.MeshPath ?? string.Empty, appendedSoFar, result.SlopeDegrees)
                {
                    ProposedGround = GroundKey.Of(result.Support.Selected.Surface),
                    BlockerLayoutId = result.Blocker.LayoutObjectId,
                    BlockerType = result.Blocker.Type,
                };
            }

            into.Add(new RouteStep(anchor, result.GroundedTarget, RouteEdgeKind.Walk, result.HeightChange, result.SlopeDegrees, result.RiseCertified, tick) { Ground = GroundKey.Of(result.Support.Selected.Surface) });
            // The next sub-step starts from the grounded point rather than the interpolated one,
            // which carries terrain height forward.
            anchor = result.GroundedTarget;
        }

        return new ChainOutcome(true, anchor, subs, subs, nQueriesRun, StepVerdict.Walkable, string.Empty, string.Empty, default, default, false, default, string.Empty, null, float.NaN)
        {
            EndGround = subs > 0 && into.Count > lengthAt ? into[into.Count - 1].Ground : default,
        };
    }

    /// <summary>
    /// The nominal count can leave one float gap slightly over 0.2, so up to MaxExtraSubSteps extra
    /// splits are tried. Returns -1 if none of them fits.
    /// </summary>
    public static int MeasuredSubSteps(System.Numerics.Vector3 from, System.Numerics.Vector3 target, int nominal)
    {
        for (int extra = 0; extra <= ChainCertifier.MaxExtraSubSteps; ++extra) {
            int subs = nominal + extra;
            if (ChainCertifier.GapsFit(from, target, subs)) {
                return subs;
            }
        }

        return -1;
    }

    public static int NominalSubSteps(System.Numerics.Vector3 from, System.Numerics.Vector3 target)
    {
        float distance = ChainCertifier.Horizontal(from, target);
        if (!float.IsFinite(distance)) {
            return -1;
        }

        // For example, 1.0 yalms gives ceil(5) = 5. A zero distance still gives 1, so there is
        // never a zero divisor.
        return System.Math.Max(1, (int)float.Ceiling(distance / StepTest.MaxStepLength));
    }

    private static bool GapsFit(System.Numerics.Vector3 from, System.Numerics.Vector3 target, int n)
    {
        System.Numerics.Vector3 previous = from;

        for (int i = 1; i <= n; i++) {
            float frac = (float)i / n;
            // The gaps are measured on the same lerped X and Z points that Certify walks, so a
            // count accepted here gives the same float gaps there.
            System.Numerics.Vector3 point = new(float.Lerp(from.X, target.X, frac), 0, float.Lerp(from.Z, target.Z, frac));

            if (ChainCertifier.Horizontal(previous, point) > StepTest.MaxStepLength) {
                return false;
            }

            previous = point;
        }

        return true;
    }

    private static float Horizontal(System.Numerics.Vector3 a, System.Numerics.Vector3 b)
    {
        System.Numerics.Vector3 delta = new(b.X - a.X, 0, b.Z - a.Z);

        return ClientGeometry.Length(delta);
    }
}

/// <summary>The result of certifying one straight run as sub-steps.</summary>
/// <param name="End">Where the certified run ends (its start when it failed).</param>
/// <param name="SubSteps">How many sub-steps the run was split into.</param>
/// <param name="StepsEvaluated">How many sub-steps were tested.</param>
/// <param name="Failure">The failing sub-step's verdict, or Walkable.</param>
/// <param name="Blocker">The mesh of the surface that blocked the run, when one did.</param>
/// <param name="FailedFrom">Where the failing sub-step started.</param>
/// <param name="FailedTarget">Where the failing sub-step was aimed.</param>
/// <param name="HasProposedSupport">Whether support was found under the failing sub-step's target.</param>
/// <param name="ProposedSupport">That support, at the target.</param>
/// <param name="SupportMesh">The mesh of that support.</param>
/// <param name="CertifiedPrefix">The steps certified before a height change, kept for a drop.</param>
/// <param name="ProposedSlopeDegrees">The slope of the proposed support.</param>
internal sealed record ChainOutcome(
    bool Certified,
    System.Numerics.Vector3 End,
    int SubSteps,
    int StepsEvaluated,
    int QueriesUsed,
    StepVerdict Failure,
    string Detail,
    string Blocker,
    System.Numerics.Vector3 FailedFrom,
    System.Numerics.Vector3 FailedTarget,
    bool HasProposedSupport,
    System.Numerics.Vector3 ProposedSupport,
    string SupportMesh,
    System.Collections.Generic.IReadOnlyList<RouteStep>? CertifiedPrefix,
    float ProposedSlopeDegrees)
{
    /// <summary>The layout instance of the blocking collider, 0 where none was named.</summary>
    public ulong BlockerLayoutId { get; init; }

    public FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType? BlockerType { get; init; }

    /// <summary>The ground under the proposed support.</summary>
    public GroundKey ProposedGround { get; init; }

    /// <summary>The ground the certified run ends on.</summary>
    public GroundKey EndGround { get; init; }

    /// <summary>
    /// Whether the run certified, ended horizontally on <paramref name="target"/>, and, where
    /// <paramref name="ground"/> is known, on that ground.
    /// </summary>
    public bool Landed(System.Numerics.Vector3 target, GroundKey ground) =>
        Certified && End.X == target.X && End.Z == target.Z && (!ground.IsKnown || ground.Matches(EndGround));
}
