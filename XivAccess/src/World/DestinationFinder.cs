using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using FFXIVClientStructs.STD;
using FFXIVClientStructs.STD.Helper;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// Collects candidate destinations from the game's own state, on the game
/// thread: quest objectives and quest offers from the map's quest markers,
/// zone transitions from the transition map, and aetherytes, NPCs, objects
/// and gathering nodes from the object table. Each candidate is measured as
/// distance and bearing from the player and sorted nearest first.
///
/// The finder does not write text, it publishes an immutable snapshot that a
/// hotkey reads later, off the game thread, to compose the buffer. Refreshing
/// once a frame means a quest objective that is completed between announcements
/// is never listed, and a gathering node that stops being targetable vanishes
/// before it can be heard.
/// </summary>
internal sealed class DestinationFinder
{
    private const int MaxMarkersPerObjective = 64;

    /// <summary>The largest unaccepted-offer list the finder will walk at all.</summary>
    private const int MaxUnacceptedQuestMarkers = 512;
    private readonly Journal log;

    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly GameDirections directions;
    private readonly Configuration config;
    private readonly ZoneTransitionMap transitions;

    /// <summary>Reads the game's data sheets for quest sections and quest objects.</summary>
    private readonly IDataManager data;

    /// <summary>The Level sheet, read for the spawn record behind a quest marker.</summary>
    private readonly Lumina.Excel.ExcelSheet<Lumina.Excel.Sheets.Level>? levels;

    /// <summary>Quest titles mapped to the game's own journal section.</summary>
    private Dictionary<string, string>? questSections;
    private bool questSectionFailureLogged;

    /// <summary>
    /// The current candidates as one published value, so a hotkey pressed off
    /// the game thread reads a complete set, never one half rebuilt.
    /// </summary>
    private DestinationSnapshot snapshot = DestinationSnapshot.Empty;

    /// <summary>Whether the first non-empty snapshot has been logged.</summary>
    private bool loggedFirstSnapshot;

    /// <summary>How many unknown quest-offer icons have been reported this refresh.</summary>
    private int unrecognizedOfferIconsLogged;

    public DestinationFinder(Journal log, IObjectTable objects, IClientState clientState,
        GameDirections directions, Configuration config, ZoneTransitionMap transitions,
        IDataManager data)
    {
        this.log = log;
        this.objects = objects;
        this.clientState = clientState;
        this.directions = directions;
        this.config = config;
        this.transitions = transitions;
        this.data = data;
        try
        {
            // If the sheet cannot be read, levels stays null, GetRowOrDefault is never called, and
            // markers carry no spawn link.
            levels = data.GetExcelSheet<Level>();
        }
        catch (Exception e)
        {
            log.Line($"[nav marker] Level sheet unavailable " +
                $"({e.GetType().Name}: {e.Message}); quest object links are disabled");
        }
    }

    /// <summary>The most recently gathered candidates; empty before the first
    /// refresh, after a reload, and when there is no local player.</summary>
    public DestinationSnapshot Snapshot => Volatile.Read(in snapshot);

