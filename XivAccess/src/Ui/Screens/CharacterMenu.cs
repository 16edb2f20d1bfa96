/*
 * Handles the Character window. HasGenericSectionHeading turns off generic section headings inside
 * group 10 under node 1. ReadyForSpeech holds speech back in two cases. For focus in pane 11 of
 * group 10, it waits until fixed pane text nodes are populated. For equipment slots 49–62 in group
 * 48, it waits until a slot name or tooltip exists. Refine then numbers the slot by screen order
 * among its navigable siblings. In developer mode it also logs a snapshot of fixed text nodes
 * whenever that snapshot changes, and Forget clears it.
 */
using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens;

// Character pane navigation. The equipment slots are a separate button node group inside
// the right pane, and a slot is numbered only when it sits in the installed layout.
internal sealed class CharacterMenu : IAddonHandler
{
    private readonly Journalist log;
    /// <summary>
    /// The last logged developer snapshot, so unchanged pane text is not logged again. Null makes
    /// the next snapshot log.
    /// </summary>
    private string? lastProfileSnapshot;
    /// <summary>
    /// Reused by ReadyForSpeech for every name lookup instead of allocating one per check.
    /// </summary>
    private readonly List<(uint NodeId, string Text)> nameScratch = new();

    public CharacterMenu(Journalist log)
    {
        this.log = log;
    }

    public string AddonName
    {
        get { return "Character"; }
    }

    public bool HasGenericWindowProse
    {
        get { return false; }
    }

    public unsafe bool HasGenericSectionHeading(AtkResNode* widget)
    {
        AtkResNode* current = widget;
        // The 32-level cap bounds the walk up the parents. A bar ancestor further up is not seen,
        // and the generic heading stays on.
        for (int depth = 0; current != null && depth < 32; depth++, current = current->ParentNode)
        {
            // Group 10 directly under node 1 is the page-title bar.
            if (current->NodeId == 10 && current->ParentNode != null && current->ParentNode->NodeId == 1)
            {
                return false;
            }
        }
        return true;
    }

    // The populated frame is the installed-layout readiness signal for the compound pane.
    public unsafe bool ReadyForSpeech(
        AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget, out string reason)
    {
        // reason stays empty on every true return.
        reason = string.Empty;
        if (addon == null || widget == null)
        {
            return true;
        }

        // The pane texts are required only when the widget's direct parent is pane 11 inside group
        // 10, and that group sits directly under the root.
        AtkResNode* pane = widget->ParentNode;
        if (pane != null
            && pane->NodeId == 11
            && pane->ParentNode != null
            && pane->ParentNode->NodeId == 10
            && pane->ParentNode->ParentNode == addon->RootNode)
        {
            // Each listed node must be a visible text node under its expected parent and must have
            // non-empty text. The first failure puts its id in reason.
            foreach ((uint Id, uint Parent) in RequiredPaneText)
            {
                AtkResNode* current = addon->GetNodeById(Id);
                if (current == null
                    || current->Type != NodeType.Text
                    || current->ParentNode == null
                    || current->ParentNode->NodeId != Parent
                    || !NodeText.IsVisibleWithAncestors(current)
                    || NodeText.Read((AtkTextNode*)current).Length == 0)
                {
                    reason = "Character pane text " + Id + " has not been populated";
                    return false;
                }
            }
        }

        // Finds the first ancestor whose parent is node 48. That ancestor is the slot-level child
        // whose id is then range-checked.
        AtkResNode* ancestor = widget;
        for (int depth = 0; ancestor != null && depth < 32; depth++, ancestor = ancestor->ParentNode)
        {
            AtkResNode* parent = ancestor->ParentNode;
            if (parent == null || parent->NodeId != 48)
            {
                continue;
            }

            // Only the equipment group in the installed layout waits for a slot name.
            if (parent->ParentNode == null
                || parent->ParentNode->NodeId != 10
                || parent->ParentNode->ParentNode != addon->RootNode
                || ancestor->NodeId < 49 || ancestor->NodeId > 62)
            {
                // A node-48 group outside the installed layout, or a child outside 49–62, does not
                // wait.
                return true;
            }
            // Any one of these is enough: a widget name, a displayed tooltip, or any tooltip.
            if (WidgetName.Of(widget, focusedNode, nameScratch).Length > 0
                || Tooltip.Displayed(focusedNode, widget, out string _).Length > 0
                || Tooltip.ForAny(focusedNode, widget, out string _).Length > 0)
            {
                return true;
            }

            // Slot names can arrive before the detached tooltip payload.
            reason = "Character equipment tooltip has not been displayed for the focused slot";
            return false;
        }
        return true;
    }

