using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The macro window. When focus is on a macro slot, the label of the selected tab is spoken whenever the
/// selected tab changes or focus returns to the window.
/// </summary>
internal sealed class Macro : IAddonHandler
{
    private readonly List<(uint Id, string Text)> fragments = [];
    private string lastSection = string.Empty;

    public string AddonName => "Macro";

    public bool HasGenericWindowProse => false;

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // Only a macro slot, a drag-drop component, triggers the tab announcement.
        if (!Widget.TryResolve(context.Widget, out AtkComponentBase* component, out ComponentType type)
            || type != ComponentType.DragDrop)
        {
            return;
        }

        string section = this.ReadSection(context.Addon);
        if (section.Length == 0)
        {
            return;
        }

        // Returning to the window repeats the tab even when it is unchanged, so the player hears
        // where they are again.
        if (section != this.lastSection || context.ReturningToAddon)
        {
            announcement.WindowText = section;
        }

        // An empty or unclear selection returns earlier and leaves the last tab in place, so a
        // brief unreadable state does not cause a repeat.
        this.lastSection = section;
    }

    public void Forget() => this.lastSection = string.Empty;

    /// <summary>
    /// The label of the one checked tab among the two radio buttons, or nothing when a tab cannot be resolved
    /// or the selection is not clear.
    /// </summary>
    private unsafe string ReadSection(AtkUnitBase* addon)
    {
        if ((nint)addon == 0)
        {
            return string.Empty;
        }

        string found = string.Empty;
        // Nodes 2 and 3 are the two tab radio buttons; if either does not resolve, nothing is
        // spoken.
        foreach (uint id in new uint[] { 2, 3 })
        {
            if (!Widget.TryResolve(addon->GetNodeById(id), out AtkComponentBase* button, out ComponentType type)
                || type != ComponentType.RadioButton)
            {
                return string.Empty;
            }

            var check = (AtkComponentButton*)button;
            if (!check->IsChecked)
            {
                continue;
            }

            // Only one tab may be checked, and its label must be the button's own text node.
            if (found.Length > 0
                || (nint)check->ButtonTextNode == 0
                || (nint)check->ButtonTextNode != (nint)button->GetTextNodeById(2))
            {
                return string.Empty;
            }

            found = NodeText.CollectFrom((AtkResNode*)check->ButtonTextNode, this.fragments);
        }

        return found;
    }
}
