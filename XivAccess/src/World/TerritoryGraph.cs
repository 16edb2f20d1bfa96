using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// One archive-truth copy of every warp passage and cross-territory zone line in the
/// game, built once in the background and then read as an ordinary data structure.
///
/// The walk is archive-wide, not local: every territory in the sheet is read, and each
/// read independently resolves its predicted scene and reads its own warp file and its
/// own planmap. A territory with no scene, or with an unreadable one, contributes
/// nothing and is only counted. Nothing here asks which territory the player happens
/// to be standing in.
/// </summary>
internal sealed class TerritoryGraph : IDisposable
{
    private readonly IArchiveFileSource files;
    private readonly ExcelModule excel;
    private readonly WarpPassages warps;
    private readonly Journal? log;
    private readonly CancellationTokenSource cancel = new();

    private Task<(Edge[] Edges, string Status)>? building;
    private Edge[]? edges;
    private string status = "not built";

    public TerritoryGraph(IArchiveFileSource files, ExcelModule excel, WarpPassages warps, Journal? log)
    {
        this.files = files;
        this.excel = excel;
        this.warps = warps;
        this.log = log;
    }

    /// <summary>
    /// Starts the build on a worker. Idempotent; the build is never rerun once it has
    /// been started.
    /// </summary>
    public void Start()
    {
        if (building != null) return;
        var token = cancel.Token;
        // A token cancelled before the worker starts stops the task without running Build.
        building = Task.Run(() => Build(token), token);
    }

    /// <summary>
    /// Every known passage, if the build has finished. Once set, it never changes.
    /// </summary>
    public IReadOnlyList<Edge>? Edges
    {
        get
        {
            if (edges != null) return edges;
            var task = building;
            // Only a completed task is read, so GetResult never blocks the caller.
            if (task is { IsCompleted: true })
            {
                try
                {
                    (edges, status) = task.GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // A failed or cancelled build is stored as an empty array, so Edges stops
                    // being null and the failure is logged only once.
                    edges = [];
                    status = $"build failed ({ex.GetType().Name}: {ex.Message})";
                    log?.Line($"[territory graph] {status}");
                }
            }
            return edges;
        }
    }

    public bool IsBuilding => building is { IsCompleted: false };
    /// <summary>
    /// Once building ends, the stored status only changes when Edges is first read.
    /// </summary>
    public string Status => IsBuilding ? "building" : status;

    public void Dispose()
    {
        // The build stops at its next check; reading Edges afterwards records a failed status.
        cancel.Cancel();
        cancel.Dispose();
    }

