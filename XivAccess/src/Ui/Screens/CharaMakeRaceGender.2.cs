using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The race, its gender, and what the race says about itself.
///
/// A race button is the checkbox with node id 2 inside a row; the row also holds the two
/// gender controls. The race's position is counted over the rows of the row holder, the
/// gender is read from whichever of the two controls is ticked, and the race's description
/// is read from <c>_CharaMakeHelp</c>.
/// </summary>
internal sealed partial class CharaMakeRaceGender : IAddonHandler
{
    private const string DescriptionAddon = "_CharaMakeHelp";
    private readonly Journalist log;
    private readonly ScreenPanel description;

    /// <summary>The node id of a race's checkbox inside its row.</summary>
    private const uint RaceCheckBoxNodeId = 2;

    /// <summary>
    /// Male and female each need both a node id and a node definition to match, so a control at the
    /// right id but of another definition counts as unreadable.
    /// </summary>
    private const uint MaleNodeId = 3;
    private const ushort MaleDefinition = 1005;
    private const uint FemaleNodeId = 4;
    private const ushort FemaleDefinition = 1004;

    /// <summary>
    /// The row whose gender was last announced, so a change of gender can be noticed without
    /// a cursor move.
    /// </summary>
    private nint genderRow;

    /// <summary>
    /// The most rows counted under the holder; any past 32 are left out of the position.
    /// </summary>
    private const int MaxRows = 32;

    /// <summary>
    /// How many empty windows in a session get their whole tree dumped to the log.
    /// </summary>
    private const int MaxCaptures = 2;

    private int captures;
    private readonly List<(uint Id, string Text)> scratch = [];

    /// <summary>The windows already walked, so neither the surveys nor their readings repeat per move.</summary>
    private readonly HashSet<nint> surveyed = [];

    /// <summary>The gender last announced.</summary>
    private string lastGender = string.Empty;

    /// <summary>The rows whose controls were already written to the log.</summary>
    private readonly HashSet<nint> measuredRows = [];

    public CharaMakeRaceGender(Journalist log)
    {
        this.log = log;
        description = new ScreenPanel("race description", log);
    }

    public string AddonName => "_CharaMakeRaceGender";

    /// <summary>
    /// The window counts as changed when the gender of the last announced row differs from
    /// the one said, or when the help panel's text changed.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        // Zero means no row had a clear gender last time, so only the help panel can mark a
        // change.
        if (this.genderRow != 0)
        {
            var row = (AtkResNode*)this.genderRow;
            var male = this.Ticked(row, MaleNodeId, MaleDefinition, out var maleReadable);
            var female = this.Ticked(row, FemaleNodeId, FemaleDefinition, out var femaleReadable);
            // This uses the same rule as Gender: both controls read and exactly one ticked. A row
            // where both or neither are ticked never counts as changed.
            if (maleReadable && femaleReadable && male != female
                && !string.Equals(male ? "male" : "female", this.lastGender, StringComparison.Ordinal))
            {
                return true;
            }
        }

