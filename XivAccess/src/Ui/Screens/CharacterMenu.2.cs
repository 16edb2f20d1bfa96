using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// The installed UI separates character identity from the gear tabs, and
    /// labels each equipment slot beside its own item. A bare item count therefore
    /// improves on the generic sibling position: it says both the item and its
    /// place in the visible group.
    /// </summary>
    internal sealed class CharacterMenu : IAddonHandler
    {
        /// <summary>
        /// Never null after construction; every diagnostic line from this handler goes through it.
        /// </summary>
        private readonly Journalist log;
        /// <summary>
        /// Last logged profile text, so the same header is logged once rather than on every focus
        /// pass. Null means nothing logged yet, so even an empty snapshot is logged after Forget.
        /// </summary>
        private string? lastProfileSnapshot;
        /// <summary>
        /// Reused buffer for WidgetName.Of so repeated readiness checks do not allocate a fresh
        /// list.
        /// </summary>
        private readonly List<(uint NodeId, string Key)> nameScratch = new();

        // Installed layout: pane text nodes 17, 64 and 65. Requiring
        // the complete profile prevents a focused tab from speaking over a stale
        // half-populated header.
        private static readonly (uint Node, uint ExpectedParent)[] RequiredPaneText =
        {
            (17, 11), (64, 63), (65, 63),
        };

        public CharacterMenu(Journalist log)
        {
            this.log = log;
        }

        public string AddonName => "Character";
        public bool HasGenericWindowProse => false;

        public unsafe bool HasGenericSectionHeading(AtkResNode* widget)
        {
            // Ancestor walks stop after 32 levels so a cyclic or corrupt parent chain cannot loop
            // forever.
            var depth = 0;
            for (var node = widget; node != null && depth < 32; node = node->ParentNode, depth++)
            {
                // The five AtkCounterNodes in the pane header have no text
                // payload. Unlike section tab buttons, they are not command
                // headings and must remain available to the manager's normal
                // child-position enrichment.
                if (node->NodeId == 10 &&
                    node->ParentNode != null &&
                    node->ParentNode->NodeId == 1)
                {
                    // Returning false lets the manager add its usual sibling position for the
                    // header counters.
                    return false;
                }
            }

            // Any other focus on this addon is treated as having its own section heading.
            return true;
        }

        public unsafe bool ReadyForSpeech(AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget, out string reason)
        {
            reason = string.Empty;
            // Missing pointers never block speech; Refine also returns early on them.
            if (addon == null || widget == null) return true;

            var group = widget->ParentNode;
            // Only focus inside group 11 under 10 under the root waits for the full profile
            // header; other tabs are not gated on it.
            if (group != null && group->NodeId == 11 &&
                group->ParentNode != null && group->ParentNode->NodeId == 10 &&
                group->ParentNode->ParentNode == addon->RootNode)
            {
                foreach (var (nodeId, expectedParent) in RequiredPaneText)
                {
                    var node = addon->GetNodeById(nodeId);
                    // Each required node must be text, under its expected parent, visible and
                    // non-empty; one failure holds back all speech.
                    if (node == null ||
                        node->Type != NodeType.Text ||
                        node->ParentNode == null ||
                        node->ParentNode->NodeId != expectedParent ||
                        !NodeText.IsVisibleWithAncestors(node) ||
                        NodeText.Read((AtkTextNode*)node).Length == 0)
                    {
                        reason = $"Character pane text {nodeId} has not been populated";
                        return false;
                    }
                }
            }

            var depth = 0;
            for (var node = widget; node != null && depth < 32; node = node->ParentNode, depth++)
            {
                var parent = node->ParentNode;
                // Only a node whose direct parent is 48 can be an equipment slot; everything else
                // keeps climbing.
                if (parent == null || parent->NodeId != 48) continue;
                if (parent->ParentNode == null ||
                    parent->ParentNode->NodeId != 10 ||
                    parent->ParentNode->ParentNode != addon->RootNode ||
                    node->NodeId is < 49 or > 62)
                {
                    // Gear inlay swaps also use 48:49; outside the exact visible
                    // equipment container they are window/effect notifications.
                    return true;
                }

                // A slot is ready once it has a name or either form of tooltip; an empty slot with
                // none waits.
                var label = WidgetName.Of(widget, focusedNode, nameScratch);
                if (label.Length > 0 ||
                    Tooltip.Displayed(focusedNode, widget, out _).Length > 0 ||
                    Tooltip.ForAny(focusedNode, widget, out _).Length > 0)
                {
                    return true;
                }

                reason = "Character equipment tooltip has not been displayed for the focused slot";
                return false;
            }

            // Focus outside the equipment container is never held back here.
            return true;
        }

        public unsafe void Refine(in FocusContext context, Announcement announcement)
        {
            if (context.Addon == null || context.Widget == null) return;
            // Logged before the equipment check, so the profile is recorded even when the focus is
            // not a slot.
            LogDirectText(context.Addon);

            var depth = 0;
            for (var node = context.Widget; node != null && depth < 32; node = node->ParentNode, depth++)
            {
                var section = node->ParentNode;
                if (section == null || section->NodeId != 48) continue;

                if (section->ParentNode == null ||
                    section->ParentNode->NodeId != 10 ||
                    section->ParentNode->ParentNode != context.Addon->RootNode ||
                    node->NodeId is < 49 or > 62)
                {
                    // Stops at the first 48 ancestor rather than searching higher for another
                    // match.
                    log.Invoke("    [character] equipment section ancestry does not match the installed layout");
                    return;
                }

                if (TryEquipmentPosition(section, node, out var index, out var count))
                {
                    announcement.Position = AccessibilityText.Position(index, count);
                    log.Invoke($"    [character] equipment slot {index} of {count}");
                }
                else
                {
                    log.Invoke("    [character] focused slot was not in the visible equipment group");
                }
                // Only the nearest 48 ancestor is considered, whether or not the position was
                // found.
                return;
            }
        }

        /// <summary>
        /// Clearing the snapshot makes the next visit log the profile again.
        /// </summary>
        public void Forget() => lastProfileSnapshot = null;

        private unsafe void LogDirectText(AtkUnitBase* addon)
        {
            (uint Node, uint ExpectedParent)[] expected =
            {
                (2, 1),   // name
                (8, 1),   // nickname/title
                (15, 11), (16, 11), (17, 11), // world, levels
                (64, 63), (65, 63), (66, 63), // HP/MP/TP
                (71, 10), // class/job name
                (80, 79), // grand company
            };

            // Entries keep the order of the expected table, so equal screens give equal snapshots
            // and are deduplicated.
            var values = new List<string>(expected.Length);
            foreach (var (nodeId, expectedParent) in expected)
            {
                var node = addon->GetNodeById(nodeId);
                // GetNodeById is not type-safe: on this addon, 65 is co-owned by
                // the HP slider and 80 by the minimap gamepad container. Accept
                // direct text only where the installed parent and node type agree.
                if (node == null || node->Type != NodeType.Text ||
                    node->ParentNode == null || node->ParentNode->NodeId != expectedParent)
                    continue;
                if (!NodeText.IsVisibleWithAncestors(node))
                    continue;
                var text = NodeText.Read((AtkTextNode*)node);
                if (text.Length > 0) values.Add($"{nodeId}={text}");
            }

            var snapshot = string.Join("; ", values);
            // Plain string equality; a change in any single value logs the whole snapshot again.
            if (snapshot == lastProfileSnapshot) return;
            lastProfileSnapshot = snapshot;
            log.Invoke("    [character] direct visible text: " + (snapshot.Length == 0 ? "none" : snapshot));
        }

        /// <summary>
        /// Ranks the slot by reading order among counted slots: rows top to bottom, then left to
        /// right within a row. For example, with 12 counted slots and 4 above or to the left, the
        /// slot is 5 of 12.
        /// </summary>
        private static unsafe bool TryEquipmentPosition(
            AtkResNode* section, AtkResNode* slot, out int index, out int count)
        {
            // Outputs are zero whenever false is returned.
            index = count = 0;
            var before = 0;
            var target = false;

            // The SevenSegmentDisplay item level is also inside 48 but outside
            // the 49..62 inventory-id slot range, so it is correctly excluded.
            for (var child = section->ChildNode; child != null; child = child->PrevSiblingNode)
            {
                if (child->ParentNode != section ||
                    child->NodeId is < 49 or > 62 ||
                    !NodeText.IsVisibleWithAncestors(child) ||
                    !Widget.TryResolve(child, out var component, out var type) ||
                    (type != ComponentType.Base && type != ComponentType.DragDrop))
                    continue;

                var info = component->CursorNavigationInfo;
                // Cursor index 0 and 255 mark slots outside cursor navigation, so they are neither
                // counted nor ranked.
                if (info.Index is 0 or byte.MaxValue) continue;
                count++;
                // Slots within half a pixel vertically count as one row, so small layout offsets
                // do not reorder them.
                if (child == slot) target = true;
                else if (child->ScreenY < slot->ScreenY ||
                         (Math.Abs(child->ScreenY - slot->ScreenY) < 0.5f && child->ScreenX < slot->ScreenX))
                    before++;
            }

            // More than 14 exceeds the 49..62 id range, so such a count is rejected. An
            // unfocusable target is also refused because it was never counted.
            if (!target || count == 0 || count > 14) return false;
            index = before + 1;
            return index <= count;
        }
    }
}