    /// <summary>
    /// Gathers one frame's candidates and publishes them. Called once per
    /// framework update, on the game thread, so that every candidate the next
    /// listener reads is current as of the most recent frame rather than as of
    /// some earlier walk of the same collections.
    /// </summary>
    public void Refresh()
    {
        var player = objects.LocalPlayer;
        if (player is null)
        {
            // Publishing Empty here means no stale candidates from a previous session survive
            // while there is no player.
            Volatile.Write(ref snapshot, DestinationSnapshot.Empty);
            return;
        }

        var origin = player.Position;
        var territory = clientState.TerritoryType;
        // Reset per refresh so each frame may log its own first unknown icons.
        unrecognizedOfferIconsLogged = 0;

        var quests = new List<Destination>();
        var offers = new List<Destination>();
        var exits = new List<Destination>();
        var aetherytes = new List<Destination>();
        var nearby = new List<Destination>();
        var objs = new List<Destination>();
        var gathering = new List<Destination>();

        CollectQuestObjectives(quests, origin, territory);
        CollectUnacceptedQuestOffers(offers, origin, territory);
        foreach (var exit in transitions.Exits(territory))
        {
            // Exits are measured with the current territory as both source and target, so their
            // distances are always finite.
            exits.Add(Measure(DestinationCategory.ZoneTransitions, exit.DestinationName,
                exit.Position, 0, exit.Instance, 0, origin, territory, territory) with
            {
                ExitTerritory = exit.DestinationTerritory,
                ExitVolume = exit.Volume,
            });
        }

        foreach (var passage in transitions.WarpExits(territory))
        {
            var name = transitions.AreaName(passage.DestinationTerritory);
            // A warp whose destination has no area name would have nothing to announce, so it is
            // skipped.
            if (name.Length == 0)
                continue;
            exits.Add(Measure(DestinationCategory.ZoneTransitions, name, passage.SourcePoint,
                0, passage.SourceInstance, 0, origin, territory, territory) with
            {
                ExitTerritory = passage.DestinationTerritory,
                ExitWarp = passage.Quest != 0 ? passage.Quest : passage.WarpRow,
                QuestObjectBaseId = passage.SourceBaseId,
                QuestObjectKind = passage.SourceKind,
                QuestMarkerPosition = passage.SourcePoint,
            });
        }

        CollectObjects(aetherytes, nearby, objs, gathering, origin, player.GameObjectId,
            territory);

        quests.Sort(ByDistance);
        offers.Sort(ByDistance);
        exits.Sort(ByDistance);
        aetherytes.Sort(ByDistance);
        nearby.Sort(ByDistance);
        objs.Sort(ByDistance);
        gathering.Sort(ByDistance);

        // Only the object-table lists are capped. Quest objectives, offers and exits are always
        // published in full. A configured limit below 1 becomes 1.
        var limit = Clamped(config.NavLimit, 1, "navlimit");
        Truncate(aetherytes, limit);
        Truncate(nearby, limit);
        Truncate(objs, limit);
        Truncate(gathering, limit);

        // Every list is complete and sorted before it is published. The lists are only read
        // afterwards, for their counts.
        Volatile.Write(ref snapshot, new DestinationSnapshot(territory, quests, offers, exits,
            aetherytes, nearby, objs, gathering));

        // The first useful catalogue is worth one quiet account, so live checks
        // can tell collected-but-unspoken candidates from an empty game world.
        if (!loggedFirstSnapshot)
        {
            loggedFirstSnapshot = true;
            log.Debug($"[nav] first catalogue in territory {territory}: {quests.Count} active " +
                $"quest destination(s), {offers.Count} available quest destination(s), " +
                $"{exits.Count} exit(s), {aetherytes.Count} aetheryte(s), {nearby.Count} " +
                $"nearby, {objs.Count} object(s), {gathering.Count} gathering");
        }
    }

    /// <summary>Orders candidates with the nearest first.</summary>
    private static int ByDistance(Destination a, Destination b) =>
        a.Distance.CompareTo(b.Distance);

    /// <summary>Drops the candidates beyond <paramref name="limit"/>, nearest kept.</summary>
    private static void Truncate(List<Destination> list, int limit)
    {
        if (list.Count > limit)
            list.RemoveRange(limit, list.Count - limit);
    }

    /// <summary>
    /// Returns <paramref name="value"/>, or <paramref name="floor"/> with a
    /// warning if the configured value is below it.
    /// </summary>
    private int Clamped(int value, int floor, string name)
    {
        if (value >= floor)
            return value;
        log.Line($"[nav] {name} is {value}, which is below the minimum of {floor}; " +
            $"using {floor}");
        return floor;
    }

    private float Clamped(float value, float floor, string name)
    {
        // NaN fails the comparison and infinity passes it, so the finiteness check is needed as
        // well. A range of NaN, infinity or 0.5 becomes 1.
        if (value >= floor && float.IsFinite(value))
            return value;
        log.Line($"[nav] {name} is {value}, which is not a usable distance; using {floor}");
        return floor;
    }

