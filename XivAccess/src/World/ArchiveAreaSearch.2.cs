/*
 * Aims to pick the point inside an arrival area on a Detour navigation mesh that has the shortest
 * walked path from a start polygon. TryFind samples the area through AreaSamples and snaps each
 * sample to the mesh as a candidate. An Evaluator measures corridor and straight-path lengths for
 * candidates, sometimes across several workers. Between measurements, a best-first crawl over
 * polygon portals, costed with Segment distances, gives each candidate a lower bound on its route.
 * The crawl stops once the smallest remaining bound can no longer beat the best measured length.
 * The Evaluator's Best and BestIndex are the state both parts share, and Found reads them back
 * together with timing counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using DotRecast.Core.Numerics;
using DotRecast.Detour;

namespace XivAccess.World
{
    // A description of where you are going, not a route to it. Candidates are measured in the
    // order of a portal-distance lower bound, and the search stops once no bound left in the
    // queue can beat the best measured length.
    internal static class ArchiveAreaSearch
    {
        // A bound within this many yalms of the best one is still measured.
        private const float TieSlack = 0.01f;
        /// <summary>
        /// Bounds are multiplied by this factor, which is below one, before being compared with the
        /// best length, so a bound only marginally above the best is still measured.
        /// </summary>
        private const double FloatShrink = 0.9997558593750;
        /// <summary>
        /// Size of each worker's corridor and straight-path buffers; a result that fills a buffer
        /// completely is treated as unusable.
        /// </summary>
        private const int PathBuffer = 4096;
        // The very first candidate is measured on its own; the ones after it up to this index
        // are measured together before the queue is opened.
        private const int StraightLineFirst = 4;
        /// <summary>
        /// How many portal expansions a partly filled batch may wait before it is measured anyway.
        /// </summary>
        private const int BatchHold = PathBuffer;

        public static bool TryFind(
            ArchivePortalQuery query,
            IDtQueryFilter filter,
            long startRef,
            RcVec3f startPoint,
            Vector3  start,
            Vector3  marker,
            ArrivalArea arrival,
            out long goalRef,
            out RcVec3f goalPoint,
            out AreaSearchCounts counts,
            int workers = 1)
        {
            // Timing starts here so that sampling, measurement and bounding can be reported
            // separately in the counts.
            long began = Stopwatch.GetTimestamp();
            goalRef = 0;
            goalPoint = default;

            // Generous enough to carry a route to the mark's height across a level change.
            float maximumDescent = MathF.Max(30f, MathF.Abs(start.Y - marker.Y) + 3f);

            // A volume reaches below the anchor by its own half-height, so the drop above
            // must cover it too or its floor is never sampled and the line is drawn to nothing.
            if (arrival.ExitVolume is ExitVolume volume)
                maximumDescent = MathF.Max(maximumDescent, volume.HalfExtents.Y * 2f + 3f);

            // The ±3 box snaps a sample at its own height; the tall box lets a sample lifted to
            // the start's height search down through maximumDescent. For example, start Y 10 and
            // marker Y 50 give max(30, 43) = 43.
            RcVec3f pointExtents = new(3f, 3f, 3f);
            RcVec3f descentExtents = new(3f, maximumDescent, 3f);

            List<(long Polygon, RcVec3f Point, float Straight)> candidates =
                new List<(long, RcVec3f, float)>();

            // Each sample is tried twice, once at its own height and once at the start's height.
            // Both tries can snap to the same polygon, so a polygon may hold several candidates.
            foreach (Vector3 sample in AreaSamples(start, marker, arrival))
            {
                for (int lift = 0; lift < 2; lift++)
                {
                    RcVec3f near = new(
                        sample.X,
                        lift == 0 ? sample.Y : start.Y,
                        sample.Z);

                    DtStatus status = query.FindNearestPoly(
                        near, lift == 0 ? pointExtents : descentExtents,
                        filter, out long polygon, out RcVec3f point, out _);

                    if (!status.Succeeded() || polygon == 0)
                        continue;

                    // A snapped point that falls outside the area is dropped, because the nearest
                    // polygon may lie beyond the area's edge.
                    if (!arrival.Contains(new Vector3(point.X, point.Y, point.Z), marker))
                        continue;

                    // The 3D distance from the start point is a lower bound on any walked path to
                    // this point. It is used both for ordering and for pruning.
                    float straight = MathF.Sqrt(
                        (point.X - startPoint.X) * (point.X - startPoint.X)
                      + (point.Y - startPoint.Y) * (point.Y - startPoint.Y)
                      + (point.Z - startPoint.Z) * (point.Z - startPoint.Z));

                    candidates.Add((polygon, point, straight));
                }
            }

            double generateMs = Stopwatch.GetElapsedTime(began).TotalMilliseconds;

            if (candidates.Count == 0)
            {
                counts = new AreaSearchCounts { GenerateMs = generateMs };
                return false;
            }

            // Groups candidate indices by polygon so that the portal crawl can queue every
            // candidate the moment it reaches their polygon.
            Dictionary<long, List<int>> byPolygon = new Dictionary<long, List<int>>();

            for (int index = 0; index < candidates.Count; index++)
            {
                long polygon = candidates[index].Polygon;

                if (!byPolygon.TryGetValue(polygon, out List<int>? list))
                    byPolygon.Add(polygon, list = new List<int>());

                list.Add(index);
            }

            DtNavMesh mesh = query.GetAttachedNavMesh();

            // The Evaluator holds the same candidate list, so candidate indices mean the same
            // thing on both sides; at least one worker is used.
            Evaluator evaluator = new Evaluator(query, filter, startRef, startPoint, candidates, Math.Max(1, workers));
            List<int> batch = new List<int>(evaluator.Workers);
            int expanded = 0;

            // Nearest first; the tie broken to the smaller index keeps measurement order off
            // the sort's hands.
            int[] order = Enumerable.Range(0, candidates.Count)
                .OrderBy(index => candidates[index].Straight)
                .ThenBy(index => index)
                .ToArray();

            // The nearest candidate is measured alone. With Best still infinite, neither skip test
            // in EvaluateTimed can reject it.
            evaluator.Evaluate(new[] { order[0] }, candidates[order[0]].Straight);

            // Candidates are sorted by straight distance, and straight distance never exceeds path
            // length. So if the next candidate's straight distance already loses, every later
            // candidate loses too.
            if (order.Length == 1 || Candidate(evaluator, candidates, order[1]))
                return Found(out goalRef, out goalPoint, out counts);

            for (int index = 1; index < Math.Min(StraightLineFirst, order.Length); index++)
                batch.Add(order[index]);

            // A negative-infinity key disables the key test in EvaluateTimed, so only each
            // candidate's own straight distance can skip it.
            evaluator.Evaluate(batch, double.NegativeInfinity);
            batch.Clear();

            // The same early exit as above, applied to the first candidate not yet measured.
            if (order.Length <= StraightLineFirst || Candidate(evaluator, candidates, order[StraightLineFirst]))
                return Found(out goalRef, out goalPoint, out counts);

            // Entries with Candidate ≥ 0 are candidates waiting to be measured. Entries with
            // Candidate −1 are portal crossings From→To, with GCost the XZ lower bound for
            // reaching that portal.
            PriorityQueue<(int Candidate, long From, long To, double GCost, Segment Portal), double> queue
                = new PriorityQueue<(int Candidate, long From, long To, double GCost, Segment Portal), double>();

            // The cheapest way of crossing between two polygons settled so far; a queued
            // crossing that cannot improve it is never pushed.
            Dictionary<(long From, long To), double> settled = new Dictionary<(long, long), double>();

            List<long> neighbours = new List<long>(8);

            // Candidates on the start polygon need no crossing, so their bound is the larger of
            // their XZ distance and their 3D straight distance.
            if (byPolygon.TryGetValue(startRef, out List<int>? atStart))
                foreach (int candidate in atStart)
                    queue.Enqueue(
                        (candidate, 0, 0, 0, default),
                        Math.Max(Distance(startPoint, candidates[candidate].Point),
                                 candidates[candidate].Straight));

            Neighbours(mesh, startRef, neighbours);

            foreach (long to in neighbours)
            {
                if (!Portal(query, startRef, to, out Segment portal))
                    continue;

                // Reaching a neighbour costs at least the XZ distance from the start point to the
                // shared edge.
                double cost = portal.DistanceTo(startPoint.X, startPoint.Z);

                if (Improves(settled, startRef, to, cost))
                    queue.Enqueue((-1, startRef, to, cost, portal), cost);
            }

            double batchKey = double.PositiveInfinity;
            int expandedAtBatch = 0;

            // Keys come out in ascending order, so the first key that fails the test below ends
            // the whole crawl.
            while (queue.TryDequeue(out var entry, out double key))
            {
                // Never expanded once it cannot beat the best.
                if ((key * FloatShrink) > evaluator.Best + (double)TieSlack)
                    break;

                // Candidates are collected into a batch rather than measured at once. The batch's
                // smallest key is kept so EvaluateTimed can still reject the batch if Best
                // improves first.
                if (entry.Candidate >= 0)
                {
                    if (!evaluator.Done(entry.Candidate) && !batch.Contains(entry.Candidate))
                    {
                        if (batch.Count == 0)
                            expandedAtBatch = expanded;

                        batch.Add(entry.Candidate);
                        batchKey = Math.Min(batchKey, key);
                    }

                    if (batch.Count >= evaluator.Workers)
                        Flush();

                    continue;
                }

                // A crossing is stale if a cheaper cost for the same pair was recorded after it
                // was queued; stale crossings are skipped.
                if (!settled.TryGetValue((entry.From, entry.To), out double cheapest) || entry.GCost > cheapest)
                    continue;

                expanded++;

                // A partial batch is flushed after BatchHold expansions, so its candidates are not
                // held back for too long when few candidates turn up.
                if (batch.Count > 0 && expanded - expandedAtBatch >= BatchHold)
                    Flush();

                long polygonReached = entry.To;

                // A candidate's bound is the cost to the portal entered plus that portal's XZ
                // distance to the candidate point, and never less than its straight distance.
                if (byPolygon.TryGetValue(polygonReached, out List<int>? waiting))
                    foreach (int candidate in waiting)
                        if (!evaluator.Done(candidate))
                            queue.Enqueue(
                                (candidate, 0, 0, 0, default),
                                Math.Max(candidates[candidate].Straight,
                                         entry.GCost + entry.Portal.DistanceTo(
                                             candidates[candidate].Point.X, candidates[candidate].Point.Z)));

                Neighbours(mesh, polygonReached, neighbours);

                foreach (long to in neighbours)
                {
                    // Crossing straight back through the edge just used is skipped.
                    if (to == entry.From)
                        continue;

                    if (!Portal(query, polygonReached, to, out Segment out_))
                        continue;

                    // Crossing cost accumulates edge-to-edge distances. For example, entering at
                    // GCost 4 through a portal lying 2.5 from the next edge gives 6.5; touching or
                    // crossing edges add 0.
                    double cost = entry.GCost + entry.Portal.DistanceTo(out_);

                    if (Improves(settled, polygonReached, to, cost))
                        queue.Enqueue((-1, polygonReached, to, cost, out_), cost);
                }
            }

            // When the queue empties or the loop breaks, any waiting batch is handed over.
            // EvaluateTimed may still reject it by its key.
            Flush();

            return Found(out goalRef, out goalPoint, out counts);

            bool Found(out long found, out RcVec3f foundPoint, out AreaSearchCounts tally)
            {
                double elapsed = Stopwatch.GetElapsedTime(began).TotalMilliseconds;

                tally = new AreaSearchCounts(
                    candidates.Count,
                    evaluator.Evaluated,
                    evaluator.Reachable,
                    evaluator.FindPaths,
                    expanded)
                {
                    GenerateMs = generateMs,
                    EvaluateMs = evaluator.EvaluateMs,
                    FindPathMs = evaluator.FindPathMs,
                    Batches    = evaluator.Batches,
                    BoundMs    = elapsed - generateMs - evaluator.EvaluateMs,
                };

                int chosen = evaluator.BestIndex;

                // BestIndex stays −1 when no measured candidate had a finite length, and the
                // search then reports failure.
                found = chosen < 0 ? 0 : candidates[chosen].Polygon;
                foundPoint = chosen < 0 ? default : candidates[chosen].Point;

                return chosen >= 0;
            }

            static bool Candidate(Evaluator evaluator, List<(long Polygon, RcVec3f Point, float Straight)> candidates, int index)
            {
                // True when the candidate at this index, and so every farther one in sorted order,
                // cannot beat Best.
                return candidates[index].Straight * FloatShrink > evaluator.Best + (double)TieSlack;
            }

            // Resets batchKey to infinity so that the next batch takes the minimum over its own
            // keys only.
            void Flush()
            {
                if (batch.Count > 0)
                {
                    evaluator.Evaluate(batch, batchKey);
                    batch.Clear();
                    batchKey = double.PositiveInfinity;
                }
            }
        }

        // A volume is sampled on a lattice sorted nearest the start first; a circle is sampled
        // in rings around the marker.
        public static IEnumerable<Vector3> AreaSamples(Vector3 start, Vector3 marker, ArrivalArea arrival)
        {
            if (arrival.ExitVolume is ExitVolume volume)
            {
                // Lattice counts aim for about one point every 3 yalms, held between 3 and 48. For
                // example, half-extent 10 gives ceil(6.67) = 7 steps, or 8 points across.
                int rings  = Math.Clamp((int)MathF.Ceiling(volume.HalfExtents.X * 2f / 3f), 3, 48);
                int slices = Math.Clamp((int)MathF.Ceiling(volume.HalfExtents.Z * 2f / 3f), 3, 48);

                List<Vector3> grid = new List<Vector3>((rings + 1) * (slices + 1));

                for (int ring = 0; ring <= rings; ring++)
                for (int slice = 0; slice <= slices; slice++)
                {
                    // Step indices map from −1 to +1 times the half-extent, so both edges of the
                    // volume are sampled.
                    float across = volume.HalfExtents.X * (2f * ring / rings - 1f);
                    float along  = volume.HalfExtents.Z * (2f * slice / slices - 1f);

                    // Each local offset is passed with the marker to volume.World, which produces
                    // the world position.
                    grid.Add(volume.World(new Vector3(across, 0f, along), marker));
                }

                grid.Sort((a, b) => Vector3.DistanceSquared(a, start).CompareTo(Vector3.DistanceSquared(b, start)));
                return grid;
            }

            List<Vector3> samples = new List<Vector3>(24 * 3 + 1);
            // This is the largest float below the radius, so a rim sample is never placed at
            // exactly the radius.
            float reach = MathF.BitDecrement(arrival.Radius);
            // Angle from the marker toward the start, so spoke 0 of each ring faces the character.
            float angle = MathF.Atan2(start.Z - marker.Z, start.X - marker.X);

            // Around the rim from the character's side, then inward to the centre.
            for (int ring = 0; ring < 4; ring++)
            {
                float range = ring switch
                {
                    0 => reach,
                    1 => reach * 0.7f,
                    2 => reach * 0.35f,
                    _ => 0f,
                };

                // Three rings of 24 spokes plus one centre point give 73 samples, matching the
                // list's capacity.
                int spokes = ring == 3 ? 1 : 24;

                for (int spoke = 0; spoke < spokes; spoke++)
                {
                    float at = angle + (2f * MathF.PI) * spoke / spokes;

                    samples.Add(new Vector3(
                        marker.X + range * MathF.Cos(at),
                        marker.Y,
                        marker.Z + range * MathF.Sin(at)));
                }
            }

            return samples;
        }

        private static void Neighbours(DtNavMesh mesh, long polygonRef, List<long> result)
        {
            result.Clear();

            // Walks the polygon's link chain in its tile until the null link. Links with a zero
            // reference are skipped.
            mesh.GetTileAndPolyByRefUnsafe(polygonRef, out DtMeshTile tile, out DtPoly poly);

            int link = poly.firstLink;

            while (link != DtNavMesh.DT_NULL_LINK)
            {
                long to = tile.links[link].refs;

                if (to != 0)
                    result.Add(to);

                link = tile.links[link].next;
            }
        }

        private static bool Portal(ArchivePortalQuery query, long from, long to, out Segment portal)
        {
            DtStatus status = query.Portal(from, to, out RcVec3f a, out RcVec3f b);

            // The portal is projected onto XZ. It is built even when the query fails, but the
            // false return tells callers to ignore it.
            portal = new Segment(a.X, a.Z, b.X, b.Z);

            return status.Succeeded();
        }

        // Records the crossing at `cost` and reports whether the queue should receive it: only
        // a strict improvement is recorded.
        private static bool Improves(Dictionary<(long From, long To), double> settled, long from, long to, double cost)
        {
            // For example, a recorded cost of 5 rejects 5 and 7 but accepts and records 4.
            if (settled.TryGetValue((from, to), out double known) && known <= cost)
                return false;

            settled[(from, to)] = cost;
            return true;
        }

        private static double Distance(RcVec3f a, RcVec3f b)
        {
            // Distance in XZ only, computed in doubles.
            double dx = (double)b.X - a.X;
            double dz = (double)b.Z - a.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // Measures findings in parallel. Choosing stays sequential, in the order the
        // candidates were handed in.
        private sealed class Evaluator
        {
            private readonly ArchivePortalQuery                                  query;
            private readonly IDtQueryFilter                                      filter;
            private readonly long                                                start;
            private readonly RcVec3f                                             point;
            private readonly List<(long Polygon, RcVec3f Point, float Straight)> candidates;
            private readonly int                                                 workers;
            /// <summary>
            /// Per-worker query and buffers, created on first use by that worker and kept for later
            /// batches.
            /// </summary>
            private readonly ArchivePortalQuery[]          queries;
            private readonly long[][]                      polygons;
            private readonly DtStraightPath[][]            straight;
            /// <summary>
            /// Marked when a candidate is first taken from a batch, whether it is measured or
            /// skipped, so it is never taken twice.
            /// </summary>
            private readonly bool[]                        evaluated;
            private readonly float[]                       lengths;
            /// <summary>
            /// Written by workers, each index only by the worker measuring it. It is read after all
            /// workers finish, and then folded into the disconnected set.
            /// </summary>
            private readonly bool[]                        disconnectedAt;
            private readonly HashSet<long>                 disconnected;
            private readonly List<int>                     work;
            /// <summary>
            /// Workers add to this concurrently, so it is changed with Interlocked. evaluateTicks
            /// only changes on the calling thread.
            /// </summary>
            private long findPathTicks;
            private long evaluateTicks;

            public Evaluator(
                ArchivePortalQuery first,
                IDtQueryFilter filter,
                long startRef,
                RcVec3f startPoint,
                List<(long Polygon, RcVec3f Point, float Straight)> candidates,
                int workers)
            {
                this.query  = first;
                this.filter = filter;
                this.start  = startRef;
                this.point  = startPoint;
                this.candidates = candidates;
                this.workers = workers;

                queries     = new ArchivePortalQuery[workers];
                polygons    = new long[workers][];
                straight    = new DtStraightPath[workers][];
                evaluated   = new bool[candidates.Count];
                lengths     = new float[candidates.Count];
                disconnectedAt = new bool[candidates.Count];
                disconnected   = new HashSet<long>();
                work           = new List<int>();

                Best      = float.PositiveInfinity;
                BestIndex = -1;
            }

            public int Workers { get { return this.workers; } }
            public float Best { get; private set; }
            public int BestIndex { get; private set; }
            public int Evaluated { get; private set; }
            public int Reachable { get; private set; }
            public int FindPaths { get; private set; }
            public int Batches { get; private set; }

            /// <summary>
            /// Converts the accumulated tick counts to milliseconds by measuring from timestamp
            /// zero.
            /// </summary>
            public double EvaluateMs => Stopwatch.GetElapsedTime(0, this.evaluateTicks).TotalMilliseconds;
            public double FindPathMs => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref this.findPathTicks)).TotalMilliseconds;

            public bool Done(int index) { return this.evaluated[index]; }

            public void Evaluate(IReadOnlyList<int> batch, double key)
            {
                long began = Stopwatch.GetTimestamp();

                try
                {
                    EvaluateTimed(batch, key);
                }
                finally
                {
                    this.evaluateTicks += Stopwatch.GetTimestamp() - began;
                }
            }

            private void EvaluateTimed(IReadOnlyList<int> batch, double key)
            {
                this.work.Clear();

                // The skip tests use Best as it stood when the batch arrived. A candidate skipped
                // here is still marked evaluated and is never reconsidered.
                foreach (int index in batch)
                {
                    if (this.evaluated[index])
                        continue;

                    this.evaluated[index] = true;

                    if (this.candidates[index].Straight > this.Best + TieSlack)
                        continue;

                    if ((key * FloatShrink) > this.Best + (double)TieSlack)
                        continue;

                    this.Evaluated++;

                    // A polygon once found disconnected from the start skips every later candidate
                    // on it, without a path query.
                    if (this.disconnected.Contains(this.candidates[index].Polygon))
                        continue;

                    this.work.Add(index);
                }

                if (this.work.Count == 0)
                    return;

                this.FindPaths += this.work.Count;
                this.Batches++;

                // A single item, or a single worker, is measured on the calling thread with worker
                // slot 0.
                if (this.work.Count == 1 || this.workers == 1)
                {
                    foreach (int index in this.work)
                        Measure(index, 0);
                }
                else
                {
                    // Each item gets a worker slot below Workers. Measure writes only that item's
                    // own array entries and that slot's buffers.
                    ArchiveTileBuildPool.RunAsync("area search", this.work.Count, this.workers, (item, worker) =>
                    {
                        Measure(this.work[item], worker);
                    }).GetAwaiter().GetResult();
                }

                // Results are merged in batch order after all measurements finish, so Best does
                // not depend on which worker finished first.
                foreach (int index in this.work)
                {
                    if (this.disconnectedAt[index])
                    {
                        this.disconnected.Add(this.candidates[index].Polygon);
                        continue;
                    }

                    float found = this.lengths[index];

                    if (!float.IsFinite(found))
                        continue;

                    this.Reachable++;

                    // Equal lengths go to the smaller candidate index.
                    if (found < this.Best || (found == this.Best && index < this.BestIndex))
                    {
                        this.Best = found;
                        this.BestIndex = index;
                    }
                }
            }

            private void Measure(int index, int worker)
            {
                long began = Stopwatch.GetTimestamp();

                try
                {
                    MeasureTimed(index, worker);
                }
                finally
                {
                    Interlocked.Add(ref this.findPathTicks, Stopwatch.GetTimestamp() - began);
                }
            }

            private void MeasureTimed(int index, int worker)
            {
                // Slot 0 reuses the query passed in; other slots build their own query on the same
                // navigation mesh.
                ref ArchivePortalQuery? reused = ref this.queries[worker];
                ArchivePortalQuery current = reused ?? (reused = worker == 0
                    ? this.query
                    : new ArchivePortalQuery(this.query.GetAttachedNavMesh()));

                long[] corridor = this.polygons[worker] ?? (this.polygons[worker] = new long[PathBuffer]);
                DtStraightPath[] path = this.straight[worker] ?? (this.straight[worker] = new DtStraightPath[PathBuffer]);

                // The length is reset to infinity first, so every early return leaves the
                // candidate unreachable.
                this.lengths[index] = float.PositiveInfinity;

                (long Polygon, RcVec3f Point, float Straight) candidate = this.candidates[index];

                // If the corridor succeeds, fits the buffer, and still ends on another polygon,
                // the candidate's polygon is marked disconnected rather than just unmeasured.
                DtStatus walked = current.FindCorridor(
                    this.start, candidate.Polygon, this.point, candidate.Point,
                    this.filter, corridor, out int polygons, corridor.Length);

                // A complete corridor that ends short of the polygon marks it unreachable.
                if (walked.Succeeded() && polygons > 0 && polygons < corridor.Length && corridor[polygons - 1] != candidate.Polygon)
                {
                    this.disconnectedAt[index] = true;
                    return;
                }

                // Partial, empty, buffer-filling or wrong-ending corridors leave the length
                // infinite without marking the polygon.
                if (!walked.Succeeded() || walked.IsPartial() || polygons == 0 || polygons == corridor.Length || corridor[polygons - 1] != candidate.Polygon)
                    return;

                DtStatus ran = current.FindStraightPath(this.point, candidate.Point, corridor, polygons, path, out int count, path.Length, 0);

                // A filled buffer may have cut the path short, so it is rejected like a missing
                // one.
                if (!ran.Succeeded() || count < 2 || count == path.Length)
                    return;

                float length = 0f;

                // Sums the 3D legs between corners. For example, corners (0,0,0), (3,0,4),
                // (3,0,10) give 5 + 6 = 11.
                for (int corner = 1; corner < count; corner++)
                {
                    RcVec3f a = path[corner - 1].pos;
                    RcVec3f b = path[corner].pos;

                    float dx = b.X - a.X;
                    float dy = b.Y - a.Y;
                    float dz = b.Z - a.Z;

                    length += MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                this.lengths[index] = length;
            }
        }

        /// <summary>
        /// An XZ line segment used for a portal edge; its distances are lower bounds that feed the
        /// crawl's costs.
        /// </summary>
        private readonly record struct Segment(double AX, double AZ, double BX, double BZ)
        {
            /// <summary>
            /// Projects the point onto the segment and clamps to the ends. For segment (0,0)–(10,0)
            /// and point (15,0), t = 1.5 clamps to 1, giving distance 5. A zero-length segment
            /// measures from A.
            /// </summary>
            public double DistanceTo(double x, double z)
            {
                double dx = this.BX - this.AX;
                double dz = this.BZ - this.AZ;

                double length = dx * dx + dz * dz;

                double t = length > 0
                    ? Math.Clamp(((x - this.AX) * dx + (z - this.AZ) * dz) / length, 0, 1)
                    : 0;

                double px = this.AX + t * dx - x;
                double pz = this.AZ + t * dz - z;

                return Math.Sqrt(px * px + pz * pz);
            }

            /// <summary>
            /// A proper crossing gives 0. Otherwise the nearest pair always involves an endpoint,
            /// so the minimum of the four endpoint-to-segment distances is exact.
            /// </summary>
            public double DistanceTo(Segment other)
            {
                if (Crosses(this, other))
                    return 0;

                return Math.Min(
                    Math.Min(DistanceTo(other.AX, other.AZ), DistanceTo(other.BX, other.BZ)),
                    Math.Min(other.DistanceTo(this.AX, this.AZ), other.DistanceTo(this.BX, this.BZ)));
            }

            /// <summary>
            /// Strict signs count only proper crossings; touching or collinear cases fall to the
            /// endpoint distances, which already give 0.
            /// </summary>
            private static bool Crosses(Segment p, Segment q)
            {
                double d1 = Cross(q, p.AX, p.AZ);
                double d2 = Cross(q, p.BX, p.BZ);
                double d3 = Cross(p, q.AX, q.AZ);
                double d4 = Cross(p, q.BX, q.BZ);

                return (d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0)
                    && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0);
            }

            /// <summary>
            /// The sign of this 2D cross product tells which side of s the point lies on, and 0
            /// means it lies on the line.
            /// </summary>
            private static double Cross(Segment s, double x, double z)
            {
                return (s.BX - s.AX) * (z - s.AZ) - (s.BZ - s.AZ) * (x - s.AX);
            }
        }
    }
}
