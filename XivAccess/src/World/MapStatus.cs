/*
 * Declares immutable records for a rectangle of tiles, a snapshot of territory, layout, position
 * and combat state, and an overall status of map storage and preparation.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dalamud.Plugin.Services;

namespace XivAccess.World;

/// <summary>
/// The X and Z bounds are plain ints, and nothing here orders or checks them.
/// </summary>
internal readonly record struct TileRange(int X0, int X1, int Z0, int Z1);

/// <summary>
/// Territory and CapturedTerritory are separate fields, so the two can differ, and a null Position
/// means no position is given.
/// </summary>
internal readonly record struct ZoneMapFrame(uint Territory, uint CapturedTerritory, string Root,
    ArchiveLayoutState Layout, Vector3? Position, bool InCombat);

/// <summary>
/// The last three parameters have defaults, so callers can leave out the deletable counts and
/// KeepsCurrent.
/// </summary>
internal sealed record ZoneMapStatus(MapRetention Mode, bool StoreAvailable, ZoneMapState? Zone, int ZoneTiles,
    int ZoneStored, string? ZoneFailure, bool InCombat, bool Moving, int Prepared, int Preparable,
    bool PrepareActive, bool PrepareStopped, bool PreparePaused, bool Deleting, double RefusalNeeded,
    long RefusalFree, bool StoredMapsKept, long StoredBytes, int StoredZones, int DeletableZones = 0,
    long DeletableBytes = 0, bool KeepsCurrent = false);
