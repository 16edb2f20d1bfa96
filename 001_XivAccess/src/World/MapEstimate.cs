using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace XivAccess.World;

/// <summary>
/// Totals and largest values are per-root ranges; the largest is chosen by High alone and stays
/// default when no root exists.
/// </summary>
internal sealed record MapEstimate(
        MapEstimateRoot[] Roots, int NotInstalled, int Unreadable,
        EstimateRange BytesPerTile, EstimateRange MillisecondsPerTile,
        bool ObservedBytes, bool ObservedTime, int Workers,
        EstimateRange TotalBytes, EstimateRange TotalSeconds,
        EstimateRange LargestBytes, EstimateRange LargestSeconds)
{
    /// <summary>
    /// Gives the pessimistic byte cost of only the named roots; names not in Roots add nothing,
    /// duplicates count once.
    /// </summary>
    public double HighBytes(IEnumerable<string> roots)
    {
        var wanted = new HashSet<string>(roots, StringComparer.Ordinal);
        return Roots.Where(root => wanted.Contains(root.Root))
            .Sum(root => root.Tiles.High * BytesPerTile.High);
    }
}

internal sealed record MapEstimateRoot(string Root, uint Territory, EstimateRange Tiles, bool Exact);

internal static class ArchiveMapEstimate
{
    internal readonly record struct RootShape(
        string Root, uint Territory, bool Installed, bool Readable,
        int TouchedCells, int Rectangle);

    private const float ClipPadding = 3;
    private const double LowTilesPerTouchedCell = 0.3161943793911007;
    public const int ObservedZones = 5;
    private const double MeasuredWorkers = 8;

    public static async Task<RootShape[]> ReadShapesAsync(
            IArchiveFileSource source, IReadOnlyList<(string Root, uint Territory)> roots,
            CancellationToken cancellation)
    {
        // Output keeps the input order, one shape per root, so callers can match by position.
        var shapes = new RootShape[roots.Count];
        var index = 0;
        foreach (var (root, territory) in roots)
        {
            cancellation.ThrowIfCancellationRequested();
            var collision = await source.Read<Lumina.Data.FileResource>(root + "/collision/list.pcb", cancellation)
                .ConfigureAwait(false);
            // A missing collision list marks the root as not installed; an unparsable one marks it
            // installed but unreadable.
            if (collision == null)
            {
                shapes[index] = new RootShape(root, territory, false, false, 0, 0);
                index++;
                continue;
            }
            if (!TerrainListReader.TryRead(collision.Data, out var terrains, out _))
            {
                shapes[index] = new RootShape(root, territory, true, false, 0, 0);
                index++;
                continue;
            }
            shapes[index] = new RootShape(root, territory, true, true,
                TouchedCells(terrains), Rectangle(terrains));
            index++;
        }
        return shapes;
    }

    /// <summary>
    /// Counts distinct grid cells any terrain tile's bounds overlap; Floor on both ends means a
    /// tile ending exactly on a boundary also counts the next cell.
    /// </summary>
    public static int TouchedCells(TerrainList list)
    {
        var width = ArchiveNavMeshBuilder.TileWidth;
        var touched = new HashSet<(int X, int Z)>();
        foreach (var tile in list.Tiles)
            for (var x = (int)MathF.Floor(tile.Min.X / width); x <= (int)MathF.Floor(tile.Max.X / width); x++)
                for (var z = (int)MathF.Floor(tile.Min.Z / width); z <= (int)MathF.Floor(tile.Max.Z / width); z++)
                    touched.Add((x, z));
        return touched.Count;
    }

    /// <summary>
    /// Upper tile count: the padded bounding box measured in 0.1-unit cells, grouped 128 per tile
    /// on each axis. Example: extent 100 plus 6 padding is 1060 cells, (1060+127)/128 = 9 tiles.
    /// </summary>
    public static int Rectangle(TerrainList list)
    {
        int Axis(float extent)
        {
            var cells = (int)(extent / 0.1f + 0.5f);
            // Never below one tile per axis, even for a zero extent.
            return Math.Max(1, (cells + 128 - 1)
                / 128);
        }
        return Axis(list.Max.X - list.Min.X + 2 * ArchiveMapEstimate.ClipPadding)
            * Axis(list.Max.Z - list.Min.Z + 2 * ArchiveMapEstimate.ClipPadding);
    }

    private static readonly EstimateRange DefaultBytesPerTile = new(2_211.84, 13_363.2);
    private static readonly EstimateRange DefaultMillisecondsAt8 = new(3.67, 10.48);

