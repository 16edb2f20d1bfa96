/*
 * Refines the announcement for a focused slot in the game's action menu popup. The slot must be a
 * drag-and-drop slot with one visible icon; the action id comes from its drag-and-drop payload,
 * and that id and icon must match one native action row, whose text becomes the label. A position
 * comes from the on-screen grid or else the native list, and speech is briefly held so the
 * ActionDetail window's text can be voiced as the description. Refine and WindowChanged share the
 * last slot, its detail and its timing; WindowChanged polls the detail window and reports when it
 * has settled, timed out or changed, and Forget clears that state.
 */
using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Names an action slot from the native action bound to the popup's rendered icon.
/// </summary>
internal sealed partial class ActionMenu : IAddonHandler
{
    public string AddonName => "ActionMenu";

    // The detail is given a short while to appear before the slot is spoken, and a longer deadline after which the
    // slot is spoken without it.
    private const int DetailSettleMs = 80;
    private const int DetailFallbackMs = 300;

    /// <summary>
    /// Scratch list reused by ReadDisplayedDetail and cleared at the start of each call; the icon
    /// field is always stored as 0 there.
    /// </summary>
    private readonly List<(nint Node, uint IconId, float X, float Y, string Text)> detailFragments = new();

    private readonly Action<string> log;
    /// <summary>
    /// Zero means no slot is being tracked, which makes WindowChanged return false at once.
    /// </summary>
    private uint lastActionId;

    private string lastDetail = string.Empty;

    private string lastActionText = string.Empty;
    private nint lastSlot;
    /// <summary>
    /// Tick count at which the current action and slot were first seen; both the settle and
    /// fallback waits are measured from it.
    /// </summary>
    private long pendingSince;
    private bool fallbackSpoken;
    /// <summary>
    /// Earliest tick at which WindowChanged reads the detail window again once the first wait is
    /// over; set 100 ms ahead after each Refine and each poll.
    /// </summary>
    private long nextDetailPoll;

