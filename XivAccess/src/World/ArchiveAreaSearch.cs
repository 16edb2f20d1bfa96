using System.Diagnostics;
using System.Numerics;

using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace XivAccess.World;

/// Finds the nearest point, by walked path length, inside an arrival's area, for a target
/// with no single standing point. Planar portal distances are a lower bound on the walked
/// length, so the search stops once no queued cost can beat the best measured path.
internal static class ArchiveAreaSearch {
    private const float TieSlack = 0.01f;

    // DotRecast's float polygon distances carry single-precision rounding the shrink must
    // exceed, or a floor equal to the incumbent is pruned and the choice turns order-dependent.
    private const double FloatShrink = 1 - 1 / 4096.0;
    private const int PathBuffer = 4096;
    private const int StraightLineFirst = 4;
    private const int BatchHold = 4096;

    // Every polygon under a sampled column is a candidate, not only the first hit, so a lower
    // deck is never hidden behind an upper one. The cap bounds the work per sample; past it the
    // sample counts as overflowed rather than silently losing candidates.
    private const int ColumnPolygons = 256;

    public static bool TryFind(ArchivePortalQuery query, IDtQueryFilter filter, long startRef, RcVec3f startPoint, Vector3 start, Vector3 marker, ArrivalArea arrival, out long goalRef, out RcVec3f goalPoint, out AreaSearchCounts counts, int workers = 1) {
        long began = Stopwatch.GetTimestamp();
        goalRef = 0;
        goalPoint = default;

        // A sample swept with a fixed vertical extent misses anything the volume overlaps only
        // above or below that extent, so the height must cover the volume's up axis too.
        var broadHeight = MathF.Max(30f, MathF.Abs(start.Y - marker.Y) + 3f);
        // For example, a volume with a 20 m vertical half extent gives 43, which overrides the
        // default of 30.
        if (arrival.ExitVolume is { } arriving) broadHeight = MathF.Max(broadHeight, arriving.HalfExtents.Y * 2f + 3f);
        var halfExtents = new RcVec3f(3, 3, 3);
        var broadHalfExtents = new RcVec3f(3, broadHeight, 3);
        var candidates = new List<(long PolygonRef, RcVec3f Point, float DirectLine)>();
        var (columnLow, columnHigh) = ColumnSpan(start, marker, arrival, broadHeight);

        var columnPolygons = new long[ColumnPolygons];
        var overflowed = 0;
        foreach (var sample in AreaSamples(start, marker, arrival)) {
            // Marks where this sample's candidates begin, for the column's duplicate check.
            var sampleFirst = candidates.Count;
            for (var pass = 0; pass < 2; pass++) {
                // The first pass looks near the sample's own height. The second searches a tall
                // box at the start's height, for floors far above or below the marker.
                var center = new RcVec3f(sample.X, pass == 0 ? sample.Y : start.Y, sample.Z);
                var status = query.FindNearestPoly(center, pass == 0 ? halfExtents : broadHalfExtents, filter, out var nearestRef, out var point, out _);
                if (!status.Succeeded() || nearestRef == 0 || !arrival.Contains(new Vector3(point.X, point.Y, point.Z), marker)) continue;
                candidates.Add((nearestRef, point, Direct(point, startPoint)));
            }
            if (!AddColumn(query, filter, sample, columnLow, columnHigh, marker, arrival, startPoint, sampleFirst, candidates, columnPolygons)) overflowed++;
        }
        var generateMs = Stopwatch.GetElapsedTime(began).TotalMilliseconds;
        // With no candidate, only the generation time and overflow count are reported.
        if (candidates.Count == 0) {
            counts = new AreaSearchCounts { GenerateMs = generateMs, ColumnOverflows = overflowed };
            return false;
        }

        var byPolygon = new Dictionary<long, List<int>>();
        for (var index = 0; index < candidates.Count; index++) {
            if (!byPolygon.TryGetValue(candidates[index].PolygonRef, out var list)) byPolygon.Add(candidates[index].PolygonRef, list = new List<int>());
            list.Add(index);
        }

        var mesh = query.GetAttachedNavMesh();
        var evaluator = new Evaluator(query, filter, startRef, startPoint, candidates, Math.Max(1, workers));

        // Candidates are pulled a batch at a time and each batch fanned out over per-worker
        // query objects, since a query's node pool is not thread safe.
        var batch = new List<int>(evaluator.Workers);
        var batchKey = double.PositiveInfinity;
        void FlushBatch() {
            if (batch.Count == 0) return;
            evaluator.Evaluate(batch, batchKey);
            batch.Clear();
            batchKey = double.PositiveInfinity;
        }

        var expanded = 0;

        // Whether a candidate's straight line, itself a floor on its walked length, can no
        // longer beat the best measured path.
        bool Beyond(int index) => candidates[index].DirectLine * FloatShrink > evaluator.Best + (double)TieSlack;

        // Reports the best candidate measured, if any, with the search's counts.
        bool Accept(out long chosenRef, out RcVec3f chosenPoint, out AreaSearchCounts found) {
            var measured = Stopwatch.GetElapsedTime(began).TotalMilliseconds;
            // BoundMs is what remains after generation and measuring: the ordering and the portal
            // search.
            found = new AreaSearchCounts(candidates.Count, evaluator.Evaluated, evaluator.Reachable, evaluator.FindPaths, expanded) { GenerateMs = generateMs, EvaluateMs = evaluator.EvaluateMs, FindPathMs = evaluator.FindPathMs, Batches = evaluator.Batches, BoundMs = measured - generateMs - evaluator.EvaluateMs, ColumnOverflows = overflowed };
            var best = evaluator.BestIndex;
            chosenRef = best < 0 ? 0 : candidates[best].PolygonRef;
            chosenPoint = best < 0 ? default : candidates[best].Point;
            return best >= 0;
        }

        // The nearest candidate by straight line is measured first, then the next few in one
        // batch; often nothing farther can beat them and the portal search is never needed.
        var order = Enumerable.Range(0, candidates.Count).OrderBy(index => candidates[index].DirectLine).ThenBy(index => index).ToArray();
        // Measured alone, so its length becomes the bound before anything else is measured. With
        // Best still infinite, the key cannot cause a skip.
        evaluator.Evaluate([order[0]], candidates[order[0]].DirectLine);
        // Order is sorted by straight line, so if the second candidate is beyond the bound, every
        // later one is too. If the first candidate was unreachable, Best stays infinite and
        // nothing counts as beyond.
        if (order.Length == 1 || Beyond(order[1])) return Accept(out goalRef, out goalPoint, out counts);
        for (var rank = 1; rank < Math.Min(StraightLineFirst, order.Length); rank++) batch.Add(order[rank]);
        // A negative infinite key means only each candidate's own straight line can cause a skip.
        evaluator.Evaluate(batch, double.NegativeInfinity);
        batch.Clear();
        if (order.Length <= StraightLineFirst || Beyond(order[StraightLineFirst])) return Accept(out goalRef, out goalPoint, out counts);

        // A Dijkstra over portals, seeded from the start polygon. Each portal pair is settled at
        // its least planar cost, and a polygon's candidates are queued, keyed by that cost to
        // them, as soon as the polygon is expanded.
        var queue = new PriorityQueue<(int Candidate, long From, long To, double Cost, Segment Portal), double>();
        // Keys are directed pairs, so crossing a portal each way is costed separately.
        var settled = new Dictionary<(long, long), double>();
        List<long> neighbours = new List<long>(8);
        if (byPolygon.TryGetValue(startRef, out var startCandidates)) {
            // On the start polygon no portal is crossed. The larger of the planar distance and the
            // straight line is the tighter floor.
            foreach (var candidate in startCandidates) queue.Enqueue((candidate, 0, 0, 0, default), Math.Max(Distance(startPoint, candidates[candidate].Point), candidates[candidate].DirectLine));
        }
        Neighbours(mesh, startRef, neighbours);
        foreach (var neighbour in neighbours) {
            if (!Portal(query, startRef, neighbour, out var portal)) continue;
            var cost = portal.DistanceTo(startPoint.X, startPoint.Z);
            if (!Improves(settled, startRef, neighbour, cost)) continue;
            queue.Enqueue((-1, startRef, neighbour, cost, portal), cost);
        }

        // A partial batch is held while the search expands, but not for more than a fixed
        // number of expansions, so its measurements can tighten the bound.
        var batchStart = 0;
        while (queue.TryDequeue(out var item, out var cost)) {
            // The queue pops in cost order and every key is a floor on the walked length, so once
            // the smallest key, shrunk, exceeds the best measured length plus slack, no queued
            // entry can win. Stopping here leaves any held batch for the final flush.
            if (cost * FloatShrink > evaluator.Best + (double)TieSlack) break;
            if (item.Candidate >= 0) {
                // One candidate can be queued once for each portal into its polygon. Only its
                // first entry joins a batch, and the batch keeps the lowest key among its members.
                if (!evaluator.Done(item.Candidate) && !batch.Contains(item.Candidate)) {
                    if (batch.Count == 0) batchStart = expanded;
                    batch.Add(item.Candidate);
                    batchKey = Math.Min(batchKey, cost);
                }
                if (batch.Count >= evaluator.Workers) FlushBatch();
                continue;
            }
            // Improves records a cost when an entry is queued, so an entry whose cost is above the
            // recorded one for its pair was superseded after queuing and is dropped unexpanded.
            if (!settled.TryGetValue((item.From, item.To), out var current) || item.Cost > current) continue;
            ++expanded;
            // Flushing a held batch after BatchHold expansions lets its measurements tighten the
            // bound without waiting for a full batch.
            if (batch.Count > 0 && expanded - batchStart >= BatchHold) FlushBatch();

            var reached = item.To;
            if (byPolygon.TryGetValue(reached, out var slice)) {
                foreach (var candidate in slice) {
                    // The key is the portal's settled cost plus the planar distance from that
                    // portal to the point, raised to the straight line when that is larger. Both
                    // are floors, so the larger one is the tighter floor.
                    if (!evaluator.Done(candidate)) queue.Enqueue((candidate, 0, 0, 0, default), Math.Max(candidates[candidate].DirectLine, item.Cost + item.Portal.DistanceTo(candidates[candidate].Point.X, candidates[candidate].Point.Z)));
                }
            }
            Neighbours(mesh, reached, neighbours);
            foreach (var onward in neighbours) {
                // The portal just crossed is not walked back through.
                if (onward == item.From || !Portal(query, reached, onward, out var onwardPortal)) continue;
                // Portal-to-portal planar distance is a floor on the walk between them. It is zero
                // when the two portals cross or touch.
                var onwardCost = item.Cost + item.Portal.DistanceTo(onwardPortal);
                if (!Improves(settled, reached, onward, onwardCost)) continue;
                queue.Enqueue((-1, reached, onward, onwardCost, onwardPortal), onwardCost);
            }
        }
        // Measures whatever is still held. Its key still lets the evaluator skip members the bound
        // has already passed.
        FlushBatch();
        return Accept(out goalRef, out goalPoint, out counts);
    }

