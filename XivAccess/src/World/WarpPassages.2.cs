using System.Globalization;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using Lumina.Data;
using Lumina.Data.Parsing.Layer;
using Lumina.Data.Parsing.Layer.LayerCommon;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>Warp passages from a territory's event NPCs and event objects to the landings in their destinations.</summary>
internal sealed class WarpPassages
{
    private readonly IArchiveFileSource files;
    private readonly Lumina.Excel.ExcelModule excel;
    private readonly Journal? log;
    private readonly Lazy<Index> index;

    const uint WarpHandlerType = 2;

    internal const string ReadFailure = "warp passages could not be read";

    public WarpPassages(IDataManager data, Journal? log)
        : this(new DalamudArchiveFileSource(data), data.Excel, log)
    {
    }

    internal WarpPassages(IArchiveFileSource files, Lumina.Excel.ExcelModule excel, Journal? log)
    {
        this.files = files;
        this.excel = excel;
        this.log = log;
        // The index is built at most once, even when reads run at the same time. BuildIndex
        // catches its own failure, so a failed build is cached too and returned on every later
        // read.
        this.index = new(this.BuildIndex, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The index's report: how many Warp rows there are, which were left out and why, and how each is best held.</summary>
    public string IndexStatus => this.index.Value.Status;

    /// <summary>The reachable entrances of the source territory, each with where its destination's scene places its landing, or the reason it could not be read.</summary>
    public Task<(WarpPassage[] Passages, string Status)> ReadAsync(uint sourceTerritory, ArchiveLayoutState? sourceLayout = null, CancellationToken cancellation = default) => Task.Run(() => this.Read(sourceTerritory, sourceLayout, cancellation), cancellation);

    private async Task<(WarpPassage[] Passages, string Status)> Read(uint sourceTerritory, ArchiveLayoutState? sourceLayout, CancellationToken cancellation)
    {
        try
        {
            var (passages, status) = await this.Collect(sourceTerritory, sourceLayout, cancellation).ConfigureAwait(false);
            this.log?.Debug($"[warp passages] territory {sourceTerritory}: {status}");
            return (passages, status);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The failure is logged and also returned as the status.
            var failure = $"{ReadFailure} ({error.GetType().Name}: {error.Message})";
            this.log?.Line($"[warp passages] territory {sourceTerritory}: {failure}");
            return ([], failure);
        }
    }

    /// <summary>A PopRange on a loaded layer of the destination is placed where it sits; one that is absent, unread, only on layers that are not loaded, or at more than one position gives no landing.</summary>
    private static Vector3? Landing(WarpRow row, Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>? found, SortedDictionary<string, int> counts)
    {
        // The checks run in a fixed order, and each miss counts exactly one reason, so the landing
        // counts add up to the number of passages.
        if (row.PopRange == 0)
        {
            Count(counts, "Warp names no PopRange");
            return null;
        }

        // The destination's scene could not be read.
        if (found is null)
        {
            Count(counts, "destination layouts unread");
            return null;
        }

        if (!found.TryGetValue(row.PopRange, out var places))
        {
            Count(counts, "PopRange not in the destination scene");
            return null;
        }

        // One PopRange may turn up at more than one position; picking either would be a guess.
        var positions = places.Where(place => place.Load == LayerLoad.Loaded).Select(place => place.Position).Distinct().ToArray();
        if (positions.Length == 0)
        {
            Count(counts, "PopRange only in layers not created for the destination's layout");
            return null;
        }

        if (positions.Length > 1)
        {
            Count(counts, "PopRange placed at more than one position");
            return null;
        }

        Count(counts, "found");
        return positions[0];
    }

    /// <summary>The placements of each asked-for PopRange across the layers, with the load state of the layer each sits on. The same id may occur more than once.</summary>
    private static Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>> PopRanges(ArchiveLayouts layouts, HashSet<uint> wanted)
    {
        var found = new Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>();
        foreach (var file in layouts.Files)
        {
            for (var index = 0; index < file.Layout.Layers.Length; index++)
            {
                foreach (var place in file.Layout.Layers[index].InstanceObjects)
                {
                    if (place.AssetType is not LayerEntryType.PopRange || !wanted.Contains(place.InstanceId))
                    {
                        continue;
                    }

                    var at = Position(place.Transform.Translation);
                    // A placement with a NaN or infinite coordinate is dropped before it can be
                    // counted as a position.
                    if (!float.IsFinite(at.X) || !float.IsFinite(at.Y) || !float.IsFinite(at.Z))
                    {
                        continue;
                    }

                    if (!found.TryGetValue(place.InstanceId, out var places))
                    {
                        found[place.InstanceId] = places = [];
                    }

                    // Loads runs parallel to the layers, so the same index gives this layer's load
                    // state.
                    places.Add((at, file.Loads[index]));
                }
            }
        }

        return found;
    }

    /// <summary>The territory's layouts under the given state, with why there are none.</summary>
    private async Task<(ArchiveLayouts? Layouts, string Failure)> Layouts(uint territory, ArchiveLayoutState state, CancellationToken cancellation)
    {
        var type = this.excel.GetSheet<Lumina.Excel.Sheets.TerritoryType>().GetRowOrDefault(territory);
        if (type?.Bg is not { } bg)
        {
            return (null, "no TerritoryType row");
        }

        var text = bg.ExtractText();
        if (!TryRoot(text, out var root))
        {
            return (null, $"Bg '{text}' is not one root followed by /level/<root-name>");
        }

        ArchiveLayouts layouts;
        try
        {
            layouts = await ArchiveCorridorPlanner.ReadLayouts(this.files, root, state, cancellation).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            return (null, $"layouts of {root} could not be read: {error.Message}");
        }

        // A non-empty Failure means the read produced no usable layouts, so only the reason is
        // returned.
        return layouts.Failure.Length > 0 ? ((ArchiveLayouts?)null, layouts.Failure) : (layouts, string.Empty);
    }

    private static bool TryRoot(string bg, out string root)
    {
        root = string.Empty;
        var split = bg.IndexOf("/level/", StringComparison.Ordinal);
        // The Bg text must contain exactly one "/level/", and not at its start. It also must not
        // contain "..", which would climb directories, or a backslash.
        if (split <= 0 || split != bg.LastIndexOf("/level/", StringComparison.Ordinal) || bg.Contains("..", StringComparison.Ordinal) || bg.Contains('\\'))
        {
            return false;
        }

        var map = bg[..split];
        var level = bg[(split + "/level/".Length)..];
        // The part after "/level/" must repeat the last segment of the path before it; for example
        // "a/b/c/level/c" gives the root "bg/a/b/c".
        if (level.Length == 0 || level != map[(map.LastIndexOf('/') + 1)..])
        {
            return false;
        }

        root = "bg/" + map;
        return true;
    }

    /// <summary>Why a placement on a layer that is not loaded is left out.</summary>
    private static string LayerReason(ArchiveLayer layer, LayerLoad load, bool predicted)
    {
        // When several markers are set, the first in this order names the layer: festival, housing
        // variant, +0x1C, and then the general filter.
        var name = layer.FestivalId != 0 ? "festival layer" : layer.Variant != 0 ? "housing-variant layer" : layer.Byte1C != 0 ? "layer with +0x1C set" : "layer filtered for another territory or content";
        // Unknown load state means the creation of the layer could not be decided, which is
        // different from a layer known not to be created.
        return load == LayerLoad.Unknown ? name + ", creation unknown" : name + ", not created under the " + (predicted ? "predicted" : "live") + " layout";
    }

    /// <summary>The WarpLogic rows taken to share the default warp gate: 1, 14 and 15.</summary>
    private static bool SharesDefaultGate(uint logic) => logic is 1 or 14 or 15;

    private Index BuildIndex()
    {
        try
        {
            // A row is an entrance only if its id is a Warp event id, its WarpLogic shares the default gate, and it names a destination. A rejected row is kept with its reason so the index's report says what it left out.
            var rows = new Dictionary<uint, WarpRow>();
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in this.excel.GetSheet<Lumina.Excel.Sheets.Warp>()!)
            {
                var logic = row.WarpLogic.RowId;
                // The high 16 bits of the row id must equal WarpHandlerType; for example 0x20005
                // >> 16 is 2, so that row passes this check. Rejected rows are still stored, so
                // later lookups by warp id always find a row.
                var excluded = row.RowId >> 16 != WarpHandlerType ? "row id is not a Warp event id"
                    : logic == 0 ? "WarpLogic 0, never offered"
                    : !SharesDefaultGate(logic) ? "WarpLogic with its own script (XA-017)"
                    : row.TerritoryType.RowId == 0 ? "no destination territory"
                    : null;
                rows[row.RowId] = new(row.WarpCondition.RowId, row.TerritoryType.RowId, row.PopRange.RowId, excluded);
                Count(counts, excluded ?? "in scope");
            }

            // Every warp first holds itself directly; the handlers that reach it are added below.
            var reach = new Dictionary<uint, List<Holding>>();
            foreach (var warp in rows.Keys)
            {
                // An ArrayHandler of 0 marks a holding as direct, with no handler in between.
                reach[warp] = [new(warp, 0, null)];
            }

            var handlers = new List<(uint Row, string Kind, uint[] Targets)>();
            foreach (var handler in this.excel.GetSheet<Lumina.Excel.Sheets.ArrayEventHandler>()!)
            {
                handlers.Add((handler.RowId, "ArrayEventHandler", handler.Data.Select(entry => entry.RowId).ToArray()));
            }

            foreach (var handler in this.excel.GetSheet<Lumina.Excel.Sheets.TopicSelect>()!)
            {
                handlers.Add((handler.RowId, "TopicSelect", handler.Shop.Select(entry => entry.RowId).ToArray()));
            }

            foreach (var handler in this.excel.GetSheet<Lumina.Excel.Sheets.PreHandler>()!)
            {
                handlers.Add((handler.RowId, "PreHandler", [handler.Target.RowId]));
            }

            // Nested handlers pass what reaches them to the handler above, for at most three passes or until nothing changes.
            for (var pass = 0; pass < 3; pass++)
            {
                var grew = false;
                foreach (var (row, kind, targets) in handlers)
                {
                    foreach (var target in targets)
                    {
                        // Targets that are zero, that point back at the handler itself, or that
                        // reach nothing are skipped, so a handler never feeds itself.
                        if (target == 0 || target == row || !reach.TryGetValue(target, out var below))
                        {
                            continue;
                        }

                        if (!reach.TryGetValue(row, out var up))
                        {
                            reach[row] = up = [];
                        }

                        foreach (var holding in below.ToArray())
                        {
                            // A holding whose warp is not this target itself arrived through
                            // another handler, so it is marked nested. An ArrayEventHandler
                            // directly over the warp records itself as the ArrayHandler. Any other
                            // kind directly over the warp is kept, but marked with its kind as the
                            // reason.
                            var rebuilt = target != holding.Warp ? holding with { ArrayHandler = 0, Excluded = "held through nested event handlers" }
                                : kind == "ArrayEventHandler" ? holding with { ArrayHandler = row, Excluded = null }
                                : holding with { ArrayHandler = 0, Excluded = "held through " + kind };
                            grew |= Keep(up, rebuilt);
                        }
                    }
                }

                if (!grew)
                {
                    break;
                }
            }

            // What each event NPC and event object reaches, keyed by kind and base id, and the best way each warp is held anywhere.
            var holdings = new Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>>();
            var best = new Dictionary<uint, Holding>();
            // Holdings are keyed by kind as well as base id, because an event NPC and an event
            // object can share a base id.
            void Hold(ObjectKind kind, uint baseId, uint handler)
            {
                // A handler that reaches no warp adds nothing.
                if (handler == 0 || !reach.TryGetValue(handler, out var reaching))
                {
                    return;
                }

                if (!holdings.TryGetValue((kind, baseId), out var add))
                {
                    holdings[(kind, baseId)] = add = [];
                }

                foreach (var holding in reaching)
                {
                    Keep(add, holding);
                    // best keeps the single highest-ranked holding of each warp over every
                    // ENpcBase and EObj row. It serves only the index report, not passage
                    // collection.
                    if (!best.TryGetValue(holding.Warp, out var kept) || Rank(holding) < Rank(kept))
                    {
                        best[holding.Warp] = holding;
                    }
                }
            }

            foreach (var npc in this.excel.GetSheet<Lumina.Excel.Sheets.ENpcBase>()!)
            {
                foreach (var entry in npc.ENpcData)
                {
                    // An event NPC can hold warps through any of its ENpcData entries, and each
                    // entry is followed separately.
                    Hold(ObjectKind.EventNpc, npc.RowId, entry.RowId);
                }
            }

            foreach (var obj in this.excel.GetSheet<Lumina.Excel.Sheets.EObj>()!)
            {
                Hold(ObjectKind.EventObj, obj.RowId, obj.Data.RowId);
            }

            var unreached = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var warp in rows.Keys)
            {
                // A warp that no event NPC or event object holds at all is counted separately from
                // one that is held only with an exclusion reason.
                Count(unreached, best.TryGetValue(warp, out var held) ? held.Excluded ?? (held.ArrayHandler != 0 ? "held through ArrayEventHandler" : "held directly") : "no holder in ENpcBase or EObj");
            }

            var status = string.Create(CultureInfo.InvariantCulture, $"{rows.Count} Warp rows: {Describe(counts)}; best holder per row: {Describe(unreached)}");
            return new(rows, holdings, status, string.Empty);
        }
        catch (Exception error)
        {
            // The failure is kept in the index so every read reports it.
            var failure = $"warp sheets could not be read ({error.GetType().Name}: {error.Message})";
            this.log?.Line("[warp passages] " + failure);
            return new([], [], failure, failure);
        }

        static bool Keep(List<Holding> list, Holding holding)
        {
            // Each list holds at most one holding per warp. A new holding replaces the kept one
            // only when it ranks strictly better, and the return value tells the caller whether
            // anything changed.
            var at = list.FindIndex(entry => entry.Warp == holding.Warp);
            if (at < 0)
            {
                list.Add(holding);
            }
            else if (Rank(holding) < Rank(list[at]))
            {
                list[at] = holding;
            }
            else
            {
                return false;
            }

            return true;
        }

        // Lower is better: 0 means held directly, 1 means held through an ArrayEventHandler, and 2
        // means held with a reason that excludes it. On a tie the holding already kept stays.
        static int Rank(Holding holding) => holding.Excluded is null ? (holding.ArrayHandler != 0 ? 1 : 0) : 2;
    }

