/*
 * Fills in the announcement for a focused clan checkbox in _CharaMakeTribe. It counts the clan's
 * place among the visible, named checkboxes directly under the window's root, ordered by screen
 * height. It then takes the clan's description from the _CharaMakeHelp panel through a
 * ScreenPanel. WindowChanged compares that same help text, so a new description counts as a
 * change.
 */
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// <c>_CharaMakeTribe</c> — choosing a clan. The clan's position is counted over the
/// checkboxes of the window, and its description is read from <c>_CharaMakeHelp</c>.
/// </summary>
internal sealed class CharaMakeTribe : IAddonHandler
{
    private readonly Journalist log;
    private readonly ScreenPanel description;

    /// <summary>The most clan buttons counted.</summary>
    private const int MaxClans = 16;

    private readonly List<(uint Id, string Text)> scratch = [];

    public CharaMakeTribe(Journalist log)
    {
        this.log = log;
        this.description = new ScreenPanel("clan description", log);
    }

    public string AddonName => "_CharaMakeTribe";

    /// <summary>
    /// The clan's position among the visible, named checkboxes of the same node type under
    /// the window's root, ordered top to bottom.
    /// </summary>
    private unsafe void Position(AtkResNode* widget, AtkUnitBase* addon, Announcement announcement)
    {
        if ((nint)widget == 0 || (nint)addon == 0 || (nint)addon->RootNode == 0)
        {
            return;
        }

        // The raw node type is compared, so only siblings of the focused button's own node type
        // are counted.
        var kind = (ushort)widget->Type;
        var found = new List<nint>(8);
        foreach (var child in NodeText.ChildrenOf(addon->RootNode, this.log))
        {
            var node = (AtkResNode*)child;

            // The cap is tested before the costlier resolve, on-screen and name checks.
            var race = (int)node->Type == kind
                    && found.Count < MaxClans
                    && Widget.TryResolve(node, out _, out var rowKind)
                    && rowKind == ComponentType.CheckBox
                    && AtkMenu.OnScreen(node, this.log)
                    && this.HasName(node)
                ? (nint?)child
                : null;
            if (race.HasValue)
            {
                found.Add(race.Value);
            }
        }

        // A focused button outside the set, or a set of one, has no meaningful count, so any
        // position given earlier is cleared.
        if (!found.Contains((nint)widget) || found.Count <= 1)
        {
            if (announcement.Position != null)
            {
                this.log(
                    $"    [clan] dropping \"{announcement.Position}\" — {found.Count} clan(s) found, which is not a set to count in");
            }

            announcement.Position = null;
            return;
        }

        // Order comes from screen Y, not child order. For example, buttons at Y 300, 100 and 200
        // put the one at 200 at "2 of 3".
        found.Sort((a, b) => ((AtkResNode*)a)->ScreenY.CompareTo(((AtkResNode*)b)->ScreenY));
        var position = found.IndexOf((nint)widget) + 1;
        announcement.Position = $"{position} of {found.Count}";
        this.log($"    [clan] position {position} of {found.Count} — clans down the list");
    }

    /// <summary>
    /// A name read that throws counts as named, so a failed read never removes a button from the
    /// count.
    /// </summary>
    private unsafe bool HasName(AtkResNode* node)
    {
        try
        {
            return WidgetName.Of(node, node, this.scratch).Length > 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The addon argument is not used; only the help panel's text decides.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        var help = CharaMakeHelp.Window();
        return (nint)help != 0 && this.description.Changed((nint)help, CharaMakeHelp.Read(help, this.scratch));
    }

    public void Forget() => this.description.Forget();

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // Anything other than a checkbox gets neither a position nor a description.
        if (!Widget.TryResolve(context.Widget, out _, out var kind) || kind != ComponentType.CheckBox)
        {
            return;
        }

        this.Position(context.Widget, context.Addon, announcement);

        var help = CharaMakeHelp.Window();
        if ((nint)help == 0)
        {
            this.log("    [clan description] the help panel is not on screen");
            return;
        }

        // The panel is told which window to watch before its text is read and passed to Fresh.
        this.description.Watch((nint)help);
        var text = CharaMakeHelp.Read(help, this.scratch);
        if (text.Length == 0)
        {
            this.log("    [clan description] the help panel is on screen but reads as empty");
            return;
        }

        announcement.ScreenProse = this.description.Fresh((nint)help, text, string.Empty);
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
