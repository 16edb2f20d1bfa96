/*
 * Turns a zone's archive files into one triangle soup with a walkability flag per triangle, plus
 * side lists of regions and instances the soup could not represent, for an archive navmesh build.
 * ExtractAsync reads the terrain list, or works from the layout alone when the zone has none, then
 * adds the terrain tiles, the placed layout instances and every nested shared group. Each addition
 * goes into the shared vertex, index and floor lists through AddTriangle. It then grows and clips
 * the geometry to a tile-aligned frame and hands it to ArchiveNavMeshBuilder.Prepare. The returned
 * object keeps that prepared geometry. ComputeKeysAsync must run on it before ReleaseGeometry
 * drops it, or after AdoptGeometry restores it.
 */
using System.Diagnostics;
using System.Numerics;
using Lumina.Data;
using Lumina.Data.Files;
using Lumina.Data.Files.Pcb;
using Lumina.Data.Parsing.Layer;
using static Lumina.Data.Parsing.Layer.LayerCommon;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// The triangles and walkability flags one archive navmesh build consumes, extracted from the
/// game's archive files.
/// </summary>
internal sealed class ArchiveZoneInputs
{
    /// <summary>
    /// Root is the zone path that every archive read below is built from, and Selection copies the
    /// layout's SelectionKey. Both are set on successful and refused results alike.
    /// </summary>
    public string Root { get; }
    public string Selection { get; }
    /// <summary>
    /// Empty on success. Otherwise it holds the reason passed to Refused, and a refused result
    /// keeps default bounds, empty arrays and no geometry.
    /// </summary>
    public string Failure { get; }
    /// <summary>
    /// Copied from the layout on success and on refusal, so a refused result still names its
    /// territory.
    /// </summary>
    public uint Territory { get; private init; }
    /// <summary>
    /// The final requested rectangle without padding: the derived rectangle for a terrainless zone,
    /// otherwise the terrain list's bounds after FrameRectangle has grown them.
    /// </summary>
    public float MinX { get; private init; }
    public float MaxX { get; private init; }
    public float MinZ { get; private init; }
    public float MaxZ { get; private init; }
    /// <summary>
    /// The number of triangles left after clipping to the frame, which is the index count divided
    /// by three.
    /// </summary>
    public int Triangles { get; private init; }

    // The frame bounds, the grid origin and the tile extent the keys below address.
    public DotRecast.Core.Numerics.RcVec3f FrameMin { get; private init; }
    /// <summary>
    /// FrameMax is the prepared geometry's maximum. FrameMin moves the prepared minimum by TileX0
    /// and TileZ0 whole tiles, so the two corners bound the addressed grid.
    /// </summary>
    public DotRecast.Core.Numerics.RcVec3f FrameMax { get; private init; }
    /// <summary>
    /// The prepared geometry's minimum without the tile offset, which VertexTileCount also measures
    /// tile columns from.
    /// </summary>
    public DotRecast.Core.Numerics.RcVec3f Origin { get; private init; }
    public int TileX0 { get; private init; }
    public int TileZ0 { get; private init; }
    /// <summary>
    /// Index runs along X first. With TilesX 4, TileX0 -1 and TileZ0 0, index 6 gives (-1 + 6 % 4,
    /// 0 + 6 / 4) = (1, 1).
    /// </summary>
    public (int X, int Z) Tile(int index) => (TileX0 + index % TilesX, TileZ0 + index / TilesX);

    /// <summary>
    /// Copied from the prepared geometry. Keys, however, are sized from whatever geometry is held
    /// when ComputeKeysAsync runs.
    /// </summary>
    public int TilesX { get; private init; }
    public int TilesZ { get; private init; }

    /// <summary>How many of those tiles hold at least one triangle vertex.</summary>
    public int VertexTiles { get; private init; }

    // Kept for the builder; its tile-cache keys are made from it.
    public ArchiveZoneGeometry? Geometry { get; private set; }
    /// <summary>
    /// True only when extraction succeeded. Callers check it before reading geometry, tiles or
    /// keys.
    /// </summary>
    public bool Usable => Failure.Length == 0;

    /// <summary>
    /// Stays empty until ComputeKeysAsync completes, and is replaced whole each time it runs.
    /// </summary>
    public TileKey[] Keys { get; private set; } = [];

    /// <summary>
    /// World boxes standing in for collision that produced no triangles: refused collision assets,
    /// analytic colliders bounded by their model, and collision boxes of unsupported shape.
    /// </summary>
    public (string Path, Vector3 Min, Vector3 Max)[] Omitted { get; private init; } = [];

    /// <summary>
    /// One entry per collision box whose shape was handled, giving its label and the world bounds
    /// of its unit cube. The first element holds that label despite its name.
    /// </summary>
    public (string Kinds, Vector3 Min, Vector3 Max)[] Boxes { get; private init; } = [];

    /// <summary>Conditional door members and their trigger cubes, as archive world boxes.</summary>
    public ArchiveDoor[] Doors { get; private init; } = [];
    /// <summary>
    /// Distinct descriptions of layout content whose collision could not be settled. They come from
    /// a hash set, so repeats collapse and the order is not meaningful.
    /// </summary>
    public string[] Unknown { get; private init; } = [];

    /// <summary>The conditional instances this corridor carries.</summary>
    public ArchiveTag[] Tags { get; private init; } = [];
    /// <summary>
    /// Time from the start of ExtractAsync to the result being built, on success and on refusal.
    /// </summary>
    public double ExtractMilliseconds { get; private init; }

    /// <summary>Drops the geometry, the largest object of a build, so it can be collected.</summary>
    public void ReleaseGeometry() => Geometry = null;

    /// <summary>
    /// Puts geometry back, for example after ReleaseGeometry, so ComputeKeysAsync can run again.
    /// </summary>
    public void AdoptGeometry(ArchiveZoneGeometry geometry) => Geometry = geometry;

    /// <summary>
    /// Makes the archive build's tile-cache keys, one per tile, each written at its own index.
    /// </summary>
    public async Task ComputeKeysAsync(Func<int, Action<int, int>, Task> run)
    {
        // Keys need the geometry, so they must be made before ReleaseGeometry or after
        // AdoptGeometry.
        ArchiveZoneGeometry geometry = Geometry ?? throw new InvalidOperationException("the zone geometry was released before its keys were made");
        // One slot per tile of the held geometry, laid out in the same X-first order as Tile.
        var keys = new TileKey[geometry.TilesX * geometry.TilesZ];
        // The runner gets the tile count and a body per index, and the body ignores its second
        // argument. Every body writes only its own slot, so bodies run in parallel never touch the
        // same element.
        await run(keys.Length, (index, _) =>
        {
            (int tileX, int tileZ) = geometry.Tile(index);
            keys[index] = ArchiveNavMeshBuilder.Key(geometry, tileX, tileZ);
        }).ConfigureAwait(false);
        // Keys are published only after every body has finished. If the runner throws, the
        // previous Keys stay in place.
        Keys = keys;
    }

    /// <summary>The margin kept around the frame when geometry is clipped.</summary>
    private const float GeometryClipPadding = 3f;

    /// <summary>The steepest slope, in radians, that still counts as floor.</summary>
    private const float FloorSlopeRadians = 0.9616765f;

    /// <summary>
    /// Used by the success path of ExtractAsync and by its Refused helper. Everything else is set
    /// through the initialisers.
    /// </summary>
    private ArchiveZoneInputs(string root, string selection, string failure)
        => (Root, Selection, Failure) = (root, selection, failure);

    /// <summary>
    /// Tile cells that carry at least one vertex.
    /// </summary>
    private static int VertexTileCount(List<float> vertices, ArchiveZoneGeometry geometry)
    {
        // Mirrors the tile arithmetic used for Tile: a column is counted from geometry.Min in tile
        // widths, then offset by TileX0.
        float tile = ArchiveNavMeshBuilder.TileWidth;
        var cells = new HashSet<(int, int)>();
        for (int v = 0; v < vertices.Count; v += 3)
        {
            // A vertex 2.5 tile widths past Min.X floors to 2. With TileX0 of 1 that puts it in
            // column 1.
            int tileX = (int)MathF.Floor((vertices[v] - geometry.Min.X) / tile) - geometry.TileX0;
            int tileZ = (int)MathF.Floor((vertices[v + 2] - geometry.Min.Z) / tile) - geometry.TileZ0;
            // Vertices that fall outside the tile grid, such as in the shifted margin, are not
            // counted.
            if (tileX >= 0 && tileX < geometry.TilesX && tileZ >= 0 && tileZ < geometry.TilesZ)
                cells.Add((tileX, tileZ));
        }

        // The set makes each cell count once, however many vertices it holds.
        return cells.Count;
    }

