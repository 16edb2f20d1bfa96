using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Race and gender on the character creation screen.
///
/// Each race row is a plain component holding the race check box (node 2) beside
/// the male (node 3) and female (node 4) controls. The races are counted among the
/// rows their container holds, the gender is read from which of the two controls
/// is ticked, and the help panel's description is added when a check box is
/// focused.
/// </summary>
internal sealed partial class CharaMakeRaceGender : IAddonHandler
{
    private const string DescriptionAddon = "_CharaMakeHelp";

    private readonly Journalist log;
    private readonly ScreenPanel description;

    // The race row's own check box (node 2), and the row's male (3) and female (4)
    // controls with their definitions. Read when a race is focused and again when
    // the window is checked for changes: nothing is said when the row lacks either
    // control, or when the two read as ticked or unticked together.
    private const uint RaceCheckBoxNodeId = 2;
    private const uint MaleNodeId = 3;
    private const ushort MaleDefinition = 1005;
    private const uint FemaleNodeId = 4;
    private const ushort FemaleDefinition = 1004;

    // The row whose gender was last said. Zero when nothing is held.
    private nint genderRow;

    // A cap on the rows read per focus, so a screen that turns into some other
    // shape can only cost this many, and the most windows the survey dumps whole.
    private const int MaxRows = 32;
    private const int MaxCaptures = 2;
    private int captures;

    // The last gender read aloud, so that the same gender is not reported as a
    // change again — empty until one has been said.
    private string lastGender = string.Empty;

    // The rows the layout was dumped from, so the evidence gets one pass per row
    // rather than one per focus, and never more than a few.
    private readonly HashSet<nint> measuredRows = new();
    private readonly List<(uint NodeId, string Text)> scratch = new();
    private readonly HashSet<nint> surveyed = new();

    internal CharaMakeRaceGender(Journalist log)
    {
        this.log = log;
        this.description = new ScreenPanel("race description", log);
    }

    public string AddonName => "_CharaMakeRaceGender";

