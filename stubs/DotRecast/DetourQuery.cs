// Stand-in for DotRecast.Detour's navmesh query (navigation meshes): the lookups the plugin makes over a
// tiled mesh, answered by walking its polygons.
using DotRecast.Core.Numerics;

namespace DotRecast.Detour
{
    public partial class DtNavMeshQuery
    {
        protected DtNavMesh m_nav;

        public DtNavMeshQuery(DtNavMesh nav)
        {
            m_nav = nav;
        }

        public DtNavMesh GetAttachedNavMesh() => m_nav;

        /// <summary>The polygon nearest the centre within the box, and the nearest point on it.</summary>
        public DtStatus FindNearestPoly(RcVec3f center, RcVec3f halfExtents, IDtQueryFilter filter, out long nearestRef,
            out RcVec3f nearestPt, out bool isOverPoly)
        {
            nearestRef = 0;
            nearestPt = center;
            isOverPoly = false;
            if (!RcVec.IsFinite(center) || !RcVec.IsFinite(halfExtents) || filter == null)
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            var best = float.PositiveInfinity;
            foreach (var (polyRef, tile, poly) in Overlapping(center, halfExtents, filter))
            {
                ClosestPointOnPoly(polyRef, center, out var closest, out var over);
                // Over a polygon only the height counts; beside it, the whole distance.
                var dx = closest.X - center.X;
                var dy = closest.Y - center.Y;
                var dz = closest.Z - center.Z;
                // Over a polygon, Detour first takes the tile's walkable climb off the height gap
                // and counts a gap within that climb as zero. This stub squares the whole gap, so
                // a point standing slightly above a floor may pick a different polygon than
                // DotRecast would.
                var distance = over ? dy * dy : dx * dx + dy * dy + dz * dz;
                if (distance < best)
                {
                    best = distance;
                    nearestRef = polyRef;
                    nearestPt = closest;
                    isOverPoly = over;
                }
            }
            return DtStatus.DT_SUCCESS;
        }

        public DtStatus QueryPolygons(RcVec3f center, RcVec3f halfExtents, IDtQueryFilter filter, long[] polys,
            out int polyCount, int maxPolys)
        {
            polyCount = 0;
            if (!RcVec.IsFinite(center) || !RcVec.IsFinite(halfExtents) || filter == null)
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            var status = DtStatus.DT_SUCCESS;
            foreach (var (polyRef, _, _) in Overlapping(center, halfExtents, filter))
            {
                if (polyCount >= Math.Min(maxPolys, polys.Length))
                {
                    status |= DtStatus.DT_BUFFER_TOO_SMALL;
                    break;
                }
                polys[polyCount++] = polyRef;
            }
            return status;
        }

        private IEnumerable<(long Ref, DtMeshTile Tile, DtPoly Poly)> Overlapping(RcVec3f center, RcVec3f halfExtents, IDtQueryFilter filter)
        {
            foreach (var tile in m_nav.Tiles)
            {
                if (tile.data.bmax.X < center.X - halfExtents.X || tile.data.bmin.X > center.X + halfExtents.X
                    || tile.data.bmax.Z < center.Z - halfExtents.Z || tile.data.bmin.Z > center.Z + halfExtents.Z)
                    continue;
                var v = tile.data.verts;
                for (var p = 0; p < tile.data.polys.Length; p++)
                {
                    var poly = tile.data.polys[p];
                    float minX = float.PositiveInfinity, minY = float.PositiveInfinity, minZ = float.PositiveInfinity;
                    float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity, maxZ = float.NegativeInfinity;
                    for (var i = 0; i < poly.vertCount; i++)
                    {
                        var at = poly.verts[i] * 3;
                        minX = MathF.Min(minX, v[at]); maxX = MathF.Max(maxX, v[at]);
                        minY = MathF.Min(minY, v[at + 1]); maxY = MathF.Max(maxY, v[at + 1]);
                        minZ = MathF.Min(minZ, v[at + 2]); maxZ = MathF.Max(maxZ, v[at + 2]);
                    }
                    if (maxX < center.X - halfExtents.X || minX > center.X + halfExtents.X
                        || maxY < center.Y - halfExtents.Y || minY > center.Y + halfExtents.Y
                        || maxZ < center.Z - halfExtents.Z || minZ > center.Z + halfExtents.Z)
                        continue;
                    var polyRef = DtNavMesh.PolyRef(tile.index, p);
                    if (filter.PassFilter(polyRef, tile, poly))
                        yield return (polyRef, tile, poly);
                }
            }
        }

