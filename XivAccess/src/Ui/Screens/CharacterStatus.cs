/*
 * Handles the character stats sheet. OwnsTextNode claims nine fixed text node ids. Refine acts
 * only for a Base component whose parent group sits directly under the window root. It counts that
 * group's visible Base components that have a non-empty name and ranks the focused one by screen
 * position. Position is set only for groups of one to five such members.
 */
using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens;

// The stats sheet. A fixed set of text nodes is claimed here, and the focused stat is
// numbered within its visible group.
internal sealed class CharacterStatus : IAddonHandler
{
    private readonly Journalist log;
    /// <summary>
    /// Reused for every name lookup in Refine.
    /// </summary>
    private readonly List<(uint NodeId, string Text)> scratch = new();

    public CharacterStatus(Journalist log)
    {
        this.log = log;
    }

    public string AddonName
    {
        get { return "CharacterStatus"; }
    }

    public bool OwnsTextNode(uint nodeId)
    {
        // Any other text node id is not claimed.
        return nodeId is 29 or 39 or 47 or 54 or 61 or 69 or 76 or 83 or 89;
    }

    // Counts the named, visible siblings of the focused stat and gives its place among them.
    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Addon == null || context.Widget == null
            || !Widget.TryResolve(context.Widget, out _, out ComponentType type)
            || type != ComponentType.Base)
        {
            return;
        }

        // Only groups directly under the root are numbered, so a stat nested deeper gets no
        // position.
        AtkResNode* group = context.Widget->ParentNode;
        if (group == null || group->ParentNode != context.Addon->RootNode)
        {
            return;
        }

        int total = 0;
        int position = 0;
        bool seen = false;
        for (AtkResNode* node = group->ChildNode; node != null; node = node->PrevSiblingNode)
        {
            // Unnamed or hidden siblings are left out of both the total and the rank.
            if (node->ParentNode != group || !NodeText.IsVisibleWithAncestors(node)
                || !Widget.TryResolve(node, out _, out ComponentType kind)
                || kind != ComponentType.Base || WidgetName.Of(node, node, scratch).Length == 0)
            {
                continue;
            }
            total++;
            if (node == context.Widget)
            {
                seen = true;
            }
            else if (node->ScreenY < context.Widget->ScreenY
                || Math.Abs(node->ScreenY - context.Widget->ScreenY) < 0.5f
                && node->ScreenX < context.Widget->ScreenX)
            {
                position++;
            }
        }
        // The focused widget must itself have been counted, so an unnamed focused stat gets no
        // position.
        if (total < 1 || total > 5 || !seen)
        {
            log.Invoke("    [character status] focused stat was not in a verified visible group");
            return;
        }
        // For example, if two counted stats lie above it, the focused stat in a group of four is
        // announced as 3 of 4.
        int row = position + 1;
        announcement.Position = AccessibilityText.Position(row, total);
        Journal.DebugTo(log, $"    [character status] stat {row} of {total} in the focused section");
    }
}
