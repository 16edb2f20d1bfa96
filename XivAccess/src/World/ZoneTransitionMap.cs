using System.Numerics;
using Dalamud.Plugin.Services;
using Lumina.Data.Files;
using Lumina.Data.Parsing.Layer;
using static Lumina.Data.Parsing.Layer.LayerCommon;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// The world's own zone-line instances, paired against the destination map's.
/// </summary>
/// <remarks>
/// A zone line is an <see cref="ExitRangeInstanceObject"/> whose
/// <c>ExitType</c> is the game's native <c>ZoneLine</c> discriminator. A pair
/// is joined by the native territory, destination-instance, return-instance
/// triple; no English text is part of the join.
/// </remarks>
internal sealed class ZoneTransitionMap
{
    private readonly IDataManager data;
    private readonly Journal log;
    private readonly WarpPassages warps;
    private readonly WarpGate gate;
    private readonly Func<ArchiveLayoutState> liveLayout;
    // Warps of the source and the live layout selection they were read for.
    private Task<(WarpPassage[] Warps, string Status)>? warpPending;
    private bool warpWaiting;
    private (uint Area, string Layout) warpSource;
    // Zone lines read from the live layout of the source, once per selection.
    private Task<(Passage[] Lines, string Status)>? linePending;
    private WarpPassage[] warpPassages = Array.Empty<WarpPassage>();
    private string warpLog = string.Empty;
    private Passage[] landedLines = Array.Empty<Passage>();
    // Null when the territory sheet could not be read.
    private readonly ExcelSheet<TerritoryType>? territories;
    private Task<(Passage[] Passages, string Status)>? pending;
    private Passage[] passages = Array.Empty<Passage>();
    private (uint From, uint To) requested;
    // Named exits of one territory, read from its planmap.
    private Task<(RawExit[] Exits, string Status)>? exitPending;
    private uint exitTerritory;
    private Exit[] exits = Array.Empty<Exit>();
    private string exitStatus = "no zone exits requested";
    private string status = "no zone-line layout requested";

    public ZoneTransitionMap(
        IDataManager data,
        Journal log,
        WarpPassages warps,
        WarpGate gate,
        Func<ArchiveLayoutState> liveLayout
    )
    {
        this.data = data;
        this.log = log;
        this.warps = warps;
        this.gate = gate;
        this.liveLayout = liveLayout;
        // If the sheet cannot be read, territories stays null. From then on every lookup yields no
        // name and no layout path.
        try
        {
            territories = data.GetExcelSheet<TerritoryType>();
        }
        catch (Exception exception)
        {
            status =
                $"TerritoryType sheet unavailable ({exception.GetType().Name}: {exception.Message})";
            this.log.Line($"[zone passages] {status}");
        }
    }

    /// <summary>The outcome of the most recent pairing request.</summary>
    public string Status => status;

    /// <summary>
    /// Any of the three reads still running, or a verdict still loading, counts as pending.
    /// </summary>
    public bool IsPending =>
        pending is not null || warpPending is not null || linePending is not null || warpWaiting;

    /// <summary>
    /// One zone exit, named by its destination's place name.
    /// </summary>
    internal readonly record struct Exit(
        uint Instance,
        Vector3 Position,
        uint DestinationTerritory,
        string DestinationName
    )
    {
        public ExitVolume? Volume { get; init; }
    }


    public string ExitStatus => exitStatus;

