using System;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.PluginUi;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Holds an occupied gear slot until the game's tooltip has been displayed.
/// </summary>
internal sealed partial class ArmouryBoard : IAddonHandler
{
    public string AddonName => "ArmouryBoard";

    private readonly Action<string> log;
    private string lastSection = string.Empty;
    private string lastTooltip = string.Empty;

    public ArmouryBoard(Action<string> log)
    {
        this.log = log;
    }

    public unsafe bool ReadyForSpeech(
        AtkUnitBase* addon,
        AtkResNode* focusedNode,
        AtkResNode* widget,
        out string reason)
    {
        reason = string.Empty;
        // Anything other than a drag-and-drop slot is spoken right away.
        if (addon == null || widget == null || !Widget.TryResolve(widget, out _, out var type) || type != ComponentType.DragDrop)
            return true;

        var board = (AddonArmouryBoard*)addon;
        if (board->CategoryLabelNode == null || !NodeText.IsVisibleWithAncestors(&board->CategoryLabelNode->AtkResNode) || NodeText.Read(board->CategoryLabelNode).Length == 0)
        {
            reason = "Armoury Chest category label has not been populated";
            return false;
        }

        // An empty slot has no content icon, so it does not wait for a tooltip. An occupied slot
        // waits until its tooltip text is shown.
        if (IconPicture.ContentIcons(widget).Count > 0 && Tooltip.Displayed(focusedNode, widget, out _).Length == 0)
        {
            reason = "Armoury Chest occupied slot tooltip has not been displayed";
            return false;
        }

        return true;
    }

    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        if (addon == null)
            return false;

        var board = (AddonArmouryBoard*)addon;
        var section = board->CategoryLabelNode != null && NodeText.IsVisibleWithAncestors(&board->CategoryLabelNode->AtkResNode)
            ? NodeText.Read(board->CategoryLabelNode)
            : string.Empty;
        // A change in the category label, including its becoming hidden, counts as a window
        // change.
        if (section != lastSection)
            return true;

        if (addon->FocusNode == null)
            return false;

        var currentTarget = NodeText.ResolveFocusTarget(addon->FocusNode, addon);
        // A change in the tooltip for the focused target, including its appearing for the first
        // time, asks for speech to be considered again.
        return Tooltip.Displayed(addon->FocusNode, currentTarget, out _) != lastTooltip;
    }

    public void Forget()
    {
        lastSection = string.Empty;
        lastTooltip = string.Empty;
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => Refine(in context, announcement);

    /// <summary>
    /// Says the category when it changes, and names an occupied slot by the tooltip the game displays
    /// for it. What was read is kept, so <see cref="WindowChanged"/> can tell when either moves on.
    /// </summary>
    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Addon == null)
            return;

        var board = (AddonArmouryBoard*)context.Addon;
        var section = board->CategoryLabelNode != null && NodeText.IsVisibleWithAncestors(&board->CategoryLabelNode->AtkResNode)
            ? NodeText.Read(board->CategoryLabelNode)
            : string.Empty;
        // The category is said before the slot, once each time it changes.
        if (section.Length > 0 && section != lastSection)
        {
            announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText)
                ? section
                : announcement.WindowText + ". " + section;
            log($"[ArmouryBoard] category {section}");
        }

        lastSection = section;
        lastTooltip = Tooltip.Displayed(context.FocusedNode, context.Widget, out _);
        if (context.Widget == null || !Widget.TryResolve(context.Widget, out _, out var type) || type != ComponentType.DragDrop)
            return;

        if (IconPicture.ContentIcons(context.Widget).Count == 0)
        {
            // An empty slot draws no content icon and has no tooltip to be named by.
            if (string.IsNullOrWhiteSpace(announcement.Label))
                announcement.Label = AccessibilityText.ItemSlot;
            return;
        }

        // An occupied slot is the item the tooltip names; the tooltip already stands as the
        // description, so it moves to the label rather than being said twice.
        if (string.IsNullOrWhiteSpace(announcement.Label) && lastTooltip.Length > 0)
        {
            announcement.Label = lastTooltip;
            if (announcement.Description == lastTooltip)
                announcement.Description = null;
        }
    }
}
