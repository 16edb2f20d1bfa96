using System.Numerics;

namespace XivAccess.World;

// OVERLAP: a minimal form of ZoneSketch (zone-maps part), with only what RouteSearch uses, so the route
// search builds before it; this file goes when ZoneSketch is in the build.

internal sealed partial class ZoneSketch
{
    /// <summary>True where a terrain tile is known to cover the spot; null where nothing is known (no tiles here).</summary>
    public bool? TerrainCovers(float x, float z) => null;
}
