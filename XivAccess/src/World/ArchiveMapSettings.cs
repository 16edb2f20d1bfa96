using System;

namespace XivAccess.World;

/// <summary>How many workers build map tiles and how much memory stored maps may use.</summary>
internal readonly record struct ArchiveMapSettings(int Workers, long BudgetBytes)
{
    public bool FirstPassOnly { get; init; }

    /// <summary>
    /// A negative budget is clamped to zero, and megabytes become bytes, so 256 gives 268,435,456.
    /// </summary>
    public static ArchiveMapSettings From(Configuration config) =>
        new(ArchiveTileBuildPool.Workers(config.MapBuildWorkers), Math.Max(0L, (long)config.MapMemoryBudgetMb) * 1024L * 1024L);
}
