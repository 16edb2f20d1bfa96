namespace XivAccess.Ui.Screens;

/// <summary>
/// The game UI settings window. Intentionally empty of behaviour: focused
/// options are already announced by the generic focus path, and the window
/// carries no window prose of its own. A registration so a future behaviour
/// has a place to live.
/// </summary>
internal sealed class ConfigSystem : IAddonHandler
{
    public string AddonName => "ConfigSystem";

    /// <summary>
    /// False, so this window is given no generic window prose.
    /// </summary>
    public bool HasGenericWindowProse => false;

    /// <summary>
    /// Left empty so the announcement stays exactly as the generic focus path built it.
    /// </summary>
    public void Refine(in FocusContext context, Announcement announcement)
    {
    }
}
