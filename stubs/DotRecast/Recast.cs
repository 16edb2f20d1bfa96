// Stand-in for DotRecast.Recast (navigation mesh building): the input geometry, the build settings, and a
// small builder that makes one tile's navmesh polygons straight from the walkable input triangles: each
// floor triangle no steeper than the settings allow is cut to the tile's square, and the pieces become
// the tile's polygons, joined wherever two share an edge. It voxelises nothing, so walls only count by
// leaving no floor behind them.
using System.Numerics;
using DotRecast.Core;
using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace DotRecast.Recast
{
    /// <summary>A voxel field's frame: its bounds, its width in cells, and its cell size and height.</summary>
    public partial class RcHeightfield
    {
        public RcVec3f bmin;
        public RcVec3f bmax;
        public int width;
        public float cs;
        public float ch;
    }

    /// <summary>One solid span of a voxel column; spans of a column are chained through next.</summary>
    public partial class RcSpan
    {
        public int area;
        public RcSpan? next;
    }

    /// <summary>Makes compact spans; the stand-in keeps none between builds.</summary>
    public partial class RcCompactSpanBuilder
    {
        public static RcCompactSpanBuilder NewBuilder() => new();
    }

    /// <summary>The build settings: the tile's width, the steepest floor, the highest step between polygons.</summary>
    public partial class RcConfig
    {
        public RcConfig(float tileWidth, float walkableSlopeAngle, float walkableClimb)
        {
            TileWidth = tileWidth;
            WalkableSlopeAngle = walkableSlopeAngle;
            WalkableClimb = walkableClimb;
        }

        public float TileWidth { get; }

        /// <summary>In degrees.</summary>
        public float WalkableSlopeAngle { get; }

        public float WalkableClimb { get; }
    }
}

namespace DotRecast.Recast.Geom
{
    /// <summary>Input triangles: three floats per vertex, three vertex indices per triangle.</summary>
    public partial class RcSampleInputGeomProvider
    {
        private readonly float[] vertices;
        private readonly int[] faces;

        public RcSampleInputGeomProvider(float[] vertices, int[] faces)
        {
            this.vertices = vertices;
            this.faces = faces;
        }

        public float[] GetVerts() => vertices;

        public int[] GetTris() => faces;
    }
}

namespace DotRecast.Recast.Toolset.Builder
{
    using DotRecast.Recast.Geom;

    /// <summary>Builds one tile of a tiled navmesh.</summary>
    public partial class TileNavMeshBuilder
    {
        // Vertices closer than a millimetre are one vertex.
        private const float Weld = 1000f;

        /// <summary>
        /// The tile's polygons, or null when no floor triangle reaches into it. Only triangles marked
        /// in <paramref name="floor"/> are used.
        /// </summary>
        public DtMeshData? Build(RcSampleInputGeomProvider geometry, bool[] floor, RcConfig config, int tileX, int tileZ,
            RcVec3f tileMin, RcVec3f tileMax, RcContext context)
        {
            var verts = geometry.GetVerts();
            var tris = geometry.GetTris();
            var minCos = MathF.Cos(config.WalkableSlopeAngle * MathF.PI / 180f);
            var welded = new Dictionary<(long, long, long), int>();
            var outVerts = new List<float>();
            var polys = new List<int[]>();
            var piece = new List<Vector3>(12);
            var next = new List<Vector3>(12);
            for (var t = 0; t < tris.Length / 3; t++)
            {
                if (t >= floor.Length || !floor[t])
                    continue;
                var a = Vertex(verts, tris[t * 3]);
                var b = Vertex(verts, tris[t * 3 + 1]);
                var c = Vertex(verts, tris[t * 3 + 2]);
                var normal = Vector3.Cross(b - a, c - b);
                var length = normal.Length();
                if (!(length > 0) || normal.Y / length < minCos)
                    continue;
                if (MathF.Max(a.X, MathF.Max(b.X, c.X)) < tileMin.X || MathF.Min(a.X, MathF.Min(b.X, c.X)) > tileMax.X
                    || MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) < tileMin.Z || MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) > tileMax.Z)
                    continue;
                piece.Clear();
                piece.Add(a);
                piece.Add(b);
                piece.Add(c);
                Clip(piece, next, tileMin.X, true, true);
                Clip(piece, next, tileMax.X, false, true);
                Clip(piece, next, tileMin.Z, true, false);
                Clip(piece, next, tileMax.Z, false, false);
                for (var f = 1; f + 1 < piece.Count; f++)
                {
                    var p0 = piece[0];
                    var p1 = piece[f];
                    var p2 = piece[f + 1];
                    // Slivers with no area seen from above join nothing and are left out.
                    var area = (p1.X - p0.X) * (p2.Z - p0.Z) - (p2.X - p0.X) * (p1.Z - p0.Z);
                    if (MathF.Abs(area) < 1e-6f)
                        continue;
                    var i0 = Index(p0);
                    var i1 = Index(p1);
                    var i2 = Index(p2);
                    if (i0 == i1 || i1 == i2 || i0 == i2)
                        continue;
                    polys.Add([i0, i1, i2]);
                }
            }