        /// <summary>The point of the polygon nearest pos: straight below or above it when pos is over the polygon.</summary>
        public DtStatus ClosestPointOnPoly(long polyRef, RcVec3f pos, out RcVec3f closest, out bool posOverPoly)
        {
            closest = pos;
            posOverPoly = false;
            if (!m_nav.IsValidPolyRef(polyRef) || !RcVec.IsFinite(pos))
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            if (Height(polyRef, pos, out var height))
            {
                closest = new RcVec3f(pos.X, height, pos.Z);
                posOverPoly = true;
                return DtStatus.DT_SUCCESS;
            }
            closest = NearestOnEdges(polyRef, pos);
            return DtStatus.DT_SUCCESS;
        }

        /// <summary>pos itself when it lies over the polygon, else the nearest point of its edges.</summary>
        public DtStatus ClosestPointOnPolyBoundary(long polyRef, RcVec3f pos, out RcVec3f closest)
        {
            closest = pos;
            if (!m_nav.IsValidPolyRef(polyRef) || !RcVec.IsFinite(pos))
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            if (!Inside(polyRef, pos))
                closest = NearestOnEdges(polyRef, pos);
            return DtStatus.DT_SUCCESS;
        }

        /// <summary>The polygon's height under pos; fails when pos is not over the polygon.</summary>
        public DtStatus GetPolyHeight(long polyRef, RcVec3f pos, out float height)
        {
            height = 0;
            if (!m_nav.IsValidPolyRef(polyRef) || !RcVec.IsFinite(pos))
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            return Height(polyRef, pos, out height) ? DtStatus.DT_SUCCESS : DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
        }

        /// <summary>The two ends of the edge two linked polygons share, left and right as seen walking from the first into the second.</summary>
        public DtStatus GetPortalPoints(long from, long to, out RcVec3f left, out RcVec3f right, out int fromType, out int toType)
        {
            left = right = default;
            fromType = toType = 0;
            if (!m_nav.IsValidPolyRef(from) || !m_nav.IsValidPolyRef(to))
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            m_nav.GetTileAndPolyByRefUnsafe(from, out var fromTile, out var fromPoly);
            m_nav.GetTileAndPolyByRefUnsafe(to, out var toTile, out var toPoly);
            return Portal(from, fromPoly, fromTile, to, toPoly, toTile, out left, out right);
        }

        public DtStatus GetEdgeMidPoint(long from, DtPoly fromPoly, DtMeshTile fromTile, long to, DtPoly toPoly,
            DtMeshTile toTile, out RcVec3f mid)
        {
            var status = Portal(from, fromPoly, fromTile, to, toPoly, toTile, out var left, out var right);
            mid = new RcVec3f((left.X + right.X) * 0.5f, (left.Y + right.Y) * 0.5f, (left.Z + right.Z) * 0.5f);
            return status;
        }

