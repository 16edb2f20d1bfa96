using System;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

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
}