    /// <summary>
    /// Whether <paramref name="root"/> ships no territory terrain list but does ship its level
    /// layout, so its loose collision is its ground.
    /// </summary>
    internal static async Task<bool> IsTerrainless(IArchiveFileSource source, string root, CancellationToken cancellation)
    {
        // The last path segment names the level file. With no slash, LastIndexOf gives -1 and the
        // whole root is used.
        string name = root[(root.LastIndexOf('/') + 1)..];

        // A zone counts as terrainless only when the terrain list is absent and the level layout
        // exists. When both are missing the result is false, and ExtractAsync refuses the zone.
        bool terrainless = await source.Read<FileResource>(root + "/collision/list.pcb", cancellation).ConfigureAwait(false) is null;
        if (terrainless)
            terrainless = await source.Read<FileResource>(root + "/level/" + name + ".lvb", cancellation).ConfigureAwait(false)
                is not null;
        return terrainless;
    }

    /// <summary>
    /// The rectangle a terrainless zone covers: every collision vertex, its minimum corner
    /// rounded down to the tile grid.
    /// </summary>
    private static (float, float, float, float) TerrainlessRectangle(List<float> vertices)
    {
        // The infinite seeds survive only when there are no vertices, and ExtractAsync calls this
        // only after at least one triangle was added.
        float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
        float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
        for (int v = 0; v < vertices.Count; v += 3)
        {
            minX = MathF.Min(minX, vertices[v]);
            maxX = MathF.Max(maxX, vertices[v]);
            minZ = MathF.Min(minZ, vertices[v + 2]);
            maxZ = MathF.Max(maxZ, vertices[v + 2]);
        }

        float tile = ArchiveNavMeshBuilder.TileWidth;
        // The minimum is rounded so that the padded frame edge, min minus padding, lands on a tile
        // line. With a tile width of 8, minX 10 gives floor(7 / 8) * 8 = 0, and the returned 3
        // puts the frame edge at 0.
        float outMinX = MathF.Floor((minX - GeometryClipPadding) / tile) * tile;
        float outMinZ = MathF.Floor((minZ - GeometryClipPadding) / tile) * tile;
        // The padding is added back because callers subtract it again for the frame. The maximum
        // edges are left unrounded.
        return (outMinX + GeometryClipPadding, maxX, outMinZ + GeometryClipPadding, maxZ);
    }

    /// <summary>
    /// Grows the requested rectangle to cover walkable geometry that reaches past its margin:
    /// the minimum edges by whole tiles, the maximum edges to the geometry itself.
    /// </summary>
    private static (float, float, float, float, int, int) FrameRectangle(
        float minX, float maxX, float minZ, float maxZ, List<float> vertices, List<bool> floor)
    {
        // Only walkable triangles that are not too steep grow the frame.
        float gminX = float.PositiveInfinity, gmaxX = float.NegativeInfinity;
        float gminZ = float.PositiveInfinity, gmaxZ = float.NegativeInfinity;
        // The floor list has one flag per triangle and each triangle owns nine floats, so triangle
        // t starts at float 9t.
        for (int t = 0; t < floor.Count; t++)
        {
            if (!floor[t])
                continue;
            int v = t * 9;
            // Walkable-by-material triangles at or beyond the floor slope are skipped, so steep
            // walls cannot stretch the frame.
            if (MovementRules.SlopeRadians(ClientGeometry.TriangleNormal(
                    new Vector3(vertices[v], vertices[v + 1], vertices[v + 2]),
                    new Vector3(vertices[v + 3], vertices[v + 4], vertices[v + 5]),
                    new Vector3(vertices[v + 6], vertices[v + 7], vertices[v + 8]))) >= FloorSlopeRadians)
                continue;
            for (int c = v; c < v + 9; c += 3)
            {
                gminX = MathF.Min(gminX, vertices[c]);
                gmaxX = MathF.Max(gmaxX, vertices[c]);
                gminZ = MathF.Min(gminZ, vertices[c + 2]);
                gmaxZ = MathF.Max(gmaxZ, vertices[c + 2]);
            }
        }

        float tile = ArchiveNavMeshBuilder.TileWidth;
        // The minimum edge moves only when floor reaches past the padded edge, and then by whole
        // tiles counted from the unpadded edge. With minX 100, a floor minimum of 90 and a tile
        // width of 8, 90 < 97, so the shift is ceil(10 / 8) = 2 and the edge moves to 84.
        int shiftX = gminX < minX - GeometryClipPadding
            ? (int)MathF.Ceiling((minX - gminX) / tile) : 0;
        int shiftZ = gminZ < minZ - GeometryClipPadding
            ? (int)MathF.Ceiling((minZ - gminZ) / tile) : 0;
        // Maximum edges jump straight to the geometry's extent when it passes the padded edge;
        // otherwise they stay put. The shifts are returned so the builder can offset its tile
        // grid.
        return (minX - shiftX * tile,
            gmaxX > maxX + GeometryClipPadding ? gmaxX : maxX,
            minZ - shiftZ * tile,
            gmaxZ > maxZ + GeometryClipPadding ? gmaxZ : maxZ,
            shiftX, shiftZ);
    }

    /// <summary>
    /// Cuts every triangle, in place, to the inner region and to the growth bands between the
    /// inner and the outer region.
    /// </summary>
    private static void ClipToFrame(
        List<float> vertices, List<int> indices, List<bool> floor,
        (float MinX, float MaxX, float MinZ, float MaxZ) inner,
        (float MinX, float MaxX, float MinZ, float MaxZ) outer)
    {
        // The part of the outer region that lies outside the inner one, as up to four bands.
        var growth = new List<(float MinX, float MaxX, float MinZ, float MaxZ)>(4);
        // The X bands span the whole outer Z range, while the Z bands span only the inner X range.
        // Corners therefore belong to an X band, and no two regions overlap beyond shared edges.
        if (outer.MinX < inner.MinX) growth.Add((outer.MinX, inner.MinX, outer.MinZ, outer.MaxZ));
        if (outer.MaxX > inner.MaxX) growth.Add((inner.MaxX, outer.MaxX, outer.MinZ, outer.MaxZ));
        if (outer.MinZ < inner.MinZ) growth.Add((inner.MinX, inner.MaxX, outer.MinZ, inner.MinZ));
        if (outer.MaxZ > inner.MaxZ) growth.Add((inner.MinX, inner.MaxX, inner.MaxZ, outer.MaxZ));

        // The clipped result is built in fresh lists and copied back at the end, so the loop reads
        // the original triangles throughout.
        var kept = new List<float>(vertices.Count);
        var keptFloor = new List<bool>(floor.Count);
        // Four axis clips can add at most one vertex each to a triangle, giving at most seven, so
        // twelve slots are enough for either buffer.
        var polygon = new Vector3[12];
        var scratch = new Vector3[12];
        for (int t = 0; t < floor.Count; t++)
        {
            int v = t * 9;
            Vector3 a = new(vertices[v], vertices[v + 1], vertices[v + 2]);
            Vector3 b = new(vertices[v + 3], vertices[v + 4], vertices[v + 5]);
            Vector3 c = new(vertices[v + 6], vertices[v + 7], vertices[v + 8]);
            // The triangle's axis box allows a cheap reject or a whole-triangle accept before any
            // clipping.
            Vector3 low = Vector3.Min(a, Vector3.Min(b, c));
            Vector3 high = Vector3.Max(a, Vector3.Max(b, c));
            bool walkable = floor[t];

            // Each triangle is clipped once to the inner region and once to every band. A triangle
            // crossing a boundary is therefore split into pieces on both sides.
            AddClipped(inner, synthesised: false);
            foreach ((float MinX, float MaxX, float MinZ, float MaxZ) band in growth)
                AddClipped(band, synthesised: true);
            // The local functions below are declarations, not further steps. They capture this
            // iteration's corners, box and walkable flag.
            continue;

            void AddClipped((float MinX, float MaxX, float MinZ, float MaxZ) box, bool synthesised)
            {
                // A triangle that only touches the box edge is not rejected; the clipping below
                // then decides what remains.
                if (high.X < box.MinX || low.X > box.MaxX || high.Z < box.MinZ || low.Z > box.MaxZ)
                    return;
                // A triangle wholly inside is emitted unchanged. This also skips the degenerate
                // check that band pieces get.
                if (low.X >= box.MinX && high.X <= box.MaxX && low.Z >= box.MinZ && high.Z <= box.MaxZ)
                {
                    Emit(a, b, c, walkable);
                    return;
                }

                polygon[0] = a;
                polygon[1] = b;
                polygon[2] = c;
                // The four passes alternate between the two buffers, cutting at the minimum X,
                // maximum X, minimum Z and maximum Z in turn, so the final polygon ends up back in
                // polygon.
                int count = Clip(polygon.AsSpan(0, 3), scratch, box.MinX, keepGreater: true, xAxis: true);
                count = Clip(scratch.AsSpan(0, count), polygon, box.MaxX, keepGreater: false, xAxis: true);
                count = Clip(polygon.AsSpan(0, count), scratch, box.MinZ, keepGreater: true, xAxis: false);
                count = Clip(scratch.AsSpan(0, count), polygon, box.MaxZ, keepGreater: false, xAxis: false);
                // The clipped convex polygon is fanned from its first vertex. A result of fewer
                // than three vertices emits nothing.
                for (int f = 1; f + 1 < count; f++)
                {
                    // Degenerate fan triangles in a growth band are dropped.
                    if (synthesised && Vector3.Cross(polygon[f] - polygon[0], polygon[f + 1] - polygon[0]).LengthSquared() == 0f)
                        continue;
                    Emit(polygon[0], polygon[f], polygon[f + 1], walkable);
                }
            }

            // Each emitted triangle adds nine floats and one flag, keeping the floor list at one
            // entry per nine floats.
            void Emit(Vector3 p0, Vector3 p1, Vector3 p2, bool walkable)
            {
                kept.Add(p0.X);
                kept.Add(p0.Y);
                kept.Add(p0.Z);
                kept.Add(p1.X);
                kept.Add(p1.Y);
                kept.Add(p1.Z);
                kept.Add(p2.X);
                kept.Add(p2.Y);
                kept.Add(p2.Z);
                keptFloor.Add(walkable);
            }
        }

        // The caller's lists are refilled in place, so ExtractAsync sees the clipped geometry
        // through the same references.
        vertices.Clear();
        vertices.AddRange(kept);
        floor.Clear();
        floor.AddRange(keptFloor);
        // Vertices are never shared, so triangle t is simply indices 3t, 3t + 1 and 3t + 2.
        indices.Clear();
        for (int t = 0; t < kept.Count / 3; t++)
            indices.Add(t);
    }

