/*
 * Finds the scene objects in one territory that send the player to another territory, and where
 * each one lands. A lazily built, cached index joins the Warp, event-handler, duty-guide and quest
 * way-in sheets into lookups keyed by object kind and base id, or by instance id. Collect walks
 * every instance object in the source territory's layouts, matches each one against those lookups,
 * and reads each destination's layouts once to find the PopRange where the player appears.
 * ReadZoneLinesAsync does the same for zone lines in planmap layouts. Every rejected candidate is
 * tallied by reason into a status string returned with the passages. Both async entry points turn
 * unexpected exceptions into an empty result with a failure status, but let cancellation through.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;

using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;

using Lumina.Data.Parsing.Layer;
using Lumina.Data.Structs.Excel;
using Lumina.Excel;
using Lumina.Excel.Sheets;

using XivAccess.Diagnostics;

namespace XivAccess.World;

internal sealed class WarpPassages
{
    /// <summary>
    /// Warp rows are in scope only when the upper 16 bits of their row id equal this value; other
    /// rows stay in the index with an exclusion reason.
    /// </summary>
    private const uint WarpHandlerType = 2;

    private readonly IArchiveFileSource files;
    private readonly ExcelModule excel;
    private readonly Journal? log;
    /// <summary>
    /// Built on first use by BuildIndex. ExecutionAndPublication makes concurrent first callers
    /// wait for a single build. BuildIndex catches its own exceptions, so a failed build is cached
    /// as an Index whose Failure is set and is not retried.
    /// </summary>
    private readonly Lazy<Index> index;

    /// <summary>
    /// Public entry: wraps the data manager in an archive file source and takes its Excel module.
    /// </summary>
    public WarpPassages(IDataManager data, Journal? log)
        : this(new DalamudArchiveFileSource(data), data.Excel, log)
    {
    }

    /// <summary>
    /// Takes the archive source and the sheet module directly, so both can be supplied from
    /// elsewhere; the index is only created here, not built.
    /// </summary>
    internal WarpPassages(
        IArchiveFileSource files,
        ExcelModule excel,
        Journal? log)
    {
        this.files = files;
        this.excel = excel;
        this.log = log;
        this.index = new Lazy<Index>(
            this.BuildIndex,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Reading this forces the index build on the calling thread, which reads every sheet involved.
    /// </summary>
    public string IndexStatus => this.index.Value.Status;

    // The failure is the raw exception message, so it stays in English.
    internal const string ReadFailure = "warp passages could not be read";

    /// <summary>
    /// Runs Read on the thread pool and returns the passages with a status of counts and reasons; a
    /// null sourceLayout means the source territory's predicted layout is used.
    /// </summary>
    public Task<(WarpPassage[] Result, string Status)> ReadAsync(
        uint sourceTerritory,
        ArchiveLayoutState? sourceLayout = null,
        CancellationToken cancellation = default)
    {
        // Passing the token to Task.Run as well means a token already cancelled before the work
        // starts gives a cancelled task with nothing read.
        return Task.Run(() => this.Read(sourceTerritory, sourceLayout, cancellation), cancellation);
    }

    /// <summary>
    /// Lists zone lines in the source's planmap layouts that land on a created PopRange in their
    /// target territory. Unlike ReadAsync, this needs the source layout state and does not use the
    /// warp index.
    /// </summary>
    public Task<(ZoneTransitionMap.Passage[] Result, string Status)> ReadZoneLinesAsync(
        uint sourceTerritory,
        ArchiveLayoutState sourceLayout,
        CancellationToken cancellation = default)
    {
        return Task.Run(async () =>
        {
            try
            {
                // A null layouts value means the TerritoryType row, its Bg path or the layout
                // files could not be used; failure holds why.
                var (layouts, failure) = await this.Layouts(sourceTerritory, sourceLayout, cancellation).ConfigureAwait(false);
                if (layouts is null)
                {
                    return (Array.Empty<ZoneTransitionMap.Passage>(), $"source territory {sourceTerritory}: {failure}");
                }

                var lines = new List<ZoneTransitionMap.ZoneLine>();
                foreach (var file in layouts.Files)
                {
                    // Only planmap files are searched for zone lines. Within them, a layer counts
                    // only when it is created under the given state and has no festival id.
                    if (file.Path.EndsWith("/planmap.lgb", StringComparison.Ordinal))
                    {
                        lines.AddRange(ZoneTransitionMap.ZoneLines(
                            file.Layout,
                            layer => file.Loads[layer] == LayerLoad.Loaded
                                && file.Layout.Layers[layer].FestivalID == 0));
                    }
                }

                var result = new List<ZoneTransitionMap.Passage>();
                var unread = new List<string>();
                var territories = this.excel.GetSheet<TerritoryType>();
                // Each distinct target is handled once, and lines leading back into the source
                // territory are dropped. A territory whose zone lines all lead to itself therefore
                // gives an empty result with a status of "0 of N".
                foreach (var target in lines.Select(line => line.Target).Where(t => t != sourceTerritory).Distinct())
                {
                    var fromRow = territories.GetRowOrDefault(sourceTerritory);
                    var toRow = territories.GetRowOrDefault(target);
                    if (fromRow is not { } from || toRow is not { } to)
                    {
                        unread.Add($"{target}: no TerritoryType row");
                        continue;
                    }

                    // LandedRefusal can turn down a pair of territories; its reason is recorded
                    // for that target and the target's lines are skipped.
                    var refusal = ZoneTransitionMap.LandedRefusal(from, to);
                    if (refusal is not null)
                    {
                        unread.Add($"{target}: {refusal}");
                        continue;
                    }

                    // Target layouts are always read under the target's predicted layout, because
                    // only the source territory has a live state here.
                    var (landing, why) = await this.Layouts(target, ArchiveLayoutState.Predicted(target), cancellation).ConfigureAwait(false);
                    if (landing is null)
                    {
                        unread.Add($"{target}: {why}");
                        continue;
                    }

                    // Only the PopRanges named as destinations by lines into this target are
                    // gathered, so PopRanges skips every other PopRange instance.
                    var wanted = lines.Where(line => line.Target == target).Select(line => line.Dest).ToHashSet();
                    result.AddRange(ZoneTransitionMap.LandedLines(lines, sourceTerritory, target, PopRanges(landing, wanted)));
                }

                // Example: 5 zone lines, 3 of them landing, and a target 200 without a
                // TerritoryType row give "3 of 5 created zone lines land on a created PopRange;
                // targets left out: 200: no TerritoryType row".
                var reason = $"{result.Count} of {lines.Count} created zone lines land on a created PopRange"
                    + (unread.Count > 0 ? "; targets left out: " + string.Join("; ", unread) : string.Empty);
                this.log?.Debug($"[zone lines] territory {sourceTerritory}: {reason}");
                return (result.ToArray(), reason);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The raw exception message, so it stays in English.
                var failure = $"{ReadFailure} ({exception.GetType().Name}: {exception.Message})";
                this.log?.Line("[zone lines] territory " + sourceTerritory + ": " + failure);
                return (Array.Empty<ZoneTransitionMap.Passage>(), failure);
            }
        }, cancellation);
    }

    /// <summary>
    /// Wraps Collect with logging. Any exception other than cancellation becomes an empty array
    /// with a ReadFailure status, so callers get a faulted task only on cancellation.
    /// </summary>
    private async Task<(WarpPassage[] Result, string Status)> Read(
        uint sourceTerritory,
        ArchiveLayoutState? sourceLayout,
        CancellationToken cancellation)
    {
        try
        {
            var (passages, status) = await this.Collect(sourceTerritory, sourceLayout, cancellation).ConfigureAwait(false);
            this.log?.Debug($"[warp passages] territory {sourceTerritory}: {status}");
            return (passages, status);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The raw exception message, so it stays in English.
            var failure = $"{ReadFailure} ({exception.GetType().Name}: {exception.Message})";
            this.log?.Line("[warp passages] territory " + sourceTerritory + ": " + failure);
            return (Array.Empty<WarpPassage>(), failure);
        }
    }

    /// <summary>
    /// Builds the warp, quest and duty passages for one territory in three stages. First it walks
    /// every instance object of the source layouts and sorts each candidate into placed warp
    /// holdings, quest way-ins or duty entrances, or tallies an exclusion reason. Then it reads
    /// each destination once for the PopRanges those candidates name. Finally it resolves the
    /// landings and assembles the status.
    /// </summary>
    private async Task<(WarpPassage[] Result, string Status)> Collect(
        uint sourceTerritory,
        ArchiveLayoutState? sourceLayout,
        CancellationToken cancellation)
    {
        // The first access builds the index. A failed build ends the read here, with the sheet
        // failure as status and no layouts read.
        var sheets = this.index.Value;
        if (sheets.Failure.Length > 0)
        {
            return (Array.Empty<WarpPassage>(), sheets.Failure);
        }

        // Without a live state the predicted one is used; LayerReason then words unloaded layers
        // as "predicted".
        var state = sourceLayout ?? ArchiveLayoutState.Predicted(sourceTerritory);

        var (layout, layoutFailure) = await this.Layouts(sourceTerritory, state, cancellation).ConfigureAwait(false);
        if (layout is null)
        {
            return (Array.Empty<WarpPassage>(), $"source territory {sourceTerritory}: {layoutFailure}");
        }

        // Ordinal sorted dictionaries give the status a stable, culture-independent order of
        // reasons.
        var excluded = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Warp holdings that passed every check; their landings are resolved after the destination
        // layouts are read.
        var placed = new List<(Holding Holding, ObjectKind Kind, uint BaseId, uint InstanceId, Vector3 Position)>();
        // Quest way-ins that passed their checks and wait for their destination's PopRanges.
        var quested = new List<(QuestLink Link, ObjectKind Kind, uint BaseId, uint InstanceId, Vector3 Position)>();

        // One holding per instance object and row.
        var seen = new HashSet<(uint Row, uint InstanceId)>();
        var dutyPassages = new List<WarpPassage>();
        // Counts placements whose kind and base id hold at least one warp row, excluded holdings
        // included; it feeds only the status.
        var holderPlacements = 0;
        foreach (var file in layout.Files)
        {
            for (var layer = 0; layer < file.Layout.Layers.Length; layer++)
            {
                foreach (var placement in file.Layout.Layers[layer].InstanceObjects)
                {
                    var instance = placement.Object;
                    ObjectKind kind;
                    uint baseId;
                    // An event NPC instance counts only when its layer entry type is EventNPC, and
                    // an event object only when it is EventObject; every other instance is
                    // ignored.
                    if (instance is LayerCommon.ENPCInstanceObject npc)
                    {
                        if (placement.AssetType != LayerEntryType.EventNPC)
                        {
                            continue;
                        }

                        kind = ObjectKind.EventNpc;
                        baseId = npc.ParentData.ParentData.BaseId;
                    }
                    else if (instance is LayerCommon.EventInstanceObject eobj && placement.AssetType == LayerEntryType.EventObject)
                    {
                        kind = ObjectKind.EventObj;
                        baseId = eobj.ParentData.BaseId;
                    }
                    else
                    {
                        continue;
                    }

                    // file.Loads and file.Layers are indexed by the same layer number as
                    // file.Layout.Layers.
                    var load = file.Loads[layer];
                    var position = Position(placement.Transform.Translation);

                    // Quest links are keyed by the placement's instance id, not by its base id,
                    // and only links whose source territory is this one apply.
                    if (sheets.QuestLinks.TryGetValue(placement.InstanceId, out var quests))
                    {
                        foreach (var link in quests.Where(link => link.SourceTerritory == sourceTerritory))
                        {
                            // The link's own exclusion comes first. Otherwise the object's kind
                            // and base id must hold the linked quest in QuestHolders, or the
                            // way-in is rejected.
                            string? reason =
                                link.Excluded ?? (sheets.QuestHolders.TryGetValue(
                                        (kind, baseId),
                                        out var holders) && holders.Contains(link.Quest)
                                    ? null
                                    : "way-in object does not hold the quest");
                            // Reasons are tested in a fixed order, so each rejected candidate is
                            // counted once, under the first reason that applies.
                            if (reason is null && load != LayerLoad.Loaded)
                            {
                                reason = LayerReason(file.Layers[layer], load, sourceLayout is null);
                            }

                            if (reason is null && (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)))
                            {
                                reason = "placement position is not finite";
                            }

                            if (reason is not null)
                            {
                                Count(excluded, "quest entrance: " + reason);
                                continue;
                            }

                            quested.Add((link, kind, baseId, placement.InstanceId, position));
                        }
                    }

                    // Duty holdings come from the same handler closure as warp holdings.
                    // BuildIndex files them separately when their target is a duty guide row.
                    if (sheets.DutyHoldings.TryGetValue((kind, baseId), out var duties))
                    {
                        foreach (var holding in duties)
                        {
                            // This indexer finds every target, because each duty holding's target
                            // was seeded from a DutyRows key in BuildIndex.
                            var row = sheets.DutyRows[holding.Target];
                            // The guide row's own reason takes precedence over the way it is held.
                            var reason = row.Excluded ?? holding.Excluded;
                            if (reason is null && load != LayerLoad.Loaded)
                            {
                                reason = LayerReason(file.Layers[layer], load, sourceLayout is null);
                            }

                            if (reason is null)
                            {
                                if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                                {
                                    reason = "placement position is not finite";
                                }
                            }

                            // A duty reached from its own territory is not an entrance into it.
                            if (reason is null && row.Destination == sourceTerritory)
                            {
                                reason = "duty enters the territory its entrance stands in";
                            }

                            // The seen set is shared with warp holdings. In-scope warp rows and
                            // stored guide rows differ in the upper 16 bits of their ids, so the
                            // two never collide here.
                            if (reason is null && !seen.Add((holding.Target, placement.InstanceId)))
                            {
                                reason = "same guide and instance listed twice";
                            }

                            if (reason is not null)
                            {
                                Count(excluded, "duty entrance: " + reason);
                                continue;
                            }

                            // Duty passages carry no warp row or condition. Their duty, handler,
                            // content and unlock come from the guide row and the holding.
                            dutyPassages.Add(new WarpPassage(
                                0,
                                0,
                                row.Destination,
                                kind,
                                baseId,
                                placement.InstanceId,
                                position,
                                null)
                            {
                                Duty = holding.Target,
                                ArrayHandler = holding.ArrayHandler,
                                InstanceContent = row.Instance,
                                DutyUnlock = row.Unlock,
                                SourceTerritory = sourceTerritory,
                            });
                        }
                    }

                    // Objects holding no warp row stop here, after their quest and duty checks,
                    // because the three lookups are independent.
                    if (!sheets.Holdings.TryGetValue((kind, baseId), out var holdings))
                    {
                        continue;
                    }

                    holderPlacements++;

                    foreach (var holding in holdings)
                    {
                        // The Warp row's reason takes precedence over the holding's, so a row
                        // excluded in the sheet is counted under that reason whatever holds it.
                        // The indexer always finds the row, because every non-duty target was
                        // seeded from a Warp row id.
                        var reason = sheets.Rows[holding.Target].Excluded ?? holding.Excluded;
                        if (reason is null && load != LayerLoad.Loaded)
                        {
                            reason = LayerReason(file.Layers[layer], load, sourceLayout is null);
                        }

                        if (reason is null && (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)))
                        {
                            reason = "placement position is not finite";
                        }

                        if (reason is null && !seen.Add((holding.Target, placement.InstanceId)))
                        {
                            reason = "same warp and instance listed twice";
                        }

                        if (reason is not null)
                        {
                            Count(excluded, reason);
                            continue;
                        }

                        placed.Add((holding, kind, baseId, placement.InstanceId, position));
                    }
                }
            }
        }

        // For each destination, maps PopRange id to every finite placement of it together with its
        // layer's load. The value is null when that destination's layouts could not be read.
        var reads = new Dictionary<uint, Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>?>();
        var unread = new Dictionary<uint, string>();
        // Destinations come from placed warp rows and quest links alike, so each destination
        // territory's layouts are read at most once.
        var destinations = placed
            .Select(place => sheets.Rows[place.Holding.Target].Destination)
            .Concat(quested.Select(entry => entry.Link.Destination))
            .Distinct();
        foreach (var destination in destinations)
        {
            // Cancellation is checked once per destination, so a long list of destinations stops
            // between reads.
            cancellation.ThrowIfCancellationRequested();
            // Zero ids are dropped, because a warp row with PopRange 0 asks for no landing.
            var wanted = placed.Where(place => sheets.Rows[place.Holding.Target].Destination == destination)
                .Select(place => sheets.Rows[place.Holding.Target].PopRange)
                .Concat(quested
                    .Where(entry => entry.Link.Destination == destination)
                    .SelectMany(entry => entry.Link.PopRanges))
                .Where(id => id != 0)
                .ToHashSet();

            // An empty but non-null map marks the destination as read. Only warp rows with
            // PopRange 0 lead here, so Landing reports them as naming no PopRange. Quest links
            // never lead here, because a link whose quest names no PopRange is excluded earlier.
            if (wanted.Count == 0)
            {
                reads[destination] = new();
                continue;
            }

            // The source territory reuses its already-read layouts and their state instead of
            // reading them again under the predicted layout.
            var (landing, why) = destination == sourceTerritory
                ? (layout, string.Empty)
                : await this.Layouts(destination, ArchiveLayoutState.Predicted(destination), cancellation).ConfigureAwait(false);
            reads[destination] = landing is null ? null : PopRanges(landing, wanted);
            if (landing is null)
            {
                unread[destination] = why;
            }
        }

        var landed = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // One warp passage is made per placed holding, in placed order, whether or not its landing
        // was found; an unfound landing leaves the arrival null and is tallied in landed.
        var result = new WarpPassage[placed.Count];
        for (var index = 0; index < placed.Count; index++)
        {
            var (holding, kind, baseId, instanceId, position) = placed[index];
            var row = sheets.Rows[holding.Target];
            // The indexer always finds row.Destination, because the destinations loop added an
            // entry for every placed row's destination.
            var arrives = Landing(row, reads[row.Destination], landed);
            result[index] = new WarpPassage(
                holding.Target,
                row.Condition,
                row.Destination,
                kind,
                baseId,
                instanceId,
                position,
                arrives)
            {
                ArrayHandler = holding.ArrayHandler,
                PopRange = row.PopRange,
            };
        }

        // Quest entrances are kept or dropped only here, because their landing points decide
        // whether they stay.
        var questPassages = new List<WarpPassage>();
        var questPaired = new HashSet<(uint Quest, uint InstanceId, uint Destination)>();
        foreach (var (link, kind, baseId, instanceId, position) in quested)
        {
            // A null map means the destination's layouts failed to read, so the way-in is dropped.
            // Warp passages, by contrast, are kept without a landing.
            var loaded = reads[link.Destination];
            if (loaded is null)
            {
                Count(excluded, "quest entrance: destination layouts unread");
                continue;
            }

            var quest = link.Quest;
            var pair = (quest, instanceId, link.Destination);
            // Example: PopRanges [7, 9], where 7 has loaded positions A and A and 9 is absent,
            // give [A], a single landing. If 9 also had a loaded position B, the two landings give
            // a null arrival, but the passage is still added.
            var landingPoints = link.PopRanges
                .SelectMany(id => loaded.TryGetValue(id, out var found) ? found : new List<(Vector3 Position, LayerLoad Load)>())
                .Where(place => place.Load == LayerLoad.Loaded)
                .Select(place => place.Position)
                .Distinct()
                .ToArray();

            if (landingPoints.Length == 0)
            {
                Count(excluded, "quest entrance: the quest names no landing in the way-in table's destination");
                continue;
            }

            // A pair is recorded only after it has a landing, so a repeated way-in without a
            // landing is counted under the landing reason.
            if (!questPaired.Add(pair))
            {
                Count(excluded, "quest entrance: same quest, instance and destination listed twice");
                continue;
            }

            Count(landed, landingPoints.Length == 1 ? "quest landing found" : "quest names more than one landing there");
            // First cannot fail here, because a non-empty landingPoints means some listed PopRange
            // has a loaded place. The earliest such id in quest parameter order is the one used.
            var popped = link.PopRanges.First(id => loaded.TryGetValue(id, out var found) &&
                found.Any(place => place.Load == LayerLoad.Loaded));
            questPassages.Add(new WarpPassage(
                0,
                0,
                link.Destination,
                kind,
                baseId,
                instanceId,
                position,
                landingPoints.Length == 1 ? landingPoints[0] : null)
            {
                PopRange = popped,
                Quest = quest,
                QuestSequences = link.Sequences,
                SourceTerritory = sourceTerritory,
            });
        }

        // Lists each unread destination with the reason Layouts gave; this suffix is added only
        // when at least one destination is unread.
        var unresolved = unread.Count == 0
            ? string.Empty
            : "; destination layouts unread: " + string.Join(
                ", ",
                unread.Select(entry => entry.Key.ToString(CultureInfo.InvariantCulture) +
                    " (" + entry.Value + ")"));

        // Example status: "4 passages (3 warp rows) from 2 warp-holder placements, 1 quest
        // entrances and 0 duty entrances; excluded: none; landings: 4 found, 1 quest landing
        // found".
        var status = string.Create(
            CultureInfo.InvariantCulture,
            $"{result.Length} passages ({result.Select(passage => passage.WarpRow).Distinct().Count()} warp rows) " +
            $"from {holderPlacements} warp-holder placements, {questPassages.Count} quest entrances and {dutyPassages.Count} duty entrances; " +
            $"excluded: {Describe(excluded)}; landings: {Describe(landed)}{unresolved}");

        // Warp passages come first, then quest entrances, then duty entrances.
        return (result.Concat(questPassages).Concat(dutyPassages).ToArray(), status);
    }

    /// <summary>
    /// Resolves where a warp row lands: the single distinct loaded position of its PopRange, or
    /// null with the reason tallied in counts.
    /// </summary>
    private static Vector3? Landing(
        WarpRow row,
        Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>? found,
        SortedDictionary<string, int> counts)
    {
        if (row.PopRange == 0)
        {
            Count(counts, "Warp names no PopRange");
            return null;
        }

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

        // Only placements on created layers count, and duplicate positions merge, so a PopRange
        // placed twice at the same spot still lands.
        var positions = places.Where(place => place.Load == LayerLoad.Loaded).Select(place => place.Position)
            .Distinct().ToArray();
        if (positions.Length == 0)
        {
            Count(counts, "PopRange only in layers not created for the destination's layout");
            return null;
        }

        // Several distinct positions leave the arrival unknown instead of picking one.
        if (positions.Length > 1)
        {
            Count(counts, "PopRange placed at more than one position");
            return null;
        }

        Count(counts, "found");
        return positions[0];
    }

    /// <summary>
    /// Collects PopRange placements by instance id, each with its finite position and its layer's
    /// load. A null wanted keeps every PopRange; otherwise only the listed ids are kept. Placements
    /// on layers that are not loaded are kept too, so callers can tell an absent PopRange from one
    /// that is not created.
    /// </summary>
    internal static Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>> PopRanges(
        ArchiveLayouts layouts,
        HashSet<uint>? wanted)
    {
        var found = new Dictionary<uint, List<(Vector3 Position, LayerLoad Load)>>();
        foreach (var file in layouts.Files)
        {
            for (var layer = 0; layer < file.Layout.Layers.Length; layer++)
            {
                foreach (var placement in file.Layout.Layers[layer].InstanceObjects)
                {
                    // wanted?.Contains(...) == false holds only for a non-null set that lacks the
                    // id; a null set lets every PopRange through.
                    if (placement.AssetType != LayerEntryType.PopRange || wanted?.Contains(placement.InstanceId) == false)
                    {
                        continue;
                    }

                    var position = Position(placement.Transform.Translation);
                    if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                    {
                        continue;
                    }

                    if (!found.TryGetValue(placement.InstanceId, out var places))
                    {
                        found[placement.InstanceId] = places = new List<(Vector3 Position, LayerLoad Load)>();
                    }

                    places.Add((position, file.Loads[layer]));
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Copies the Lumina vector's components into a System.Numerics vector unchanged.
    /// </summary>
    private static Vector3 Position(Lumina.Data.Parsing.Common.Vector3 value) => new(value.X, value.Y, value.Z);

    /// <summary>
    /// True for WarpLogic 1, 14 and 15. Any other nonzero logic marks the row as excluded in
    /// BuildIndex.
    /// </summary>
    private static bool SharesDefaultGate(uint logic) =>
        logic is 1 or (>= 14 and <= 15);

    /// <summary>
    /// Builds the cached sheet index. Each Warp row gets a reason or none. Handler rows that list
    /// other handlers inherit their holdings through up to three closure passes. ENpcBase and EObj
    /// data then map each object kind and base id to the warp or duty rows it holds. Quest links
    /// and duty rows come from their own methods, and every tally ends up in Status.
    /// </summary>
    private Index BuildIndex()
    {
        try
        {
            var rows = new Dictionary<uint, WarpRow>();
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in this.excel.GetSheet<Warp>())
            {
                var logic = row.WarpLogic.RowId;
                // The chain keeps the first failing test in this order: wrong id range, WarpLogic
                // 0, a logic outside SharesDefaultGate, and no destination territory.
                string? excluded = row.RowId >> 16 != WarpHandlerType
                    ? "row id is not a Warp event id"
                    : logic == 0
                        ? "WarpLogic 0, never offered"
                        : !SharesDefaultGate(logic)
                            ? "WarpLogic with its own script (XA-017)"
                            : row.TerritoryType.RowId == 0
                                ? "no destination territory"
                                : null;
                // Excluded rows are stored as well, so Collect can report why an object holding
                // one is dropped.
                rows[row.RowId] = new WarpRow(row.WarpCondition.RowId, row.TerritoryType.RowId, row.PopRange.RowId, excluded);
                Count(counts, excluded ?? "in scope");
            }

            var (duties, dutyOutcome) = this.BuildDuties();

            // Seeds: every warp row and duty guide row holds itself directly, at rank 0. Handler
            // rows are added once the closure finds that they contain one of these.
            var reach = new Dictionary<uint, List<Holding>>();
            foreach (var warp in rows.Keys)
            {
                reach[warp] = [new Holding(warp, 0, null)];
            }

            foreach (var duty in duties.Keys)
            {
                reach[duty] = [new Holding(duty, 0, null)];
            }

            // Each entry lists the ids that one handler row points to; a PreHandler row points to
            // exactly one.
            var lists = new List<(uint RowId, string Handler, uint[] Handlers)>();
            foreach (var row in this.excel.GetSheet<ArrayEventHandler>())
            {
                lists.Add((row.RowId, "ArrayEventHandler", row.Data.Select(entry => entry.RowId).ToArray()));
            }

            foreach (var row in this.excel.GetSheet<TopicSelect>())
            {
                lists.Add((row.RowId, "TopicSelect", row.Shop.Select(entry => entry.RowId).ToArray()));
            }

            foreach (var row in this.excel.GetSheet<PreHandler>())
            {
                lists.Add((row.RowId, "PreHandler", [row.Target.RowId]));
            }

            // Each pass lifts holdings from contained ids into the row that lists them. Three
            // passes follow chains at least three lists deep, and a pass that changes nothing ends
            // the loop early. Entries pointing to zero, or to their own row, are skipped.
            for (var pass = 0; pass < 3; pass++)
            {
                var changed = false;
                foreach (var (listRowId, handler, containers) in lists)
                {
                    foreach (var container in containers.Where(entry => entry != 0 && entry != listRowId))
                    {
                        if (!reach.TryGetValue(container, out var held))
                        {
                            continue;
                        }

                        if (!reach.TryGetValue(listRowId, out var accumulated))
                        {
                            reach[listRowId] = accumulated = [];
                        }

                        foreach (var holding in held.ToArray())
                        {
                            // Only a direct hit through an ArrayEventHandler stays usable, and it
                            // records that handler's row id. A hit through TopicSelect or
                            // PreHandler, or a holding already inherited through another list, is
                            // kept but excluded. Example: list 5 contains warp row W and gets
                            // Holding(W, 5, null); list 6 contains list 5 and gets Holding(W, 0,
                            // "held through nested event handlers").
                            var passed = container != holding.Target
                                ? new Holding(holding.Target, 0, "held through nested event handlers")
                                : handler == "ArrayEventHandler"
                                    ? new Holding(holding.Target, listRowId, null)
                                    : new Holding(holding.Target, 0, "held through " + handler);
                            changed |= Keep(accumulated, passed);
                        }
                    }
                }

                // Stops early once a whole pass leaves every list as it was.
                if (!changed)
                {
                    break;
                }
            }

            var holdings = new Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>>();
            var dutyHoldings = new Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>>();

            // The best holding per target across all objects; it is used only for the per-row
            // status counts.
            var best = new Dictionary<uint, Holding>();
            // Adds every holding reachable from one handler id to the object's list. Duty guide
            // targets go to dutyHoldings and the rest go to holdings; a handler of 0, or an id
            // outside reach, adds nothing.
            void Hold(ObjectKind kind, uint baseId, uint handler)
            {
                if (handler == 0 || !reach.TryGetValue(handler, out var held))
                {
                    return;
                }

                foreach (var holding in held)
                {
                    var into = duties.ContainsKey(holding.Target) ? dutyHoldings : holdings;
                    if (!into.TryGetValue((kind, baseId), out var accumulated))
                    {
                        into[(kind, baseId)] = accumulated = [];
                    }

                    Keep(accumulated, holding);

                    if (!best.TryGetValue(holding.Target, out var current) || Rank(holding) < Rank(current))
                    {
                        best[holding.Target] = holding;
                    }
                }
            }

            // An event NPC may list several handler ids, and each one is followed.
            foreach (var npc in this.excel.GetSheet<ENpcBase>())
            {
                foreach (var data in npc.ENpcData)
                {
                    Hold(ObjectKind.EventNpc, npc.RowId, data.RowId);
                }
            }

            foreach (var obj in this.excel.GetSheet<EObj>())
            {
                Hold(ObjectKind.EventObj, obj.RowId, obj.Data.RowId);
            }

            // For each Warp row, records how its best holder holds it, or that no ENpcBase or EObj
            // holds it at all.
            var bestHolders = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in rows.Keys)
            {
                Count(bestHolders, best.TryGetValue(row, out var holding)
                    ? holding.Excluded ?? (holding.ArrayHandler != 0 ? "held through ArrayEventHandler" : "held directly")
                    : "no holder in ENpcBase or EObj");
            }

            // Duty rows excluded in their own sheet are counted in one bucket, whatever holds
            // them.
            var bestDuty = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var (row, duty) in duties)
            {
                Count(bestDuty, duty.Excluded is not null ? "excluded row" :
                    (best.TryGetValue(row, out var holding)
                        ? holding.Excluded ?? (holding.ArrayHandler != 0 ? "held through ArrayEventHandler" : "held directly")
                        : "no holder in ENpcBase or EObj"));
            }

            var (questLinks, questHolders, questStatus) = this.BuildQuestLinks();

            var status = string.Create(
                CultureInfo.InvariantCulture,
                $"{rows.Count} Warp rows: {Describe(counts)}; best holder per row: {Describe(bestHolders)}; " +
                $"{questStatus}; {dutyOutcome}; best holder per duty row: {Describe(bestDuty)}");
            // An empty Failure marks a successful build; Collect tests its length.
            return new Index(rows, holdings, questLinks, questHolders, duties, dutyHoldings, status, string.Empty);
        }
        catch (Exception exception)
        {
            // The raw exception message, so it stays in English.
            var failure = $"warp sheets could not be read ({exception.GetType().Name}: {exception.Message})";
            this.log?.Line("[warp passages] " + failure);
            // Empty lookups, with both Status and Failure set to the message, so every later
            // Collect returns this failure.
            return new Index(new(), new(), new(), new(), new(), new(), failure, failure);
        }

        // Keeps the better of two holdings of the same row: direct, then through a list, then excluded.
        static bool Keep(List<Holding> list, Holding holding)
        {
            // Returns true only when the list gained or improved an entry, which drives the
            // closure's changed flag.
            var at = list.FindIndex(entry => entry.Target == holding.Target);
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

        // A lower rank is better, both in Keep and in the best-holder choice.
        static int Rank(Holding holding) => holding.Excluded is not null ? 2 : holding.ArrayHandler != 0 ? 1 : 0;
    }

    /// <summary>
    /// Reads the duty guide rows as raw rows at fixed column offsets. Each guide id is mapped to
    /// its content, destination territory, unlock bit and any exclusion reason.
    /// </summary>
    private (Dictionary<uint, DutyRow> Rows, string Status) BuildDuties()
    {
        // True when the sheet has a column at that byte offset with that type.
        static bool Has(ExcelSheet<RawRow> sheet, ushort offset, ExcelColumnDataType type) =>
            sheet.Columns.Any(column => column.Offset == offset && column.Type == type);

        var rows = new Dictionary<uint, DutyRow>();
        var guides = this.excel.GetSheet<RawRow>(name: "InstanceContentGuide");
        var contents = this.excel.GetSheet<RawRow>(name: "InstanceContent");
        var types = this.excel.GetSheet<RawRow>(name: "InstanceContentType");
        // If any expected column is missing, no guide row is read, duty holdings stay empty, and
        // the status says duty entrances are off.
        if (!Has(guides, 0, ExcelColumnDataType.UInt32)
            || !Has(contents, 124, ExcelColumnDataType.UInt32)
            || !Has(contents, 138, ExcelColumnDataType.UInt16)
            || !Has(contents, 142, ExcelColumnDataType.UInt16)
            || !Has(contents, 150, ExcelColumnDataType.UInt16)
            || !Has(contents, 158, ExcelColumnDataType.UInt8)
            || !Has(types, 4, ExcelColumnDataType.UInt8)
            || !Has(types, 5, ExcelColumnDataType.PackedBool0))
        {
            return (rows, "duty entrances off: the duty sheets' layout is not the one read");
        }

        var finders = this.excel.GetSheet<ContentFinderCondition>();
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var guide in guides)
        {
            // Guide rows outside this id range are only counted, not stored, so they never become
            // holding targets.
            if (guide.RowId >> 16 != 29)
            {
                Count(counts, "row id is not a guide event id");
                continue;
            }

            // The value at offset 0 is taken as the InstanceContent row id, and zero means none.
            var instance = guide.ReadUInt32(0);
            (int, int) unlock = (0, 0);
            uint destination = 0;
            string? excluded = null;
            // The reasons form a chain: no InstanceContent row, no InstanceContentType row, an
            // unlock rule not reproduced, no unlock bit, a PvP range, then no destination
            // territory.
            if (instance == 0 || contents.GetRowOrDefault(instance) is not { } content)
            {
                excluded = "no InstanceContent row";
            }
            else if (types.GetRowOrDefault(content.ReadUInt8(158)) is not { } type)
            {
                excluded = "no InstanceContentType row";
            }
            else if (type.ReadUInt8(4) != 0
                || content.ReadUInt16(150) != 0
                || !type.ReadPackedBool(5, 0)
                || content.ReadUInt8(158) is 8 or 13)
            {
                // Any one of these four field tests excludes the row.
                excluded = "unlock rule not reproduced";
            }
            else
            {
                // A nonzero value at offset 124 replaces the instance id as the key passed to
                // UnlockBit.
                var unlockId = content.ReadUInt32(124);
                if (UnlockBit(unlockId != 0 ? unlockId : instance) is not { } bit)
                {
                    excluded = "no unlock bit, never offered";
                }
                else if (bit.Item1 is 1758 or 1761)
                {
                    // The two UnlockBit ranges mapped to these array numbers are excluded with
                    // this reason.
                    excluded = "PvP duty, whose territory is not established";
                }
                else
                {
                    unlock = bit;
                    // The destination is the TerritoryType of the ContentFinderCondition row named
                    // at offset 138. A missing row gives 0, which leads to the exclusion below.
                    destination = finders.GetRowOrDefault(content.ReadUInt16(138))?.TerritoryType.RowId ?? 0;
                    if (destination == 0)
                    {
                        excluded = "no destination territory";
                    }
                }
            }

            // Excluded rows are stored too, with their reason. Unlock stays (0, 0) unless the row
            // got as far as its unlock bit.
            rows[guide.RowId] = new DutyRow(instance, destination, unlock, excluded);
            Count(counts, excluded ?? "in scope");
        }

        return (rows, $"{rows.Count} duty guide rows: {Describe(counts)}");
    }

    /// <summary>
    /// Maps a content id to an array number and a bit index, or to null. Null comes back when the
    /// id is in no listed range, or when the bit's byte lies beyond that array's byte count.
    /// Example: 30005 lies in 30001..30163, so the bit is 4 and its byte 0 is below 28, giving
    /// (1688, 4). For 40030 the bit is 29 and its byte is 3, which is not below 3, so the result is
    /// null.
    /// </summary>
    internal static (int, int)? UnlockBit(uint content)
    {
        var (array, bytes, first, count) = content switch
        {
            >= 1 and <= 104 => (1716, 18, 1u, 104u),
            >= 10001 and <= 10014 => (1734, 10, 10001u, 14u),
            >= 20001 and <= 20109 => (1744, 14, 20001u, 109u),
            >= 30001 and <= 30163 => (1688, 28, 30001u, 163u),
            >= 40001 and <= 40047 => (1758, 3, 40001u, 47u),
            >= 41001 and <= 41007 => (1761, 2, 41001u, 7u),
            _ => (0, 0, 0u, 0u),
        };

        if (count == 0)
        {
            return null;
        }

        // content is at least first here, so the subtraction cannot wrap.
        var bit = (int)(content - first);
        // bit >> 3 is the index of the byte that holds the bit.
        if (bit >> 3 >= bytes)
        {
            return null;
        }

        return (array, bit);
    }

    /// <summary>
    /// Builds quest way-in links from raw marker-set and marker rows. It returns a map from
    /// instance id to the quests that send the player across territories from that instance, and a
    /// map from object to the quests its handler data names. The column offsets are checked first,
    /// on the first row of each sheet.
    /// </summary>
    private (Dictionary<uint, List<QuestLink>> Links,
        Dictionary<(ObjectKind Kind, uint BaseId), HashSet<uint>> Holders,
        string Status) BuildQuestLinks()
    {
        var links = new Dictionary<uint, List<QuestLink>>();
        var holders = new Dictionary<(ObjectKind Kind, uint BaseId), HashSet<uint>>();
        var sets = this.excel.GetSheet<RawRow>(name: "QuestLinkMarkerSet");
        var markers = this.excel.GetSubrowSheet<RawSubrow>(name: "QuestLinkMarker");
        // The cast to a nullable type lets an empty sheet give null instead of a default row.
        RawRow? firstSet = sets.Cast<RawRow?>().FirstOrDefault();
        RawSubrow? firstMarker = markers.SelectMany(rows => rows).Cast<RawSubrow?>().FirstOrDefault();
        // Any offset that differs from the expected layout switches quest entrances off, leaving
        // both lookups empty.
        if (firstSet is not { } set
            || set.GetColumnOffset(0) != 4
            || set.GetColumnOffset(1) != 0
            || set.GetColumnOffset(2) != 6
            || set.GetColumnOffset(3) != 7
            || firstMarker is not { } marker
            || marker.GetColumnOffset(0) != 0
            || marker.GetColumnOffset(1) != 4
            || marker.GetColumnOffset(2) != 8)
        {
            return (links, holders, "quest entrances off: the way-in sheets' layout is not the one read");
        }

        // Maps each Map row id to its territory, so each marker's maps can be turned into
        // territories.
        var mapTerritories = new Dictionary<uint, uint>();
        foreach (var map in this.excel.GetSheet<Map>())
        {
            mapTerritories[map.RowId] = map.TerritoryType.RowId;
        }

        // Quests whose row here has a nonzero first column are excluded later.
        var derived = new HashSet<uint>();
        foreach (var row in this.excel.GetSheet<RawRow>(name: "QuestDerivedClass"))
        {
            if (row.ReadUInt8Column(0) != 0)
            {
                derived.Add(row.RowId);
            }
        }

        // Keyed by marker set id, then by quest, and holding the sequence ranges during which the
        // set applies.
        var sequences = new Dictionary<uint, Dictionary<uint, List<(int Start, int End)>>>();
        foreach (var row in sets)
        {
            uint quest = row.ReadUInt32Column(1);
            uint markerSet = row.ReadUInt16Column(0);
            int start = row.ReadUInt8Column(2);
            int end = row.ReadUInt8Column(3);
            if (quest == 0 || markerSet == 0)
            {
                continue;
            }

            if (!sequences.TryGetValue(markerSet, out var byQuest))
            {
                sequences[markerSet] = byQuest = new Dictionary<uint, List<(int Start, int End)>>();
            }

            if (!byQuest.TryGetValue(quest, out var ranges))
            {
                byQuest[quest] = ranges = new List<(int Start, int End)>();
            }

            // An end of 0 means a single sequence: start 3 with end 0 becomes (3, 4). Any other
            // pair is taken as read.
            ranges.Add(end == 0 ? (start, start + 1) : (start, end));
        }

        var popRanges = new Dictionary<uint, uint[]>();
        var questSheet = this.excel.GetSheet<Quest>();
        // Keeps the distinct nonzero arguments of the quest's POPRANGE params, in parameter order,
        // and caches them per quest because the same quest recurs across markers.
        uint[] PopRangesOf(uint quest)
        {
            if (popRanges.TryGetValue(quest, out var cached))
            {
                return cached;
            }

            var found = questSheet.GetRowOrDefault(quest) is { } row
                ? row.QuestParams
                    .Where(param => param.ScriptInstruction.ExtractText().StartsWith("POPRANGE", StringComparison.Ordinal) && param.ScriptArg != 0)
                    .Select(param => param.ScriptArg)
                    .Distinct()
                    .ToArray()
                : Array.Empty<uint>();
            return popRanges[quest] = found;
        }

        void Hold(ObjectKind kind, uint baseId, uint quest)
        {
            if (!holders.TryGetValue((kind, baseId), out var held))
            {
                holders[(kind, baseId)] = held = new HashSet<uint>();
            }

            held.Add(quest);
        }

        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        // Marker rows are matched to sets by row id, and rows without a set are skipped.
        foreach (var row in markers)
        {
            if (!sequences.TryGetValue(row.RowId, out var byQuest))
            {
                continue;
            }

            foreach (var subrow in row)
            {
                var fromMap = subrow.ReadUInt32Column(0);
                var instance = subrow.ReadUInt32Column(1);
                var toMap = subrow.ReadUInt32Column(2);
                // A target map of zero means the subrow leads nowhere, so it is skipped.
                if (toMap == 0)
                {
                    continue;
                }

                // Unknown maps, and maps without a territory, are counted and skipped; the
                // same-territory links below are skipped without a count.
                if (!mapTerritories.TryGetValue(fromMap, out var from) || !mapTerritories.TryGetValue(toMap, out var to) || from == 0 || to == 0)
                {
                    Count(counts, "map without a territory");
                    continue;
                }

                if (from == to)
                {
                    continue;
                }

                foreach (var (quest, ranges) in byQuest)
                {
                    // A quest needs 1 in the upper 16 bits of its id and must not be in the
                    // derived set. The PopRange test below applies only when both pass.
                    string? excluded = quest >> 16 != 1
                        ? "not a quest event id"
                        : derived.Contains(quest) ? "quest with its own handler class" : null;
                    var questRanges = PopRangesOf(quest);
                    if (excluded is null && questRanges.Length == 0)
                    {
                        excluded = "quest names no PopRange";
                    }

                    // Every quest of every crossing subrow is counted, so the totals count link
                    // occurrences rather than distinct quests.
                    Count(counts, excluded ?? "in scope");
                    if (!links.TryGetValue(instance, out var list))
                    {
                        links[instance] = list = new List<QuestLink>();
                    }

                    // Each instance keeps one link per quest, source and destination. A repeat
                    // only appends the sequence ranges it lacks.
                    var at = list.FindIndex(entry => entry.Quest == quest && entry.SourceTerritory == from && entry.Destination == to);
                    if (at >= 0)
                    {
                        list[at] = list[at] with
                        {
                            Sequences = [.. list[at].Sequences, .. ranges.Except(list[at].Sequences)],
                        };
                    }
                    else
                    {
                        // Excluded links are still stored, so Collect can count them under their
                        // reason.
                        list.Add(new QuestLink(quest, from, to, ranges.Distinct().ToArray(), questRanges, excluded));
                    }
                }
            }
        }

        // Only handler ids with 1 in the upper 16 bits are recorded as quests held by the object.
        foreach (var npc in this.excel.GetSheet<ENpcBase>())
        {
            foreach (var data in npc.ENpcData.Where(data => data.RowId >> 16 == 1))
            {
                Hold(ObjectKind.EventNpc, npc.RowId, data.RowId);
            }
        }

        foreach (var obj in this.excel.GetSheet<EObj>())
        {
            if (obj.Data.RowId >> 16 == 1)
            {
                Hold(ObjectKind.EventObj, obj.RowId, obj.Data.RowId);
            }
        }

        return (links, holders, "way-in links across territories: " + Describe(counts));
    }

    /// <summary>
    /// Adds one to the reason's tally, starting at 1 for a new reason.
    /// </summary>
    private static void Count(IDictionary<string, int> counts, string reason) =>
        counts[reason] = counts.TryGetValue(reason, out var count) ? count + 1 : 1;

    /// <summary>
    /// Example: {"found": 3, "in scope": 2} gives "3 found, 2 in scope", and an empty tally gives
    /// "none".
    /// </summary>
    private static string Describe(IDictionary<string, int> counts) => counts.Count == 0
        ? "none"
        : string.Join(", ", counts.Select(entry => entry.Value.ToString(CultureInfo.InvariantCulture) + " " + entry.Key));

    /// <summary>
    /// Reads all layout files of a territory under the given layout state. It returns null with a
    /// reason on a missing row, an unusable Bg path, an InvalidDataException or a failure reported
    /// by the reader. Any other exception reaches the caller's catch.
    /// </summary>
    private async Task<(ArchiveLayouts? Layouts, string Failure)> Layouts(
        uint territory,
        ArchiveLayoutState state,
        CancellationToken cancellation)
    {
        if (this.excel.GetSheet<TerritoryType>().GetRowOrDefault(territory) is not { } row)
        {
            return (null, "no TerritoryType row");
        }

        var bg = row.Bg.ExtractText();
        // The Bg text must give a single root path before any archive is touched.
        if (!TryRoot(bg, out var root))
        {
            return (null, "Bg '" + bg + "' is not one root followed by /level/<root-name>");
        }

        ArchiveLayouts layouts;
        try
        {
            layouts = await ArchiveCorridorPlanner.ReadLayouts(this.files, root, state, cancellation).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            return (null, "layouts of " + root + " could not be read: " + exception.Message);
        }

        // A failure reported by the reader becomes the reason, and the layouts are dropped.
        return layouts.Failure.Length > 0 ? (null, layouts.Failure) : (layouts, string.Empty);
    }

    /// <summary>
    /// Accepts a Bg path only in the form head/level/name, where name equals the last segment of
    /// head. For "a/b/level/b" the root becomes "bg/a/b".
    /// </summary>
    private static bool TryRoot(string bg, out string root)
    {
        root = string.Empty;
        var split = bg.IndexOf("/level/", StringComparison.Ordinal);
        // Rejects a "/level/" that is missing or at the very start, more than one "/level/", any
        // "..", and any backslash.
        if (split <= 0 || split != bg.LastIndexOf("/level/", StringComparison.Ordinal) ||
            bg.Contains("..", StringComparison.Ordinal) || bg.Contains('\\'))
        {
            return false;
        }

        var head = bg[..split];
        var tail = bg[(split + "/level/".Length)..];
        // For example, "a/b/level/c" is refused, because c is not b.
        if (tail.Length == 0 || tail != head[(head.LastIndexOf('/') + 1)..])
        {
            return false;
        }

        root = "bg/" + head;
        return true;
    }

    // Why a layer's content does not exist this time, for the excluded reasons.
    private static string LayerReason(ArchiveLayer layer, LayerLoad load, bool predicted) =>
        (layer.FestivalId != 0 ? "festival layer"
            : layer.Variant != 0 ? "housing-variant layer"
            : layer.Byte1C != 0 ? "layer with +0x1C set"
            : "layer filtered for another territory or content") +
        (load != LayerLoad.Unknown
            ? ", not created under the " + (predicted ? "predicted" : "live") + " layout"
            : ", creation unknown");

    /// <summary>
    /// A Warp row as stored in the index; Excluded is null when the row is in scope.
    /// </summary>
    private sealed record WarpRow(
        uint Condition,
        uint Destination,
        uint PopRange,
        string? Excluded);

    /// <summary>
    /// One route by which an object's handler reaches a warp or duty row. Target is that row,
    /// ArrayHandler is the ArrayEventHandler row the route passes through or 0, and Excluded gives
    /// a reason when the route is not usable.
    /// </summary>
    private sealed record Holding(uint Target, uint ArrayHandler, string? Excluded);

    /// <summary>
    /// The cached result of BuildIndex; Failure is empty after a successful build.
    /// </summary>
    private sealed record Index(
        Dictionary<uint, WarpRow> Rows,
        Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>> Holdings,
        Dictionary<uint, List<QuestLink>> QuestLinks,
        Dictionary<(ObjectKind Kind, uint BaseId), HashSet<uint>> QuestHolders,
        Dictionary<uint, DutyRow> DutyRows,
        Dictionary<(ObjectKind Kind, uint BaseId), List<Holding>> DutyHoldings,
        string Status,
        string Failure);

    /// <summary>
    /// Unlock is the (array, bit) pair from UnlockBit.
    /// </summary>
    private sealed record DutyRow(
        uint Instance,
        uint Destination,
        (int Item1, int Item2) Unlock,
        string? Excluded);

    /// <summary>
    /// A quest way-in across territories. Sequences are the quest sequence ranges during which it
    /// applies, and PopRanges are the quest's landing candidates in parameter order.
    /// </summary>
    private sealed record QuestLink(
        uint Quest,
        uint SourceTerritory,
        uint Destination,
        (int Start, int End)[] Sequences,
        uint[] PopRanges,
        string? Excluded);
}
