using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.World;

internal sealed class NavTarget
{
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly GameDirections directions;
    private readonly Configuration config;
    private readonly IDataManager data;
    private readonly Lumina.Excel.ExcelSheet<Lumina.Excel.Sheets.EObj>? eventObjects;
    private readonly ZoneTransitionMap transitions;
    private readonly TerritoryGraph graph;
    private readonly ICondition conditions;
    private Destination? chosen;
    private Destination? localLeg;
    private uint chosenTerritory;
    private uint legTerritory;
    private ZoneTransitionMap.Passage[] passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
    private int passageIndex;
    // The passages the archive map passed over before stopping, in the order they were sorted.
    private readonly List<int> archiveRefused = new();
    // The index into archiveRefused being searched live, or -1 while the map's own reaches
    // are still being tried.
    private int liveRound = -1;
    // The passages whose walk reached them at any point of this journey.
    private readonly HashSet<int> archiveReached = new();
    private readonly HashSet<(uint From, uint To)> failedHops = new();
    private uint nextTerritory;
    private TerritoryGraph.Plan? chainPlan;
    private ZoneTransitionMap.Passage[] detourOptions = Array.Empty<ZoneTransitionMap.Passage>();
    private int detourIndex = -1;
    private readonly HashSet<(uint From, uint To)> detoursUsed = new();
    private readonly List<(uint Territory, Vector3 At)> detourDepartures = new();
    private readonly List<string> detourUnproven = new();
    private readonly HashSet<(uint From, uint To)> detoursFailed = new();
    private uint detourTerritory;
    private bool detourHolderReached;
    private Vector3? detourEventFrom;
    private Destination? detourBase;
    private bool detourFromArchive;
    private bool archiveDetourSpent;
    // Whether the proof that settled the held holder read the live object table.
    private bool detourHolderLive;
    // A warp within the area is walked to only once the walk to its holder is proven on the map.
    private bool detourProving;
    private long detourProofId;
    private uint layoutWaitLogged;
    private bool arrivalAnnounced;
    // A circle is a region to get to: it is announced on entering it, and from then the
    // guidance is towards its centre.
    private bool areaEntered;
    // How close to the circle's centre it counts as reached, when known.
    private float? areaReach;
    // The epoch for which the holder of the current leg has been announced.
    private long holderAnnouncedEpoch = -1;
    private string questObjectResolution = string.Empty;

    public NavTarget(
        Journal log,
        ScreenReader speech,
        IObjectTable objects,
        IClientState clientState,
        GameDirections directions,
        Configuration config,
        IDataManager data,
        ZoneTransitionMap transitions,
        TerritoryGraph graph,
        ICondition conditions)
    {
        this.log = log;
        this.speech = speech;
        this.objects = objects;
        this.clientState = clientState;
        this.directions = directions;
        this.config = config;
        this.data = data;
        this.transitions = transitions;
        this.graph = graph;
        this.conditions = conditions;
        // Held once rather than looked up on every update.
        try
        {
            // Left null on failure, and ArrivalFor then skips the event-object widening.
            eventObjects = data.GetExcelSheet<Lumina.Excel.Sheets.EObj>();
        }
        catch (Exception e)
        {
            this.log.Line("[nav] EObj sheet unavailable for distant quest objects: " + e.GetType().Name + ": " + e.Message);
        }
    }

    public Destination? Current => localLeg;

    public DetourProof? PendingDetourProof
    {
        get
        {
            if (!detourProving || detourIndex < 0 || chosen is null || !(detourBase is { } baseLeg))
                return null;
            // Every detour option is built with Warp set, so while detourIndex is valid this is
            // never null.
            var warp = detourOptions[detourIndex].Warp!.Value;
            var holder = HolderLeg(warp, detourTerritory);
            var arrival = detourOptions[detourIndex].ArrivalPoint;
            return new DetourProof(
                detourProofId,
                detourTerritory,
                warp,
                holder,
                ArrivalFor(holder),
                arrival,
                OnwardTargets(arrival, baseLeg),
                detourDepartures.Where(d => d.Territory == detourTerritory).Select(d => d.At).ToArray());
        }
    }

    // Every passage on the way out of the new area, each with the area its holder hands over
    // at. Within the destination's own territory the destination is all there is to give.
    private (Destination Holder, ArrivalArea Area)[] OnwardTargets(Vector3 landing, Destination target)
    {
        // Inside the destination's own territory, only the destination itself is given, with its
        // full planning area.
        if (chosen is null || detourTerritory == chosen.Territory)
            return new[] { (target, PlanningAreaFor(target)) };
        // Passages with no onward cost are left out here, unlike the ordering in UpdatePassage,
        // which keeps them last.
        return passageOptions
            .Select(passage => (Passage: passage, OnwardCost: OnwardCost(passage)))
            .Where(option => option.OnwardCost.HasValue)
            .OrderBy(option => TerritoryGraph.Cost.Leg(landing, option.Passage.SourcePoint) + option.OnwardCost!.Value)
            .Select(option => PassageLeg(option.Passage, detourTerritory))
            .Select(leg => (Holder: leg, Area: PlanningAreaFor(leg)))
            .ToArray();
    }

    // The rest of a passage's journey: the territory graph's cost from where it lands, or the
    // straight leg to the destination when it lands in the destination's own territory.
    private TerritoryGraph.Cost? OnwardCost(ZoneTransitionMap.Passage passage)
    {
        if (chosen is null)
            return null;
        // Before the last hop, the cost comes from the cached chain plan and is null when there is
        // none.
        if (nextTerritory != chosen.Territory)
            return chainPlan?.From(nextTerritory, passage.ArrivalPoint);
        return TerritoryGraph.Cost.Leg(passage.ArrivalPoint, chosen.Position);
    }

    // Whether the holder of the warp being walked to within the area was found by a live
    // read, for the destination with this key.
    public bool DetourHolderSearchedLive(string goalKey) =>
        detourIndex >= 0 && !detourProving && detourHolderLive &&
        localLeg?.Key == goalKey;

    // The warp the session is waiting on, whether it is a passage or a warp within the area.
    public WarpPassage? HeldPassage =>
        localLeg is null ? (WarpPassage?)null :
        detourIndex >= 0 ? (detourProving ? (WarpPassage?)null : detourOptions[detourIndex].Warp) :
        passageIndex < passageOptions.Length ? passageOptions[passageIndex].Warp : null;

    // Within the target's own territory this is the target's distance; across territories a
    // target in another territory holds no ordering, so the distance is infinite.
    public float RateDistance =>
        localLeg is null ? 0f :
        chosen is null || legTerritory == chosen.Territory
            ? (detourIndex >= 0 ? chosen?.Distance ?? localLeg.Distance : localLeg.Distance)
            : float.PositiveInfinity;