    /// <summary>
    /// Reads and places every collision source, refusing with a message when required inputs are
    /// missing. It then fixes the frame, clips to it, prepares the tiled geometry and packs the
    /// side lists into the result. Absent collision assets throw rather than refuse, and
    /// cancellation can throw at each tile, layer and conditional path.
    /// </summary>
    public static async Task<ArchiveZoneInputs> ExtractAsync(
        IArchiveFileSource source, string root, ArchiveLayoutState layout, Action<string> report,
        CancellationToken cancellation)
    {
        // Prefixes every report line from this method.
        const string scope = "whole-zone";
        var watch = Stopwatch.StartNew();
        var vertices = new List<float>();
        var indices = new List<int>();
        var floor = new List<bool>();
        // Keyed by material, these accumulate triangle count and area for the developer report
        // only. Neither affects the geometry.
        var refusedFloor = new Dictionary<ulong, (int Triangles, double Metres2)>();
        var walkThrough = new Dictionary<ulong, (int Triangles, double Metres2)>();
        var omitted = new List<(string, Vector3, Vector3)>();
        var boxes = new List<(string Label, Vector3 Min, Vector3 Max)>();
        var conditionalDoors = new List<ArchiveDoor>();
        var tags = new List<ArchiveTag>();
        // Counters that are only reported, never used to decide anything.
        int switchedOff = 0, overridesApplied = 0, overridesUnaddressable = 0, collapsed = 0;

        // Whether a shared-group asset drives collision-bearing members with a timeline, read
        // at most once per path.
        var timelineCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Backs the Unknown array. Every helper below adds to it, and the ordinal comparer keeps
        // exact strings distinct.
        var unknown = new HashSet<string>(StringComparer.Ordinal);
        // Shared groups found on conditionally loaded layers. They are not placed, only checked
        // after the instance pass to see whether they could carry collision.
        var conditionalSharedPaths = new HashSet<string>(StringComparer.Ordinal);
        // ReadMesh checks this cache and the refused one below first, so each collision asset is
        // parsed at most once.
        var meshes = new Dictionary<string, CollisionMesh>(StringComparer.Ordinal);
        // Collision assets the strict reader refused, with whatever extent could still be read.
        var refused = new Dictionary<string, (Vector3 Min, Vector3 Max)?>(StringComparer.Ordinal);
        // SGB bodies and their instance offsets, parsed once per asset path.
        var shared = new Dictionary<string, SgbFile?>(StringComparer.Ordinal);
        // Per asset, the byte offsets of each instance record by group, layer and instance,
        // matching the parsed instance order.
        var sharedInstances = new Dictionary<string, int[][][]>(StringComparer.Ordinal);

        // The same path IsTerrainless probes. A null read here sends the zone down the terrainless
        // test.
        PcbListFile? loadedList = await source.Read<PcbListFile>(root + "/collision/list.pcb", cancellation).ConfigureAwait(false);
        TerrainList? terrain = null;
        bool terrainless = false;
        float minX, maxX, minZ, maxZ;
        // A terrainless zone has no bounds yet. They stay NaN until TerrainlessRectangle derives
        // them from the collected vertices, and the terrain loop below has no tiles in that case.
        if (loadedList is null)
        {
            if (!await IsTerrainless(source, root, cancellation).ConfigureAwait(false))
                return Refused("the territory terrain list was absent");
            terrainless = true;
            minX = float.NaN;
            maxX = float.NaN;
            minZ = float.NaN;
            maxZ = float.NaN;
        }
        else
        {
            // A list that exists but cannot be parsed refuses the zone rather than falling back to
            // terrainless handling.
            if (!TerrainListReader.TryRead(((FileResource)loadedList).Data, out TerrainList read, out string terrainFailure))
                return Refused($"the territory terrain list was unavailable or invalid: {terrainFailure}");
            terrain = read;
            minX = read.Min.X;
            maxX = read.Max.X;
            minZ = read.Min.Z;
            maxZ = read.Max.Z;
        }

        // Layout reading failures refuse the zone outright; its unknowns are merged below.
        ArchiveLayouts layouts = await ArchiveCorridorPlanner.ReadLayouts(source, root, layout, cancellation).ConfigureAwait(false);
        if (layouts.Failure.Length > 0)
            return Refused(layouts.Failure);
        Journal.DebugTo(report, $"[archive layout] {scope} {layouts.Summary}");
        unknown.UnionWith(layouts.Unknown);
        string sharedFailure = string.Empty;
        // Territory 0 skips the lookup, leaving sharedFailure empty and the set empty.
        var zoneShared = new HashSet<uint>(layout.Territory != 0
            ? source.ZoneSharedGroupInstances(layout.Territory, out sharedFailure)
            : Array.Empty<uint>());
        // A failed lookup is reported but not refused. Those groups then get no zone shared group
        // kind.
        if (sharedFailure.Length > 0)
            report($"[archive layout] {scope} ZoneSharedGroup rows for territory {layout.Territory} could not be read ({sharedFailure}); its quest-driven shared groups are placed untagged");

        // Terrain tiles that reach into the requested rectangle and its margin.
        foreach (GroundTile tile in terrain?.Tiles ?? Array.Empty<GroundTile>())
        {
            cancellation.ThrowIfCancellationRequested();
            // Tiles wholly outside the padded rectangle are skipped, so a tile touching the margin
            // is still read.
            if (tile.Max.X < minX - GeometryClipPadding || tile.Min.X > maxX + GeometryClipPadding
                || tile.Max.Z < minZ - GeometryClipPadding || tile.Min.Z > maxZ + GeometryClipPadding)
                continue;
            // The mesh id is padded to four digits to form the tile's collision file name.
            string tilePath = $"{root}/collision/tr{tile.MeshId:D4}.pcb";
            CollisionMesh? tileMesh = await ReadMesh(tilePath);
            if (tileMesh is not null)
                AddMesh(tileMesh, Matrix4x4.Identity, 0ul, 0ul, true);
            else
                AddRefused(tilePath, Matrix4x4.Identity, (tile.Min, tile.Max));
        }

        // The placed layout instances of every loaded layer.
        foreach (ArchiveLayoutFile file in layouts.Files)
        {
            for (int layerIndex = 0; layerIndex < file.Layout.Layers.Length; layerIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                Lumina.Data.Parsing.Layer.LayerCommon.Layer layer = file.Layout.Layers[layerIndex];
                LayerLoad load = file.Loads[layerIndex];
                // Layers that are not loaded contribute nothing. Unknown layers are handled per
                // instance kind below, and only Loaded layers add collision boxes.
                if (load == LayerLoad.NotLoaded)
                    continue;
                string reason = file.Reasons[layerIndex];
                // Layer visibility feeds the active-at-load test for background colliders, both
                // here and for every member of a shared group placed from this layer.
                bool layerVisible = file.Layers[layerIndex].Visible != 0;
                for (int instanceIndex = 0; instanceIndex < layer.InstanceObjects.Length; instanceIndex++)
                {
                    InstanceObject instance = layer.InstanceObjects[instanceIndex];
                    // The raw record at this instance's offset gives the fields the parsed object
                    // lacks, such as collider type, material and overrides.
                    var raw = new ArchiveInstance(((FileResource)file.Layout).Data, file.Instances[layerIndex][instanceIndex]);
                    Matrix4x4 world = FileTransform(instance.Transform);
                    // A layout transform with a non-finite entry drops the whole instance,
                    // including any shared group it places.
                    if (!Finite(world))
                    {
                        unknown.Add("nonfinite layout transform " + instance.Name);
                        continue;
                    }

                    if (instance.Object is SharedGroupInstanceObject group)
                    {
                        // A conditionally loaded group adds no geometry here; CollisionFree checks
                        // it after this pass.
                        if (load == LayerLoad.Unknown)
                        {
                            conditionalSharedPaths.Add(group.AssetPath);
                        }
                        else if (Positive(ToVector(instance.Transform.Scale)))
                        {
                            // These counts mark where this root's additions start, so TagRoot can
                            // bound just what this group adds.
                            int firstVertex = vertices.Count;
                            int firstBox = boxes.Count;
                            int firstDoor = conditionalDoors.Count;
                            // The root collects the overrides keyed by member address, the kinds
                            // to tag with and the override counters for the whole nesting below
                            // it.
                            var sharedRoot = new SharedRoot(instance.InstanceId, layerVisible,
                                ArchiveLayoutReader.BgOverrides(raw.Data, raw.Offset));
                            ArchiveSrt placement = ArchiveSrt.FromFile(ToVector(instance.Transform.Translation),
                                ToVector(instance.Transform.Rotation), ToVector(instance.Transform.Scale));
                            // The root starts at depth 0 with address prefix 0 and an exact
                            // address, and a fresh chain. Its scale decides whether members
                            // compose by plain matrix product.
                            await ReadShared(group.AssetPath, world, placement, Uniform(ToVector(instance.Transform.Scale)), 0,
                                group.InitialDoorState, sharedRoot, 0u, true, new HashSet<string>(StringComparer.Ordinal));
                            // ReadShared marks doors at every depth but adds the door kind only
                            // below the top, so the root's own door state is added here.
                            if (sharedRoot.Door)
                                sharedRoot.Kinds.Add($"door {group.InitialDoorState}");
                            if (zoneShared.Contains(instance.InstanceId))
                                sharedRoot.Kinds.Add("zone shared group");
                            // Only roots that are doors, animated, zone shared or nested doors are
                            // tagged for live checks.
                            if (sharedRoot.Kinds.Count > 0)
                                TagRoot(sharedRoot, firstVertex, firstBox, firstDoor);
                            overridesApplied += sharedRoot.Applied;
                            overridesUnaddressable += sharedRoot.Unaddressable;
                        }
                        else
                        {
                            // A group with non-positive or non-finite scale is skipped, not
                            // placed.
                            unknown.Add("unsupported shared-group scale " + group.AssetPath);
                        }
                    }
                    else if (instance.Object is CollisionBoxInstanceObject)
                    {
                        // Only loaded layers place boxes. A box on any other layer is only noted.
                        if (load == LayerLoad.Loaded)
                            await AddBox(raw, world, $"root {instance.InstanceId:X8} {instance.Name}", instance.InstanceId);
                        else
                            unknown.Add("conditional layer, " + reason);
                    }
                    else if (instance.Object is BGInstanceObject background && raw.BgColliderType != 0)
                    {
                        // Background instances with collider type 0 never reach this branch and
                        // add nothing.
                        if (load == LayerLoad.Unknown)
                            unknown.Add("conditional layer, " + reason);
                        else
                            await AddBackground(raw, background, world,
                                ArchiveSrt.FromFile(ToVector(instance.Transform.Translation), ToVector(instance.Transform.Rotation), ToVector(instance.Transform.Scale)),
                                "background", layerVisible, null, instance.InstanceId);
                    }
                }
            }
        }

        // Shared groups on conditional layers are only acceptable when they carry no collision.
        foreach (string sharedPath in conditionalSharedPaths)
        {
            cancellation.ThrowIfCancellationRequested();
            // Conditional groups that fail the check, or cannot be read, are noted rather than
            // placed.
            if (!await CollisionFree(sharedPath, 0, new HashSet<string>(StringComparer.Ordinal)))
                unknown.Add("conditional SGB with unknown or present collision: " + sharedPath);
        }

        // Refused before the frame math, because TerrainlessRectangle needs at least one vertex.
        if (indices.Count == 0)
            return Refused("no archive triangles entered the requested corridor");

        int shiftX = 0, shiftZ = 0;
        // A terrainless zone takes its rectangle from all its vertices and skips frame growth, so
        // its shifts stay 0 and no growth bands arise.
        if (terrainless)
            (minX, maxX, minZ, maxZ) = TerrainlessRectangle(vertices);
        // The padded minimum is taken before FrameRectangle can move minX, so the inner region
        // keeps the requested edge.
        float frameMinX = minX - GeometryClipPadding;
        float frameMinZ = minZ - GeometryClipPadding;
        float innerMaxX = maxX;
        float innerMaxZ = maxZ;
        // Growth can move the minimum edges by whole tiles and the maximum edges to the floor's
        // reach.
        if (!terrainless)
            (minX, maxX, minZ, maxZ, shiftX, shiftZ) = FrameRectangle(minX, maxX, minZ, maxZ, vertices, floor);
        float tileWidth = ArchiveNavMeshBuilder.TileWidth;
        // Inner is the requested rectangle plus padding; outer is the grown one. With minX 100, a
        // shift of 2 and a tile width of 8, inner starts at 97 and outer at 81, so X from 81 to 97
        // forms a growth band.
        ClipToFrame(vertices, indices, floor,
            (frameMinX, innerMaxX + GeometryClipPadding, frameMinZ, innerMaxZ + GeometryClipPadding),
            (frameMinX - shiftX * tileWidth, maxX + GeometryClipPadding, frameMinZ - shiftZ * tileWidth, maxZ + GeometryClipPadding));
        // Clipping can remove every triangle, for example when all of them lay outside the frame.
        if (indices.Count == 0)
            return Refused("no archive triangles entered the requested corridor");

        // Clipping leaves three indices per triangle, so this is the triangle count.
        int count = indices.Count / 3;
        // All of this block is reporting. Nothing in it changes the geometry or the result.
        if (Journal.Developer)
        {
            // The walkable count is by surface material only; slope is not applied here.
            report($"[archive timing] {scope} geometry: {count} input triangles read and placed in {watch.Elapsed.TotalMilliseconds:F0} ms; {floor.Count(walkable => walkable)} may be walkable floor by surface material; {refused.Count} collision assets refused");
            string tagged = tags.Count == 0 ? string.Empty : " (" + string.Join(", ", tags
                .GroupBy(tag => tag.Kind).OrderBy(group => group.Key, StringComparer.Ordinal)
                .Select(group => $"{group.Count()} {group.Key}")) + ")";
            report($"[archive layout] {scope} conditional instances tagged for live checks: {tags.Count}{tagged}"
                + $"; shared-group overrides applied to {overridesApplied} members, {switchedOff} colliders "
                + $"switched off by them, {overridesUnaddressable} nested groups past the SubId's reach; "
                + $"{collapsed} zero-extent analytic parts the client cannot collide with");
            if (walkThrough.Count > 0)
                report($"[archive timing] {scope} flat terrain water sheets left out of the walking mesh: {walkThrough.Values.Sum(entry => entry.Triangles)} triangles, "
                    + $"{walkThrough.Values.Sum(entry => entry.Metres2):F0} m2; largest {string.Join(", ", walkThrough.OrderByDescending(entry => entry.Value.Metres2).Take(6).Select(entry => $"0x{entry.Key:X} {entry.Value.Metres2:F0} m2"))}");
            if (refusedFloor.Count > 0)
                report($"[archive timing] {scope} upward surface kept out of the floor by material: {refusedFloor.Values.Sum(entry => entry.Triangles)} triangles, "
                    + $"{refusedFloor.Values.Sum(entry => entry.Metres2):F0} m2; largest {string.Join(", ", refusedFloor.OrderByDescending(entry => entry.Value.Metres2).Take(6).Select(entry => $"0x{entry.Key:X} {entry.Value.Metres2:F0} m2"))}");
            // These bounds are taken after clipping, so they show what actually enters the build.
            Vector3 verticesMin = new(float.PositiveInfinity), verticesMax = new(float.NegativeInfinity);
            for (int v = 0; v < vertices.Count; v += 3)
            {
                Vector3 point = new(vertices[v], vertices[v + 1], vertices[v + 2]);
                verticesMin = Vector3.Min(verticesMin, point);
                verticesMax = Vector3.Max(verticesMax, point);
            }

            report($"[archive timing] {scope} geometry bounds: {verticesMin} to {verticesMax}; "
                + $"requested X [{minX:F1},{maxX:F1}], Z [{minZ:F1},{maxZ:F1}]");
        }

        // Prepare receives the padded frame minimum, the grown padded maximum and the shifts, from
        // which it derives the origin and tile offsets.
        ArchiveZoneGeometry tiled = ArchiveNavMeshBuilder.Prepare(vertices, indices, floor.ToArray(), frameMinX, frameMinZ,
            maxX + GeometryClipPadding, maxZ + GeometryClipPadding, shiftX, shiftZ);
        return new ArchiveZoneInputs(root, layout.SelectionKey, string.Empty)
        {
            Territory = layout.Territory, MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ,
            Omitted = omitted.ToArray(), Boxes = boxes.ToArray(), Doors = conditionalDoors.ToArray(),
            Unknown = unknown.ToArray(),
            Tags = tags.ToArray(),
            Triangles = count,
            FrameMin = new DotRecast.Core.Numerics.RcVec3f(tiled.Min.X + tiled.TileX0 * tileWidth, tiled.Min.Y, tiled.Min.Z + tiled.TileZ0 * tileWidth),
            FrameMax = tiled.Max, Origin = tiled.Min, TileX0 = tiled.TileX0, TileZ0 = tiled.TileZ0,
            TilesX = tiled.TilesX, TilesZ = tiled.TilesZ, VertexTiles = VertexTileCount(vertices, tiled),
            Geometry = tiled,
            ExtractMilliseconds = watch.Elapsed.TotalMilliseconds
        };

        // Builds a failed result carrying only the reason, territory and elapsed time.
        ArchiveZoneInputs Refused(string why)
            => new(root, layout.SelectionKey, why)
            {
                Territory = layout.Territory,
                ExtractMilliseconds = watch.Elapsed.TotalMilliseconds
            };

        // A parsed mesh is returned from cache and a refused path returns null without rereading.
        // A file that is not there at all throws instead.
        async Task<CollisionMesh?> ReadMesh(string path)
        {
            if (meshes.TryGetValue(path, out CollisionMesh? mesh)) return mesh;
            if (refused.ContainsKey(path)) return null;
            PcbResourceFile read = await source.Read<PcbResourceFile>(path, cancellation).ConfigureAwait(false)
                ?? throw new InvalidDataException($"collision asset is absent: {path}");

            try
            {
                // The strict reader signals rejection with InvalidDataException, which is the only
                // exception turned into a refusal here.
                mesh = StrictPcbReader.Parse(((FileResource)read).Data);
            }
            catch (InvalidDataException ex)
            {
                // The extent may itself be unreadable and stored as null; AddRefused then needs
                // listed bounds.
                refused.Add(path, StrictPcbReader.Extent(((FileResource)read).Data));
                unknown.Add($"refused collision asset: {path}");
                // The message says whether the placements can still be omitted by extent.
                report($"[archive corridor] the PCB reader refused {path} ({ex.Message}); {(refused[path] is null ? "even its extent is unreadable" : "its placements become omitted regions")}");
                return null;
            }

            meshes.Add(path, mesh);
            return mesh;
        }

        // Called only after ReadMesh returned null for the same path, so the refused entry exists.
        // When both extents are known the omitted region is their union, before transforming to
        // world space.
        void AddRefused(string path, Matrix4x4 world, (Vector3 Min, Vector3 Max)? listed)
        {
            (Vector3 Min, Vector3 Max)? extent = refused[path];
            if (!extent.HasValue && !listed.HasValue)
                throw new InvalidDataException($"collision asset {path} was refused and has no readable extent to omit");
            Vector3 minimum = extent?.Min ?? listed!.Value.Min;
            Vector3 maximum = extent?.Max ?? listed!.Value.Max;
            if (extent is not null && listed is not null)
            {
                minimum = Vector3.Min(extent.Value.Min, listed.Value.Min);
                maximum = Vector3.Max(extent.Value.Max, listed.Value.Max);
            }

            // World bounds come from transforming all eight corners, so rotation can widen the
            // box.
            var transformed = TransformBounds(minimum, maximum, world);
            omitted.Add((path, transformed.Min, transformed.Max));
        }

        // Builds one shared group, following nested shared groups and addressing each member by
        // its place in the nesting so the root's overrides can reach it.
        async Task ReadShared(string path, Matrix4x4 parent, ArchiveSrt owner, bool uniformChain, int depth,
            DoorState doorState, SharedRoot root, uint subPrefix, bool subExact, HashSet<string> chain)
        {
            // Nesting deeper than 16 or returning to a path already on the current chain stops the
            // descent. The path is removed on every return, so the same asset may still appear in
            // sibling branches.
            if (depth >= 16 || !chain.Add(path))
            {
                unknown.Add($"shared-group nesting could not be resolved: {path}");
                return;
            }
            // Absent assets are cached as null too, so they are not read again.
            if (!shared.TryGetValue(path, out SgbFile? file))
            {
                file = await source.Read<SgbFile>(path, cancellation).ConfigureAwait(false);
                shared.Add(path, file);
            }
            // The chain entry is removed before returning, keeping the chain equal to the current
            // nesting path.
            if (file is null)
            {
                unknown.Add($"shared-group asset is absent: {path}");
                chain.Remove(path);
                return;
            }
            // Instance offsets are resolved once per asset and indexed in the same group, layer
            // and instance order as the loops below.
            if (!sharedInstances.TryGetValue(path, out int[][][]? instanceSlices))
            {
                instanceSlices = ArchiveLayoutReader.SgbInstances(((FileResource)file).Data, file.LayerGroups);
                sharedInstances.Add(path, instanceSlices);
            }
            // The door ranges on layers that are not festival layers. Their presence marks the
            // group as a door.
            InstanceObject[] members = file.LayerGroups.SelectMany(group => group.Layers)
                .Where(layer => layer.FestivalID == 0)
                .SelectMany(layer => layer.InstanceObjects)
                .Where(instance => instance.AssetType == LayerEntryType.DoorRange).ToArray();
            // An automatic door's single range becomes the trigger of its collision boxes.
            Matrix4x4? doorTrigger = subExact && doorState == DoorState.Auto && members.Length == 1
                && Member(members[0].Transform, parent, owner, uniformChain, out _) is { } triggerStep
                ? triggerStep.World : null;
            // An open door adds none of its collision boxes.
            bool openDoor = subExact && doorState == DoorState.Open && members.Length > 0;
            // Any door at any depth marks the root, so the root is tagged as a door.
            if (members.Length > 0)
            {
                root.Door = true;
                if (depth > 0) root.Kinds.Add($"door {doorState}");
            }
            // Animated collision is tagged, not left out; the members are still built below.
            if (Animates(path, file)) root.Kinds.Add("timeline");
            for (int groupIndex = 0; groupIndex < file.LayerGroups.Length; groupIndex++)
            for (int layerIndex = 0; layerIndex < file.LayerGroups[groupIndex].Layers.Length; layerIndex++)
            {
                Lumina.Data.Parsing.Layer.LayerCommon.Layer layer = file.LayerGroups[groupIndex].Layers[layerIndex];
                // Festival layers are not built. If they hold anything that could collide they are
                // noted.
                if (layer.FestivalID != 0)
                {
                    if (layer.InstanceObjects.Any(instance =>
                        instance.Object is CollisionBoxInstanceObject or SharedGroupInstanceObject
                        || instance.Object is BGInstanceObject bg
                            && (bg.CollisionAssetPath.EndsWith(".pcb", StringComparison.OrdinalIgnoreCase) || bg.CollisionType.ToString() != "None")))
                        unknown.Add($"conditional collision-bearing shared-group layer: {path}");
                    continue;
                }

                for (int instanceIndex = 0; instanceIndex < layer.InstanceObjects.Length; instanceIndex++)
                {
                    InstanceObject instance = layer.InstanceObjects[instanceIndex];
                    var raw = new ArchiveInstance(((FileResource)file).Data, instanceSlices[groupIndex][layerIndex][instanceIndex]);
                    Vector3 scale = ToVector(instance.Transform.Scale);
                    // Children with non-positive or non-finite scale are skipped and noted.
                    if (!Positive(scale))
                    {
                        unknown.Add($"unsupported shared-group child scale: {path}");
                        continue;
                    }
                    // Only nested groups, collision boxes and background objects with a collider
                    // type go on to placement.
                    if (instance.Object is not (SharedGroupInstanceObject or CollisionBoxInstanceObject)
                        && (instance.Object is not BGInstanceObject || raw.BgColliderType == 0))
                        continue;
                    // A member whose transform cannot be composed is noted with the reason Member
                    // gave and skipped.
                    var step = Member(instance.Transform, parent, owner, uniformChain, out string why);
                    if (!step.HasValue) { unknown.Add($"{why}: {path}"); continue; }
                    // The member address: one byte per nesting level, from the top byte down.
                    uint? address = depth < 4 && instance.InstanceId is > 0 and <= 255
                        ? subPrefix | instance.InstanceId << (24 - 8 * depth) : null;

                    if (instance.Object is BGInstanceObject background)
                    {
                        // An override applies only to an exactly addressed member; each match is
                        // counted.
                        ArchiveBgOverride? memberOverride = address is { } uid && root.Overrides.TryGetValue(uid, out ArchiveBgOverride ov) ? ov : null;
                        if (memberOverride.HasValue) root.Applied++;
                        if (raw.BgColliderType != 0)
                            await AddBackground(raw, background, step.Value.World, step.Value.Source, "shared-group background",
                                root.LayerVisible, memberOverride, root.InstanceId);
                        continue;
                    }

                    if (instance.Object is SharedGroupInstanceObject nested)
                    {
                        // A nested group that cannot be addressed is counted only when the root
                        // has overrides that might have targeted it.
                        if (address is null && root.Overrides.Count > 0) root.Unaddressable++;
                        // An unaddressable nested group inherits the parent prefix with an inexact
                        // address, which turns off its door trigger and open-door handling. The
                        // uniform flag stays set only while every scale on the way is uniform.
                        await ReadShared(nested.AssetPath, step.Value.World, step.Value.Source,
                            uniformChain && Uniform(scale), depth + 1,
                            nested.InitialDoorState, root, address ?? subPrefix, address is not null, chain);
                        continue;
                    }

                    if (instance.Object is CollisionBoxInstanceObject)
                    {
                        // Collision boxes are unit cubes from -1 to 1 in their own space.
                        var extent = TransformBounds(new Vector3(-1f), new Vector3(1f), step.Value.World);
                        // Boxes under an automatic door become conditional doors with their
                        // trigger, and add no triangles. Boxes under an open door are dropped.
                        if (doorTrigger.HasValue && Finite(doorTrigger.Value))
                            conditionalDoors.Add(new ArchiveDoor(root.InstanceId, extent.Min, extent.Max)
                                { TriggerWorld = doorTrigger.Value, BoxWorld = step.Value.World, Sub = subPrefix });
                        else if (!openDoor)
                            await AddBox(raw, step.Value.World, $"SGB {path} child {instance.InstanceId:X8}", root.InstanceId);
                    }
                }
            }
            // Removing the path lets another branch reach the same asset again.
            chain.Remove(path);
        }

        // Adds a background object's collider, records an inactive one as a tag, or omits an
        // analytic one that cannot be built.
        async Task AddBackground(ArchiveInstance raw, BGInstanceObject background, Matrix4x4 world, ArchiveSrt placement,
            string kind, bool layerVisible, ArchiveBgOverride? memberOverride, uint rootId)
        {
            (ulong mask, ulong id) = raw.Material;
            // A part is active at load only when its own flag is set and its layer is visible.
            bool active = raw.BgActiveAtLoad & layerVisible;
            if (memberOverride is { } change)
            {
                // Override fields use 2 for unchanged and 1 for on. Collision is applied after
                // Visible, so it wins when both are set.
                if (change.Visible != 2)
                    active = change.Visible == 1;
                if (change.Collision != 2)
                    active = change.Collision == 1;
                // Sets or clears that one bit and adds it to the mask, so MeshMaterial writes it
                // into every triangle.
                if (change.Material400 != 2)
                {
                    id = change.Material400 == 1 ? id | 0x400ul : id & ~0x400ul;
                    mask |= 0x400ul;
                }
                // A part switched off by an override is only counted; it gets no unknown note and
                // no tag.
                if (!active && (change.Visible == 0 || change.Collision == 0))
                {
                    switchedOff++;
                    return;
                }
            }

            // Inactive parts add no triangles, but may get a tag for live checks.
            if (!active)
            {
                // Inactive parts are tagged where their bounds can be known.
                unknown.Add(kind + " inactive at load: " + background.AssetPath);
                (Vector3 Min, Vector3 Max)? where = null;
                CollisionMesh? inactiveMesh = null;
                // Reading the mesh here can refuse it, which adds it to the refused cache and
                // notes it.
                if (raw.BgColliderType == 1 && background.CollisionAssetPath.Length > 0
                    && (inactiveMesh = await ReadMesh(background.CollisionAssetPath)) is not null)
                    where = MeshBounds(inactiveMesh, ClientTransforms.World(placement, placement.Scale));
                else if (raw.BgColliderType == 2 && raw.AnalyticRecord is { } record)
                    where = TransformBounds(ArchiveLayoutReader.V3(raw.Data, record + 56), ArchiveLayoutReader.V3(raw.Data, record + 68), world);
                if (where is { } bounds && ValidBounds(bounds.Min, bounds.Max))
                    tags.Add(new ArchiveTag("inactive part", rootId, bounds.Min, bounds.Max));
                return;
            }

            // Type 1 is a collision mesh and type 2 an analytic shape; any other type is noted and
            // skipped.
            switch (raw.BgColliderType)
            {
                case 1:
                    if (background.CollisionAssetPath.Length == 0)
                        return;
                    // Mesh colliders are placed through the client's transform of the source
                    // placement rather than the composed world matrix.
                    Matrix4x4 collider = ClientTransforms.World(placement, placement.Scale);
                    CollisionMesh? mesh = await ReadMesh(background.CollisionAssetPath);
                    if (mesh is not null)
                        AddMesh(mesh, collider, mask, id, false);
                    else
                        AddRefused(background.CollisionAssetPath, collider, null);
                    return;
                case 2:
                    // A false result from AddAnalytic falls through to omitting the model's
                    // bounds.
                    if (AddAnalytic(raw, placement, mask, id))
                        return;
                    break;
                default:
                    unknown.Add($"unknown {kind} collider type {raw.BgColliderType}: {background.AssetPath}");
                    return;
            }

            // An analytic collider that could not be built is omitted by its model's bounds.
            MdlFile? model = await source.Read<MdlFile>(background.AssetPath, cancellation).ConfigureAwait(false);
            // The model needs three-component bounding boxes to give an omitted region.
            if (model is null || model.BoundingBoxes.Min.Length < 3 || model.BoundingBoxes.Max.Length < 3)
            {
                unknown.Add("unbounded " + kind + " analytic: " + background.AssetPath);
                return;
            }

            var modelBounds = TransformBounds(
                new Vector3(model.BoundingBoxes.Min[0], model.BoundingBoxes.Min[1], model.BoundingBoxes.Min[2]),
                new Vector3(model.BoundingBoxes.Max[0], model.BoundingBoxes.Max[1], model.BoundingBoxes.Max[2]), world);
            // Model bounds are used only as an omitted region, never as triangles.
            if (ValidBounds(modelBounds.Min, modelBounds.Max))
                omitted.Add((background.AssetPath, modelBounds.Min, modelBounds.Max));
            else
                unknown.Add("invalid " + kind + " analytic bounds: " + background.AssetPath);
        }

        // True when the shape was built or collapsed to nothing; false when the record is missing,
        // invalid or could not be placed, which sends the caller to the model-bounds fallback.
        bool AddAnalytic(ArchiveInstance raw, ArchiveSrt placement, ulong mask, ulong id)
        {
            if (raw.AnalyticRecord is not { } record)
                return false;
            byte[] data = raw.Data;
            // All fields are read at fixed offsets from the record start, and shapes outside 1 to
            // 4 are rejected.
            int shape = ArchiveLayoutReader.I32(data, record + 16);
            Vector3 translation = ArchiveLayoutReader.V3(data, record + 20);
            Vector3 rotation = ArchiveLayoutReader.V3(data, record + 32);
            Vector3 scale = ArchiveLayoutReader.V3(data, record + 44);
            Vector3 minimum = ArchiveLayoutReader.V3(data, record + 56);
            Vector3 maximum = ArchiveLayoutReader.V3(data, record + 68);
            if (shape is < 1 or > 4 || !Finite(translation) || !Finite(rotation) || !Positive(scale) || !ValidBounds(minimum, maximum))
                return false;

            // A null part with collapsedPart set means a zero-extent part: it is counted and
            // treated as handled, adding nothing.
            ArchiveSrt? analytic = ClientTransforms.Analytic(translation, rotation, scale, minimum, maximum, placement, out bool collapsedPart);
            if (analytic is not { } part)
            {
                if (!collapsedPart)
                    return false;
                collapsed++;
                return true;
            }

            // Shape 1 is a box, 2 a sphere, 3 a cylinder and 4 a plane, which the default case
            // covers since the range is checked above.
            switch (shape)
            {
                case 1:
                    return AddShape(ArchiveShapes.Box, ClientTransforms.World(part, part.Scale), id, true);
                case 2:
                    return AddSphere(part.Translation, part.Scale, id);
                case 3:
                    // The cylinder's own material is the AND of two record words, merged with the
                    // instance's masked material. Its Z scale copies X so the cross-section stays
                    // round.
                    ulong material = ArchiveLayoutReader.U32(data, record + 4) & ArchiveLayoutReader.U32(data, record);
                    return AddShape(ArchiveShapes.Cylinder, ClientTransforms.World(part, new Vector3(part.Scale.X, part.Scale.Y, part.Scale.X)),
                        MeshMaterial(material, mask, id), true);
                default:
                    return AddShape(ArchiveShapes.Plane, ClientTransforms.World(part, part.Scale), id, true);
            }
        }

        // Places one collision box by its shape, or tags it when it is inactive by default.
        async Task AddBox(ArchiveInstance raw, Matrix4x4 world, string label, uint rootId)
        {
            if (!raw.BoxActiveByDefault)
            {
                unknown.Add("collision box inactive by default: " + label);
                var inactive = TransformBounds(new Vector3(-1f), new Vector3(1f), world);
                tags.Add(new ArchiveTag("inactive box", rootId, inactive.Min, inactive.Max));
                return;
            }

            (ulong mask, ulong id) = raw.Material;
            // The listed bounds are the unit cube's world box, whatever the shape.
            var bounds = TransformBounds(new Vector3(-1f), new Vector3(1f), world);
            int shape = raw.BoxShape;
            switch (shape)
            {
                case 1:
                    AddShape(ArchiveShapes.Box, world, id, true);
                    break;
                case 2:
                    // Spheres need a centre and radius, so the world matrix is split back into
                    // translation, rotation and scale.
                    ArchiveSrt sphere = ArchiveSrt.Decompose(world);
                    AddSphere(sphere.Translation, sphere.Scale, id);
                    break;
                case 3:
                    ArchiveSrt cylinder = ArchiveSrt.Decompose(world);
                    AddShape(ArchiveShapes.Cylinder,
                        ClientTransforms.World(cylinder, new Vector3(cylinder.Scale.X, cylinder.Scale.Y, cylinder.Scale.X)),
                        MeshMaterial(0x7000ul, mask, id), true);
                    break;
                case 4:
                    AddShape(ArchiveShapes.Plane, world, id, true);
                    break;
                // A mesh box reads its own collision asset and, if refused, is omitted by that
                // asset's extent alone.
                case 5:
                    string meshPath = raw.BoxMeshPath;
                    if (meshPath.Length == 0)
                    {
                        unknown.Add("mesh collision box without a path: " + label);
                        return;
                    }
                    CollisionMesh? mesh = await ReadMesh(meshPath);
                    if (mesh is not null)
                        AddMesh(mesh, world, mask, id, false);
                    else
                        AddRefused(meshPath, world, null);
                    break;
                case 6:
                    AddShape(ArchiveShapes.TwoSidedPlane, world, id, true);
                    break;
                // Unsupported shapes are noted and omitted by their unit-cube bounds, and they are
                // not listed in Boxes.
                default:
                    unknown.Add($"unsupported collision-box shape {shape}: {label}");
                    omitted.Add((label, bounds.Min, bounds.Max));
                    return;
            }

            // Every handled shape is listed, including a mesh box whose asset was refused and
            // omitted.
            boxes.Add((label, bounds.Min, bounds.Max));
        }

        // Whether a shared group, with everything nested in it, carries no collision at all.
        async Task<bool> CollisionFree(string path, int depth, HashSet<string> chain)
        {
            // Exceeding depth 32, or meeting a path already on the chain, counts as not
            // collision-free.
            if (depth >= 32 || !chain.Add(path))
                return false;
            if (!shared.TryGetValue(path, out SgbFile? file))
            {
                file = await source.Read<SgbFile>(path, cancellation).ConfigureAwait(false);
                shared.Add(path, file);
            }
            // An unreadable group cannot be shown to be free, so it fails the check.
            if (file is null)
            {
                chain.Remove(path);
                return false;
            }

            foreach (LayerGroup group in file.LayerGroups)
            foreach (Lumina.Data.Parsing.Layer.LayerCommon.Layer layer in group.Layers)
            foreach (InstanceObject instance in layer.InstanceObjects)
            {
                // Unlike ReadShared, festival layers are included here. Any box, any background
                // object with a collision asset or collision type, or any nested group that is not
                // free fails the whole group.
                if (instance.Object is CollisionBoxInstanceObject
                    || instance.Object is BGInstanceObject background
                        && (background.CollisionAssetPath.EndsWith(".pcb", StringComparison.OrdinalIgnoreCase) || background.CollisionType.ToString() != "None")
                    || instance.Object is SharedGroupInstanceObject nested
                        && !await CollisionFree(nested.AssetPath, depth + 1, chain))
                {
                    chain.Remove(path);
                    return false;
                }
            }

            chain.Remove(path);
            return true;
        }

        // Tags what one root shared group added: its triangles, boxes and doors.
        void TagRoot(SharedRoot root, int firstVertex, int firstBox, int firstDoor)
        {
            // The bounds cover the unclipped triangles, boxes and doors this root added. Omitted
            // regions and tags are not included.
            Vector3 minimum = new(float.PositiveInfinity), maximum = new(float.NegativeInfinity);
            for (int v = firstVertex; v < vertices.Count; v += 3)
            {
                Vector3 point = new(vertices[v], vertices[v + 1], vertices[v + 2]);
                minimum = Vector3.Min(minimum, point);
                maximum = Vector3.Max(maximum, point);
            }
            foreach ((string Label, Vector3 Min, Vector3 Max) box in boxes.Skip(firstBox))
            {
                minimum = Vector3.Min(minimum, box.Min);
                maximum = Vector3.Max(maximum, box.Max);
            }
            foreach (ArchiveDoor door in conditionalDoors.Skip(firstDoor))
            {
                minimum = Vector3.Min(minimum, door.Min);
                maximum = Vector3.Max(maximum, door.Max);
            }

            // A root that added nothing keeps the infinite seeds, fails ValidBounds and gets no
            // tag.
            if (ValidBounds(minimum, maximum))
                tags.Add(new ArchiveTag(string.Join("+", root.Kinds.Order(StringComparer.Ordinal)), root.InstanceId, minimum, maximum));
        }

        // Caches per path whether any timeline target is a member that can collide.
        bool Animates(string path, SgbFile file)
        {
            if (timelineCache.TryGetValue(path, out bool known)) return known;
            HashSet<uint> targets = ArchiveLayoutReader.TimelineTargets(((FileResource)file).Data);
            bool value = targets.Count > 0 && file.LayerGroups.SelectMany(group => group.Layers)
                .SelectMany(layer => layer.InstanceObjects)
                .Any(member => targets.Contains(member.InstanceId)
                    && (member.Object is CollisionBoxInstanceObject or SharedGroupInstanceObject
                        || member.Object is BGInstanceObject bgm && (bgm.CollisionAssetPath.Length > 0 || bgm.CollisionType.ToString() != "None")));
            timelineCache.Add(path, value);
            return value;
        }

        // Adds a mesh's triangles in world space. On terrain tiles, flat walk-through sheets are
        // counted instead of added.
        void AddMesh(CollisionMesh mesh, Matrix4x4 world, ulong mask, ulong id, bool terrainTile = false)
        {
            foreach (CollisionTriangle triangle in mesh.Triangles)
            {
                // An instance mask of 0 leaves the triangle's material as it is.
                ulong material = MeshMaterial(triangle.Material, mask, id);
                if (terrainTile && WalkThroughSheet(triangle, material))
                {
                    Vector3 cross = Vector3.Cross(triangle.B - triangle.A, triangle.C - triangle.A);
                    walkThrough.TryGetValue(material, out (int Triangles, double Metres2) sheet);
                    // Half the cross product's length is the triangle's area, summed per material
                    // for the report.
                    walkThrough[material] = (sheet.Triangles + 1, sheet.Metres2 + cross.Length() * 0.5);
                }
                else
                {
                    // Walkability here depends on material alone; slope is applied later by the
                    // builder's inputs.
                    AddTriangle(Vector3.Transform(triangle.A, world), Vector3.Transform(triangle.B, world),
                        Vector3.Transform(triangle.C, world), material, WalkableMaterial(material));
                }
            }
        }

        // A non-finite world matrix adds no triangles and returns false.
        bool AddShape((Vector3, Vector3, Vector3)[] shape, Matrix4x4 world, ulong material, bool mayBeFloor)
        {
            if (!Finite(world))
            {
                unknown.Add("nonfinite collider transform");
                return false;
            }

            // A shape can be floor only when the caller allows it and its material is walkable.
            bool walkable = mayBeFloor && WalkableMaterial(material);
            foreach ((Vector3 first, Vector3 second, Vector3 third) in shape)
                AddTriangle(Vector3.Transform(first, world), Vector3.Transform(second, world), Vector3.Transform(third, world), material, walkable);
            return true;
        }

        bool AddSphere(Vector3 centre, Vector3 scale, ulong material)
        {
            // The radius is the largest absolute scale, so a non-uniform sphere becomes the sphere
            // that encloses it. Spheres are never marked walkable.
            float radius = MathF.Max(MathF.Abs(scale.X), MathF.Max(MathF.Abs(scale.Y), MathF.Abs(scale.Z)));
            return AddShape(ArchiveShapes.CircumscribedSphere, Matrix4x4.CreateScale(radius) * Matrix4x4.CreateTranslation(centre), material, false);
        }

        void AddTriangle(Vector3 a, Vector3 b, Vector3 c, ulong material, bool walkable)
        {
            // Every triangle gets three new vertices, so index values simply count up.
            int first = vertices.Count / 3;
            vertices.Add(a.X);
            vertices.Add(a.Y);
            vertices.Add(a.Z);
            vertices.Add(b.X);
            vertices.Add(b.Y);
            vertices.Add(b.Z);
            vertices.Add(c.X);
            vertices.Add(c.Y);
            vertices.Add(c.Z);
            indices.Add(first);
            indices.Add(first + 1);
            indices.Add(first + 2);
            floor.Add(walkable);
            // A walkable triangle is done here; the rest are checked below only for the
            // refused-floor report.
            if (walkable)
                return;

            // Upward surfaces kept out of the floor by their material are counted for the report.
            if (MovementRules.SlopeRadians(ClientGeometry.TriangleNormal(a, b, c)) < FloorSlopeRadians)
            {
                float area = Vector3.Cross(b - a, c - a).Length();
                refusedFloor.TryGetValue(material, out (int Triangles, double Metres2) entry);
                refusedFloor[material] = (entry.Triangles + 1, entry.Metres2 + area * 0.5);
            }
        }
    }