    public static MapEstimate Compute(
            RootShape[] shapes, IReadOnlyDictionary<string, MapObservation> observed, int workers)
    {
        var roots = new List<MapEstimateRoot>();
        var notInstalled = 0;
        var unreadable = 0;

        foreach (var shape in shapes)
        {
            if (!shape.Installed)
            {
                notInstalled++;
                continue;
            }
            if (!shape.Readable)
            {
                unreadable++;
                continue;
            }
            // Only a non-negative measured count replaces the shape-based guess, and it is taken
            // as exact.
            if (observed.TryGetValue(shape.Root, out var measured) && measured.TilesWithInput >= 0)
            {
                roots.Add(new MapEstimateRoot(
                    shape.Root, shape.Territory,
                    new EstimateRange(measured.TilesWithInput, measured.TilesWithInput), true));
                continue;
            }

            var high = shape.Rectangle;
            // The low guess is capped at the rectangle so Low never exceeds High.
            var low = Math.Min(high, Math.Floor(LowTilesPerTouchedCell * shape.TouchedCells));
            roots.Add(new MapEstimateRoot(shape.Root, shape.Territory, new EstimateRange(low, high), false));
        }

        var stored = observed.Values.Where(zone => zone.StoredTiles > 0)
            .Select(zone => (double)zone.StoredBytes / zone.StoredTiles).Order().ToArray();
        var built = observed.Values.Where(zone => zone.BuiltTiles > 0 && zone.Workers > 0)
            .Select(zone => zone.BusyMilliseconds / zone.BuiltTiles / workers).Order().ToArray();
        // Measured rates are used only once at least ObservedZones zones supply them; otherwise
        // the defaults apply.
        var byteMeasured = stored.Length >= ObservedZones;
        var timeMeasured = built.Length >= ObservedZones;

        var bytesPerTile = byteMeasured
            ? new EstimateRange(Percentile(stored, 0.1), Percentile(stored, 0.9))
            : DefaultBytesPerTile;
        // Default times were taken at 8 workers; more workers only lower Low and fewer only raise
        // High, so the range widens and never narrows. Example: 16 workers give Low 1.835 ms, 4
        // workers give High 20.96 ms.
        var millisecondsPerTile = timeMeasured
            ? new EstimateRange(Percentile(built, 0.1), Percentile(built, 0.9))
            : new EstimateRange(
                workers > MeasuredWorkers
                    ? DefaultMillisecondsAt8.Low * MeasuredWorkers / workers
                    : DefaultMillisecondsAt8.Low,
                workers < MeasuredWorkers
                    ? DefaultMillisecondsAt8.High * MeasuredWorkers / workers
                    : DefaultMillisecondsAt8.High);

        var totalBytes = default(EstimateRange);
        var totalSeconds = default(EstimateRange);
        var largestBytes = default(EstimateRange);
        var largestSeconds = default(EstimateRange);
        foreach (var root in roots)
        {
            var bytes = root.Tiles.Times(bytesPerTile);
            var seconds = root.Tiles.Times(millisecondsPerTile);
            // Per-tile times are milliseconds; totals are reported in seconds.
            seconds = new EstimateRange(seconds.Low / 1000, seconds.High / 1000);
            totalBytes += bytes;
            totalSeconds += seconds;
            if (bytes.High > largestBytes.High)
                largestBytes = bytes;
            if (seconds.High > largestSeconds.High)
                largestSeconds = seconds;
        }
        return new MapEstimate(roots.ToArray(), notInstalled, unreadable, bytesPerTile, millisecondsPerTile,
            byteMeasured, timeMeasured, workers, totalBytes, totalSeconds, largestBytes, largestSeconds);
    }

    /// <summary>
    /// Nearest-rank percentile on an already sorted array; with 5 values, 0.1 picks the first and
    /// 0.9 the last. The array must not be empty.
    /// </summary>
    private static double Percentile(double[] sorted, double fraction)
        => sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Length) - 1, 0, sorted.Length - 1)];
}


/// <summary>A snapshot for one archive: tiles with input, stored tiles and bytes, built tiles, busy time and the number of workers.</summary>
internal sealed record MapObservation(string Root, int TilesWithInput, int StoredTiles, long StoredBytes, int BuiltTiles, double BusyMilliseconds, int Workers);

/// <summary>A low and a high bound for an estimate; sums and products combine the bounds pairwise.</summary>
internal readonly record struct EstimateRange(double Low, double High)
{
    public static EstimateRange operator +(EstimateRange a, EstimateRange b) => new(a.Low + b.Low, a.High + b.High);
    public EstimateRange Times(EstimateRange other) => new(Low * other.Low, High * other.High);
}