    /// <summary>
    /// The named zone exits of a territory; its planmap is read when first
    /// asked for.
    /// </summary>
    public IReadOnlyList<Exit> Exits(uint territory)
    {
        RefreshWarps(territory);
        // A territory is read once per change of territory. A request that failed, or found no
        // path, is not retried until another territory is asked for and this one asked for again.
        if (exitTerritory != territory)
        {
            exitTerritory = territory;
            exits = Array.Empty<Exit>();
            // Dropping the old task keeps a slower read for the previous territory from
            // overwriting this territory's exits.
            exitPending = null;
            try
            {
                if (
                    territory != 0
                    && territories?.GetRowOrDefault(territory) is { } row
                    && TryPlanmapPath(row.Bg.ExtractText(), out var path)
                )
                {
                    exitStatus = $"reading {path}";
                    exitPending = ReadExitsAsync(path);
                }
                else
                {
                    exitStatus = $"territory {territory} has no verified planmap path";
                    log.Line($"[zone exits] {exitStatus}");
                }
            }
            catch (Exception exception)
            {
                exitStatus =
                    $"layout request failed ({exception.GetType().Name}: {exception.Message})";
                log.Line($"[zone exits] {exitStatus}");
            }
        }
        // The finished read is collected on the calling thread, so the fields are written only
        // there.
        if (exitPending is { IsCompleted: true } done)
        {
            exitPending = null;
            try
            {
                var (raw, status) = done.GetAwaiter().GetResult();
                exitStatus = status;
                // Exits whose destination has no place name are left out.
                var named = new List<Exit>(raw.Length);
                foreach (var line in raw)
                {
                    // The name is looked up when the read is collected, not while the file is
                    // read.
                    var name = AreaName(line.DestinationTerritory);
                    if (name.Length > 0)
                        named.Add(
                            new Exit(
                                line.Instance,
                                line.Position,
                                line.DestinationTerritory,
                                name
                            )
                            {
                                Volume = line.Volume,
                            }
                        );
                }
                exits = named.ToArray();
                log.Debug(
                    $"[zone exits] territory {territory}: {exits.Length} named zone lines; {exitStatus}"
                );
            }
            catch (Exception exception)
            {
                // A failed read offers nothing and says why.
                exits = Array.Empty<Exit>();
                exitStatus =
                    $"layout read failed ({exception.GetType().Name}: {exception.Message})";
                log.Line($"[zone exits] {exitStatus}");
            }
        }
        return exits;
    }

    /// <summary>An area's place name; empty when unknown.</summary>
    public string AreaName(uint territory) =>
        territories?.GetRowOrDefault(territory)?.PlaceName.ValueNullable?.Name.ExtractText().Trim()
        ?? string.Empty;

    // Reads the planmap and walks its zone lines off the calling thread.
    private async Task<(RawExit[] Exits, string Status)> ReadExitsAsync(string path)
    {
        // The file read is awaited before the walk, and the walk runs on the thread pool, not on
        // the frame that asked.
        var file = await data.GetFileAsync<LgbFile>(path, CancellationToken.None).ConfigureAwait(false);
        if (file is null)
            return ([], $"missing planmap {path}");
        var raw = await Task.Run(() =>
        {
            var lines = new List<RawExit>();
            var seen = new HashSet<uint>();
            // Each instance once, and only with a finite position.
            foreach (var line in ZoneLines(file, layer => Created(file, layer)))
                if (
                    seen.Add(line.Instance)
                    && float.IsFinite(line.Position.X)
                    && float.IsFinite(line.Position.Y)
                    && float.IsFinite(line.Position.Z)
                )
                    lines.Add(new RawExit(line.Instance, line.Position, line.Target)
                    {
                        Volume = line.Volume,
                    });
            return lines;
        }).ConfigureAwait(false);
        return (raw.ToArray(), $"{raw.Count} native zone-line instances in {path}");
    }

    /// <summary>
    /// The passages from source to target: paired zone lines, lines by their
    /// own landing, and offered warps. Empty while any read is pending.
    /// </summary>
    public IReadOnlyList<Passage> Passages(uint source, uint target)
    {
        // Requested starts at (0, 0), so a first request for that pair begins no read. Begin
        // clears the old passages so a new pair never shows the previous pair's lines.
        if (requested != (source, target))
            Begin(source, target);
        RefreshWarps(source);
        // Collected, not polled: finished on the reading frame.
        if (pending is { IsCompleted: true } done)
        {
            pending = null;
            try
            {
                (passages, status) = done.GetAwaiter().GetResult();
                log.Debug(
                    $"[zone passages] {source} to {target}: {passages.Length} reciprocal zone lines; {status}"
                );
            }
            catch (Exception exception)
            {
                passages = Array.Empty<Passage>();
                status = $"layout read failed ({exception.GetType().Name}: {exception.Message})";
                log.Line($"[zone passages] {source} to {target}: {status}");
            }
        }
        if (pending is not null || warpPending is not null || linePending is not null)
            return Array.Empty<Passage>();
        var warped = OfferedWarps(source, target, out bool loading);
        // Warps still loading keep the map pending.
        warpWaiting = loading;
        // A line the source lands on replaces the paired line of the same
        // source instance; landed lines without a pair are added after.
        var lines = passages;
        // Landed lines are merged only when the warp and line reads belong to this source's
        // current layout.
        if (warpSource.Area == source)
        {
            var landed = landedLines
                .Where(line => line.DestinationTerritory == target)
                .ToArray();
            var combined = new List<Passage>();
            combined.AddRange(passages.Select(paired =>
            {
                // Landed lines are already filtered to the target, so the default struct that
                // FirstOrDefault returns on no match has territory 0. That 0 is what marks "no
                // landed line of this instance".
                var own = landed.FirstOrDefault(line => line.SourceInstance == paired.SourceInstance);
                return own.DestinationTerritory == 0 ? paired : own;
            }));
            // Only landed lines whose source instance has no paired line are appended, so no
            // source instance appears twice.
            combined.AddRange(landed.Where(line =>
                !passages.Any(paired => paired.SourceInstance == line.SourceInstance)));
            lines = combined.ToArray();
            if (!loading)
                log.Debug(
                    $"[zone passages] {source} to {target}: {landed.Length} zone lines by their own landing, {passages.Length} paired"
                );
        }
        // While any verdict is loading nothing is returned, so a caller never sees a list missing
        // warps that are still being decided.
        if (!loading)
            return [.. lines, .. warped];
        return Array.Empty<Passage>();
    }

