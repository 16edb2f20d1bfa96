using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

// The appearance editor's help window, a dedicated addon read as a whole while it is open.
namespace XivAccess.Ui.Screens;

internal static class CharaMakeHelp
{
    private const string AddonName = "_CharaMakeHelp";

    /// <summary>
    /// Returns null unless the manager exists and the window is both ready and visible.
    /// </summary>
    public static unsafe AtkUnitBase* Window()
    {
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        if (manager == null)
        {
            return null;
        }
        AtkUnitBase* panel = manager->GetAddonByName(AddonName);
        if (panel == null || !panel->IsReady || !panel->IsVisible)
        {
            return null;
        }
        return panel;
    }

    // All of the window's text, or nothing when it cannot be read.
    public static unsafe string Read(AtkUnitBase* panel, List<(uint NodeId, string Text)> scratch)
    {
        // A missing window reads as empty text.
        if (panel == null)
        {
            return string.Empty;
        }
        // A failure while reading the nodes becomes empty text instead of an exception.
        try
        {
            return NodeText.CollectContext(panel, scratch, null);
        }
        catch
        {
            return string.Empty;
        }
    }
}