    /// <summary>
    /// Reads the game's own quest markers, which are already positioned and
    /// already carry the label it draws on the map.
    /// </summary>
    private unsafe void CollectQuestObjectives(List<Destination> into, Vector3 origin,
        uint sourceTerritory)
    {
        var map = FFXIVClientStructs.FFXIV.Client.Game.UI.Map.Instance();
        if (map == null)
            return;

        var markers = map->QuestMarkers;
        for (var markerIndex = 0; markerIndex < markers.Length; markerIndex++)
        {
            ref var marker = ref markers[markerIndex];
            CollectQuestMarker(into, ref marker, origin, sourceTerritory, false);
        }
    }

    /// <summary>
    /// Reads quests the player may accept from the game's unaccepted marker
    /// list. These are not a quest journal finder: eligibility remains the
    /// game's decision, while the marker already carries its position,
    /// label and actual quest offer icon.
    /// </summary>
    private unsafe void CollectUnacceptedQuestOffers(List<Destination> into,
        Vector3 origin, uint sourceTerritory)
    {
        var map = FFXIVClientStructs.FFXIV.Client.Game.UI.Map.Instance();
        if (map == null)
            return;

        ref readonly var structList = ref map->UnacceptedQuestMarkers.WithOps;
        var expectedSize = structList.Size;
        var head = structList.Head;
        if (expectedSize == 0)
            return;
        // The size cap bounds the walk to at most 512 nodes even if the size field holds garbage.
        // An empty list returns above without logging, so a null head with size 0 is not reported.
        if (head == null || expectedSize > MaxUnacceptedQuestMarkers)
        {
            log.Line($"[nav offer] invalid unaccepted marker list: size {expectedSize}, " +
                $"head {(head == null ? "null" : "present")}");
            return;
        }

        // Offers are gathered into a local list and appended only after the whole list has checked
        // out, so a walk that fails partway adds no offers at all.
        var candidates = new List<Destination>();
        var notRenderedCount = 0;
        var unnamedCount = 0;
        var invalidPositionCount = 0;
        var zeroLevelCount = 0;
        var icons = new SortedDictionary<uint, int>();
        var previous = head;
        var current = head->Next;
        // The unaccepted markers form a circular doubly linked list whose head is a sentinel, so
        // the walk starts at the head's Next and expects exactly expectedSize nodes. Each step
        // checks that the node's Previous points back at the node just left; a null link, an early
        // return to the head or a broken back link ends the walk.
        for (ulong offset = 0; offset < expectedSize; offset++)
        {
            if (current == null || current == head || current->Previous != previous)
            {
                log.Line($"[nav offer] unaccepted marker link failed at {offset} of {expectedSize}");
                return;
            }

            ref var marker = ref current->Value;
            if (!marker.ShouldRender)
                notRenderedCount++;
            // These counts only feed the diagnostic line below and do not filter anything.
            if (ReadLabel(ref marker).Length == 0)
                unnamedCount++;
            var positions = Positions(ref marker);
            if (positions.Count == 0)
                invalidPositionCount++;
            foreach (var position in positions)
            {
                // Icons are counted per position, so a marker with several positions adds several
                // counts.
                icons[position.IconId] = icons.GetValueOrDefault(position.IconId) + 1;
                if (position.LevelId == 0)
                    zeroLevelCount++;
            }
            CollectQuestMarker(candidates, ref marker, origin, sourceTerritory, true);
            previous = current;
            current = current->Next;
        }
        // After expectedSize nodes the next link must be the head again, and the head's Previous
        // must be the last node visited. Otherwise the reported size and the links disagree, and
        // nothing is added.
        if (current != head || head->Previous != previous)
        {
            log.Line($"[nav offer] unaccepted marker list did not close after {expectedSize} nodes");
            return;
        }
        into.AddRange(candidates);
        log.Debug($"[nav offer] {expectedSize} unaccepted markers yielded {candidates.Count} " +
            $"visible, unlocked quest destinations; notRendered={notRenderedCount}, " +
            $"emptyLabel={unnamedCount}, emptyPositions={invalidPositionCount}, " +
            $"zeroLevel={zeroLevelCount}, icons=[{string.Join(", ", icons.Select(icon => $"{icon.Key}:{icon.Value}"))}]");
    }