    /// <summary>
    /// Non-duty warps of the source that lead elsewhere and that the gate
    /// admits or has not yet decided; empty while the source's warps load.
    /// </summary>
    public IReadOnlyList<WarpPassage> WarpExits(uint source)
    {
        RefreshWarps(source);
        // A source other than the one last read, including after a layout reset, offers nothing
        // rather than another area's warps.
        if (warpPending is not null || warpSource.Area != source)
            return Array.Empty<WarpPassage>();
        var offered = new List<WarpPassage>();
        foreach (var warp in warpPassages)
        {
            // Duties and warps back into the source stay out.
            if (warp.DestinationTerritory == source || warp.Duty != 0)
                continue;
            var (verdict, _) = gate.Evaluate(warp);
            if (verdict is WarpVerdict.Allowed or WarpVerdict.Pending)
                offered.Add(warp);
        }
        return offered;
    }

    /// <summary>
    /// Non-duty, non-quest warps whose landing is in the source itself and
    /// that the gate admits or has not yet decided. Nothing is offered while
    /// the warps or any verdict are still loading.
    /// </summary>
    public IReadOnlyList<WarpPassage> InAreaWarps(uint source, out bool loading)
    {
        RefreshWarps(source);
        // The loading flag is then also raised by any single verdict still loading.
        loading = warpPending is not null || warpSource.Area != source;
        if (loading)
            return Array.Empty<WarpPassage>();
        var offered = new List<WarpPassage>();
        var diagnostics = new List<string>();
        foreach (var warp in warpPassages)
        {
            // Quest warps are excluded here, unlike in WarpExits.
            if (warp.DestinationTerritory != source || warp.Quest != 0 || warp.Duty != 0)
                continue;
            if (warp.LandingPoint is null)
            {
                diagnostics.Add($"{warp.Label} has no landing read");
                continue;
            }
            var (verdict, reason) = gate.Evaluate(warp);
            diagnostics.Add($"{warp.Label} {verdict}{(reason.Length > 0 ? ": " + reason : string.Empty)}");
            loading |= verdict is WarpVerdict.Loading;
            if (verdict is WarpVerdict.Allowed or WarpVerdict.Pending)
                offered.Add(warp);
        }
        log.Debug(
            $"[zone passages] warps within {source}: {(diagnostics.Count == 0 ? "none" : string.Join("; ", diagnostics))}"
        );
        // Offered warps are held back while any verdict is loading, even those already decided.
        if (loading)
            return new List<WarpPassage>();
        return offered;
    }

    private void RefreshWarps(uint source)
    {
        // The live layout decides whether the source's reads still hold.
        var layout = liveLayout();
        // Reads made for another area or an unready layout are dropped. Nulling the tasks means
        // their results are never applied, though they are not cancelled.
        if (!layout.Ready || layout.Territory != source)
        {
            warpSource = default;
            warpPassages = Array.Empty<WarpPassage>();
            warpPending = null;
            landedLines = Array.Empty<Passage>();
            linePending = null;
        }
        else if (warpSource != (source, layout.SelectionKey))
        {
            // Both reads restart together when the layout selection changes,
            // so warps and landed lines are always of one layout.
            warpSource = (source, layout.SelectionKey);
            warpPassages = Array.Empty<WarpPassage>();
            // Both reads are keyed by territory and selection key, so a new selection in the same
            // territory discards the old warps.
            warpPending = warps.ReadAsync(source, layout);
            landedLines = Array.Empty<Passage>();
            linePending = warps.ReadZoneLinesAsync(source, layout);
        }
        // The two reads are collected independently. One failing empties only its own list.
        if (linePending is { IsCompleted: true } lineDone)
        {
            linePending = null;
            try
            {
                (landedLines, var _) = lineDone.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                landedLines = Array.Empty<Passage>();
                log.Line(
                    $"[zone passages] zone lines from {source}: {exception.GetType().Name}: {exception.Message}"
                );
            }
        }
        if (warpPending is { IsCompleted: true } warpDone)
        {
            warpPending = null;
            try
            {
                (warpPassages, _) = warpDone.GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                warpPassages = Array.Empty<WarpPassage>();
                log.Line(
                    $"[zone passages] warps from {source}: {exception.GetType().Name}: {exception.Message}"
                );
            }
        }
    }