    // The volume within which a destination counts as reached: an exit's own volume, an
    // object's interaction reach off its hitbox, a quest circle's reach, or the configured
    // radius and height.
    public ArrivalArea ArrivalFor(Destination destination)
    {
        float radius = config.ArrivalRadius;
        float height = config.HeightThreshold;
        var fallback = new ArrivalArea(radius, height, height, false, false);
        // An exit is reached anywhere over the larger horizontal half-extent. For example,
        // half-extents (3, 2, 5) give radius 5, with 2 above and 2 below.
        if (destination.ExitVolume is { } exitVolume)
            return new ArrivalArea(
                MathF.Max(exitVolume.HalfExtents.X, exitVolume.HalfExtents.Z),
                exitVolume.HalfExtents.Y,
                exitVolume.HalfExtents.Y, false, true, exitVolume);
        // A live, still-matching quest object uses its measured envelope. Lower is negated so the
        // downward extent is positive, like the configured height.
        if (destination.QuestObjectBaseId != 0 && QuestObject(destination) is { } interactable &&
            InteractionRange.For(interactable, false, data) is { } interactableEnvelope &&
            float.IsFinite(interactable.HitboxRadius) && interactable.HitboxRadius >= 0)
            return new ArrivalArea(
                InteractionRange.CentreDistance(interactableEnvelope, interactable.HitboxRadius),
                interactableEnvelope.Upper, -interactableEnvelope.Lower, false, true);
        if (destination.QuestObjectBaseId != 0)
        {
            // The fixed reaches below were measured on one client build; anything else keeps the
            // conservative fixed radius.
            if (!ClientBuildPin.Matches)
                return new ArrivalArea(0.1f, 2, 2, false, true);
            if (destination.QuestObjectKind == ObjectKind.EventNpc)
                return new ArrivalArea(6, 5, 2, false, true);
            if (destination.QuestObjectKind == ObjectKind.Aetheryte)
                return new ArrivalArea(8.5f, 5, 2, false, true);
            // An event object's reach is widened by its EObj row.
            if (destination.QuestObjectKind == ObjectKind.EventObj &&
                destination.QuestObjectBaseId >= 2000000 &&
                eventObjects is not null)
            {
                var row = eventObjects.GetRowOrDefault(destination.QuestObjectBaseId);
                // A missing row leaves the base reach of 2.1 and width of 5.
                float reach = 2.1f + (row?.Unknown11 ?? 0);
                float width = 5 + (row?.Unknown12 ?? 0);
                // A non-positive result falls through to the fixed 0.1 radius.
                if (reach > 0 && width > 0)
                    return new ArrivalArea(reach, width, 2, false, true);
            }
            return new ArrivalArea(0.1f, 2, 2, false, true);
        }
        // A quest circle is reached within its own reach at most, and within it the guidance
        // continues on to the centre.
        if (IsQuestArea(destination))
            return new ArrivalArea(
                MathF.Min(destination.MarkerRadius, areaReach ?? radius),
                height, height, true, false);
        // An aetheryte or event object is reached within its hitbox plus the interaction reach.
        if (!destination.IsObject || objects.SearchById(destination.ObjectId) is not { } exact ||
            (exact.ObjectKind != ObjectKind.Aetheryte && exact.ObjectKind != ObjectKind.EventObj) ||
            InteractionRange.For(exact, false, data) is not { } envelope ||
            !float.IsFinite(exact.HitboxRadius) || exact.HitboxRadius < 0)
            return fallback;
        float geometric = InteractionRange.CentreDistance(envelope, exact.HitboxRadius);
        // A non-finite or non-positive reach is treated as unmeasured and falls back to the
        // configured volume.
        if (!float.IsFinite(geometric) || geometric <= 0)
            return fallback;
        return exact.ObjectKind == ObjectKind.EventObj
            ? new ArrivalArea(geometric, envelope.Upper, -envelope.Lower, false, true)
            : new ArrivalArea(geometric, envelope.Upper, -envelope.Lower, false, false);
    }

    public static bool IsQuestArea(Destination destination) =>
        destination.IsQuestMarker && destination.MarkerRadius > 0 && destination.QuestObjectBaseId == 0;

    public ArrivalArea PlanningAreaFor(Destination destination) =>
        // The circle's full radius, not the personal arrival radius: planning is done for
        // reaching the circle at all.
        IsQuestArea(destination)
            ? new ArrivalArea(destination.MarkerRadius, config.HeightThreshold, config.HeightThreshold, true, false)
            : ArrivalFor(destination);

    // How close to its centre the current circle counts as reached.
    public void ResolveQuestArea(string key, float reach)
    {
        if (chosen is not { } destination || destination.Key != key ||
            !IsQuestArea(destination) || float.IsNaN(reach) || detourIndex >= 0)
            return;
        areaReach = reach;
        log.Debug($"[nav] quest area \"{destination.Name}\" counts as reached within {MathF.Min(destination.MarkerRadius, reach):F1} yalms of its centre (circle {destination.MarkerRadius:F1})");
    }

    public bool IsAetheryte(Destination destination) =>
        destination.QuestObjectBaseId == 0
            ? destination.IsObject && objects.SearchById(destination.ObjectId) is { } gameObject &&
              gameObject.ObjectKind == ObjectKind.Aetheryte
            : destination.QuestObjectKind == ObjectKind.Aetheryte;

    public bool IsActive => chosen is not null;
    public string SelectionStatus => chosen is null ? "no destination set"
        : localLeg is null ? $"working out a passage to {chosen.Name}: {transitions.Status}"
        : legTerritory != chosen.Territory
            ? $"guiding towards a passage to {chosen.Name} ({passageIndex + 1} of {passageOptions.Length})"
            : $"guiding to {chosen.Describe()}";
    public long Epoch { get; private set; }

    public void Choose(DestinationChoice choice)
    {
        // Bumped before anything else, so anything watching for the destination change records
        // the epoch of this choice rather than the one before it.
        Epoch++;
        var current = clientState.TerritoryType;
        if (choice.Territory != current)
        {
            speech.SayImportant(NavigationText.ChosenElsewhere);
            log.Line($"[nav] refused \"{choice.Destination.Name}\": chosen in territory {choice.Territory}, now in {current}");
            return;
        }

        // chosen is set before the territory-zero check so Stop can name it in the log.
        chosen = choice.Destination;
        localLeg = null;
        chosenTerritory = current;
        legTerritory = 0;
        Replan();
        failedHops.Clear();
        ResetDetour();
        detoursFailed.Clear();
        detoursUsed.Clear();
        detourDepartures.Clear();
        archiveDetourSpent = false;
        arrivalAnnounced = false;
        areaEntered = false;
        areaReach = null;
        questObjectResolution = string.Empty;
        if (chosen.Territory == 0)
        {
            // Nothing can be measured against a territory the marker never named.
            Stop(NavigationText.UnknownDestinationArea, "the marker's territory id is zero");
            return;
        }

        speech.SayImportant(NavigationText.GuidingTo(choice.Destination.Describe()));
        log.Debug($"[nav] guiding to \"{choice.Destination.Name}\" ({choice.Destination.Key}) at " +
            $"({choice.Destination.Position.X:F1}, {choice.Destination.Position.Y:F1}, {choice.Destination.Position.Z:F1}) in territory " +
            $"{choice.Destination.Territory}; selected from territory {current}");
        if (chosen.IsObject && objects.LocalPlayer is { } selectionPlayer &&
            objects.SearchById(chosen.ObjectId) is { } selectedTarget)
        {
            var dx = selectedTarget.Position.X - selectionPlayer.Position.X;
            var dz = selectedTarget.Position.Z - selectionPlayer.Position.Z;
            var horizontal = MathF.Sqrt(dx * dx + dz * dz);
            log.Debug($"[nav object geometry] kind {selectedTarget.ObjectKind}, " +
                $"target radius {selectedTarget.HitboxRadius:F2}, centre distance {horizontal:F2}, " +
                $"target height difference {selectedTarget.Position.Y - selectionPlayer.Position.Y:F2}; " +
                "these are measured operands, not an interaction-success verdict");
        }
    }

