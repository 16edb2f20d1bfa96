using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// The verdict of one grounded-step test. The names of two generations of callers are kept; where
/// both name the same outcome, the older name is the same value as the newer one.
/// </summary>
internal enum StepVerdict
{
    /// <summary>The step is the client's own result and may be walked.</summary>
    Certified,
    /// <summary>The request or a collision query was refused, so nothing could be judged.</summary>
    Refused,
    /// <summary>The client's sequence for this step is not one this test can reproduce.</summary>
    NotCertifiable,
    NoSupport,
    Obstructed,
    SlopeRejected,
    /// <summary>The ground ahead drops past the step threshold.</summary>
    DangerousDropRejected,
    NoHeadroom,
    Caution,
    EndpointContact,
    FallArc,
    GroundChanged,
    Unmeasured,

    Walkable = Certified,
    Unknown = Refused,
    RaiseNotEstablished = NotCertifiable,
    NoGround = NoSupport,
    GroundNotSupport = SlopeRejected,
    HeightChange = DangerousDropRejected,
}

/// <summary>The outcome of <see cref="StepTest.Evaluate"/>.</summary>
/// <param name="GroundedTarget">Where the step ends on the ground (or would, for a refused drop).</param>
/// <param name="HeightChange">The vertical move from the start to that ground.</param>
/// <param name="Blocker">The surface that stopped the step, when one did.</param>
/// <param name="GroundIsSupport">Whether the ground reached is support within the step threshold.</param>
/// <param name="RiseCertified">True only for a certified rise.</param>
internal readonly record struct StepResult(
    StepVerdict Verdict,
    Vector3 GroundedTarget,
    float HeightChange,
    float SlopeDegrees,
    int QueriesUsed,
    SurfaceHit Blocker,
    bool GroundIsSupport,
    string Detail,
    SupportResult Support,
    bool RiseCertified)
{
    public bool Walkable => Verdict == StepVerdict.Walkable;
}
