/*
 * Speaks a quest journal window through a ScreenPanel that remembers what was already said. Refine
 * first finds the journal canvas component. For JournalAccept it speaks the description, puts the
 * window title before it once, and adds the reward heading when focus enters the reward list. Any
 * other window's distinct visible canvas text becomes screen prose instead. WindowChanged reports
 * a description change or a first entry into the reward list without a focus move, and Forget
 * clears the panel and both flags.
 */
namespace XivAccess.Ui.Screens;

using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;

/// <summary>
/// A quest journal window. On JournalAccept the description and the reward heading are spoken;
/// any other such window reads its whole journal canvas.
/// </summary>
internal sealed unsafe partial class JournalQuest : IAddonHandler {
    readonly Journalist log;
    readonly ScreenPanel panel;
    /// <summary>
    /// True while the last Refine found focus in the reward list and the heading had text, so the
    /// heading is spoken once per entry.
    /// </summary>
    bool rewardFocused;
    /// <summary>
    /// Once a title has been spoken, it is not put before any later description until Forget.
    /// </summary>
    bool titleIntroduced;

    public JournalQuest(string addonName, Journalist log) {
        AddonName = addonName;
        this.log = log;
        this.panel = new ScreenPanel("quest:" + addonName, log);
    }

    public string AddonName { get; }

    public bool HasGenericWindowProse => this.AddonName != "JournalAccept";

