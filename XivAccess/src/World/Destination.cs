using System;
using System.Globalization;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;

namespace XivAccess.World;

/// <summary>
/// The destination window's tabs, in the order they are shown; the last two only label where a
/// quest marker came from, and their entries are listed under Quests and AvailableQuests.
/// </summary>
internal enum DestinationCategory
{
    Quests,
    AvailableQuests,
    ZoneTransitions,
    Aetherytes,
    Nearby,
    Objects,
    Gathering,
    QuestObjectives,
    QuestOffers,
}

/// <summary>The kind of quest an unaccepted marker offers, read from the marker's icon; None is no offer.</summary>
internal enum QuestOfferKind
{
    None,
    Unspecified,
    MainScenario,
    SideQuest,
    ContentUnlock,
}

/// <summary>
/// A place the player can be guided to, measured from where the player stood when it was
/// collected: Distance is horizontal, Height the target's altitude over the player, Direction the
/// spoken bearing. A target in another territory has an infinite distance and no height.
/// </summary>
internal sealed record Destination(
    DestinationCategory Category,
    string Name,
    Vector3 Position,
    ulong ObjectId,
    uint ObjectiveId,
    int Ordinal,
    uint Territory,
    float Distance,
    float Height,
    string Direction)
{
    /// <summary>Where the quest marker stands, for markers and for warp holders.</summary>
    public Vector3 QuestMarkerPosition { get; init; }

    /// <summary>The base id of the thing the marker's spawn record names; 0 when none.</summary>
    public uint QuestObjectBaseId { get; init; }

    /// <summary>The one live object matching the spawn record; 0 when none or several.</summary>
    public ulong QuestObjectId { get; init; }

    public ObjectKind QuestObjectKind { get; init; }

    public QuestOfferKind QuestOffer { get; init; }

    public uint QuestOfferLevelId { get; init; }

    public string QuestSectionName { get; init; } = string.Empty;

    /// <summary>The territory a zone exit or warp leads to.</summary>
    public uint ExitTerritory { get; init; }

    /// <summary>The warp row or quest a warp exit stands for; 0 for a plain zone line.</summary>
    public uint ExitWarp { get; init; }

    public ExitVolume? ExitVolume { get; init; }

    /// <summary>The quest marker's circle radius; 0 for a point.</summary>
    public float MarkerRadius { get; init; }

    /// <summary>Whether this is a live object of the object table, found again by its id.</summary>
    public bool IsObject => ObjectId != 0;

    public bool IsQuestMarker => Category is DestinationCategory.QuestObjectives or DestinationCategory.QuestOffers;

    /// <summary>
    /// Names the same destination across refreshes: an object by its id, a marker by its
    /// objective and position ordinal, an exit by its instance and target, anything else by its
    /// name and place.
    /// </summary>
    public string Key => IsObject
        ? string.Create(CultureInfo.InvariantCulture, $"object:{ObjectId:X}")
        : IsQuestMarker
            ? string.Create(CultureInfo.InvariantCulture, $"{Category}:{ObjectiveId}:{Ordinal}:{Territory}")
            : Category == DestinationCategory.ZoneTransitions
                ? string.Create(CultureInfo.InvariantCulture, $"exit:{Territory}:{ObjectiveId}:{ExitTerritory}:{ExitWarp}")
                : string.Create(CultureInfo.InvariantCulture,
                    $"{Category}:{Territory}:{Name}:{Position.X:F1},{Position.Y:F1},{Position.Z:F1}");

    /// <summary>The line the window shows and guidance names: the name, then how far and which way.</summary>
    public string Describe()
    {
        var text = Name;
        if (QuestSectionName.Length > 0)
            text += $" ({QuestSectionName})";
        if (!float.IsFinite(Distance))
            return text + ", in another area";
        text += string.Create(CultureInfo.InvariantCulture, $", {MathF.Round(Distance):F0} yalms");
        if (Direction.Length > 0)
            text += " " + Direction;
        return text;
    }
}

/// <summary>The user's pick from the destination window, with the territory it was listed in.</summary>
internal sealed record DestinationChoice(Destination Destination, uint Territory);

