/*
 * Immutable record of counts and millisecond timings from one area search; equality compares every
 * value, including the init-only properties.
 */
using System;

namespace XivAccess.World;

internal readonly record struct AreaSearchCounts(int Candidates, int Evaluated, int Reachable, int FindPaths, int PortalsExpanded) : System.IEquatable<AreaSearchCounts>
{
    /// <summary>
    /// Positional counts are set at construction, while these extra figures are set through
    /// initializers.
    /// </summary>
    public double GenerateMs { get; init; }

    public double EvaluateMs { get; init; }

    public double FindPathMs { get; init; }

    public int Batches { get; init; }

    public double BoundMs { get; init; }

    public int ColumnOverflows { get; init; }
}