    /// <summary>
    /// Adds one marker's positions when its native visibility flags allow it.
    /// Unaccepted quest icons classify the target as an offer; the ordinary list
    /// remains strictly for objectives already recorded by the character.
    /// </summary>
    private unsafe void CollectQuestMarker(List<Destination> into, ref MarkerInfo marker,
        Vector3 origin, uint sourceTerritory, bool unaccepted)
    {
        // Offers are kept even when ShouldRender is false; for them the flag only feeds the
        // notRendered count. Objectives that are not rendered are dropped.
        if (!unaccepted && !marker.ShouldRender)
            return;

        var label = ReadLabel(ref marker);
        if (label.Length == 0)
            return;

        var ordinal = 0;
        foreach (var place in Positions(ref marker))
        {
            var position = place.Position;
            var territoryId = place.TerritoryId;
            var levelId = place.LevelId;
            var radius = place.Radius;
            var type = place.Type;
            var iconId = place.IconId;
            var offer = unaccepted ? OfferKind(iconId) : QuestOfferKind.None;
            if (unaccepted && offer == QuestOfferKind.None)
            {
                // The candidate's sole purpose is an accept prompt. If the game
                // uses an icon not known here, omit it and log the icon.
                if (unrecognizedOfferIconsLogged++ < 10)
                    log.Debug($"[nav offer] skipped icon {iconId} for " +
                        $"unaccepted marker {marker.ObjectiveId}, level {levelId}");
                continue;
            }

            // An offer without a level has no spawn record to lead to.
            if (unaccepted && levelId == 0)
                continue;

            log.Debug($"[nav marker] objective {marker.ObjectiveId} level {levelId} " +
                $"type {type} icon {iconId} offer {offer} radius {radius:F2} at " +
                $"({position.X:F2},{position.Y:F2},{position.Z:F2}) territory {territoryId}");

            // The spawn record behind the marker, which is what identifies the
            // thing live.
            var questObjectBaseId = 0u;
            ObjectKind questObjectKind = 0;
            // 0 means no unique live object was found.
            ulong questObjectId = 0;
            if (levels?.GetRowOrDefault(levelId) is { } spawn)
            {
                // Level.Object is the base of whatever stands in the world: an
                // ENpc for an NPC, an EObj for a door, an Aetheryte for an
                // aetheryte. The level's type says which.
                if (spawn.Territory.RowId == territoryId && spawn.Object.RowId != 0)
                {
                    log.Debug($"[nav marker] level {levelId} instance type {spawn.Type}, " +
                        $"object {spawn.Object.RowId}, authored radius {spawn.Radius:F2}");
                    questObjectBaseId = spawn.Object.RowId;
                    // Any other level type leaves the kind at 0, which skips the live lookup. The
                    // base id is still recorded.
                    questObjectKind = spawn.Type switch
                    {
                        8 => ObjectKind.EventNpc,
                        12 => ObjectKind.Aetheryte,
                        45 => ObjectKind.EventObj,
                        _ => 0,
                    };
                    // The markers join nothing, so the spawn record is the only
                    // place the thing is named, and the object table the only
                    // place it is read.
                    if (questObjectKind != 0)
                    {
                        ulong liveId = 0;
                        var liveAmbiguous = false;
                        // The object table holds only what is loaded in the player's territory, so
                        // a marker in another territory is never matched to a live object.
                        if (territoryId == sourceTerritory)
                        {
                            foreach (var obj in objects)
                            {
                                if (obj is not null && obj.ObjectKind == questObjectKind
                                    && obj.BaseId == questObjectBaseId
                                    && obj.IsTargetable)
                                {
                                    // A second targetable object with the same kind and base makes
                                    // the match ambiguous, and the id is left at 0 rather than
                                    // picking one.
                                    if (liveId != 0)
                                    {
                                        liveAmbiguous = true;
                                        break;
                                    }

                                    liveId = obj.GameObjectId;
                                }
                            }
                        }
                        if (!liveAmbiguous)
                            questObjectId = liveId;
                        if (Journal.Developer)
                            log.Debug($"[nav marker] level {levelId} identifies " +
                                $"{questObjectKind} base {questObjectBaseId}; live match " +
                                $"{(liveAmbiguous ? "ambiguous" : questObjectId == 0 ? "not loaded" : $"{questObjectId:X}")}");
                    }
                }
                else
                {
                    log.Debug($"[nav marker] level {levelId} instance type {spawn.Type}, " +
                        $"object {spawn.Object.RowId}, authored radius {spawn.Radius:F2}, " +
                        $"authored territory {spawn.Territory.RowId}");
                }
            }

            into.Add(Measure(unaccepted ? DestinationCategory.QuestOffers : DestinationCategory.QuestObjectives,
                label, position, 0,
                marker.ObjectiveId, ordinal, origin, territoryId, sourceTerritory) with
            {
                MarkerRadius = type == 0 && float.IsFinite(radius) && radius > 0 &&
                    radius <= 1000f ? radius : 0,
                QuestObjectBaseId = questObjectBaseId,
                QuestObjectKind = questObjectKind,
                // If several targetable objects share one base, use none rather
                // than invent a chooser. The marker remains directly sayable.
                QuestObjectId = questObjectId,
                QuestMarkerPosition = position,
                QuestOffer = offer,
                QuestSectionName = unaccepted ? QuestSectionFor(label) : string.Empty,
                QuestOfferLevelId = unaccepted ? levelId : 0,
            });
            // The ordinal counts only positions that were actually added, so the positions of one
            // objective are numbered 0, 1, 2 with no gaps left by skipped ones.
            ordinal++;
        }
    }