    private async Task<(Edge[] Edges, string Status)> Build(CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        var lines = new Dictionary<uint, List<ZoneTransitionMap.ZoneLine>>();
        var popRanges = new Dictionary<uint, Dictionary<uint, List<(Vector3 Standing, LayerLoad Load)>>>();
        var result = new List<Edge>();
        var scenes = 0;
        var failed = 0;
        var warpFailures = 0;

        foreach (var row in excel.GetSheet<TerritoryType>())
        {
            cancellation.ThrowIfCancellationRequested();
            var bg = row.Bg.ExtractText();
            var level = bg.IndexOf("/level/", StringComparison.Ordinal);
            // A Bg without "/level/" is skipped without being counted. For x/y/level/z the scene
            // root read is bg/x/y.
            if (level < 0) continue;
            var planmap = ZoneTransitionMap.TryPlanmapPath(bg, out var generic) ? generic : null;

            ArchiveLayouts layouts;
            try
            {
                layouts = await ArchiveCorridorPlanner.ReadLayouts(
                    files, "bg/" + bg[..level], ArchiveLayoutState.Predicted(row.RowId), cancellation)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                continue;
            }
            // A scene with any failed layout file is counted as unreadable and never partly used.
            if (layouts.Failure.Length > 0)
            {
                failed++;
                continue;
            }
            scenes++;

            foreach (var file in layouts.Files)
                if (file.Path == planmap)
                    lines[row.RowId] = ZoneTransitionMap.ZoneLines(file.Layout, layer =>
                        file.Loads[layer] == LayerLoad.Loaded && file.Layout.Layers[layer].FestivalID == 0);
            popRanges[row.RowId] = WarpPassages.PopRanges(layouts, null);

            var (passages, note) = await warps.ReadAsync(row.RowId, cancellation: cancellation).ConfigureAwait(false);
            // A failed warp read is only counted; the territory keeps its zone lines.
            if (note.StartsWith("warp passages could not be read", StringComparison.Ordinal)) warpFailures++;
            // Warps into their own territory are dropped, so every edge crosses territories. A
            // missing landing becomes NaN, which Cost.Leg counts as an unknown leg instead of a
            // distance.
            foreach (var passage in passages)
                if (passage.DestinationTerritory != row.RowId)
                    result.Add(new(row.RowId, passage.DestinationTerritory,
                        passage.SourcePoint, passage.LandingPoint ?? new(float.NaN), passage));
        }

        // Recorded before zone lines are appended, so the summary can split the two counts.
        var warpEdges = result.Count;
        foreach (var (source, originLines) in lines)
            foreach (var target in originLines.Select(line => line.Target).Distinct())
            {
                // A line back into its own territory, or into one whose planmap gave no lines,
                // pairs with nothing.
                var paired = target == source || !lines.TryGetValue(target, out var theirs)
                    ? [] : ZoneTransitionMap.PairLines(originLines, theirs, source, target);
                var sheet = excel.GetSheet<TerritoryType>();
                ZoneTransitionMap.Passage[] arrivals =
                    popRanges.TryGetValue(target, out var ranges)
                    && sheet.GetRowOrDefault(source) is { } from && sheet.GetRowOrDefault(target) is { } to
                    && ZoneTransitionMap.LandedRefusal(from, to) is null
                    ? ZoneTransitionMap.LandedLines(originLines, source, target, ranges) : [];
                // A paired line takes the landed arrival point for the same source instance when
                // one resolved to a real territory.
                foreach (var passage in paired)
                    result.Add(new(source, target, passage.SourcePoint,
                        arrivals.FirstOrDefault(line => line.SourceInstance == passage.SourceInstance) is { DestinationTerritory: not 0 } landed
                            ? landed.ArrivalPoint : passage.ArrivalPoint, null));
                // Landed lines with no paired counterpart are added too, so each source instance
                // gives one edge per target.
                foreach (var passage in arrivals.Where(line => !paired.Any(p => p.SourceInstance == line.SourceInstance)))
                    result.Add(new(source, target, passage.SourcePoint, passage.ArrivalPoint, null));
            }
        var territories = result.Select(edge => edge.From).Distinct().Count();
        var summary = $"{result.Count - warpEdges} zone-line and {warpEdges} warp passages between territories, " +
            $"from {territories} territories; {scenes} scenes read, {failed} unreadable, warps unreadable in {warpFailures}; built in {clock.ElapsedMilliseconds} ms";
        log?.Debug($"[territory graph] {summary}");
        return (result.ToArray(), summary);
    }

    /// <summary>
    /// One directed territory crossing. Warp edges carry their passage; zone-line edges
    /// carry a null <see cref="Warp"/>.
    /// </summary>
    internal readonly record struct Edge(uint From, uint To, Vector3 Source, Vector3 Arrival,
        WarpPassage? Warp);

    /// <summary>
    /// A route cost that can be compared, and that never quietly pretends a warp's
    /// landing was reachable: legs from an unknown landing are counted separately
    /// rather than measured.
    /// </summary>
    internal readonly record struct Cost(int Crossings, int Unknown, float Distance) : IComparable<Cost>
    {
        public static readonly Cost Crossing = new(1, 0, 0);

        public static Cost Leg(Vector3 from, Vector3 to)
        {
            // Height is ignored. For example, (0,5,0) to (3,100,4) is 5 yalms.
            var distance = new Vector2(to.X - from.X, to.Z - from.Z).Length();
            // A NaN endpoint gives one unknown leg and no distance.
            return float.IsFinite(distance) ? new(0, 0, distance) : new(0, 1, 0);
        }

        public static Cost operator +(Cost a, Cost b) =>
            new(a.Crossings + b.Crossings, a.Unknown + b.Unknown, a.Distance + b.Distance);

        // fewer crossings always win, then fewer unknown legs, and distance only separates
        // candidates with the same amount of mystery.
        public int CompareTo(Cost other) =>
            Crossings != other.Crossings ? Crossings.CompareTo(other.Crossings)
            : Unknown != other.Unknown ? Unknown.CompareTo(other.Unknown)
            : Distance.CompareTo(other.Distance);

        public override string ToString() =>
            $"{Crossings} crossings, {Distance:F0} yalms" +
            (Unknown == 0 ? string.Empty : $" and {Unknown} legs from an unknown landing");
    }