    /// <summary>True once this source's warps have been read for the current layout selection.</summary>
    public bool WarpsRead(uint source)
    {
        var layout = liveLayout();
        return layout.Ready
            && layout.Territory == source
            && warpPending is null
            && warpSource == (source, layout.SelectionKey);
    }

    /// <summary>The gate's verdict on a warp and its reason.</summary>
    public (WarpVerdict Verdict, string Reason) Gate(WarpPassage warp) => gate.Evaluate(warp);

    // Warps from source to target that the gate admits or has not yet
    // decided, as passages. A verdict still loading reports it through
    // loading. The diagnostic line is written only when it changes.
    private List<Passage> OfferedWarps(uint source, uint target, out bool loading)
    {
        loading = false;
        var offered = new List<Passage>();
        var diagnostics = new List<string>();
        foreach (var warp in warpPassages)
        {
            // A target equal to the source yields no warps here; warps landing inside the source
            // are offered by InAreaWarps instead.
            if (warp.DestinationTerritory != target || target == source)
                continue;
            var (verdict, reason) = gate.Evaluate(warp);
            diagnostics.Add($"{warp.Label} {verdict}{(reason.Length > 0 ? ": " + reason : string.Empty)}");
            loading |= verdict is WarpVerdict.Loading;
            if (verdict is WarpVerdict.Allowed or WarpVerdict.Pending)
                offered.Add(
                    new Passage(
                        warp.SourceInstance,
                        warp.SourcePoint,
                        warp.PopRange,
                        warp.LandingPoint ?? new Vector3(float.NaN),
                        warp.DestinationTerritory
                    )
                    { Warp = warp }
                );
        }
        var line = $"[zone passages] warps from {source} to {target}: {(diagnostics.Count == 0 ? "none" : string.Join("; ", diagnostics) + "; " + gate.LastWalk)}";
        // This runs every frame, so the line is logged only when its text differs from the last
        // one.
        if (line != warpLog)
        {
            warpLog = line;
            log.Debug(line);
        }
        return offered;
    }

    private void Begin(uint source, uint target)
    {
        requested = (source, target);
        passages = Array.Empty<Passage>();
        pending = null;
        try
        {
            // When the territory sheet is null, the first test fails and the request ends with the
            // no-path status.
            if (
                territories?.GetRowOrDefault(source) is not { } sourceArea
                || territories.GetRowOrDefault(target) is not { } targetArea
                || !TryPlanmapPath(sourceArea.Bg.ExtractText(), out var sourcePath)
                || !TryPlanmapPath(targetArea.Bg.ExtractText(), out var targetPath)
            )
            {
                status = $"territory {source} or {target} has no verified layout path";
                log.Line($"[zone passages] {status}");
                return;
            }
            status = $"reading {sourcePath} and {targetPath}";
            log.Debug($"[zone passages] {status}");
            pending = ReadAsync(source, target, sourcePath, targetPath);
        }
        catch (Exception exception)
        {
            // The territory sheet is reference data: unread it offers nothing.
            status = $"layout request failed ({exception.GetType().Name}: {exception.Message})";
            log.Line($"[zone passages] {status}");
        }
    }

    // The two planmap reads and their pairing run off the reading frame.
    private async Task<(Passage[], string)> ReadAsync(
        uint source,
        uint target,
        string sourcePath,
        string targetPath
    )
    {
        var sourceFile = data.GetFileAsync<LgbFile>(sourcePath, CancellationToken.None);
        var targetFile = data.GetFileAsync<LgbFile>(targetPath, CancellationToken.None);
        // Both files are requested before either is awaited, so the two reads overlap.
        await Task.WhenAll(sourceFile, targetFile).ConfigureAwait(false);
        var from = await sourceFile.ConfigureAwait(false);
        var to = await targetFile.ConfigureAwait(false);
        // When both files are missing, only the source path is named.
        if (from is null || to is null)
            return (
                [],
                $"missing planmap: {(from is null ? sourcePath : targetPath)}"
            );
        // The pairing walks every layer of both files, so it runs on the thread pool.
        return await Task.Run(() => Pair(from, to, source, target)).ConfigureAwait(false);
    }

