using System.Numerics;

namespace XivAccess.World;

using Checkpoint = ArchiveCheckpoint;
using PathPoint = ArchivePathPoint;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

// Exact checkpoints on one proposed corridor. Doors are derived from their own
// archived bounds: a playable crossing gets before/inside/after guidance. The
// checkpoint does not mutate the archived object or any loaded collision data.
internal static class ArchiveCheckpoints
{
    /// <summary>
    /// Cover places ordinary checkpoints at most this far apart along the corridor. For example, a
    /// 20-unit stretch gets ceil(20/8) = 3 checkpoints, about 6.67 apart.
    /// </summary>
    private const float LegLength = 8f;

    // The smooth route is still a walkable target, not a collider: align it to terrain/floors, then substitute the exact crossing
    // checkpoints so state and guidance use the same authored opening region.
    public const float PathSpacing = 2f;

    /// <summary>
    /// A path sample this close behind the previous path point, or a checkpoint this close ahead of
    /// a sample, is treated as the same place.
    /// </summary>
    private const float PathMergeDistance = 0.05f;
    private const float CheckpointRadius = 0.70f;
    /// <summary>
    /// This is the default hold before a crossing window. Route alignment or the door trigger can
    /// move it later.
    /// </summary>
    private const float DoorApproachDistance = 1.2f;
    public const float DoorCrossingRadius = 0.5f;
    /// <summary>
    /// Contains uses this as the vertical band. ClearOfDoor also uses it as the along and across
    /// margin.
    /// </summary>
    public const float HeightTolerance = 0.5f;

    // Did the player walk fully past where the door was on its resolved floor, to the far end of
    // the archived corridor? The planned checkpoints already run the full walk-past, so this is a
    // high-confidence away signal for testing rather than a guess at the doorway.
    public static bool ClearOfDoor(
        Vector3 player, Vector3 approach, Vector3 farSide, ArchiveDoor door)
    {
        var along = new Vector2(farSide.X - approach.X, farSide.Z - approach.Z);
        // A zero-length or NaN direction fails this comparison, so coincident approach and far
        // points never count as clear.
        if (!(along.LengthSquared() > 0))
            return false;
        along = Vector2.Normalize(along);
        var across = new Vector2(-along.Y, along.X);
        // Clear on both sides: past the far edge of the door along the approach, inside the door
        // across it (so a player beside the door, not away from it, does not count), and level
        // with the far point, which is where the resolved floor actually is.
        var reach = float.MinValue;
        var sideLow = float.MaxValue;
        var sideHigh = float.MinValue;
        // Project the four plan corners of the door bounds onto the travel axes. Reach is the
        // furthest door extent in the walking direction.
        foreach (var point in new[]
        {
            new Vector2(door.Min.X, door.Min.Z),
            new Vector2(door.Min.X, door.Max.Z),
            new Vector2(door.Max.X, door.Min.Z),
            new Vector2(door.Max.X, door.Max.Z),
        })
        {
            reach = MathF.Max(reach, Vector2.Dot(point, along));
            sideLow = MathF.Min(sideLow, Vector2.Dot(point, across));
            sideHigh = MathF.Max(sideHigh, Vector2.Dot(point, across));
        }
        var here = new Vector2(player.X, player.Z);
        var lateral = Vector2.Dot(here, across);
        return Vector2.Dot(here, along) >= reach + HeightTolerance &&
            lateral >= sideLow - HeightTolerance &&
            lateral <= sideHigh + HeightTolerance &&
            MathF.Abs(player.Y - farSide.Y) <= HeightTolerance;
    }

