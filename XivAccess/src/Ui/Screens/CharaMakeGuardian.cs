using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;

namespace XivAccess.Ui.Screens;

// Deities are picture-only content controls. Once a game icon has been identified,
// the game's own description for it is added.
internal sealed class CharaMakeGuardian : IAddonHandler
{
    private readonly Journalist log;

    public CharaMakeGuardian(Journalist log)
    {
        this.log = log;
    }

    public string AddonName
    {
        get { return "_CharaMakeGuardian"; }
    }

    // Adds the first icon description found, unless a description is already present.
    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // An announcement with no label gets nothing added.
        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            return;
        }

        foreach (IconPicture.Found icon in IconPicture.ContentIcons(context.Widget, null))
        {
            string? name = WidgetName.GameNames.DescriptionFor(icon.IconId);
            if (name != null)
            {
                // An existing description is kept. The search still stops at the first icon that
                // has a description.
                if (string.IsNullOrWhiteSpace(announcement.Description))
                {
                    announcement.Description = name;
                }
                Journal.DebugTo(log, $"    [deity] icon {icon.IconId} has the game's own description, {name.Length} characters");
                return;
            }
        }
    }
}
