/*
 * Estimates how many navmesh tiles, stored bytes and build seconds a set of zone roots will need.
 * ReadShapesAsync runs first: it reads each root's collision list, or extracts a terrainless
 * root's inputs, into a RootShape that records whether the root is installed, whether it is
 * readable, and how many tiles it may cover. Compute turns those shapes into a tile range for each
 * root, using a tile count already observed for that root where one exists. Per-tile byte and time
 * rates come from observed zones once ObservedZones of them qualify, and from the defaults
 * otherwise. Compute sums the rates over all roots and also reports the largest single root.
 */
using Lumina.Data;

namespace XivAccess.World;

/// <summary>
/// Estimates how many tiles, bytes and seconds building the navmesh cache will take, using
/// observed zones where there are enough of them and built-in defaults otherwise.
/// </summary>
internal static class ArchiveMapEstimate
{
    /// <summary>How many observed zones are needed before their measurements replace the defaults.</summary>
    public const int ObservedZones = 5;

    /// <summary>
    /// Added to both sides of each axis in Rectangle, so a zone's padded extent is its span plus 6
    /// units.
    /// </summary>
    const float ClipPadding = 3.0f;

    /// <summary>Ratio of low tiles to touched cells, used for the low end of a root's tile count.</summary>
    const double LowTilesPerTouchedCell = 0.3161943793911007;

    /// <summary>
    /// The default millisecond figures are per tile at this many workers, and Compute scales them
    /// when the worker count differs.
    /// </summary>
    const double MeasuredWorkers = 8.0;

    static readonly EstimateRange DefaultBytesPerTile = new(2211.84, 13363.2);
    static readonly EstimateRange DefaultMillisecondsAt8 = new(3.67, 10.48);

    /// <summary>Reads the grid shape of every root.</summary>
    public static async Task<RootShape[]> ReadShapesAsync(IArchiveFileSource source,
        IReadOnlyList<(string Root, uint Territory)> roots, CancellationToken cancellation)
    {
        var shapes = new RootShape[roots.Count];
        for (var index = 0; index < roots.Count; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var (root, territory) = roots[index];

            // When the list is missing, a terrainless root still counts as installed and gets its
            // size from inputs extracted with the predicted layout. Any other root without a list
            // counts as not installed.
            var list = await source.Read<FileResource>(root + "/collision/list.pcb", cancellation).ConfigureAwait(false);
            if (list == null)
            {
                if (await ArchiveZoneInputs.IsTerrainless(source, root, cancellation).ConfigureAwait(false))
                {
                    var inputs = await ArchiveZoneInputs.ExtractAsync(source, root,
                        ArchiveLayoutState.Predicted(territory), _ => { }, cancellation).ConfigureAwait(false);
                    // Here LowTiles is known, so Compute takes the low end from VertexTiles
                    // instead of the touched-cell ratio.
                    shapes[index] = inputs.Usable
                        ? new RootShape(root, territory, Installed: true, Readable: true, TouchedCells: 0,
                            Rectangle: inputs.TilesX * inputs.TilesZ) { LowTiles = inputs.VertexTiles }
                        : new RootShape(root, territory, Installed: true, Readable: false, TouchedCells: 0, Rectangle: 0);
                }
                else
                {
                    shapes[index] = new RootShape(root, territory, Installed: false, Readable: false, TouchedCells: 0, Rectangle: 0);
                }

                continue;
            }

            // A list that exists but does not parse counts as installed but unreadable, and
            // Compute tallies this apart from absent roots.
            if (!TerrainListReader.TryRead(list.Data, out var terrain, out _))
            {
                shapes[index] = new RootShape(root, territory, Installed: true, Readable: false, TouchedCells: 0, Rectangle: 0);
                continue;
            }

            shapes[index] = new RootShape(root, territory, Installed: true, Readable: true,
                TouchedCells: TouchedCells(terrain), Rectangle: Rectangle(terrain));
        }

        return shapes;
    }

    /// <summary>Cells a list's tiles touch.</summary>
    public static int TouchedCells(TerrainList list)
    {
        var width = ArchiveNavMeshBuilder.TileWidth;
        var cells = new HashSet<(int, int)>();
        foreach (var tile in list.Tiles)
        {
            // Floor, unlike truncation, puts negative coordinates in the right cell: a tile
            // spanning -1 to TileWidth on X gives i from -1 to 1, so it touches three columns. The
            // set counts a cell shared by several tiles only once.
            for (var i = (int)MathF.Floor(tile.Min.X / width); i <= (int)MathF.Floor(tile.Max.X / width); i++)
            {
                for (var k = (int)MathF.Floor(tile.Min.Z / width); k <= (int)MathF.Floor(tile.Max.Z / width); k++)
                {
                    cells.Add((i, k));
                }
            }
        }

        return cells.Count;
    }

    /// <summary>The tile rectangle the list's bounds cover, padded on each side.</summary>
    public static int Rectangle(TerrainList list)
    {
        static int Axis(float extent)
        {
            // Rounds the extent to a count of 0.1-unit steps, then ceiling-divides that count by
            // 128. A span of 250 pads to 256, which gives 2560 steps and 20 tiles. A zero span
            // still pads to 60 steps, which gives 1 tile.
            var vertices = (int)(extent / 0.1f + 0.5f);
            return Math.Max(1, (vertices + 128 - 1) / 128);
        }

        return Axis(list.Max.X - list.Min.X + 2 * ClipPadding) * Axis(list.Max.Z - list.Min.Z + 2 * ClipPadding);
    }