    // Movement tests use the horizontal planar basis of the door's world matrix, while the vertical axis is handled separately.
    public static bool DoorPlane(
        ArchiveDoor door,
        Vector3 from,
        Vector3 to,
        out Vector3 centre,
        out Vector3 normal,
        out float halfThickness,
        out float halfWidth)
    {
        centre = default;
        normal = default;
        halfThickness = 0f;
        halfWidth = 0f;
        // Outputs stay zeroed when there is no box matrix, its translation is not finite, or it
        // cannot be inverted.
        if (door.BoxWorld is not { } world || !Finite(world.Translation) ||
            !Matrix4x4.Invert(world, out var inverse))
            return false;
        // Choose the planar thickness by this crossing, not by the larger X/Z span over the whole door.
        var movement = Vector3.Transform(to, inverse) - Vector3.Transform(from, inverse);
        var deltaX = MathF.Abs(movement.X);
        var deltaZ = MathF.Abs(movement.Z);
        // Equal local deltas, including no movement at all, leave the crossing axis ambiguous, so
        // the plane is refused.
        if (!float.IsFinite(deltaX) || !float.IsFinite(deltaZ) || deltaX == deltaZ)
            return false;
        // These are the matrix's scaled local X and Z axes in plan. Half extents are the projected
        // half-axes of a unit box. For example, axes (0.4,0) and (0,1.5) give half-thickness 0.4
        // and half-width 1.5.
        var localNormal = new Vector2(world.M11, world.M13);
        var localWidth = new Vector2(world.M31, world.M33);
        var thicknessAxis = deltaX > deltaZ ? localNormal : localWidth;
        var length = thicknessAxis.Length();
        if (!float.IsFinite(length) || length <= 0f)
            return false;
        thicknessAxis /= length;
        var width = new Vector2(-thicknessAxis.Y, thicknessAxis.X);
        centre = world.Translation;
        normal = new Vector3(thicknessAxis.X, 0, thicknessAxis.Y);
        halfThickness = MathF.Abs(Vector2.Dot(localNormal, thicknessAxis)) +
            MathF.Abs(Vector2.Dot(localWidth, thicknessAxis));
        halfWidth = MathF.Abs(Vector2.Dot(localNormal, width)) +
            MathF.Abs(Vector2.Dot(localWidth, width));
        return float.IsFinite(halfThickness) && float.IsFinite(halfWidth);
    }

    public static float Radius => CheckpointRadius;

    /// <summary>
    /// Non-finite input or a non-positive radius is never inside. The test is a horizontal circle
    /// plus the vertical height band.
    /// </summary>
    public static bool Contains(Vector3 player, Vector3 checkpoint, float radius = CheckpointRadius)
    {
        return float.IsFinite(player.X) &&
            float.IsFinite(player.Y) &&
            float.IsFinite(player.Z) &&
            float.IsFinite(checkpoint.X) &&
            float.IsFinite(checkpoint.Y) &&
            float.IsFinite(checkpoint.Z) &&
            float.IsFinite(radius) && radius > 0f &&
            Horizontal(player, checkpoint) <= radius &&
            MathF.Abs(player.Y - checkpoint.Y) <= HeightTolerance;
    }

    private static float Horizontal(Vector3 from, Vector3 to)
    {
        return new Vector2(to.X - from.X, to.Z - from.Z).Length();
    }

    private static bool Finite(Vector3 point)
    {
        return float.IsFinite(point.X) &&
            float.IsFinite(point.Y) &&
            float.IsFinite(point.Z);
    }

