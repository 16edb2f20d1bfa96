using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.Ui;

// The fight reports: combat entered or left, the player's health at chosen
// thresholds, the target's likewise, and an enemy's cast aimed at the player.
//
// Health comes from the client's character objects rather than from the gauge
// text.
internal sealed class CombatFeedbackReader
{
    private readonly IObjectTable objects;
    private readonly ITargetManager targets;
    private readonly IGameGui gameGui;
    private readonly Configuration config;
    private readonly ScreenReader speech;
    private readonly Journal log;

    /// <summary>
    /// Set false whenever the player is missing. The first reading after that only takes baselines,
    /// so nothing is announced for a state already under way.
    /// </summary>
    private bool initialized;
    private bool inCombat;
    private int lastPlayerHealth = -1;

    private ulong targetId;
    private int lastTargetHealth = -1;

    private int updateErrors;
    private bool disabled;

    // Per cast, not per frame: keying on the action id announces each new cast
    // once while it lasts.
    private readonly Dictionary<ulong, uint> announcedCasts = new();
    // Casts not yet announced, with the reason, so the reason is logged only
    // when it changes.
    private readonly Dictionary<ulong, (uint Action, string Reason)> unshownCasts = new();
    // Rebuilt per update to spot the casts that ended; allocating them once
    // keeps the poll off the collector.
    private readonly HashSet<ulong> activeCasts = new();
    private readonly List<ulong> expiredCasts = new();

    // -1 is the "no previous reading yet" sentinel of the health fields.
    private static readonly int[] HealthThresholds = { 75, 50, 25, 10 };

    public CombatFeedbackReader(
        IObjectTable objects, ITargetManager targets, IGameGui gameGui,
        Configuration config, ScreenReader speech, Journal log)
    {
        this.objects = objects;
        this.targets = targets;
        this.gameGui = gameGui;
        this.config = config;
        this.speech = speech;
        this.log = log;
    }

