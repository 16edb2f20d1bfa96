using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.LayoutEngine;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>Follows which archive layers the game currently has selected, so the planner replays the selection it must — a different location on the same territory changes which layers are meant to load, and a layout seen earlier cannot be assumed to still be the one in place. Every fault and every unsafe reading marks the selection unverified; after repeated faults it stops reading, and nothing it does changes the game.</summary>
internal sealed class ArchiveLayoutWatcher
{
    private readonly IArchiveFileSource source;
    private readonly ZoneSketch zoneSketch;
    private readonly Journal log;

    private ArchiveLayoutState current = ArchiveLayoutState.Unverified("not read yet", 0);
    private Sample last;
    private (string Root, ArchiveLayoutState State)? predicted;
    private int faults;
    private bool pinRefused;

    public ArchiveLayoutWatcher(IArchiveFileSource source, ZoneSketch zoneSketch, Journal log)
    {
        this.source = source;
        this.zoneSketch = zoneSketch;
        this.log = log;
    }

    /// <summary>The layer selection as last worked out; unverified whenever anything the reading depends on is in doubt.</summary>
    public ArchiveLayoutState Current => current;

    public void OnUpdate()
    {
        if (faults >= 3)
            return;
        if (!ClientBuildPin.Matches)
        {
            // The refusal is applied and logged once; later updates return without touching the
            // state.
            if (pinRefused)
                return;
            pinRefused = true;
            current = ArchiveLayoutState.Unverified("an unchecked game build: " + ClientBuildPin.Refusal, 0);
            log.Line("[map state] layer selection off on an unchecked game build: " + ClientBuildPin.Refusal);
            return;
        }
        Sample sample;
        try
        {
            sample = Read();
            faults = 0;
        }
        catch (Exception e)
        {
            current = ArchiveLayoutState.Unverified($"the read failed ({e.GetType().Name})", 0);
            // Clearing the last sample makes the next good read count as a change, so the
            // unverified state set here is always replaced.
            last = default;
            // Three failed reads in a row stop all further reading for the life of the watcher,
            // and the full exception is logged once at that point; any successful read resets the
            // count.
            if (++faults >= 3)
                log.Line($"[map state] stopped reading the layout after repeated faults: {e}");
            return;
        }
        // Comparing the territory as well as the sample rebuilds the state even when every reading
        // matches the last pass, so a state left over from another territory is never kept.
        if (!sample.Equals(last) || current.Territory != sample.Territory)
        {
            last = sample;
            current = sample.ToState();
            if (current.Ready)
                log.Debug($"[map state] ready: {ArchiveLayerSelection.Describe(current)}");
        }
        if (!current.Ready)
            return;
        var root = zoneSketch.CapturedTerritory == current.Territory ? zoneSketch.ArchiveRoot : null;
        // Predictions run only in developer mode, only with a sketch captured for this territory,
        // and at most once per root and state object; a new state built after a change counts as
        // new even when its values match.
        if (!Journal.Developer || root == null || predicted is { } done && done.Root == root && ReferenceEquals(done.State, current))
            return;
        // Recorded before the task starts, so later updates with the same root and state do not
        // queue a second prediction while this one is still running.
        predicted = (root, current);
        // The task works on a copy taken now, so later changes to the current state do not reach a
        // prediction already under way.
        var state = current;
        _ = Task.Run(async () =>
        {
            try
            {
                var planned = await ArchiveCorridorPlanner.PredictLayers(source, root, state, CancellationToken.None).ConfigureAwait(false);
                log.Debug("[map state] prediction for " + root + ": " + planned);
            }
            catch (Exception e)
            {
                log.Line($"[map state] prediction for {root} failed: {e.GetType().Name}: {e.Message}");
            }
        });
    }

    /// <summary>Reads the game's own selection state, stopping at the first stage that is not ready yet.</summary>
    private static unsafe Sample Read()
    {
        Sample sample = default;
        var game = GameMain.Instance();
        if (game == null)
            return sample with { Stage = 1 };
        sample.Territory = game->CurrentTerritoryTypeId;
        sample.GameLoadState = game->TerritoryLoadState;
        sample.GameFilterKey = game->CurrentTerritoryFilterKey;
        sample.GameTransitionFilterKey = game->TransitionTerritoryFilterKey;
        sample.GameCfc = game->CurrentContentFinderConditionId;
        sample.GameFestivals = Pack(game->ActiveFestivals);
        var world = LayoutWorld.Instance();
        if (world == null)
            return sample with { Stage = 2 };
        var layout = world->ActiveLayout;
        if (layout == null)
            return sample with { Stage = 3 };
        sample.InitState = layout->InitState;
        // Stops at the first stage that is not finished; ToState turns stages 1 to 5 into an
        // unverified state with a reason, and only stage 6 carries layout fields.
        if (layout->InitState != 7)
            return sample with { Stage = 4 };
        // The layout can finish its init before GameMain reports the territory loaded, so both
        // must agree before any layer field is read.
        if (game->TerritoryLoadState != 2)
            return sample with { Stage = 5 };
        // The housing variant, the layer count and the per-load override count are read at raw
        // byte offsets from the layout rather than through named fields.
        var raw = (byte*)layout;
        sample.Stage = 6;
        sample.LayoutType = layout->Type;
        sample.TerritoryTypeId = layout->TerritoryTypeId;
        sample.CfcId = layout->CfcId;
        sample.LayerFilterKey = layout->LayerFilterKey;
        sample.HousingType = layout->HousingType;
        sample.HousingVariant = raw[404];
        sample.Festivals = Pack(layout->ActiveFestivals);
        sample.FestivalStatus = layout->FestivalStatus;
        sample.FestivalTransition = layout->InsideFestivalTransitionLayerUpdate;
        sample.FestivalAdds = layout->FestivalLayersToAdd.LongCount;
        sample.FestivalRemoves = layout->FestivalLayersToRemove.LongCount;
        sample.Layers = *(long*)(raw + 0x230);
        sample.PerLoadOverrides = *(long*)(raw + 0x2C8);
        return sample;
    }

