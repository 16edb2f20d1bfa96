using System;
using System.Collections.Generic;
using System.Numerics;
using DotRecast.Recast;

namespace XivAccess.World;

/// Decides whether a heightfield column can hold a whole player body at a given height.
/// Answers cache by column and height.
internal sealed class ArchiveBodyRoom
{
    /// How far below a walking surface we still attribute a triangle to it; 0.025 m covers float rounding.
    private static readonly float SupportWindow = 0.025F +
        0.1F / MathF.Sqrt(2F) * MathF.Tan(MovementRules.MaxSupportSlopeRadians);
    /// Bucket size in world units: one player diameter.
    private const float BucketSize = 1F;

    private readonly float[] vertices;
    private readonly bool[] support;
    private readonly float[] box;
    private readonly List<int>[] buckets;
    private readonly int bucketsX;
    private readonly int bucketsZ;
    private readonly HeightfieldOrigin origin;
    private readonly int width;
    private readonly float cellSize;
    private readonly float cellHeight;
    private readonly Dictionary<long, bool> known = [];

    public ArchiveBodyRoom(float[] vertices, int count, bool[] support, RcHeightfield heightfield)
    {
        this.vertices = vertices;
        this.support = support;
        origin = new(heightfield.bmin.X, heightfield.bmin.Y, heightfield.bmin.Z);
        width = heightfield.width;
        cellSize = heightfield.cs;
        cellHeight = heightfield.ch;
        // At least one bucket per axis, so a heightfield thinner than one bucket still has a valid
        // grid.
        bucketsX = Math.Max(1, (int)MathF.Ceiling((heightfield.bmax.X - heightfield.bmin.X) / BucketSize));
        bucketsZ = Math.Max(1, (int)MathF.Ceiling((heightfield.bmax.Z - heightfield.bmin.Z) / BucketSize));
        buckets = new List<int>[bucketsX * bucketsZ];
        box = new float[count * 6];
        // Each triangle takes nine floats of vertices and six of box: minimum X, Y, Z then maximum
        // X, Y, Z.
        for (var t = 0; t < count; t++)
        {
            var i = t * 9;
            var b = t * 6;
            box[b] = MathF.Min(MathF.Min(vertices[i], vertices[i + 3]), vertices[i + 6]);
            box[b + 1] = MathF.Min(MathF.Min(vertices[i + 1], vertices[i + 4]), vertices[i + 7]);
            box[b + 2] = MathF.Min(MathF.Min(vertices[i + 2], vertices[i + 5]), vertices[i + 8]);
            box[b + 3] = MathF.Max(MathF.Max(vertices[i], vertices[i + 3]), vertices[i + 6]);
            box[b + 4] = MathF.Max(MathF.Max(vertices[i + 1], vertices[i + 4]), vertices[i + 7]);
            box[b + 5] = MathF.Max(MathF.Max(vertices[i + 2], vertices[i + 5]), vertices[i + 8]);
            // The triangle is listed in every bucket its XZ box touches, so a lookup in one bucket
            // sees every triangle that could cross it.
            var (xLo, zLo) = Bucket(box[b], box[b + 2]);
            var (xHi, zHi) = Bucket(box[b + 3], box[b + 5]);
            for (var z = zLo; z <= zHi; z++)
                for (var x = xLo; x <= xHi; x++)
                    (buckets[x + z * bucketsX] ??= []).Add(t);
        }
    }

    /// Whether a player body fits in column (x, z) standing at height `top`, counted in cell heights.
    public bool Fits(int x, int z, int top)
    {
        // Packs the column index above the low 16 bits and the height below them, so each column
        // and height pair gets its own key; only the low 16 bits of top are kept, so heights 65536
        // apart share one cache entry.
        var key = (long)(x + z * width) << 16 | (uint)(top & 0xFFFF);
        if (known.TryGetValue(key, out var hit)) return hit;
        hit = Measure(x, z, top);
        known.Add(key, hit);
        return hit;
    }