    public ActionMenu(Action<string> log)
    {
        this.log = log;
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // Anything but a drag-and-drop slot clears the tracked state, so the next slot starts its
        // waits afresh.
        if (context.Addon == null || context.Widget == null || !Widget.TryResolve(context.Widget, out var component, out var type) || type != ComponentType.DragDrop)
        {
            Forget();
            return;
        }

        var icons = IconPicture.ContentIcons(context.Widget);
        uint iconId = 0;
        foreach (var icon in icons)
        {
            if (!icon.Visible)
                continue;
            // A second visible icon makes the slot ambiguous; the method returns and leaves the
            // announcement as it was built elsewhere.
            if (iconId != 0)
            {
                log("[ActionMenu] focused slot has more than one visible content icon");
                return;
            }

            iconId = icon.IconId;
        }

        if (iconId == 0)
        {
            log("[ActionMenu] focused slot has no visible content icon");
            return;
        }

        if (!TryBoundAction(context.FocusedNode, context.Widget, context.Addon->Id, out var actionId, out var reason))
        {
            log($"[ActionMenu] icon {iconId}: {reason}");
            return;
        }

        var menu = (AddonActionMenu*)context.Addon;
        ActionInfo action = default;
        var found = false;
        // Both the action id and the icon must match, and only one row may match; two rows sharing
        // an action id are told apart by their icons.
        foreach (var candidate in menu->Actions)
        {
            if (candidate.ActionId != actionId || candidate.IconId != iconId)
                continue;
            if (found)
            {
                log($"[ActionMenu] action {actionId} icon {iconId}: multiple native action rows match");
                return;
            }

            action = candidate;
            found = true;
        }

        if (!found)
        {
            log($"[ActionMenu] action {actionId} icon {iconId}: no native action row matches both");
            return;
        }

        var actionText = NodeText.ReadRaw(action.ActionText.Value);
        if (actionText.Length == 0)
        {
            log($"[ActionMenu] action {actionId} icon {iconId}: native action text is empty");
            return;
        }

        // The waits restart only when the action or the slot changes, so a repeated Refine on the
        // same slot keeps counting from the first sighting.
        if (lastActionId != actionId || lastSlot != (nint)context.Widget)
        {
            lastActionId = actionId;
            lastActionText = actionText;
            lastSlot = (nint)context.Widget;
            lastDetail = string.Empty;
            pendingSince = Environment.TickCount64;
            fallbackSpoken = false;
        }

        announcement.Label = actionText;
        // A description equal to the new label would be said twice, so it is dropped.
        if (announcement.Description == actionText)
            announcement.Description = null;
        // The grid position is tried first; when it fails, the native list is tried, and the
        // grid's reason is kept only for the log.
        if (TryGridPosition(menu, context.Widget, out var index, out var count, out var gridReason) ||
            TryListPosition(menu->ActionList, component, context.Widget, out index, out count))
        {
            announcement.Position = AccessibilityText.Position(index, count);
        }
        else
        {
            log($"[ActionMenu] action {actionId}: no position; {gridReason}; native list renderer did not match");
        }

        // Example: first seen at tick 1000 and refined at 1050, elapsed is 50, below 80, so this
        // announcement is silent and WindowChanged later prompts another pass.
        var elapsed = Environment.TickCount64 - pendingSince;
        if (!fallbackSpoken && lastDetail.Length == 0 && elapsed < DetailSettleMs)
        {
            // Hold back until the detail arrives; the fallback caps the wait.
            announcement.Silent = true;
            return;
        }

        var detail = ReadDisplayedDetail(context.Addon->Id, actionId, actionText, out var diagnostic);
        if (detail.Length > 0)
        {
            // The same detail with no focus move and no return to the window adds nothing new, so
            // nothing is said.
            if (detail == lastDetail && !context.FocusMoved && !context.ReturningToAddon)
            {
                announcement.Silent = true;
                return;
            }

            // The label was already spoken, either with the fallback or with an earlier detail, so
            // only the changed detail is queued after it.
            if (fallbackSpoken || (lastDetail.Length > 0 && !context.ReturningToAddon))
            {
                // Voice the new detail without announcing the label again.
                announcement.Label = null;
                announcement.QueueBehindPrevious = true;
            }

            announcement.Description = detail;
            lastDetail = detail;
        }
        else
        {
            // Without a detail the slot stays silent until 300 ms have passed; from then on it is
            // spoken with its label alone, and the failure is logged only once.
            if (!fallbackSpoken && elapsed < DetailFallbackMs)
            {
                announcement.Silent = true;
                return;
            }

            if (!fallbackSpoken)
            {
                fallbackSpoken = true;
                log($"[ActionMenu] action {actionId}: detail unavailable after {elapsed} ms: {diagnostic}");
            }
        }

        nextDetailPoll = Environment.TickCount64 + 100;
    }

    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        // No window, or no tracked slot, gives nothing to wait for.
        if (addon == null || lastActionId == 0)
            return false;

        var elapsed = Environment.TickCount64 - pendingSince;
        // Before any detail or fallback has been spoken: false under 80 ms; true once 300 ms have
        // passed; in between, true only if the detail can now be read.
        if (!fallbackSpoken && lastDetail.Length == 0)
        {
            if (elapsed < DetailSettleMs)
                return false;
            // Wake when the deadline passes even if this poll finds nothing settled.
            return elapsed >= DetailFallbackMs ||
                   ReadDisplayedDetail(addon->Id, lastActionId, lastActionText, out _).Length > 0;
        }

        // After the first wait, the detail window is read at most every 100 ms, and a change is
        // reported only for a non-empty detail that differs from the last one spoken.
        if (Environment.TickCount64 < nextDetailPoll)
            return false;

