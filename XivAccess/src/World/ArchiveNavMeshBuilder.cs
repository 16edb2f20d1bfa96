using System.Security.Cryptography;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using DotRecast.Recast;
using DotRecast.Recast.Geom;

namespace XivAccess.World;

/// <summary>
/// Builds the zone's tiled navmesh: the geometry and its tile grid, one key per tile that changes
/// whenever anything the tile is built from changes, the tiles themselves, and the mesh they go into.
/// </summary>
internal static class ArchiveNavMeshBuilder
{
    /// <summary>The width of one square tile, in yalms: 128 cells of 0.1, as the map estimate counts them.</summary>
    public const float TileWidth = 12.8f;

    // The steepest floor, the MovementRules support limit of 0.9616765 radians in degrees, and the
    // highest step between two polygons.
    private const float WalkableSlopeDegrees = 55.1f;
    private const float WalkableClimb = 0.5f;

    /// <summary>Changes whenever a tile built from the same input would come out differently.</summary>
    private const int KeyVersion = 1;

    /// <summary>
    /// The geometry over its tile grid. The grid starts at (minX, minZ); the shifts are whole tiles the
    /// frame grew on its low sides, which the grid reaches as negative tile numbers.
    /// </summary>
    public static ArchiveZoneGeometry Prepare(List<float> vertices, List<int> indices, bool[] floor, float minX, float minZ,
        float maxX, float maxZ, int shiftX, int shiftZ)
    {
        var minY = float.PositiveInfinity;
        var maxY = float.NegativeInfinity;
        for (var v = 1; v < vertices.Count; v += 3)
        {
            minY = MathF.Min(minY, vertices[v]);
            maxY = MathF.Max(maxY, vertices[v]);
        }
        var provider = new RcSampleInputGeomProvider(vertices.ToArray(), indices.ToArray());
        var config = new RcConfig(TileWidth, WalkableSlopeDegrees, WalkableClimb);
        var tilesX = Math.Max(1, (int)MathF.Ceiling((maxX - minX) / TileWidth) + shiftX);
        var tilesZ = Math.Max(1, (int)MathF.Ceiling((maxZ - minZ) / TileWidth) + shiftZ);
        return new ArchiveZoneGeometry(provider, floor, config, new RcVec3f(minX, minY, minZ), new RcVec3f(maxX, maxY, maxZ),
            -shiftX, -shiftZ, tilesX, tilesZ);
    }

    /// <summary>
    /// The tile's key: no input when no floor triangle reaches into it, else a hash of the builder's
    /// settings, the tile's place and every triangle that reaches into it.
    /// </summary>
    public static TileKey Key(ArchiveZoneGeometry geometry, int x, int z)
    {
        var (min, max) = Bounds(geometry, x, z);
        var vertices = geometry.Provider.GetVerts();
        var faces = geometry.Provider.GetTris();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var word = new byte[4];
        void Add(float value)
        {
            BitConverter.TryWriteBytes(word, value);
            hash.AppendData(word);
        }
        void AddInt(int value)
        {
            BitConverter.TryWriteBytes(word, value);
            hash.AppendData(word);
        }
        AddInt(KeyVersion);
        AddInt(x);
        AddInt(z);
        Add(min.X);
        Add(min.Z);
        Add(TileWidth);
        Add(geometry.Config.WalkableSlopeAngle);
        Add(geometry.Config.WalkableClimb);
        var any = false;
        for (var t = 0; t < geometry.Triangles; t++)
        {
            if (!geometry.Floor[t] || !Reaches(vertices, faces, t, min, max))
                continue;
            any = true;
            for (var corner = 0; corner < 3; corner++)
            {
                var at = faces[t * 3 + corner] * 3;
                Add(vertices[at]);
                Add(vertices[at + 1]);
                Add(vertices[at + 2]);
            }
        }
        return any ? new TileKey(TileInput.Triangles, hash.GetHashAndReset()) : TileKey.NoInput;
    }

    /// <summary>One tile's polygons, or null when the tile holds no walkable floor.</summary>
    public static DtMeshData? BuildTile(ArchiveZoneGeometry geometry, int x, int z, TileBuildScratch scratch)
    {
        scratch.Notes.Clear();
        scratch.Context.Notes.Clear();
        var (min, max) = Bounds(geometry, x, z);
        var tile = scratch.MeshBuilder.Build(geometry.Provider, geometry.Floor, geometry.Config, x, z, min, max, scratch.Context);
        scratch.Notes.AddRange(scratch.Context.Notes);
        return tile;
    }

    /// <summary>A mesh with its grid at <paramref name="origin"/> and room for that many tiles.</summary>
    public static DtNavMesh CreateMesh(RcVec3f origin, int maxTiles) => new(origin, TileWidth, Math.Max(1, maxTiles));

    public static void AddTile(DtNavMesh mesh, DtMeshData tile) => mesh.AddTile(tile);

    private static (RcVec3f Min, RcVec3f Max) Bounds(ArchiveZoneGeometry geometry, int x, int z)
    {
        var minX = geometry.Min.X + x * TileWidth;
        var minZ = geometry.Min.Z + z * TileWidth;
        return (new RcVec3f(minX, geometry.Min.Y, minZ), new RcVec3f(minX + TileWidth, geometry.Max.Y, minZ + TileWidth));
    }

    private static bool Reaches(float[] vertices, int[] faces, int t, RcVec3f min, RcVec3f max)
    {
        float lowX = float.PositiveInfinity, highX = float.NegativeInfinity, lowZ = float.PositiveInfinity, highZ = float.NegativeInfinity;
        for (var corner = 0; corner < 3; corner++)
        {
            var at = faces[t * 3 + corner] * 3;
            lowX = MathF.Min(lowX, vertices[at]);
            highX = MathF.Max(highX, vertices[at]);
            lowZ = MathF.Min(lowZ, vertices[at + 2]);
            highZ = MathF.Max(highZ, vertices[at + 2]);
        }
        return highX >= min.X && lowX <= max.X && highZ >= min.Z && lowZ <= max.Z;
    }
}