/// <summary>
/// The region counted as arrived: a cylinder of Radius around the goal, reaching Above over it and
/// Below under it (heights ignored when HorizontalOnly), or an exit's oriented box. SearchArea asks
/// planners to look for any floor inside the region rather than the goal point.
/// </summary>
internal readonly record struct ArrivalArea(
    float Radius,
    float Above,
    float Below,
    bool HorizontalOnly = false,
    bool SearchArea = false,
    ExitVolume? ExitVolume = null)
{
    /// <summary>Whether a player standing at <paramref name="player"/> is inside the region around <paramref name="goal"/>.</summary>
    public bool Contains(Vector3 player, Vector3 goal)
    {
        if (ExitVolume is { } box)
            return box.Contains(player, goal);
        var dx = player.X - goal.X;
        var dz = player.Z - goal.Z;
        // At the edge still counts as inside.
        if (dx * dx + dz * dz > Radius * Radius)
            return false;
        return VerticalGap(player, goal) <= 0;
    }

    /// <summary>
    /// How far the goal lies beyond the height band, above or below; 0 inside it and whenever
    /// heights are ignored.
    /// </summary>
    public float VerticalGap(Vector3 player, Vector3 goal)
    {
        if (HorizontalOnly)
            return 0;
        // Above is how far the goal may stand over the player, Below how far under.
        var rise = goal.Y - player.Y;
        if (rise > Above)
            return rise - Above;
        if (-rise > Below)
            return -rise - Below;
        return 0;
    }
}

/// <summary>A zone exit's trigger box: its half extents along its own axes, turned by Rotation about its centre.</summary>
internal readonly record struct ExitVolume(Vector3 HalfExtents, Quaternion Rotation)
{
    /// <summary>A layout file's rotation, Euler angles in radians about X, Y and Z, as a quaternion.</summary>
    public static Quaternion FileRotation(Vector3 euler) =>
        Quaternion.CreateFromYawPitchRoll(euler.Y, euler.X, euler.Z);

    /// <summary>The world point of a point given in the box's own axes, with the box centred on <paramref name="origin"/>.</summary>
    public Vector3 World(Vector3 local, Vector3 origin) => origin + Vector3.Transform(local, Rotation);

    /// <summary>Whether <paramref name="point"/> lies inside the box centred on <paramref name="origin"/>, faces included.</summary>
    public bool Contains(Vector3 point, Vector3 origin)
    {
        var local = Vector3.Transform(point - origin, Quaternion.Inverse(Rotation));
        return MathF.Abs(local.X) <= HalfExtents.X && MathF.Abs(local.Y) <= HalfExtents.Y &&
            MathF.Abs(local.Z) <= HalfExtents.Z;
    }
}

/// <summary>
/// How far a player may stand from a target and still interact: Horizontal between the edges,
/// Upper the most the target may stand over the player, Lower (negative) the most under; Source names the rule.
/// </summary>
internal sealed record InteractLimits(float Horizontal, float Upper, float Lower, string Source);

/// <summary>Which event NPCs the catalogue lists as people to talk to.</summary>
internal static class TalkableNpc
{
    /// <summary>An event NPC that can be targeted; untargetable ones are scenery the player cannot talk to.</summary>
    public static bool Matches(IGameObject obj) =>
        obj.ObjectKind == ObjectKind.EventNpc && obj.IsTargetable;
}

/// <summary>
/// Whether an event object is really there for the player: the object table also holds
/// untargetable and hidden ones (triggers, props switched off by the layout).
/// </summary>
internal static class EventObjectVisibility
{
    /// <summary>Why the object is not offered for speaking or listing; null when it is.</summary>
    public static string? Refused(IGameObject obj) =>
        !obj.IsTargetable ? "not targetable"
        : !Drawn(obj) ? "not drawn"
        : null;

    /// <summary>The flags the decision reads, for the journal.</summary>
    public static unsafe string Flags(IGameObject obj)
    {
        var drawn = obj.Address == nint.Zero
            ? "no address"
            : $"render flags 0x{((FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject*)obj.Address)->RenderFlags:X}";
        return $"targetable {obj.IsTargetable}, {drawn}";
    }

    /// <summary>Whether the game draws the object: its render flags are clear. Without an address nothing says so.</summary>
    public static unsafe bool Drawn(IGameObject obj) =>
        obj.Address != nint.Zero &&
        ((FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject*)obj.Address)->RenderFlags == 0;
}