            if (polys.Count == 0)
                return null;
            MergeConvex(polys, outVerts);

            var data = new DtMeshData
            {
                x = tileX,
                z = tileZ,
                verts = outVerts.ToArray(),
                polys = new DtPoly[polys.Count],
            };
            var minY = float.PositiveInfinity;
            var maxY = float.NegativeInfinity;
            for (var v = 1; v < data.verts.Length; v += 3)
            {
                minY = MathF.Min(minY, data.verts[v]);
                maxY = MathF.Max(maxY, data.verts[v]);
            }
            data.bmin = new RcVec3f(tileMin.X, minY, tileMin.Z);
            data.bmax = new RcVec3f(tileMax.X, maxY, tileMax.Z);

            // Polygons that share an edge are neighbours; neis holds the neighbour's index plus one.
            var edges = new Dictionary<(int, int), (int Poly, int Edge)>();
            for (var p = 0; p < polys.Count; p++)
            {
                var poly = new DtPoly(polys[p].Length) { vertCount = polys[p].Length };
                Array.Copy(polys[p], poly.verts, polys[p].Length);
                data.polys[p] = poly;
                for (var e = 0; e < poly.vertCount; e++)
                {
                    var va = poly.verts[e];
                    var vb = poly.verts[(e + 1) % poly.vertCount];
                    var key = (Math.Min(va, vb), Math.Max(va, vb));
                    if (edges.Remove(key, out var other))
                    {
                        poly.neis[e] = other.Poly + 1;
                        data.polys[other.Poly].neis[other.Edge] = p + 1;
                    }
                    else
                    {
                        edges[key] = (p, e);
                    }
                }
            }
            return data;

