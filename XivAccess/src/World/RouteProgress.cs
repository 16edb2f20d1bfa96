/*
 * Locates the player along the leading walk steps of a route by projecting the position onto each
 * step in the horizontal XZ plane. It keeps the closest projection that sits inside a horizontal
 * corridor and a vertical height band, and within a forward window that starts at the previous
 * progress. The stored-route overload searches only when the route has a complete plan. Reported
 * progress never drops below the previous value.
 */
using System;
using System.Numerics;

namespace XivAccess.World;

internal static class RouteProgress
{
    public static bool TryLocate(Route route, Vector3 player, float previousAlong, float maximumAdvance, float corridorRadius, float heightTolerance, out Match match)
    {
        match = default;
        return route.HasCompletePlan && TryLocate(route.Steps, player, previousAlong, maximumAdvance, corridorRadius, heightTolerance, out match);
    }

    /// <summary>The same along a chain of certified steps that is not a stored route.</summary>
    public static bool TryLocate(IReadOnlyList<RouteStep> steps, Vector3 player, float previousAlong, float maximumAdvance, float corridorRadius, float heightTolerance, out Match match)
    {
        match = default;
        if (!Finite(player) ||
            !float.IsFinite(previousAlong) || !float.IsFinite(maximumAdvance) || maximumAdvance <= 0 ||
            !float.IsFinite(corridorRadius) || corridorRadius <= 0 ||
            !float.IsFinite(heightTolerance) || heightTolerance <= 0)
            return false;
        var found = false;
        float traversed = 0;
        float bestDistance = float.PositiveInfinity;
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            // Scanning stops at the first non-walk step, so no match lies beyond it.
            if (step.Kind != RouteEdgeKind.Walk)
                break;
            var length = step.Length;
            // One invalid step length fails the whole search rather than skipping that step.
            if (!float.IsFinite(length) || length <= 0)
                return false;
            if (traversed > previousAlong + maximumAdvance)
                break;
            var directionX = step.To.X - step.From.X;
            var directionZ = step.To.Z - step.From.Z;
            // Projection divided by length squared, clamped to the segment; e.g. From (0,0,0) to
            // (10,0,0), length 10, player X 4 gives fraction 0.4 and along traversed + 4.
            var fraction = Math.Clamp(((player.X - step.From.X) * directionX + (player.Z - step.From.Z) * directionZ) / (length * length), 0, 1);
            var along = traversed + length * fraction;
            // The .01 slack keeps slight backward jitter from being rejected.
            if (along + .01f >= previousAlong && along <= previousAlong + maximumAdvance)
            {
                var expectedX = float.Lerp(step.From.X, step.To.X, fraction);
                var expectedZ = float.Lerp(step.From.Z, step.To.Z, fraction);
                var expectedY = float.Lerp(step.From.Y, step.To.Y, fraction);
                var horizontal = new Vector2(player.X - expectedX, player.Z - expectedZ).Length();
                // Near-equal distances, within .001, favour the earlier position along the route.
                if (horizontal <= corridorRadius && MathF.Abs(player.Y - expectedY) <= heightTolerance &&
                    (!found || horizontal < bestDistance - .001f || (MathF.Abs(horizontal - bestDistance) <= .001f && along < match.Along)))
                {
                    // A step counts as completed only once the fraction reaches .999; otherwise
                    // the previous index is used, giving -1 on the first step.
                    match = new(MathF.Max(previousAlong, along), fraction >= .999f ? index : index - 1, horizontal);
                    bestDistance = horizontal;
                    found = true;
                }
            }
            traversed += length;
        }
        return found;
    }

    private static bool Finite(Vector3 point) => float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
    internal readonly record struct Match(float Along, int CompletedStep, float Across);
}
