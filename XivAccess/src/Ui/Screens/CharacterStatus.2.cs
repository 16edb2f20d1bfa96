using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// _CharacterStatus exposes five visible identical rows per category (thirty
    /// rows overall). Count the target category's visible text-node widgets so a
    /// production caller learns both its row and its verified size.
    /// </summary>
    internal sealed class CharacterStatus : IAddonHandler
    {
        private readonly Journalist log;
        private readonly List<(uint NodeId, string Key)> scratch = new();

        /// <summary>
        /// Never null after construction; every diagnostic line from this handler goes through it.
        /// </summary>
        public CharacterStatus(Journalist log) => this.log = log;

        public string AddonName => "CharacterStatus";

        /// <summary>
        /// Claims only these nine text nodes for this handler; all other ids are left to generic
        /// handling.
        /// </summary>
        public bool OwnsTextNode(uint nodeId)
        {
            // These are the seven real category-widget text nodes plus the two
            // heading labels.
            return nodeId is 29 or 39 or 47 or 54 or 61 or 69 or 76 or 83 or 89;
        }

        public unsafe void Refine(in FocusContext context, Announcement announcement)
        {
            if (context.Addon == null || context.Widget == null) return;
            if (!Widget.TryResolve(context.Widget, out _, out var type) || type != ComponentType.Base)
                return;

            // The visible text node is parent to its button; per-button siblings
            // are the grader icons and tooltip hosts.
            var group = context.Widget->ParentNode;
            // Only a group directly under the root is a category; deeper nesting is ignored.
            if (group == null || group->ParentNode != context.Addon->RootNode) return;

            var total = 0;
            var before = 0;
            var focusedFound = false;
            for (var sibling = group->ChildNode; sibling != null; sibling = sibling->PrevSiblingNode)
            {
                // Unnamed Base widgets are skipped, so icons and tooltip hosts in the group do not
                // inflate the count.
                if (sibling->ParentNode != group ||
                    !NodeText.IsVisibleWithAncestors(sibling) ||
                    !Widget.TryResolve(sibling, out _, out var siblingType) ||
                    siblingType != ComponentType.Base ||
                    WidgetName.Of(sibling, sibling, scratch).Length == 0)
                    continue;

                total++;
                if (sibling == context.Widget)
                {
                    focusedFound = true;
                }
                else if (sibling->ScreenY < context.Widget->ScreenY ||
                         (Math.Abs(sibling->ScreenY - context.Widget->ScreenY) < 0.5f &&
                          sibling->ScreenX < context.Widget->ScreenX))
                {
                    before++;
                }
            }

            // A group of more than five rows is not a single category, so no position is spoken
            // for it.
            if (total is < 1 or > 5 || !focusedFound)
            {
                log.Invoke("    [character status] focused stat was not in a verified visible group");
                return;
            }

            var index = before + 1;
            announcement.Position = AccessibilityText.Position(index, total);
            log.Invoke($"    [character status] stat {index} of {total} in the focused section");
        }
    }
}
