/*
 * Casts a half-circle fan of horizontal rays in front of a given facing through a collision query,
 * and keeps the nearest hit in each of four world-axis buckets. Each kept hit carries a gain that
 * rises as the wall gets closer. Scan does real work only on every tenth call after a reset.
 * Between scans the stored hits stay readable through Get. Clear drops them and restarts the
 * throttle so the next Scan runs at once.
 */
using System.Numerics;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;

namespace XivAccess.World;

// Four wall voices.
internal sealed class WallSonar
{
    /// <summary>
    /// Thirteen rays spaced PI/12 (15 degrees) apart, so indices 0 to 12 cover -90 to +90 degrees
    /// around forward, with index 6 straight ahead.
    /// </summary>
    private const int RayCount = 13;
    /// <summary>
    /// One slot per bucket as Scan assigns them: 0 toward negative Z, 1 toward positive X, 2 toward
    /// positive Z, 3 toward negative X.
    /// </summary>
    private readonly WallHit[] walls = new WallHit[4];
    private int frames;

    /// <summary>
    /// Ray outcome counts from the latest completed scan only; refusals are any outcome other than
    /// Hit or Miss.
    /// </summary>
    internal int LastHits { get; private set; }
    internal int LastMisses { get; private set; }
    internal int LastRefusals { get; private set; }

    /// <summary>
    /// The index must be 0 to 3; a slot with Active false is empty.
    /// </summary>
    internal WallHit Get(int cardinal) => walls[cardinal];

    internal void Clear()
    {
        Array.Clear(walls);
        frames = 0;
        LastHits = 0;
        LastMisses = 0;
        LastRefusals = 0;
    }

    internal bool Scan(
        Vector3 player,
        Vector2 forward,
        float range,
        CollisionQuery collision)
    {
        // Invalid input also drops stale hits and resets the throttle.
        if (!float.IsFinite(range) || range <= 0f
            || !float.IsFinite(forward.X) || !float.IsFinite(forward.Y)
            || forward.LengthSquared() < 0.0001f)
        {
            Clear();
            return false;
        }

        // Only calls where the counter was a multiple of ten scan; the rest return false and leave
        // the previous hits in place.
        if (frames++ % 10 != 0)
            return false;

        Array.Clear(walls);
        LastHits = 0;
        LastMisses = 0;
        LastRefusals = 0;
        forward = Vector2.Normalize(forward);
        Vector2 right = new(-forward.Y, forward.X);
        Vector3 origin = MovementRules.BodyCentre(player);
        RaycastMaterialFilter filter = new()
        {
            Mask = 0x4000,
            Value = 0x4000,
        };
        for (int index = 0; index < RayCount; index++)
        {
            // (index - 6) * PI/12: index 0 gives -PI/2 and index 9 gives PI/4.
            float angle = (index - RayCount / 2) * (MathF.PI / (RayCount - 1));
            // Forward and right are orthonormal, so route is a unit horizontal direction; target
            // is that direction on the XZ plane, not a point.
            Vector2 route = forward * MathF.Cos(angle) + right * MathF.Sin(angle);
            Vector3 target = new(route.X, 0f, route.Y);
            QueryOutcome outcome = collision.Ray(origin, target, range, filter, out SurfaceHit hit);
            if (outcome == QueryOutcome.Hit)
                LastHits++;
            else if (outcome == QueryOutcome.Miss)
                LastMisses++;
            else
                LastRefusals++;
            if (outcome != QueryOutcome.Hit)
                continue;
            if (!float.IsFinite(hit.Distance) || hit.Distance < 0f || hit.Distance >= range)
                continue;

            Vector3 point = hit.Point;
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z))
                continue;
            Vector2 offset = new(point.X - player.X, point.Z - player.Z);
            // Drops hits that are not strictly ahead of the player's horizontal position, so the
            // rays at ±90 degrees count only when they land slightly forward.
            if (Vector2.Dot(offset, forward) <= 0f)
                continue;

            // Buckets by dominant axis, with ties going to the Z branch: offset (3, -1) goes to 1,
            // (0.5, -4) to 0 and (2, 2) to 2.
            int cardinal = MathF.Abs(offset.X) > MathF.Abs(offset.Y)
                ? offset.X > 0f ? 1 : 3
                : offset.Y < 0f ? 0 : 2;
            WallHit current = walls[cardinal];
            // Keeps whichever hit is horizontally nearer the player; at an equal distance the
            // earlier ray's hit stays.
            if (current.Active && Vector2.DistanceSquared(
                new(current.Point.X, current.Point.Z),
                new(player.X, player.Z)) <= offset.LengthSquared())
            {
                continue;
            }
            // Squared falloff: a hit at 5 with range 20 gives 0.75 squared, which is 0.5625, and a
            // hit at 0 gives 1.
            float proximity = 1f - hit.Distance / range;
            walls[cardinal] = new(true, point, proximity * proximity);
        }
        return true;
    }

    internal readonly record struct WallHit(bool Active, Vector3 Point, float Gain);
}
