/*
 * Immutable value bundling search counts, with optional timings set only through initializers.
 */
namespace XivAccess.World;

internal readonly record struct AreaSearchCounts(
    int Candidates,
    int Evaluated,
    int Reachable,
    int FindPaths,
    int PortalsExpanded)
{
    /// <summary>
    /// Timings left unset stay zero.
    /// </summary>
    public double GenerateMs { get; init; }
    public double EvaluateMs { get; init; }
    public double FindPathMs { get; init; }
    public int Batches { get; init; }
    public double BoundMs { get; init; }
}
