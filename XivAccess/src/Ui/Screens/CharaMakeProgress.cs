using FFXIVClientStructs.FFXIV.Component.GUI;

// Character creation's saving and registration progress window.
namespace XivAccess.Ui.Screens;

internal sealed class CharaMakeProgress : IAddonHandler
{
    public string AddonName
    {
        get { return "_CharaMakeProgress"; }
    }

    // Ticks to let the window settle before its first text is spoken.
    public int SettleTicks
    {
        get { return 20; }
    }

    /// <summary>
    /// Nothing is changed here. The handler supplies only the addon name and the settle delay.
    /// </summary>
    public void Refine(in FocusContext context, Announcement announcement)
    {
    }
}