    public string Clear()
    {
        if (chosen is null)
            return "nothing to stop — no destination is set";

        var name = chosen.Name;
        chosen = null;
        localLeg = null;
        ResetDetour();
        arrivalAnnounced = false;
        areaEntered = false;
        areaReach = null;
        speech.SayImportant(NavigationText.GuidanceOff);
        log.Debug($"[nav] cleared \"{name}\"");
        return "stopped guiding to " + name;
    }

    public void OnUpdate()
    {
        if (chosen is null)
            return;

        var player = objects.LocalPlayer;
        if (player is null)
            return;

        // A zone marker is followed through only by the territory changing into the one it
        // carried; any other territory change leaves the marker pointing at nothing.
        var here = clientState.TerritoryType;
        // Checked before the detour update, so a territory change never reaches UpdateDetour for
        // this category.
        if (chosen.Category == DestinationCategory.ZoneTransitions && here != chosenTerritory)
        {
            Stop(
                here == chosen.ExitTerritory
                    ? NavigationText.EnteredZone(chosen.Name)
                    : NavigationText.LeftZone,
                $"crossed zone exit into territory {here}, expected {chosen.ExitTerritory}");
            return;
        }
        // An object is tracked only within the territory it was chosen in.
        if (chosen.IsObject && here != chosenTerritory)
        {
            Stop(NavigationText.LeftObjectArea, $"object left territory {chosenTerritory}");
            return;
        }

        if (detourIndex >= 0 && UpdateDetour(here, player.Position))
            return;
        if (here != chosen.Territory)
        {
            UpdatePassage(here, player.Position);
            return;
        }

        if (chosen.QuestObjectBaseId != 0)
        {
            var resolved = ResolveQuestObject();
            // The live object's position, or the marker's own while it is not resolved.
            chosen = chosen with
            {
                QuestObjectId = resolved?.GameObjectId ?? 0,
                Position = resolved?.Position ?? chosen.QuestMarkerPosition
            };
        }

        // A quest object that moves, or that gains or loses its live match, changes the position
        // and starts a new epoch.
        if (localLeg is null || legTerritory != here || localLeg.Position != chosen.Position)
        {
            localLeg = chosen;
            legTerritory = here;
            Replan();
            Epoch++;
            log.Debug($"[nav] final destination now belongs to current territory {here}");
        }

        var targetPosition = chosen.Position;
        if (chosen.IsObject)
        {
            var target = objects.SearchById(chosen.ObjectId);
            if (target is null)
            {
                Stop(NavigationText.ObjectGone(chosen.Name), "the object left the table");
                return;
            }
            targetPosition = target.Position;
        }

        var delta = targetPosition - player.Position;
        var distance = new Vector2(delta.X, delta.Z).Length();
        chosen = chosen with
        {
            Position = targetPosition,
            Distance = distance,
            Height = delta.Y,
            Direction = directions.Of(delta.X, delta.Z)
        };
        localLeg = chosen;

        // An aetheryte's arrival is announced through AnnounceGuidedArrival instead.
        if (!IsAetheryte(chosen))
            AnnounceArrival(player.Position, targetPosition);
    }

    // Arrival at an aetheryte, announced by the caller that guides to it.
    public void AnnounceGuidedArrival(Destination destination, Vector3 player)
    {
        if (chosen?.Key == destination.Key && IsAetheryte(chosen))
            AnnounceArrival(player, chosen.Position);
    }

    // Whether the announced arrival still holds for this destination: within its arrival
    // volume and, for a quest object, within its interaction reach.
    public bool WalkingGoalReached(Destination destination, Vector3 player) =>
        arrivalAnnounced && chosen is not null && localLeg is not null &&
        chosen.Key == destination.Key &&
        localLeg.Key == destination.Key &&
        chosen.Territory == clientState.TerritoryType &&
        ArrivalFor(destination).Contains(player, destination.Position) &&
        (destination.QuestObjectBaseId == 0
            || (QuestObject(destination) is { } holder
                && InteractionRange.For(holder, false, data) is { } envelope
                && float.IsFinite(holder.HitboxRadius) && holder.HitboxRadius >= 0
                && InteractionRange.Reaches(
                        player, holder.Position, holder.HitboxRadius, envelope,
                        InteractionRange.HasSkyHigh(objects.LocalPlayer))));

    private void UpdatePassage(uint here, Vector3 playerPosition)
    {
        if (chosen is null)
            return;
        // Landing in another territory makes every passage index stale, so the plan is dropped.
        if (here != legTerritory)
        {
            if (Journal.Developer && passageIndex < passageOptions.Length)
            {
                var passage = passageOptions[passageIndex];
                if (passage.Warp is null && passage.DestinationTerritory == here)
                    log.Debug($"[zone line landing] line {passage.SourceInstance} into {here}: proposed instance {passage.ArrivalInstance} at {passage.ArrivalPoint}; arrived at {playerPosition}, {Vector3.Distance(passage.ArrivalPoint, playerPosition):F1} yalms away");
            }
            localLeg = null;
            legTerritory = here;
            Replan();
        }

        if (passageOptions.Length == 0)
        {
            // A direct passage into the destination's territory is used when there is one;
            // otherwise a chain is planned once the territory's warps have been read.
            if (nextTerritory == 0)
            {
                // A direct passage is used unless that hop has already failed.
                if (transitions.Passages(here, chosen.Territory).Count > 0 &&
                    !failedHops.Contains((here, chosen.Territory)))
                    nextTerritory = chosen.Territory;
                else if (transitions.IsPending || !WarpsSettled(here) ||
                    !PlanChain(here, playerPosition))
                    return;
            }

            var options = transitions.Passages(here, nextTerritory);
            if (options.Count == 0)
            {
                // Once the area has been read and holds no way on, the hop is planned around.
                if (!transitions.IsPending && WarpsSettled(here))
                {
                    log.Debug($"[nav] no live passage from {here} to {nextTerritory} " +
                        $"({transitions.Status}); planning around it");
                    // Marked failed so the chain planned next update goes round it; nextTerritory
                    // 0 triggers that planning.
                    failedHops.Add((here, nextTerritory));
                    nextTerritory = 0;
                    chainPlan = null;
                }
                return;
            }

            // The passages are ordered only once the territory's warps have been read.
            if (!WarpsSettled(here))
                return;

            var next = nextTerritory;
            var destination = chosen.Position;
            var plan = chainPlan;
            passageOptions = options
                .Select(passage => (Passage: passage, Cost: (next == chosen.Territory
                    ? TerritoryGraph.Cost.Leg(passage.ArrivalPoint, destination)
                    : plan?.From(next, passage.ArrivalPoint)) is { } onward
                    ? TerritoryGraph.Cost.Leg(playerPosition, passage.SourcePoint) + onward
                    : new TerritoryGraph.Cost(int.MaxValue, 0, 0f)))
                .OrderBy(option => option.Cost)
                .Select(option => option.Passage)
                .ToArray();
            // The passages were just reordered, so indices recorded against the old order no
            // longer mean anything.
            archiveRefused.Clear();
            liveRound = -1;
            archiveReached.Clear();
            log.Debug($"[nav] {passageOptions.Length} passages from {here} to {next}" +
                (next == chosen.Territory ? string.Empty : $" on the way to {chosen.Territory}") +
                "; trying local walking routes in estimated order");
        }

        // passageOptions is non-empty here, and every step that moves passageIndex keeps it within
        // the array.
        if (localLeg is null)
        {
            var passage = passageOptions[passageIndex];
            localLeg = PassageLeg(passage, here);
            Epoch++;
            log.Debug($"[nav] passage {passageIndex + 1}/{passageOptions.Length}: " +
                $"source instance {passage.SourceInstance} at {passage.SourcePoint}; " +
                $"arrival instance {passage.ArrivalInstance} at {passage.ArrivalPoint}; " +
                $"{(passage.Warp is { } offered ? $"{offered.Label} held by {offered.SourceKind} {offered.SourceBaseId}; " : string.Empty)}" +
                $"local arrival radius {ArrivalFor(localLeg).Radius:F2}");
        }

        if (localLeg.QuestObjectBaseId != 0)
        {
            var resolvedHolder = ResolveObject(localLeg);
            // As with the final leg: the live holder, or the marker's own position.
            localLeg = localLeg with
            {
                QuestObjectId = resolvedHolder?.GameObjectId ?? 0,
                Position = resolvedHolder?.Position ?? localLeg.QuestMarkerPosition
            };
        }

        // A warp passage's verdict is re-read on every update.
        if (passageOptions[passageIndex].Warp is { } held && !WarpStillOffered(held, playerPosition))
            return;
        var holderDelta = localLeg.Position - playerPosition;
        localLeg = localLeg with
        {
            Distance = new Vector2(holderDelta.X, holderDelta.Z).Length(),
            Height = holderDelta.Y,
            Direction = directions.Of(holderDelta.X, holderDelta.Z)
        };
        if (passageOptions[passageIndex].Warp is not null)
            AnnounceHolder(playerPosition);
    }

