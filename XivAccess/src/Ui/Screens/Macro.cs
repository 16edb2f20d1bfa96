namespace XivAccess.Ui.Screens;

using FFXIVClientStructs.FFXIV.Component.GUI;

/// <summary>
/// The macro window: moving onto a macro slot names the section whose tab is checked, when it
/// differs from the last one named or the window is returned to.
/// </summary>
internal sealed unsafe class Macro : IAddonHandler {
    public string AddonName => "Macro";
    public bool HasGenericWindowProse => false;
    readonly List<(uint Id, string Text)> fragments = [];
    string lastSection = string.Empty;

    public void Refine(in FocusContext context, Announcement announcement) {
        // Only a move onto a drag-drop slot names the section.
        if (!Widget.TryResolve(context.Widget, out _, out var type) || type != ComponentType.DragDrop) return;
        var section = ReadSection(context.Addon);
        if (section.Length == 0) return;
        // The section is remembered even when it is not spoken, and it is repeated when focus
        // comes back to the window.
        if (section != this.lastSection || context.ReturningToAddon) announcement.WindowText = section;
        this.lastSection = section;
    }

    public void Forget() => this.lastSection = string.Empty;

    // The text of the one checked tab button; nothing when neither or both are checked.
    string ReadSection(AtkUnitBase* addon) {
        if (addon is null) return string.Empty;
        var section = string.Empty;
        foreach (var id in new[] { 2u, 3u }) {
            // Both tab buttons must resolve as radio buttons, or no section is named.
            if (!Widget.TryResolve(addon->GetNodeById(id), out var button, out var type) || type != ComponentType.RadioButton)
                return string.Empty;
            var radioButton = (AtkComponentButton*)button;
            if (!radioButton->IsChecked) continue;
            // A second checked tab yields nothing. So does a label that is not the button's text
            // node 2.
            if (section.Length > 0 || radioButton->ButtonTextNode is null
                || radioButton->ButtonTextNode != button->GetTextNodeById(2)) return string.Empty;
            section = NodeText.CollectFrom((AtkResNode*)radioButton->ButtonTextNode, this.fragments);
        }
        return section;
    }
}
