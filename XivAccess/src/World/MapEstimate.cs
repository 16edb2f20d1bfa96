/*
 * Holds a size and time estimate for map roots, and sums the worst-case byte size over a chosen
 * set of roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace XivAccess.World;

internal sealed record MapEstimate(
        MapEstimateRoot[] Roots, int NotInstalled, int Unreadable,
        EstimateRange BytesPerTile, EstimateRange MillisecondsPerTile,
        bool ObservedBytes, bool ObservedTime, int Workers,
        EstimateRange TotalBytes, EstimateRange TotalSeconds,
        EstimateRange LargestBytes, EstimateRange LargestSeconds)
{
    public double HighBytes(IEnumerable<string> roots)
    {
        // The ordinal set matches names case-sensitively, so a name repeated in the request counts
        // once.
        var wanted = new HashSet<string>(roots, StringComparer.Ordinal);
        // A root with 10 high tiles at a high of 2048 bytes per tile adds 20480; no match gives 0.
        return Roots.Where(root => wanted.Contains(root.Root))
            .Sum(root => root.Tiles.High * BytesPerTile.High);
    }
}

internal sealed record MapEstimateRoot(string Root, uint Territory, EstimateRange Tiles, bool Exact);
