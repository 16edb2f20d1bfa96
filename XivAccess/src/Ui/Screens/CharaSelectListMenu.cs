using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The character-select screen's top bar: the title, world, region, data centre,
/// character count and subscription details the screen prints, read as one
/// paragraph whenever any of them changes.
/// </summary>
internal sealed partial class CharaSelectListMenu : IAddonHandler
{
    // The cog button beside the tabs.
    private const uint CogNodeId = 6;

    private readonly Journalist log;
    private readonly ScreenPanel panel;
    private readonly List<(uint NodeId, string Text)> scratch = new();
    private readonly HashSet<string> reported = new(StringComparer.Ordinal);

    internal CharaSelectListMenu(Journalist log)
    {
        this.log = log;
        this.panel = new ScreenPanel("character selection", log);
    }

    public string AddonName => "_CharaSelectListMenu";

    /// <summary>
    /// True when the screen's printed details differ from the last time they
    /// were said: they are redrawn with nothing for the caster to have focused.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon) =>
        addon != null && this.panel.Changed((nint)addon, this.Snapshot());

    public void Forget()
    {
        this.panel.Forget();
        // Cleared so each once-only line may be logged again after the screen is forgotten.
        this.reported.Clear();
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // Runs before the null check, so the cog is handled even when the window cannot be read.
        this.NameTheCog(context.Widget, announcement);

        if (context.Addon == null)
        {
            return;
        }

        // Watched before the snapshot, so the panel knows which window the snapshot belongs to.
        this.panel.Watch((nint)context.Addon);

        string list = this.Snapshot();

        if (list.Length == 0)
        {
            this.Once("empty", "    [charaselect] none of the screen's own text could be read");

            return;
        }

        announcement.ScreenProse = this.panel.Fresh((nint)context.Addon, list, "");
    }

    // The windows and text nodes the screen prints its details in, with what each
    // one holds.
    private static readonly (string Addon, uint Node, string Purpose)[] Context =
    {
        ("_CharaSelectTitle", 4, "the screen's title"),
        ("_CharaSelectListMenu", 8, "the world"),
        ("_CharaSelectListMenu", 10, "the region"),
        ("_CharaSelectListMenu", 9, "the data centre"),
        ("_CharaSelectListMenu", 13, "the character count"),
        ("_CharaSelectRemain", 3, "play time remaining"),
        ("_CharaSelectRemain", 4, "veteran reward rank"),
        ("_CharaSelectRemain", 5, "days subscribed and days to the next rank"),
    };

    /// <summary>
    /// Read in the table's order, which is the order spoken: world, region, data centre come from
    /// nodes 8, 10, 9.
    /// </summary>
    private string Snapshot()
    {
        List<string> read = new(Context.Length);

        foreach ((string addon, uint node, string purpose) in Context)
        {
            string text = this.TextOf(addon, node, purpose);

            if (text.Length > 0)
            {
                read.Add(text);
            }
        }

        // Empty texts are skipped, so two readings give "A. B" with no empty gap between them.
        return string.Join(". ", read);
    }

    // The cog button has no name of its own; one miss is recorded once per
    // window instance.
    private unsafe void NameTheCog(AtkResNode* widget, Announcement announcement)
    {
        if (widget == null || widget->NodeId != CogNodeId)
        {
            return;
        }

        // A label from any other source means the cog is named, so nothing is logged.
        if (!string.IsNullOrWhiteSpace(announcement.Label))
        {
            return;
        }

        this.Once("cog", "    [charaselect] the cog button beside the tabs has no text the client owns, so it is announced unnamed");
    }

    private void Once(string key, string line)
    {
        if (this.reported.Add(key))
        {
            this.log.Invoke(line);
        }
    }

    /// <summary>
    /// The text one of the screen's windows prints in the given node, while that window and node are
    /// shown. A window or node that cannot be read is recorded once, by what it should hold.
    /// </summary>
    private unsafe string TextOf(string addon, uint node, string purpose)
    {
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        AtkUnitBase* window = manager == null ? null : manager->GetAddonByName(addon);

        if (window == null || !window->IsReady || !window->IsVisible)
        {
            this.Once(addon, $"    [charaselect] \"{addon}\" is not on screen, so {purpose} is not read");

            return string.Empty;
        }

        AtkResNode* text = window->GetNodeById(node);

        if (text == null || text->Type != NodeType.Text)
        {
            this.Once($"{addon}:{node}", $"    [charaselect] node {node} of \"{addon}\" is not text, so {purpose} is not read");

            return string.Empty;
        }

        return NodeText.IsVisibleWithAncestors(text) ? NodeText.Read((AtkTextNode*)text) : string.Empty;
    }
}