    /// <summary>
    /// Least cost from every usable edge to the chosen territory, precomputed by running
    /// Dijkstra from the target over reversed edges, once, when the user commits to a
    /// destination: every query afterwards is a scan against this table, never another
    /// search.
    ///
    /// Built from plain edges with no pathing in sight, so a warp's landing point is
    /// only ever as reachable as the mesh says it is, which the caller finds out
    /// separately.
    /// </summary>
    internal sealed class Plan
    {
        private readonly IReadOnlyList<Edge> edges;
        private readonly bool[] usable;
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

            // Nodes are edges, not territories, so the walk between one crossing's arrival and the
            // next one's source is priced. Edges leaving the target are left out, since a route
            // ends on entering it.
            var incoming = new Dictionary<uint, List<int>>();
            for (var i = 0; i < edges.Count; i++)
                if (usable[i] && edges[i].From != target)
                {
                    if (!incoming.TryGetValue(edges[i].To, out var list))
                        incoming[edges[i].To] = list = new List<int>();
                    list.Add(i);
                }

            var queue = new PriorityQueue<int, Cost>();
            if (incoming.TryGetValue(target, out var inbound))
                foreach (var i in inbound)
                {
                    // Seeds keep next at -1, which ends the label chain in First.
                    toGo[i] = Cost.Crossing + Cost.Leg(edges[i].Arrival, destination);
                    queue.Enqueue(i, toGo[i]!.Value);
                }

            var done = new bool[edges.Count];
            while (queue.TryDequeue(out var check, out var given))
            {
                // PriorityQueue has no decrease-key, so an edge may be queued more than once; only
                // its first, cheapest dequeue counts.
                if (done[check]) continue;
                done[check] = true;
                var standing = edges[check].Source;
                if (!incoming.TryGetValue(edges[check].From, out var earlier)) continue;
                foreach (var i in earlier)
                {
                    if (done[i] || edges[i].To == target) continue;
                    // Relaxing backwards: taking edge i means crossing it, walking from its
                    // arrival to the source of edge check, then paying what check still costs.
                    // Edges into the target are skipped here because their seeded cost is already
                    // final.
                    var candidate = Cost.Crossing + Cost.Leg(edges[i].Arrival, standing) + given;
                    // On an equal cost the edge found first keeps its successor.
                    if (toGo[i] is { } existing && existing.CompareTo(candidate) <= 0) continue;
                    toGo[i] = candidate;
                    next[i] = check;
                    queue.Enqueue(i, candidate);
                }
            }
        }

        /// <summary>
        /// The cheapest known chain from a point in the given territory, measuring the
        /// walk to each crossing's own source point. Null when no known chain starts in
        /// that territory.
        /// </summary>
        public Cost? From(uint territory, Vector3 point)
        {
            if (territory == target) return Cost.Leg(point, destination);
            Cost? best = null;
            for (var i = 0; i < edges.Count; i++)
            {
                if (edges[i].From != territory || toGo[i] is not { } rest) continue;
                var candidate = Cost.Leg(point, edges[i].Source) + rest;
                // On a tie the earlier edge is kept.
                if (best.HasValue && candidate.CompareTo(best.Value) >= 0) continue;
                best = candidate;
            }
            return best;
        }

        /// <summary>
        /// Which crossing to take first, with the whole chain of labels behind it so
        /// the reader hears every hop rather than only the next one.
        /// </summary>
        public (uint Next, Cost Cost, string Description)? First(uint here, Vector3 player)
        {
            var chosen = -1;
            var total = default(Cost);
            for (var i = 0; i < edges.Count; i++)
            {
                if (edges[i].From != here || toGo[i] is not { } rest) continue;
                var candidate = Cost.Leg(player, edges[i].Source) + rest;
                if (chosen >= 0 && candidate.CompareTo(total) >= 0) continue;
                chosen = i;
                total = candidate;
            }
            // Unlike From, standing in the target gives null, because edges leaving it never get a
            // cost.
            if (chosen < 0) return null;

            var labels = new List<string>();
            for (var i = chosen; i >= 0; i = next[i])
                labels.Add($"{edges[i].To} by {edges[i].Warp?.Label ?? "zone line"}");
            return (edges[chosen].To, total, string.Join(", then ", labels));
        }
    }
}
