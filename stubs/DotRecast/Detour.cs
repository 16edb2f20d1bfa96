// Stand-in for DotRecast.Detour (navigation mesh queries): a tiled mesh of the polygons the builder made,
// linked inside each tile and across the borders of neighbouring tiles, and the queries the plugin makes
// over it: nearest polygon, polygons in a box or a circle, heights, portals, and the straight path
// pulled through a corridor of polygons.
using DotRecast.Core.Numerics;

namespace DotRecast.Detour
{
    /// <summary>A query's outcome: success or failure, with detail bits.</summary>
    public readonly partial struct DtStatus
    {
        private const uint Success = 1u << 30;
        private const uint Failure = 1u << 31;
        private const uint InvalidParam = 1u << 3;
        private const uint BufferTooSmall = 1u << 4;
        private const uint PartialResult = 1u << 6;

        public static readonly DtStatus DT_SUCCESS = new(Success);
        public static readonly DtStatus DT_FAILURE = new(Failure);
        public static readonly DtStatus DT_INVALID_PARAM = new(InvalidParam);
        public static readonly DtStatus DT_BUFFER_TOO_SMALL = new(BufferTooSmall);
        public static readonly DtStatus DT_PARTIAL_RESULT = new(PartialResult);

        private readonly uint value;

        private DtStatus(uint value) => this.value = value;

        public static DtStatus operator |(DtStatus a, DtStatus b) => new(a.value | b.value);

        public bool Succeeded() => (value & Success) != 0;

        public bool Failed() => (value & Failure) != 0;

        public bool IsPartial() => (value & PartialResult) != 0;

        public override string ToString() =>
            (Succeeded() ? "success" : Failed() ? "failure" : "none")
            + ((value & InvalidParam) != 0 ? ", invalid parameter" : string.Empty)
            + ((value & BufferTooSmall) != 0 ? ", buffer too small" : string.Empty)
            + ((value & PartialResult) != 0 ? ", partial result" : string.Empty);
    }

    public static partial class DtDetour
    {
        /// <summary>Ends a polygon's chain of links.</summary>
        public const int DT_NULL_LINK = -1;
    }

    /// <summary>One polygon: its vertex indices into the tile's verts, and its neighbours per edge.</summary>
    public partial class DtPoly
    {
        /// <summary>Edge neighbours: 0 for none, a polygon index plus one inside the tile, or 0x8000 plus the side across a tile border.</summary>
        public const int ExternalLink = 0x8000;

        public int firstLink = DtDetour.DT_NULL_LINK;
        public int[] verts;
        public int vertCount;
        public int[] neis;

        public DtPoly(int maxVerts)
        {
            verts = new int[maxVerts];
            neis = new int[maxVerts];
        }
    }

    /// <summary>A link from a polygon across one of its edges; side is 0xff inside the tile, else the border side.</summary>
    public partial struct DtLink
    {
        public long refs;
        public int next;
        public int side;
        public int edge;
    }

    /// <summary>One built tile: its place in the grid, its bounds, vertices and polygons.</summary>
    public partial class DtMeshData
    {
        public int x;
        public int z;
        public RcVec3f bmin;
        public RcVec3f bmax;
        public float[] verts = [];
        public DtPoly[] polys = [];
    }

    /// <summary>A tile added to a mesh, with the links of its polygons.</summary>
    public partial class DtMeshTile
    {
        public DtMeshTile(int index, DtMeshData data)
        {
            this.index = index;
            this.data = data;
        }

        public readonly int index;
        public readonly DtMeshData data;
        public DtLink[] links = [];
        public int linkCount;

        internal void AddLink(int poly, long target, int side, int edge)
        {
            if (linkCount == links.Length)
                Array.Resize(ref links, Math.Max(16, links.Length * 2));
            links[linkCount] = new DtLink { refs = target, next = data.polys[poly].firstLink, side = side, edge = edge };
            data.polys[poly].firstLink = linkCount++;
        }
    }

    /// <summary>Polygons of many tiles; a polygon's reference is its tile's number plus one above its own index.</summary>
    public partial class DtNavMesh
    {
        private readonly int maxTiles;
        private readonly List<DtMeshTile> tiles = new();
        private readonly Dictionary<(int, int), DtMeshTile> byCell = new();

        public DtNavMesh(RcVec3f origin, float tileWidth, int maxTiles)
        {
            Origin = origin;
            TileWidth = tileWidth;
            this.maxTiles = maxTiles;
        }

        public RcVec3f Origin { get; }

        public float TileWidth { get; }

        public int GetMaxTiles() => maxTiles;

        internal IReadOnlyList<DtMeshTile> Tiles => tiles;

        public static long PolyRef(int tile, int poly) => ((long)(tile + 1) << 32) | (uint)poly;

        /// <summary>Adds a tile and links its border polygons to those of the tiles beside it.</summary>
        public long AddTile(DtMeshData data)
        {
            if (tiles.Count >= maxTiles)
                throw new InvalidOperationException($"the navmesh holds at most {maxTiles} tiles");
            if (byCell.ContainsKey((data.x, data.z)))
                throw new InvalidOperationException($"the navmesh already holds tile ({data.x},{data.z})");
            var tile = new DtMeshTile(tiles.Count, data);
            tiles.Add(tile);
            byCell.Add((data.x, data.z), tile);
            for (var p = 0; p < data.polys.Length; p++)
            {
                var poly = data.polys[p];
                poly.firstLink = DtDetour.DT_NULL_LINK;
                for (var e = 0; e < poly.vertCount; e++)
                {
                    if (poly.neis[e] > 0 && poly.neis[e] < DtPoly.ExternalLink)
                        tile.AddLink(p, PolyRef(tile.index, poly.neis[e] - 1), 0xff, e);
                    else if (poly.neis[e] >= DtPoly.ExternalLink)
                        poly.neis[e] = 0;
                }
            }

            // Sides: 0 towards +X, 2 towards +Z, 4 towards -X, 6 towards -Z.
            Connect(tile, 1, 0, 0);
            Connect(tile, 0, 1, 2);
            Connect(tile, -1, 0, 4);
            Connect(tile, 0, -1, 6);
            return PolyRef(tile.index, 0);
        }

