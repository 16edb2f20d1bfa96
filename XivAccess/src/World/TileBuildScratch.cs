/*
 * Holds grow-only buffers and lazily built Recast helpers so repeated tile builds reuse them
 * instead of allocating. Each accessor returns an array at least as long as requested, often
 * longer and still holding earlier data, so callers use only the prefix they asked for. Fields and
 * Triangles keep their contents when they grow. The Canonical comparer sorts triangle indices by
 * the ten-int records stored in the fields buffer.
 */
using System;
using System.Collections.Generic;
using DotRecast.Recast;
#nullable enable
namespace XivAccess.World;

/// <summary>Per-tile scratch space reused across tile builds.</summary>
internal sealed class TileBuildScratch
{
    /// <summary>Reusable context, created on first use.</summary>
    public DotRecast.Core.RcContext Context => context ??= new DotRecast.Core.RcContext();

    /// <summary>Reusable span builder, created on first use.</summary>
    public DotRecast.Recast.RcCompactSpanBuilder SpanBuilder =>
        spanBuilder ??= DotRecast.Recast.RcCompactSpanBuilder.NewBuilder();

    /// <summary>Reusable tile builder, created on first use.</summary>
    public DotRecast.Recast.Toolset.Builder.TileNavMeshBuilder MeshBuilder =>
        meshBuilder ??= new DotRecast.Recast.Toolset.Builder.TileNavMeshBuilder();

    public SpanPool Spans { get; } = new();

    public List<string> Notes { get; } = new();

    public List<(RcSpan Span, int X, int LocalZ)> WalkableSpans { get; } = new();

    /// <summary>Reused grow-only arrays.</summary>
    private int[] fields = Array.Empty<int>(), order = Array.Empty<int>(), triangles = Array.Empty<int>(), spanY = Array.Empty<int>(), spanH = Array.Empty<int>(), spanCon = Array.Empty<int>(), areas = Array.Empty<int>();
    /// <summary>
    /// Counts how many leading slots of triangles have already been filled with their own index.
    /// </summary>
    private int triangleIndices;
    private float[] vertices = Array.Empty<float>();
    private byte[] floor = Array.Empty<byte>();
    private DotRecast.Core.RcContext? context;
    private DotRecast.Recast.RcCompactSpanBuilder? spanBuilder;
    private DotRecast.Recast.Toolset.Builder.TileNavMeshBuilder? meshBuilder;
    private CanonicalOrder? canonical;
    /// <summary>
    /// Keeps old contents on growth so records already written survive a larger request.
    /// </summary>
    public int[] Fields(int length) => Grow(ref fields, length, true);
    public int[] Order(int length) => Grow(ref order, length, false);
    public float[] Vertices(int length) => Grow(ref vertices, length, false);
    public byte[] Floor(int length) => Grow(ref floor, length, false);
    public int[] Triangles(int length)
    {
        // Only the newly grown tail is filled. For example, length 3 fills 0..2, and a later
        // length 5 grows the array to 6 and fills 3..5.
        Grow(ref triangles, length, true);
        while (triangleIndices < triangles.Length) triangles[triangleIndices] = triangleIndices++;
        return triangles;
    }
    public int[] Areas(int length) => Grow(ref areas, length, false);
    public void CompactSpans(int length, out int[] y, out int[] h, out int[] con)
    {
        y = Grow(ref spanY, length, false); h = Grow(ref spanH, length, false); con = Grow(ref spanCon, length, false);
    }
    /// <summary>
    /// Grows to the larger of the request and double the current size. For example, 64 becomes 128
    /// for a request of 100 and 300 for a request of 300. Without keep, a fresh zeroed array
    /// replaces the old one.
    /// </summary>
    private static T[] Grow<T>(ref T[] array, int length, bool keep)
    {
        if (array.Length < length)
        {
            var size = Math.Max(length, array.Length * 2);
            if (keep) Array.Resize(ref array, size); else array = new T[size];
        }
        return array;
    }
    /// <summary>
    /// Reads owner.fields at each comparison, so it always sees the current buffer even after
    /// Fields has grown it.
    /// </summary>
    public IComparer<int> Canonical => canonical ??= new(this);
    private sealed class CanonicalOrder : IComparer<int>
    {
        public CanonicalOrder(TileBuildScratch owner) => this.owner = owner;
        private TileBuildScratch owner;
        private const int TriangleFields = 10;
        /// <summary>
        /// Orders two triangles lexicographically over their ten fields and returns 0 only when all
        /// ten match.
        /// </summary>
        public int Compare(int left, int right)
        {
            var data = owner.fields;
            for (var field = 0; field < TriangleFields; field++)
            {
                var result = data[left * TriangleFields + field].CompareTo(data[right * TriangleFields + field]);
                if (result != 0) return result;
            }
            return 0;
        }
    }
}