    /// <summary>Maps the game's own quest-offer icons to a bounded kind.</summary>
    private static QuestOfferKind OfferKind(uint iconId) => iconId switch
    {
        71141 => QuestOfferKind.ContentUnlock,
        71201 => QuestOfferKind.MainScenario,
        71221 => QuestOfferKind.SideQuest,
        71001 or 71021 or 71146 or 71206 or 71226 => QuestOfferKind.Unspecified,
        _ => QuestOfferKind.None,
    };

    /// <summary>Returns the journal section for a visible quest name.</summary>
    private string QuestSectionFor(string label)
    {
        // A failed load leaves the map null, so each later call tries again. The flag keeps the
        // failure to a single log line.
        if (questSections == null)
            LoadQuestSections();
        return questSections != null && questSections.TryGetValue(label, out var section)
            ? section : string.Empty;
    }

    /// <summary>
    /// Builds one case-sensitive title map from the game's current localized
    /// journal taxonomy. If two quest rows reuse a name with different sections,
    /// the ambiguous title is omitted rather than assigned from row order.
    /// </summary>
    private void LoadQuestSections()
    {
        try
        {
            var quests = data.GetExcelSheet<Quest>() ??
                throw new InvalidOperationException("Quest sheet unavailable");
            var sections = new Dictionary<string, string>(StringComparer.Ordinal);
            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            foreach (var quest in quests)
            {
                // Quests without a journal genre have no section and are never mapped.
                if (quest.JournalGenre.RowId == 0)
                    continue;
                var name = quest.Name.ExtractText().Trim();
                // Once a title is marked ambiguous, later rows with that title are skipped, so the
                // title never returns to the map.
                if (name.Length == 0 || ambiguous.Contains(name))
                    continue;
                var section = quest.JournalGenre.ValueNullable?.JournalCategory.ValueNullable?
                    .JournalSection.ValueNullable?.Name.ExtractText().Trim() ?? string.Empty;
                if (section.Length == 0)
                    continue;
                // The same title under the same section is kept. Under two different sections it
                // is removed, so neither section is reported.
                if (sections.TryGetValue(name, out var existing) &&
                    !string.Equals(existing, section, StringComparison.Ordinal))
                {
                    sections.Remove(name);
                    ambiguous.Add(name);
                }
                else
                    sections[name] = section;
            }
            questSections = sections;
            log.Debug($"[nav offer] loaded {sections.Count} unique localized quest types; " +
                $"{ambiguous.Count} conflicting names left untyped");
        }
        catch (Exception e)
        {
            if (!questSectionFailureLogged)
            {
                questSectionFailureLogged = true;
                log.Line("[nav offer] quest taxonomy unavailable: " + e.GetType().Name);
            }
        }
    }

