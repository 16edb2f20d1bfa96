using System.Numerics;

namespace XivAccess.World;

/// <summary>The kind of a route edge.</summary>
internal enum RouteEdgeKind
{
    /// <summary>A certified grounded step.</summary>
    Walk,
    /// <summary>A fall whose landing is checked while it is walked.</summary>
    Drop,
}

/// <summary>How a route search or a plan ended.</summary>
internal enum RouteOutcome
{
    Arrived,
    ArrivedConditional,
    PartialToFrontier,
    LimitReached,
    NoCertifiedRoute,
    WrongTerritory,
    Refused,
    TimedOut,
    Unreachable,
    StoppedShort,
    ArchiveGap,
    Complete,
}

/// <summary>One certified edge of a route.</summary>
/// <param name="CertifiedAtTick">The framework tick the edge was certified on.</param>
internal sealed record RouteStep(
    Vector3 From,
    Vector3 To,
    RouteEdgeKind Kind,
    float HeightChange,
    float SlopeDegrees,
    bool RiseCertified,
    long CertifiedAtTick)
{
    /// <summary>The ground the step ends on; unknown where it was not recorded.</summary>
    public GroundKey Ground { get; init; }

    /// <summary>The horizontal length.</summary>
    public float Length => new Vector2(To.X - From.X, To.Z - From.Z).Length();
}

/// <summary>How much of a stored route still certifies from the player.</summary>
/// <param name="StepsCertified">How many leading steps still certify.</param>
/// <param name="End">Where the certified prefix ends.</param>
/// <param name="Distance">The horizontal distance walked by that prefix.</param>
internal readonly record struct RouteLead(int StepsCertified, Vector3 End, float Distance, StepVerdict Verdict, string Reason, int QueriesUsed);
