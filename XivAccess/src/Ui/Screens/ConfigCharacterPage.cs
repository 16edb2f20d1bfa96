namespace XivAccess.Ui.Screens;

/// <summary>
/// The game UI settings window's Character page, under whichever addon name it
/// is registered with.
///
/// Intentionally empty of behaviour: focused options are announced by the
/// generic path, and the page carries no window prose of its own.
/// </summary>
internal sealed class ConfigCharacterPage(string addonName) : IAddonHandler
{
    /// <summary>
    /// Supplied by the caller, so the same page can be registered under each addon name it may
    /// appear as.
    /// </summary>
    public string AddonName { get; } = addonName;

    /// <summary>
    /// False, so this page is given no generic window prose.
    /// </summary>
    public bool HasGenericWindowProse => false;

    public void Refine(in FocusContext context, Announcement announcement)
    {
    }
}
