using System;
using System.Collections.Generic;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.Ui;

/// <summary>Dialogue, cutscene subtitles, and similar windows that never take focus: polled on the update loop,
/// each new line spoken once, and never to disturb what is spoken through focus. Only the three windows here — never a
/// battle log, nameplate, system, or series of log windows, which repeat without meaning.</summary>
internal sealed partial class NarrationWatcher
{
    // The read stops at this many nodes: enough for any line of dialogue, bounded so a node list that never
    // terminates cannot turn one frame into a loop.
    private const int MaxNodes = 256;

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly IGameGui gameGui;

    // The dialogue addons, in the order they are tried.
    private static readonly string[] Sources = { "Talk", "_BattleTalk", "TalkSubtitle" };

    // The text each window last showed, so an unchanged window is never spoken twice and a vanished one is never mistaken
    // for speech.
    private readonly Dictionary<string, string> lastText = new(StringComparer.Ordinal);

    // The text each window was last spoken from. A new line must be spoken whole rather than appended, so what advanced
    // the dialogue does not leave its remnant read aloud in front of it.
    private readonly Dictionary<string, string> lastSpoken = new(StringComparer.Ordinal);

    // Windows that hold nothing to read, which say so once rather than each time they are found empty.
    private readonly HashSet<string> absent = new(StringComparer.Ordinal);

    // Reused so a per-frame read does not allocate its scan buffer every time it runs.
    private readonly List<(uint Node, string Text)> segments = new();

    // Whether the developer-only level-up display read has failed; it is disabled rather than thrown into the hot path
    // every frame.
    private bool levelUpProbeDisabled;

    // The level-up display's last read, so a display that stays up is never spoken twice.
    private string levelUpText = string.Empty;

    // Whether anything has been spoken this tick through the focused channel, so a second speaker in the same moment is
    // queued rather than allowed to cut off the first.
    private bool spokeThisTick;

    public NarrationWatcher(Journal log, ScreenReader speech, Configuration config, IGameGui gameGui)
    {
        this.log = log;
        this.speech = speech;
        this.config = config;
        this.gameGui = gameGui;
    }

    /// <summary>Called once a frame while dialogue is possible.
    /// focusAlreadySpoke is the focused side's account of whether it has spoken this tick — spending the one spoken
    /// slot twice would let whichever said it second cut the other off, since the focused channel does not interrupt.</summary>
    public void OnUpdate(bool focusAlreadySpoke)
    {
        // Seeded from the focused side, so if focus already spoke this tick, even the first
        // dialogue line is queued rather than cutting it off.
        spokeThisTick = focusAlreadySpoke;
        foreach (string window in Sources)
        {
            // Order matters: only the first window to speak in a tick may interrupt, and any later
            // one is queued behind it.
            Poll(window);
        }
        // The level-up probe only writes to the log and never speaks, so it cannot take the spoken
        // slot.
        ProbeLevelUp();
    }

    /// <summary>Forgets every remembered text, so the next speech that arrives is spoken.</summary>
    public void Forget()
    {
        // levelUpProbeDisabled is left alone, so a probe that failed stays off even after
        // everything else is forgotten.
        lastText.Clear();
        lastSpoken.Clear();
        absent.Clear();
        levelUpText = string.Empty;
    }

    private unsafe void ProbeLevelUp()
    {
        if (levelUpProbeDisabled)
        {
            return;
        }
        // The display is read only in developer mode, and only while it is up: it has nothing to say while it is closed.
        if (!Journal.Developer)
        {
            // Cleared on leaving developer mode, so turning it back on reads a display that is
            // still up.
            levelUpText = string.Empty;
            return;
        }
        try
        {
            AtkUnitBase* addon;
            if (!TryFind("_LevelUp", out addon) || addon == null || !addon->IsReady || !addon->IsVisible || addon->RootNode == null)
            {
                // Closed, so the next time it opens is a new display to read rather than this one again.
                levelUpText = string.Empty;
                return;
            }
            string text = NodeText.CollectFrom(addon->RootNode, segments);
            if (text == levelUpText)
            {
                return;
            }
            levelUpText = text;
            log.Debug($"[level-up display] {(text.Length == 0 ? "visible without readable text" : text)}");
        }
        catch (Exception ex)
        {
            // Disabled before logging, so even if logging throws, the probe never runs again.
            levelUpProbeDisabled = true;
            log.Line($"[level-up display] probe disabled after {ex.GetType().Name}: {ex.Message}");
        }
    }

    private unsafe void Poll(string window)
    {
        AtkUnitBase* addon;
        if (!TryFind(window, out addon))
        {
            // This throw leaves OnUpdate, so the windows after this one in Sources are not polled
            // this tick.
            throw new InvalidOperationException($"looking up the \"{window}\" window failed");
        }
        if (addon == null || !addon->IsVisible)
        {
            // Forgetting the window here means the same line, shown again after it closes, is
            // spoken again.
            Absent(window, addon == null ? "it is not loaded" : "it is hidden");
            return;
        }
        string text = ReadWindow(window, addon);
        if (text.Length == 0)
        {
            Absent(window, "it is visible but empty");
            return;
        }
        // Once the window has text again, its next emptiness is logged afresh.
        absent.Remove(window);
        if (lastText.TryGetValue(window, out string? before) && string.Equals(before, text, StringComparison.Ordinal))
        {
            return;
        }
        // Which nodes the text came from is recorded in developer mode.
        if (Journal.Developer)
        {
            foreach ((uint node, string part) in segments)
            {
                log.Debug($"    [dialogue] {window} node {node}: {part}");
            }
        }
        // Recorded before speaking, so an unchanged window is skipped on the next frame however
        // Announce ends.
        lastText[window] = text;
        Announce(window, text);
    }

