using System.Numerics;

namespace XivAccess.World;

// Overlaps: types and members other parts own (destinations: ArrivalArea, ExitVolume; collision, steps
// and routes: MaterialFilters, MovementRules), defined here only as far as the zone maps call them, so
// that the zone maps build on their own. When those parts come into the build this file goes.

/// <summary>The cylinder or box counted as "arrived".</summary>
internal readonly record struct ArrivalArea(float Radius, float Above, float Below, bool HorizontalOnly = false,
    bool UseGeometry = false, ExitVolume? Geometry = null)
{
    public ExitVolume? ExitVolume => Geometry;

    /// <summary>Whether the goal is an area to search rather than a point.</summary>
    public bool SearchArea => UseGeometry;

    /// <summary>Whether a player standing at <paramref name="player"/> has arrived at <paramref name="goal"/>.</summary>
    public bool Contains(Vector3 player, Vector3 goal)
    {
        if (Geometry is { } box)
        {
            var local = Vector3.Transform(player - goal, Quaternion.Inverse(box.Rotation));
            return MathF.Abs(local.X) <= box.HalfExtents.X && MathF.Abs(local.Y) <= box.HalfExtents.Y
                && MathF.Abs(local.Z) <= box.HalfExtents.Z;
        }
        var horizontal = MathF.Sqrt((player.X - goal.X) * (player.X - goal.X) + (player.Z - goal.Z) * (player.Z - goal.Z));
        var rise = player.Y - goal.Y;
        return horizontal <= Radius && (HorizontalOnly || rise >= -Above && rise <= Below);
    }
}

/// <summary>An oriented zone-exit trigger box.</summary>
internal readonly record struct ExitVolume(Vector3 HalfExtents, Quaternion Rotation)
{
    /// <summary>A layout file's Euler rotation, turned about X, then Y, then Z.</summary>
    public static Quaternion FileRotation(Vector3 euler) => Quaternion.Concatenate(
        Quaternion.Concatenate(Quaternion.CreateFromAxisAngle(Vector3.UnitX, euler.X),
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, euler.Y)),
        Quaternion.CreateFromAxisAngle(Vector3.UnitZ, euler.Z));

    public Vector3 World(Vector3 local, Vector3 origin) => origin + Vector3.Transform(local, Rotation);
}

internal static class MaterialFilters
{
    internal readonly record struct Filter(ulong Mask, ulong Value);

    public static Filter BodyContact => new(0x2800, 0x2000);

    public static bool Accepts(in Filter filter, ulong material)
    {
        ulong masked = material & filter.Mask;
        return filter.Value == 0 ? masked != 0 : masked == filter.Value;
    }
}

internal static partial class MovementRules
{
    public const float BodyCentreHeight = 1.01f;

    public static Vector3 BodyCentre(Vector3 root) => root with { Y = root.Y + BodyCentreHeight };

    public static float SlopeRadians(Vector3 normal)
    {
        // Walls and downward-facing surfaces are not standable supports.
        if (!(normal.Y > 0f))
            return float.NaN;
        return ClientSlope.Angle(normal);
    }
}