    /// <summary>One place a quest marker points at, as the map holds it.</summary>
    private readonly record struct MarkerPosition(Vector3 Position, uint TerritoryId, uint LevelId,
        float Radius, byte Type, uint IconId);

    /// <summary>
    /// The places a marker points at, in the map's order; places with a coordinate that is not a
    /// finite number are left out.
    /// </summary>
    private static unsafe List<MarkerPosition> Positions(ref MarkerInfo marker)
    {
        var positions = new List<MarkerPosition>();
        foreach (var data in marker.MarkerData.AsSpan())
        {
            var position = new Vector3(data.X, data.Y, data.Z);
            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                continue;
            positions.Add(new MarkerPosition(position, data.TerritoryTypeId, data.LevelId, data.Radius,
                data.MarkerType, data.IconId));
        }
        return positions;
    }

    /// <summary>Returns the marker label converted from the game's SeString.</summary>
    private static unsafe string ReadLabel(ref MarkerInfo marker) =>
        marker.Label.ToString().Trim();

    /// <summary>
    /// Adds every aetheryte, NPC, object and gathering node the object table
    /// holds within the configured range, split by what they are. Dalamud's
    /// own ObjectKind does the classifying, and the table is the game's loaded
    /// object set, so this is the literal set of things within draw range
    /// rather than the finder's own estimate of it.
    /// </summary>
    private void CollectObjects(List<Destination> aetherytes, List<Destination> nearby,
        List<Destination> objects, List<Destination> gathering, Vector3 origin,
        ulong playerId, uint territory)
    {
        var range = Clamped(config.NavRange, 1, "navrange");
        foreach (var obj in this.objects)
        {
            // The player would otherwise be listed at distance 0.
            if (obj is null || obj.GameObjectId == playerId)
                continue;

            var category = obj.ObjectKind switch
            {
                ObjectKind.Aetheryte => DestinationCategory.Aetherytes,
                ObjectKind.GatheringPoint => DestinationCategory.Gathering,
                ObjectKind.EventNpc => DestinationCategory.Nearby,
                ObjectKind.Treasure or ObjectKind.EventObj => DestinationCategory.Objects,
                _ => (DestinationCategory?)null,
            };
            if (category is null)
                continue;

            // Only NPCs that can be talked to are listed as nearby.
            if (category is DestinationCategory.Nearby && !TalkableNpc.Matches(obj))
                continue;

            var name = obj.Name.TextValue.Trim();
            if (category is DestinationCategory.Objects)
            {
                // Declined before the name gate: the exclusions are shared with
                // manual speaking. Accepted quest objects are checked after that.
                var refused = EventObjectVisibility.Refused(obj);
                // Objects refused for speaking are still listed when they belong to a held quest.
                // Such an object borrows the quest title if it has no name of its own.
                if (refused != null)
                {
                    var questObject = AcceptedQuestObject(obj);
                    if (Journal.Developer)
                        log.Debug($"[nav objects] {(questObject == null ? "left out" : "quest object")} " +
                            $"{obj.ObjectKind} {obj.BaseId} \"{obj.Name.TextValue}\" at {obj.Position}, " +
                            $"{Vector3.Distance(obj.Position, origin):F1} yalms: {refused} " +
                            $"({EventObjectVisibility.Flags(obj)})" +
                            $"{(questObject == null ? "" : "; drawn, listed for \"" + questObject + "\"")}");
                    if (questObject == null)
                        continue;
                    if (name.Length == 0)
                        name = questObject;
                }
            }
            // Checked after the quest fallback so that a nameless quest object can still be
            // listed.
            if (name.Length == 0)
                continue;

            var candidate = Measure(category.Value, name, obj.Position, obj.GameObjectId, 0, 0,
                origin, territory, territory);
            if (category.GetValueOrDefault() == DestinationCategory.Objects &&
                Journal.Developer)
                log.Debug($"[nav objects] {(candidate.Distance > range ? "beyond range" : "listed")} " +
                    $"{obj.ObjectKind} {obj.BaseId} \"{name}\" at {obj.Position}, " +
                    $"{candidate.Distance:F1} yalms");
            // The range test needs the measured distance, so it comes after Measure. Everything
            // here shares the player's territory, so the distance is finite.
            if (candidate.Distance > range)
                continue;

            switch (category)
            {
                case DestinationCategory.Aetherytes:
                    aetherytes.Add(candidate);
                    break;
                case DestinationCategory.Objects:
                    objects.Add(candidate);
                    break;
                case DestinationCategory.Gathering:
                    gathering.Add(candidate);
                    break;
                // Only Nearby reaches this branch, because the other kinds are filtered out above.
                default:
                    nearby.Add(candidate);
                    break;
            }
        }
    }

    /// <summary>
    /// Returns the event object's accepted quest title, or null when the
    /// object does not belong to a quest this character holds.
    ///
    /// Event objects are not one thing: every door, conveyance and chest in a
    /// town is an event object too, and ObjectKind calls them all EventObj.
    /// The EObj row's data is what ties one to a quest.
    /// </summary>
    private unsafe string? AcceptedQuestObject(IGameObject obj)
    {
        // Only drawn event objects can be quest objects. Treasure and other kinds return null.
        if (obj.ObjectKind != ObjectKind.EventObj || !EventObjectVisibility.Drawn(obj))
            return null;

        // BaseId for EventObj is the EObj sheet row, and a quest's own event
        // objects are exactly those whose row is keyed to a quest.
        var eventObjRow = data.GetExcelSheet<EObj>()?.GetRowOrDefault(obj.BaseId)?.Data.RowId ?? 0u;
        // The EObj Data value is read as two halves: the high 16 bits must equal 1, and the low 16
        // bits are compared with a quest slot's id below. For example, Data 65540 (0x10004)
        // passes, matches quest id 4, and the Quest row is then read as 65540.
        if (eventObjRow >> 16 != 1)
            return null;

        var questManager = QuestManager.Instance();
        if (questManager == null)
            return null;
        var active = false;
        foreach (var work in questManager->NormalQuests)
        {
            // Empty quest slots hold id 0, so without the first test a Data value whose low half
            // is 0 would match any empty slot.
            if (work.QuestId != 0 && work.QuestId == (ushort)eventObjRow)
            {
                active = true;
                break;
            }
        }
        if (!active)
            return null;

        // The Quest row is read by the full Data value, not by the 16-bit id compared above.
        var title = data.GetExcelSheet<Quest>()?.GetRowOrDefault(eventObjRow)?.Name
            .ExtractText().Trim() ?? string.Empty;
        return title.Length > 0 ? title : null;
    }

    /// <summary>Fills in the distance, bearing and altitude of a candidate.</summary>
    private Destination Measure(DestinationCategory category, string name, Vector3 position,
        ulong objectId, uint objectiveId, int ordinal, Vector3 origin, uint targetTerritory,
        uint sourceTerritory)
    {
        // A candidate in another territory is not where the player is, and its
        // coordinates say nothing about the distance between places. It is
        // named and sorted after everything in the territory the player is
        // standing in.
        if (targetTerritory == 0 || targetTerritory != sourceTerritory)
            return new Destination(category, name, position, objectId, objectiveId,
                ordinal, targetTerritory, float.PositiveInfinity, float.NaN, string.Empty);

        var diff = position - origin;
        // Distance is horizontal only (X and Z), and Y is kept separately as altitude. For
        // example, an offset of (3, 10, 4) gives a distance of 5 with an altitude of 10.
        var flat = new Vector2(diff.X, diff.Z).Length();
        return new Destination(category, name, position, objectId, objectiveId, ordinal,
            targetTerritory, flat, diff.Y, directions.Of(diff.X, diff.Z));
    }
}