    /// <summary>
    /// A reason counted for the first time starts at 1.
    /// </summary>
    private static void Count(IDictionary<string, int> counts, string reason) => counts[reason] = counts.TryGetValue(reason, out var count) ? count + 1 : 1;

    /// <summary>
    /// The counts are listed in ordinal key order, because the dictionaries passed in are sorted,
    /// and the numbers are written in invariant culture.
    /// </summary>
    private static string Describe(IDictionary<string, int> counts) => counts.Count == 0 ? "none" : string.Join(", ", counts.Select(entry => string.Create(CultureInfo.InvariantCulture, $"{entry.Value} {entry.Key}")));

    private static Vector3 Position(Lumina.Data.Parsing.Common.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>The fields of one Warp row the passages use, with why the row is out of scope if it is.</summary>
    private sealed record WarpRow(uint Condition, uint Destination, uint PopRange, string? Excluded);

    /// <summary>One way a warp is held: directly, through the named ArrayEventHandler, or with the reason it is left out.</summary>
    private sealed record Holding(uint Warp, uint ArrayHandler, string? Excluded);

    /// <summary>The sheet reads resolved together, with the index's report and any failure.</summary>
    private sealed record Index(Dictionary<uint, WarpRow> Rows, Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>> Holdings, string Status, string Failure);

    private async Task<(WarpPassage[] Passages, string Status)> Collect(uint sourceTerritory, ArchiveLayoutState? sourceLayout, CancellationToken cancellation)
    {
        var sheets = this.index.Value;
        // A failed index gives no passages for any territory and carries its failure as the
        // status.
        if (sheets.Failure.Length > 0)
        {
            return ([], sheets.Failure);
        }

        var layout = sourceLayout ?? ArchiveLayoutState.Predicted(sourceTerritory);
        var (sourceLayouts, sourceFailure) = await this.Layouts(sourceTerritory, layout, cancellation).ConfigureAwait(false);
        if (sourceLayouts is null)
        {
            return ([], $"source territory {sourceTerritory}: {sourceFailure}");
        }

        var excluded = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var holders = new List<(Holding Which, ObjectKind Kind, uint BaseId, uint InstanceId, Vector3 Position)>();
        var seen = new HashSet<(uint Warp, uint Instance)>();
        var existing = 0;
        foreach (var source in sourceLayouts.Files)
        {
            for (var index = 0; index < source.Layout.Layers.Length; index++)
            {
                foreach (var place in source.Layout.Layers[index].InstanceObjects)
                {
                    // Only an event NPC or event object entry whose object data has the matching
                    // type yields a base id; every other entry is skipped.
                    var (kind, baseId) = place.Object is ENPCInstanceObject npc && place.AssetType is LayerEntryType.EventNPC
                        ? (ObjectKind.EventNpc, npc.ParentData.ParentData.BaseId)
                        : place.Object is EventInstanceObject evt && place.AssetType is LayerEntryType.EventObject
                            ? (ObjectKind.EventObj, evt.ParentData.BaseId)
                            : (ObjectKind.None, 0u);
                    if (kind == ObjectKind.None || !sheets.Holdings.TryGetValue((kind, baseId), out var reaching))
                    {
                        continue;
                    }

                    // This counts placements that reach any warp, whether or not any of their
                    // holdings becomes a passage.
                    existing++;
                    var load = source.Loads[index];
                    var position = Position(place.Transform.Translation);
                    foreach (var holding in reaching)
                    {
                        // A reason from the Warp row itself comes before one from how the warp is
                        // held. The later checks run only while no reason has been found, so each
                        // left-out holding counts under one reason.
                        var refusal = sheets.Rows[holding.Warp].Excluded ?? holding.Excluded;
                        // A placement on a layer that is not loaded under the layout is left out, with the reason.
                        if (refusal is null && load is not LayerLoad.Loaded)
                        {
                            // Without a layout from the caller, the source layout was predicted,
                            // and the reason says so.
                            refusal = LayerReason(source.Layers[index], load, sourceLayout is null);
                        }

                        if (refusal is null && !(float.IsFinite(position.X) && float.IsFinite(position.Y) && float.IsFinite(position.Z)))
                        {
                            refusal = "placement position is not finite";
                        }

                        // The same warp on the same instance id is kept once, even if it appears
                        // in more than one file or layer.
                        if (refusal is null && !seen.Add((holding.Warp, place.InstanceId)))
                        {
                            refusal = "same warp and instance listed twice";
                        }

                        if (refusal is not null)
                        {
                            Count(excluded, refusal);
                            continue;
                        }

                        holders.Add((holding, kind, baseId, place.InstanceId, position));
                    }
                }
            }
        }

        // Each destination's PopRange placements are read once, under its predicted layout; a warp back into the source uses the source's own layouts.
        var reads = new Dictionary<uint, Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>>();
        var unread = new Dictionary<uint, string>();
        // Destinations are read once each, however many passages lead there. Cancellation is
        // checked between reads.
        foreach (var destination in holders.Select(holder => sheets.Rows[holder.Which.Warp].Destination).Distinct())
        {
            cancellation.ThrowIfCancellationRequested();
            var wanted = holders.Where(holder => sheets.Rows[holder.Which.Warp].Destination == destination).Select(holder => sheets.Rows[holder.Which.Warp].PopRange).Where(id => id != 0).ToHashSet();
            // When no passage into this destination names a PopRange, nothing needs reading, and
            // an empty map is stored.
            if (wanted.Count == 0)
            {
                reads[destination] = [];
                continue;
            }

            // A warp back into the source reuses the layouts already read for it, under whatever
            // layout state the source was read with.
            var (layouts, failure) = destination == sourceTerritory ? (sourceLayouts, string.Empty) : await this.Layouts(destination, ArchiveLayoutState.Predicted(destination), cancellation).ConfigureAwait(false);
            // An unread destination is stored as null, so Landing counts its passages as unread,
            // and the failure is listed once in the status.
            reads[destination] = layouts is null ? null! : PopRanges(layouts, wanted);
            if (layouts is null)
            {
                unread[destination] = failure;
            }
        }

        var landed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var passages = new WarpPassage[holders.Count];
        for (var index = 0; index < holders.Count; index++)
        {
            var (holding, kind, baseId, instanceId, position) = holders[index];
            var row = sheets.Rows[holding.Warp];
            var landing = Landing(row, reads[row.Destination], landed);
            passages[index] = new(holding.Warp, row.Condition, row.Destination, kind, baseId, instanceId, position, landing){ArrayHandler = holding.ArrayHandler, PopRange = row.PopRange};
        }

        var unreadNote = unread.Count == 0 ? string.Empty : "; destination layouts unread: " + string.Join(", ", unread.Select(entry => string.Create(CultureInfo.InvariantCulture, $"{entry.Key} ({entry.Value})")));
        // Passages are counted per placement and warp, and the warp-row count in brackets shows
        // how many distinct rows they come from.
        var status = string.Create(CultureInfo.InvariantCulture, $"{passages.Length} passages ({passages.Select(passage => passage.WarpRow).Distinct().Count()} warp rows) " +
            $"from {existing} warp-holder placements; excluded: {Describe(excluded)}; " +
            $"landings: {Describe(landed)}{unreadNote}");
        return (passages, status);
    }
}