        private DtStatus Portal(long from, DtPoly fromPoly, DtMeshTile fromTile, long to, DtPoly toPoly, DtMeshTile toTile,
            out RcVec3f left, out RcVec3f right)
        {
            left = right = default;
            for (var link = fromPoly.firstLink; link != DtDetour.DT_NULL_LINK; link = fromTile.links[link].next)
            {
                if (fromTile.links[link].refs != to)
                    continue;
                var edge = fromTile.links[link].edge;
                var a = Vertex(fromTile, fromPoly.verts[edge]);
                var b = Vertex(fromTile, fromPoly.verts[(edge + 1) % fromPoly.vertCount]);
                if (fromTile.links[link].side != 0xff)
                {
                    // Across a tile border the portal is the part of the edge both polygons hold.
                    for (var back = toPoly.firstLink; back != DtDetour.DT_NULL_LINK; back = toTile.links[back].next)
                    {
                        if (toTile.links[back].refs != from)
                            continue;
                        var c = Vertex(toTile, toPoly.verts[toTile.links[back].edge]);
                        var d = Vertex(toTile, toPoly.verts[(toTile.links[back].edge + 1) % toPoly.vertCount]);
                        (a, b) = Overlap(a, b, c, d);
                        break;
                    }
                }
                // Left and right as a walker from the first polygon's centre sees them.
                var centre = m_nav.GetPolyCenter(from);
                if (TriArea2(centre, b, a) < 0)
                    (left, right) = (a, b);
                else
                    (left, right) = (b, a);
                return DtStatus.DT_SUCCESS;
            }
            return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
        }

        private static (RcVec3f, RcVec3f) Overlap(RcVec3f a, RcVec3f b, RcVec3f c, RcVec3f d)
        {
            var xAxis = MathF.Abs(b.X - a.X) >= MathF.Abs(b.Z - a.Z);
            float Along(RcVec3f p) => xAxis ? p.X : p.Z;
            var length = Along(b) - Along(a);
            if (MathF.Abs(length) < 1e-6f)
                return (a, b);
            var t0 = Math.Clamp((Along(c) - Along(a)) / length, 0, 1);
            var t1 = Math.Clamp((Along(d) - Along(a)) / length, 0, 1);
            var low = MathF.Min(t0, t1);
            var high = MathF.Max(t0, t1);
            return (Lerp(a, b, low), Lerp(a, b, high));
        }

        /// <summary>
        /// The turns of the shortest way through the corridor from start to end, pulled tight through the
        /// portals between its polygons.
        /// </summary>
        public DtStatus FindStraightPath(RcVec3f startPos, RcVec3f endPos, Span<long> path, int pathSize,
            DtStraightPath[] straightPath, out int straightPathCount, int maxStraightPath, int options = 0)
        {
            // This stub ignores options and leaves every flags value at 0. DotRecast marks the
            // first point with DT_STRAIGHTPATH_START and the last with DT_STRAIGHTPATH_END, and
            // adds edge-crossing points when the area or all-crossings options are set.
            straightPathCount = 0;
            if (!RcVec.IsFinite(startPos) || !RcVec.IsFinite(endPos) || pathSize <= 0 || path.Length < pathSize
                || maxStraightPath <= 0 || straightPath == null)
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;

            // Portal 0 is the start; portal i lies between polygons i-1 and i; the last is the end.
            var lefts = new RcVec3f[pathSize + 1];
            var rights = new RcVec3f[pathSize + 1];
            var entered = new long[pathSize + 1];
            // The start and end are used as given here, while DotRecast first clamps them onto the
            // boundaries of the first and last polygons of the corridor.
            lefts[0] = rights[0] = startPos;
            entered[0] = path[0];
            for (var i = 1; i < pathSize; i++)
            {
                // Here a pair of polygons with no link between them fails the whole query. Detour
                // instead clamps the end to the last reachable polygon and returns the path built
                // so far with DT_PARTIAL_RESULT.
                if (GetPortalPoints(path[i - 1], path[i], out lefts[i], out rights[i], out _, out _).Failed())
                    return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
                entered[i] = path[i];
            }
            lefts[pathSize] = rights[pathSize] = endPos;
            entered[pathSize] = 0;

            var count = 0;
            var status = DtStatus.DT_SUCCESS;
            bool Append(RcVec3f point, long polyRef)
            {
                if (count > 0 && RcVec3f.Distance(straightPath[count - 1].pos, point) < 1e-4f)
                    return true;
                if (count >= Math.Min(maxStraightPath, straightPath.Length))
                {
                    status |= DtStatus.DT_BUFFER_TOO_SMALL;
                    return false;
                }
                straightPath[count++] = new DtStraightPath { pos = point, refs = polyRef };
                return true;
            }

            Append(startPos, path[0]);
            var apex = startPos;
            var portalLeft = startPos;
            var portalRight = startPos;
            int apexIndex = 0, leftIndex = 0, rightIndex = 0;
            for (var i = 1; i <= pathSize; i++)
            {
                var left = lefts[i];
                var right = rights[i];
                // A start lying on the first portal has nothing to turn at there.
                if (i == 1 && SegmentDistanceSquared2D(apex, left, right) < 1e-6f)
                    continue;
                if (TriArea2(apex, portalRight, right) <= 0)
                {
                    if (Same(apex, portalRight) || TriArea2(apex, portalLeft, right) > 0)
                    {
                        portalRight = right;
                        rightIndex = i;
                    }
                    else
                    {
                        apex = portalLeft;
                        apexIndex = leftIndex;
                        if (!Append(apex, entered[apexIndex]))
                            break;
                        portalLeft = portalRight = apex;
                        leftIndex = rightIndex = apexIndex;
                        i = apexIndex;
                        continue;
                    }
                }
                if (TriArea2(apex, portalLeft, left) >= 0)
                {
                    if (Same(apex, portalLeft) || TriArea2(apex, portalRight, left) < 0)
                    {
                        portalLeft = left;
                        leftIndex = i;
                    }
                    else
                    {
                        apex = portalRight;
                        apexIndex = rightIndex;
                        if (!Append(apex, entered[apexIndex]))
                            break;
                        portalLeft = portalRight = apex;
                        leftIndex = rightIndex = apexIndex;
                        i = apexIndex;
                        continue;
                    }
                }
            }
            if (count < Math.Min(maxStraightPath, straightPath.Length) || !Same(straightPath[count - 1].pos, endPos))
                Append(endPos, 0);
            straightPathCount = count;
            return status;
        }

