/*
 * Announces clans on the character creation screen. Refine handles only check boxes: it first
 * numbers the focused clan among its sibling check boxes, then attaches the help panel's text.
 * Position collects qualifying children of the window root, sorts them by Y and turns the focused
 * one's index into "n of m", dropping any position it cannot back up. The ScreenPanel keeps what
 * the help panel last said, and WindowChanged asks it whether that text has changed since.
 */
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Clan, on the character creation screen.
///
/// The clans are the check boxes of the window's root, counted top to bottom, and
/// the help panel's description of the focused clan is added once it is new.
/// </summary>
internal sealed class CharaMakeTribe : IAddonHandler
{
    private readonly Journalist log;
    private readonly ScreenPanel description;

    // A cap on the clans read per focus, so a screen that changes shape can only
    // cost this many reads.
    private const int MaxClans = 16;

    /// <summary>
    /// Buffer shared by HasName and both help panel reads.
    /// </summary>
    private readonly List<(uint NodeId, string Text)> scratch = new();

    internal CharaMakeTribe(Journalist log)
    {
        this.log = log;
        this.description = new ScreenPanel("clan description", log);
    }

    public string AddonName => "_CharaMakeTribe";

    private unsafe void Position(AtkResNode* widget, AtkUnitBase* addon, Announcement announcement)
    {
        if (widget == null || addon == null || addon->RootNode == null)
        {
            return;
        }

        // Only children with the same node type as the focused box count, so check boxes of
        // another definition on the root are left out.
        ushort type = (ushort)widget->Type;
        List<nint> rows = new(8);

        foreach (nint candidate in NodeText.ChildrenOf(addon->RootNode, this.log))
        {
            AtkResNode* node = (AtkResNode*)candidate;

            // Once sixteen are held the rest are skipped, so a focused clan beyond the cap is not
            // found and its position is dropped below.
            if ((ushort)node->Type == type && rows.Count < MaxClans &&
                Widget.TryResolve(node, out AtkComponentBase* c, out ComponentType kind) &&
                kind is ComponentType.CheckBox && AtkMenu.OnScreen(node, this.log) && this.HasName(node))
            {
                rows.Add((nint)node);
            }
        }

        if (!rows.Contains((nint)widget) || rows.Count <= 1)
        {
            if (announcement.Position != null)
            {
                this.log.DebugTo($"    [clan] dropping \"{announcement.Position}\" — {rows.Count} clan(s) found, which is not a set to count in");
            }

            announcement.Position = null;

            return;
        }

        // All candidates share the root as parent, so their Y values compare within one layout.
        // For example, boxes at Y 40, 0 and 80, with focus on 40, give "2 of 3".
        rows.Sort((a, b) => ((AtkResNode*)a)->Y.CompareTo(((AtkResNode*)b)->Y));

        int position = rows.IndexOf((nint)widget) + 1;

        announcement.Position = $"{position} of {rows.Count}";
        this.log.DebugTo($"    [clan] position {position} of {rows.Count} — clans down the list");
    }

    private unsafe bool HasName(AtkResNode* node)
    {
        try
        {
            return WidgetName.Of(node, node, this.scratch).Length > 0;
        }
        catch
        {
            // A read that cannot happen cannot prove the name is empty.
            return true;
        }
    }

    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        AtkUnitBase* help = CharaMakeHelp.Window();

        return help != null && this.description.Changed((nint)help, CharaMakeHelp.Read(help, this.scratch));
    }

    public void Forget() => this.description.Forget();

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (!Widget.TryResolve(context.Widget, out AtkComponentBase* component, out ComponentType type) ||
            type is not ComponentType.CheckBox)
        {
            return;
        }

        // The position is set before the help panel is checked, so it stays even when no
        // description can be added.
        this.Position(context.Widget, context.Addon, announcement);

        AtkUnitBase* help = CharaMakeHelp.Window();

        if (help == null)
        {
            this.log.Invoke("    [clan description] the help panel is not on screen");

            return;
        }

        // Watch ties the panel record to this help window before its text is read and offered to
        // Fresh.
        this.description.Watch((nint)help);

        string description = CharaMakeHelp.Read(help, this.scratch);

        if (description.Length == 0)
        {
            this.log.Invoke("    [clan description] the help panel is on screen but reads as empty");

            return;
        }

        announcement.ScreenProse = this.description.Fresh((nint)help, description, "");
    }
}