    /// The vertical span a candidate's sample column covers: an exit volume's whole rotated
    /// vertical extent around the marker, else the arrival's own height band around the marker,
    /// or for a horizontal-only arrival the reachability height around the start.
    private static (float Low, float High) ColumnSpan(Vector3 start, Vector3 marker, ArrivalArea arrival, float broadHeight) {
        if (arrival.ExitVolume is { } exit) {
            // The vertical half-extent of a rotated box is the sum of each local axis's vertical
            // component times its half extent. Unrotated with half extents (4, 2, 6), it is 2.
            var extent = MathF.Abs(Vector3.Transform(Vector3.UnitX, exit.Rotation).Y) * exit.HalfExtents.X
                       + MathF.Abs(Vector3.Transform(Vector3.UnitY, exit.Rotation).Y) * exit.HalfExtents.Y
                       + MathF.Abs(Vector3.Transform(Vector3.UnitZ, exit.Rotation).Y) * exit.HalfExtents.Z;
            return (marker.Y - extent, marker.Y + extent);
        }
        return arrival.HorizontalOnly ? (start.Y - broadHeight, start.Y + broadHeight) : (marker.Y - arrival.Above, marker.Y + arrival.Below);
    }

    /// Adds every polygon under a sample's vertical column, not only the first hit, whose
    /// height there lies within the span and inside the arrival, skipping polygons the sample
    /// already produced. Returns false when the query filled the buffer, so polygons may have
    /// been missed.
    private static bool AddColumn(ArchivePortalQuery query, IDtQueryFilter filter, Vector3 sample, float low, float high, Vector3 marker, ArrivalArea arrival, RcVec3f startPoint, int sampleFirst, List<(long PolygonRef, RcVec3f Point, float DirectLine)> candidates, long[] column) {
        // An inverted or NaN span adds nothing but does not count as an overflow. The negated
        // comparison catches NaN.
        if (!(high >= low) || !float.IsFinite(low) || !float.IsFinite(high)) return true;

        var center = new RcVec3f(sample.X, (low + high) * 0.5f, sample.Z);
        // Zero horizontal extent turns the query into a vertical line through the sample.
        var halfExtents = new RcVec3f(0, (high - low) * 0.5f, 0);
        var status = query.QueryPolygons(center, halfExtents, filter, column, out var found, column.Length);
        if (status.Failed()) return true;

        var sampleEnd = candidates.Count;
        for (var slot = 0; slot < found; slot++) {
            var polygonRef = column[slot];
            var seen = false;
            // Duplicates are checked only against this sample's own candidates. The same polygon
            // reached from another sample stays a separate candidate at a different point.
            for (var earlier = sampleFirst; earlier < sampleEnd && !seen; earlier++) seen = candidates[earlier].PolygonRef == polygonRef;
            if (seen) continue;
            if (!query.GetPolyHeight(polygonRef, center, out var height).Succeeded() || !float.IsFinite(height) || height < low || height > high) continue;

            var at = new RcVec3f(sample.X, height, sample.Z);
            if (!arrival.Contains(new Vector3(at.X, at.Y, at.Z), marker)) continue;
            candidates.Add((polygonRef, at, Direct(at, startPoint)));
        }
        // A full buffer counts as overflow even when exactly that many polygons were under the
        // column.
        return found < column.Length;
    }