    private static (Passage[], string) Pair(LgbFile source, LgbFile target, uint from, uint to)
    {
        var pairs = PairLines(
            ZoneLines(source, layer => Created(source, layer)),
            ZoneLines(target, layer => Created(target, layer)),
            from,
            to);
        // An empty result is reported as no agreement. A missing file returns earlier with its own
        // status.
        return (pairs, pairs.Length == 0
            ? "no reciprocal zone-line IDs agree between the two layouts"
            : "paired by both native destination and return instance IDs");
    }

    /// <summary>
    /// The enabled zone-line exit ranges of a layout, from the layers that
    /// <paramref name="created"/> admits.
    /// </summary>
    internal static List<ZoneLine> ZoneLines(LgbFile file, Func<int, bool> created)
    {
        var lines = new List<ZoneLine>();
        for (var i = 0; i < file.Layers.Length; i++)
        {
            if (!created(i))
                continue;
            foreach (var pair in file.Layers[i].InstanceObjects)
                if (
                    pair
                        is {
                            // The return instance may be 0. Only the territory and the destination
                            // instance must be set.
                            Object: ExitRangeInstanceObject
                            {
                                ExitType: ExitType.ZoneLine,
                                TerritoryType: not 0,
                                DestInstanceId: not 0,
                                ParentData.Enabled: not 0,
                            } exit,
                        }
                )
                    lines.Add(new ZoneLine(
                            pair.InstanceId,
                            Position(pair.Transform.Translation),
                            exit.TerritoryType,
                            exit.DestInstanceId,
                            exit.ReturnInstanceId
                        )
                        {
                            Volume = BoxVolume(exit, pair.Transform),
                        });
        }
        return lines;
    }

    internal static Passage[] PairLines(
        IEnumerable<ZoneLine> sourceLines,
        IEnumerable<ZoneLine> targetLines,
        uint from,
        uint to
    )
    {
        // Key the target map's lines back by the same native identity pair the
        // live server join uses: (their destination, their return).
        var back = new Dictionary<(uint Dest, uint Return), (uint Instance, Vector3 Position)>();
        foreach (var line in targetLines)
        {
            if (line.Target != from)
                continue;
            // The key is stored as (return, destination), the reverse of the target line's own
            // order, so a source line looks it up by its own (destination, return). A source line
            // with destination 7 and return 3 meets a target line with destination 3 and return 7.
            // On a duplicate key the first target line is kept.
            back.TryAdd((line.Return, line.Dest), (line.Instance, line.Position));
        }
        var combined = new List<Passage>();
        foreach (var line in sourceLines)
        {
            if (line.Target != to || !back.TryGetValue((line.Dest, line.Return), out var arrival))
                continue;
            combined.Add(
                new Passage(line.Instance, line.Position, arrival.Instance, arrival.Position, to)
                {
                    SourceVolume = line.Volume,
                }
            );
        }
        return combined.ToArray();
    }

    // Why a landing line between these areas is refused, or null when it is
    // not. TerritoryIntendedUse 13 is the housing district.
    internal static string? LandedRefusal(
        TerritoryType from,
        TerritoryType to
    ) =>
        from.TerritoryIntendedUse.RowId == 13
            ? "a housing district at one end: the event path, not a crossing"
            : to.TerritoryIntendedUse.RowId == 13
                ? "a housing district at one end: the event path, not a crossing"
                : from.ContentFinderCondition.RowId != 0
                    ? "out of a duty's area, where what the server does is not established"
                    : null;

