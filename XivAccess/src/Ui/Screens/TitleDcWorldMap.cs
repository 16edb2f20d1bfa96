using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The title screen's data-centre map. Its data-centre buttons are pictures on a map, named only by
/// the text printed beside them, and grouped under the region each stands in. A button without text
/// of its own is named from its row, and the region is said once each time the cursor crosses into
/// another one.
/// </summary>
internal sealed class TitleDcWorldMap : IAddonHandler
{
    private readonly Journalist log;

    // The region last said. Empty until one has been said.
    private string lastRegion = string.Empty;

    private readonly HashSet<string> reported = new(StringComparer.Ordinal);

    internal TitleDcWorldMap(Journalist log)
    {
        this.log = log;
    }

    public string AddonName => "TitleDCWorldMap";

    /// <summary>
    /// The region headings are said by this handler, once per region, not by the generic scan.
    /// </summary>
    public unsafe bool HasGenericSectionHeading(AtkResNode* widget) => false;

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Widget == null || context.Addon == null)
        {
            return;
        }

        // A data centre drawn as a picture takes its name from the text printed beside it.
        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            string beside = Widget.RowLabel(context.Widget, out string? notes);

            if (beside.Length > 0)
            {
                announcement.Label = beside;
                announcement.Description ??= notes;
            }
            else
            {
                this.Once($"unnamed:{context.Widget->NodeId}", $"    [dc map] node {context.Widget->NodeId} has no text beside it");
            }
        }

        string region = AtkMenu.HeadingFor(context.Widget, context.Addon, this.log);

        // The region goes before the data centre, and only when it differs from the last one said
        // or the map is returned to.
        if (region.Length > 0 && !string.Equals(region, announcement.Label, StringComparison.Ordinal)
            && (!string.Equals(region, this.lastRegion, StringComparison.Ordinal) || context.ReturningToAddon))
        {
            announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText)
                ? region
                : announcement.WindowText + ". " + region;
        }

        this.lastRegion = region;
    }

    public void Forget()
    {
        this.lastRegion = string.Empty;
    }

    private void Once(string key, string line)
    {
        if (this.reported.Add(key))
        {
            this.log.Invoke(line);
        }
    }
}