    /// <summary>
    /// This is a 3D straight line, a floor on the 3D straight-path sum that Measure produces.
    /// </summary>
    private static float Direct(RcVec3f candidate, RcVec3f startPoint)
        => MathF.Sqrt((candidate.X - startPoint.X) * (candidate.X - startPoint.X) + (candidate.Y - startPoint.Y) * (candidate.Y - startPoint.Y) + (candidate.Z - startPoint.Z) * (candidate.Z - startPoint.Z));

    /// Where to look for a walkable floor an arrival's region contains: its exit volume's
    /// footprint on a grid around the marker, nearest the start first, else three rings and
    /// the centre around the marker, each ring starting on the side facing the start.
    public static IEnumerable<Vector3> AreaSamples(Vector3 start, Vector3 marker, ArrivalArea arrival) {
        if (arrival.ExitVolume is { } exit) {
            // Samples lie at most 3 m apart along each axis, with 3 to 48 steps per axis.
            var x = Math.Clamp((int)MathF.Ceiling(exit.HalfExtents.X * 2f / 3f), 3, 48);
            var z = Math.Clamp((int)MathF.Ceiling(exit.HalfExtents.Z * 2f / 3f), 3, 48);
            var swept = new List<Vector3>((x + 1) * (z + 1));
            for (var i = 0; i <= x; i++) {
                for (var j = 0; j <= z; j++) {
                    var swx = exit.HalfExtents.X * (2 * i / (float)x - 1);
                    var swz = exit.HalfExtents.Z * (2 * j / (float)z - 1);
                    swept.Add(exit.World(new Vector3(swx, 0, swz), marker));
                }
            }
            swept.Sort((a, b) => Vector3.DistanceSquared(a, start).CompareTo(Vector3.DistanceSquared(b, start)));
            return swept;
        }

        // Holds three rings of 24 samples plus the centre, 73 in all.
        var points = new List<Vector3>(73);
        // One representable step inside the radius, which keeps the outer ring off the exact
        // boundary.
        var radius = MathF.BitDecrement(arrival.Radius);
        // Slot 0 of each ring lies on the ray from the marker toward the start.
        var awayAngle = MathF.Atan2(start.Z - marker.Z, start.X - marker.X);
        for (var ring = 0; ring < 4; ring++) {
            var ringRadius = ring switch { 0 => radius, 1 => radius * 0.7f, 2 => radius * 0.35f, _ => 0 };
            var slots = ring == 3 ? 1 : 24;
            for (var slot = 0; slot < slots; slot++) {
                var angle = awayAngle + MathF.Tau * slot / slots;
                points.Add(new Vector3(marker.X + ringRadius * MathF.Cos(angle), marker.Y, marker.Z + ringRadius * MathF.Sin(angle)));
            }
        }
        return points;
    }