    public static MapEstimate Compute(RootShape[] shapes, IReadOnlyDictionary<string, MapObservation> observed,
        int workers)
    {
        var roots = new List<MapEstimateRoot>();
        var absent = 0;
        var unreadable = 0;
        foreach (var shape in shapes)
        {
            if (!shape.Installed)
            {
                absent++;
                continue;
            }

            if (!shape.Readable)
            {
                unreadable++;
                continue;
            }

            // A recorded tile count replaces the estimate with an exact range flagged as measured.
            // A negative count means no count was recorded.
            if (observed.TryGetValue(shape.Root, out var measured) && measured.TilesWithInput >= 0)
            {
                roots.Add(new MapEstimateRoot(shape.Root, shape.Territory,
                    new EstimateRange(measured.TilesWithInput, measured.TilesWithInput), true));
                continue;
            }

            var high = shape.Rectangle;
            // Capping low at high keeps the range from inverting. With 100 touched cells and no
            // LowTiles, low is floor(31.6) = 31.
            var low = shape.LowTiles >= 0
                ? Math.Min(high, (double)shape.LowTiles)
                : Math.Min(high, Math.Floor(LowTilesPerTouchedCell * shape.TouchedCells));
            roots.Add(new MapEstimateRoot(shape.Root, shape.Territory, new EstimateRange(low, high), false));
        }

        var perTileBytes = observed.Values
            .Where(zone => zone.StoredTiles > 0)
            .Select(zone => (double)zone.StoredBytes / zone.StoredTiles)
            .Order()
            .ToArray();
        // Only zones with built tiles and a positive worker count contribute, and each figure is
        // divided by the workers argument.
        var perTileBusy = observed.Values
            .Where(zone => zone.BuiltTiles > 0 && zone.Workers > 0)
            .Select(zone => zone.BusyMilliseconds / zone.BuiltTiles / workers)
            .Order()
            .ToArray();
        var measuredBytes = perTileBytes.Length >= ObservedZones;
        var measuredBusy = perTileBusy.Length >= ObservedZones;
        var bytesPerTile = measuredBytes
            ? new EstimateRange(Percentile(perTileBytes, 0.10), Percentile(perTileBytes, 0.90))
            : DefaultBytesPerTile;
        // The default range widens with the worker count. At 16 workers the low end halves to
        // 1.835 ms while the high stays 10.48. At 4 workers the high doubles to 20.96 while the
        // low stays 3.67.
        var busyAtWorkers = measuredBusy
            ? new EstimateRange(Percentile(perTileBusy, 0.10), Percentile(perTileBusy, 0.90))
            : new EstimateRange(
                workers > MeasuredWorkers ? DefaultMillisecondsAt8.Low * MeasuredWorkers / workers : DefaultMillisecondsAt8.Low,
                workers < MeasuredWorkers ? DefaultMillisecondsAt8.High * MeasuredWorkers / workers : DefaultMillisecondsAt8.High);

        var bytes = default(EstimateRange);
        var seconds = default(EstimateRange);
        var maxBytes = default(EstimateRange);
        var maxSeconds = default(EstimateRange);
        foreach (var root in roots)
        {
            var rootBytes = root.Tiles.Times(bytesPerTile);
            var rootSeconds = root.Tiles.Times(busyAtWorkers);
            // The rates are in milliseconds, so this converts the root's time to seconds before it
            // is summed.
            rootSeconds = new EstimateRange(rootSeconds.Low / 1000, rootSeconds.High / 1000);
            bytes += rootBytes;
            seconds += rootSeconds;
            // maxBytes and maxSeconds each keep the root with the largest High, and the two may be
            // different roots.
            if (rootBytes.High > maxBytes.High) maxBytes = rootBytes;
            if (rootSeconds.High > maxSeconds.High) maxSeconds = rootSeconds;
        }

        return new MapEstimate(roots.ToArray(), absent, unreadable, bytesPerTile, busyAtWorkers,
            measuredBytes, measuredBusy, workers, bytes, seconds, maxBytes, maxSeconds);
    }

    /// <summary>
    /// Nearest-rank percentile on an ascending array: the index is ceil(fraction × n) − 1, clamped
    /// into range. With five values, 0.10 picks index 0 and 0.90 picks index 4, so the range runs
    /// from the minimum to the maximum. Compute calls it only with at least ObservedZones values.
    /// </summary>
    static double Percentile(double[] sorted, double fraction) =>
        sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];

    /// <summary>A root's grid shape: whether it is installed and readable, and the cells and tiles it covers.</summary>
    internal readonly record struct RootShape(string Root, uint Territory, bool Installed, bool Readable,
        int TouchedCells, int Rectangle)
    {
        /// <summary>Low tile count known from the extracted inputs, or -1 where it is not known.</summary>
        public int LowTiles { get; init; } = -1;
    }
}