    /// <summary>Packs up to eight festival records into four words, each record as its phase over its number.</summary>
    private static (ulong, ulong, ulong, ulong) Pack(Span<GameMain.Festival> festivals)
    {
        Span<ulong> words = stackalloc ulong[4];
        // Festivals past the eighth are dropped and unused slots stay zero, so the comparison with
        // the last sample only sees the first eight.
        for (var i = 0; i < festivals.Length && i < 8; i++)
            words[i / 2] |= (ulong)(uint)(festivals[i].Phase << 16 | festivals[i].Id) << (32 * (i % 2));
        return (words[0], words[1], words[2], words[3]);
    }

    private static uint[] Unpack((ulong, ulong, ulong, ulong) packed)
    {
        var words = new[] { packed.Item1, packed.Item2, packed.Item3, packed.Item4 };
        var festivals = new uint[8];
        // Always yields eight entries, zeros included, whatever number of festivals was packed.
        for (var i = 0; i < festivals.Length; i++)
            festivals[i] = (uint)(words[i / 2] >> (32 * (i % 2)));
        return festivals;
    }

    /// <summary>The raw readings one pass parses from, compared with the last pass to see whether anything changed.</summary>
    private record struct Sample : IEquatable<Sample>
    {
        public int Stage;
        public uint Territory, GameLoadState, GameFilterKey, GameTransitionFilterKey;
        public ushort GameCfc;
        public (ulong, ulong, ulong, ulong) GameFestivals, Festivals;
        public int InitState, LayoutType, HousingType;
        public uint TerritoryTypeId, CfcId, LayerFilterKey, FestivalStatus;
        public byte HousingVariant;
        public bool FestivalTransition;
        public long FestivalAdds, FestivalRemoves, Layers, PerLoadOverrides;

        public readonly ArchiveLayoutState ToState()
        {
            var reason = Stage switch
            {
                0 => "not read yet",
                1 => "GameMain is not available",
                2 => "LayoutWorld is not available",
                3 => "there is no active layout",
                4 => $"the active layout's init state is {InitState}, not 7",
                5 => $"the territory load state is {GameLoadState}, not 2 (loaded)",
                _ => string.Empty,
            };
            if (Stage != 6)
                return ArchiveLayoutState.Unverified(reason, Territory);
            var festivals = Unpack(GameFestivals);
            // Only festival status 0 or 5, outside a transition and with no festival layers queued, counts as settled.
            var settled = FestivalStatus is 0 or 5 && !FestivalTransition && FestivalAdds == 0 && FestivalRemoves == 0;
            return new ArchiveLayoutState(true, string.Empty, Territory, LayoutType, TerritoryTypeId, CfcId, LayerFilterKey, HousingType, HousingVariant, Unpack(Festivals), settled)
            {
                Layers = Layers,
                Diagnostics = $"festival status {FestivalStatus}, transition {FestivalTransition}, "
                    + $"festival layers to add {FestivalAdds} and remove {FestivalRemoves}, {Layers} "
                    + $"layers loaded, per-load override list size {PerLoadOverrides}; GameMain load state {GameLoadState}, territory {Territory}, filter key {GameFilterKey}, transition "
                    + $"filter key {GameTransitionFilterKey}, content {GameCfc}, festivals "
                    + $"[{string.Join(",", festivals.Select(entry => $"{entry & 0xFFFF}/{entry >> 16}"))}]",
            };
        }
    }
}


/// <summary>A snapshot for one archive: tiles with input, stored tiles and bytes, built tiles, busy time and the number of workers.</summary>
internal sealed record MapObservation(string Root, int TilesWithInput, int StoredTiles, long StoredBytes, int BuiltTiles, double BusyMilliseconds, int Workers);

/// <summary>A low and a high bound for an estimate; sums and products combine the bounds pairwise.</summary>
internal readonly record struct EstimateRange(double Low, double High)
{
    public static EstimateRange operator +(EstimateRange a, EstimateRange b) => new(a.Low + b.Low, a.High + b.High);
    public EstimateRange Times(EstimateRange other) => new(Low * other.Low, High * other.High);
}
