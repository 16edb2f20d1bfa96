namespace XivAccess.Ui.Screens;

using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

/// <summary>
/// A dialog with a prompt and a single OK. A change to its prompt while it is open is spoken.
/// </summary>
internal sealed unsafe class SelectOk : IAddonHandler {
    nint window;
    string prompt = string.Empty;
    bool changed;

    public string AddonName => "SelectOk";

    public bool WindowChanged(AtkUnitBase* addon) {
        var text = Read(addon);
        if (text.Length == 0) return false;
        // A dialog that replaces another one is only treated as changed when its prompt differs
        // from the one held.
        if (this.window != (nint)addon) {
            // A new window counts as a change only when a prompt was already held and it differs.
            var arrived = this.prompt.Length > 0 && !string.Equals(this.prompt, text, StringComparison.Ordinal);
            this.window = (nint)addon;
            this.prompt = text;
            this.changed = arrived;
            return arrived;
        }
        // Within the same dialog, any difference from the held prompt is a change, and that prompt
        // becomes the new one held.
        this.changed = !string.Equals(this.prompt, text, StringComparison.Ordinal);
        if (this.changed) this.prompt = text;
        return this.changed;
    }

    public void Refine(in FocusContext context, Announcement announcement) {
        if (context.Addon is null) return;
        // A dialog first seen here, rather than through WindowChanged, takes its prompt as the
        // baseline, with no change pending.
        if (this.window != (nint)context.Addon) {
            this.window = (nint)context.Addon;
            this.prompt = Read(context.Addon);
            this.changed = false;
        }
        // A changed prompt replaces the announcement when the focus itself stayed put.
        if (!context.FocusMoved && this.changed) {
            announcement.Reset();
            announcement.WindowText = this.prompt;
            this.changed = false;
        }
    }

    public void Forget() {
        this.window = 0;
        this.prompt = string.Empty;
        this.changed = false;
    }

    static string Read(AtkUnitBase* addon) {
        var prompt = ((AddonSelectOk*)addon)->PromptText;
        return prompt is null || !prompt->AtkResNode.IsVisible()
            ? string.Empty : NodeText.Read(prompt);
    }
}
