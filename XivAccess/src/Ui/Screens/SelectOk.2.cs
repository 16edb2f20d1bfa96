using System;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The one-button notice. Its prompt is spoken when it changes while the window stays open.
/// </summary>
internal sealed class SelectOk : IAddonHandler
{
    private nint window;
    private string prompt = string.Empty;

    /// <summary>
    /// Whether the prompt has changed and has not been spoken yet.
    /// </summary>
    private bool changed;

    public string AddonName => "SelectOk";

    // A new window only counts as a change when its prompt differs from the one before it.
    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        string text = Read(addon);
        // An empty or hidden prompt changes nothing, so the remembered prompt stays for
        // comparison.
        if (text.Length == 0)
        {
            return false;
        }

        if (this.window != (nint)addon)
        {
            // The first window ever seen has no earlier prompt, so it is not a change; its prompt
            // is left to the usual window reading.
            bool arrived = this.prompt.Length > 0 && !string.Equals(this.prompt, text, StringComparison.Ordinal);
            this.window = (nint)addon;
            this.prompt = text;
            this.changed = arrived;
            return arrived;
        }

        // Reassigning every call means a change not yet consumed by Refine is cleared if a later
        // poll finds the same prompt.
        this.changed = !string.Equals(this.prompt, text, StringComparison.Ordinal);
        if (this.changed)
        {
            this.prompt = text;
        }

        return this.changed;
    }

    private static unsafe string Read(AtkUnitBase* addon)
    {
        var ok = (AddonSelectOk*)addon;
        AtkTextNode* text = ok->PromptText;
        return (nint)text != 0 && text->AtkResNode.IsVisible() ? NodeText.Read(text) : string.Empty;
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if ((nint)context.Addon == 0)
        {
            return;
        }

        // A window not yet seen through WindowChanged is taken as it stands, with no pending
        // change.
        if (this.window != (nint)context.Addon)
        {
            this.window = (nint)context.Addon;
            this.prompt = Read(context.Addon);
            this.changed = false;
        }

        // A changed prompt replaces the announcement, unless focus itself moved.
        if (!context.FocusMoved && this.changed)
        {
            // Reset drops what focus would otherwise announce so that only the prompt is spoken.
            announcement.Reset();
            announcement.WindowText = this.prompt;
            this.changed = false;
        }
    }

    public void Forget()
    {
        this.window = 0;
        this.prompt = string.Empty;
        this.changed = false;
    }
}
