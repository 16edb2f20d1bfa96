/*
 * Immutable record types holding one detour's warp, holder, landing point, targets and departures,
 * plus a continue-or-fail result.
 */
using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// Record equality compares the Targets and Departures arrays by reference, and their elements can
/// still be changed.
/// </summary>
internal sealed record DetourProof(
    long Id,
    uint Territory,
    WarpPassage Warp,
    Destination Holder,
    ArrivalArea HolderArea,
    Vector3 Landing,
    (Destination Destination, ArrivalArea Area)[] Targets,
    Vector3[] Departures);

internal readonly record struct DetourProofOutcome(bool Continue, string Failure);