    public void Refine(in FocusContext context, Announcement announcement) {
        var canvas = FindCanvas(context.Addon);
        if (this.AddonName == "JournalAccept") {
            var description = ReadDescription(canvas);
            var fresh = this.panel.Fresh((nint)context.Addon, description);
            // With no description yet, the panel adopts this window as its owner. A description
            // that appears later then counts as a change that WindowChanged can report, not as an
            // arrival.
            if (description.Length == 0) this.panel.Watch((nint)context.Addon);
            if (fresh is not null) {
                // Fills contextFragments as scratch space; an empty result leaves the flag unset
                // so a later call can try again.
                var title = this.titleIntroduced ? string.Empty : NodeText.CollectContext(context.Addon, this.contextFragments);
                if (title.Length > 0) this.titleIntroduced = true;
                announcement.WindowText = title.Length > 0 ? $"{title}. {fresh}" : fresh;
                this.log.DebugTo($"    [quest] description before the first choice: {fresh}");
            }
            var rewardSection = IsRewardFocused(context.Widget, context.FocusedNode, canvas);
            var reward = rewardSection ? ReadRewardHeading(canvas) : string.Empty;
            // The heading is added only on entry, after any description chosen above, joined with
            // a full stop.
            if (rewardSection && !this.rewardFocused && reward.Length > 0) {
                announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText)
                    ? reward
                    : $"{announcement.WindowText}. {reward}";
                this.log.DebugTo($"    [quest] entered the reward section: {reward}");
            }
            // Cleared whenever focus leaves the list or the heading is empty, so coming back
            // announces the heading again.
            this.rewardFocused = rewardSection && reward.Length > 0;
        } else {
            var canvasText = ReadCanvas(canvas);
            var fresh = this.panel.Fresh((nint)context.Addon, canvasText);
            if (fresh is not null) announcement.ScreenProse = fresh;
        }
        // A position taken inside the canvas counts the whole panel, not the choices, so it is dropped.
        if (announcement.Position is not null && IsInsideCanvas(context.Widget, canvas)) {
            this.log.DebugTo($"    [quest] dropping the position \"{announcement.Position}\" — it counts the whole panel, not the choices");
            announcement.Position = null;
        }
    }

    public bool WindowChanged(AtkUnitBase* addon) {
        if (this.AddonName != "JournalAccept" || addon is null) return false;
        var canvas = FindCanvas(addon);
        if (this.panel.Changed((nint)addon, ReadDescription(canvas))) return true;
        // The cursor target is used when there is one; the focus node is the fallback.
        var cursor = addon->CursorTarget is not null ? addon->CursorTarget : addon->FocusNode;
        var resolved = NodeText.ResolveFocusTarget(cursor, addon);
        // Uses the same test as Refine, but only reports entry: once rewardFocused is set it stays
        // false until focus leaves.
        return !this.rewardFocused && IsRewardFocused(resolved, cursor, canvas) && ReadRewardHeading(canvas).Length > 0;
    }

    public void Forget() {
        this.panel.Forget();
        this.rewardFocused = false;
        this.titleIntroduced = false;
    }

    static string ReadDescription(AtkComponentBase* canvas) {
        var paragraph = ReadCanvasText(canvas, 7, 5);
        var closing = ReadCanvasText(canvas, 8, 5);
        // Both parts must be present. A paragraph without its closing line gives an empty string,
        // so a half-filled description is treated as no description.
        return paragraph.Length == 0 || closing.Length == 0 ? string.Empty : $"{paragraph} {closing}";
    }

    static string ReadRewardHeading(AtkComponentBase* canvas)
        => ReadCanvasText(canvas, 29, 26);

    /// <summary>
    /// Returns the first visible text node with this id whose direct parent has parentId, or an
    /// empty string.
    /// </summary>
    static string ReadCanvasText(AtkComponentBase* canvas, uint id, uint parentId) {
        if (canvas is null || canvas->UldManager.NodeList == null) return string.Empty;
        for (var i = 0; i < canvas->UldManager.NodeListCount; i++) {
            var node = canvas->UldManager.NodeList[i];
            if (node != null && node->NodeId == id && node->Type == NodeType.Text
                && node->ParentNode != null && node->ParentNode->NodeId == parentId
                && NodeText.IsVisibleWithAncestors(node)) {
                return NodeText.Read((AtkTextNode*)node);
            }
        }
        return string.Empty;
    }

    static bool IsRewardFocused(AtkResNode* widget, AtkResNode* focused, AtkComponentBase* canvas) {
        // Without a heading the cursor never counts as inside the reward section, even when it is
        // in the list.
        if (canvas is null || canvas->UldManager.NodeList == null || ReadRewardHeading(canvas).Length == 0) return false;
        AtkResNode* rewardList = null;
        for (var i = 0; i < canvas->UldManager.NodeListCount; i++) {
            var node = canvas->UldManager.NodeList[i];
            if (node == null || node->NodeId != 26 || node->Type != NodeType.Res) continue;
            rewardList = node;
            break;
        }
        // Either the resolved widget or the raw focused node being under the list is enough.
        return rewardList != null && (IsWithin(widget, rewardList) || IsWithin(focused, rewardList));
    }

    static bool IsWithin(AtkResNode* node, AtkResNode* parent) {
        // Walks up from the node itself through at most 32 ancestors.
        for (var i = 0; node != null && i < 32; i++, node = node->ParentNode) if (node == parent) return true;
        return false;
    }

    // Reads every visible text of the canvas in tree order and drops the repeats.
    readonly List<(uint Id, string Text)> found = [];
    readonly List<(uint Id, string Text)> contextFragments = [];

    string ReadCanvas(AtkComponentBase* canvas) {
        // The list is shared between calls and emptied on entry, even when there is no canvas.
        this.found.Clear();
        if (canvas is null) return string.Empty;
        var count = canvas->UldManager.NodeListCount;
        for (var i = 0; i < count; i++) {
            var node = canvas->UldManager.NodeList[i];
            if (node == null || node->Type != NodeType.Text || !NodeText.IsVisibleWithAncestors(node)) continue;
            var text = NodeText.Read((AtkTextNode*)node);
            if (text.Length > 0) this.found.Add((node->NodeId, text));
        }
        if (this.found.Count == 0) return string.Empty;
        if (XivAccess.Diagnostics.Journal.Developer)
            foreach (var (id, text) in this.found) this.log($"    [quest] canvas node {id}: {text}");
        var distinct = new List<string>(this.found.Count);
        // Ordinal duplicates are removed and the first occurrence keeps its place: "A", "B", "A"
        // becomes "A. B".
        foreach (var (_, text) in this.found) if (!distinct.Contains(text, StringComparer.Ordinal)) distinct.Add(text);
        return string.Join(". ", distinct);
    }

    static AtkComponentBase* FindCanvas(AtkUnitBase* addon) {
        if (addon is null) return null;
        var list = addon->UldManager.NodeList;
        if (list == null) return null;
        var count = addon->UldManager.NodeListCount;
        for (var i = 0; i < count; i++) {
            var node = list[i];
            // The first node that resolves to a JournalCanvas component wins.
            if (node is not null && Widget.TryResolve(node, out var component, out var type) && type == ComponentType.JournalCanvas)
                return component;
        }
        return null;
    }

    // Whether the widget is one of the canvas's own nodes or sits under the canvas's owner node.
    static bool IsInsideCanvas(AtkResNode* widget, AtkComponentBase* canvas) {
        if (widget is null || canvas is null) return false;
        // Checks the owner node's subtree first, then whether the widget is one of the canvas's
        // own listed nodes.
        if (canvas->OwnerNode is not null && IsWithin(widget, (AtkResNode*)canvas->OwnerNode)) return true;
        if (canvas->UldManager.NodeList == null) return false;
        for (var i = 0; i < canvas->UldManager.NodeListCount; i++)
            if (canvas->UldManager.NodeList[i] == widget) return true;
        return false;
    }
}