    private static Vector3 ToVector(Lumina.Data.Parsing.Common.Vector3 value)
        => new(value.X, value.Y, value.Z);

    internal static bool Finite(Vector3 point)
        => float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);

    /// <summary>
    /// Also rejects the infinite seeds left by an empty accumulation, since those are not finite.
    /// </summary>
    private static bool ValidBounds(Vector3 minimum, Vector3 maximum)
        => Finite(minimum) && Finite(maximum) && minimum.X <= maximum.X && minimum.Y <= maximum.Y && minimum.Z <= maximum.Z;

    /// <summary>
    /// Checks the three columns of rotation, scale and translation; the fourth column is not
    /// examined.
    /// </summary>
    private static bool Finite(Matrix4x4 matrix)
    {
        return float.IsFinite(matrix.M11) && float.IsFinite(matrix.M12) && float.IsFinite(matrix.M13)
            && float.IsFinite(matrix.M21) && float.IsFinite(matrix.M22) && float.IsFinite(matrix.M23)
            && float.IsFinite(matrix.M31) && float.IsFinite(matrix.M32) && float.IsFinite(matrix.M33)
            && float.IsFinite(matrix.M41) && float.IsFinite(matrix.M42) && float.IsFinite(matrix.M43);
    }

    private static bool Positive(Vector3 scale)
        => Finite(scale) && scale.X > 0 && scale.Y > 0 && scale.Z > 0;

    /// <summary>
    /// Scale counts as uniform when Y and Z are each within 0.00001 of X.
    /// </summary>
    private static bool Uniform(Vector3 scale)
        => MathF.Abs(scale.X - scale.Y) < 0.00001f && MathF.Abs(scale.X - scale.Z) < 0.00001f;

    private static Matrix4x4 FileTransform(Lumina.Data.Parsing.Common.Transformation transform)
        => FileTransform(ToVector(transform.Translation), ToVector(transform.Rotation), ToVector(transform.Scale));

    /// <summary>A file transform as a matrix: scale, then rotation, then translation.</summary>
    private static Matrix4x4 FileTransform(Vector3 translation, Vector3 euler, Vector3 scale)
    {
        Quaternion rotation = ExitVolume.FileRotation(euler);
        // System.Numerics multiplies row vectors on the left, so this order applies scale first,
        // then rotation, then translation.
        return Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(translation);
    }

    /// <summary>A child's effective world matrix and source SRT: a plain matrix product for uniform chains, the client's composition otherwise.</summary>
    private static (Matrix4x4 World, ArchiveSrt Source)? Member(
        Lumina.Data.Parsing.Common.Transformation transform, Matrix4x4 parent, ArchiveSrt owner, bool uniformChain, out string refusal)
    {
        // The default refusal, which covers any non-finite result on either path.
        refusal = "nonfinite shared-group child transform";
        if (uniformChain)
        {
            // In a uniform chain the child's own matrix is applied before the parent's, and the
            // source transform is recovered by decomposition.
            Matrix4x4 value = FileTransform(transform) * parent;
            return Finite(value) ? (value, ArchiveSrt.Decompose(value)) : null;
        }

        // Under non-uniform scale a rotated child would shear, so it is refused rather than
        // composed.
        if (ToVector(transform.Rotation) != Vector3.Zero)
        {
            refusal = "shared-group member rotated under a non-uniform scale";
            return null;
        }

        // The client's composition works on separate scale, rotation and translation and can
        // collapse a member to nothing.
        ArchiveSrt? composed = ClientTransforms.Compose(
            ArchiveSrt.FromFile(ToVector(transform.Translation), ToVector(transform.Rotation), ToVector(transform.Scale)),
            owner, out bool collapsed);
        if (composed is not ArchiveSrt child)
        {
            if (collapsed)
                refusal = "shared-group member collapsed by its composition";
            return null;
        }

        // The composed transform is turned back into a matrix and refused if it is not finite.
        Matrix4x4 matrix = ClientTransforms.Rows(child);
        return Finite(matrix) ? (matrix, child) : null;
    }

    /// <summary>Replaces the masked bits of a triangle's material with the instance's.</summary>
    private static ulong MeshMaterial(ulong triangle, ulong mask, ulong id)
        => mask == 0 ? triangle : (triangle & ~mask) | (id & mask);

    /// <summary>Whether a material counts as walkable floor.</summary>
    private static bool WalkableMaterial(ulong material)
        => MaterialFilters.Accepts(MaterialFilters.BodyContact, material)
            && (material & 0xC00000ul) == 0;

    /// <summary>A flat terrain surface the body does not stand on, such as a water sheet.</summary>
    private static bool WalkThroughSheet(CollisionTriangle triangle, ulong material)
        => (material & 0x800ul) != 0
            && !MaterialFilters.Accepts(MaterialFilters.BodyContact, material)
            && (material & 0xC00000ul) == 0
            && triangle.A.Y == triangle.B.Y && triangle.A.Y == triangle.C.Y;

    /// <summary>A collision mesh's world bounds.</summary>
    private static (Vector3 Min, Vector3 Max) MeshBounds(CollisionMesh mesh, Matrix4x4 world)
    {
        // An empty mesh returns the infinite seeds, which callers reject through ValidBounds.
        Vector3 minimum = new(float.PositiveInfinity), maximum = new(float.NegativeInfinity);
        foreach (CollisionTriangle triangle in mesh.Triangles)
            foreach (Vector3 point in new[] { triangle.A, triangle.B, triangle.C })
            {
                var transformed = Vector3.Transform(point, world);
                minimum = Vector3.Min(minimum, transformed);
                maximum = Vector3.Max(maximum, transformed);
            }

        return (minimum, maximum);
    }

    /// <summary>Sutherland-Hodgman clip of one polygon against an axis-parallel half-plane.</summary>
    private static int Clip(ReadOnlySpan<Vector3> input, Span<Vector3> output, float boundary, bool keepGreater, bool xAxis)
    {
        // An empty input gives an empty output, so a fully clipped polygon stays empty through
        // later passes.
        if (input.IsEmpty) return 0;
        int count = 0;
        // Starting from the last vertex makes the first edge the closing one, so every edge of the
        // polygon is tested.
        Vector3 previous = input[^1];
        float previousValue = xAxis ? previous.X : previous.Z;
        bool previousKept = keepGreater ? previousValue >= boundary : previousValue <= boundary;
        foreach (Vector3 vertex in input)
        {
            float value = xAxis ? vertex.X : vertex.Z;
            bool kept = keepGreater ? value >= boundary : value <= boundary;
            if (kept != previousKept)
            {
                // The two ends lie on opposite sides of the boundary here, so the divisor is never
                // zero. With previous X 0, vertex X 10 and boundary 4, the portion is 0.4 and the
                // crossing lands at X 4.
                float portion = (boundary - previousValue) / (value - previousValue);
                Vector3 crossing = Vector3.Lerp(previous, vertex, portion);
                // The crossing is set exactly on the boundary so rounding cannot leave it just
                // outside for the next pass.
                if (xAxis) crossing.X = boundary; else crossing.Z = boundary;
                output[count++] = crossing;
            }
            if (kept) output[count++] = vertex;
            previous = vertex;
            previousValue = value;
            previousKept = kept;
        }

        return count;
    }

    /// <summary>
    /// Transforms all eight corners of the local box and returns their world axis-aligned bounds.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) TransformBounds(Vector3 localMin, Vector3 localMax, Matrix4x4 world)
    {
        Vector3 min = new(float.PositiveInfinity), max = new(float.NegativeInfinity);
        foreach (float x in new[] { localMin.X, localMax.X })
            foreach (float y in new[] { localMin.Y, localMax.Y })
                foreach (float z in new[] { localMin.Z, localMax.Z })
                {
                    Vector3 corner = Vector3.Transform(new Vector3(x, y, z), world);
                    min = Vector3.Min(min, corner);
                    max = Vector3.Max(max, corner);
                }

        return (min, max);
    }
}