    /// <summary>
    /// On any failure both outputs stay empty and failure names the first problem. projectPath
    /// defaults to projectHeight for the resampled path.
    /// </summary>
    public static bool TryBuild(
        ArchiveCorridor corridor,
        float bodyRadius,
        Func<Vector3, float?> projectHeight,
        out ArchiveCheckpoint[] checkpoints,
        out ArchivePathPoint[] path,
        out string failure,
        Func<Vector3, float?> projectPath = null)
    {
        checkpoints = Array.Empty<Checkpoint>();
        path = Array.Empty<PathPoint>();
        failure = string.Empty;
        if (!float.IsFinite(bodyRadius) || bodyRadius <= 0)
        {
            failure = "the live body radius is invalid";
            return false;
        }
        if (!corridor.HasPath)
        {
            failure = corridor.Failure.Length > 0 ? corridor.Failure : "the archive has no complete corridor";
            return false;
        }
        var result = new List<Checkpoint>();
        var placed = new List<float>();
        var distances = new float[corridor.Points.Length];
        // distances holds cumulative horizontal length, with distances[0] = 0. Zero-length
        // segments are rejected because At and RawAt divide by segment length.
        for (var index = 1; index < corridor.Points.Length; index++)
        {
            var previous = corridor.Points[index - 1];
            var point = corridor.Points[index];
            var horizontal = Horizontal(previous, point);
            if (!Finite(previous) || !Finite(point) || !float.IsFinite(horizontal) || horizontal <= 0)
            {
                failure = $"archive segment {index} has invalid endpoints";
                return false;
            }
            distances[index] = distances[index - 1] + horizontal;
            if (!float.IsFinite(distances[index]))
            {
                failure = "the archive corridor length is not finite";
                return false;
            }
        }

        // Start is where coverage stops before the door, Entry is the approach hold, and End is
        // the exit checkpoint, all as corridor distances.
        var phases = new List<(float Start, float Entry, Vector3? OffCorridor, float End, ulong Key)>();
        // Door keys are object indices in their own archived file. A group is one physical crossing; its instances are parts, not alternatives.
        foreach (var boxes in corridor.ConditionalDoors.GroupBy(box => box.Key))
        {
            // Instances sharing one object key may form a perpendicular pair. Choose the longer plan dimension as the crossing print.
            var windowStart = float.PositiveInfinity;
            var windowEnd = float.NegativeInfinity;
            var print = default(ArchiveDoor);
            var printSpan = -1f;
            foreach (var box in boxes)
            {
                if (!Finite(box.Min) || !Finite(box.Max) ||
                    box.Min.X > box.Max.X || box.Min.Y > box.Max.Y || box.Min.Z > box.Max.Z)
                {
                    failure = "a planned crossing has invalid archive bounds";
                    return false;
                }
                // On equal spans the first box keeps the print.
                var span = MathF.Max(box.Max.X - box.Min.X, box.Max.Z - box.Min.Z);
                if (span > printSpan)
                {
                    print = box;
                    printSpan = span;
                }
                var clippedStart = float.PositiveInfinity;
                var clippedEnd = float.NegativeInfinity;
                // Adjacent corridor vertices on the same footprint boundary are one continuous region. A revisit after leaving it is a map
                // anomaly, not a second physical crossing, so it still fails closed rather than creating contradictory checkpoints.
                for (var index = 1; index < corridor.Points.Length; index++)
                {
                    var previous = corridor.Points[index - 1];
                    var point = corridor.Points[index];
                    if (!ClipSegment(
                        previous,
                        point,
                        box.Min,
                        box.Max,
                        bodyRadius,
                        out var near,
                        out var far))
                        continue;
                    var delta = distances[index] - distances[index - 1];
                    var first = distances[index - 1] + near * delta;
                    var last = distances[index - 1] + far * delta;
                    // Clipped intervals that touch or overlap within 0.01 merge. A later, separate
                    // interval for the same box fails the whole build.
                    if (float.IsFinite(clippedStart) && first > clippedEnd + 0.01f)
                    {
                        failure = "a planned crossing repeats along the corridor";
                        return false;
                    }
                    clippedStart = MathF.Min(clippedStart, first);
                    clippedEnd = MathF.Max(clippedEnd, last);
                }
                // The crossing window is the union of every instance's clipped interval in the
                // group.
                windowStart = MathF.Min(windowStart, clippedStart);
                windowEnd = MathF.Max(windowEnd, clippedEnd);
            }
            // A door group the corridor never touches adds no phase.
            if (!float.IsFinite(windowStart))
                continue;
            // For example, with body radius 0.5 and window 10..12: reach is 1.3, start is 8.7,
            // approach is 8.8 and exit is 13.3.
            var playerReach = bodyRadius + CheckpointRadius + 0.1f;
            var start = MathF.Max(0f, windowStart - playerReach);
            var approach = MathF.Max(0f, windowStart - DoorApproachDistance);
            var exit = windowEnd + playerReach;
            // Hold the approach on the route where it lines up with the printed opening, unless that probe lies outside the door's trigger.
            Vector3? offCorridor = null;
            // Probe the door plane across the whole padded window. Clearance keeps the hold beyond
            // the door's half-thickness. Narrowing the width by the body radius keeps the body
            // within the opening.
            if (DoorPlane(print, RawAt(windowStart - playerReach), RawAt(windowEnd + playerReach),
                out var centre, out var doorNormal, out var halfThickness, out var halfWidth) &&
                RouteAlignedCheckpoint(
                    centre,
                    doorNormal,
                    halfThickness + bodyRadius + CheckpointRadius,
                    halfWidth - bodyRadius,
                    windowStart,
                    windowEnd,
                    out var alignedAlong,
                    out offCorridor) &&
                alignedAlong < exit &&
                !(print.TriggerWorld is { } trigger && offCorridor is { } probe && !InRange(trigger, probe)))
            {
                // Start is pulled to at least 0.02 before the aligned approach, so the anchor
                // check in the phase loop still sees Entry after Start.
                approach = alignedAlong;
                start = MathF.Min(start, MathF.Max(0, approach - 0.02f));
            }
            else
                offCorridor = null;
            // Without an aligned hold, wait 1.2 past where the route first enters the trigger, if
            // that stays before the exit.
            if (offCorridor is null && print.TriggerWorld is { } fallbackTrigger &&
                FirstDistance(fallbackTrigger, out var triggerDistance) &&
                triggerDistance + DoorApproachDistance < exit)
                approach = MathF.Max(approach, triggerDistance + DoorApproachDistance);
            // The exit must lie before the route end and after the phase start.
            if (exit >= distances[distances.Length - 1] || exit <= start)
            {
                failure = "the archive cannot place safe approach and exit points around a crossing";
                return false;
            }
            phases.Add((start, approach, offCorridor, exit, print.Key));
        }
        // The placement loop below assumes phases in ascending start order.
        phases.Sort((a, b) => a.Start.CompareTo(b.Start));
        // The trigger matrix maps the unit square -1..1 in local X/Z; height is ignored. A
        // singular matrix counts as out of range, which rejects alignment.
        bool InRange(Matrix4x4 range, Vector3 point)
        {
            if (!Matrix4x4.Invert(range, out var inverse))
                return false;
            var printed = Vector3.Transform(point, inverse);
            return MathF.Abs(printed.X) <= 1f && MathF.Abs(printed.Z) <= 1f;
        }
        // Projection misses do not stop the build immediately. The first missing point is kept for
        // the failure message after all checkpoints are placed.
        var projectionFailed = false;
        var unprojected = new Vector3();
        // Fill a stretch of the corridor with evenly spaced projected checkpoints no longer than one leg apart.
        void Cover(float first, float last)
        {
            if (last <= first)
                return;
            // The stretch start is excluded and its end included, so consecutive stretches never
            // duplicate a point.
            var count = Math.Max(1, (int)MathF.Ceiling((last - first) / LegLength));
            for (var index = 1; index <= count; index++)
            {
                var along = float.Lerp(first, last, index / (float)count);
                // Leg checkpoints carry key 0 and false. Door exits carry the door key, and
                // approach anchors carry true.
                Add(new Checkpoint(At(along), 0, false), along);
            }
        }
        void Add(Checkpoint checkpoint, float along)
        {
            result.Add(checkpoint);
            placed.Add(along);
        }
        // Find the segment crossing the resolved printed doorway instead of reconstructing it from the local plane's huge thickness.
        bool RouteAlignedCheckpoint(
            Vector3 centre,
            Vector3 normal,
            float clearance,
            float halfWidth,
            float entry,
            float exit,
            out float along,
            out Vector3? offCorridor)
        {
            along = 0;
            offCorridor = null;
            var crossing = -1;
            var side = 0f;
            var approach = 0f;
            // Prefer the first route crossing that lies across the printed doorway.
            for (var index = 1;
                index < corridor.Points.Length && crossing < 0;
                index++)
            {
                var previousSide = SignedDistance(corridor.Points[index - 1]);
                var currentSide = SignedDistance(corridor.Points[index]);
                if (!float.IsFinite(previousSide) || !float.IsFinite(currentSide) ||
                    MathF.Sign(previousSide) == MathF.Sign(currentSide) || previousSide == 0)
                    continue;
                var crossingAlong = distances[index - 1] + previousSide /
                    (previousSide - currentSide) * (distances[index] - distances[index - 1]);
                if (crossingAlong < entry - 0.01f || crossingAlong > exit + 0.01f)
                    continue;
                crossing = index;
                // The candidate goes on the side the route comes from, one clearance from the
                // plane.
                side = MathF.Sign(previousSide);
                approach = crossingAlong;
            }
            if (crossing < 0 || !(halfWidth > 0))
                return false;
            var route = RawAt(approach);
            var sidewaysAxis = new Vector3(-normal.Z, 0, normal.X);
            var printed = route;
            printed.Y = 0;
            // Clamping keeps the candidate within the usable opening width even when the route
            // crosses near the frame.
            var lateral = Math.Clamp(
                Vector3.Dot(printed - new Vector3(centre.X, 0, centre.Z), sidewaysAxis),
                -halfWidth,
                halfWidth);
            // The candidate keeps the route's height at the crossing but lines up with the door
            // centre in plan.
            var candidate = new Vector3(centre.X, route.Y, centre.Z) + sidewaysAxis * lateral + normal * (side * clearance);
            // Keep the synchronized hold on the route while widening along the printed opening. Use the closest route coordinate on the authored trigger, so an
            // off-centre door receives a tangential probe without teleporting the player sideways.
            var distance = float.PositiveInfinity;
            // Find the route point before the crossing that is nearest the candidate in plan. The
            // last segment is cut at the crossing, and the hit is mapped to corridor distance.
            for (var index = 1; index <= crossing; index++)
            {
                var start = corridor.Points[index - 1];
                var end = index == crossing ? route : corridor.Points[index];
                var planarDelta = new Vector2(end.X - start.X, end.Z - start.Z);
                var fraction = planarDelta.LengthSquared() > 0
                    ? Math.Clamp(Vector2.Dot(
                        new Vector2(candidate.X - start.X, candidate.Z - start.Z),
                        planarDelta) / planarDelta.LengthSquared(), 0, 1)
                    : 0;
                var planar = new Vector2(
                    start.X + planarDelta.X * fraction - candidate.X,
                    start.Z + planarDelta.Y * fraction - candidate.Z).Length();
                if (!(planar < distance))
                    continue;
                distance = planar;
                along = distances[index - 1] +
                    fraction * (index == crossing
                        ? approach - distances[index - 1]
                        : distances[index] - distances[index - 1]);
            }
            // The hold always stays at least 0.02 before the crossing itself.
            along = MathF.Min(along, approach - 0.02f);
            offCorridor = candidate;
            float SignedDistance(Vector3 point) => Vector3.Dot(
                new Vector3(point.X - centre.X, 0, point.Z - centre.Z), normal);
            return float.IsFinite(along) && Finite(candidate);
        }
        // This finds the corridor distance where the route first enters the trigger's unit square
        // in X/Z.
        bool FirstDistance(Matrix4x4 trigger, out float entryDistance)
        {
            entryDistance = 0;
            if (!Matrix4x4.Invert(trigger, out var inverse))
                return false;
            for (var index = 1; index < corridor.Points.Length; index++)
            {
                var previous = Vector3.Transform(corridor.Points[index - 1], inverse);
                var point = Vector3.Transform(corridor.Points[index], inverse);
                var near = 0f;
                var far = 1f;
                if (!Clip(previous.X, point.X - previous.X, -1, 1, ref near, ref far) ||
                    !Clip(previous.Z, point.Z - previous.Z, -1, 1, ref near, ref far))
                    continue;
                entryDistance = distances[index - 1] +
                    near * (distances[index] - distances[index - 1]);
                return float.IsFinite(entryDistance);
            }
            return false;
        }
        // Past the total length this returns the last vertex. At projects onto the floor, while
        // RawAt returns raw corridor points.
        Vector3 At(float distance)
        {
            for (var index = 1; index < distances.Length; index++)
            {
                if (!(distance <= distances[index]))
                    continue;
                var fraction = (distance - distances[index - 1]) / (distances[index] - distances[index - 1]);
                return ProjectedAt(Vector3.Lerp(corridor.Points[index - 1], corridor.Points[index], fraction));
            }
            return ProjectedAt(corridor.Points[corridor.Points.Length - 1]);
        }
        // On a miss the raw point is returned, so placement can continue.
        Vector3 ProjectedAt(Vector3 point)
        {
            var support = projectHeight(point);
            if (support is not { } floor || !float.IsFinite(floor))
            {
                if (!projectionFailed)
                    unprojected = point;
                projectionFailed = true;
                return point;
            }
            return new Vector3(point.X, floor, point.Z);
        }
        Vector3 RawAt(float distance)
        {
            for (var index = 1; index < distances.Length; index++)
                if (distance <= distances[index])
                    return Vector3.Lerp(
                        corridor.Points[index - 1],
                        corridor.Points[index],
                        (distance - distances[index - 1]) / (distances[index] - distances[index - 1]));
            return corridor.Points[corridor.Points.Length - 1];
        }
        var coveredThrough = 0f;
        foreach (var phase in phases)
        {
            // A phase starting inside covered ground is tolerated only while its entry is still
            // ahead of the coverage by more than 0.01.
            if (phase.Start < coveredThrough && phase.Entry <= coveredThrough + 0.01f)
            {
                failure = "the archive has overlapping conditional crossings";
                return false;
            }
            Cover(coveredThrough, MathF.Max(coveredThrough, phase.Start));
            // The anchor is the projected off-corridor candidate when it has a floor, otherwise
            // the route point at Entry. Its progress value is always Entry.
            if (phase.Entry > phase.Start + 0.01f)
            {
                var anchorSupport = phase.OffCorridor is { } candidate && projectHeight(candidate) is { } floor &&
                    float.IsFinite(floor) ? new Vector3(candidate.X, floor, candidate.Z) : At(phase.Entry);
                Add(new Checkpoint(anchorSupport, 0, true), phase.Entry);
            }
            Add(new Checkpoint(At(phase.End), phase.Key, false), phase.End);
            coveredThrough = phase.End;
        }
        Cover(coveredThrough, distances[distances.Length - 1]);
        if (projectionFailed)
        {
            failure = "a checkpoint has no nearby archive walking surface, first at " +
                $"({unprojected.X:F2},{unprojected.Y:F2},{unprojected.Z:F2})";
            return false;
        }
        // This caps the list at 8192 checkpoints.
        if (result.Count == 0 || result.Count > 8192)
        {
            failure = "the archive proposal produced no bounded checkpoint list";
            return false;
        }
        // Resample the route with the vertical sample a movement mode will actually target, merging each checkpoint into the path
        // exactly once at its place along the corridor.
        var projectPoint = projectPath ?? projectHeight;
        var points = new List<PathPoint>();
        var nextCheckpoint = 0;
        void AddPath(Vector3 position, float along, bool required)
        {
            // Checkpoints join the path in order and keep their index. Plain samples use -1.
            while (nextCheckpoint < result.Count && placed[nextCheckpoint] <= along + PathMergeDistance)
                points.Add(new PathPoint(result[nextCheckpoint].Position, placed[nextCheckpoint], nextCheckpoint++));
            // This drops samples that would sit on or just behind the last path point, including
            // right after a merged checkpoint.
            if (points.Count > 0 && along <= points[points.Count - 1].Along + PathMergeDistance)
                return;
            // Interior samples without a floor are dropped. Vertices are kept at raw height.
            if (projectPoint(position) is { } floor && float.IsFinite(floor))
                points.Add(new PathPoint(new Vector3(position.X, floor, position.Z), along, -1));
            else if (required)
                points.Add(new PathPoint(position, along, -1));
        }
        for (var index = 0; index < corridor.Points.Length; index++)
        {
            if (index > 0)
            {
                var segment = distances[index] - distances[index - 1];
                // For example, a 5-unit segment gives ceil(2.5) = 3 parts: samples at 1/3 and 2/3,
                // then the vertex.
                var parts = Math.Max(1, (int)MathF.Ceiling(segment / PathSpacing));
                for (var part = 1; part < parts; part++)
                {
                    var fraction = (float)part / parts;
                    AddPath(
                        Vector3.Lerp(corridor.Points[index - 1], corridor.Points[index], fraction),
                        float.Lerp(distances[index - 1], distances[index], fraction),
                        false);
                }
            }
            AddPath(corridor.Points[index], distances[index], true);
        }
        // Checkpoints beyond the last route vertex still join the path in progress order.
        while (nextCheckpoint < result.Count)
        {
            points.Add(new PathPoint(
                result[nextCheckpoint].Position,
                placed[nextCheckpoint],
                nextCheckpoint));
            nextCheckpoint++;
        }
        checkpoints = result.ToArray();
        path = points.ToArray();
        return true;
    }