    // The holder of a warp is named once per epoch, once it is within interaction reach.
    private void AnnounceHolder(Vector3 player)
    {
        if (localLeg is not { QuestObjectId: not 0 } holder || holderAnnouncedEpoch == Epoch)
            return;
        var found = objects.SearchById(holder.QuestObjectId);
        // Until the holder is in reach the epoch stays open, so a later update can name it.
        if (found is null || InteractionRange.For(found, false, data) is not { } range ||
            !float.IsFinite(found.HitboxRadius) || found.HitboxRadius < 0 ||
            !InteractionRange.Reaches(player, found.Position, found.HitboxRadius, range,
                InteractionRange.HasSkyHigh(objects.LocalPlayer)))
            return;
        holderAnnouncedEpoch = Epoch;
        if (found.Name.TextValue is { Length: > 0 } name)
            speech.SayImportant(name);
        // Named once per epoch; a new leg or replan allows the name to be said again.
        log.Debug($"[nav] reached the holder {found.ObjectKind} {holder.QuestObjectBaseId} of {HeldPassage?.Label}; said its name");
    }

    private bool WarpStillOffered(WarpPassage warp, Vector3 playerPosition)
    {
        var (verdict, detail) = transitions.Gate(warp);
        if (verdict != WarpVerdict.Allowed && verdict != WarpVerdict.Pending)
        {
            log.Debug(
                $"[nav] {warp.Label} no longer offered ({verdict}{(detail.Length > 0 ? ": " + detail : string.Empty)}); " +
                "working out the passages again");
            // The gate's answer changed, so the passages are worked out again from scratch.
            Replan();
            localLeg = null;
            Epoch++;
            return false;
        }

        // At the holder with no holder present, or with the warp still held back, this
        // passage is given up for the next one.
        if (localLeg is { } leg && ArrivalFor(leg).Contains(playerPosition, leg.Position) &&
            (leg.QuestObjectId == 0 || verdict == WarpVerdict.Pending))
        {
            var failure = leg.QuestObjectId == 0
                ? $"the holder of {warp.Label} ({warp.SourceKind} {warp.SourceBaseId}) is not present at its placement"
                : warp.Label + " is not available at its holder (" + detail + ")";
            if (!NextPassage($"passage {passageIndex + 1}: {failure}"))
            {
                if (!TryAnotherHop(failure))
                    Stop(NavigationText.NoVerifiedPassage, failure);
                return false;
            }
            Epoch++;
            return false;
        }
        return true;
    }

    // The walk to the current leg did not complete: the next warp within the area, a detour,
    // the next passage or another hop is tried, in that order.
    public bool TryNextPassage(string goalKey, string reason)
    {
        if (chosen is null || localLeg is null || localLeg.Key != goalKey)
            return false;
        if (detourIndex >= 0)
        {
            var fromArchive = detourFromArchive;
            // A detour that was not begun from the archive map is part of the passage search. On
            // exhaustion it leaves the epoch alone, because the passage or hop step below moves it
            // on.
            if (NextDetour("the walk to its holder did not complete: " + reason, !fromArchive))
                return true;
            // A detour begun from the archive map hands back to it even when exhausted; the base
            // leg has already been restored.
            if (fromArchive)
                return true;
            reason = "no warp within this area led round either: " + reason;
        }
        else if (legTerritory == chosen.Territory ||
            (liveRound >= 0 ? liveRound + 1 >= archiveRefused.Count : passageIndex + 1 >= passageOptions.Length))
        {
            if (BeginDetour(reason))
                return true;
        }
        if (legTerritory == chosen.Territory)
            return false;
        return NextPassage($"passage {passageIndex + 1} did not yield a complete walk: {reason}") ||
            TryAnotherHop($"passage {passageIndex + 1} did not yield a complete walk: {reason}");
    }

    private bool NextPassage(string reason)
    {
        // Passages are tried in three rounds: first in cost order, then, once the list is spent,
        // the ones the archive map refused, searched live in the order they were refused.
        if (liveRound >= 0)
        {
            if (liveRound + 1 >= archiveRefused.Count)
                return false;
            liveRound++;
            passageIndex = archiveRefused[liveRound];
        }
        else if (passageIndex + 1 < passageOptions.Length)
        {
            passageIndex++;
        }
        else if (archiveRefused.Count > 0)
        {
            liveRound = 0;
            passageIndex = archiveRefused[0];
            log.Debug($"[nav] no passage the archive map reaches led on; searching live the {archiveRefused.Count} it refused");
        }
        else
        {
            return false;
        }
        log.Debug($"[nav] {reason}; trying passage {passageIndex + 1}/{passageOptions.Length}");
        localLeg = null;
        return true;
    }

    // The archive map ruled this passage out: the next passage is tried on the map before
    // this one is searched live. Denied within the destination's own territory, during a
    // detour, during the live round, and for a passage that was already reached.
    public bool TryPassageOnMap(string goalKey, string reason)
    {
        if (chosen is null || localLeg is null || localLeg.Key != goalKey ||
            detourIndex >= 0 || legTerritory == chosen.Territory ||
            liveRound >= 0 || archiveReached.Contains(passageIndex))
            return false;
        // Each passage is recorded once, keeping the order in which the map refused them.
        if (!archiveRefused.Contains(passageIndex))
            archiveRefused.Add(passageIndex);
        // The last passage stays recorded for the live round even though there is no next one to
        // try on the map.
        if (passageIndex + 1 >= passageOptions.Length)
            return false;
        log.Debug(
            $"[nav] passage {passageIndex + 1}: {reason}; trying passage {passageIndex + 2} on " +
            "the map before searching this one live");
        passageIndex++;
        localLeg = null;
        return true;
    }