        nextDetailPoll = Environment.TickCount64 + 100;
        var detail = ReadDisplayedDetail(addon->Id, lastActionId, lastActionText, out _);
        return detail.Length > 0 && detail != lastDetail;
    }

    public void Forget()
    {
        lastActionId = 0;
        lastActionText = string.Empty;
        lastDetail = string.Empty;
        lastSlot = 0;
        pendingSince = 0;
        fallbackSpoken = false;
        nextDetailPoll = 0;
    }

    // The focused slot's position among the visible action slots, ordered by their rows on screen.
    private static unsafe bool TryGridPosition(
        AddonActionMenu* menu,
        AtkResNode* focused,
        out int index,
        out int count,
        out string why)
    {
        index = 0;
        count = 0;
        why = string.Empty;
        // A count above 1024 is taken as unreadable rather than walked.
        if (menu == null || focused == null || menu->ActionContentsContainer == null ||
            menu->CollisionNodeList == null || menu->CollisionNodeListCount > 1024)
        {
            why = "action grid or collision list unavailable";
            return false;
        }

        // Several collision nodes may lead to one slot; each slot is counted once.
        var seen = new HashSet<nint>();
        var slots = new List<nint>();
        for (var listIndex = 0; listIndex < menu->CollisionNodeListCount; listIndex++)
        {
            var source = menu->CollisionNodeList[listIndex];
            if (source == null || !NodeText.IsVisibleWithAncestors(source))
                continue;

            // A collision node is mapped to the slot it focuses, so several collision nodes can
            // lead to the same slot.
            var slot = NodeText.ResolveFocusTarget(source, (AtkUnitBase*)menu);
            if (slot == null || !seen.Add((nint)slot) || !Inside(slot, menu->ActionContentsContainer))
                continue;
            if (!Widget.TryResolve(slot, out _, out var slotType) || slotType != ComponentType.DragDrop)
                continue;

            // Two visible icons mean this node is not one action slot.
            uint slotIcon = 0;
            foreach (var icon in IconPicture.ContentIcons(slot))
            {
                if (!icon.Visible)
                    continue;
                if (slotIcon != 0)
                {
                    slotIcon = 0;
                    break;
                }

                slotIcon = icon.IconId;
            }

            // A slot counts only under the same rule Refine uses: a bound action whose id and icon
            // pair matches exactly one native row.
            if (slotIcon == 0 || !TryBoundAction(source, slot, menu->Id, out var slotAction, out _))
                continue;
            var matches = 0;
            foreach (var action in menu->Actions)
            {
                if (action.ActionId == slotAction && action.IconId == slotIcon)
                    matches++;
            }

            if (matches == 1)
                slots.Add((nint)slot);
        }

        // Native entries are the rows with both a nonzero action id and a nonzero icon.
        var entries = 0;
        foreach (var action in menu->Actions)
        {
            if (action.ActionId != 0 && action.IconId != 0)
                entries++;
        }

        // While the scrollbar is shown some entries may be off screen, so every entry must have a visible slot.
        var scroller = (AtkResNode*)(nint)(menu->Scrollbar == null ? null : menu->Scrollbar->OwnerNode);
        var scrollerShown = scroller != null && NodeText.IsVisibleWithAncestors(scroller);

        // With the scrollbar hidden, the visible slots may differ from the native entries and
        // still be used; with it shown, they must match in number, or the count could leave out
        // scrolled-away entries.
        if (slots.Count == 0 || !slots.Contains((nint)focused) || (slots.Count != entries && scrollerShown))
        {
            why = $"validated visible slots {slots.Count}, native entries {entries}, scrollbar shown {scrollerShown}, focused slot found {slots.Contains((nint)focused)}";
            return false;
        }

        // Rows top to bottom, then left to right within a row.
        slots.Sort((leftAddress, rightAddress) =>
        {
            var left = (AtkResNode*)leftAddress;
            var right = (AtkResNode*)rightAddress;
            // Slots less than half a unit apart vertically share a row; for example, Y values of
            // 100.2 and 100.6 are the same row and are ordered by X.
            var rowOrder = MathF.Abs(left->ScreenY - right->ScreenY) < 0.5f
                ? 0
                : left->ScreenY.CompareTo(right->ScreenY);
            return rowOrder == 0 ? left->ScreenX.CompareTo(right->ScreenX) : rowOrder;
        });

        var foundIndex = slots.FindIndex(slot => slot == (nint)focused);
        if (foundIndex < 0)
        {
            why = "focused slot missing after grid sort";
            return false;
        }

        // The position is 1-based: the first slot after sorting is 1 of the count.
        index = foundIndex + 1;
        count = slots.Count;
        return true;
    }

    private static unsafe bool Inside(AtkResNode* node, AtkResNode* container)
    {
        // The search climbs at most 16 ancestors, so a container further up is treated as not
        // enclosing the node.
        for (var depth = 0; node != null && depth < 16; depth++, node = node->ParentNode)
        {
            if (node == container)
                return true;
        }
        return false;
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => Refine(in context, announcement);

    // The action a slot is bound to: the id the slot's drag-and-drop payload carries. The focused node
    // is the slot's own collision node or the slot itself; either leads to the slot's component.
    private static unsafe bool TryBoundAction(AtkResNode* focused, AtkResNode* slot, uint addonId, out uint actionId, out string reason)
    {
        actionId = 0;
        if (slot == null || !Widget.TryResolve(slot, out var component, out var type) || type != ComponentType.DragDrop)
        {
            reason = $"the slot in addon {addonId} is not a drag-and-drop component";
            return false;
        }

        var payload = ((AtkComponentDragDrop*)component)->AtkDragDropInterface.PayloadContainer;
        if (payload == null)
        {
            reason = $"the slot in addon {addonId} holds no payload";
            return false;
        }

        // The second payload integer is read as the action id; zero or negative means the slot
        // holds no action.
        if (payload->Int2 <= 0)
        {
            reason = $"the slot in addon {addonId} is bound to no action (payload {payload->Int1}/{payload->Int2})";
            return false;
        }

        actionId = (uint)payload->Int2;
        // The reason is only used for the log, even on success.
        reason = focused == slot ? "read from the focused slot" : "read from the focused node's slot";
        return true;
    }

    // The slot's position among the native list's rows: the renderer whose owner node is the slot,
    // or whose component is the slot's component. The position is 1-based.
    private static unsafe bool TryListPosition(AtkComponentList* list, AtkComponentBase* component, AtkResNode* slot, out int index, out int count)
    {
        index = 0;
        count = 0;
        if (list == null || slot == null)
            return false;

        var length = list->ListLength;
        // As with the grid, a list longer than 1024 rows is taken as unreadable.
        for (var row = 0; row < length && row < 1024; row++)
        {
            var renderer = list->GetItemRenderer(row);
            if (renderer == null)
                continue;
            // A row matches either when its renderer's owner node is the slot or when the renderer
            // is the slot's component itself.
            if ((nint)renderer->OwnerNode == (nint)slot || (nint)renderer == (nint)component)
            {
                index = row + 1;
                count = length;
                return true;
            }
        }

        return false;
    }

    // The detail the game displays for the action: the ActionDetail window's visible texts, in
    // reading order, once its first line names this action. The name itself is left out, so only
    // the detail remains.
    private unsafe string ReadDisplayedDetail(uint addonId, uint actionId, string actionText, out string diagnostic)
    {
        detailFragments.Clear();
        var manager = RaptureAtkUnitManager.Instance();
        // The ActionDetail window is looked up by name on every call, and must be ready, visible
        // and rooted before it is read.
        var detail = manager == null ? null : manager->GetAddonByName("ActionDetail");
        if (detail == null || !detail->IsReady || !detail->IsVisible || detail->RootNode == null)
        {
            diagnostic = "the ActionDetail window is not on screen";
            return string.Empty;
        }

        var nodes = detail->UldManager.NodeList;
        var total = detail->UldManager.NodeListCount;
        // The node list is walked only up to 1024 entries and skips any node hidden by itself or
        // an ancestor.
        for (var i = 0; nodes != null && i < total && i < 1024; i++)
        {
            var node = nodes[i];
            if (node == null || !NodeText.IsVisibleWithAncestors(node))
                continue;
            var text = node->GetAsAtkTextNode();
            if (text == null)
                continue;
            var value = NodeText.Read(text);
            if (value.Length > 0)
                detailFragments.Add(((nint)node, 0, node->ScreenX, node->ScreenY, value));
        }

        if (detailFragments.Count == 0)
        {
            diagnostic = "the ActionDetail window shows no text";
            return string.Empty;
        }

        // Rows top to bottom, then left to right, as the grid is ordered.
        detailFragments.Sort((left, right) =>
        {
            var rowOrder = MathF.Abs(left.Y - right.Y) < 0.5f ? 0 : left.Y.CompareTo(right.Y);
            return rowOrder == 0 ? left.X.CompareTo(right.X) : rowOrder;
        });

        // A detail still showing another action is not this action's detail.
        var named = detailFragments.FindIndex(fragment => fragment.Text == actionText);
        if (named < 0)
        {
            diagnostic = $"the ActionDetail window does not name action {actionId} (\"{actionText}\") for addon {addonId}";
            return string.Empty;
        }

        var parts = new List<string>(detailFragments.Count);
        for (var i = 0; i < detailFragments.Count; i++)
        {
            // The name's fragment and repeated texts are skipped; for example, fragments "Fire",
            // "Range 25y", "Range 25y", "Deals damage" give "Range 25y, Deals damage".
            if (i != named && !parts.Contains(detailFragments[i].Text))
                parts.Add(detailFragments[i].Text);
        }

        diagnostic = $"{parts.Count} detail lines read";
        return string.Join(", ", parts);
    }
}
