/*
 * Speaks a two-button confirmation's prompt through a ScreenPanel that remembers the last window
 * and text. WindowChanged reports a change only for the same window showing new non-empty text.
 * Refine then asks the panel for the new part: the whole prompt on arrival, or only the sentences
 * after an unchanged opening.
 */
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The two-button confirmation. Its prompt is read from the window's context text and spoken when the window
/// arrives or the prompt changes.
/// </summary>
internal sealed class SelectYesno : IAddonHandler
{
    private readonly ScreenPanel prose;
    private readonly List<(uint Id, string Text)> fragments = [];

    internal SelectYesno(Journalist log) => this.prose = new ScreenPanel("SelectYesno", log);

    public string AddonName => "SelectYesno";

    public bool HasGenericWindowProse => false;

    public unsafe bool WindowChanged(AtkUnitBase* addon) =>
        (nint)addon != 0 && this.prose.Changed((nint)addon, this.Read(addon));

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if ((nint)context.Addon == 0)
        {
            return;
        }

        // Fresh also records this window and text, so later WindowChanged calls compare against
        // what was spoken here.
        string? said = this.prose.Fresh((nint)context.Addon, this.Read(context.Addon));
        if (said == null)
        {
            return;
        }

        // With focus unmoved, the announcement is reset so the prompt stands alone; after a focus
        // move the rest is kept.
        if (!context.FocusMoved)
        {
            announcement.Reset();
        }

        announcement.WindowText = said;
    }

    public void Forget() => this.prose.Forget();

    private unsafe string Read(AtkUnitBase* addon)
    {
        return NodeText.CollectContext(addon, this.fragments);
    }
}