    private void Absent(string window, string reason)
    {
        lastText.Remove(window);
        // With lastSpoken cleared, text after a reopen is spoken whole and never treated as a
        // continuation.
        lastSpoken.Remove(window);
        if (absent.Add(window))
        {
            log.Debug($"[dialogue] {window} has nothing to say: {reason}");
        }
    }

    private void Announce(string window, string text)
    {
        // Only a strict extension of the spoken text counts as a continuation. For example,
        // "Hello" followed by "Hello, world" yields ", world", which is trimmed to "world".
        if (lastSpoken.TryGetValue(window, out string? previous)
            && previous.Length > 0
            && text.Length > previous.Length
            && text.StartsWith(previous, StringComparison.Ordinal))
        {
            // The same line with more added to it: only the addition is new, so only it is read.
            lastSpoken[window] = text;
            string remainder = text[previous.Length..].TrimStart(' ', '.', ',', ':', ';');
            if (remainder.Length == 0)
            {
                return;
            }
            // A continuation is always queued, so it never cuts off the start of its own line.
            speech.SayQueued(remainder);
            spokeThisTick = true;
            log.Debug($"[dialogue] {window} continued: {remainder}");
            return;
        }
        lastSpoken[window] = text;
        if (spokeThisTick)
        {
            speech.SayQueued(text);
        }
        else
        {
            speech.Say(text);
        }
        spokeThisTick = true;
        log.Debug($"[dialogue] {window}: {text}");
    }

    /// <summary>The window's line: the dialogue box through its speaker and words fields, every other window (and a
    /// dialogue box whose fields failed to read) through its visible text children. Empty while there is nothing to
    /// read.</summary>
    private unsafe string ReadWindow(string window, AtkUnitBase* addon)
    {
        segments.Clear();
        if (window == "Talk" && TryReadTalk((AddonTalk*)addon, out string line))
        {
            return line;
        }
        CollectSegments(window, addon);
        return JoinSegments();
    }

    /// <summary>A text field's text while it and every container above it are shown; empty otherwise.</summary>
    private static unsafe string ReadIfVisible(AtkTextNode* node)
    {
        if (node == null || !NodeText.IsVisibleWithAncestors((AtkResNode*)node))
        {
            return string.Empty;
        }
        return NodeText.Read(node);
    }

    /// <summary>Speaker then words when both readable; the words alone when there is no speaker or it is not to be
    /// spoken; nothing while the words are empty; false means the fields failed to read, and the caller falls back to
    /// collecting every text child.</summary>
    private unsafe bool TryReadTalk(AddonTalk* talk, out string line)
    {
        line = string.Empty;
        // With both fields missing there is nothing to read, and false sends the caller to the
        // fallback.
        if (talk->AtkTextNode220 == null && talk->AtkTextNode228 == null)
        {
            return false;
        }
        string speaker = ReadIfVisible(talk->AtkTextNode220);
        string words = ReadIfVisible(talk->AtkTextNode228);
        if (words.Length == 0)
        {
            // Returning true with an empty line says "nothing yet" and keeps the caller from
            // falling back.
            return true;
        }
        line = speaker.Length == 0 || !config.SpeakSpeakerName
            ? words
            : $"{speaker}: {words}";
        return true;
    }

    /// <summary>Fallback: every visible text child in document order.</summary>
    private unsafe void CollectSegments(string window, AtkUnitBase* addon)
    {
        AtkResNode** list = addon->UldManager.NodeList;
        int count = addon->UldManager.NodeListCount;
        if (list == null)
        {
            if (count > 0)
            {
                log.Line($"[dialogue] {window} reports {count} nodes but holds no node list — not read");
            }
            return;
        }
        if (count > MaxNodes)
        {
            log.Line($"[dialogue] {window} holds {count} nodes, more than the {MaxNodes} this reads — " +
                "the line may be incomplete");
        }
        // n is capped at MaxNodes. A count of zero or below runs no iterations.
        for (int i = 0, n = count > MaxNodes ? MaxNodes : count; i < n; i++)
        {
            AtkResNode* node = list[i];
            // A visible text node under a hidden parent is skipped, because the player cannot see
            // it.
            if (node == null || node->Type != NodeType.Text || !NodeText.IsVisibleWithAncestors(node))
            {
                continue;
            }
            var text = NodeText.Read((AtkTextNode*)node);
            if (text.Length != 0)
            {
                segments.Add((node->NodeId, text));
            }
        }
    }

    // One line, every distinct segment once, in the order the window drew them. The separator is written as a full stop's
    // worth of rest, so one sentence is not spoken against the next.
    private string JoinSegments()
    {
        // A linear scan per segment is enough with at most MaxNodes entries. For example, segments
        // "A", "B", "A" join to "A. B".
        var parts = new List<string>(segments.Count);
        foreach ((_, string text) in segments)
        {
            bool repeated = false;
            foreach (string kept in parts)
            {
                if (string.Equals(kept, text, StringComparison.Ordinal))
                {
                    repeated = true;
                    break;
                }
            }
            if (!repeated)
            {
                parts.Add(text);
            }
        }
        return string.Join(". ", parts);
    }

    private unsafe bool TryFind(string window, out AtkUnitBase* addon)
    {
        addon = null;
        try
        {
            // A missing window gives a null pointer and still returns true, so "not loaded" stays
            // distinct from a failed lookup.
            addon = (AtkUnitBase*)gameGui.GetAddonByName(window).Address;
            return true;
        }
        catch (Exception ex)
        {
            // A lookup that throws is recorded, for there is no other trace of it when dialogue quietly stops.
            log.Line($"[dialogue] looking up \"{window}\" threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