            int Index(Vector3 point)
            {
                var key = ((long)MathF.Round(point.X * Weld), (long)MathF.Round(point.Y * Weld), (long)MathF.Round(point.Z * Weld));
                if (!welded.TryGetValue(key, out var index))
                {
                    index = outVerts.Count / 3;
                    welded.Add(key, index);
                    outVerts.Add(point.X);
                    outVerts.Add(point.Y);
                    outVerts.Add(point.Z);
                }
                return index;
            }
        }

        // Polygons hold at most this many vertices, as Recast's do.
        private const int MaxPolyVerts = 6;

        /// <summary>
        /// Joins neighbouring pieces that lie in one plane into convex polygons of up to six vertices,
        /// longest shared edge first, so a path crosses few, wide portals.
        /// </summary>
        private static void MergeConvex(List<int[]> polys, List<float> verts)
        {
            Vector3 At(int index) => new(verts[index * 3], verts[index * 3 + 1], verts[index * 3 + 2]);
            while (true)
            {
                var edges = new Dictionary<(int, int), (int Poly, int Edge)>();
                var best = (Length: 0f, P: -1, I: -1, Q: -1, J: -1);
                for (var p = 0; p < polys.Count; p++)
                {
                    var poly = polys[p];
                    for (var i = 0; i < poly.Length; i++)
                    {
                        var va = poly[i];
                        var vb = poly[(i + 1) % poly.Length];
                        if (edges.TryGetValue((vb, va), out var other) && other.Poly != p
                            && poly.Length + polys[other.Poly].Length - 2 <= MaxPolyVerts)
                        {
                            var length = Vector3.DistanceSquared(At(va), At(vb));
                            if (length > best.Length && Mergeable(polys[other.Poly], other.Edge, poly, i, At))
                                best = (length, other.Poly, other.Edge, p, i);
                        }
                        edges[(va, vb)] = (p, i);
                    }
                }
                if (best.P < 0)
                    return;
                polys[best.P] = Merged(polys[best.P], best.I, polys[best.Q], best.J);
                polys.RemoveAt(best.Q);
            }
        }

        // P's edge i runs va to vb and Q's edge j runs vb to va; the merged polygon walks P from vb round
        // to va, then Q's other vertices.
        private static int[] Merged(int[] p, int i, int[] q, int j)
        {
            var merged = new List<int>(p.Length + q.Length - 2);
            for (var k = 0; k < p.Length; k++)
                merged.Add(p[(i + 1 + k) % p.Length]);
            for (var k = 2; k < q.Length; k++)
                merged.Add(q[(j + k) % q.Length]);
            return [.. merged];
        }

        private static bool Mergeable(int[] p, int i, int[] q, int j, Func<int, Vector3> at)
        {
            var merged = Merged(p, i, q, j);
            var normal = Vector3.Normalize(Vector3.Cross(at(p[1]) - at(p[0]), at(p[2]) - at(p[1])));
            var origin = at(p[0]);
            float sign = 0;
            for (var k = 0; k < merged.Length; k++)
            {
                var a = at(merged[(k + merged.Length - 1) % merged.Length]);
                var b = at(merged[k]);
                var c = at(merged[(k + 1) % merged.Length]);
                // One plane: every vertex within a centimetre of P's plane.
                if (MathF.Abs(Vector3.Dot(b - origin, normal)) > 0.01f)
                    return false;
                // Convex seen from above: every corner turns the same way (straight corners allowed).
                var turn = (b.X - a.X) * (c.Z - b.Z) - (b.Z - a.Z) * (c.X - b.X);
                if (MathF.Abs(turn) < 1e-6f)
                    continue;
                if (sign == 0)
                    sign = MathF.Sign(turn);
                else if (MathF.Sign(turn) != sign)
                    return false;
            }
            return true;
        }

        private static Vector3 Vertex(float[] verts, int index) => new(verts[index * 3], verts[index * 3 + 1], verts[index * 3 + 2]);

        // Cuts the polygon against one axis-parallel boundary; crossings are pinned onto the boundary so
        // that the two tiles either side of it cut the same edge at the same place.
        private static void Clip(List<Vector3> polygon, List<Vector3> scratch, float boundary, bool keepGreater, bool xAxis)
        {
            scratch.Clear();
            if (polygon.Count == 0)
                return;
            var previous = polygon[^1];
            var previousValue = xAxis ? previous.X : previous.Z;
            var previousKept = keepGreater ? previousValue >= boundary : previousValue <= boundary;
            foreach (var vertex in polygon)
            {
                var value = xAxis ? vertex.X : vertex.Z;
                var kept = keepGreater ? value >= boundary : value <= boundary;
                if (kept != previousKept)
                {
                    var crossing = Vector3.Lerp(previous, vertex, (boundary - previousValue) / (value - previousValue));
                    if (xAxis) crossing.X = boundary; else crossing.Z = boundary;
                    scratch.Add(crossing);
                }
                if (kept)
                    scratch.Add(vertex);
                previous = vertex;
                previousValue = value;
                previousKept = kept;
            }
            polygon.Clear();
            polygon.AddRange(scratch);
        }
    }
}