    // Numbers the focused equipment slot within its visible group.
    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Addon == null || context.Widget == null)
        {
            return;
        }
        // The snapshot is taken on every focus in the window, before and regardless of the slot
        // search.
        LogDirectText(context.Addon);
        AtkResNode* current = context.Widget;
        for (int depth = 0; current != null && depth < 32; depth++, current = current->ParentNode)
        {
            AtkResNode* parent = current->ParentNode;
            if (parent == null || parent->NodeId != 48)
            {
                continue;
            }
            // This is the same ancestry test as ReadyForSpeech. A mismatch logs and returns
            // without setting Position.
            if (parent->ParentNode == null
                || parent->ParentNode->NodeId != 10
                || parent->ParentNode->ParentNode != context.Addon->RootNode
                || current->NodeId < 49 || current->NodeId > 62)
            {
                log.Invoke("    [character] equipment section ancestry does not match the installed layout");
                return;
            }
            // For example, with 12 slots counted and 4 of them above or to the left on the same
            // row, Position becomes 5 of 12.
            if (TryEquipmentPosition(parent, current, out int slotIndex, out int sectionCount))
            {
                announcement.Position = AccessibilityText.Position(slotIndex, sectionCount);
                Journal.DebugTo(log, $"    [character] equipment slot {slotIndex} of {sectionCount}");
            }
            else
            {
                log.Invoke("    [character] focused slot was not in the visible equipment group");
            }
            // Only the first node-48 ancestor is considered, whether or not a position was found.
            return;
        }
    }

    public void Forget()
    {
        lastProfileSnapshot = null;
    }

    private unsafe void LogDirectText(AtkUnitBase* addon)
    {
        if (!Journal.Developer)
        {
            // Clearing the snapshot here means the first snapshot after developer mode turns on is
            // always logged.
            lastProfileSnapshot = null;
            return;
        }
        // Each pair is a node id and its required parent id. A node that fails any check is left
        // out of the snapshot silently.
        var ids = new[] { (2u, 1u), (8u, 1u), (15u, 11u), (16u, 11u), (17u, 11u), (64u, 63u), (65u, 63u), (66u, 63u), (71u, 10u), (80u, 79u) };
        var parts = new List<string>(ids.Length);
        foreach ((uint id, uint parent) in ids)
        {
            AtkResNode* node = addon->GetNodeById(id);
            if (node == null
                || node->Type != NodeType.Text
                || node->ParentNode == null
                || node->ParentNode->NodeId != parent
                || !NodeText.IsVisibleWithAncestors(node))
            {
                continue;
            }
            string text = NodeText.Read((AtkTextNode*)node);
            if (text.Length > 0)
            {
                parts.Add(id + "=" + text);
            }
        }
        // Parts are joined as id=text pairs. An empty snapshot is still compared and logged as
        // "none".
        string snapshot = string.Join("; ", parts);
        if (snapshot == lastProfileSnapshot)
        {
            return;
        }
        lastProfileSnapshot = snapshot;
        Journal.DebugTo(log, $"    [character] direct visible text: {(snapshot.Length == 0 ? "none" : snapshot)}");
    }

    /// <summary>
    /// Pairs of text node id and parent id that must show text before focus in pane 11 is spoken.
    /// </summary>
    private static readonly (uint Id, uint ParentId)[] RequiredPaneText =
    {
        (17, 11),
        (64, 63),
        (65, 63),
    };

    // Count only visible real slots in page order; a slot outside the group yields no count.
    private static unsafe bool TryEquipmentPosition(AtkResNode* section, AtkResNode* slot, out int index, out int count)
    {
        index = 0;
        count = 0;
        int ahead = 0;
        bool found = false;
        // The walk follows PrevSiblingNode from ChildNode. The order does not matter, because the
        // index comes from screen positions.
        for (AtkResNode* node = section->ChildNode; node != null; node = node->PrevSiblingNode)
        {
            AtkComponentBase* component;
            ComponentType type;
            // A child counts only if it meets all of these: it is a direct child with id 49–62, it
            // is visible, it resolves to a Base or DragDrop component, and its cursor navigation
            // index is neither 0 nor 255.
            if (node->ParentNode != section
                || node->NodeId < 49 || node->NodeId > 62
                || !NodeText.IsVisibleWithAncestors(node)
                || !Widget.TryResolve(node, out component, out type)
                || type != ComponentType.Base && type != ComponentType.DragDrop
                || component->CursorNavigationInfo.Index == 0 || component->CursorNavigationInfo.Index == 255)
            {
                continue;
            }

            count++;
            if (node == slot)
            {
                found = true;
            }
            else if (node->ScreenY < slot->ScreenY
                || Math.Abs(node->ScreenY - slot->ScreenY) < 0.5f && node->ScreenX < slot->ScreenX)
            {
                ahead++;
            }
        }
        // More than 14 counted children, the size of the id range 49–62, gives no position.
        if (!found || count == 0 || count > 14)
        {
            return false;
        }
        index = ahead + 1;
        return index <= count;
    }
}
