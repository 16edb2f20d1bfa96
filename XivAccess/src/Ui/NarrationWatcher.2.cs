using XivAccess.Diagnostics;

using Dalamud.Plugin.Services;

using XivAccess.Speech;

using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace XivAccess.Ui;

/// <summary>
/// Speaks addon text the moment it appears, instead of waiting for the player to reach it.
/// </summary>
internal sealed partial class NarrationWatcher
{
    private const int MaxNodes = 256;

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly IGameGui gameGui;

    private static readonly string[] Sources = { "Talk", "_BattleTalk", "TalkSubtitle" };

    private readonly Dictionary<string, string> lastText = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> lastSpoken = new(StringComparer.Ordinal);
    private readonly HashSet<string> absent = new(StringComparer.Ordinal);
    private bool spokeThisTick;
    private bool levelUpProbeDisabled;

    /// <summary>The last observed text of the <c>_LevelUp</c> node tree.</summary>
    private string levelUpText = string.Empty;

    /// <summary>Text one window produces per poll: the visible lines of its nodes, reused so polling does not allocate.</summary>
    private readonly List<(uint Id, string Text)> segments = new();

    public NarrationWatcher(Journal log, ScreenReader speech, Configuration config, IGameGui gameGui)
    {
        this.log = log;
        this.speech = speech;
        this.config = config;
        this.gameGui = gameGui;
    }

    /// <summary>
    /// Reads the dialogue windows once, then probes the level-up display.
    /// </summary>
    /// <param name="focusAlreadySpoke">Whether something was spoken before the first poll, which is then queued rather than interrupting.</param>
    public void OnUpdate(bool focusAlreadySpoke)
    {
        // Seeds the flag so the first dialogue line this tick queues behind focus speech instead
        // of cutting it off.
        spokeThisTick = focusAlreadySpoke;

        foreach (string window in Sources)
        {
            Poll(window);
        }

        // Runs after the dialogue windows so a probe failure cannot stop them from being read.
        ProbeLevelUp();
    }

    /// <summary>Forgets everything observed, so the same text speaks again next time.</summary>
    public void Forget()
    {
        lastText.Clear();
        lastSpoken.Clear();
        absent.Clear();
        levelUpText = string.Empty;
    }

    /// <summary>
    /// Logs the readable text of the <c>_LevelUp</c> node tree whenever it changes.
    ///
    /// <para>
    /// This only logs; nothing is spoken.
    /// </para>
    /// </summary>
    private unsafe void ProbeLevelUp()
    {
        if (levelUpProbeDisabled)
        {
            return;
        }

        try
        {
            // Any failed check clears the remembered text, so the same text is logged again when
            // the display reappears.
            if (!TryFind("_LevelUp", out AtkUnitBase* addon)
                || addon == null
                || !addon->IsReady
                || !addon->IsVisible
                || addon->RootNode == null)
            {
                levelUpText = string.Empty;
                return;
            }

            string text = NodeText.CollectFrom(addon->RootNode, segments);

            // Unchanged text is not logged again, so the log gets one line per change rather than
            // one per tick.
            if (text == levelUpText)
            {
                return;
            }

            levelUpText = text;
            log.Line("[level-up display] " + (text.Length == 0 ? "visible without readable text" : text));
        }
        catch (Exception error)
        {
            // The first exception disables the probe for this watcher's lifetime; Forget does not
            // re-enable it.
            levelUpProbeDisabled = true;
            log.Line($"[level-up display] probe disabled after {error.GetType().Name}: {error.Message}");
        }
    }

    private unsafe void Poll(string window)
    {
        if (!TryFind(window, out AtkUnitBase* addon))
        {
            // A failed lookup throws out of OnUpdate, skipping the remaining windows and the
            // level-up probe this tick.
            throw new InvalidOperationException($"looking up the \"{window}\" window failed");
        }

        if (addon == null || !addon->IsVisible)
        {
            // Clears both memories, so the same text is spoken again when the window next shows
            // it.
            Absent(window, addon == null ? "it is not loaded" : "it is hidden");
            return;
        }

        string text = ReadWindow(window, addon);

        if (text.Length == 0)
        {
            Absent(window, "it is visible but empty");
            return;
        }

        // Lets a later absence be logged again instead of being suppressed as a repeat.
        absent.Remove(window);

        // Ordinal equality means even a case or whitespace change counts as new text and is
        // announced.
        if (lastText.TryGetValue(window, out string? previous) && string.Equals(previous, text, StringComparison.Ordinal))
        {
            return; // Unchanged since the last poll.
        }

        // Segments hold what ReadWindow just collected for this window, so the log shows the node
        // breakdown behind the text.
        foreach ((uint id, string segment) in segments)
        {
            log.Line($"    [dialogue] {window} node {id}: {segment}");
        }

        lastText[window] = text;
        Announce(window, text);
    }