    private bool Measure(int x, int z, int top)
    {
        // Column centre in world units: column 3 with a cell size of 0.3 lies 1.05 past the
        // minimum X.
        var cx = origin.MinX + (x + 0.5F) * cellSize;
        var cz = origin.MinZ + (z + 0.5F) * cellSize;
        var floor = origin.MinY + top * cellHeight;
        // The ground: the highest supporting triangle under the column centre, no higher than the floor
        // and no more than SupportWindow below it.
        var height = float.NaN;
        var (bucketX, bucketZ) = Bucket(cx, cz);
        var reference = new Vector3(cx, 0, cz);
        // Only the column centre's own bucket is read, since a vertical line through the centre
        // can only hit triangles listed there.
        foreach (var t in buckets[bucketX + bucketZ * bucketsX] ?? [])
        {
            if (!support[t]) continue;
            var a = Vertex(t, 0);
            var b = Vertex(t, 1);
            var c = Vertex(t, 2);
            if (Geometry.VerticalLineOnTriangle(reference, a, b, c, ClientGeometry.TriangleNormal(a, b, c),
                        out var surface) &&
                    surface <= floor && surface >= floor - SupportWindow &&
                    !(surface <= height))
                height = surface;
        }
        // NaN means no supporting triangle lies within the window under the floor, so there is no
        // ground to stand on.
        if (!float.IsFinite(height)) return false;
        // No triangle may cross the column between one cell above the ground and head height above it.
        const float absoluteHeadHeight = 1.51F;
        foreach (var t in buckets[bucketX + bucketZ * bucketsX] ?? [])
        {
            var a = Vertex(t, 0);
            var b = Vertex(t, 1);
            var c = Vertex(t, 2);
            if (!Geometry.VerticalLineOnTriangle(reference, a, b, c, ClientGeometry.TriangleNormal(a, b, c), out var point)) continue;
            // Hits within one cell of the ground are the ground itself or its near neighbours and
            // are ignored; only a crossing strictly inside the body's height blocks the column.
            if (point > height + cellHeight && point < height + absoluteHeadHeight) return false;
        }
        // The body, a sphere around its centre above the ground, must keep clear of every nearby triangle.
        var centre = MovementRules.BodyCentre(new Vector3(cx, height, cz));
        const float bodyRadius = 0.5F;
        // Compared against squared distance in double to avoid a square root and float rounding
        // near the limit.
        var clearance = (double)bodyRadius * bodyRadius;
        // Bucket clamps to the grid edges, so a body near the bounds still scans the outermost
        // buckets rather than indexing out of range.
        var (xLo, bodyZLo) = Bucket(centre.X - bodyRadius, centre.Z - bodyRadius);
        var (xHi, bodyZHi) = Bucket(centre.X + bodyRadius, centre.Z + bodyRadius);
        for (var bz = bodyZLo; bz <= bodyZHi; bz++)
            for (var bx = xLo; bx <= xHi; bx++)
                foreach (var t in buckets[bx + bz * bucketsX] ?? [])
                {
                    var o = t * 6;
                    // Skip triangles whose bounding box lies outside the body's bounding box.
                    if (centre.X + bodyRadius < box[o] || centre.X - bodyRadius > box[o + 3] ||
                            centre.Y + bodyRadius < box[o + 1] || centre.Y - bodyRadius > box[o + 4] ||
                            centre.Z + bodyRadius < box[o + 2] || centre.Z - bodyRadius > box[o + 5])
                        continue;
                    if (!ClientGeometry.TryClosestPointOnTriangle(centre, Vertex(t, 0), Vertex(t, 1), Vertex(t, 2), out var nearest))
                        return false; // no finite surface at all: never a pass
                    var dx = (double)nearest.X - centre.X;
                    var dy = (double)nearest.Y - centre.Y;
                    var dz = (double)nearest.Z - centre.Z;
                    if (dx * dx + dy * dy + dz * dz < clearance) return false;
                }
        return true;
    }

    private Vector3 Vertex(int triangle, int corner)
    {
        // Nine floats per triangle and three per corner, so corner 2 of triangle 4 starts at index
        // 42.
        var i = triangle * 9 + corner * 3;
        return new(vertices[i], vertices[i + 1], vertices[i + 2]);
    }

    private (int X, int Z) Bucket(float x, float z) => (
        Math.Clamp((int)MathF.Floor((x - origin.MinX) / BucketSize), 0, bucketsX - 1),
        Math.Clamp((int)MathF.Floor((z - origin.MinZ) / BucketSize), 0, bucketsZ - 1));

    private readonly record struct HeightfieldOrigin(float MinX, float MinY, float MinZ);
}
