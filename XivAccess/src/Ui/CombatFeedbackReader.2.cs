using System;
using System.Collections.Generic;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.Ui;

/// <summary>
/// Announces combat state, player health, target changes and target-health
/// thresholds.
/// </summary>
internal sealed class CombatFeedbackReader
{
    /// <summary>
    /// Checked from highest to lowest, so when one jump crosses several thresholds the last one
    /// assigned, the lowest crossed, wins.
    /// </summary>
    private static readonly int[] HealthThresholds = [75, 50, 25, 10];
    private readonly IObjectTable objects;
    private readonly ITargetManager targets;
    private readonly IGameGui gameGui;
    private readonly Configuration config;
    private readonly ScreenReader speech;
    private readonly Journal log;
    private bool initialized;
    private bool inCombat;
    private ulong targetId;
    private int lastPlayerHealth = -1;
    private int lastTargetHealth = -1;
    private int updateErrors;
    private bool disabled;
    // What was read out for each live cast this bar shows. Only a repeat of the
    // same action is skipped: a caster may change between actions, and one of
    // them may read cleanly where another did not.
    private readonly Dictionary<ulong, uint> announcedCasts = [];
    // A cast heard but not reported yet, and why.
    private readonly Dictionary<ulong, (uint ActionId, string Reason)> unshownCasts = [];
    /// <summary>
    /// Rebuilt each pass; any cast id missing from it has its table entries dropped in
    /// RemoveExpiredCasts.
    /// </summary>
    private readonly HashSet<ulong> activeCasts = new();
    private readonly List<ulong> expiredCasts = [];

    public CombatFeedbackReader(
        IObjectTable objects,
        ITargetManager targets,
        IGameGui gameGui,
        Configuration config,
        ScreenReader speech,
        Journal log)
    {
        this.objects = objects;
        this.targets = targets;
        this.gameGui = gameGui;
        this.config = config;
        this.speech = speech;
        this.log = log;
    }

    public void OnUpdate()
    {
        if (disabled)
            return;
        try
        {
            Update();
            updateErrors = 0;
        }
        catch (Exception exception)
        {
            Fail(exception, "framework update", ref updateErrors);
        }
    }

    private void Update()
    {
        var player = objects.LocalPlayer;
        if (player == null)
        {
            Reset();
            return;
        }

        // Only a change in combat state is spoken; on the first frame the state is just recorded,
        // so loading in mid-fight says nothing.
        var nowInCombat = (player.StatusFlags & StatusFlags.InCombat) != 0;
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
            // Both baselines restart on entering or leaving combat, so a drop that happened out of
            // combat is not announced as a crossing.
            lastPlayerHealth = playerHealth;
            lastTargetHealth = -1;
            log.Line($"[combat] state {(nowInCombat ? "entered" : "left")}");
            if (config.AnnounceCombatState)
                speech.SayQueued(nowInCombat ? AccessibilityText.CombatBegan : AccessibilityText.CombatEnded);
        }

        // Player health is spoken only when it falls across a threshold, not when it rises.
        if (nowInCombat && config.AnnouncePlayerHealth &&
            TryCrossedThreshold(lastPlayerHealth, playerHealth, out _))
        {
            log.Line($"[combat] player health {player.CurrentHp}/{player.MaxHp}");
            speech.Say(AccessibilityText.PlayerHealthValue(player.CurrentHp, player.MaxHp));
        }

