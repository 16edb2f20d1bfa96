/*
 * Refresh builds and publishes the destination catalogue. It reads the local player's position and
 * territory once and fills six lists: active quest markers, unaccepted quest offers, zone exits,
 * aetherytes, nearby NPCs and gathering points. It sorts each list by horizontal distance, trims
 * three of them to the configured limit, and swaps in a new snapshot with a volatile write. Both
 * quest collectors feed CollectQuestMarker, which turns each marker position into one destination
 * and tries to bind it to a live object through the Level sheet. Measure produces every distance,
 * height and direction. The table from quest name to journal section is built lazily and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

// Builds the navigation catalogue: quest markers, unaccepted quest offers, zone
// exits and nearby objects, each measured from the player's position.
internal sealed partial class DestinationFinder
{
    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly GameDirections directions;
    private readonly Configuration config;
    private readonly ZoneTransitionMap transitions;
    private readonly IDataManager data;
    /// <summary>
    /// Null when the Level sheet could not be loaded. Every use goes through ?., so quest markers
    /// then carry no object link.
    /// </summary>
    private readonly ExcelSheet<Level> levels;
    /// <summary>
    /// Filled on first need by QuestSectionFor. It stays null when loading fails, so each later
    /// unaccepted offer retries the load.
    /// </summary>
    private Dictionary<string, string> questSections;
    /// <summary>
    /// Keeps repeated load failures to a single log line.
    /// </summary>
    private bool questSectionFailureLogged;
    private const int MaxMarkersPerObjective = 64;
    /// <summary>
    /// A reported list size above this is treated as a corrupt list, and no node is read.
    /// </summary>
    private const int MaxUnacceptedQuestMarkers = 512;
    private DestinationSnapshot snapshot = DestinationSnapshot.Empty;
    private bool loggedFirstSnapshot;
    /// <summary>
    /// Reset at the start of each Refresh, so at most ten skipped-icon lines are logged per
    /// refresh.
    /// </summary>
    private int unrecognizedOfferIconsLogged;

    /// <summary>
    /// A failed Level sheet load is logged and leaves levels null rather than failing construction.
    /// </summary>
    public DestinationFinder(Journal log, IObjectTable objects, IClientState clientState, GameDirections directions,
        Configuration config, ZoneTransitionMap transitions, IDataManager data)
    {
        this.log = log; this.objects = objects; this.clientState = clientState; this.directions = directions;
        this.config = config; this.transitions = transitions; this.data = data;
        try { levels = data.GetExcelSheet<Level>(); }
        catch (Exception e)
        {
            this.log.Line("[nav marker] Level sheet unavailable " +
                $"({e.GetType().Name}: {e.Message}); quest object links are disabled");
        }
    }

    // The latest published catalogue; empty while there is no local player.
    public DestinationSnapshot Snapshot => Volatile.Read(ref snapshot);

    public unsafe void Refresh()
    {
        var me = objects.LocalPlayer;
        // Without a local player the empty snapshot is published, so readers do not keep
        // destinations from an earlier position.
        if (me == null) { Volatile.Write(ref snapshot, DestinationSnapshot.Empty); return; }
        // The territory is read once, so every collector and the published snapshot agree on it.
        var origin = me.Position; var territory = clientState.TerritoryType;
        // Resets the per-refresh cap on skipped-icon log lines.
        unrecognizedOfferIconsLogged = 0;
        var quests = new List<Destination>(); var availableQuests = new List<Destination>();
        var exits = new List<Destination>(); var aetherytes = new List<Destination>();
        var nearby = new List<Destination>(); var gathering = new List<Destination>();

        CollectQuestObjectives(quests, origin, territory);
        CollectUnacceptedQuestOffers(availableQuests, origin, territory);
        // Exits pass the player's territory as both target and source, so they get a real distance
        // unless the territory id is 0. The exit's Instance travels in the objective id slot. The
        // destination territory and trigger volume are attached afterwards with a with expression.
        foreach (var exit in transitions.Exits(territory))
            exits.Add(Measure(DestinationCategory.ZoneTransitions, exit.DestinationName, exit.Position, 0, exit.Instance, 0, origin, territory, territory) with
            {
                ExitTerritory = exit.DestinationTerritory,
                ExitVolume = exit.Volume
            });
        CollectObjects(aetherytes, nearby, gathering, origin, me.GameObjectId, territory);
        // Cross-territory entries carry infinite distance, so sorting places them after every
        // same-territory entry.
        quests.Sort(ByDistance); availableQuests.Sort(ByDistance); exits.Sort(ByDistance);
        aetherytes.Sort(ByDistance); nearby.Sort(ByDistance); gathering.Sort(ByDistance);
        // Only aetherytes, nearby and gathering are trimmed; quest, offer and exit lists keep
        // every entry. A NavLimit below 1 is raised to 1 with a log line.
        var limit = Clamped(config.NavLimit, 1, "navlimit");
        Truncate(aetherytes, limit); Truncate(nearby, limit); Truncate(gathering, limit);
        // The snapshot is published only after all lists are sorted and trimmed, so a reader swaps
        // from one complete catalogue to the next.
        Volatile.Write(ref snapshot, new DestinationSnapshot(territory, quests, availableQuests, exits, aetherytes, nearby, gathering));
        // Logged once per finder instance: on the first refresh that has a local player.
        if (!loggedFirstSnapshot)
        {
            loggedFirstSnapshot = true;
            log.Line($"[nav] first catalogue in territory {territory}: {quests.Count} " +
                $"active quest destination(s), {availableQuests.Count} available quest " +
                $"destination(s), {exits.Count} exit(s), {aetherytes.Count} aetheryte(s), " +
                $"{nearby.Count} nearby, {gathering.Count} gathering");
        }
    }

    /// <summary>
    /// Ascending horizontal distance. List.Sort is not stable, so entries at equal distance may
    /// change order between refreshes.
    /// </summary>
    private static int ByDistance(Destination a, Destination b) => a.Distance.CompareTo(b.Distance);
    private static void Truncate(List<Destination> list, int limit)
    {
        // Example: 12 entries with limit 5 removes indexes 5 through 11 and keeps the five
        // nearest.
        if (list.Count > limit) list.RemoveRange(limit, list.Count - limit);
    }

    /// <summary>
    /// Values at or above the floor pass unchanged. For example, navlimit 0 with floor 1 logs a
    /// line and returns 1.
    /// </summary>
    private int Clamped(int value, int floor, string name)
    {
        if (value >= floor) return value;
        log.Line($"[nav] {name} is {value}, which is below the minimum of {floor}; using {floor}");
        return floor;
    }

    /// <summary>
    /// Also rejects NaN and infinities. NaN fails the &gt;= test and +infinity fails IsFinite, so
    /// both fall back to the floor.
    /// </summary>
    private float Clamped(float value, float floor, string name)
    {
        if (value >= floor && float.IsFinite(value)) return value;
        log.Line($"[nav] {name} is {value}, which is not a usable distance; using {floor}");
        return floor;
    }

    /// <summary>
    /// Reads the map's fixed quest marker array. Hidden markers are filtered later, in
    /// CollectQuestMarker.
    /// </summary>
    private unsafe void CollectQuestObjectives(List<Destination> into, Vector3 origin, uint sourceTerritory)
    {
        var map = FFXIVClientStructs.FFXIV.Client.Game.UI.Map.Instance();
        // With no map instance yet, this refresh has no active quest destinations.
        if ((nint)map == 0) return;
        var markers = map->QuestMarkers;
        for (var i = 0; i < markers.Length; i++)
        {
            // Taken by ref, so the marker struct is read where it lives rather than copied.
            ref var marker = ref markers[i];
            CollectQuestMarker(into, ref marker, origin, sourceTerritory, false);
        }
    }

    // Walks the map's unaccepted quest marker list, a doubly linked list with a
    // sentinel head, validating every link and refusing oversized lists.
    private unsafe void CollectUnacceptedQuestOffers(List<Destination> into, Vector3 origin,
        uint sourceTerritory)
    {
        var map = FFXIVClientStructs.FFXIV.Client.Game.UI.Map.Instance();
        if ((nint)map == 0) return;
        ref readonly var offers = ref map->UnacceptedQuestMarkers.WithOps;
        var count = offers.Size;
        var node = offers.Head;
        // The size is checked first, so an empty list returns quietly without a log line, whatever
        // its head holds.
        if (count == 0) return;
        if ((nint)node == 0 || count > MaxUnacceptedQuestMarkers)
        {
            log.Line($"[nav offer] invalid unaccepted marker list: size {count}, " +
                $"head {((nint)node == 0 ? "null" : "present")}");
            return;
        }
        // Results go into a local list and reach the caller's list only after the whole ring
        // validates, so a broken list contributes nothing. The counters feed only the summary log
        // line.
        var collected = new List<Destination>(); var hidden = 0; var blank = 0; var unpositioned = 0;
        var zeroLevel = 0;
        var byIcon = new SortedDictionary<uint, int>();
        // The head is the sentinel and holds no marker. The walk starts at its Next, and previous
        // tracks the back-link each node must carry.
        var previous = node; var cursor = node->Next;
        for (ulong i = 0; i < count; i++)
        {
            // Each step needs a non-null node that is not the sentinel and points back to the node
            // just left. Example: with size 3, reaching the head at i = 2 means the ring is
            // shorter than its size, so the walk aborts.
            if ((nint)cursor == 0 || (nint)cursor == (nint)node || cursor->Previous != previous)
            {
                log.Line($"[nav offer] unaccepted marker link failed at {i} of {count}");
                return;
            }
            ref var marker = ref cursor->Value;
            // Hidden offers are only counted here. Unlike active markers, offers are still
            // collected when not rendered.
            if (!marker.ShouldRender) hidden++;
            if (ReadLabel(ref marker).Length == 0) blank++;
            var positions = Positions(ref marker);
            if (positions.Count == 0) unpositioned++;
            foreach (var p in positions)
            {
                byIcon[p.IconId] = byIcon.GetValueOrDefault(p.IconId) + 1;
                if (p.Level == 0) zeroLevel++;
            }
            CollectQuestMarker(collected, ref marker, origin, sourceTerritory, true);
            previous = cursor; cursor = cursor->Next;
        }
        // After exactly size steps, the cursor must be back at the sentinel and the sentinel's
        // Previous must be the last node visited; otherwise the size and the links disagree.
        if ((nint)cursor != (nint)node || (nint)node->Previous != (nint)previous)
        {
            log.Line($"[nav offer] unaccepted marker list did not close after {count} nodes");
            return;
        }
        into.AddRange(collected);
        log.Line($"[nav offer] {count} unaccepted markers yielded {collected.Count} " +
            $"visible, unlocked quest destinations; notRendered={hidden}, " +
            $"emptyLabel={blank}, emptyPositions={unpositioned}, zeroLevel={zeroLevel}, " +
            $"icons=[{string.Join(", ", byIcon.Select(icon => $"{icon.Key}:{icon.Value}"))}]");
    }

    /// <summary>
    /// Trimming makes a whitespace-only label count as empty, so that marker is skipped.
    /// </summary>
    private static string ReadLabel(ref MarkerInfo marker) =>
        marker.Label.ToString().Trim();

    /// <summary>
    /// Expands one marker into one destination per position entry. Active markers need
    /// ShouldRender. Offers skip that check, but each position needs a recognized offer icon and a
    /// nonzero Level id.
    /// </summary>
    private void CollectQuestMarker(List<Destination> into, ref MarkerInfo marker,
        Vector3 origin, uint sourceTerritory, bool unaccepted)
    {
        if (!unaccepted && !marker.ShouldRender) return;
        var label = ReadLabel(ref marker);
        if (label.Length == 0) return;
        var objectiveId = marker.ObjectiveId;
        // Advances only when a destination is added, so skipped positions leave no gaps in the
        // ordinals.
        var ordinal = 0;
        foreach (var (position, territory, level, radius, type, iconId) in Positions(ref marker))
        {
            var offerKind = unaccepted ? OfferKind(iconId) : QuestOfferKind.None;
            if (unaccepted && offerKind == QuestOfferKind.None)
            {
                // The post-increment counts every skip but logs only the first ten per refresh.
                if (unrecognizedOfferIconsLogged++ < 10)
                    log.Line($"[nav offer] skipped icon {iconId} for " +
                        $"unaccepted marker {objectiveId}, level {level}");
                continue;
            }
            // Offers with Level id 0 are dropped without a log line; the caller has already
            // tallied them as zeroLevel.
            if (unaccepted && level == 0)
            {
                continue;
            }
            log.Line($"[nav marker] objective {objectiveId} level {level} " +
                $"type {type} icon {iconId} offer {offerKind} radius {radius:F2} at " +
                $"({position.X:F2},{position.Y:F2},{position.Z:F2}) territory {territory}");
            uint objectBaseId = 0;
            var objectKind = ObjectKind.None;
            var objectId = 0ul;
            // A Level row links the marker to a placed object only when the row's territory
            // matches the marker's territory and the row names an object.
            var authoredLevel = levels?.GetRowOrDefault(level);
            if (authoredLevel is { } linkedLevel &&
                linkedLevel.Territory.RowId == territory && linkedLevel.Object.RowId != 0)
            {
                log.Line($"[nav marker] level {level} instance type {linkedLevel.Type}, " +
                    $"object {linkedLevel.Object.RowId}, authored radius {linkedLevel.Radius:F2}");
                // Any other Level type keeps objectKind None, which skips the live lookup below,
                // though objectBaseId still carries the row's object.
                objectBaseId = linkedLevel.Object.RowId;
                // 8 = event NPC, 12 = aetheryte, 45 = event object.
                objectKind = linkedLevel.Type switch
                {
                    8 => ObjectKind.EventNpc,
                    12 => ObjectKind.Aetheryte,
                    45 => ObjectKind.EventObj,
                    _ => ObjectKind.None
                };
            }
            else
            {
                // When no object link applies, the row is fetched again only so its details,
                // including its own territory, reach the log.
                authoredLevel = levels?.GetRowOrDefault(level);
                if (authoredLevel is { } activeLevel)
                {
                    log.Line($"[nav marker] level {level} instance type {activeLevel.Type}, " +
                        $"object {activeLevel.Object.RowId}, authored radius " +
                        $"{activeLevel.Radius:F2}, authored territory " +
                        $"{activeLevel.Territory.RowId}");
                }
            }
            // The live lookup runs only for markers in the player's territory. It scans the object
            // table for targetable objects of the same kind and base id.
            if (objectKind != ObjectKind.None)
            {
                var liveId = 0ul;
                var ambiguous = false;
                if (territory == sourceTerritory)
                {
                    foreach (var live in objects)
                    {
                        if (live != null && live.ObjectKind == objectKind &&
                            live.BaseId == objectBaseId && live.IsTargetable)
                        {
                            // A second match marks the link ambiguous and stops the scan. An
                            // ambiguous or absent match leaves QuestObjectId 0, so no particular
                            // object is claimed.
                            if (liveId != 0) { ambiguous = true; break; }
                            liveId = live.GameObjectId;
                        }
                    }
                }
                objectId = ambiguous ? 0 : liveId;
                log.Line($"[nav marker] level {level} identifies {objectKind} " +
                    $"base {objectBaseId}; live match " +
                    $"{(ambiguous ? "ambiguous" : objectId == 0 ? "not loaded" : $"{objectId:X}")}");
            }
            // Measure's own object id stays 0; any live object is attached through QuestObjectId.
            // MarkerRadius is kept only for type 0 markers with a finite radius in (0, 1000], so a
            // radius of 1500 or NaN becomes 0. Section name and Level id are filled only for
            // offers.
            into.Add(Measure(unaccepted ? DestinationCategory.AvailableQuests : DestinationCategory.Quests,
                label, position, 0,
                objectiveId, ordinal++, origin, territory, sourceTerritory) with
            {
                MarkerRadius = type == 0 && float.IsFinite(radius) && radius > 0 && radius <= 1000 ? radius : 0,
                QuestObjectBaseId = objectBaseId,
                QuestObjectKind = objectKind,
                QuestObjectId = objectId,
                QuestMarkerPosition = position,
                QuestOffer = offerKind,
                QuestSectionName = unaccepted ? QuestSectionFor(label) : string.Empty,
                QuestOfferLevelId = unaccepted ? level : 0
            });
        }
    }

    // Maps the icon of an unaccepted quest marker to the kind of offer it shows.
    private static QuestOfferKind OfferKind(uint iconId) => iconId switch
    {
        71141 => QuestOfferKind.ContentUnlock,
        71201 => QuestOfferKind.MainScenario,
        71221 => QuestOfferKind.SideQuest,
        71001 or 71021 or 71146 or 71206 or 71226 => QuestOfferKind.Unspecified,
        _ => QuestOfferKind.None
    };

    /// <summary>
    /// Returns the journal section for an offer's label. It returns empty when the label is
    /// unknown, shared across sections, or the table failed to load.
    /// </summary>
    private string QuestSectionFor(string label)
    {
        // A failed build leaves the table null, so the next call tries again.
        questSections ??= LoadQuestSections();
        return questSections is not null && questSections.TryGetValue(label, out var section) ?
            section : string.Empty;
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive map from trimmed quest name to the trimmed name of its
    /// journal section, found by following genre to category to section.
    /// </summary>
    private Dictionary<string, string> LoadQuestSections()
    {
        try
        {
            var quests = data.GetExcelSheet<Quest>() ??
                throw new InvalidOperationException("Quest sheet unavailable");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var conflicts = new HashSet<string>(StringComparer.Ordinal);
            // A quest name shared by quests of different journal sections is
            // left untyped.
            foreach (var quest in quests)
            {
                var label = quest.Name.ExtractText().Trim();
                // Nameless quests, names already in conflict, and quests with genre row 0 are
                // skipped.
                if (label.Length == 0 || conflicts.Contains(label) ||
                    quest.JournalGenre.RowId == 0) continue;
                // A missing link anywhere in the genre, category or section chain yields an empty
                // type, and that quest is skipped.
                var type = quest.JournalGenre.ValueNullable?.JournalCategory.ValueNullable?
                    .JournalSection.ValueNullable?.Name.ExtractText().Trim() ?? string.Empty;
                if (type.Length == 0) continue;
                // Example: two quests named X, one in section A and one in B. The first stores
                // X→A; the second finds the mismatch, removes X and marks it conflicting, so later
                // quests named X are ignored. Duplicates within one section just rewrite the same
                // value.
                if (result.TryGetValue(label, out var existing) &&
                    !string.Equals(existing, type, StringComparison.Ordinal))
                {
                    result.Remove(label);
                    conflicts.Add(label);
                    continue;
                }
                result[label] = type;
            }
            log.Line($"[nav offer] loaded {result.Count} unique localized quest types; " +
                $"{conflicts.Count} conflicting names left untyped");
            return result;
        }
        catch (Exception e)
        {
            // Returning null signals failure to QuestSectionFor.
            if (!questSectionFailureLogged)
            {
                questSectionFailureLogged = true;
                log.Line("[nav offer] quest taxonomy unavailable: " + e.GetType().Name);
            }
            return null;
        }
    }

    /// <summary>
    /// Sorts live objects into three lists: aetherytes, gathering points, and event NPCs that
    /// TalkableNpc accepts. The player, unnamed objects and anything beyond the clamped NavRange
    /// are dropped.
    /// </summary>
    private unsafe void CollectObjects(List<Destination> aetherytes, List<Destination> nearby,
        List<Destination> gathering, Vector3 origin, ulong playerId, uint territory)
    {
        // A NavRange below 1, or one that is not finite, becomes 1.
        var navRange = Clamped(config.NavRange, 1f, "navrange");
        foreach (var o in objects)
        {
            if (o == null || o.GameObjectId == playerId) continue;
            var category = o.ObjectKind switch
            {
                ObjectKind.Aetheryte => (DestinationCategory?)DestinationCategory.Aetherytes,
                ObjectKind.GatheringPoint => DestinationCategory.Gathering,
                ObjectKind.EventNpc => DestinationCategory.Nearby,
                _ => null
            };
            if (category is null) continue;
            if (category == DestinationCategory.Nearby && !TalkableNpc.Matches(o)) continue;
            var name = o.Name.TextValue.Trim();
            if (name.Length == 0) continue;
            // Objects share the player's territory, so the distance is real unless the territory
            // id is 0. In that case it is infinite and exceeds any finite range, so the object is
            // dropped.
            var destination = Measure(category.Value, name, o.Position, o.GameObjectId, 0, 0,
                origin, territory, territory);
            if (destination.Distance > navRange) continue;
            switch (category.Value)
            {
                case DestinationCategory.Aetherytes: aetherytes.Add(destination); break;
                case DestinationCategory.Gathering: gathering.Add(destination); break;
                default: nearby.Add(destination); break;
            }
        }
    }

    /// <summary>
    /// Distance is horizontal only (X and Z). The height difference is kept separately, and the
    /// direction uses the same X/Z offset. Example: origin (0,0,0) and target (3,5,4) give distance
    /// 5 and height 5. A target in another territory, or with territory 0, gets +infinity distance,
    /// NaN height and an empty direction.
    /// </summary>
    private Destination Measure(DestinationCategory category, string name, Vector3 position,
        ulong objectId, uint objectiveId, int ordinal, Vector3 origin, uint targetTerritory,
        uint sourceTerritory)
    {
        if (targetTerritory == 0 || targetTerritory != sourceTerritory)
            return new Destination(category, name, position, objectId, objectiveId, ordinal,
                targetTerritory, float.PositiveInfinity, float.NaN, string.Empty);
        var delta = position - origin;
        var horizontal = new Vector2(delta.X, delta.Z).Length();
        return new Destination(category, name, position, objectId, objectiveId, ordinal,
            targetTerritory, horizontal, delta.Y,
            directions.Of(delta.X, delta.Z));
    }
}
