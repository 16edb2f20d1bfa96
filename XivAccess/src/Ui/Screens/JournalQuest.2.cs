using System;
using System.Collections.Generic;
using System.Linq;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Quest journal and quest list. On the quest offer window the description is spoken once it has been filled in,
/// with the window's own text in front of it the first time, and the reward heading is spoken when focus enters
/// the reward section. The other windows speak the visible canvas text when it arrives or changes.
/// </summary>
internal sealed partial class JournalQuest : IAddonHandler
{
    /// <summary>
    /// Node identifiers inside the journal canvas: the description is split over text nodes 7 and 8
    /// under parent 5, the reward heading is node 29 under the reward container 26.
    /// </summary>
    private const uint CanvasOffset = 7;
    private const uint ParentOffset = 5;
    private const uint RewardHeadingOffset = 29;
    private const uint RewardContainerOffset = 26;

    private readonly Journalist log;
    private readonly ScreenPanel panel;
    /// <summary>
    /// Reused on every canvas read and cleared at its start, so the list holds only the current
    /// read.
    /// </summary>
    private readonly List<(uint Id, string Text)> found = [];
    private readonly List<(uint Id, string Text)> contextFragments = [];
    /// <summary>
    /// Set only while focus is in the reward section and that section has a heading, so the heading
    /// is spoken once per entry, not on every move inside it.
    /// </summary>
    private bool rewardFocused;
    /// <summary>
    /// The window's own text is put in front of the description only once, until Forget resets
    /// this.
    /// </summary>
    private bool titleIntroduced;

    public JournalQuest(string addonName, Journalist log)
    {
        this.AddonName = addonName;
        this.log = log;
        this.panel = new ScreenPanel("quest:" + addonName, log);
    }

    /// <summary>Which of the client's windows this instance serves.</summary>
    public string AddonName { get; }

    /// <summary>
    /// The quest offer window supplies its own wording; every other window served here leaves it to the generic
    /// reading.
    /// </summary>
    public bool HasGenericWindowProse => this.AddonName != "JournalAccept";

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        AtkComponentBase* canvas = FindCanvas(context.Addon);
        if (this.AddonName == "JournalAccept")
        {
            string description = ReadDescription(canvas);
            // Called before Watch so that an arrival with text is judged against the previous
            // owner, not one Watch has just recorded.
            string? fresh = this.panel.Fresh((nint)context.Addon, description);
            if (description.Length == 0)
            {
                // An empty description has not been filled in yet; remembering the window lets the
                // later text count as a change rather than a fresh arrival.
                this.panel.Watch((nint)context.Addon);
            }

            if (fresh != null)
            {
                // A title that comes back empty leaves the flag unset, so the next fresh
                // description tries again.
                string title = this.titleIntroduced
                    ? string.Empty
                    : NodeText.CollectContext(context.Addon, this.contextFragments);
                if (title.Length > 0)
                {
                    this.titleIntroduced = true;
                }

                announcement.WindowText = title.Length > 0 ? title + ". " + fresh : fresh;
                this.log("    [quest] description before the first choice: " + fresh);
            }

            bool inRewards = IsRewardFocused(context.Widget, context.FocusedNode, canvas);
            string heading = inRewards ? ReadRewardHeading(canvas) : string.Empty;
            if (inRewards && !this.rewardFocused && heading.Length > 0)
            {
                // The heading goes after any description spoken in the same pass, joined by ". ",
                // so neither replaces the other.
                announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText)
                    ? heading
                    : announcement.WindowText + ". " + heading;
                this.log("    [quest] entered the reward section: " + heading);
            }