    private static void Neighbours(DtNavMesh mesh, long polygonRef, List<long> result) {
        result.Clear();
        mesh.GetTileAndPolyByRefUnsafe(polygonRef, out var tile, out var poly);
        // Walks the polygon's link chain until the -1 terminator. Zero refs, which are links
        // without a neighbour, are dropped.
        for (var index = poly.firstLink; index != DtDetour.DT_NULL_LINK; index = tile.links[index].next) {
            var next = tile.links[index].refs;
            if (next != 0) result.Add(next);
        }
    }

    private static bool Portal(ArchivePortalQuery query, long from, long to, out Segment portal) {
        var status = query.Portal(from, to, out var left, out var right);
        // The segment is built even when the lookup fails, but callers use it only on success.
        portal = new Segment(left.X, left.Z, right.X, right.Z);
        return status.Succeeded();
    }

    /// Records a cost for a portal pair unless an equal or lower one is already recorded.
    private static bool Improves(Dictionary<(long From, long To), double> settled, long from, long to, double cost) {
        if (settled.TryGetValue((from, to), out var current) && current <= cost) return false;
        settled[(from, to)] = cost;
        return true;
    }

    /// The planar distance between two points.
    private static double Distance(RcVec3f a, RcVec3f b) {
        var dx = (double)b.X - a.X;
        var dz = (double)b.Z - a.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// Measures candidates' walked path lengths a batch at a time over per-worker queries and
    /// keeps the shortest, ties going to the earlier candidate.
    private sealed class Evaluator {
        private readonly ArchivePortalQuery query;
        private readonly IDtQueryFilter filter;
        private readonly long startRef;
        private readonly RcVec3f startPoint;
        private readonly List<(long PolygonRef, RcVec3f Point, float DirectLine)> candidates;
        private readonly ArchivePortalQuery[] queries;
        private readonly long[][] polygons;
        private readonly DtStraightPath[][] straight;
        private readonly bool[] evaluated;
        private readonly float[] lengths;
        private readonly bool[] disconnectedAt;
        private readonly HashSet<long> disconnected = new();
        private readonly List<int> work = new();
        private long findPathTicks;
        private long evaluateTicks;

        public Evaluator(ArchivePortalQuery first, IDtQueryFilter filter, long startRef, RcVec3f startPoint, List<(long PolygonRef, RcVec3f Point, float DirectLine)> candidates, int workers) {
            (query, this.filter, this.startRef, this.startPoint, this.candidates) = (first, filter, startRef, startPoint, candidates);
            Workers = workers;
            queries = new ArchivePortalQuery[Workers];
            polygons = new long[Workers][];
            straight = new DtStraightPath[Workers][];
            evaluated = new bool[candidates.Count];
            lengths = new float[candidates.Count];
            disconnectedAt = new bool[candidates.Count];
            // Starts infinite so the first finite length always becomes the best.
            Best = float.PositiveInfinity;
            BestIndex = -1;
        }

        public int Workers { get; }
        public float Best { get; private set; }
        public int BestIndex { get; private set; }
        public int Evaluated { get; private set; }
        public int Reachable { get; private set; }
        public int FindPaths { get; private set; }
        public int Batches { get; private set; }
        public double EvaluateMs => Stopwatch.GetElapsedTime(0, evaluateTicks).TotalMilliseconds;
        public double FindPathMs => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref findPathTicks)).TotalMilliseconds;

