/*
 * Tracks one navigation destination picked from a menu and, on each update, turns it into a local
 * leg for the walker to follow. The leg is the destination itself when the player is in its
 * territory, or otherwise the start of a verified zone passage towards it. Choose resets all
 * per-destination state, and OnUpdate keeps distance, height and direction current. OnUpdate also
 * swaps a quest marker's coarse point for its live object and drops guidance when the player
 * leaves the zone or the object disappears. ArrivalFor sizes the arrival area that the walker, the
 * arrival announcement and WalkingGoalReached all test against. Epoch rises whenever the goal
 * being walked to changes.
 */
namespace XivAccess.World;

using System;
using System.Linq;

using Dalamud.Plugin.Services;

using XivAccess.Diagnostics;
using XivAccess.Speech;

/// <summary>
/// Holds the single destination the “nav” command chose.
/// </summary>
internal sealed class NavTarget
{
    /// <summary>
    /// Arrival sizes, in world units, used by ArrivalFor when a quest marker's live object cannot
    /// be measured; for example a quest giver counts as reached within 6 horizontally, 5 above and
    /// 2 below.
    /// </summary>
    private const float QuestGiverArrivalRadius = 6f;
    private const float QuestGiverArrivalHeight = 5f;
    private const float AetheryteArrivalRadius = 8.5f;
    /// <summary>
    /// Quest event object base ids at or above this value are turned into an EObj sheet row by
    /// subtracting it, so base id 2000005 reads row 5.
    /// </summary>
    private const uint LazyMarkerBaseId = 2000000u;
    private const float LazyMarkerArrivalRadius = 2.1f;
    private const float LazyMarkerArrivalHeight = 5f;
    /// <summary>
    /// A near-zero radius means an unmeasured quest object is only reached by standing almost on
    /// its point.
    /// </summary>
    private const float DefaultQuestDestinationRadius = 0.1f;
    private const float QuestObjectArrivalHeight = 2f;

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly GameDirections directions;
    private readonly Configuration config;
    private readonly IDataManager data;
    /// <summary>
    /// Stays null when the sheet fails to load, and ArrivalFor then skips the sheet-based sizing
    /// for event objects.
    /// </summary>
    private readonly Lumina.Excel.ExcelSheet<Lumina.Excel.Sheets.EObj>? eventObjects;
    private readonly ZoneTransitionMap transitions;
    /// <summary>
    /// chosen is the final destination; localLeg is what the walker heads for right now, either
    /// chosen itself or a passage source point in the current territory.
    /// </summary>
    private Destination? chosen;
    private Destination? localLeg;

    /// <summary>
    /// chosenTerritory is where the player stood when choosing, and is used to end zone-exit and
    /// live-object guidance after leaving; legTerritory is the territory localLeg was built for,
    /// with 0 meaning none yet.
    /// </summary>
    private uint chosenTerritory;
    private uint legTerritory;
    /// <summary>
    /// Candidate passages sorted by estimated total distance; passageIndex picks the one in use and
    /// only TryNextPassage advances it.
    /// </summary>
    private ZoneTransitionMap.Passage[] passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
    private int passageIndex;
    /// <summary>
    /// Last quest-object resolution message, kept so the same message is not logged on every
    /// update.
    /// </summary>
    private string questObjectResolution = string.Empty;

    /// <summary>
    /// Whether arrival has been announced.
    /// </summary>
    private bool arrivalAnnounced;