    // A passage walked to is remembered as reached.
    public void NoteArchiveReached(string goalKey)
    {
        if (chosen is not null && localLeg is not null && localLeg.Key == goalKey &&
            detourIndex < 0 && legTerritory != chosen.Territory)
            archiveReached.Add(passageIndex);
    }

    // Before failing, the passages the archive map passed over are searched live, starting
    // from the first one that is not the current passage.
    public bool TryRefusedBeforeFailing(string goalKey, string reason)
    {
        if (chosen is null || localLeg is null || localLeg.Key != goalKey ||
            legTerritory == chosen.Territory || liveRound >= 0)
            return false;
        // The first refused passage is skipped when it is the one that has just failed.
        var next = archiveRefused.FindIndex(index => index != passageIndex);
        if (next < 0)
            return false;
        // A detour under way is abandoned, and its warp is marked failed, so the live round starts
        // from a plain passage leg.
        if (detourIndex >= 0)
        {
            var warp = detourOptions[detourIndex].Warp!.Value;
            detoursFailed.Add((warp.WarpRow, warp.SourceInstance));
            log.Debug($"[nav] {warp.Label} within the area failed ({reason}); ending the detour");
            ResetDetour();
        }
        liveRound = next;
        log.Debug($"[nav] passage {passageIndex + 1} failed ({reason}); " +
            $"searching live the passages the archive map passed over, from passage {archiveRefused[next] + 1}");
        passageIndex = archiveRefused[next];
        localLeg = null;
        return true;
    }

    // The map's own reaches were tried and did not lead on: the live search starts from the
    // first passage the archive map passed over.
    public bool BeginLiveRound(string goalKey)
    {
        if (chosen is null || localLeg is null || localLeg.Key != goalKey ||
            detourIndex >= 0 || legTerritory == chosen.Territory || liveRound >= 0 ||
            !archiveRefused.Contains(passageIndex))
            return false;
        liveRound = 0;
        log.Debug($"[nav] no passage the archive map reaches led on; searching live the " +
            $"{archiveRefused.Count} it refused, from passage {archiveRefused[0] + 1}");
        // liveRound is still set, so the current passage is now the one searched live, in place;
        // there is no new leg to switch to.
        if (archiveRefused[0] == passageIndex)
            return false;
        passageIndex = archiveRefused[0];
        localLeg = null;
        return true;
    }

    // Before giving up on the walk, the warps within the area are tried once. Denied while a
    // detour is under way, once spent, and while further passages remain to be tried.
    public bool TryDetourFirst(string goalKey, string reason)
    {
        if (chosen is null || localLeg is null || localLeg.Key != goalKey ||
            detourIndex >= 0 || archiveDetourSpent || (legTerritory != chosen.Territory && passageIndex + 1 < passageOptions.Length))
            return false;
        if (!BeginDetour(reason))
            return false;
        detourFromArchive = true;
        // Spent for the journey until a warp within the area is actually taken.
        archiveDetourSpent = true;
        return true;
    }

    private bool BeginDetour(string reason)
    {
        if (chosen is null || localLeg is null || objects.LocalPlayer is not { } player)
            return false;
        var here = legTerritory;
        var survey = transitions.InAreaWarps(here, out var stillReading);
        // Warps already failed or taken on this journey are not tried again.
        var candidates = survey.Where(w =>
                !detoursFailed.Contains((w.WarpRow, w.SourceInstance)) &&
                !detoursUsed.Contains((w.WarpRow, w.SourceInstance)))
            .ToArray();
        if (candidates.Length == 0)
        {
            log.Debug($"[nav] no warp within territory {here} offers a way round " +
                $"({(stillReading ? "its warps are still being read" : $"{survey.Count} offered, {survey.Count - candidates.Length} already failed or taken")})");
            return false;
        }
        var destination = chosen.Position;
        var onward = nextTerritory;
        var final = here == chosen.Territory;

        // The cost on from a warp's landing: the leg to the destination, or the cheapest way
        // through any passage on.
        TerritoryGraph.Cost? Onward(Vector3 landing)
        {
            if (final)
                return TerritoryGraph.Cost.Leg(landing, destination);
            TerritoryGraph.Cost? best = null;
            foreach (var passage in passageOptions)
            {
                if (OnwardCost(passage) is not { } rest)
                    continue;
                var cost = TerritoryGraph.Cost.Leg(landing, passage.SourcePoint) + rest;
                if (best is { } current && cost.CompareTo(current) >= 0)
                    continue;
                best = cost;
            }
            return best;
        }

        // Warps with no scored way on are tried after every ranked one.
        detourOptions = candidates
            .Select(w => (Warp: w, Score: Onward(w.LandingPoint!.Value),
                Movement: TerritoryGraph.Cost.Leg(player.Position, w.SourcePoint)))
            .OrderBy(option => option.Score is null)
            .ThenBy(option => option.Score is { } score
                ? option.Movement + TerritoryGraph.Cost.Crossing + score
                : option.Movement)
            .Select(option => new ZoneTransitionMap.Passage(
                option.Warp.SourceInstance,
                option.Warp.SourcePoint,
                option.Warp.PopRange,
                option.Warp.LandingPoint!.Value,
                here)
            { Warp = option.Warp })
            .ToArray();
        detourBase = localLeg;
        detourFromArchive = false;
        detourIndex = 0;
        detourTerritory = here;
        detourHolderReached = false;
        detourEventFrom = null;
        detourProving = true;
        detourHolderLive = false;
        // A new proof id makes any report still outstanding for an earlier proof be ignored by
        // DetourProven and DetourUnproven.
        detourProofId++;
        // While proving, the leg stays the one the detour started from, so guidance does not
        // change until the warp is proven.
        localLeg = detourBase;
        Epoch++;
        log.Debug($"[nav] no walk reaches {(final ? chosen.Name : $"a passage into {onward}")} ({reason}); " +
            $"proving on the map, in order, {detourOptions.Length} warp(s) within territory {here}: " +
            string.Join(", ", detourOptions.Select(option => option.Warp!.Value.Label)));
        return true;
    }

    // The walk to the current warp's holder is proven on the map: the leg now leads to it.
    public void DetourProven(long proof, bool holderLive, string detail)
    {
        // A stale or mismatched proof id is ignored, so a late result cannot move the detour on
        // twice.
        if (!detourProving || proof != detourProofId || detourIndex < 0)
            return;
        detourProving = false;
        detourHolderLive = holderLive;
        // With the leg cleared, UpdateDetour builds the holder leg on its next run.
        localLeg = null;
        Epoch++;
        log.Debug($"[nav] {detourOptions[detourIndex].Warp!.Value.Label} within the area is proven on " +
            $"the map ({detail}); leading to its holder");
    }

