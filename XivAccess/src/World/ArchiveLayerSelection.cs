using System.Globalization;
using System.Text;

namespace XivAccess.World;

// Choose which layer of a scene the running game draws.
//
// A scene can hold several filters, and the active layout decides which one is drawn. When that
// cannot be told from the layout state, the selection falls back to the layers every candidate
// filter creates.

internal sealed class ArchiveLayerSelection {
    private readonly ArchiveLayoutState state;
    private readonly ArchiveSceneFilter? filter;
    private readonly bool exact;
    private readonly uint[] candidateKeys;

    private ArchiveLayerSelection(ArchiveLayoutState state, ArchiveSceneFilter? filter, bool exact,
        uint[] candidateKeys, string description) {
        this.state = state;
        this.filter = filter;
        this.exact = exact;
        this.candidateKeys = candidateKeys;
        Description = description;
    }

    public string Description { get; }

    // The filter key whose layers are drawn, or null when the drawn set is not one filter's.
    public uint? FilterKey => exact ? filter?.Key : null;

    public bool Exact => exact;

    public static ArchiveLayerSelection Choose(ArchiveScene scene, ArchiveLayoutState state) {
        var filters = new SortedDictionary<uint, ArchiveSceneFilter>();
        // TryAdd keeps the first filter for a repeated key. The sorted dictionary orders keys
        // ascending, so every later loop over it meets the lowest key first.
        foreach (var filter in scene.Filters) filters.TryAdd(filter.Key, filter);
        var keys = filters.Keys.ToArray();

        // A fallback never has a filter and is never exact, so FilterKey is null for it. It still
        // carries every candidate key.
        ArchiveLayerSelection Fallback(string why) => new(state, null, false, keys,
            "fallback, " + why + ": only layers every candidate filter creates");

        if (!state.Ready) return Fallback("the layout inputs are not verified (" + state.NotReadyReason + ")");

        // Without a territory only the layout's filter key can decide.
        if (state.TerritoryTypeId == 0) {
            if (state.LayerFilterKey == 0) {
                // Housing layouts, and scenes without filters, take no filter here.
                if (state.LayoutType != 6 && keys.Length != 0)
                    return Fallback("the active layout has neither a territory nor a filter key, " +
                                    "which the traced scene load (0x140717AF0) does not leave");
                return new ArchiveLayerSelection(state, null, true, keys,
                    "no filter: the active layout has neither a territory nor a filter key");
            }

            // A nonzero key that this scene does not define means the layout belongs to another
            // scene. Guessing a filter here would be wrong, so it falls back.
            if (!filters.TryGetValue(state.LayerFilterKey, out var overridden))
                return Fallback("the active layout's filter key " + state.LayerFilterKey +
                                " is not in this scene, so the layout is not this scene's");

            return new ArchiveLayerSelection(state, overridden, true, keys,
                "filter " + overridden.Key + " by the active layout's filter key");
        }

        // The active layout's territory must be the current one before any filter is matched.
        if (state.TerritoryTypeId != state.Territory)
            return Fallback("the active layout's territory " + state.TerritoryTypeId +
                            " is not the current " + $"territory {state.Territory}");

        // The lowest key whose content reference matches the content the player is in.
        if (state.CfcId != 0)
            foreach (var candidate in filters.Values)
                if (candidate.CfcId == state.CfcId)
                    return new ArchiveLayerSelection(state, candidate, true, keys,
                        "filter " + candidate.Key + ", the lowest key for content " + state.CfcId);

        // This is reached only when no filter names the current content. It takes the lowest key
        // naming the territory.
        foreach (var candidate in filters.Values)
            if (candidate.TerritoryTypeId == state.TerritoryTypeId)
                return new ArchiveLayerSelection(state, candidate, true, keys,
                    "filter " + candidate.Key + ", the lowest key for territory " +
                    state.TerritoryTypeId + (state.CfcId != 0
                        ? $" (no filter names content {state.CfcId})"
                        : string.Empty));

        if (keys.Length != 0)
            return Fallback("no filter of this scene names territory " + state.TerritoryTypeId +
                            ", so the layout " + "may not be this scene's");

        // A scene with no filters is exact with no filter, because there is nothing to choose
        // between.
        return new ArchiveLayerSelection(state, null, true, keys, "no filter: the scene has none");
    }