            this.rewardFocused = inRewards && heading.Length > 0;
        }
        else
        {
            string text = this.ReadCanvas(canvas);
            string? fresh = this.panel.Fresh((nint)context.Addon, text);
            if (fresh != null)
            {
                announcement.ScreenProse = fresh;
            }
        }

        // The position would count every node in the panel rather than the choices, so it is
        // dropped only when the widget sits inside the canvas.
        if (announcement.Position == null || !IsInsideCanvas(context.Widget, canvas))
        {
            return;
        }

        this.log("    [quest] dropping the position \"" + announcement.Position + "\" — it counts the whole panel, not the choices");
        announcement.Position = null;
    }

    /// <summary>
    /// Only the quest offer window reports changes of its own: the description being filled in or replaced, or
    /// focus entering the reward section.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        // Every window except the quest offer relies on focus changes alone.
        if (this.AddonName != "JournalAccept" || (nint)addon == 0)
        {
            return false;
        }

        AtkComponentBase* canvas = FindCanvas(addon);
        string description = ReadDescription(canvas);
        if (this.panel.Changed((nint)addon, description))
        {
            return true;
        }

        // The cursor target takes precedence; the focus node stands in when there is no cursor
        // target.
        nint target = (nint)addon->CursorTarget != 0 ? (nint)addon->CursorTarget : (nint)addon->FocusNode;
        AtkResNode* focused = NodeText.ResolveFocusTarget((AtkResNode*)target, addon);
        // Only the first entry into the reward section counts as a change; Refine sets
        // rewardFocused once the heading has been spoken.
        if (this.rewardFocused || !IsRewardFocused(focused, (AtkResNode*)target, canvas))
        {
            return false;
        }

        string heading = ReadRewardHeading(canvas);
        return heading.Length > 0;
    }

    public void Forget()
    {
        this.panel.Forget();
        this.rewardFocused = false;
        this.titleIntroduced = false;
    }

    /// <summary>
    /// The description is held by two text nodes under one parent. Until both carry text it is treated as not
    /// yet filled in.
    /// </summary>
    private static unsafe string ReadDescription(AtkComponentBase* canvas)
    {
        string first = ReadCanvasText(canvas, CanvasOffset, ParentOffset);
        string second = ReadCanvasText(canvas, CanvasOffset + 1, ParentOffset);
        // A half-filled description reads as empty, e.g. "Bring" and "" gives "", so it is never
        // spoken in part.
        return first.Length == 0 || second.Length == 0 ? string.Empty : first + " " + second;
    }

    private static unsafe string ReadRewardHeading(AtkComponentBase* canvas) =>
        ReadCanvasText(canvas, RewardHeadingOffset, RewardContainerOffset);

    /// <summary>
    /// The visible text node with the given identifier whose parent has the given identifier.
    /// </summary>
    private static unsafe string ReadCanvasText(AtkComponentBase* canvas, uint id, uint parentId)
    {
        if ((nint)canvas == 0 || (nint)canvas->UldManager.NodeList == 0)
        {
            return string.Empty;
        }

        // The first match in node-list order wins; a hidden node or one with a different parent is
        // passed over.
        for (int i = 0; i < canvas->UldManager.NodeListCount; i++)
        {
            AtkResNode* node = canvas->UldManager.NodeList[i];
            if ((nint)node != 0
                && node->NodeId == id
                && node->Type == NodeType.Text
                && (nint)node->ParentNode != 0
                && node->ParentNode->NodeId == parentId
                && NodeText.IsVisibleWithAncestors(node))
            {
                return NodeText.Read((AtkTextNode*)node);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Whether the widget or the focused node sits under the reward container, provided the reward section
    /// has a heading at all.
    /// </summary>
    private static unsafe bool IsRewardFocused(AtkResNode* widget, AtkResNode* focused, AtkComponentBase* canvas)
    {
        // Without a heading there is nothing to speak on entry, so the container is not looked up.
        if ((nint)canvas == 0 || (nint)canvas->UldManager.NodeList == 0 || ReadRewardHeading(canvas).Length == 0)
        {
            return false;
        }

        AtkResNode* container = null;
        for (int i = 0; i < canvas->UldManager.NodeListCount; i++)
        {
            AtkResNode* node = canvas->UldManager.NodeList[i];
            if ((nint)node != 0 && node->NodeId == RewardContainerOffset && node->Type == NodeType.Res)
            {
                container = node;
                break;
            }
        }

        return (nint)container != 0 && (IsWithin(widget, container) || IsWithin(focused, container));
    }

    private static unsafe bool IsWithin(AtkResNode* node, AtkResNode* parent)
    {
        // The walk stops after 32 ancestors, so a very deep node counts as outside and a looping
        // parent chain cannot hang it.
        for (int i = 0; (nint)node != 0 && i < 32; i++, node = node->ParentNode)
        {
            if ((nint)node == (nint)parent)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// All visible text on the canvas, each node logged, joined without repeats.
    /// </summary>
    private unsafe string ReadCanvas(AtkComponentBase* canvas)
    {
        this.found.Clear();
        if ((nint)canvas == 0)
        {
            return string.Empty;
        }

        int count = canvas->UldManager.NodeListCount;
        for (int i = 0; i < count; i++)
        {
            AtkResNode* node = canvas->UldManager.NodeList[i];
            if ((nint)node == 0 || node->Type != NodeType.Text || !NodeText.IsVisibleWithAncestors(node))
            {
                continue;
            }

            string text = NodeText.Read((AtkTextNode*)node);
            if (text.Length > 0)
            {
                this.found.Add((node->NodeId, text));
            }
        }

        if (this.found.Count == 0)
        {
            return string.Empty;
        }

        foreach ((uint id, string text) in this.found)
        {
            this.log($"    [quest] canvas node {id}: {text}");
        }

        // Duplicates are dropped by exact ordinal match and the first occurrence keeps its place,
        // e.g. "A", "B", "A" gives "A. B".
        var distinct = new List<string>(this.found.Count);
        foreach ((uint _, string text) in this.found)
        {
            if (!distinct.Contains(text, StringComparer.Ordinal))
            {
                distinct.Add(text);
            }
        }

        return string.Join(". ", distinct);
    }

    /// <summary>
    /// The first component of the journal canvas type in the window.
    /// </summary>
    private static unsafe AtkComponentBase* FindCanvas(AtkUnitBase* addon)
    {
        if ((nint)addon == 0)
        {
            return null;
        }

        AtkResNode** list = addon->UldManager.NodeList;
        if ((nint)list == 0)
        {
            return null;
        }

        int count = addon->UldManager.NodeListCount;
        for (int i = 0; i < count; i++)
        {
            AtkResNode* node = list[i];
            if ((nint)node != 0
                && Widget.TryResolve(node, out AtkComponentBase* component, out ComponentType type)
                && type == ComponentType.JournalCanvas)
            {
                return component;
            }
        }

        return null;
    }
}
