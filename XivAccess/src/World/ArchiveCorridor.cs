using System.Numerics;

namespace XivAccess.World;

/// <summary>Whether the planner could tell the start and the destination apart as joined or not.</summary>
internal enum ArchiveConnectivity
{
    Unknown,
    Joined,
    NotJoined,
}

/// <summary>
/// A navmesh corridor through the zone archive: its turn points, or the reason there is none. A
/// corridor has a path when nothing refused it and it either has turns or ends in a conditional drop.
/// </summary>
internal sealed record ArchiveCorridor(Vector3[] Points, string Failure, int OmittedBounds, int UnknownAssets,
    int Triangles, double Milliseconds, ArchiveDoor[] ConditionalDoors)
{
    public ArchiveCheckpoint[] Checkpoints { get; init; } = [];

    public ArchivePathPoint[] Path { get; init; } = [];

    public ArchiveDrop? ConditionalDrop { get; init; }

    public ArchiveConnectivity Connectivity { get; init; }

    public bool HasPath => Failure.Length == 0 && (Points.Length > 1 || ConditionalDrop.HasValue);
}

/// <summary>
/// One checkpoint of a corridor. A door crossing names its door in DoorKey; ConditionalCheck marks the
/// approach held before a crossing, where the door is checked live.
/// </summary>
internal readonly record struct ArchiveCheckpoint(Vector3 Position, ulong DoorKey, bool ConditionalCheck)
{
    /// <summary>How close counts as reached: tighter on a door crossing than on an ordinary checkpoint.</summary>
    public float Radius => DoorKey != 0 ? ArchiveCheckpoints.DoorCrossingRadius : ArchiveCheckpoints.Radius;

    public bool DoorApproach => ConditionalCheck;

    /// <summary>The door crossed on the way to this checkpoint, or 0.</summary>
    public ulong DoorAfter => DoorKey;
}

/// <summary>
/// An automatic door of the archive layout: the world box of one collision member of a shared group,
/// which is open when the player stands in its trigger.
/// </summary>
internal sealed record ArchiveDoor(uint RootInstanceId, Vector3 Min, Vector3 Max)
{
    /// <summary>The door range's world matrix; the door opens for a player inside its unit cube.</summary>
    public Matrix4x4? TriggerWorld { get; init; }

    /// <summary>The collision box's world matrix.</summary>
    public Matrix4x4? BoxWorld { get; init; }

    /// <summary>The member's address inside its root shared group, one byte per nesting level.</summary>
    public uint Sub { get; init; }

    /// <summary>The root instance in the low half and the member address in the high half.</summary>
    public ulong Key => (ulong)Sub << 32 | RootInstanceId;

    /// <summary>Whether a live layout object is this door's: its own key, or an object of its root shared group.</summary>
    public bool Owns(ulong layoutObjectId) => layoutObjectId == Key || (uint)layoutObjectId == RootInstanceId;
}

/// <summary>A conditional drop inside a corridor: the edge stepped off, where it lands, and the way on from there.</summary>
internal readonly record struct ArchiveDrop(Vector3 Edge, Vector3 Landing, int ContinuationPolygons,
    ArchiveCheckpoint[] Continuation, ArchivePathPoint[] ContinuationPath);
