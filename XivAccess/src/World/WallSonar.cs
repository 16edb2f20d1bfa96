/*
 * Casts 13 horizontal rays in a fan around a facing direction, starting at the player's body
 * centre. For each of four compass quarters it keeps the nearest qualifying wall hit. Scan does
 * the raycasting only on every tenth call. Get reads the stored results until the next scan or
 * Clear.
 */
using System;
using System.Numerics;

namespace XivAccess.World;

internal sealed class WallSonar
{
    /// <summary>
    /// Active false marks an empty slot; Array.Clear resets every slot to that state.
    /// </summary>
    internal readonly record struct WallHit(bool Active, Vector3 Point, float Distance);

    private const int RayCount = 13;
    private readonly WallHit[] walls = new WallHit[4];
    /// <summary>
    /// Counts Scan calls since the last Clear or invalid input, so after either one the next valid
    /// call scans at once.
    /// </summary>
    private int frames;

    internal int LastHits { get; private set; }
    internal int LastMisses { get; private set; }
    internal int LastRefusals { get; private set; }

    internal WallHit Get(int cardinal) => walls[cardinal];

    internal void Clear()
    {
        Array.Clear(walls);
        frames = 0;
        LastHits = LastMisses = LastRefusals = 0;
    }

    internal bool Scan(Vector3 player, Vector2 forward, float range, CollisionQuery collision)
    {
        // A bad range or a near-zero or non-finite facing wipes all results, since no fan
        // direction can be derived from it.
        if (!float.IsFinite(range) || range <= 0 ||
            !float.IsFinite(forward.X) || !float.IsFinite(forward.Y) ||
            forward.LengthSquared() < 0.0001f)
        {
            Clear();
            return false;
        }

        // The nine calls after a scan return false and leave the previous results in place.
        if (frames++ % 10 != 0) return false;

        Array.Clear(walls);
        LastHits = LastMisses = LastRefusals = 0;
        forward = Vector2.Normalize(forward);
        var right = new Vector2(-forward.Y, forward.X);
        var origin = MovementRules.BodyCentre(player);
        var filter = new FFXIVClientStructs.FFXIV.Common.Component.BGCollision.RaycastMaterialFilter
        {
            Mask = 16384ul,
            Value = 16384ul,
        };

        for (var i = 0; i < RayCount; i++)
        {
            // i from 0 to 12 gives angles from −π/2 to +π/2 in π/12 steps, so the fan covers the
            // half-plane ahead; i = 6 points straight along forward.
            var angle = (i - 6) * (MathF.PI / 12);
            var direction = forward * MathF.Cos(angle) + right * MathF.Sin(angle);
            var outcome = collision.Ray(origin, new Vector3(direction.X, 0, direction.Y),
                range, filter, out var surface);
            if (outcome == QueryOutcome.Hit) LastHits++;
            else if (outcome == QueryOutcome.Miss) LastMisses++;
            else LastRefusals++;
            if (outcome != QueryOutcome.Hit || !float.IsFinite(surface.Distance) ||
                surface.Distance < 0 || surface.Distance >= range ||
                !float.IsFinite(surface.Point.X) || !float.IsFinite(surface.Point.Y) ||
                !float.IsFinite(surface.Point.Z)) continue;

            var offset = new Vector2(surface.Point.X - player.X, surface.Point.Z - player.Z);
            // Hits exactly abeam of or behind the player's position are dropped, so the edge rays
            // at ±π/2 rarely count.
            if (Vector2.Dot(offset, forward) <= 0) continue;

            // The larger horizontal axis picks the quarter: offset (3, −1) gives 1, (−3, 1) gives
            // 3, (1, −3) gives 0 and (1, 3) gives 2.
            var cardinal = MathF.Abs(offset.X) > MathF.Abs(offset.Y)
                ? (offset.X > 0 ? 1 : 3)
                : (offset.Y < 0 ? 0 : 2);
            ref var stored = ref walls[cardinal];
            // When several rays land in one quarter, the hit horizontally nearest the player wins.
            if (!stored.Active ||
                Vector2.DistanceSquared(new Vector2(stored.Point.X, stored.Point.Z),
                        new Vector2(player.X, player.Z)) > offset.LengthSquared())
                stored = new WallHit(true, surface.Point, surface.Distance);
        }

        return true;
    }
}
