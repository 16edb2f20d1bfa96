using System.Numerics;

namespace XivAccess.World;

// OVERLAP: minimal forms of types other parts own, with only what RouteSearch uses, so the route
// search builds before them. ArrivalArea and ExitVolume belong to the destinations part, ZoneSketch
// to the zone-maps part; this file goes when theirs are in the build.

/// <summary>The cylinder counted as "arrived": a radius, and how far above and below the goal.</summary>
internal readonly record struct ArrivalArea(float Radius, float Above, float Below, bool HorizontalOnly = false, bool UseGeometry = false, ExitVolume? Geometry = null)
{
    /// <summary>How far <paramref name="player"/> is outside the height band around <paramref name="goal"/>; 0 inside it.</summary>
    public float VerticalGap(Vector3 player, Vector3 goal)
    {
        if (HorizontalOnly)
            return 0;
        var above = goal.Y - player.Y - Above;
        var below = player.Y - goal.Y - Below;
        return MathF.Max(0, MathF.Max(above, below));
    }
}

/// <summary>An oriented zone-exit trigger box.</summary>
internal readonly record struct ExitVolume(Vector3 HalfExtents, Quaternion Rotation);

internal sealed partial class ZoneSketch
{
    /// <summary>True where a terrain tile is known to cover the spot; null where nothing is known (no tiles here).</summary>
    public bool? TerrainCovers(float x, float z) => null;
}