        /// <summary>Every polygon reached from the start without leaving the circle, with its parent and the cost of reaching it.</summary>
        public DtStatus FindPolysAroundCircle(long startRef, RcVec3f centerPos, float radius, IDtQueryFilter filter,
            long[] resultRef, long[] resultParent, float[] resultCost, out int resultCount, int maxResult)
        {
            resultCount = 0;
            if (!m_nav.IsValidPolyRef(startRef) || !RcVec.IsFinite(centerPos) || !(radius >= 0) || filter == null || maxResult <= 0)
                return DtStatus.DT_FAILURE | DtStatus.DT_INVALID_PARAM;
            var radiusSquared = radius * radius;
            var cost = new Dictionary<long, float> { [startRef] = 0 };
            var parent = new Dictionary<long, long> { [startRef] = 0 };
            var place = new Dictionary<long, RcVec3f> { [startRef] = centerPos };
            var open = new PriorityQueue<long, float>();
            var done = new HashSet<long>();
            open.Enqueue(startRef, 0);
            var status = DtStatus.DT_SUCCESS;
            while (open.TryDequeue(out var current, out var currentCost))
            {
                if (!done.Add(current))
                    continue;
                if (resultCount >= Math.Min(maxResult, resultRef.Length))
                {
                    status |= DtStatus.DT_BUFFER_TOO_SMALL;
                    break;
                }
                resultRef[resultCount] = current;
                resultParent[resultCount] = parent[current];
                resultCost[resultCount] = currentCost;
                resultCount++;
                m_nav.GetTileAndPolyByRefUnsafe(current, out var tile, out var poly);
                for (var link = poly.firstLink; link != DtDetour.DT_NULL_LINK; link = tile.links[link].next)
                {
                    var next = tile.links[link].refs;
                    if (next == 0 || done.Contains(next))
                        continue;
                    m_nav.GetTileAndPolyByRefUnsafe(next, out var nextTile, out var nextPoly);
                    if (!filter.PassFilter(next, nextTile, nextPoly))
                        continue;
                    if (GetPortalPoints(current, next, out var left, out var right, out _, out _).Failed()
                        || SegmentDistanceSquared2D(centerPos, left, right) > radiusSquared)
                        continue;
                    var middle = Lerp(left, right, 0.5f);
                    var total = currentCost + filter.GetCost(place[current], middle, 0, null, null, current, tile, poly, next, nextTile, nextPoly);
                    if (cost.TryGetValue(next, out var known) && known <= total)
                        continue;
                    cost[next] = total;
                    parent[next] = current;
                    place[next] = middle;
                    open.Enqueue(next, total);
                }
            }
            return status;
        }

