namespace XivAccess.Ui.Screens;

/// <summary>
/// A page handler that adds nothing to announcements. Its window name is given at construction, so
/// one class serves any page passed in.
/// </summary>
internal sealed class ConfigCharacterPage : IAddonHandler
{
    public ConfigCharacterPage(string addonName) => this.AddonName = addonName;

    public string AddonName { get; }

    /// <summary>
    /// No generic window prose is read for this page.
    /// </summary>
    public bool HasGenericWindowProse => false;

    public void Refine(in FocusContext context, Announcement announcement)
    {
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