    // Liang–Barsky clipping against a body-sized horizontal inflation of an axis-aligned region.
    private static bool ClipSegment(
        Vector3 from,
        Vector3 to,
        Vector3 minimum,
        Vector3 maximum,
        float margin,
        out float near,
        out float far)
    {
        near = 0;
        far = 1;
        if (!Clip(from.X, to.X - from.X, minimum.X - margin, maximum.X + margin, ref near, ref far) ||
            !Clip(from.Z, to.Z - from.Z, minimum.Z - margin, maximum.Z + margin, ref near, ref far))
            return false;
        // Height is taken over the clipped part only, with the same margin added vertically.
        var fromY = float.Lerp(from.Y, to.Y, near);
        var toY = float.Lerp(from.Y, to.Y, far);
        // Preserve the original clipped parameter interval; the vertical test only accepts or rejects the crossing.
        return MathF.Max(fromY, toY) >= minimum.Y - margin && MathF.Min(fromY, toY) <= maximum.Y + margin;
    }

    /// <summary>
    /// Liang–Barsky on one axis. A near-zero delta is parallel to the slab, so it only tests
    /// whether the start lies inside.
    /// </summary>
    private static bool Clip(float start, float delta, float minimum, float maximum, ref float near, ref float far)
    {
        if (MathF.Abs(delta) < 0.000001f)
            return start >= minimum && start <= maximum;
        var enter = (minimum - start) / delta;
        var exit = (maximum - start) / delta;
        if (enter > exit)
            (enter, exit) = (exit, enter);
        near = MathF.Max(near, enter);
        far = MathF.Min(far, exit);
        return near <= far;
    }
}