        var help = CharaMakeHelp.Window();
        // No help window means nothing changed. Otherwise the panel compares the current text
        // against what it last said.
        return (nint)help != 0 && this.description.Changed((nint)help, CharaMakeHelp.Read(help, this.scratch));
    }

    public void Forget()
    {
        this.description.Forget();
        this.genderRow = 0;
        this.lastGender = string.Empty;
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        this.Survey(context.Addon);

        // When the cursor did not move but the value did, only the new value is said.
        var lineBefore = this.lastGender;
        this.Position(context.Widget, announcement);
        // A changed gender without a cursor move is a gender toggle. Everything but the value is
        // cleared so the label and description are not said again.
        if (!context.FocusMoved && !string.Equals(this.lastGender, lineBefore, StringComparison.Ordinal))
        {
            var line = announcement.Value;
            announcement.Reset();
            announcement.Value = line;
            this.log($"    [gender] the cursor did not move, so only \"{line}\" is said");
            return;
        }

        this.Description(context.Widget, announcement);
    }

    /// <summary>
    /// Reads the race's description from the help panel while the cursor is on a checkbox.
    /// </summary>
    private unsafe void Description(AtkResNode* widget, Announcement announcement)
    {
        if (!Widget.TryResolve(widget, out _, out var kind) || kind != ComponentType.CheckBox)
        {
            return;
        }

        var window = CharaMakeHelp.Window();
        if ((nint)window == 0)
        {
            this.log("    [race description] \"_CharaMakeHelp\" is not on screen");
            return;
        }

        this.description.Watch((nint)window);
        var text = CharaMakeHelp.Read(window, this.scratch);
        if (text.Length == 0)
        {
            this.log("    [race description] \"_CharaMakeHelp\" is on screen but reads as empty");
            return;
        }

        announcement.ScreenProse = this.description.Fresh((nint)window, text, string.Empty);
    }

    /// <summary>
    /// The race's gender, by which of the two controls is ticked. Only when both read and only
    /// one is ticked; otherwise nothing is said.
    /// </summary>
    private unsafe void Gender(AtkResNode* row, Announcement announcement)
    {
        var male = this.Ticked(row, MaleNodeId, MaleDefinition, out var maleReadable);
        var female = this.Ticked(row, FemaleNodeId, FemaleDefinition, out var femaleReadable);
        if (!maleReadable || !femaleReadable)
        {
            this.log(
                "    [gender] this row does not hold both gender controls where the layout puts them — saying nothing");
            // Clearing the row stops WindowChanged from watching a row whose gender could not be
            // told.
            this.genderRow = 0;
            return;
        }

        if (male == female)
        {
            this.log($"    [gender] male is {male} and female is {female} at the same time — saying nothing");
            this.genderRow = 0;
            return;
        }

        var gender = male ? "male" : "female";
        this.genderRow = (nint)row;
        this.lastGender = gender;
        announcement.Value = string.IsNullOrEmpty(announcement.Value) ? gender : announcement.Value + ", " + gender;
    }

    /// <summary>
    /// Where the race sits in the list of races on this screen, counted over the rows of the
    /// holder its row is on.
    /// </summary>
    private unsafe void Position(AtkResNode* widget, Announcement announcement)
    {
        if ((nint)widget == 0)
        {
            return;
        }

        // Only node 2 is a race button; any other focused node keeps no position.
        if ((*widget).NodeId != RaceCheckBoxNodeId)
        {
            this.Drop(announcement, $"node {(*widget).NodeId}, which is not a race");
            return;
        }

        var group = (*widget).ParentNode;
        if ((nint)group == 0 || !Widget.TryResolve(group, out _, out var groupKind)
            || groupKind != ComponentType.Base)
        {
            this.Drop(announcement, "a race whose row could not be read");
            return;
        }

        // The gender is read from the row before the holder is checked, so a row without a holder
        // still says its gender.
        this.MeasureGenders(group);
        this.Gender(group, announcement);

        var holder = (*group).ParentNode;
        if ((nint)holder == 0)
        {
            this.Drop(announcement, "a row with nothing above it to hold the others");
            return;
        }

        var rows = new List<nint>(8);
        foreach (var child in NodeText.ChildrenOf(holder, this.log))
        {
            var row = (AtkResNode*)child;
            // The limit is checked before the row is looked at, so at most 32 children are
            // examined.
            if (rows.Count >= MaxRows)
            {
                break;
            }

            if (!Widget.TryResolve(row, out _, out var rowKind) || rowKind != ComponentType.Base)
            {
                continue;
            }

            var race = RaceIn(row);
            // Rows without a race button, rows off screen, and rows whose race has no name are
            // skipped, so they take no place in the count.
            if ((nint)race == 0 || !AtkMenu.OnScreen(race, this.log) || !this.HasName(race))
            {
                continue;
            }

            rows.Add((nint)race);
        }

        // If the focused race was skipped (off screen or unnamed), it has no place to count from.
        if (!rows.Contains((nint)widget))
        {
            this.Drop(announcement, "a race that was not among the rows of its own screen");
            return;
        }

        // A single race is treated as an unfamiliar layout rather than announced as "1 of 1".
        if (rows.Count <= 1)
        {
            this.Drop(announcement, "the only race found, which is not a shape this screen was measured with");
            return;
        }

        var position = rows.IndexOf((nint)widget) + 1;
        announcement.Position = $"{position} of {rows.Count}";
        this.log($"    [racegender] position {position} of {rows.Count} — races down the list");
    }

    /// <summary>
    /// Writes the controls of the first few rows to the log: their type, place, state, text
    /// and tooltip.
    /// </summary>
    private unsafe void MeasureGenders(AtkResNode* row)
    {
        // Add fails on a row already logged. The count check stops logging once a fourth distinct
        // row is added, so at most three rows are logged per session.
        if (!this.measuredRows.Add((nint)row) || this.measuredRows.Count > 3)
        {
            return;
        }

        this.log($"    [gender] the controls in row node {(*row).NodeId}:");
        foreach (var child in NodeText.ChildrenOf(row, this.log))
        {
            var node = (AtkResNode*)child;
            if (!Widget.TryResolve(node, out var component, out var kind))
            {
                continue;
            }

            string text;
            try
            {
                text = NodeText.CollectFrom(node, this.scratch);
            }
            catch
            {
                text = "(unreadable)";
            }

            var runes = string.Join(" ", text.Select(c => $"U+{(int)c:X4}"));
            string tooltip;
            try
            {
                tooltip = Tooltip.ForAny(node, node, out _);
            }
            catch
            {
                tooltip = string.Empty;
            }

            var state = "not a button";
            if (kind is ComponentType.Button or ComponentType.CheckBox or ComponentType.RadioButton)
            {
                // All three kinds are read through the button layout for their checked and enabled
                // state.
                var button = (AtkComponentButton*)component;
                state = $"checked={(*button).IsChecked} enabled={(*button).IsEnabled}";
            }

            this.log(
                $"    [gender]   node {(*node).NodeId} definition {(ushort)(*node).Type} {kind} " +
                $"x{(int)(*node).ScreenX} y{(int)(*node).ScreenY} {state} " +
                $"text=\"{text}\" [{runes}] tooltip=\"{tooltip}\"");
        }
    }

    /// <summary>
    /// The race button of a row: the child with the race node id that resolves to a checkbox.
    /// </summary>
    private static unsafe AtkResNode* RaceIn(AtkResNode* row)
    {
        foreach (var child in NodeText.ChildrenOf(row))
        {
            var node = (AtkResNode*)child;
            if ((*node).NodeId == RaceCheckBoxNodeId && Widget.TryResolve(node, out _, out var kind) &&
                kind == ComponentType.CheckBox)
            {
                return node;
            }
        }

        return null;
    }

    private void Drop(Announcement announcement, string what)
    {
        // With no position set, there is nothing to drop and nothing is logged.
        if (announcement.Position == null)
        {
            return;
        }

        this.log($"    [racegender] dropping \"{announcement.Position}\" from " + what);
        announcement.Position = null;
    }

    private unsafe bool HasName(AtkResNode* node)
    {
        try
        {
            return WidgetName.Of(node, node, this.scratch).Length > 0;
        }
        catch
        {
            // A failed read counts as named, so a race is never dropped from the count just
            // because its name could not be read.
            return true;
        }
    }

    /// <summary>
    /// Writes every visible window and the text it reads to the log, for the first few
    /// windows this handler sees.
    /// </summary>
    private unsafe void Survey(AtkUnitBase* addon)
    {
        // Each window is surveyed once, and only the first four distinct windows at all.
        if ((nint)addon == 0 || !this.surveyed.Add((nint)addon) || this.surveyed.Count > 4)
        {
            return;
        }

        var manager = RaptureAtkUnitManager.Instance();
        if ((nint)manager == 0)
        {
            return;
        }

        this.log("    [charamake] every window on screen, and what it reads:");
        var units = (*manager).AllLoadedUnitsList.Entries;
        // The loaded count is capped at the entries array's length so the loop never reads past
        // it.
        var count = Math.Min((int)(*manager).AllLoadedUnitsList.Count, units.Length);
        for (var i = 0; i < count; i++)
        {
            var unit = units[i].Value;
            if ((nint)unit == 0)
            {
                continue;
            }

            string name;
            bool visible;
            try
            {
                name = (*unit).NameString ?? "(unnamed)";
                visible = (*unit).IsVisible;
            }
            catch
            {
                continue;
            }

            if (!visible)
            {
                continue;
            }

            string text;
            try
            {
                text = NodeText.CollectContext(unit, this.scratch);
            }
            catch (Exception ex)
            {
                text = "(threw " + ex.GetType().Name + ")";
            }

            this.log("    [charamake]   " + name + ": " + (text.Length == 0 ? "(nothing)" : text));
            if (text.Length == 0)
            {
                this.Capture(unit, name);
            }
        }
    }

    /// <summary>
    /// Dumps the whole tree of a window that reads as empty and whose name holds "Info" or
    /// "Help", at most <see cref="MaxCaptures"/> times.
    /// </summary>
    private unsafe void Capture(AtkUnitBase* addon, string name)
    {
        if (this.captures >= MaxCaptures)
        {
            return;
        }

        // Only empty windows whose names hold "Info" or "Help" are dumped. Others are skipped and
        // use up no capture.
        if (!name.Contains("Info", StringComparison.Ordinal) && !name.Contains("Help", StringComparison.Ordinal))
        {
            return;
        }

        // The capture is counted before the dump, so a dump that throws or finds no root still
        // uses one up.
        this.captures++;
        this.log($"    [capture] the whole tree of \"{name}\", because it reads as nothing:");
        try
        {
            if ((nint)(*addon).RootNode == 0)
            {
                this.log("    [capture]   it has no root node");
                return;
            }

            // 90 is passed straight through to DumpTree.
            NodeText.DumpTree((*addon).RootNode, this.log.Invoke, 90);
        }
        catch (Exception ex)
        {
            this.log("    [capture]   threw " + ex.GetType().Name);
        }
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
