/*
 * Describes one stored zone build as an immutable record: frame bounds, tile grid size, per-tile
 * keys by X and Z, stored size, build time and init-only progress values.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using DotRecast.Core.Numerics;

namespace XivAccess.World;

internal sealed record ArchiveZoneManifest(
    string Root,
    string Selection,
    uint Territory,
    RcVec3f FrameMin,
    RcVec3f FrameMax,
    int TilesX,
    int TilesZ,
    (int X, int Z, byte[] Data)[] Keys,
    long StoredBytes,
    long BuildMilliseconds,
    DateTime LastUsedUtc)
{
    public int BuiltTiles { get; init; }

    public int Workers { get; init; }

    public bool Complete { get; init; }

    /// <summary>
    /// Starts as an empty string unless an initializer sets it.
    /// </summary>
    public string CheckedVersion { get; init; } = string.Empty;
}
