namespace XivAccess.Ui.Screens;

/// <summary>
/// The system settings window.
/// </summary>
internal sealed class ConfigSystem : IAddonHandler
{
    /// <summary>
    /// A handler for ConfigSystem that adds nothing and turns off generic window prose.
    /// </summary>
    public string AddonName => "ConfigSystem";

    /// <summary>
    /// No generic window prose is read for this window.
    /// </summary>
    public bool HasGenericWindowProse => false;

    public void Refine(in FocusContext context, Announcement announcement)
    {
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