    private void Absent(string window, string reason)
    {
        lastText.Remove(window);
        lastSpoken.Remove(window);

        if (absent.Add(window))
        {
            log.Line($"[dialogue] {window} has nothing to say: {reason}");
        }
    }

    private void Announce(string window, string text)
    {
        // Text that extends what was last spoken is treated as a continuation, e.g. "Hello" then
        // "Hello, friend" speaks only "friend".
        if (lastSpoken.TryGetValue(window, out string? spoken)
            && spoken.Length > 0
            && text.Length > spoken.Length
            && text.StartsWith(spoken, StringComparison.Ordinal))
        {
            // Recorded before the empty-addition check, so trailing punctuation still advances the
            // comparison base.
            lastSpoken[window] = text;

            // Strips separators left at the join point so speech starts on the new words.
            string addition = text[spoken.Length..].TrimStart(' ', '.', ',', ':', ';');
            if (addition.Length == 0)
            {
                return; // Only trailing punctuation appeared; nothing reads as new words.
            }

            speech.SayQueued(addition);
            spokeThisTick = true;
            log.Line($"[dialogue] {window} continued: {addition}");
            return;
        }

        // Any text that is not a continuation replaces the base and is spoken in full.
        lastSpoken[window] = text;

        // Something already spoken this tick is queued behind rather than interrupted.
        if (spokeThisTick)
        {
            speech.SayQueued(text);
        }
        else
        {
            speech.Say(text);
        }

        spokeThisTick = true;
        log.Line($"[dialogue] {window}: {text}");
    }

    private unsafe bool TryReadTalk(AddonTalk* talk, out string line)
    {
        line = string.Empty;

        // False only when both nodes are missing; a present node with no visible text still counts
        // as read.
        if (talk->AtkTextNode220 == null && talk->AtkTextNode228 == null)
        {
            return false;
        }

        string speaker = ReadIfVisible(talk->AtkTextNode220);
        string dialogue = ReadIfVisible(talk->AtkTextNode228);

        if (dialogue.Length == 0)
        {
            // True with an empty line when only the speaker is visible, so nothing is spoken for a
            // name alone.
            return true;
        }

        // The speaker prefix is dropped when the name is empty or the configuration turns it off.
        line = speaker.Length == 0 || !config.SpeakSpeakerName ? dialogue : $"{speaker}: {dialogue}";
        return true;
    }

    /// <summary>
    /// Collects every visible text node in the window's node list, reading at most <see cref="MaxNodes"/> nodes.
    /// </summary>
    private unsafe void CollectSegments(string window, AtkUnitBase* addon)
    {
        AtkResNode** list = addon->UldManager.NodeList;
        int count = addon->UldManager.NodeListCount;

        // A null list is never indexed; the count is only logged when it disagrees.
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

        // Caps the walk so an oversized node count cannot make a single poll read without bound.
        int limit = Math.Min(count, MaxNodes);

        for (int index = 0; index < limit; index++)
        {
            AtkResNode* node = (AtkResNode*)list[index];

            // Hidden ancestors hide the node too, so visibility is checked up the whole tree.
            if (node == null || node->Type != NodeType.Text || !NodeText.IsVisibleWithAncestors(node))
            {
                continue;
            }

            string text = NodeText.Read((AtkTextNode*)node);

            if (text.Length > 0)
            {
                // Appended without clearing; callers rely on the list being reset before
                // collecting.
                segments.Add((node->NodeId, text));
            }
        }
    }

    /// <summary>
    /// Joins segments, dropping any whose text an earlier segment already carries.
    /// </summary>
    private string JoinSegments()
    {
        // Quadratic in segment count, which MaxNodes bounds at 256.
        List<string> distinct = new(segments.Count);

        foreach ((uint _, string text) in segments)
        {
            bool duplicate = false;

            foreach (string kept in distinct)
            {
                if (!string.Equals(kept, text, StringComparison.Ordinal))
                {
                    continue;
                }

                duplicate = true;
                break;
            }

            if (!duplicate)
            {
                distinct.Add(text);
            }
        }

        // First-seen order is kept; for example "Hi", "Hi", "Bye" joins to "Hi. Bye".
        return string.Join(". ", distinct);
    }

    private unsafe bool TryFind(string window, out AtkUnitBase* addon)
    {
        addon = null;

        try
        {
            // A null address means the window is not loaded; the lookup still returns true, and
            // only an exception reports failure.
            addon = (AtkUnitBase*)gameGui.GetAddonByName(window, 1).Address;
            return true;
        }
        catch (Exception error)
        {
            log.Line($"[dialogue] looking up \"{window}\" threw {error.GetType().Name}: {error.Message}");
            return false;
        }
    }
}