    /// <summary>
    /// Initialises a new instance of the <see cref="NavTarget" /> class.
    /// </summary>
    /// <param name="log">The log.</param>
    /// <param name="speech">The speech.</param>
    /// <param name="objects">The objects.</param>
    /// <param name="config">The config.</param>
    public NavTarget(Journal log, ScreenReader speech, IObjectTable objects, IClientState clientState, GameDirections directions, Configuration config, IDataManager data, ZoneTransitionMap transitions)
    {
        this.log = log;
        this.speech = speech;
        this.objects = objects;
        this.clientState = clientState;
        this.directions = directions;
        this.config = config;
        this.data = data;
        this.transitions = transitions;

        // A failure here is only logged, so the tracker still works without event object sizes.
        try
        {
            this.eventObjects = data.GetExcelSheet<Lumina.Excel.Sheets.EObj>();
        }
        catch (Exception exception)
        {
            log.Line($"[nav] EObj sheet unavailable for distant quest objects: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Gets the current.
    /// </summary>
    public Destination? Current => this.localLeg;

    /// <summary>
    /// Result of arrival for.
    /// </summary>
    /// <param name="destination">The destination.</param>
    /// <returns>The result.</returns>
    public ArrivalArea ArrivalFor(Destination destination)
    {
        // The configured radius and height threshold form the fallback area, using the same
        // threshold above and below.
        var radius = this.config.ArrivalRadius;
        var height = this.config.HeightThreshold;

        var fallback = new ArrivalArea(radius, height, height);
        // An exit volume, set on passage legs, wins over everything else; for half extents (3, 2,
        // 5) the area has radius 5, 2 above and 2 below, and keeps the box so Contains can test it
        // exactly.
        if (destination.ExitVolume is { } volume)
        {
            return new ArrivalArea(
                MathF.Max(volume.HalfExtents.X, volume.HalfExtents.Z),
                volume.HalfExtents.Y,
                volume.HalfExtents.Y,
                HorizontalOnly: false,
                UseGeometry: true,
                Geometry: volume);
        }
        // Quest markers with a base id are measured from their live object first, then by kind,
        // then by the tiny default.
        if (destination.IsQuestMarker && destination.QuestObjectBaseId != 0)
        {
            // A quest marker may describe a large visible object rather than the small point the walker should stop at.
            var questObject = this.QuestObject(destination);
            // QuestObject only returns the object while its stored id still matches by kind and
            // base id and it is targetable; the hitbox must also be finite and not negative.
            if (questObject is not null
                && InteractionRange.For(questObject, diving: false, this.data) is { } limits
                && float.IsFinite(questObject.HitboxRadius)
                && questObject.HitboxRadius >= 0f)
            {
                var useRadius = InteractionRange.CentreDistance(limits, questObject.HitboxRadius);
                var useAbove = limits.Upper;
                // Lower is negated so that a lower limit of -2 becomes a below depth of 2,
                // matching the positive Above value.
                var useBelow = -limits.Lower;
                return new ArrivalArea(useRadius, useAbove, useBelow, false, true, null);
            }

            // Without a measurable live object, the recorded object kind picks a fixed area.
            if (destination.QuestObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventNpc)
            {
                return new ArrivalArea(QuestGiverArrivalRadius, QuestGiverArrivalHeight, 2f, HorizontalOnly: false, true, null);
            }

            if (destination.QuestObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte)
            {
                return new ArrivalArea(AetheryteArrivalRadius, QuestGiverArrivalHeight, 2f, HorizontalOnly: false, true, null);
            }

            if (destination.QuestObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventObj &&
                destination.QuestObjectBaseId >= LazyMarkerBaseId &&
                this.eventObjects is not null)
            {
                // A missing row adds nothing, leaving the base 2.1 by 5; a row whose extra values
                // are 1 and 0 gives radius 3.1 and height 5.
                var row = this.eventObjects.GetRowOrDefault(destination.QuestObjectBaseId - LazyMarkerBaseId);
                var lazyRadius = LazyMarkerArrivalRadius + (row?.Unknown11 ?? 0);
                var lazyHeight = LazyMarkerArrivalHeight + (row?.Unknown12 ?? 0);
                // Sheet values can make the sum zero or negative, and then this case falls through
                // to the default quest area.
                if (lazyRadius > 0f && lazyHeight > 0f)
                {
                    return new ArrivalArea(lazyRadius, lazyHeight, 2f, HorizontalOnly: false, true, null);
                }
            }

            // Reached when none of the kinds above applied or the sheet sizes were unusable.
            return new ArrivalArea(DefaultQuestDestinationRadius, QuestObjectArrivalHeight, QuestObjectArrivalHeight, HorizontalOnly: false, true, null);
        }
        // A quest marker without an object but with a radius describes an area, so only horizontal
        // distance counts.
        if (destination.IsQuestMarker && destination.MarkerRadius > 0f)
        {
            return new ArrivalArea(destination.MarkerRadius, height, height, HorizontalOnly: true, UseGeometry: false, Geometry: null);
        }

        // Apart from the cases above, only a live aetheryte gets an area measured from its
        // interaction range; every other destination uses the configured fallback.
        if (!destination.IsObject || this.objects.SearchById(destination.ObjectId) is not { } entity || entity.ObjectKind != Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte)
        {
            return fallback;
        }

        if (InteractionRange.For(entity, diving: false, this.data) is not { } entityLimits ||
            !float.IsFinite(entity.HitboxRadius) ||
            entity.HitboxRadius < 0f)
        {
            return fallback;
        }

        var entityRadius = InteractionRange.CentreDistance(entityLimits, entity.HitboxRadius);
        // A non-finite or non-positive centre distance would make an area nobody can enter, so the
        // fallback is used instead.
        if (!float.IsFinite(entityRadius) || entityRadius <= 0f)
        {
            return fallback;
        }

        var entityAbove = entityLimits.Upper;
        var entityBelow = -entityLimits.Lower;
        return new ArrivalArea(entityRadius, entityAbove, entityBelow, HorizontalOnly: false, UseGeometry: false, Geometry: null);
    }

    /// <summary>
    /// Determines whether the value is aetheryte.
    /// </summary>
    /// <param name="destination">The destination.</param>
    /// <returns>The result.</returns>
    public bool IsAetheryte(Destination destination) =>
        destination.QuestObjectBaseId == 0
            ? destination.IsObject && this.objects.SearchById(destination.ObjectId) is { } entity && entity.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte
            : destination.QuestObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte;

    /// <summary>
    /// Gets a value indicating whether active.
    /// </summary>
    public bool IsActive => this.chosen is not null;

    /// <summary>
    /// Gets the selection status.
    /// </summary>
    public string SelectionStatus =>
        this.chosen is null
            ? "no destination set"
            : this.localLeg is not null && this.legTerritory != this.chosen.Territory
                ? $"guiding towards a passage to {this.chosen.Name} ({this.passageIndex + 1} of {this.passageOptions.Length})"
                : this.localLeg is not null
                    ? $"guiding to {this.chosen.Describe()}"
                    : $"working out a passage to {this.chosen.Name}: {this.transitions.Status}";

    /// <summary>
    /// Gets the epoch.
    /// </summary>
    public long Epoch { get; private set; }

    /// <summary>
    /// Chooses the value.
    /// </summary>
    /// <param name="choice">The choice.</param>
    public void Choose(DestinationChoice choice)
    {
        // Raised before the territory check, so even a refused choice invalidates what callers
        // were following.
        this.Epoch++;

        // Re-read rather than trust a value captured when the menu opened, so an answer given after a zone change cannot be steered at a place that is no longer there.
        var here = this.clientState.TerritoryType;
        if (choice.Territory != here)
        {
            this.speech.SayImportant("That is somewhere else. Open the menu again.");
            this.log.Line($"[nav] refused \"{choice.Destination.Name}\": chosen in territory {choice.Territory}, now in {here}");
            return;
        }

        // Every per-destination field is reset so nothing from an earlier destination, such as an
        // announced arrival or passage options, carries over.
        this.chosen = choice.Destination;
        this.localLeg = null;
        this.chosenTerritory = here;
        this.legTerritory = 0;
        this.passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
        this.passageIndex = 0;
        this.arrivalAnnounced = false;
        this.questObjectResolution = string.Empty;
        // Territory 0 gives no way to plan a route, so guidance stops at once with a spoken
        // explanation.
        if (this.chosen.Territory == 0)
        {
            this.Stop(NavigationText.UnknownDestinationArea, "the marker's territory id is zero");
            return;
        }

        this.speech.SayImportant($"Guiding to {choice.Destination.Describe()}.");
        this.log.Line($"[nav] guiding to \"{choice.Destination.Name}\" ({choice.Destination.Key}) at " +
                      $"({choice.Destination.Position.X:F1}, {choice.Destination.Position.Y:F1}, {choice.Destination.Position.Z:F1}) in territory {choice.Destination.Territory}; " +
                      $"selected from territory {here}");
        // Diagnostic only: logs the measured geometry of a live object target and does not affect
        // guidance.
        if (this.chosen.IsObject && this.objects.LocalPlayer is { } player && this.objects.SearchById(this.chosen.ObjectId) is { } target)
        {
            var measuredX = target.Position.X - player.Position.X;
            var measuredZ = target.Position.Z - player.Position.Z;
            var measuredCentreDistance = MathF.Sqrt(measuredX * measuredX + measuredZ * measuredZ);
            this.log.Line($"[nav object geometry] kind {target.ObjectKind}, " +
                          $"target radius {target.HitboxRadius:F2}, centre distance {measuredCentreDistance:F2}, " +
                          $"target height difference {target.Position.Y - player.Position.Y:F2}; " +
                          "these are measured operands, not an interaction-success verdict");
        }
    }

    /// <summary>
    /// Clears the value.
    /// </summary>
    /// <returns>The result.</returns>
    public string Clear()
    {
        // Returns a message instead of speaking when nothing is set; the passage fields left here
        // are reset by the next Choose.
        if (this.chosen is null)
        {
            return "nothing to stop — no destination is set";
        }

        var name = this.chosen.Name;
        this.chosen = null;
        this.localLeg = null;
        this.arrivalAnnounced = false;
        this.speech.SayImportant("Guidance off.");
        this.log.Line($"[nav] cleared \"{name}\"");
        return "stopped guiding to " + name;
    }

    /// <summary>
    /// Called when the update is performed.
    /// </summary>
    public void OnUpdate()
    {
        // Nothing is chosen, so there is nothing to update.
        if (this.chosen is null)
        {
            return;
        }

        // Without a local player the update is skipped, but the destination is kept for the next
        // one.
        if (this.objects.LocalPlayer is not { } player)
        {
            return;
        }

        // Zone exits and live objects belong to the territory they were chosen in; drop them once the player has left it.
        var here = this.clientState.TerritoryType;
        // For a zone exit, any change of territory ends guidance; the spoken message depends on
        // whether the player landed in the exit's expected territory.
        if (this.chosen.Category == DestinationCategory.ZoneTransitions && here != this.chosenTerritory)
        {
            this.Stop(here == this.chosen.ExitTerritory ? NavigationText.EnteredZone(this.chosen.Name) : NavigationText.LeftZone, $"crossed zone exit into territory {here}, expected {this.chosen.ExitTerritory}");
            return;
        }

        // A live object can only be followed in the territory where it was chosen.
        if (this.chosen.IsObject && here != this.chosenTerritory)
        {
            this.Stop("Guidance off. You have left the area.", $"object left territory {this.chosenTerritory}");
            return;
        }

        // In another territory the player is guided to a passage, and the final-destination logic
        // below is skipped.
        if (here != this.chosen.Territory)
        {
            this.UpdatePassage(here, player.Position);
            return;
        }

        // A quest marker's coarse position is replaced by its live object once one can be found.
        if (this.chosen.QuestObjectBaseId != 0)
        {
            // When no unique live object is found, the stored marker position is used again and
            // QuestObjectId becomes 0, so QuestObject returns null until a match reappears.
            var resolved = this.ResolveQuestObject();
            this.chosen = this.chosen with
            {
                QuestObjectId = resolved?.GameObjectId ?? 0,
                Position = resolved?.Position ?? this.chosen.QuestMarkerPosition
            };
        }

        // Rebuilt when there is no leg, after a territory change, or when quest resolution moved
        // the destination; live objects do not trigger this, because localLeg is set to the same
        // position further down on each update.
        if (this.localLeg is null || this.legTerritory != here || this.localLeg.Position != this.chosen.Position)
        {
            this.localLeg = this.chosen;
            this.legTerritory = here;
            this.passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
            this.passageIndex = 0;
            this.Epoch++;
            this.log.Line($"[nav] final destination now belongs to current territory {here}");
        }

        // A live object is followed at its current position.
        var goal = this.chosen.Position;
        // A vanished live object cannot be followed any further, so guidance stops.
        if (this.chosen.IsObject)
        {
            if (this.objects.SearchById(this.chosen.ObjectId) is not { } live)
            {
                this.Stop($"{this.chosen.Name} is gone. Guidance off.", "the object left the table");
                return;
            }

            goal = live.Position;
        }

        // Distance is planar on X and Z, and Height is the signed vertical offset; an offset of
        // (3, 1, 4) gives distance 5 and height 1, with the goal above.
        var offset = goal - player.Position;
        var planarDistance = new System.Numerics.Vector2(offset.X, offset.Z).Length();

        this.chosen = this.chosen with
        {
            Position = goal,
            Distance = planarDistance,
            Height = offset.Y,
            Direction = this.directions.Of(offset.X, offset.Z)
        };

        // Keeps Current in step with the refreshed distance, height and direction.
        this.localLeg = this.chosen;

        // An aetheryte is announced once its teleport sequence completes, through AnnounceGuidedArrival.
        if (!this.IsAetheryte(this.chosen))
        {
            this.AnnounceArrival(player.Position, goal);
        }
    }

    /// <summary>
    /// Called when the aetheryte teleport sequence completes, when the walker could never have announced the arrival.
    /// </summary>
    /// <param name="destination">The destination.</param>
    /// <param name="player">The player.</param>
    public void AnnounceGuidedArrival(Destination destination, System.Numerics.Vector3 player)
    {
        // Ignored unless the completed sequence belongs to the destination still chosen and that
        // destination is an aetheryte.
        if (this.chosen is not null && this.chosen.Key == destination.Key && this.IsAetheryte(this.chosen))
        {
            this.AnnounceArrival(player, this.chosen.Position);
        }
    }

    /// <summary>
    /// Determines whether the walking goal has been reached.
    /// </summary>
    /// <param name="destination">The destination.</param>
    /// <param name="player">The player.</param>
    /// <returns>The result.</returns>
    public bool WalkingGoalReached(Destination destination, System.Numerics.Vector3 player)
    {
        // True only after the arrival was announced, with both chosen and localLeg on this key,
        // the player in the destination's territory and inside the arrival area; passage legs fail
        // the territory test.
        if (!this.arrivalAnnounced ||
            this.chosen is null ||
            this.localLeg is null ||
            this.chosen.Key != destination.Key ||
            this.localLeg.Key != destination.Key ||
            this.chosen.Territory != this.clientState.TerritoryType ||
            !this.ArrivalFor(destination).Contains(player, destination.Position))
        {
            return false;
        }

        // Without a quest object the area test above is enough.
        if (destination.QuestObjectBaseId == 0)
        {
            return true;
        }

        // A quest object must also be within interaction reach, using the same test
        // AnnounceArrival applies.
        var live = this.QuestObject(destination);
        return live is not null
               && InteractionRange.For(live, diving: false, this.data) is { } limits
               && float.IsFinite(live.HitboxRadius)
               && live.HitboxRadius >= 0f
               && InteractionRange.Reaches(player, live.Position, live.HitboxRadius, limits, InteractionRange.HasSkyHigh(this.objects.LocalPlayer));
    }

    /// <summary>
    /// Updates the passage.
    /// </summary>
    /// <param name="here">The here.</param>
    /// <param name="playerPosition">The player position.</param>
    private void UpdatePassage(uint here, System.Numerics.Vector3 playerPosition)
    {
        if (this.chosen is null)
        {
            return;
        }

        // On entering a different territory, the old leg and passage list belong to the previous
        // zone and are discarded.
        if (here != this.legTerritory)
        {
            this.localLeg = null;
            this.legTerritory = here;
            this.passageOptions = Array.Empty<ZoneTransitionMap.Passage>();
            this.passageIndex = 0;
        }

        // Passages are looked up lazily, once per territory, or again after the list was cleared.
        if (this.passageOptions.Length == 0)
        {
            var passages = this.transitions.Passages(here, this.chosen.Territory);
            if (passages.Count == 0)
            {
                // While the transition map is still pending, an empty result is retried on the
                // next update; once it has settled, the lack of passages ends guidance.
                if (!this.transitions.IsPending)
                {
                    this.Stop(NavigationText.NoVerifiedPassage, this.transitions.Status);
                }

                return;
            }

            // A passage may be unusable because its walking route is unavailable from this instance. Keep the verified alternatives so the walker can advance to the next one without pretending this leg was reached.
            this.passageOptions = passages
                .OrderBy(passage => Horizontal(playerPosition, passage.SourcePoint) + Horizontal(passage.ArrivalPoint, this.chosen.Position))
                .ToArray();
            this.log.Line($"[nav] {this.passageOptions.Length} reciprocal passages from {here} " +
                          $"to {this.chosen.Territory}; trying local walking routes in estimated order");
        }

        if (this.localLeg is null)
        {
            // The leg copies the destination but clears every quest field, so ArrivalFor sizes it
            // from the passage's exit volume and not from quest logic.
            var passage = this.passageOptions[this.passageIndex];
            this.localLeg = this.chosen with
            {
                Position = passage.SourcePoint,
                Territory = here,
                MarkerRadius = 0f,
                QuestObjectBaseId = 0,
                QuestObjectKind = Dalamud.Game.ClientState.Objects.Enums.ObjectKind.None,
                QuestObjectId = 0,
                QuestMarkerPosition = default,
                ExitVolume = passage.SourceVolume
            };
            // The walker sees a new goal through the raised Epoch.
            this.Epoch++;
            this.log.Line($"[nav] passage {this.passageIndex + 1}/{this.passageOptions.Length}: " +
                          $"source instance {passage.SourceInstance} at {passage.SourcePoint}; " +
                          $"arrival instance {passage.ArrivalInstance} at {passage.ArrivalPoint}; " +
                          $"local arrival radius {this.ArrivalFor(this.localLeg).Radius:F2}");
        }

        // The leg's distance, height and direction are refreshed on each update, just as for the
        // final destination.
        var offset = this.localLeg.Position - playerPosition;

        this.localLeg = this.localLeg with
        {
            Distance = new System.Numerics.Vector2(offset.X, offset.Z).Length(),
            Height = offset.Y,
            Direction = this.directions.Of(offset.X, offset.Z)
        };
    }

    /// <summary>
    /// Attempts to next passage.
    /// </summary>
    /// <param name="goalKey">The goal key.</param>
    /// <param name="reason">The reason.</param>
    /// <returns>True if next passage succeeded; otherwise false.</returns>
    public bool TryNextPassage(string goalKey, string reason)
    {
        // Refused when no passage leg is active for this key, when the leg is already in the
        // destination's territory, or when no untried option remains.
        if (this.chosen is null || this.localLeg is null || this.localLeg.Key != goalKey ||
            this.legTerritory == this.chosen.Territory || this.passageIndex + 1 >= this.passageOptions.Length)
        {
            return false;
        }

        this.log.Line($"[nav] passage {this.passageIndex + 1} did not yield a complete walk: {reason}");
        // Clearing the leg makes the next UpdatePassage build one from the new index, which also
        // raises Epoch.
        this.passageIndex++;
        this.localLeg = null;
        return true;
    }

    /// <summary>
    /// Result of horizontal.
    /// </summary>
    /// <param name="a">The a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The result.</returns>
    private static float Horizontal(System.Numerics.Vector3 a, System.Numerics.Vector3 b) =>
        new System.Numerics.Vector2(b.X - a.X, b.Z - a.Z).Length();
    /// <summary>
    /// Returns the quest object by its stored live id, or null when it is unresolved (id 0), gone,
    /// changed in kind or base id, or not targetable.
    /// </summary>
    private Dalamud.Game.ClientState.Objects.Types.IGameObject? QuestObject(Destination destination)
    {
        if (destination.QuestObjectId == 0)
        {
            return null;
        }

        if (this.objects.SearchById(destination.QuestObjectId) is not { } live
            || live.ObjectKind != destination.QuestObjectKind
            || live.BaseId != destination.QuestObjectBaseId
            || !live.IsTargetable)
        {
            return null;
        }

        return live;
    }

    /// <summary>
    /// Resolves the quest object.
    /// </summary>
    /// <returns>The result.</returns>
    private Dalamud.Game.ClientState.Objects.Types.IGameObject? ResolveQuestObject()
    {
        if (this.chosen is null)
        {
            return null;
        }

        Dalamud.Game.ClientState.Objects.Types.IGameObject? match = null;
        // Scans the whole object table on each call, because the live id of a marked object is not
        // known in advance.
        foreach (var candidate in this.objects)
        {
            if (candidate is null || candidate.ObjectKind != this.chosen.QuestObjectKind ||
                candidate.BaseId != this.chosen.QuestObjectBaseId || !candidate.IsTargetable)
            {
                continue;
            }

            // Only a unique match is trusted.
            if (match is not null)
            {
                this.LogQuestObjectResolution("more than one targetable object has the marker's base id");
                return null;
            }

            match = candidate;
        }

        this.LogQuestObjectResolution(
            match is null
                ? "the marked object is not in the live object table yet"
                : $"matched live {this.chosen.QuestObjectKind} {match.GameObjectId:X}");
        return match;
    }

    /// <summary>
    /// Logs the quest object resolution.
    /// </summary>
    /// <param name="detail">The detail.</param>
    private void LogQuestObjectResolution(string detail)
    {
        // This is called on every update, so only a change of outcome is logged.
        if (detail == this.questObjectResolution)
        {
            return;
        }

        this.questObjectResolution = detail;
        this.log.Line("[nav quest object] " + detail);
    }

    /// <summary>
    /// Executes stop.
    /// </summary>
    /// <param name="spoken">The spoken.</param>
    /// <param name="reason">The reason.</param>
    private void Stop(string spoken, string reason)
    {
        // The name is read before chosen is cleared, so the log can still say what was dropped.
        var name = this.chosen?.Name ?? "(none)";
        this.chosen = null;
        this.localLeg = null;
        this.arrivalAnnounced = false;
        this.speech.SayImportant(spoken);
        this.log.Line($"[nav] dropped \"{name}\" {reason}");
    }

    /// <summary>
    /// Executes announce arrival.
    /// </summary>
    /// <param name="player">The player.</param>
    /// <param name="goal">The goal.</param>
    private void AnnounceArrival(System.Numerics.Vector3 player, System.Numerics.Vector3 goal)
    {
        // Arrival is spoken at most once per chosen destination; Choose and Stop clear the flag.
        if (this.arrivalAnnounced || this.chosen is null)
        {
            return;
        }

        // A quest object must be live and within interaction reach before the area test counts, so
        // a large object is not announced from a point where it cannot be used.
        if (this.chosen.QuestObjectBaseId != 0
            && (this.QuestObject(this.chosen) is not { } magic
                || InteractionRange.For(magic, diving: false, this.data) is not { } magicLimits
                || !float.IsFinite(magic.HitboxRadius)
                || magic.HitboxRadius < 0f
                || !InteractionRange.Reaches(player, magic.Position, magic.HitboxRadius, magicLimits, InteractionRange.HasSkyHigh(this.objects.LocalPlayer))))
        {
            return;
        }

        var area = this.ArrivalFor(this.chosen);
        if (!area.Contains(player, goal))
        {
            return;
        }

        // Set before speaking, so later updates inside the area stay silent.
        this.arrivalAnnounced = true;

        // Only quest markers use the resolved quest object; other destinations leave this null.
        var magicObject = this.chosen.QuestObjectBaseId == 0 ? null : this.QuestObject(this.chosen);
        var isAetheryte = magicObject?.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte
                          || (this.chosen.IsObject
                              && this.objects.SearchById(this.chosen.ObjectId) is { } ordinaryObject
                              && ordinaryObject.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte);
        // Messages are tried in this order: zone exit, quest giver or quest start when a quest is
        // offered, quest aetheryte, any aetheryte, quest NPC, quest object, marked area, and
        // finally a plain arrival.
        var spoken = this.chosen.Category == DestinationCategory.ZoneTransitions
            ? NavigationText.NearZoneExit(this.chosen.Name)
            : this.chosen.QuestOffer != QuestOfferHint.None && magicObject is not null
                ? magicObject.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventNpc
                    ? NavigationText.NearQuestGiver(this.chosen.Name)
                    : NavigationText.NearQuestStart(this.chosen.Name)
                : magicObject?.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Aetheryte
                  ? NavigationText.NearQuestAetheryte(this.chosen.Name)
                    : isAetheryte
                        ? NavigationText.NearAetheryte(this.chosen.Name)
                : magicObject?.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventNpc
                    ? NavigationText.NearQuestNpc(this.chosen.Name)
                    : magicObject?.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.EventObj
                      ? NavigationText.NearQuestObject(this.chosen.Name)
                      : area.HorizontalOnly
                          ? NavigationText.EnteredQuestArea(this.chosen.Name)
                          : "Arrived at " + this.chosen.Name + ".";
        this.speech.SayImportant(spoken);
        this.log.Line($"[nav] reached geometric area of \"{this.chosen.Name}\" " +
                      $"(centre distance {this.chosen.Distance:F1}, target height {this.chosen.Height:F1}, " +
                      $"arrival radius {area.Radius:F2}, above {area.Above:F2}, below {area.Below:F2}); " +
                      "geometric range alone does not establish a usable interaction");
    }

    /// <summary>
    /// Reaches the value.
    /// </summary>
    /// <returns>The result.</returns>
    private string Reach()
    {
        // Reach is only reported for live objects or quest objects, and needs a local player.
        if (this.chosen is null || (!this.chosen.IsObject && this.chosen.QuestObjectBaseId == 0) || this.objects.LocalPlayer is not { } player)
        {
            return string.Empty;
        }

        var entity = this.chosen.QuestObjectBaseId == 0
            ? (Dalamud.Game.ClientState.Objects.Types.IGameObject?)this.objects.SearchById(this.chosen.ObjectId)
            : this.QuestObject(this.chosen);
        if (entity is null)
        {
            return string.Empty;
        }

        // Diving is passed on because InteractionRange.For takes it into account when choosing the
        // limits.
        var diving = player.ObjectKind == Dalamud.Game.ClientState.Objects.Enums.ObjectKind.Player && IsDiving(player);
        if (InteractionRange.For(entity, diving, this.data) is not { } limits)
        {
            return string.Empty;
        }

        // HasSkyHigh feeds both the reach test and the note in the log line.
        var skyHigh = InteractionRange.HasSkyHigh(player);
        if (InteractionRange.Reaches(player.Position, entity.Position, entity.HitboxRadius, limits, skyHigh))
        {
            return "close enough to use";
        }

        // Log the measured gap so an unreachable target can be diagnosed.
        var dx = entity.Position.X - player.Position.X;
        var dz = entity.Position.Z - player.Position.Z;
        // The gap is the centre distance minus 0.5 and the target's hitbox radius; a centre
        // distance of 10 with a hitbox of 1.5 gives a gap of 8.
        var horizontal = MathF.Sqrt((dx * dx) + (dz * dz)) - 0.5f - entity.HitboxRadius;
        this.log.Line($"[nav] interact range for {this.chosen.Name} ({limits.Source}): horizontal gap {horizontal:F2} " +
                      $"against {limits.Horizontal:F2}, height {entity.Position.Y - player.Position.Y:F2} against {limits.Lower:F1} to {limits.Upper:F1}" +
                      (skyHigh ? ", with the vertical shift applied" : string.Empty));

        // A gap within the horizontal limit means the height was what failed; otherwise the excess
        // is reported, so a gap of 8 against a limit of 3 reads "5 yalms too far to use".
        return !(horizontal > limits.Horizontal) ? "not at a height you can use it from" : $"{horizontal - limits.Horizontal:F0} yalms too far to use";
    }

    /// <summary>
    /// Determines whether the value is diving.
    /// </summary>
    /// <param name="player">The player.</param>
    /// <returns>The result.</returns>
    private static unsafe bool IsDiving(Dalamud.Game.ClientState.Objects.Types.IGameObject player)
    {
        // A zero address returns false instead of reading native memory.
        if (player.Address == IntPtr.Zero)
        {
            return false;
        }

        // Reads the movement state straight from the native character structure at the object's
        // address.
        var character = (FFXIVClientStructs.FFXIV.Client.Game.Character.Character*)player.Address;
        return character->MoveController.MovementState == FFXIVClientStructs.FFXIV.Client.Game.Character.MovementStateOptions.Diving;
    }

    /// <summary>
    /// Executes where.
    /// </summary>
    /// <returns>The result.</returns>
    public string Where()
    {
        if (this.chosen is null)
        {
            return "no destination is set — open the menu with /xiva nav";
        }

        // Away from the destination's territory, distance and direction would describe nothing
        // useful, so the selection status is spoken instead.
        if (this.clientState.TerritoryType != this.chosen.Territory)
        {
            var status = this.SelectionStatus;
            this.speech.SayImportant(status);
            return status;
        }

        // The distance is the planar value last stored by OnUpdate, rounded to whole yalms.
        var parts = new System.Collections.Generic.List<string> { this.chosen.Name, (string)$"{this.chosen.Distance:F0} yalms" };

        if (this.chosen.Direction.Length > 0)
        {
            parts.Add(this.chosen.Direction);
        }

        var height = this.chosen.Height;
        var threshold = this.config.HeightThreshold;
        // Height is mentioned only when the threshold is positive and finite and is met; with
        // threshold 3, a height of -4.6 reads "5 yalms below".
        if (float.IsFinite(threshold) && threshold > 0f && System.Math.Abs(height) >= threshold)
        {
            parts.Add((string)$"{System.Math.Abs(height):F0} yalms {(height > 0f ? "above" : "below")}");
        }

        // Reach tells whether the target can be used from here.
        var reach = this.Reach();
        if (reach.Length > 0)
        {
            parts.Add(reach);
        }

        var sentence = string.Join(", ", parts);
        this.speech.SayImportant(sentence);
        return sentence;
    }
}
