namespace XivAccess.Ui.Screens;

using FFXIVClientStructs.FFXIV.Component.GUI;

/// <summary>
/// A Yes/No dialog with its own sentence. Its text is read from its nodes and spoken when the
/// dialog arrives or the text changes.
/// </summary>
internal sealed unsafe class SelectYesno : IAddonHandler {
    public string AddonName => "SelectYesno";
    public bool HasGenericWindowProse => false;
    readonly ScreenPanel prose;
    readonly List<(uint Id, string Text)> fragments = [];

    internal SelectYesno(Journalist log) => this.prose = new ScreenPanel("SelectYesno", log);

    /// <summary>
    /// Changed is false for a dialog the panel does not yet own, so an arrival is left to Refine.
    /// </summary>
    public bool WindowChanged(AtkUnitBase* addon) => addon is not null && this.prose.Changed((nint)addon, Read(addon));

    public void Refine(in FocusContext context, Announcement announcement) {
        if (context.Addon is null) return;
        // The panel decides whether this is an arrival or a change, and returns null when nothing
        // is new.
        var fresh = this.prose.Fresh((nint)context.Addon, Read(context.Addon));
        if (fresh is null) return;
        // When the focus moved too, the text goes along with the cursor's announcement; otherwise it replaces it.
        if (!context.FocusMoved) announcement.Reset();
        announcement.WindowText = fresh;
    }

    public void Forget() => this.prose.Forget();

    // Every text of the dialog, gathered in tree order.
    string Read(AtkUnitBase* addon) => NodeText.CollectContext(addon, this.fragments);
}
