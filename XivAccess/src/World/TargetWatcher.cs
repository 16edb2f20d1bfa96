using System.Collections.Generic;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.World;

/// <summary>
/// Speaks the current target and how far away it is. It watches the soft target and, when there
/// is none, the hard one. Announces only when the object changes, so holding it still is silent.
/// </summary>
internal sealed class TargetWatcher
{
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly ITargetManager targets;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly IDataManager data;
    private readonly GameDirections directions;

    // The object last announced; zero when there is no target.
    private ulong lastAnnounced;

    public TargetWatcher(
        Journal log,
        ScreenReader speech,
        ITargetManager targets,
        IObjectTable objects,
        IClientState clientState,
        IDataManager data,
        GameDirections directions)
    {
        this.log = log;
        this.speech = speech;
        this.targets = targets;
        this.objects = objects;
        this.clientState = clientState;
        this.data = data;
        this.directions = directions;
    }

    public void OnUpdate()
    {
        // The soft target is checked first, so while one exists the hard target is never spoken.
        IGameObject? target = targets.SoftTarget ?? targets.Target;
        if (target is null)
        {
            // Clearing the target resets the memory, so targeting the same object again is
            // announced again.
            lastAnnounced = 0;
            return;
        }

        if (target.GameObjectId == lastAnnounced)
        {
            return;
        }

        // Set before the early return below, so a nameless object is not logged on every frame for
        // as long as it stays targeted.
        lastAnnounced = target.GameObjectId;

        string name = target.Name.TextValue;
        if (string.IsNullOrWhiteSpace(name))
        {
            log.Line($"[target] object {target.GameObjectId:X} of kind {target.ObjectKind} has no name");
            return;
        }

        List<string> parts = new(capacity: 3) { name };
        // Without a local player, only the name is spoken.
        IPlayerCharacter? player = objects.LocalPlayer;
        if (player is not null)
        {
            Vector3 delta = target.Position - player.Position;
            // Height difference is left out, so a target directly overhead reads as 0 yalms.
            float flat = new Vector2(delta.X, delta.Z).Length();
            // F0 rounds to whole yalms, so 12.6 is spoken as 13.
            parts.Add($"{flat:F0} yalms");

            // Where it is, from due north rather than from whichever way the player happens to face.
            string word = directions.Of(delta.X, delta.Z);
            // An empty direction word is left out rather than spoken as an empty item.
            if (word.Length > 0)
            {
                parts.Add(word);
            }

            // Called only when a player exists, because the map reading needs both positions.
            LogGeometry(player.Position, target.Position, delta, flat, word);
        }

        string announcement = string.Join(", ", parts);
        speech.SayQueued(announcement);
        log.Line($"[target] {announcement}  (kind {target.ObjectKind})");
    }

    /// <summary>
    /// Logs both positions through the same world-to-map transform the game's own pin uses, so the
    /// reading can be checked against the pin without a calculator.
    /// </summary>
    private void LogGeometry(Vector3 player, Vector3 target, Vector3 delta, float flat, string word)
    {
        try
        {
            uint mapId = clientState.MapId;
            // A missing sheet and a missing row both end in the same null check.
            Map? map = data.GetExcelSheet<Map>()?.GetRowOrDefault(mapId);
            if (map is null)
            {
                log.Line($"[target check] map row {mapId} did not load, so map coordinates are not printed");
                return;
            }

            Vector2 forPlayer = Dalamud.Utility.MapUtil.WorldToMap(new Vector2(player.X, player.Z), map.Value);
            Vector2 forTarget = Dalamud.Utility.MapUtil.WorldToMap(new Vector2(target.X, target.Z), map.Value);
            log.Line(
                $"[target check] map {mapId}; player world ({player.X:F1}, {player.Z:F1}) map ({forPlayer.X:F1}, {forPlayer.Y:F1}); " +
                $"target world ({target.X:F1}, {target.Z:F1}) map ({forTarget.X:F1}, {forTarget.Y:F1}); " +
                $"delta X {delta.X:F1} Z {delta.Z:F1} height {delta.Y:F1} flat {flat:F1}; spoken as \"{word}\"");
        }
        // The map reading is instrumentation, so it must never be what stops the flat-distance
        // announcement above from reaching speech.
        catch (System.Exception failure)
        {
            log.Line("[target check] could not be computed: " + failure.GetType().Name);
        }
    }
}
