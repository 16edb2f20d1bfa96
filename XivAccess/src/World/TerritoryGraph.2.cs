/*
 * Start runs Build once on a pool thread, and the Edges getter turns the finished task into a
 * cached edge array and summary, or into an empty array and a failure status if the task threw.
 * Build reads each territory's scene layouts, keeps the zone lines of its planmap, and adds its
 * warps as edges straight away. Only after every row is read does it pair zone lines between
 * territories that both recorded some. Plan takes those edges with a usability mask and searches
 * backwards from one target, after which From and First price journeys from any point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin.Services;
using Lumina.Data;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

// Which territory can be reached from another, and along what: zone lines paired between the planmaps of the two
// territories they join, read from the layers that are not loaded on demand and belong to no festival, and the warps
// read for every territory. The graph is built once off the presentation thread, on its own read of the archive, and
// the build is cancelled when the graph is disposed.
internal sealed class TerritoryGraph : IDisposable
{
    private readonly IArchiveFileSource files;
    private readonly ExcelModule excel;
    private readonly WarpPassages warps;
    private readonly Journal log;
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Null until Start runs; the result is copied into edges and status only when the Edges getter
    /// first finds the task completed.
    /// </summary>
    private Task<(Edge[] Edges, string Status)>? building;
    private string status = "not built";
    private Edge[]? edges;
    public TerritoryGraph(IArchiveFileSource files, ExcelModule excel, WarpPassages warps, Journal log)
    {
        this.files = files;
        this.excel = excel;
        this.warps = warps;
        this.log = log;
    }

    public void Start()
    {
        // A second call keeps the first task, so the graph is built once.
        if (building is not null)
        {
            return;
        }

        var token = cancel.Token;
        // Passing the token to Task.Run as well means a cancellation before the task begins leaves
        // it cancelled without Build running.
        building = Task.Run(() => Build(token), token);
    }

    public IReadOnlyList<Edge> Edges
    {
        get
        {
            // Until the task completes, or if Start was never called, edges is still null and that
            // null is what the getter returns.
            if (edges is null && building is { IsCompleted: true } task)
            {
                try
                {
                    (edges, status) = task.GetAwaiter().GetResult();
                }
                catch (Exception exception)
                {
                    edges = Array.Empty<Edge>();
                    status = $"build failed ({exception.GetType().Name}: {exception.Message})";
                    log?.Line($"[territory graph] {status}");
                }
            }

            return edges!;
        }
    }

    public bool IsBuilding
    {
        get
        {
            return building is { IsCompleted: false };
        }
    }

    public string Status
    {
        get
        {
            // The status field changes only inside the Edges getter, so after the build ends this
            // reads "not built" until Edges has been read once.
            return IsBuilding ? "building" : status;
        }
    }

    public void Dispose()
    {
        // The task is not awaited; Build stops at its next cancellation check or await.
        cancel.Cancel();
        cancel.Dispose();
    }

    private async Task<(Edge[] Edges, string Status)> Build(CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        var lines = new Dictionary<uint, List<ZoneTransitionMap.ZoneLine>>();
        var result = new List<Edge>();
        var scenes = 0;
        var failed = 0;
        var warpFailures = 0;
        foreach (var row in excel.GetSheet<TerritoryType>())
        {
            cancellation.ThrowIfCancellationRequested();
            var bg = row.Bg.ExtractText();
            // A Bg of "a/b/level/c" yields the folder "bg/a/b" below; rows without "/level/" have
            // no scene and are skipped with no warps read.
            var level = bg.IndexOf("/level/", StringComparison.Ordinal);
            if (level < 0)
            {
                continue;
            }

            var planmap = ZoneTransitionMap.TryPlanmapPath(bg, out var path) ? path : null;
            ArchiveLayouts layouts;
            try
            {
                layouts = await ArchiveCorridorPlanner.ReadLayouts(files, "bg/" + bg.Substring(0, level), ArchiveLayoutState.Predicted(row.RowId), cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                failed += 1;
                continue;
            }

            // An unreadable scene also skips the row's warps.
            if (layouts.Failure.Length > 0)
            {
                failed += 1;
                continue;
            }

            scenes += 1;
            foreach (var file in layouts.Files)
            {
                if (file.Path == planmap)
                {
                    // A territory with no file matching its planmap path gets no entry here, so
                    // none of its zone lines can be paired later.
                    lines[row.RowId] = ZoneTransitionMap.ZoneLines(file.Layout, layer => file.Loads[layer] == 0 && file.Layout.Layers[layer].FestivalID == 0);
                }
            }

            var (passages, warpStatus) = await warps.ReadAsync(row.RowId, null, cancellation).ConfigureAwait(false);
            // Failure is recognised by the status prefix; whatever passages came back are still
            // used.
            if (warpStatus.StartsWith("warp passages could not be read", StringComparison.Ordinal))
            {
                warpFailures += 1;
            }

            foreach (var passage in passages)
            {
                if (passage.DestinationTerritory != row.RowId)
                {
                    // Warps back into the same territory are dropped, and a missing landing
                    // becomes NaN, which Cost.Leg counts as an unknown leg.
                    result.Add(new Edge(row.RowId, passage.DestinationTerritory, passage.SourcePoint, passage.LandingPoint ?? new Vector3(float.NaN), passage));
                }
            }
        }

        // Every warp edge is added before any zone-line edge, so the first warpCount entries are
        // warps, which the summary relies on.
        var warpCount = result.Count;
        foreach (var (from, own) in lines)
        {
            // Distinct pairs each neighbour once from this side; the reverse direction is produced
            // when the neighbour's own lines come round as from.
            foreach (var to in own.Select(line => line.Target).Distinct())
            {
                if (to != from && lines.TryGetValue(to, out var theirs))
                {
                    foreach (var passage in ZoneTransitionMap.PairLines(own, theirs, from, to))
                    {
                        result.Add(new Edge(from, to, passage.SourcePoint, passage.ArrivalPoint, null));
                    }
                }
            }
        }

        // Counts territories with at least one edge leaving them.
        var territories = result.Select(edge => edge.From).Distinct().Count();
        var summary = $"{result.Count - warpCount} zone-line and {warpCount} warp passages between territories, "
            + $"from {territories} territories; {scenes} scenes read, {failed} unreadable, warps unreadable in {warpFailures}; built in {clock.ElapsedMilliseconds} ms";
        log?.Line($"[territory graph] {summary}");
        return (result.ToArray(), summary);
    }

    // One passage between two territories. Warp is absent on a zone line, which is how the walk tells them apart.
    internal readonly record struct Edge(
        uint From,
        uint To,
        Vector3 Source,
        Vector3 Arrival,
        WarpPassage? Warp);

    // A journey scored so that one boundary crossed outranks any length walked. A leg's distance is measured in plan
    // between two points of one territory; a leg from or to a point that is not known, such as a landing nothing
    // recorded, is counted in Unknown rather than measured, and ranks behind every measured one with as many crossings.
    internal readonly record struct Cost(int Crossings, int Unknown, float Distance) : IComparable<Cost>
    {
        public static readonly Cost Crossing = new(1, 0, 0f);
        public static Cost Leg(Vector3 from, Vector3 to)
        {
            // Distance in plan ignores height: from (0,0,0) to (3,10,4) is 5. Any NaN coordinate
            // makes it non-finite, so the leg becomes one unknown.
            var distance = new Vector2(to.X - from.X, to.Z - from.Z).Length();
            return float.IsFinite(distance) ? new(0, 0, distance) : new(0, 1, 0);
        }

        public static Cost operator +(Cost a, Cost b) => new(a.Crossings + b.Crossings, a.Unknown + b.Unknown, a.Distance + b.Distance);
        /// <summary>
        /// Compared field by field: (1 crossing, 1 unknown, 0) ranks behind (1, 0, 900), and both
        /// behind (2, 0, 0).
        /// </summary>
        public int CompareTo(Cost other) => Crossings == other.Crossings ? Unknown == other.Unknown ? Distance.CompareTo(other.Distance) : Unknown.CompareTo(other.Unknown) : Crossings.CompareTo(other.Crossings);
        public override string ToString() => $"{Crossings} crossings, {Distance:F0} yalms{(Unknown == 0 ? string.Empty : $" and {Unknown} legs from an unknown landing")}";
    }

    // The lowest cost to the target from every territory some usable edge reaches, and from those, the edge to leave
    // by. One search runs backwards over the dense graph rather than one per territory queried.
    internal sealed class Plan
    {
        private readonly IReadOnlyList<Edge> edges;
        private readonly bool[] usable;
        /// <summary>
        /// Indexed by edge, toGo holds the cost from that edge's source point to the destination
        /// when leaving by it, or null if the target cannot be reached that way; next holds the
        /// edge taken after it, -1 when it arrives at the target or was never reached.
        /// </summary>
        private readonly Cost?[] toGo;
        private readonly int[] next;
        private readonly uint target;
        private readonly Vector3 destination;
        public Plan(IReadOnlyList<Edge> edges, bool[] usable, uint target, Vector3 destination)
        {
            this.edges = edges;
            this.usable = usable;
            this.target = target;
            this.destination = destination;
            toGo = new Cost?[edges.Count];
            next = new int[edges.Count];
            Array.Fill(next, -1);
            var arriving = new Dictionary<uint, List<int>>();
            for (var i = 0; i < edges.Count; i += 1)
            {
                if (!usable[i])
                {
                    continue;
                }

                var edge = edges[i];
                // Edges leaving the target are not indexed, so no route passes through the target
                // and out again.
                if (edge.From != target)
                {
                    if (!arriving.TryGetValue(edge.To, out var list))
                    {
                        arriving[edge.To] = list = new();
                    }

                    list.Add(i);
                }
            }

            var heap = new PriorityQueue<int, Cost>();
            // Seeds are the edges arriving at the target, priced as one crossing plus the walk
            // from their landing to the destination; their next stays -1.
            if (arriving.TryGetValue(target, out var last))
            {
                foreach (var index in last)
                {
                    toGo[index] = Cost.Crossing + Cost.Leg(edges[index].Arrival, destination);
                    heap.Enqueue(index, toGo[index]!.Value);
                }
            }

            var done = new bool[edges.Count];
            while (heap.TryDequeue(out var index, out var cost))
            {
                // A cheaper entry for an edge may already have been taken, so later, costlier
                // entries for it are skipped.
                if (done[index])
                {
                    continue;
                }

                done[index] = true;
                // Edges arriving in this edge's source territory are the ones that can come just
                // before it.
                var into = edges[index].From;
                if (!arriving.TryGetValue(into, out var others))
                {
                    continue;
                }

                foreach (var other in others)
                {
                    // Edges into the target already hold their final seed cost and are not priced
                    // again as a middle step.
                    if (done[other] || edges[other].To == target)
                    {
                        continue;
                    }

                    // Crossing by other, walking in this territory from its landing to this edge's
                    // source, then this edge's cost: with a 40 yalm walk and a cost of (1, 0, 60)
                    // here, other costs (2, 0, 100).
                    var through = Cost.Crossing + Cost.Leg(edges[other].Arrival, edges[index].Source) + cost;
                    // Only a strictly cheaper cost replaces the stored one, so on a tie the first
                    // found successor stays in next.
                    if (toGo[other] is { } better && better.CompareTo(through) <= 0)
                    {
                        continue;
                    }

                    toGo[other] = through;
                    next[other] = index;
                    heap.Enqueue(other, through);
                }
            }
        }

        public Cost? From(uint territory, Vector3 point)
        {
            if (territory == target)
            {
                // Within the target no edge is needed, only the walk to the destination.
                return Cost.Leg(point, destination);
            }

            Cost? best = null;
            for (var i = 0; i < edges.Count; i += 1)
            {
                if (edges[i].From == territory && toGo[i] is { } rest)
                {
                    // An unknown starting point adds one unknown leg on top of the edge's own
                    // cost.
                    var through = Cost.Leg(point, edges[i].Source) + rest;
                    if (best is not { } b || through.CompareTo(b) < 0)
                    {
                        best = through;
                    }
                }
            }

            return best;
        }

        // The first journey out from the territory and where it lands, priced from the point the player is at. Null
        // where no edge out of it leads on to the target.
        public (uint To, Cost Cost, string Via)? First(uint here, Vector3 player)
        {
            var best = -1;
            Cost cost = default;
            for (var i = 0; i < edges.Count; i += 1)
            {
                var edge = edges[i];
                if (edge.From == here && toGo[i] is { } rest)
                {
                    var through = Cost.Leg(player, edge.Source) + rest;
                    // On equal cost the earliest edge in the list is kept.
                    if (best < 0 || through.CompareTo(cost) < 0)
                    {
                        cost = through;
                        best = i;
                    }
                }
            }

            if (best < 0)
            {
                return null;
            }

            var via = new List<string>();
            // Follows next until -1, naming each territory reached and whether by zone line or by
            // which warp row, e.g. "5 by zone line, then 9 by warp 3".
            for (var index = best; index >= 0; index = next[index])
            {
                via.Add($"{edges[index].To} by {(edges[index].Warp is { } warp ? $"warp {warp.WarpRow}" : "zone line")}");
            }

            return (edges[best].To, cost, string.Join(", then ", via));
        }
    }
}
