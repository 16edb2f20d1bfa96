/*
 * Declares six enums covering layer loading, tile reads, leg causes and zone-map state and
 * purpose; each member has an explicit number, so reordering members does not change their values.
 */
namespace XivAccess.World;

internal enum LayerLoad : int
{
    Loaded = 0,
    NotLoaded = 1,
    Unknown = 2
}

/// <summary>
/// Stored in one byte, unlike the int-backed enums beside it.
/// </summary>
internal enum TileInput : byte
{
    None = 0,
    Triangles = 1
}

internal enum TileRead : int
{
    Missing = 0,
    Empty = 1,
    Data = 2,
    Refused = 3
}

internal enum LegCause : int
{
    Start = 0,
    Handoff = 1,
    Rejoin = 2,
    Rebuild = 3,
    DestinationMoved = 4,
    Landing = 5,
    Retry = 6
}

internal enum ZoneMapState : int
{
    Waiting = 0,
    Extracting = 1,
    Building = 2,
    Complete = 3,
    Partial = 4,
    Failed = 5,
    Cancelled = 6
}

internal enum ZoneMapPurpose : int
{
    Current = 0,
    Prepare = 1,
    Verify = 2
}
