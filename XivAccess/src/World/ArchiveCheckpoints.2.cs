/*
 * Turns a corridor polyline into an ordered list of checkpoints, each projected onto the walking
 * surface, and tests whether a player stands at one. TryBuild first measures cumulative horizontal
 * distance along the corridor. It then clips each conditional door's box, widened by the body
 * radius, against every segment to find the stretch the door covers, and reserves an interval
 * around it. These intervals are sorted and walked in order: the gaps are filled with legs no
 * longer than eight units, and each crossing ends with a checkpoint tagged with the door's root
 * id.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace XivAccess.World;

internal static class ArchiveCheckpoints
{
    private const float LegLength = 8.0f;
    private const float CheckpointRadius = 0.7f;
    private const float DoorApproachDistance = 0.5f;
    public const float DoorApproachRadius = 0.1f;
    public const float DoorCrossingRadius = 0.5f;
    public const float HeightTolerance = 0.5f;
    public static float Radius => CheckpointRadius;

    /// <summary>
    /// True only when every input is finite, the radius is positive, the horizontal XZ distance is
    /// within the radius and the height gap is at most HeightTolerance; for example, a player 0.6
    /// away and 0.4 lower is inside the default 0.7 radius.
    /// </summary>
    public static bool Contains(
        Vector3 player,
        Vector3 checkpoint,
        float radius = CheckpointRadius) =>
        Finite(player) && Finite(checkpoint) && float.IsFinite(radius) &&
        radius > 0.0f && Horizontal(player, checkpoint) <= radius &&
        MathF.Abs(player.Y - checkpoint.Y) <= HeightTolerance;

    /// <summary>
    /// Sign of the XZ dot product of (player minus approach) with (far minus approach), ignoring
    /// height; with approach at the origin and far at X = 1, a player at X = -0.2 passes and one at
    /// X = 0.1 does not.
    /// </summary>
    public static bool NotBeyondApproach(
        Vector3 player,
        Vector3 approach,
        Vector3 far) =>
        ((player.X - approach.X) * (far.X - approach.X)) +
        ((player.Z - approach.Z) * (far.Z - approach.Z)) <= 0.0f;

    public static bool TryBuild(
        ArchiveCorridor corridor,
        float bodyRadius,
        Func<Vector3, float?> projectHeight,
        out ArchiveCheckpoint[] checkpoints,
        out string failure)
    {
        // Outputs start empty, so every failure return leaves an empty array plus one reason.
        checkpoints = [];
        failure = string.Empty;
        if (!float.IsFinite(bodyRadius) || bodyRadius <= 0.0f)
        {
            failure = "the live body radius is invalid";
            return false;
        }
        if (!corridor.HasPath)
        {
            failure = corridor.Failure.Length > 0
                ? corridor.Failure
                : "the archive has no complete corridor";
            return false;
        }

        // distances[i] is the cumulative horizontal length up to point i, and index 0 stays 0;
        // zero-length segments are rejected so later divisions by a segment's run are safe.
        float[] distances = new float[corridor.Points.Length];
        for (var index = 1; index < corridor.Points.Length; index++)
        {
            Vector3 first = corridor.Points[index - 1];
            Vector3 last = corridor.Points[index];
            float run = Horizontal(first, last);
            if (!Finite(first) || !Finite(last) || !float.IsFinite(run) || run <= 0.0f)
            {
                failure = $"archive segment {index} has invalid endpoints";
                return false;
            }
            distances[index] = distances[index - 1] + run;
            if (!float.IsFinite(distances[index]))
            {
                failure = "the archive corridor length is not finite";
                return false;
            }
        }

        var conditional = new List<(float Start, float Check, float End, uint Root)>();
        foreach (ArchiveDoor door in corridor.ConditionalDoors)
        {
            if (!Finite(door.Min) || !Finite(door.Max) ||
                door.Min.X > door.Max.X || door.Min.Y > door.Max.Y || door.Min.Z > door.Max.Z)
            {
                failure = "a planned crossing has invalid archive bounds";
                return false;
            }
            var first = float.PositiveInfinity;
            var last = float.NegativeInfinity;
            // Every segment is tested, so a door touched by consecutive segments yields the
            // earliest entry and the latest exit; an entry more than 0.01 past the current exit
            // means the corridor left the box and came back.
            for (var index = 1; index < corridor.Points.Length; index++)
            {
                Vector3 left = corridor.Points[index - 1];
                Vector3 right = corridor.Points[index];
                if (!ClipSegment(
                        left,
                        right,
                        door.Min,
                        door.Max,
                        bodyRadius,
                        out float near,
                        out float far))
                {
                    continue;
                }
                float run = distances[index] - distances[index - 1];
                float entered = distances[index - 1] + (near * run);
                float exited = distances[index - 1] + (far * run);
                if (float.IsFinite(first) && entered > last + 0.01f)
                {
                    failure = "a planned crossing repeats along the corridor";
                    return false;
                }
                first = MathF.Min(first, entered);
                last = MathF.Max(last, exited);
            }
            if (!float.IsFinite(first))
            {
                continue;
            }

            // For example, bodyRadius 0.4 and entry at 10 give margin 1.2, start 8.8 and check
            // 9.5; an exit at 14 gives end 15.2.
            float margin = bodyRadius + CheckpointRadius + DoorApproachRadius;
            float start = MathF.Max(0.0f, first - margin);
            float check = MathF.Max(0.0f, first - HeightTolerance);
            float end = last + margin;
            // When the corridor reaches the trigger's square, the check moves half a unit past
            // that entry, but only if it still falls before the exit checkpoint.
            if (door.TriggerWorld is Matrix4x4 trigger &&
                TryTriggerEntry(trigger, out float triggerEntry) &&
                triggerEntry + HeightTolerance < end)
            {
                check = MathF.Max(check, triggerEntry + HeightTolerance);
            }
            // The exit must lie strictly inside the corridor and after the approach start.
            if (end >= distances[^1] || end <= start)
            {
                failure = "the archive cannot place safe approach and exit points around a crossing";
                return false;
            }
            conditional.Add((start, check, end, door.RootInstanceId));
        }
        conditional.Sort((left, right) => left.Start.CompareTo(right.Start));

        var projectionFailed = false;
        var result = new List<ArchiveCheckpoint>();
        float previous = 0.0f;
        foreach ((float Start, float Check, float End, uint Root) in conditional)
        {
            if (Start < previous)
            {
                failure = "the archive has overlapping conditional crossings";
                return false;
            }
            // Ordinary legs fill the gap up to the approach start. The check point follows if it
            // lies beyond the start, then the exit carrying the root id, and the next gap begins
            // at that exit.
            Add(previous, Start);
            if (Check > Start + 0.01f)
            {
                result.Add(new ArchiveCheckpoint(Project(Check), 0, ConditionalCheck: true));
            }
            result.Add(new ArchiveCheckpoint(Project(End), Root));
            previous = End;
        }
        Add(previous, distances[^1]);
        // Failed projections are only flagged while building, so the finished list is rejected as
        // a whole.
        if (projectionFailed)
        {
            failure = "a checkpoint has no nearby archive walking surface";
            return false;
        }
        if (result.Count == 0 || result.Count > 8192)
        {
            failure = "the archive proposal produced no bounded checkpoint list";
            return false;
        }
        checkpoints = [.. result];
        return true;

        // Splits the range from first to last into the fewest equal legs no longer than LegLength
        // and adds the end of each leg, but not first itself. For example, 0 to 20 gives three
        // legs, with checkpoints near 6.67, 13.33 and 20. An empty or reversed range adds nothing.
        void Add(float first, float last)
        {
            if (last <= first)
            {
                return;
            }
            var parts = Math.Max(1, (int)MathF.Ceiling((last - first) / LegLength));
            for (var index = 1; index <= parts; index++)
            {
                result.Add(new ArchiveCheckpoint(
                    Project(float.Lerp(first, last, (float)index / parts)),
                    0));
            }
        }

        // Uses the first segment that enters the trigger's local square from -1 to 1 in X and Z,
        // ignoring local Y; the local clip fraction applies to world distance because the
        // transform is affine. Fails when the matrix cannot be inverted.
        bool TryTriggerEntry(Matrix4x4 trigger, out float entryDistance)
        {
            entryDistance = 0.0f;
            if (!Matrix4x4.Invert(trigger, out Matrix4x4 inverse))
            {
                return false;
            }
            for (var index = 1; index < corridor.Points.Length; index++)
            {
                Vector3 local = Vector3.Transform(corridor.Points[index - 1], inverse);
                Vector3 end = Vector3.Transform(corridor.Points[index], inverse);
                float near = 0.0f;
                float far = 1.0f;
                if (!Clip(local.X, end.X - local.X, -1.0f, 1.0f, ref near, ref far) ||
                    !Clip(local.Z, end.Z - local.Z, -1.0f, 1.0f, ref near, ref far))
                {
                    continue;
                }
                entryDistance = distances[index - 1] +
                    (near * (distances[index] - distances[index - 1]));
                return float.IsFinite(entryDistance);
            }
            return false;
        }

        // Finds the first segment whose cumulative end reaches the distance and interpolates
        // inside it; distances past the end map to the last point.
        Vector3 Project(float distance)
        {
            for (var index = 1; index < distances.Length; index++)
            {
                if (distance <= distances[index])
                {
                    float run = distances[index] - distances[index - 1];
                    float along = (distance - distances[index - 1]) / run;
                    return Position(Vector3.Lerp(
                        corridor.Points[index - 1],
                        corridor.Points[index],
                        along));
                }
            }
            return Position(corridor.Points[^1]);
        }

        // Keeps X and Z and takes the height from projectHeight; a missing or non-finite height
        // returns the point unchanged and sets projectionFailed.
        Vector3 Position(Vector3 point)
        {
            float? height = projectHeight(point);
            if (height is not float exact || !float.IsFinite(exact))
            {
                projectionFailed = true;
                return point;
            }
            return new(point.X, exact, point.Z);
        }
    }

    /// <summary>
    /// near and far become the fractions of the segment inside the widened XZ box; the segment
    /// counts only if its heights at those fractions reach the box's widened Y range.
    /// </summary>
    private static bool ClipSegment(
        Vector3 from,
        Vector3 to,
        Vector3 minimum,
        Vector3 maximum,
        float margin,
        out float near,
        out float far)
    {
        near = 0.0f;
        far = 1.0f;
        if (!Clip(from.X, to.X - from.X, minimum.X - margin, maximum.X + margin, ref near, ref far) ||
            !Clip(from.Z, to.Z - from.Z, minimum.Z - margin, maximum.Z + margin, ref near, ref far))
        {
            return false;
        }
        float first = float.Lerp(from.Y, to.Y, near);
        float last = float.Lerp(from.Y, to.Y, far);
        return MathF.Max(first, last) >= minimum.Y - margin &&
            MathF.Min(first, last) <= maximum.Y + margin;
    }

    /// <summary>
    /// One slab of a parametric clip: it narrows the interval [near, far] to where start + t*delta
    /// lies within [minimum, maximum], and the swap handles negative deltas. A near-zero delta
    /// cannot be divided by, so the segment is then either wholly inside the slab or wholly
    /// outside.
    /// </summary>
    private static bool Clip(
        float start,
        float delta,
        float minimum,
        float maximum,
        ref float near,
        ref float far)
    {
        if (MathF.Abs(delta) < 0.000001f)
        {
            return start >= minimum && start <= maximum;
        }
        float first = (minimum - start) / delta;
        float last = (maximum - start) / delta;
        if (first > last)
        {
            (first, last) = (last, first);
        }
        near = MathF.Max(near, first);
        far = MathF.Min(far, last);
        return near <= far;
    }

    private static float Horizontal(Vector3 from, Vector3 to) =>
        new Vector2(to.X - from.X, to.Z - from.Z).Length();

    private static bool Finite(Vector3 point) =>
        float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
}