        // Links every border edge of the tile to each border edge of the neighbour on the same line
        // that it overlaps, where the two are at the same height.
        private void Connect(DtMeshTile tile, int dx, int dz, int side)
        {
            if (!byCell.TryGetValue((tile.data.x + dx, tile.data.z + dz), out var other))
                return;
            var xAxis = dx != 0;
            var line = xAxis
                ? (dx > 0 ? tile.data.bmax.X : tile.data.bmin.X)
                : (dz > 0 ? tile.data.bmax.Z : tile.data.bmin.Z);
            var back = (side + 4) % 8;
            foreach (var (p, e, a0, a1, y0, y1) in BorderEdges(tile, line, xAxis))
                foreach (var (q, f, b0, b1, z0, z1) in BorderEdges(other, line, xAxis))
                {
                    var low = MathF.Max(MathF.Min(a0, a1), MathF.Min(b0, b1));
                    var high = MathF.Min(MathF.Max(a0, a1), MathF.Max(b0, b1));
                    if (high - low < 0.01f)
                        continue;
                    var middle = (low + high) * 0.5f;
                    if (MathF.Abs(Lerp(a0, a1, y0, y1, middle) - Lerp(b0, b1, z0, z1, middle)) > 0.5f)
                        continue;
                    tile.AddLink(p, PolyRef(other.index, q), side, e);
                    other.AddLink(q, PolyRef(tile.index, p), back, f);
                    tile.data.polys[p].neis[e] = DtPoly.ExternalLink | side;
                    other.data.polys[q].neis[f] = DtPoly.ExternalLink | back;
                }
        }

        private static float Lerp(float a0, float a1, float y0, float y1, float at) =>
            MathF.Abs(a1 - a0) < 1e-6f ? y0 : y0 + (y1 - y0) * (at - a0) / (a1 - a0);

        private static IEnumerable<(int Poly, int Edge, float A0, float A1, float Y0, float Y1)> BorderEdges(DtMeshTile tile, float line, bool xAxis)
        {
            var v = tile.data.verts;
            for (var p = 0; p < tile.data.polys.Length; p++)
            {
                var poly = tile.data.polys[p];
                for (var e = 0; e < poly.vertCount; e++)
                {
                    if (poly.neis[e] > 0 && poly.neis[e] < DtPoly.ExternalLink)
                        continue;
                    var a = poly.verts[e] * 3;
                    var b = poly.verts[(e + 1) % poly.vertCount] * 3;
                    var on = xAxis ? 0 : 2;
                    var along = xAxis ? 2 : 0;
                    if (MathF.Abs(v[a + on] - line) > 1e-3f || MathF.Abs(v[b + on] - line) > 1e-3f)
                        continue;
                    yield return (p, e, v[a + along], v[b + along], v[a + 1], v[b + 1]);
                }
            }
        }

        public bool IsValidPolyRef(long polyRef)
        {
            var tile = (int)(polyRef >> 32) - 1;
            var poly = (int)(polyRef & 0xffffffff);
            return tile >= 0 && tile < tiles.Count && poly >= 0 && poly < tiles[tile].data.polys.Length;
        }

        public void GetTileAndPolyByRefUnsafe(long polyRef, out DtMeshTile tile, out DtPoly poly)
        {
            tile = tiles[(int)(polyRef >> 32) - 1];
            poly = tile.data.polys[(int)(polyRef & 0xffffffff)];
        }

        public RcVec3f GetPolyCenter(long polyRef)
        {
            GetTileAndPolyByRefUnsafe(polyRef, out var tile, out var poly);
            float x = 0, y = 0, z = 0;
            for (var i = 0; i < poly.vertCount; i++)
            {
                x += tile.data.verts[poly.verts[i] * 3];
                y += tile.data.verts[poly.verts[i] * 3 + 1];
                z += tile.data.verts[poly.verts[i] * 3 + 2];
            }
            return new RcVec3f(x / poly.vertCount, y / poly.vertCount, z / poly.vertCount);
        }
    }

    public partial interface IDtQueryFilter
    {
        bool PassFilter(long refs, DtMeshTile tile, DtPoly poly);

        float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly, long curRef,
            DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly);
    }

    /// <summary>Every polygon passes; a step costs its length.</summary>
    public partial class DtQueryDefaultFilter : IDtQueryFilter
    {
        public bool PassFilter(long refs, DtMeshTile tile, DtPoly poly) => true;

        public float GetCost(RcVec3f pa, RcVec3f pb, long prevRef, DtMeshTile? prevTile, DtPoly? prevPoly, long curRef,
            DtMeshTile? curTile, DtPoly? curPoly, long nextRef, DtMeshTile? nextTile, DtPoly? nextPoly) =>
            RcVec3f.Distance(pa, pb);
    }

    /// <summary>One turn of a straight path and the polygon entered there (0 at the end).</summary>
    public partial struct DtStraightPath
    {
        public RcVec3f pos;
        public int flags;
        public long refs;
    }
}