    // The current warp could not be proven: the next one is proven, and once none is left the
    // walk falls back to the next passage or hop.
    public DetourProofOutcome DetourUnproven(long proof, string reason)
    {
        // An ignored report is answered as handled, with no refusal text.
        if (!detourProving || proof != detourProofId || detourIndex < 0)
            return new DetourProofOutcome(true, string.Empty);
        WarpPassage warp = detourOptions[detourIndex].Warp!.Value;
        // Recorded as failed so BeginDetour does not offer it again on this journey, until a warp
        // is taken or a new destination is chosen.
        detoursFailed.Add((warp.WarpRow, warp.SourceInstance));
        detourUnproven.Add(warp.Label + ": " + reason);
        if (detourIndex + 1 < detourOptions.Length)
        {
            log.Debug($"[nav] {warp.Label} within the area is not proven on the map ({reason}); proving the next");
            detourIndex++;
            detourProofId++;
            return new DetourProofOutcome(true, string.Empty);
        }
        log.Line($"[nav] no warp within territory {detourTerritory} is proven on the map to lead to {chosen?.Name}: {string.Join("; ", detourUnproven)}");
        // A detour begun before giving up on the archive map hands back to it.
        var fromArchive = detourFromArchive;
        var baseLeg = detourBase;
        ResetDetour();
        localLeg = baseLeg;
        if (fromArchive)
        {
            Epoch++;
            return new DetourProofOutcome(true, string.Empty);
        }
        var refusal = "no warp within this area is proven to lead round either: " + reason;
        if (chosen is not null && legTerritory != chosen.Territory &&
            (NextPassage($"passage {passageIndex + 1} did not yield a complete walk: {refusal}") ||
             TryAnotherHop($"passage {passageIndex + 1} did not yield a complete walk: {refusal}")))
            return new DetourProofOutcome(true, string.Empty);
        return new DetourProofOutcome(false, refusal);
    }

    private bool NextDetour(string reason, bool fromSearch)
    {
        var warp = detourOptions[detourIndex].Warp!.Value;
        detoursFailed.Add((warp.WarpRow, warp.SourceInstance));
        if (detourIndex + 1 >= detourOptions.Length)
        {
            log.Debug($"[nav] {warp.Label} within the area: {reason}; no other warp within the area is left");
            var baseLeg = detourBase;
            ResetDetour();
            localLeg = baseLeg;
            if (!fromSearch)
                Epoch++;
            return false;
        }
        log.Debug($"[nav] {warp.Label} within the area: {reason}; proving the next");
        detourIndex++;
        detourHolderReached = false;
        detourEventFrom = null;
        detourProving = true;
        detourHolderLive = false;
        detourProofId++;
        localLeg = detourBase;
        Epoch++;
        return true;
    }

    private void ResetDetour()
    {
        detourOptions = Array.Empty<ZoneTransitionMap.Passage>();
        detourIndex = -1;
        detourBase = null;
        detourFromArchive = false;
        detourHolderReached = false;
        detourEventFrom = null;
        detourProving = false;
        detourHolderLive = false;
        detourUnproven.Clear();
    }

    // Ends a detour and plans again from where the player is; the circle's reach is read
    // again once the walk is back on its own marker.
    private void EndDetour()
    {
        ResetDetour();
        localLeg = null;
        areaReach = null;
        Replan();
        Epoch++;
    }

    private Destination PassageLeg(ZoneTransitionMap.Passage passage, uint here)
    {
        // The final destination's marker and object fields are cleared so the leg does not inherit
        // them.
        var destination = chosen! with
        {
            Position = passage.SourcePoint,
            Territory = here,
            MarkerRadius = 0f,
            QuestObjectBaseId = 0,
            QuestObjectKind = ObjectKind.None,
            QuestObjectId = 0,
            QuestMarkerPosition = default,
            ExitVolume = passage.SourceVolume
        };
        if (passage.Warp is { } offered)
        {
            // A warp passage is walked to its holder rather than to an exit volume.
            destination = destination with
            {
                ExitVolume = null,
                QuestObjectBaseId = offered.SourceBaseId,
                QuestObjectKind = offered.SourceKind,
                QuestMarkerPosition = offered.SourcePoint
            };
        }

        return destination;
    }

    private Destination HolderLeg(WarpPassage warp, uint here) =>
        chosen! with
        {
            Position = warp.SourcePoint,
            Territory = here,
            MarkerRadius = 0f,
            QuestObjectBaseId = warp.SourceBaseId,
            QuestObjectKind = warp.SourceKind,
            QuestObjectId = 0,
            QuestMarkerPosition = warp.SourcePoint,
            ExitVolume = null
        };

    private bool UpdateDetour(uint here, Vector3 playerPosition)
    {
        static float Horizontal(Vector3 from, Vector3 at) =>
            new Vector2(from.X - at.X, from.Z - at.Z).Length();

        if (chosen is null)
            return false;
        if (here != detourTerritory)
        {
            log.Debug($"[nav] the area changed during a detour by a warp within territory {detourTerritory}; planning again");
            EndDetour();
            // False lets OnUpdate carry on with ordinary planning in the same update.
            return false;
        }
        // While the walk is being proven, returning true keeps the passage and final-leg guidance
        // from running over the detour.
        if (detourProving)
            return true;
        var warp = detourOptions[detourIndex].Warp!.Value;
        localLeg ??= HolderLeg(warp, here);
        // The holder's territory is current here, so the leg read by others is this one.
        legTerritory = here;
        var resolvedHolder = ResolveObject(localLeg);
        localLeg = localLeg with
        {
            QuestObjectId = resolvedHolder?.GameObjectId ?? 0,
            Position = resolvedHolder?.Position ?? localLeg.QuestMarkerPosition
        };

        var activeEvent = conditions[ConditionFlag.OccupiedInQuestEvent] ||
            conditions[ConditionFlag.OccupiedInEvent];
        var betweenAreas = conditions[ConditionFlag.BetweenAreas] ||
            conditions[ConditionFlag.BetweenAreas51];
        if (detourEventFrom is { } began)
        {
            // Nothing is judged until the holder's event and any load it started have ended.
            if (activeEvent || betweenAreas)
                return true;
            // The warp counts as taken when the player ended nearer its landing than the
            // place the event began.
            var moved = Horizontal(playerPosition, detourOptions[detourIndex].ArrivalPoint) <
                Horizontal(playerPosition, began);
            if (moved)
            {
                detoursUsed.Add((warp.WarpRow, warp.SourceInstance));
                detourDepartures.Add((here, began));
                // A warp actually taken puts the player somewhere new, so warps that failed from
                // the old spot may be tried again, and one more detour ahead of the archive map is
                // allowed.
                detoursFailed.Clear();
                archiveDetourSpent = false;
            }
            log.Debug("[nav] " + warp.Label + " within the area: its holder's event ended " +
                (moved ? "and the player was moved towards its landing" : "with no move") +
                "; planning again from here, walking first");
            EndDetour();
            return false;
        }

        var (verdict, detail) = transitions.Gate(warp);
        // Loading gives no verdict yet, so the detour keeps waiting rather than moving on.
        string? gateReason = verdict switch
        {
            WarpVerdict.Loading => null,
            WarpVerdict.Allowed or WarpVerdict.Pending =>
                ArrivalFor(localLeg).Contains(playerPosition, localLeg.Position) &&
                (localLeg.QuestObjectId == 0 || verdict == WarpVerdict.Pending)
                    ? localLeg.QuestObjectId == 0 ? "its holder is not present at its placement"
                    : "not available at its holder (" + detail + ")"
                    : null,
            _ => $"no longer offered ({verdict}{(detail.Length > 0 ? ": " + detail : string.Empty)})"
        };
        if (gateReason is not null)
            return NextDetour(gateReason, false);
        var inReach = resolvedHolder is not null &&
            InteractionRange.For(resolvedHolder, false, data) is { } reachEnvelope &&
            float.IsFinite(resolvedHolder.HitboxRadius) && resolvedHolder.HitboxRadius >= 0 &&
            InteractionRange.Reaches(
                playerPosition, resolvedHolder.Position, resolvedHolder.HitboxRadius, reachEnvelope,
                InteractionRange.HasSkyHigh(objects.LocalPlayer));
        if (inReach && !detourHolderReached)
        {
            detourHolderReached = true;
            log.Debug($"[nav] within reach of {warp.Label}'s holder (hitbox radius {resolvedHolder!.HitboxRadius:F2})");
        }
        // An event begun within reach of the holder is where the warp was taken from.
        if (inReach && activeEvent)
            detourEventFrom = playerPosition;

        var holderDelta = localLeg.Position - playerPosition;
        localLeg = localLeg with
        {
            Distance = new Vector2(holderDelta.X, holderDelta.Z).Length(),
            Height = holderDelta.Y,
            Direction = directions.Of(holderDelta.X, holderDelta.Z)
        };
        var finalDelta = chosen.Position - playerPosition;
        // The final distance is kept current so RateDistance can report it while the leg points at
        // a holder.
        chosen = chosen with { Distance = new Vector2(finalDelta.X, finalDelta.Z).Length() };
        AnnounceHolder(playerPosition);
        return true;
    }

