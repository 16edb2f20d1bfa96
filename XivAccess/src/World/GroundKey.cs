using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// Three triangle vertices in world space, and whether two answers are about the same patch of
/// ground. The vertices travel exactly as the collision scan wrote them, so equality is exact - no
/// epsilon - and an all-zero, degenerate or non-finite answer is unknown, never a key.
/// </summary>
internal readonly record struct GroundKey(Vector3 V1, Vector3 V2, Vector3 V3)
{
    public static GroundKey Of(in SurfaceHit surface)
    {
        var key = new GroundKey(surface.V1, surface.V2, surface.V3);
        // An unknown answer collapses to default, so every unknown key compares equal to every
        // other.
        return key.IsKnown ? key : default;
    }

    /// <summary>
    /// Only all three vertices being equal counts as degenerate here; two equal vertices still give
    /// a known key.
    /// </summary>
    public bool IsKnown => Finite(V1) && Finite(V2) && Finite(V3) && (V1 != V2 || V2 != V3) && this != default;

    /// <summary>
    /// Two unknown keys are equal as values, but IsKnown makes them never match.
    /// </summary>
    public bool Matches(GroundKey other) => IsKnown && this == other;

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