        /// <summary>
        /// Heights come from a fan of the polygon's own triangles. DotRecast reads them from the
        /// tile's detail mesh, so on uneven ground the heights, and the inside test built on them,
        /// can differ.
        /// </summary>
        private bool Height(long polyRef, RcVec3f pos, out float height)
        {
            m_nav.GetTileAndPolyByRefUnsafe(polyRef, out var tile, out var poly);
            var a = Vertex(tile, poly.verts[0]);
            for (var i = 1; i + 1 < poly.vertCount; i++)
            {
                var b = Vertex(tile, poly.verts[i]);
                var c = Vertex(tile, poly.verts[i + 1]);
                // Barycentric weights seen from above, with a small tolerance so shared edges belong to both sides.
                var denominator = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                if (MathF.Abs(denominator) < 1e-9f)
                    continue;
                var u = ((b.Z - c.Z) * (pos.X - c.X) + (c.X - b.X) * (pos.Z - c.Z)) / denominator;
                var w = ((c.Z - a.Z) * (pos.X - c.X) + (a.X - c.X) * (pos.Z - c.Z)) / denominator;
                var s = 1 - u - w;
                const float tolerance = -1e-4f;
                if (u >= tolerance && w >= tolerance && s >= tolerance)
                {
                    height = u * a.Y + w * b.Y + s * c.Y;
                    return true;
                }
            }
            height = 0;
            return false;
        }

        private bool Inside(long polyRef, RcVec3f pos) => Height(polyRef, pos, out _);

        private RcVec3f NearestOnEdges(long polyRef, RcVec3f pos)
        {
            m_nav.GetTileAndPolyByRefUnsafe(polyRef, out var tile, out var poly);
            var best = float.PositiveInfinity;
            var nearest = pos;
            for (var i = 0; i < poly.vertCount; i++)
            {
                var a = Vertex(tile, poly.verts[i]);
                var b = Vertex(tile, poly.verts[(i + 1) % poly.vertCount]);
                var dx = b.X - a.X;
                var dz = b.Z - a.Z;
                var lengthSquared = dx * dx + dz * dz;
                var t = lengthSquared > 0 ? Math.Clamp(((pos.X - a.X) * dx + (pos.Z - a.Z) * dz) / lengthSquared, 0, 1) : 0;
                var point = Lerp(a, b, t);
                var distance = (point.X - pos.X) * (point.X - pos.X) + (point.Z - pos.Z) * (point.Z - pos.Z);
                if (distance < best)
                {
                    best = distance;
                    nearest = point;
                }
            }
            return nearest;
        }

        private static RcVec3f Vertex(DtMeshTile tile, int index) =>
            new(tile.data.verts[index * 3], tile.data.verts[index * 3 + 1], tile.data.verts[index * 3 + 2]);

        private static RcVec3f Lerp(RcVec3f a, RcVec3f b, float t) =>
            new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        private static bool Same(RcVec3f a, RcVec3f b) =>
            (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z) < 1e-6f * 1e-6f;

        // Twice the signed area of the triangle seen from above.
        private static float TriArea2(RcVec3f a, RcVec3f b, RcVec3f c)
        {
            var ax = b.X - a.X;
            var az = b.Z - a.Z;
            var bx = c.X - a.X;
            var bz = c.Z - a.Z;
            return bx * az - ax * bz;
        }

        private static float SegmentDistanceSquared2D(RcVec3f point, RcVec3f a, RcVec3f b)
        {
            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            var lengthSquared = dx * dx + dz * dz;
            var t = lengthSquared > 0 ? Math.Clamp(((point.X - a.X) * dx + (point.Z - a.Z) * dz) / lengthSquared, 0, 1) : 0;
            var x = a.X + dx * t - point.X;
            var z = a.Z + dz * t - point.Z;
            return x * x + z * z;
        }
    }
}