    // A hop none of whose passages led on is remembered as failed and the chain is planned
    // again around it; only when no chain remains is the failure kept out of the list.
    private bool TryAnotherHop(string reason)
    {
        if (chosen is null || objects.LocalPlayer is not { } player)
            return false;
        // The hop being abandoned is the one out of the current leg's territory.
        var failed = (legTerritory, nextTerritory);
        // The hop is marked failed before planning, so the new plan has to route around it.
        failedHops.Add(failed);
        var plan = ChainPlan();
        var replacement = plan?.First(legTerritory, player.Position);
        if (replacement is null)
        {
            // With no replacement route, the hop is dropped from the failed set again and the
            // caller falls back to stopping.
            failedHops.Remove(failed);
            return false;
        }

        log.Debug($"[nav] no passage into territory {nextTerritory} yielded a way on ({reason}); " +
            $"heading for {replacement.Value.Next} instead ({replacement.Value.Cost}: {replacement.Value.Description})");
        chainPlan = plan;
        nextTerritory = replacement.Value.Next;
        passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
        passageIndex = 0;
        archiveRefused.Clear();
        liveRound = -1;
        archiveReached.Clear();
        localLeg = null;
        Epoch++;
        return true;
    }

    // Picks the next territory on the way to the destination from the chain plan.
    private bool PlanChain(uint here, Vector3 playerPosition)
    {
        if (chosen is null)
            return false;
        // The plan is kept until replanning clears it.
        var started = Stopwatch.GetTimestamp();
        // The plan is built once and cached. While any warp's verdict is still loading, ChainPlan
        // gives null, nothing is cached, and the next update builds it again.
        var plan = chainPlan ??= ChainPlan();
        // A null plan here means waiting, not failure: Stop is only reached when a plan exists and
        // still finds no first hop.
        if (plan is null)
            return false;
        if (plan.First(here, playerPosition) is not { } first)
        {
            // Stopping here ends the journey, because every hop that remains has failed or is
            // unusable.
            Stop(NavigationText.NoVerifiedPassage, $"no chain of passages from {here} to {chosen.Territory} " +
                $"(territory graph: {graph.Status}; failed hops: {string.Join(", ", failedHops.Select(hop => $"{hop.From} to {hop.To}"))})");
            return false;
        }

        nextTerritory = first.Next;
        log.Debug($"[nav] from {here} towards {chosen.Territory}: {first.Description} ({first.Cost}, " +
            $"straight-line between passages, not walking distance; planned in {Stopwatch.GetElapsedTime(started).TotalMilliseconds:F1} ms)");
        return true;
    }

    // The graph with the failed hops left out, and each warp edge usable only while its warp
    // is offered or pending. Duty warps count only into the destination's own territory; no
    // plan is made while any warp's verdict is still loading.
    private TerritoryGraph.Plan? ChainPlan()
    {
        if (chosen is null || graph.Edges is not { } edges)
            return null;
        var usable = new bool[edges.Count];
        for (var i = 0; i < edges.Count; i++)
        {
            if (failedHops.Contains((edges[i].From, edges[i].To)))
                continue;
            if (edges[i].Warp is not { } warp)
            {
                usable[i] = true;
                continue;
            }
            // A duty warp is allowed only as the final hop into the destination's territory.
            if (warp.Duty != 0 && edges[i].To != chosen.Territory)
                continue;
            var verdict = transitions.Gate(warp).Verdict;
            // One unread verdict holds back the whole plan, so no route is ever built on a guess.
            if (verdict == WarpVerdict.Loading)
                return null;
            usable[i] = verdict == WarpVerdict.Allowed || verdict == WarpVerdict.Pending;
        }

        return new TerritoryGraph.Plan(edges, usable, chosen.Territory, chosen.Position);
    }

    private void Replan()
    {
        passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
        passageIndex = 0;
        archiveRefused.Clear();
        liveRound = -1;
        archiveReached.Clear();
        // With nextTerritory at 0, the next UpdatePassage first tries a direct passage and then a
        // chain.
        nextTerritory = 0;
        chainPlan = null;
    }

    // Whether the territory's live layout has been read; the wait is logged once per territory.
    private bool WarpsSettled(uint here)
    {
        if (transitions.WarpsRead(here))
            return true;

        // Keyed by territory, so a return to a territory that is still unread logs again only
        // after another territory's wait has been logged.
        if (layoutWaitLogged != here)
        {
            layoutWaitLogged = here;
            log.Debug($"[nav] waiting for territory {here}'s live layout before ruling out a warp passage");
        }
        return false;
    }

    // The live object when it is still the acquired one: its kind and base id must still match
    // and it must be targetable.
    private IGameObject? QuestObject(Destination destination)
    {
        if (destination.QuestObjectId == 0)
            return null;
        var tracked = objects.SearchById(destination.QuestObjectId);
        return tracked is not null &&
            tracked.ObjectKind == destination.QuestObjectKind &&
            tracked.BaseId == destination.QuestObjectBaseId &&
            tracked.IsTargetable
            ? tracked
            : null;
    }

    private IGameObject? ResolveQuestObject() =>
        chosen is null ? null : ResolveObject(chosen);

    // A base id is matched only when exactly one targetable object of the kind carries it.
    private IGameObject? ResolveObject(Destination destination)
    {
        IGameObject? match = null;
        foreach (var gameObject in objects)
        {
            if (gameObject is null || gameObject.ObjectKind != destination.QuestObjectKind ||
                gameObject.BaseId != destination.QuestObjectBaseId || !gameObject.IsTargetable)
                continue;
            // Two or more matches count as none, so a leg never points at the wrong copy.
            if (match is not null)
            {
                LogQuestObjectResolution("more than one targetable object has the marker's base id");
                return null;
            }
            match = gameObject;
        }

        LogQuestObjectResolution(match is null
            ? "the marked object is not in the live object table yet"
            : $"matched live {destination.QuestObjectKind} {match.GameObjectId:X}");
        return match;
    }

