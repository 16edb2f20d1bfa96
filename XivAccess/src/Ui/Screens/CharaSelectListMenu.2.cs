using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// <c>_CharaSelectListMenu</c> — the character list, a world button and the cog beside it.
///
/// The screen's own text — title, world, region, data centre, character count and the
/// remaining-time lines — is read from fixed nodes of the character-select windows and said
/// as the window's prose.
/// </summary>
internal sealed partial class CharaSelectListMenu : IAddonHandler
{
    private const uint CogNodeId = 6;

    private readonly Journalist log;
    private readonly ScreenPanel panel;
    private readonly List<(uint Id, string Text)> scratch = [];
    private readonly HashSet<string> reported = new(StringComparer.Ordinal);

    public CharaSelectListMenu(Journalist log)
    {
        this.log = log;
        this.panel = new ScreenPanel("character selection", log);
    }

    public string AddonName => "_CharaSelectListMenu";

    /// <summary>
    /// The window counts as changed when the screen's own text differs from what was said.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon)
        => (nint)addon != 0 && this.panel.Changed((nint)addon, this.Snapshot());

    public void Forget()
    {
        this.panel.Forget();
        // Clearing lets the "empty" and "cog" notes be logged again after the screen is forgotten.
        this.reported.Clear();
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // The cog is checked before the addon null check, so it is logged even without a window.
        this.NameTheCog(context.Widget, announcement);

        if ((nint)context.Addon == 0)
        {
            return;
        }

        this.panel.Watch((nint)context.Addon);

        var text = this.Snapshot();
        // When nothing reads, the announcement keeps whatever prose it already had.
        if (text.Length == 0)
        {
            this.Once("empty", "    [charaselect] none of the screen's own text could be read");
            return;
        }

        announcement.ScreenProse = this.panel.Fresh((nint)context.Addon, text, string.Empty);
    }

    /// <summary>
    /// Every candidate in order, empty ones dropped.
    /// </summary>
    private string Snapshot()
    {
        var parts = new List<string>(Context.Length);
        foreach (var (unit, id, what) in Context)
        {
            var text = this.TextOf(unit, id, what);
            if (text.Length > 0)
            {
                parts.Add(text);
            }
        }

        // The parts are joined with ". " so each one is said as its own sentence. Parts that read
        // as empty leave no gap.
        return string.Join(". ", parts);
    }

    /// <summary>
    /// The cog button carries no text of its own; when nothing else named it, that is logged
    /// once.
    /// </summary>
    private unsafe void NameTheCog(AtkResNode* widget, Announcement announcement)
    {
        if ((nint)widget == 0 || (*widget).NodeId != CogNodeId)
        {
            return;
        }

        // A label set by anything earlier stands, and no note is logged.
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
            this.log(line);
        }
    }

    /// <summary>
    /// The order here is the order spoken: title, world, region, data centre, count, then the
    /// remaining-time lines. The world, region and data centre come from nodes 8, 10 and 9, out of
    /// id order.
    /// </summary>
    private static readonly (string Unit, uint Id, string What)[] Context =
    [
        ("_CharaSelectTitle", 4, "the screen's title"),
        ("_CharaSelectListMenu", 8, "the world"),
        ("_CharaSelectListMenu", 10, "the region"),
        ("_CharaSelectListMenu", 9, "the data centre"),
        ("_CharaSelectListMenu", 13, "the character count"),
        ("_CharaSelectRemain", 3, "play time remaining"),
        ("_CharaSelectRemain", 4, "veteran reward rank"),
        ("_CharaSelectRemain", 5, "days subscribed and days to the next rank"),
    ];

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
