using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// One decision's worth of question-following, the verdict of
/// <see cref="RouteChain.Update"/> for the tick it was asked about.
/// </summary>
/// <param name="Event">The vertex pass's event for the tick, carried for speech.</param>
/// <param name="Aim">The point the next step is sent at.</param>
/// <param name="AimIndex">Where it sits in the corridor, -1 for the commanded destination itself.</param>
/// <param name="Reason">Why that point was read past, for the journal, or null where nothing was.</param>
/// <param name="Questions">How many collision reads the tick cost.</param>
/// <param name="Joined">How many corridor points sit at or before the decision anchor, 0 where
/// the corridor was refused.</param>
/// <param name="AllBehind">True where every point was consumed by the progress limit rather than
/// by a failed question.</param>
/// <param name="Drop">The corridor index dropped this tick, or -1 on a tick that dropped nothing.</param>
internal readonly record struct ChainTick(
    ChainEvent Event,
    Vector3 Aim,
    int AimIndex,
    string? Reason,
    int Questions,
    int Joined = 0,
    bool AllBehind = false,
    int Drop = -1);

/// <summary>
/// One search as the navmesh received it: where it started, where it was sent, the cylinder it
/// used, the vertex it was released from, and the refusal when it produced no corridor at all.
/// </summary>
internal readonly record struct ChainSearch(
    Vector3 From,
    Vector3 Goal,
    float Radius,
    float Height,
    int Vertex,
    string? Refusal);