    // Whether the game creates the layer: under an exact selection by its one filter; under a fallback
    // only when every candidate filter creates it, not when none does, and unknown in between. A
    // festival layer the filters create then depends on the active festivals.
    public LayerLoad Classify(ArchiveLayer layer, out string reason) {
        LayerLoad load;
        if (exact) {
            load = Predicate(layer, state.LayoutType, filter?.Key, filter is not null) ? LayerLoad.Loaded : LayerLoad.NotLoaded;
            reason = filter is { } chosen ? "filter " + chosen.Key : "no filter";
        } else {
            var total = Math.Max(1, candidateKeys.Length);
            var created = candidateKeys.Length == 0
                ? Predicate(layer, state.LayoutType, null, false) ? 1 : 0
                : candidateKeys.Count(key => Predicate(layer, state.LayoutType, key, true));
            load = created == total ? LayerLoad.Loaded : created == 0 ? LayerLoad.NotLoaded : LayerLoad.Unknown;
            reason = $"layer {layer.Key} is created by {created} of {total} candidate filters";
        }

        if (load == LayerLoad.Loaded && layer.FestivalId != 0) load = Festival(layer, out reason);
        return load;
    }

    // The visibility test for one layer under one filter: variant, the byte at +0x1C, then the
    // layer's own filter operation against the filter key.
    private static bool Predicate(ArchiveLayer layer, int type, uint? key, bool haveFilter) {
        // Type 3 accepts variants 0 and 1. Every other type accepts only variant 0.
        if (type == 3 ? layer.Variant > 1 : layer.Variant != 0) return false;
        if (layer.Byte1C != 0) return false;
        // Without a filter the layer's filter operation is ignored.
        if (!haveFilter) return true;

        // Op 1 includes the layer only for the listed keys, and op 2 excludes them. An unknown op
        // hides the layer. The key is dereferenced, so a caller passing haveFilter must pass a
        // key.
        return layer.FilterOp switch {
            0 => true,
            1 => layer.FilterKeys.Contains(key!.Value),
            2 => !layer.FilterKeys.Contains(key!.Value),
            _ => false,
        };
    }

    // Whether the active festivals keep a festival-gated layer. The low half of each entry is the
    // festival id, the high half the phase; a layer without a phase matches any phase of its id.
    // The result is unknown when the selection is not exact, the festivals are still changing, or
    // the layout is a housing one.
    private LayerLoad Festival(ArchiveLayer layer, out string reason) {
        reason = "festival " + layer.FestivalId + "/" + layer.FestivalPhase;

        // An inexact selection or a festival list still changing gives Unknown, not NotLoaded.
        // This avoids reporting a layer as hidden too early.
        if (!exact || !state.FestivalsSettled) return LayerLoad.Unknown;
        if (state.HousingType != 0) {
            reason += " in a housing layout, whose variant is live";
            return LayerLoad.Unknown;
        }

        // A layer whose variant is not the layout's variant never loads.
        if (layer.Variant != state.HousingVariant) return LayerLoad.NotLoaded;

        var active = state.ActiveFestivals;
        // Entries whose low half is 0 name no festival. A list made only of those loads no
        // festival layer.
        if (!active.Any(entry => (entry & 0xFFFFu) != 0)) return LayerLoad.NotLoaded;

        // Festival id 5 with phase 2 packs to 0x00020005, the same packing as the active entries.
        var full = ((uint)layer.FestivalPhase << 16) | layer.FestivalId;
        bool match;
        if (layer.FestivalPhase == 0)
            match = active.Any(entry => (entry & 0xFFFFu) == layer.FestivalId);
        else
            match = ((ReadOnlySpan<uint>)active).Contains(full);
        return match ? LayerLoad.Loaded : LayerLoad.NotLoaded;
    }

    // Why this layout is or is not trusted, plus what was read, for a figure's reason line.
    public static string Describe(ArchiveLayoutState state) {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture,
            $"territory {state.Territory}, ");

        // An unverified state stops after the territory, so none of its other fields appear in the
        // line.
        if (!state.Ready) return text.Append(CultureInfo.InvariantCulture,
                $"not verified: {state.NotReadyReason}")
            .ToString();

        text.Append(CultureInfo.InvariantCulture,
            $"layout type {state.LayoutType}, " +
            $"territory field {state.TerritoryTypeId}, content {state.CfcId}, " +
            $"filter key {state.LayerFilterKey}, housing {state.HousingType} " +
            $"variant {state.HousingVariant}, " +
            $"festivals [{string.Join(",", state.ActiveFestivals.Select(entry => $"{entry & 0xFFFFu}/{entry >> 16}"))}]" +
            $"{(state.FestivalsSettled ? string.Empty : " (changing)")}");
        if (state.Diagnostics.Length > 0) text.Append("; ").Append(state.Diagnostics);
        return text.ToString();
    }
}