    private void Fail(Exception exception, string source, ref int count)
    {
        // This is the count including this failure, so the first failure of a streak sees 1.
        var failures = Interlocked.Increment(ref count);

        try { log.Line($"[combat] {source} failed: {exception.GetType().Name}: {exception.Message}"); }
        catch { }

        // The stack trace is taken once per streak.
        if (failures == 1)
        {
            try { log.Line($"[combat] {source} failed at: " + string.Join(" | ", (exception.StackTrace ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(6))); }
            catch { }
        }

        // The fifth failure in a row stops the reader. Checking disabled first means the notice is
        // spoken only once.
        if (failures < 5 || disabled)
            return;
        disabled = true;
        speech.SayImportant(AccessibilityText.CombatFeedbackStopped);
    }

    // Framework thread. Five failures in a row stop the reader.
    public void OnUpdate()
    {
        if (disabled)
            return;
        try
        {
            Update();
            // The streak ends only after an update runs without throwing.
            updateErrors = 0;
        }
        catch (Exception ex) { Fail(ex, "framework update", ref updateErrors); }
    }

    private void Update()
    {
        var player = objects.LocalPlayer;
        if (player is null)
        {
            // Without a player, every baseline and cast record is dropped. The next player seen
            // starts again from a first reading.
            Reset();
            return;
        }
        var nowInCombat = (player.StatusFlags & StatusFlags.InCombat) != 0;
        // Rounded up: 7,501 of 10,000 reads 76, 7,500 reads 75, and 1 HP reads 1, so only zero
        // health reads 0. A maximum of 0 gives −1.
        var playerHealth = HealthPercent(player.CurrentHp, player.MaxHp);

        if (!initialized)
        {
            initialized = true;
            inCombat = nowInCombat;
            lastPlayerHealth = playerHealth;
        }
        else if (nowInCombat != inCombat)
        {
            inCombat = nowInCombat;
            // Re-baselined at the change, so health lost out of combat is not announced on
            // entering it.
            lastPlayerHealth = playerHealth;
            lastTargetHealth = -1;          // the old target's sentinel, so re-engaging re-baselines
                                            // instead of crossing a threshold it already passed

            log.Debug($"[combat] state {(nowInCombat ? "entered" : "left")}");
            if (config.AnnounceCombatState)
                speech.SayQueued(nowInCombat ? AccessibilityText.CombatBegan : AccessibilityText.CombatEnded);
        }

        if (nowInCombat && config.AnnouncePlayerHealth && TryCrossedThreshold(lastPlayerHealth, playerHealth, out var crossed))
        {
            log.Debug($"[combat] player health {player.CurrentHp}/{player.MaxHp}");
            speech.Say(AccessibilityText.PlayerHealthValue(player.CurrentHp, player.MaxHp));
        }
        // Taken every tick, in combat or not, so a threshold passed out of combat is never
        // announced later.
        lastPlayerHealth = playerHealth;

        UpdateTarget(nowInCombat);
        UpdateCasts(player.GameObjectId);
    }

    private void UpdateTarget(bool nowInCombat)
    {
        var target = targets.Target as IBattleChara;
        // No target, or a target that is not a battle character, gives id 0 and health −1.
        var id = target?.GameObjectId ?? 0;
        var targetHealth = target is null ? -1 : HealthPercent(target.CurrentHp, target.MaxHp);

        // Dropping the target also counts as a change, to id 0. Picking the same target back up
        // therefore takes a fresh baseline.
        if (id != targetId)
        {
            // A new target is a new baseline, so acquiring one half-dead does
            // not announce the 50 threshold.
            targetId = id;
            lastTargetHealth = targetHealth;
            return;
        }

        if (nowInCombat && config.AnnounceTargetHealth && target is not null &&
            TryCrossedThreshold(lastTargetHealth, targetHealth, out var crossed))
        {
            var name = NodeText.Clean(target.Name.TextValue);
            if (name.Length > 0)
            {
                log.Debug($"[combat] target {id} health {target.CurrentHp}/{target.MaxHp}");
                speech.SayQueued(AccessibilityText.TargetHealthValue(name, crossed));
            }
        }
        // As with the player, the baseline moves every tick whether or not anything was spoken.
        lastTargetHealth = targetHealth;
    }

    private void UpdateCasts(ulong playerId)
    {
        // With announcements off or no player id, the records are cleared. Turning announcements
        // back on announces casts already running.
        if (!config.AnnounceEnemyCasts || playerId == 0)
        {
            announcedCasts.Clear();
            unshownCasts.Clear();
            return;
        }
        activeCasts.Clear();

        foreach (var obj in objects)
        {
            // Only targetable battle NPCs whose cast is aimed at the player are considered.
            if (obj is not IBattleChara caster || caster.ObjectKind != ObjectKind.BattleNpc || !caster.IsTargetable)
                continue;
            if (!caster.IsCasting || caster.CastTargetObjectId != playerId || caster.GameObjectId == 0)
                continue;

            var id = caster.GameObjectId;
            var actionId = caster.CastActionId;
            activeCasts.Add(id);
            // The same caster is announced again when it starts a different action. A continuing
            // action is not repeated.
            if (!announcedCasts.TryGetValue(id, out var announced) || announced != actionId)
            {
                var caption = VisibleCastName(caster.EntityId, out var captionReason);
                // The caster's name is read only once a caption has been found.
                var name = caption.Length == 0 ? string.Empty : NodeText.Clean(caster.Name.TextValue);
                if (name.Length == 0)
                {
                    // Announced only once both the visible cast name and the
                    // caster's name are there.
                    HoldCast(id, actionId, caption.Length == 0
                        ? captionReason
                        : "caster name missing");
                    // The cast is left out of announcedCasts, so each tick tries again until both
                    // names appear.
                    continue;
                }
                unshownCasts.Remove(id);
                // Recorded before speaking, so the next tick does not announce this cast again.
                announcedCasts[id] = actionId;
                log.Debug($"[combat] cast at player: {name}, action {actionId} {caption}");
                speech.Say(AccessibilityText.EnemyCastValue(name, caption));
            }
        }

        // Drop the state of casts that are no longer running.
        expiredCasts.Clear();
        // A caster that stops casting at the player, or is gone, loses its records here. A later
        // cast of the same action is then announced again.
        foreach (var id in announcedCasts.Keys)
            if (!activeCasts.Contains(id)) expiredCasts.Add(id);
        foreach (var id in expiredCasts) announcedCasts.Remove(id);
        expiredCasts.Clear();
        foreach (var id in unshownCasts.Keys)
            if (!activeCasts.Contains(id)) expiredCasts.Add(id);
        foreach (var id in expiredCasts) unshownCasts.Remove(id);
    }

    private void HoldCast(ulong id, uint actionId, string reason)
    {
        // A log line is written only when the caster, action or reason changes, not on every tick
        // the cast is held.
        if (!unshownCasts.TryGetValue(id, out var held) || held.Action != actionId || held.Reason != reason)
            log.Debug($"[combat] cast {id} action {actionId} held: {reason}");

        unshownCasts[id] = (actionId, reason);
    }

    // The cast bar rows are matched by entity id. Progress 255 marks a row that
    // is not showing a cast.
    private unsafe string VisibleCastName(uint entityId, out string reason)
    {
        var addon = gameGui.GetAddonByName<AddonCastBarEnemy>("CastBarEnemy");
        if (addon == null)
        {
            reason = "CastBarEnemy addon absent";
            return string.Empty;
        }
        if (!addon->IsReady)
        {
            reason = "CastBarEnemy addon not ready";
            return string.Empty;
        }
        if (!addon->IsVisible)
        {
            reason = "CastBarEnemy addon hidden";
            return string.Empty;
        }

        // The info slot and the node are each found by entity id, not by a shared index.
        for (var index = 0; index < 10; index++)
        {
            var info = addon->CastBarInfo[index];
            if (info.EntityId != entityId)
                continue;
            if (info.Progress == 255)
            {
                reason = $"cast bar slot {index} inactive";
                return string.Empty;
            }

            for (var node = 0; node < 10; node++)
            {
                var candidate = addon->CastBarNodes[node];
                if (candidate.ObjectId.ObjectId != entityId)
                    continue;
                if (candidate.CastBarNode == null || candidate.CastNameTextNode == null)
                {
                    reason = $"cast bar node {node} missing";
                    return string.Empty;
                }
                if (!NodeText.IsVisibleWithAncestors(candidate.CastBarNode)
                    || !NodeText.IsVisibleWithAncestors((AtkResNode*)candidate.CastNameTextNode))
                {
                    // A hidden bar can still hold an old cast's name.
                    reason = $"cast bar node {node} hidden";
                    return string.Empty;
                }
                var text = NodeText.Read(candidate.CastNameTextNode);
                // The reason is empty only when text was read.
                reason = text.Length == 0 ? $"cast bar node {node} text empty" : string.Empty;
                return text;
            }

            // A matching info slot with no matching node yields no caption.
            reason = $"cast bar info slot {index} has no matching node entity";
            return string.Empty;
        }

        reason = "no cast bar entity match";
        return string.Empty;
    }

    // ceiling(current*100/max), in integers; -1 when there is no maximum.
    private static int HealthPercent(uint current, uint maximum)
        => maximum == 0 ? -1 : (int)Math.Min(100, (current * 100UL + maximum - 1) / maximum);

    // The lowest threshold crossed downward. A previous value of -1 means no
    // reading yet, so nothing is crossed.
    private static bool TryCrossedThreshold(int previous, int current, out int crossed)
    {
        crossed = -1;
        if (previous < 0 || current < 0)
            return false;
        // Going from 80 to 20 passes 75, 50 and 25 in turn. The last of these, 25, is the one
        // reported.
        foreach (var threshold in HealthThresholds)
            if (previous > threshold && current <= threshold)
                crossed = threshold;   // highest first, falling to the lowest
        return crossed >= 0;
    }

    private void Reset()
    {
        initialized = false;
        lastPlayerHealth = -1;
        targetId = 0;
        lastTargetHealth = -1;
        announcedCasts.Clear();
        unshownCasts.Clear();
    }
}