    private void LogQuestObjectResolution(string detail)
    {
        // Only changes are logged. The state is shared between the final leg and passage holders,
        // so alternating between them logs each time.
        if (detail == questObjectResolution)
            return;
        questObjectResolution = detail;
        log.Debug($"[nav quest object] {detail}");
    }

    private void Stop(string spoken, string reason)
    {
        var name = chosen?.Name ?? "(none)";
        chosen = null;
        localLeg = null;
        ResetDetour();
        arrivalAnnounced = false;
        speech.SayImportant(spoken);
        log.Line($"[nav] dropped \"{name}\" {reason}");
    }

    // Speaks once, on the frame the player first comes within the measured arrival volume.
    private void AnnounceArrival(Vector3 player, Vector3 goal)
    {
        // A quest object must also be within its interaction reach, measured off its hitbox.
        if (arrivalAnnounced || chosen is null || (chosen.QuestObjectBaseId != 0 &&
                (QuestObject(chosen) is not { } anchored ||
                InteractionRange.For(anchored, false, data) is not { } envelope ||
                !float.IsFinite(anchored.HitboxRadius) || anchored.HitboxRadius < 0 ||
                !InteractionRange.Reaches(player, anchored.Position, anchored.HitboxRadius, envelope,
                    InteractionRange.HasSkyHigh(objects.LocalPlayer)))))
            return;
        var circle = IsQuestArea(chosen);
        // Entering the circle is its own event, said once; the guidance then continues to
        // its centre.
        if (circle && !areaEntered && PlanningAreaFor(chosen).Contains(player, goal))
        {
            areaEntered = true;
            speech.SayImportant(NavigationText.EnteredQuestArea(chosen.Name));
            log.Debug($"[nav] entered the circle of quest area \"{chosen.Name}\" (radius {chosen.MarkerRadius:F1}); guiding on to its centre");
        }
        var area = ArrivalFor(chosen);
        if (!area.Contains(player, goal))
            return;

        // Set before speaking, so arrival is said only once until a new choice or stop resets it.
        arrivalAnnounced = true;
        var anchor = chosen.QuestObjectBaseId == 0
            ? null
            : QuestObject(chosen);
        var aetheryte = anchor is not null && anchor.ObjectKind == ObjectKind.Aetheryte ||
            chosen.IsObject && objects.SearchById(chosen.ObjectId) is { ObjectKind: ObjectKind.Aetheryte };
        var spoken = chosen.Category == DestinationCategory.ZoneTransitions
            ? chosen.ExitWarp == 0
                ? NavigationText.NearZoneExit(chosen.Name)
                : anchor?.Name.TextValue ?? string.Empty
            : chosen.QuestOffer != default && anchor is not null
                ? anchor.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventNpc
                    ? NavigationText.NearQuestGiver(chosen.Name)
                    : NavigationText.NearQuestStart(chosen.Name)
            : anchor is { ObjectKind: ObjectKind.Aetheryte }
                ? NavigationText.NearQuestAetheryte(chosen.Name)
                : aetheryte
                    ? NavigationText.NearAetheryte(chosen.Name)
                    : anchor is { ObjectKind: ObjectKind.EventNpc }
                        ? NavigationText.NearQuestNpc(chosen.Name)
                        : anchor is { ObjectKind: ObjectKind.EventObj }
                            ? NavigationText.NearQuestObject(chosen.Name)
                            : circle && area.Radius >= chosen.MarkerRadius
                                ? string.Empty
                                : circle
                                    ? NavigationText.ReachedQuestAreaCentre(chosen.Name)
                                    : NavigationText.ArrivedAt(chosen.Name);
        if (spoken.Length > 0)
            speech.SayImportant(spoken);
        log.Debug($"[nav] reached geometric area of \"{chosen.Name}\" " +
            $"(centre distance {chosen.Distance:F1}, target height {chosen.Height:F1}, " +
            $"arrival radius {area.Radius:F2}, above {area.Above:F2}, below {area.Below:F2}); " +
            "geometric range alone does not establish a usable interaction");
    }

    // How far off the player is from being able to use the target, when it is an object.
    private string Reach()
    {
        if (chosen is null ||
            !chosen.IsObject && chosen.QuestObjectBaseId == 0)
            return string.Empty;
        var player = objects.LocalPlayer;
        var target = chosen.QuestObjectBaseId != 0
            ? QuestObject(chosen)
            : objects.SearchById(chosen.ObjectId);
        if (player is null || target is null)
            return string.Empty;
        var diving = player.ObjectKind is ObjectKind.Player && IsDiving(player);
        if (InteractionRange.For(target, diving, data) is not { } interaction)
            return string.Empty;
        var skyHigh = InteractionRange.HasSkyHigh(player);
        if (InteractionRange.Reaches(
                player.Position, target.Position, target.HitboxRadius, interaction, skyHigh))
            return "close enough to use";

        var dx = target.Position.X - player.Position.X;
        var dz = target.Position.Z - player.Position.Z;
        // Horizontal centre distance less 0.5 and the hitbox radius. For example, centre distance
        // 4 with hitbox 1.5 gives a gap of 2.0; against a horizontal reach of 1.0 it reads "1
        // yalms too far to use".
        var gap = MathF.Sqrt(dx * dx + dz * dz) - InteractionRange.PlayerRadius - target.HitboxRadius;
        if (Journal.Developer)
        {
            log.Debug($"[nav] interact range for {chosen.Name} ({interaction.Source}): horizontal gap {gap:F2} " +
                $"against {interaction.Horizontal:F2}, height {target.Position.Y - player.Position.Y:F2} against {interaction.Lower:F1} to {interaction.Upper:F1}" +
                (skyHigh ? ", with the vertical shift applied" : string.Empty));
        }
        // A gap within the horizontal reach, while still out of reach, is put down to height.
        return gap > interaction.Horizontal
            ? $"{gap - interaction.Horizontal:F0} yalms too far to use"
            : "not at a height you can use it from";
    }

    private static unsafe bool IsDiving(IGameObject player)
    {
        // A zero address is never dereferenced.
        if (player.Address == IntPtr.Zero)
            return false;
        var character = (FFXIVClientStructs.FFXIV.Client.Game.Character.Character*)player.Address;
        return character->MoveController.MovementState == FFXIVClientStructs.FFXIV.Client.Game.Character.MovementStateOptions.Diving;
    }

    public string Where()
    {
        if (chosen is null)
            return "no destination is set — open the menu with /xiva nav";

        // In another territory there is no distance to give, so the selection status is spoken
        // instead.
        if (clientState.TerritoryType != chosen.Territory)
        {
            var reason = SelectionStatus;
            speech.SayImportant(reason);
            return reason;
        }

        var parts = new List<string>(4) { chosen.Name, $"{chosen.Distance:F0} yalms" };
        if (chosen.Direction.Length > 0)
            parts.Add(chosen.Direction);
        var height = chosen.Height;
        var threshold = config.HeightThreshold;
        // Height is only mentioned for a finite, positive threshold. For example, with threshold 3
        // a height of −4.4 reads "4 yalms below".
        if (float.IsFinite(threshold) && threshold > 0 && Math.Abs(height) >= threshold)
            parts.Add($"{Math.Abs(height):F0} yalms {(height > 0 ? "above" : "below")}");
        var reach = Reach();
        if (reach.Length > 0)
            parts.Add(reach);
        var line = string.Join(", ", parts);
        speech.SayImportant(line);
        return line;
    }
}
