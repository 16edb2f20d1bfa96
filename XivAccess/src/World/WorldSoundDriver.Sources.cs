using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using XivAccess.Audio;
using KindSubKinds = Dalamud.Game.ClientState.Objects.SubKinds;
using ObjectTypes = Dalamud.Game.ClientState.Objects.Types;

namespace XivAccess.World;

/// <summary>
/// The people and the tracked target among the world cues. Slots 0 to 19 are shared by both: each
/// slot keeps the object it sounds for (owners), so a voice does not jump to another person when
/// the order by distance changes.
/// </summary>
internal sealed partial class WorldSoundDriver
{
    /// <summary>
    /// The nearest non-player people within <see cref="Range"/> (event NPCs and gathering points
    /// that can be targeted), at most one per slot. A person who keeps being among the nearest keeps
    /// its slot; a freed slot goes to the nearest newcomer.
    /// </summary>
    private void BuildNpcSources(Vector3 position, WorldCue[] result)
    {
        var volume = float.IsFinite(config.NpcSoundVolume) ? Math.Clamp(config.NpcSoundVolume, 0f, 1f) : 0f;
        if (!config.NpcSoundEnabled || volume <= 0f)
        {
            Array.Clear(owners);
            return;
        }

        var near = new List<(ObjectTypes.IGameObject Person, float Distance)>();
        foreach (var candidate in objects)
        {
            // Other players (and you) are not people to find; only objects the game lets you target count.
            if (candidate is KindSubKinds.IPlayerCharacter || !candidate.IsTargetable || candidate.GameObjectId == 0
                || candidate.ObjectKind is not (ObjectKind.EventNpc or ObjectKind.GatheringPoint))
                continue;
            var distance = Vector3.Distance(candidate.Position, position);
            if (float.IsFinite(distance) && distance < Range) near.Add((candidate, distance));
        }

        // The cap: only as many people as there are slots, the nearest first.
        near.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        if (near.Count > owners.Length) near.RemoveRange(owners.Length, near.Count - owners.Length);

        // Slots whose person is no longer among the nearest are freed before newcomers are seated.
        for (var slot = 0; slot < owners.Length; slot++)
        {
            if (owners[slot] != 0 && !near.Exists(entry => entry.Person.GameObjectId == owners[slot])) owners[slot] = 0;
        }
        foreach (var (person, distance) in near)
        {
            var slot = Array.IndexOf(owners, person.GameObjectId);
            if (slot < 0)
            {
                slot = Array.IndexOf(owners, 0UL);
                owners[slot] = person.GameObjectId;
            }
            if (!control.TryDirection(person.Position, out var angles, out var height, out var refusal))
            {
                Refuse("person direction: " + (refusal ?? "no reason"));
                continue;
            }
            result[slot] = new WorldCue(person.GameObjectId, WorldSound.Person, angles, volume,
                BeaconDriver.HeightCutoff(height), 0f, person.Position, PersonCurve,
                directGain: PersonCurve.DirectGain(distance), distance: distance);
        }
    }

    /// <summary>
    /// The tracked target's own sound, at the tracking level. It takes over its person's slot
    /// when it is one of the people; otherwise a free slot, or else the farthest person's.
    /// </summary>
    private void BuildTargetSource(ObjectTypes.IGameObject? target, Vector3 position, WorldCue[] result)
    {
        var volume = float.IsFinite(config.TrackingSoundVolume) ? Math.Clamp(config.TrackingSoundVolume, 0f, 1f) * TrackingLevel : 0f;
        if (!config.TrackingSoundEnabled || volume <= 0f || target is null || target.GameObjectId == 0 || !target.IsValid()) return;
        var distance = Vector3.Distance(target.Position, position);
        if (!float.IsFinite(distance) || distance >= Range) return;
        if (!control.TryDirection(target.Position, out var angles, out var height, out var refusal))
        {
            Refuse("target direction: " + (refusal ?? "no reason"));
            return;
        }

        var slot = Array.IndexOf(owners, target.GameObjectId);
        if (slot < 0) slot = Array.FindIndex(owners, owner => owner == 0);
        if (slot < 0)
        {
            // Every slot holds a person: the farthest one gives its voice up.
            slot = 0;
            for (var other = 1; other < owners.Length; other++)
            {
                if (result[other].Distance > result[slot].Distance) slot = other;
            }
        }
        owners[slot] = target.GameObjectId;
        result[slot] = new WorldCue(target.GameObjectId, WorldSound.Tracking, angles, volume,
            BeaconDriver.HeightCutoff(height), 0f, target.Position, PersonCurve,
            directGain: PersonCurve.DirectGain(distance), distance: distance);
    }
}