        public bool Done(int index) => evaluated[index];

        public void Evaluate(IReadOnlyList<int> batch, double key) {
            var began = Stopwatch.GetTimestamp();
            try { EvaluateTimed(batch, key); } finally { evaluateTicks += Stopwatch.GetTimestamp() - began; }
        }

        private void EvaluateTimed(IReadOnlyList<int> batch, double key) {
            work.Clear();
            foreach (var index in batch) {
                if (evaluated[index]) continue;
                evaluated[index] = true;
                // A candidate queued before a better answer arrived is marked done but skipped
                // once neither its straight line nor the batch's key can beat that answer.
                if (candidates[index].DirectLine > Best + TieSlack || key * FloatShrink > Best + (double)TieSlack) continue;
                ++Evaluated;
                // Counted as evaluated even when a known disconnected polygon skips the path
                // search.
                if (!disconnected.Contains(candidates[index].PolygonRef)) work.Add(index);
            }
            if (work.Count == 0) return;
            FindPaths += work.Count;
            ++Batches;

            if (work.Count == 1 || Workers == 1) {
                foreach (var index in work) Measure(index, 0);
            }
            else {
                ArchiveTileBuildPool.RunAsync("area search", work.Count, Workers, (item, worker) => Measure(work[item], worker), null, null, CancellationToken.None).GetAwaiter().GetResult();
            }

            // Results are folded in on this thread in batch order after all workers finish. Each
            // worker writes only its own candidate's slots, and completion order never affects the
            // choice.
            foreach (var index in work) {
                if (disconnectedAt[index]) disconnected.Add(candidates[index].PolygonRef);
                else if (float.IsFinite(lengths[index])) {
                    ++Reachable;
                    // An equal length goes to the lower candidate index, so the result is the same
                    // for any worker count.
                    if (lengths[index] < Best || lengths[index] == Best && index < BestIndex) (Best, BestIndex) = (lengths[index], index);
                }
            }
        }