    // A source line lands where its destination instance has exactly one
    // distinct loaded point in the target's pop ranges.
    internal static Passage[] LandedLines(
        IEnumerable<ZoneLine> sourceLines,
        uint from,
        uint to,
        IReadOnlyDictionary<uint, List<(Vector3 Point, LayerLoad State)>> targetPopRanges
    )
    {
        var landed = new List<Passage>();
        // A line back into the same map is no crossing.
        if (from == to)
            return Array.Empty<Passage>();
        foreach (var line in sourceLines)
        {
            if (
                line.Target != to
                || !targetPopRanges.TryGetValue(line.Dest, out var places)
            )
                continue;
            var committed = places
                .Where(place => place.State == LayerLoad.Loaded)
                .Select(place => place.Point)
                .Distinct()
                .ToArray();
            // No loaded point, or several distinct ones, leaves the landing ambiguous, and the
            // line is skipped. Distinct compares the vectors exactly, so two points that differ
            // only slightly both count.
            if (committed.Length == 1)
                landed.Add(
                    new Passage(
                        line.Instance,
                        line.Position,
                        line.Dest,
                        committed[0],
                        to
                    )
                    {
                        SourceVolume = line.Volume,
                    }
                );
        }
        return landed.ToArray();
    }

    // The planmap path of a territory's Bg path, accepted only under an
    // ffxiv or exN root, with no parent steps or backslashes and nothing
    // below its level folder.
    internal static bool TryPlanmapPath(string bg, out string path)
    {
        path = string.Empty;
        // The last "/level/" counts, and nothing after it may contain a slash. For example,
        // "ex2/a/b/level/c" gives "bg/ex2/a/b/level/planmap.lgb". "ex/a/level/c" fails because an
        // ex root needs at least one digit, and "ex2/a/level/c/d" fails because of the extra
        // folder.
        int level = bg.LastIndexOf("/level/", StringComparison.Ordinal);
        int archive = bg.IndexOf('/');
        if (
            archive <= 0
            || !(
                bg[..archive] == "ffxiv"
                || bg[..archive] is { Length: >= 3 } root
                    && root[0] == 'e'
                    && root[1] == 'x'
                    && root[2..].All(char.IsAsciiDigit)
            )
            || bg.Contains("..", StringComparison.Ordinal)
            || bg.Contains('\\')
            || level < 0
            || bg[(level + "/level/".Length)..].Contains('/')
        )
            return false;
        // Only the part before "/level/" is kept; the level name itself is replaced by
        // planmap.lgb.
        path = "bg/" + bg[..level] + "/level/planmap.lgb";
        return true;
    }

    private static Vector3 Position(Lumina.Data.Parsing.Common.Vector3 value) =>
        new(value.X, value.Y, value.Z);

    private static ExitVolume? BoxVolume(
        ExitRangeInstanceObject exit,
        Lumina.Data.Parsing.Common.Transformation transform
    )
    {
        // Only box-shaped triggers get a volume. For any other shape the exit is still listed,
        // with no volume.
        if (exit.ParentData.TriggerBoxShape != TriggerBoxShape.Box)
            return null;
        var size = Position(transform.Scale);
        var rotation = Position(transform.Rotation);
        // The transform's scale is taken as the box size. A non-positive or non-finite size, or a
        // non-finite rotation, yields no volume rather than a degenerate one.
        if (
            !float.IsFinite(size.X)
            || !float.IsFinite(size.Y)
            || !float.IsFinite(size.Z)
            || size.X <= 0
            || size.Y <= 0
            || size.Z <= 0
            || !float.IsFinite(rotation.X)
            || !float.IsFinite(rotation.Y)
            || !float.IsFinite(rotation.Z)
        )
            return null;
        return new ExitVolume(size, ExitVolume.FileRotation(rotation));
    }

    // One enabled zone line: its instance and position, the territory it
    // leads to, and its destination and return instance IDs.
    internal readonly record struct ZoneLine(
        uint Instance,
        Vector3 Position,
        uint Target,
        uint Dest,
        uint Return
    )
    {
        public ExitVolume? Volume { get; init; }
    }

    /// <summary>
    /// Only layers with FestivalID 0 are counted; festival layers are left out.
    /// </summary>
    internal static bool Created(LgbFile file, int layer) => file.Layers[layer].FestivalID == 0;

    // A way out of the source: where it starts, where it arrives and in
    // which territory, with its exit volume or the warp it stands for.
    internal readonly record struct Passage(
        uint SourceInstance,
        Vector3 SourcePoint,
        uint ArrivalInstance,
        Vector3 ArrivalPoint,
        uint DestinationTerritory
    )
    {
        public ExitVolume? SourceVolume { get; init; }
        public WarpPassage? Warp { get; init; }
    };

    private readonly record struct RawExit(
        uint Instance,
        Vector3 Position,
        uint DestinationTerritory
    )
    {
        public ExitVolume? Volume { get; init; }
    };
}
