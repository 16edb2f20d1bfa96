using DotRecast.Core.Numerics;
using DotRecast.Recast;
using DotRecast.Recast.Geom;

namespace XivAccess.World;

/// <summary>A tile's input together with the hash of what builds it.</summary>
internal readonly record struct TileKey(TileInput Input, byte[] Hash)
{
    /// <summary>The key for a tile that has no input.</summary>
    public static readonly TileKey NoInput = new(TileInput.None, Array.Empty<byte>());

    /// <summary>
    /// Lower-case so that equal hashes always give equal text.
    /// </summary>
    public string Hex => Convert.ToHexString(Hash).ToLowerInvariant();
}

/// <summary>The geometry of a zone prepared for the navmesh builder, with its tile grid.</summary>
internal sealed class ArchiveZoneGeometry
{
    public ArchiveZoneGeometry(RcSampleInputGeomProvider provider, bool[] floor, RcConfig config, RcVec3f min,
        RcVec3f max, int tileX0, int tileZ0, int tilesX, int tilesZ)
    {
        TileX0 = tileX0;
        TileZ0 = tileZ0;
        Provider = provider;
        Floor = floor;
        Config = config;
        Min = min;
        Max = max;
        TilesX = tilesX;
        TilesZ = tilesZ;
    }

    public RcSampleInputGeomProvider Provider { get; }
    public bool[] Floor { get; }
    public RcConfig Config { get; }
    public RcVec3f Min { get; }
    public RcVec3f Max { get; }

    /// <summary>The first tile of the grid along X.</summary>
    public int TileX0 { get; }

    /// <summary>The first tile of the grid along Z; see <see cref="TileX0"/>.</summary>
    public int TileZ0 { get; }
    public int TilesX { get; }
    public int TilesZ { get; }

    /// <summary>
    /// There is one floor flag per triangle, so the flag array's length is the triangle count.
    /// </summary>
    public int Triangles => Floor.Length;

    /// <summary>The tile a flat index names, in grid coordinates.</summary>
    public (int X, int Z) Tile(int index) => (TileX0 + index % TilesX, TileZ0 + index / TilesX);
}