        private void Measure(int index, int worker) {
            var began = Stopwatch.GetTimestamp();
            try { MeasureTimed(index, worker); } finally { Interlocked.Add(ref findPathTicks, Stopwatch.GetTimestamp() - began); }
        }

        private void MeasureTimed(int index, int worker) {
            // Worker 0 reuses the caller's query. The others create their own query over the same
            // mesh the first time they run and keep it for later batches.
            var query = queries[worker] ??= worker == 0 ? this.query : new ArchivePortalQuery(this.query.GetAttachedNavMesh());
            var found = polygons[worker] ??= new long[PathBuffer];
            var points = straight[worker] ??= new DtStraightPath[PathBuffer];

            // Left infinite unless the whole straight path fits, so a measurement cut short
            // never competes for the best.
            lengths[index] = float.PositiveInfinity;

            var (candidateRef, candidatePoint, _) = candidates[index];
            var status = query.FindCorridor(startRef, candidateRef, startPoint, candidatePoint, filter, found, out var pathLength, found.Length);
            // A complete corridor that ends elsewhere means the polygon cannot be reached.
            if (status.Succeeded() && pathLength > 0 && pathLength < found.Length && found[pathLength - 1] != candidateRef) {
                disconnectedAt[index] = true;
                return;
            }
            // A corridor that fills the buffer may be truncated, so it leaves the length infinite
            // without marking the polygon disconnected.
            if (!status.Succeeded() || status.IsPartial() || pathLength == 0 || pathLength == found.Length || found[pathLength - 1] != candidateRef) return;

            var pointStatus = query.FindStraightPath(startPoint, candidatePoint, found, pathLength, points, out var count, points.Length);
            // Fewer than two corners leaves no segment to sum. A full buffer may be truncated, so
            // the length stays infinite.
            if (!pointStatus.Succeeded() || count < 2 || count == points.Length) return;

            // For example, corners (0,0,0), (3,0,4) and (3,2,4) give 5 + 2 = 7.
            var total = 0f;
            for (var point = 1; point < count; point++) {
                var from = points[point - 1].pos;
                var to = points[point].pos;
                var dx = to.X - from.X;
                var dy = to.Y - from.Y;
                var dz = to.Z - from.Z;
                total += MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            lengths[index] = total;
        }
    }

    /// A portal's planar extent, from its A end to its B end.
    private readonly record struct Segment(double AX, double AZ, double BX, double BZ) {
        /// The planar distance from a point to the nearest point of the segment.
        public double DistanceTo(double x, double z) {
            var dx = BX - AX;
            var dz = BZ - AZ;
            var lengthSquared = dx * dx + dz * dz;
            // A zero-length portal measures to its A end. The projection is clamped so the nearest
            // point stays on the segment.
            var along = lengthSquared > 0 ? Math.Clamp(((x - AX) * dx + (z - AZ) * dz) / lengthSquared, 0d, 1d) : 0d;
            var offsetX = AX + along * dx - x;
            var offsetZ = AZ + along * dz - z;
            return Math.Sqrt(offsetX * offsetX + offsetZ * offsetZ);
        }

        /// The planar distance between two segments, zero where they cross.
        public double DistanceTo(Segment other) {
            // Crossing needs strict sign changes on both sides. A touching or collinear overlap
            // still gives zero, because then an endpoint lies on the other segment.
            if (Crosses(this, other)) return 0;
            return Math.Min(Math.Min(DistanceTo(other.AX, other.AZ), DistanceTo(other.BX, other.BZ)), Math.Min(other.DistanceTo(AX, AZ), other.DistanceTo(BX, BZ)));
        }

        private static bool Crosses(Segment p, Segment q) {
            var pa = Cross(q, p.AX, p.AZ);
            var pb = Cross(q, p.BX, p.BZ);
            var qa = Cross(p, q.AX, q.AZ);
            var qb = Cross(p, q.BX, q.BZ);
            return (pa > 0 && pb < 0 || pa < 0 && pb > 0) && (qa > 0 && qb < 0 || qa < 0 && qb > 0);
        }

        private static double Cross(Segment s, double x, double z)
            => (s.BX - s.AX) * (z - s.AZ) - (s.BZ - s.AZ) * (x - s.AX);
    }
}