    /// <summary>
    /// True when the row whose gender was last said now reads as the other gender,
    /// or when the help panel has printed a new paragraph.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        // Zero means no row is held, so only the help panel is checked.
        if (this.genderRow != 0)
        {
            AtkResNode* row = (AtkResNode*)this.genderRow;

            bool male = Ticked(row, MaleNodeId, MaleDefinition, out bool malePresent);
            bool female = Ticked(row, FemaleNodeId, FemaleDefinition, out bool femalePresent);

            // Only when both controls are there and they disagree with what was
            // last said: the same test Gender applies, so one press says one
            // sentence.
            if (malePresent && femalePresent && male != female)
            {
                string chosen = male ? "male" : "female";

                // Ordinal comparison against the last gender said; a gender already spoken is not
                // reported as a change again.
                if (!string.Equals(chosen, this.lastGender, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        AtkUnitBase* help = CharaMakeHelp.Window();

        // Checked whether or not a gender row is held, so a new help paragraph alone also counts
        // as a change.
        return help != null && this.description.Changed((nint)help, CharaMakeHelp.Read(help, this.scratch));
    }

    public void Forget()
    {
        this.description.Forget();
        this.genderRow = 0;
        this.lastGender = string.Empty;
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        // The survey runs before anything below can return, so a window is dumped even when the
        // focused node turns out not to be a race.
        this.Survey(context.Addon);

        // Taken before Position runs, because Position may append the gender to the value; a
        // difference afterwards means a gender was read from this row.
        string valueBefore = announcement.Value ?? string.Empty;
        string previousGender = this.lastGender;

        this.Position(context.Widget, announcement);

        // When the cursor did not move but the value did, the press changed the
        // gender: only that is said.
        if (!context.FocusMoved && !string.Equals(announcement.Value, valueBefore, StringComparison.Ordinal) &&
            !string.Equals(this.lastGender, previousGender, StringComparison.Ordinal))
        {
            string gender = announcement.Value;
            // The value is held aside across the reset, so it is the one part of the announcement
            // that survives.
            announcement.Reset();
            announcement.Value = gender;
            this.log.DebugTo($"    [gender] the cursor did not move, so only \"{gender}\" is said");
            return;
        }

        // Reached only when the focus moved or no gender was appended, so a gender press never
        // repeats the race description.
        this.Description(context.Widget, announcement);
    }

    private unsafe void Description(AtkResNode* widget, Announcement announcement)
    {
        if (!Widget.TryResolve(widget, out AtkComponentBase* component, out ComponentType type) ||
            type is not ComponentType.CheckBox)
        {
            return;
        }

        AtkUnitBase* help = CharaMakeHelp.Window();

        if (help == null)
        {
            this.log.Invoke($"    [race description] \"{DescriptionAddon}\" is not on screen");

            return;
        }

        this.description.Watch((nint)help);

        string description = CharaMakeHelp.Read(help, this.scratch);

        if (description.Length == 0)
        {
            this.log.Invoke($"    [race description] \"{DescriptionAddon}\" is on screen but reads as empty");

            return;
        }

        announcement.ScreenProse = this.description.Fresh((nint)help, description, "");
    }

    private unsafe void Gender(AtkResNode* row, Announcement announcement)
    {
        bool male = Ticked(row, MaleNodeId, MaleDefinition, out bool malePresent);
        bool female = Ticked(row, FemaleNodeId, FemaleDefinition, out bool femalePresent);

        if (!malePresent || !femalePresent)
        {
            this.log.Invoke("    [gender] this row does not hold both gender controls where the layout puts them — saying nothing");
            // Cleared so WindowChanged stops watching a row whose gender could not be read.
            this.genderRow = 0;

            return;
        }

        if (male == female)
        {
            this.log.Invoke($"    [gender] male is {male} and female is {female} at the same time — saying nothing");
            this.genderRow = 0;

            return;
        }

        string gender = male ? "male" : "female";

        // Only when both controls are there and they disagree: the one ticked is
        // the one chosen.
        this.genderRow = (nint)row;
        this.lastGender = gender;

        // An empty value becomes "male"; a value "A" becomes "A, male".
        announcement.Value = string.IsNullOrEmpty(announcement.Value)
            ? gender
            : $"{announcement.Value}, {gender}";
    }

    private unsafe void Position(AtkResNode* widget, Announcement announcement)
    {
        if (widget == null)
        {
            return;
        }

        // Only node 2 is a race check box; any other node loses its position.
        if (widget->NodeId != RaceCheckBoxNodeId)
        {
            this.Drop(announcement, $"node {widget->NodeId}, which is not a race");

            return;
        }

        // The race check box sits inside its row.
        AtkResNode* row = widget->ParentNode;

        // The parent must resolve to a plain component, or it is not taken as a race row.
        if (row == null || !Widget.TryResolve(row, out AtkComponentBase* component, out ComponentType rowType) ||
            rowType is not ComponentType.Base)
        {
            this.Drop(announcement, "a race whose row could not be read");

            return;
        }

        // Dumped before the count is taken, in developer mode only.
        this.MeasureGenders(row);

        // The gender is read from the same row.
        this.Gender(row, announcement);

        AtkResNode* container = row->ParentNode;

        if (container == null)
        {
            this.Drop(announcement, "a row with nothing above it to hold the others");

            return;
        }

        // The rows are the container's children; each one counts by the race
        // check box it holds.
        List<nint> rows = new(8);

        // Rows keep the container's child order, so the position counts in that order and not by
        // screen place.
        foreach (nint candidate in NodeText.ChildrenOf(container, this.log))
        {
            AtkResNode* node = (AtkResNode*)candidate;

            // Tested before any resolve, so no more than MaxRows races are ever counted.
            if (rows.Count >= MaxRows)
            {
                break;
            }

            if (Widget.TryResolve(node, out AtkComponentBase* c, out ComponentType type) &&
                type is ComponentType.Base)
            {
                AtkResNode* race = RaceIn(node);

                // Hidden races and races without a name are left out of the count.
                if (race != null && AtkMenu.OnScreen(race, this.log) && this.HasName(race))
                {
                    rows.Add((nint)race);
                }
            }
        }

        // The focused check box must be among the counted races, or its position would be wrong; a
        // hidden or unnamed one gets none.
        if (!rows.Contains((nint)widget))
        {
            this.Drop(announcement, "a race that was not among the rows of its own screen");

            return;
        }

        if (rows.Count <= 1)
        {
            // One race alone is not a set to count in.
            this.Drop(announcement, "the only race found, which is not a shape this screen was measured with");

            return;
        }

        // One-based: the third of eight counted races reads "3 of 8".
        int position = rows.IndexOf((nint)widget) + 1;

        announcement.Position = $"{position} of {rows.Count}";

        this.log.DebugTo($"    [racegender] position {position} of {rows.Count} — races down the list");
    }

    // One dump of a row's controls, in developer mode only, for at most three
    // rows: each control's id, definition, kind, place, state, text and tooltip.
    private unsafe void MeasureGenders(AtkResNode* row)
    {
        // Add runs before the count test, so a row already dumped fails Add and is skipped, and a
        // fourth distinct row is recorded but not dumped.
        if (!Journal.Developer || !this.measuredRows.Add((nint)row) || this.measuredRows.Count > 3)
        {
            // Back to the same row any number of times, but a screen that hands a
            // different one over each time is not read into without bound.
            return;
        }

        this.log.DebugTo($"    [gender] the controls in row node {row->NodeId}:");

        foreach (nint candidate in NodeText.ChildrenOf(row, this.log))
        {
            AtkResNode* node = (AtkResNode*)candidate;

            if (!Widget.TryResolve(node, out AtkComponentBase* component, out ComponentType type))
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
                // One unreadable node does not stop the rest of the row being dumped.
                text = "(unreadable)";
            }

            // Each character as a code point, so "A" shows as "U+0041" and invisible characters
            // become visible in the log.
            string codepoints = string.Join(" ", text.Select(c => $"U+{(int)c:X4}"));

            string tip;

            try
            {
                tip = Tooltip.ForAny(node, node, out _);
            }
            catch
            {
                tip = string.Empty;
            }

            string state = "not a button";

            // Only these three kinds are read as buttons; any other kind keeps "not a button".
            if (type is ComponentType.Button or ComponentType.CheckBox or ComponentType.RadioButton)
            {
                AtkComponentButton* button = (AtkComponentButton*)component;

                state = $"checked={button->IsChecked} enabled={button->IsEnabled}";
            }

            this.log.DebugTo(
                $"    [gender]   node {node->NodeId} definition {(ushort)node->Type} {type} " +
                $"x{(int)node->ScreenX} y{(int)node->ScreenY} {state} " +
                $"text=\"{text}\" [{codepoints}] tooltip=\"{tip}\"");
        }

    }

    /// <summary>
    /// The race check box inside a rendered row, found by its node id and kind.
    /// </summary>
    private static unsafe AtkResNode* RaceIn(AtkResNode* row)
    {
        foreach (nint candidate in NodeText.ChildrenOf(row, null))
        {
            AtkResNode* node = (AtkResNode*)candidate;

            if (node->NodeId == RaceCheckBoxNodeId &&
                Widget.TryResolve(node, out AtkComponentBase* component, out ComponentType type) &&
                type is ComponentType.CheckBox)
            {
                return node;
            }
        }

        return null;
    }

    private void Drop(Announcement announcement, string what)
    {
        if (announcement.Position == null)
        {
            return;
        }

        this.log.DebugTo($"    [racegender] dropping \"{announcement.Position}\" from {what}");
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
            // A read that cannot happen cannot prove the name is empty.
            return true;
        }
    }

    /// <summary>
    /// Once per window, for at most four windows, and only in developer mode:
    /// every visible window on screen and what it reads, with the whole tree of
    /// any help or info window that reads as nothing.
    /// </summary>
    private unsafe void Survey(AtkUnitBase* addon)
    {
        // The same pattern as the row dump: a window already surveyed fails Add, and a fifth
        // distinct window is recorded but not surveyed.
        if (addon == null || !Journal.Developer || !this.surveyed.Add((nint)addon) || this.surveyed.Count > 4)
        {
            return;
        }

        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();

        if (manager == null)
        {
            return;
        }

        this.log.DebugTo("    [charamake] every window on screen, and what it reads:");

        Span<FFXIVClientStructs.Interop.Pointer<AtkUnitBase>> windows = manager->AllLoadedUnitsList.Entries;

        // Bounded by both the list's count and the span's length, so the loop never reads past
        // either.
        for (int i = 0, count = Math.Min((int)manager->AllLoadedUnitsList.Count, windows.Length); i < count; i++)
        {
            AtkUnitBase* window = windows[i].Value;

            if (window == null)
            {
                continue;
            }

            string name;
            bool visible;

            // A window whose name or visibility cannot be read is left out.
            try
            {
                name = window->NameString ?? "(unnamed)";
                visible = window->IsVisible;
            }
            catch
            {
                continue;
            }

            if (!visible)
            {
                continue;
            }

            string said;

            try
            {
                said = NodeText.CollectContext(window, this.scratch);
            }
            catch (Exception e)
            {
                said = $"(threw {e.GetType().Name})";
            }

            this.log.DebugTo($"    [charamake]   {name}: {(said.Length == 0 ? "(nothing)" : said)}");

            // Only windows that read as nothing are handed on; Capture narrows them further by
            // name.
            if (said.Length == 0)
            {
                this.Capture(window, name);
            }
        }
    }

    private unsafe void Capture(AtkUnitBase* addon, string name)
    {
        // Ordinal, so "Info" and "Help" match only with that capitalisation.
        if (this.captures >= MaxCaptures ||
            (!name.Contains("Info", StringComparison.Ordinal) && !name.Contains("Help", StringComparison.Ordinal)))
        {
            return;
        }

        // Per instance, and bounded.
        this.captures++;
        this.log.DebugTo($"    [capture] the whole tree of \"{name}\", because it reads as nothing:");

        try
        {
            if (addon->RootNode == null)
            {
                this.log.DebugTo("    [capture]   it has no root node");
            }
            else
            {
                NodeText.DumpTree(addon->RootNode, this.log.Invoke, 90);
            }
        }
        catch (Exception e)
        {
            this.log.DebugTo($"    [capture]   threw {e.GetType().Name}");
        }
    }

    /// <summary>
    /// Whether the row's control with this node id and component definition is ticked. The control is
    /// looked for among the row's own nodes; <paramref name="present"/> is false when no control of
    /// that id and definition is there, and then the answer is false too.
    /// </summary>
    private static unsafe bool Ticked(AtkResNode* row, uint nodeId, ushort definition, out bool present)
    {
        present = false;
        if (row == null)
        {
            return false;
        }

        foreach (nint address in NodeText.ChildrenOf(row))
        {
            AtkResNode* node = (AtkResNode*)address;

            if (node->NodeId != nodeId || (ushort)node->Type != definition)
            {
                continue;
            }

            AtkComponentButton* button = node->GetAsAtkComponentButton();

            if (button == null)
            {
                return false;
            }

            present = true;

            return button->IsChecked;
        }

        return false;
    }
}