        lastPlayerHealth = playerHealth;
        UpdateTarget(nowInCombat);
        UpdateCasts(player.GameObjectId);
    }

    private void UpdateTarget(bool nowInCombat)
    {
        // Only a battle character has health to report.
        IBattleChara? target = targets.Target as IBattleChara;
        // A target that is not a battle character counts as no target: id 0 and health -1.
        var nextTargetId = (ulong?)target?.GameObjectId ?? 0;
        var nextHealth = target == null ? -1 : HealthPercent(target.CurrentHp, target.MaxHp);
        if (nextTargetId != targetId)
        {
            targetId = nextTargetId;
            // A new target only sets the baseline, so choosing a target already under 50% does not
            // announce 50.
            lastTargetHealth = nextHealth;
            return;
        }

        // With an empty name nothing is spoken, but the baseline below still moves, so that
        // crossing is never spoken.
        if (nowInCombat && config.AnnounceTargetHealth && target != null &&
            TryCrossedThreshold(lastTargetHealth, nextHealth, out var threshold))
        {
            var name = NodeText.Clean(target.Name.TextValue);
            if (name.Length > 0)
            {
                log.Line($"[combat] target {nextTargetId} health {target.CurrentHp}/{target.MaxHp}");
                speech.SayQueued(AccessibilityText.TargetHealthValue(name, threshold));
            }
        }

        lastTargetHealth = nextHealth;
    }

    private void UpdateCasts(ulong playerId)
    {
        // While casts are off or there is no player id, both tables are emptied so nothing
        // announced earlier is skipped when the option comes back.
        if (!config.AnnounceEnemyCasts || playerId == 0)
        {
            announcedCasts.Clear();
            unshownCasts.Clear();
            return;
        }

        activeCasts.Clear();
        foreach (var gameObject in objects)
        {
            if (gameObject is not IBattleChara enemy ||
                enemy.ObjectKind != ObjectKind.BattleNpc ||
                !enemy.IsTargetable ||
                !enemy.IsCasting ||
                enemy.CastTargetObjectId != playerId ||
                enemy.GameObjectId == 0)
            {
                continue;
            }

            var castId = enemy.GameObjectId;
            var actionId = enemy.CastActionId;
            activeCasts.Add(castId);
            // An entry is skipped only if this caster was already read out with the same action; a
            // new action by the same caster is read again.
            if (announcedCasts.TryGetValue(castId, out var previous) && previous == actionId)
                continue;

            var source = VisibleCastName(enemy.EntityId, out var spellingReason);
            if (source.Length == 0)
            {
                HoldCast(castId, actionId, spellingReason);
                continue;
            }

            var name = NodeText.Clean(enemy.Name.TextValue);
            // A caster that has no name yet is held like a cast bar that has
            // not been written yet, and read on a later pass once it arrives.
            if (name.Length == 0)
            {
                HoldCast(castId, actionId, "caster name missing");
                continue;
            }
            // The held entry is removed because the cast is now reported; a held entry is
            // otherwise kept only while the cast stays active.
            unshownCasts.Remove(castId);
            announcedCasts[castId] = actionId;
            log.Line($"[combat] cast at player: {name}, action {actionId} {source}");
            speech.Say(AccessibilityText.EnemyCastValue(name, source));
        }

        RemoveExpiredCasts(announcedCasts);
        RemoveExpiredCasts(unshownCasts);
    }

    private void HoldCast(ulong id, uint actionId, string reason)
    {
        // A log line is written only when the held action or reason changes, so a cast waiting
        // many frames logs once per reason.
        if (!unshownCasts.TryGetValue(id, out var held) || held.ActionId != actionId || held.Reason != reason)
            log.Line($"[combat] cast {id} action {actionId} held: {reason}");
        unshownCasts[id] = (actionId, reason);
    }

    /// <summary>
    /// Finds the game's own name for a cast on a monster's cast bar.
    /// </summary>
    /// <remarks>
    /// The name is read from the text the enemy cast bar draws for this
    /// entity. When the bar is missing, hidden or not yet written, nothing is
    /// returned and <paramref name="reason"/> says why, so the cast is held
    /// and read again on a later pass.
    /// </remarks>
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

        // The first slot holding this entity decides the result; later slots are not looked at.
        for (var slot = 0; slot < 10; slot++)
        {
            var info = addon->CastBarInfo[slot];
            if (info.EntityId != entityId)
                continue;
            // 255 in Progress is treated as an empty slot.
            if (info.Progress == 255)
            {
                reason = $"cast bar slot {slot} inactive";
                return string.Empty;
            }

            // The slot holds the entity; the node that draws the name is a
            // separate record matched by object id. A slot with no matching
            // node, or a node still being written, is read again on the next
            // pass rather than announced from whatever string preceded it.
            for (var index = 0; index < 10; index++)
            {
                var bar = addon->CastBarNodes[index];
                if (bar.ObjectId.ObjectId != entityId)
                    continue;
                if (bar.CastBarNode == null || bar.CastNameTextNode == null)
                {
                    reason = $"cast bar node {index} missing";
                    return string.Empty;
                }
                if (!NodeText.IsVisibleWithAncestors(bar.CastBarNode)
                    || !NodeText.IsVisibleWithAncestors((AtkResNode*)bar.CastNameTextNode))
                {
                    reason = $"cast bar node {index} hidden";
                    return string.Empty;
                }

                var seen = NodeText.Read(bar.CastNameTextNode);
                reason = seen.Length == 0 ? $"cast bar node {index} text empty" : string.Empty;
                return seen;
            }

            reason = $"cast bar info slot {slot} has no matching node entity";
            return string.Empty;
        }

        reason = "no cast bar entity match";
        return string.Empty;
    }

    /// <summary>
    /// Rounds up, so any health above zero reads at least 1 and only full health reads 100.
    /// Example: 1 of 3 HP is (100 + 2) / 3 = 34. Max 0 gives -1, which blocks threshold checks.
    /// </summary>
    private static int HealthPercent(uint current, uint maximum)
    {
        return maximum == 0
            ? -1
            : Math.Min(100, (int)((current * 100UL + maximum - 1UL) / maximum));
    }

    private static bool TryCrossedThreshold(int previous, int current, out int crossed)
    {
        crossed = -1;
        // -1 means unknown (no target, or max health 0); a crossing needs both readings known.
        if (previous < 0 || current < 0)
            return false;
        foreach (var threshold in HealthThresholds)
        {
            // Strictly above before and at or below now: staying at exactly 50 never repeats the
            // 50 announcement.
            if (previous > threshold && current <= threshold)
                crossed = threshold;
        }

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

    private void Fail(Exception exception, string source, ref int count)
    {
        var current = System.Threading.Interlocked.Increment(ref count);
        try
        {
            log.Line($"[combat] {source} failed: {exception.GetType().Name}: {exception.Message}");
        }
        catch
        {
        }

        // The check on disabled stops the stopped notice from being spoken twice.
        if (current < 5 || disabled)
            return;
        disabled = true;
        speech.SayImportant(AccessibilityText.CombatFeedbackStopped);
    }

    /// <summary>Drops table entries whose cast has ended since the last pass.</summary>
    private void RemoveExpiredCasts<T>(Dictionary<ulong, T> table)
    {
        expiredCasts.Clear();
        // Ids are gathered first because a Dictionary cannot be changed while its keys are
        // enumerated.
        foreach (var id in table.Keys)
        {
            if (!activeCasts.Contains(id))
                expiredCasts.Add(id);
        }

        foreach (var id in expiredCasts)
            table.Remove(id);
        expiredCasts.Clear();
    }
}
