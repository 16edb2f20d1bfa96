using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>
/// Describes the game's widgets and the rows they sit in.
/// </summary>
internal static class Widget
{
    /// <summary>
    /// Whether a disabled button is announced as unavailable.
    /// </summary>
    public static bool SpeakUnavailable { get; set; } = true;

    /// <summary>
    /// The component a node stands for, and its kind; false for a node that is not a component.
    /// </summary>
    public static unsafe bool TryResolve(AtkResNode* node, out AtkComponentBase* component, out ComponentType type)
    {
        component = null;
        type = ComponentType.Base;
        if (node == null)
            return false;
        var owner = node->GetAsAtkComponentNode();
        if (owner == null || owner->Component == null)
            return false;
        component = owner->Component;
        type = component->GetComponentType();
        return true;
    }

    /// <summary>
    /// The number a value-bearing widget (a slider or a number field) holds; false for any other widget.
    /// </summary>
    public static unsafe bool TryValue(AtkResNode* node, out int value)
    {
        value = 0;
        if (!TryResolve(node, out var component, out var type))
            return false;
        switch (type)
        {
            case ComponentType.Slider:
                value = ((AtkComponentSlider*)component)->Value;
                return true;
            case ComponentType.NumericInput:
                value = ((AtkComponentNumericInput*)component)->Value;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The text a text field holds; false for any other widget.
    /// </summary>
    public static unsafe bool TryText(AtkResNode* node, [NotNullWhen(true)] out string? text)
    {
        text = null;
        if (!TryResolve(node, out var component, out var type) || type != ComponentType.TextInput)
            return false;
        text = NodeText.Read(&((AtkComponentTextInput*)component)->Text);
        return true;
    }

    /// <summary>
    /// The generic reading of a widget: its label, role and value by the kind of control it is. A label
    /// already found by another route is kept; the row's caption fills in only where none was found.
    /// </summary>
    public static unsafe void Describe(AtkResNode* widget, Announcement announcement, Journalist log)
    {
        if (widget == null)
            return;
        if (!TryResolve(widget, out var component, out var type))
        {
            // A plain node says nothing of its own kind; only its row can name it.
            LabelFromRow(widget, announcement, keepExistingName: true);
            return;
        }

        switch (type)
        {
            case ComponentType.Button:
            case ComponentType.DragDrop:
            case ComponentType.ListItemRenderer:
                if (!DescribeButton(type == ComponentType.DragDrop ? null : (AtkComponentButton*)component, announcement, false)
                    && !SharesRowWithSlider(widget))
                    LabelFromRow(widget, announcement, keepExistingName: true);
                if (type == ComponentType.Button)
                    announcement.Role = "button";
                break;
            case ComponentType.CheckBox:
                // The check box that opens a drop-down list is the list's face, and reads as the list.
                var dropDown = EnclosingDropDown(widget, component);
                if (dropDown != null)
                {
                    DescribeDropDown(dropDown, announcement);
                    LabelFromRow(OwnerNodeOf(dropDown), announcement, keepExistingName: true);
                    announcement.Role = "drop-down list";
                    break;
                }
                if (!DescribeButton((AtkComponentButton*)component, announcement, true))
                    LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "check box";
                break;
            case ComponentType.RadioButton:
                if (!DescribeButton((AtkComponentButton*)component, announcement, true))
                    LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "radio button";
                break;
            case ComponentType.Slider:
                DescribeSlider((AtkComponentSlider*)component, announcement);
                LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "slider";
                break;
            case ComponentType.NumericInput:
                DescribeNumeric((AtkComponentNumericInput*)component, announcement);
                LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "number field";
                break;
            case ComponentType.TextInput:
                if (TryText(widget, out var text))
                    announcement.Value = text.Length == 0 ? "blank" : text;
                LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "edit";
                break;
            case ComponentType.List:
            case ComponentType.TreeList:
                DescribeList((AtkComponentList*)component, announcement);
                announcement.Role = "list";
                break;
            case ComponentType.DropDownList:
                DescribeDropDown((AtkComponentDropDownList*)component, announcement);
                LabelFromRow(widget, announcement, keepExistingName: true);
                announcement.Role = "drop-down list";
                break;
            default:
                LabelFromRow(widget, announcement, keepExistingName: true);
                break;
        }

        log($"    [widget] {type}: label={announcement.Label ?? "(none)"} role={announcement.Role ?? "(none)"} value={announcement.Value ?? "(none)"}");
    }

    /// <summary>
    /// What changed between two versions of an edited text: the inserted text, the deleted text, or else the whole new
    /// text.
    /// </summary>
    public static string EchoBetween(string before, string after)
    {
        // Counts the characters both texts share at the start. For "cat" to "cart" the prefix is 2
        // ("ca") and the suffix is 1 ("t"), so "r" is reported as added.
        var prefix = 0;
        var limit = Math.Min(before.Length, after.Length);
        while (prefix < limit && before[prefix] == after[prefix])
            prefix++;
        var suffix = 0;
        // The suffix stops where the prefix ends, so the two never overlap. For "aa" to "aaa" the
        // prefix is 2 and the suffix 0, which leaves one "a" added rather than a negative range.
        while (suffix < limit - prefix && before[^(1 + suffix)] == after[^(1 + suffix)])
            suffix++;
        var removed = before[prefix..^suffix];
        var added = after[prefix..^suffix];
        // Clearing a field reads as the removed text followed by "blank"; an empty text that was
        // already empty reads as just "blank".
        if (after.Length == 0)
            return removed.Length > 0 ? removed + " deleted, blank" : "blank";
        if (removed.Length == 0 && added.Length > 0)
            return added;
        if (added.Length == 0 && removed.Length > 0)
            return removed + " deleted";
        // When text is both inserted and deleted, as in a replacement, the whole new text is
        // spoken instead.
        return after;
    }

    /// <summary>
    /// Takes the row's caption as the label and its notes as the description, unless an existing label is to be kept.
    /// </summary>
    private static unsafe void LabelFromRow(AtkResNode* node, Announcement announcement, bool keepExistingName = false)
    {
        // Only a label with real characters is kept; a blank or whitespace label is still replaced
        // from the row.
        if (keepExistingName && !string.IsNullOrWhiteSpace(announcement.Label))
            return;
        var label = RowLabel(node, out var extras);
        if (label.Length > 0)
            announcement.Label = label;
        // A row with no notes leaves any existing description in place rather than clearing it.
        if (extras != null)
            announcement.Description = extras;
    }

    /// <summary>
    /// What a row adds to the thing just spoken: its own caption and the notes drawn beside it, minus whatever is already
    /// known to have been announced.
    /// </summary>
    public static unsafe string? RowNotes(AtkResNode* node, string? alreadySpoken)
    {
        var label = RowLabel(node, out var extras);
        var parts = new List<string>(2);
        // The row's caption is left out when it exactly matches what was just spoken, so it is not
        // said twice. The notes are always added.
        if (label.Length > 0 && !string.Equals(label, alreadySpoken, StringComparison.Ordinal))
            parts.Add(label);
        if (!string.IsNullOrEmpty(extras))
            parts.Add(extras);
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// The first visible text drawn beside a node in its row, and up to three further texts as notes.
    /// </summary>
    public static unsafe string RowLabel(AtkResNode* node, out string? extras)
    {
        extras = null;
        if (node == null || node->ParentNode == null)
            return string.Empty;
        string? label = null;
        var notes = new List<string>();
        // Siblings are walked from the head of the parent's list, so texts drawn before the node
        // count as well as those after it.
        for (var sibling = FirstSibling(node); sibling != null; sibling = sibling->NextSiblingNode)
        {
            // The node itself, hidden nodes, and nodes whose parent differs are skipped, so only
            // visible text sharing the node's parent is read.
            if (sibling == node || sibling->ParentNode != node->ParentNode || !sibling->NodeFlags.HasFlag(NodeFlags.Visible))
                continue;
            var text = sibling->GetAsAtkTextNode();
            if (text == null)
                continue;
            var value = NodeText.Read(text);
            if (value.Length == 0)
                continue;
            // The first non-empty text becomes the label. At most three more are kept as notes and
            // the rest are dropped.
            if (label == null)
                label = value;
            else if (notes.Count < 3)
                notes.Add(value);
        }

        if (notes.Count > 0)
            extras = string.Join(", ", notes);
        return label ?? string.Empty;
    }

    /// <summary>
    /// Whether another component in the node's row is a slider.
    /// </summary>
    private static unsafe bool SharesRowWithSlider(AtkResNode* node)
    {
        if (node == null || node->ParentNode == null)
            return false;
        for (var sibling = FirstSibling(node); sibling != null; sibling = sibling->NextSiblingNode)
        {
            if (sibling == node || sibling->ParentNode != node->ParentNode)
                continue;
            var component = sibling->GetAsAtkComponentNode();
            if (component == null || component->Component == null)
                continue;
            try
            {
                // Reading the component type may throw. The catch lets the scan move on to the
                // next sibling instead.
                if (component->Component->GetComponentType() == ComponentType.Slider)
                    return true;
            }
            catch
            {
                // An unreadable sibling is not a slider.
            }
        }

        return false;
    }

    /// <summary>
    /// The first node in the list of nodes that share this node's parent.
    /// </summary>
    private static unsafe AtkResNode* FirstSibling(AtkResNode* node)
    {
        var first = node;
        var parent = node->ParentNode;
        // The backward walk is capped at 256 steps, and it also stops on a link that points to
        // itself, so a looped or broken list cannot hang it.
        for (var guard = 0; guard < 256; guard++)
        {
            var previous = first->PrevSiblingNode;
            if (previous == null || previous->ParentNode != parent || previous == first)
                break;
            first = previous;
        }

        return first;
    }
    private static unsafe bool DescribeSlider(AtkComponentSlider* slider, Announcement announcement)
    {
        if (slider == null)
            return false;
        // "of max" is added only when the range is non-empty. A slider whose maximum is not above
        // its minimum speaks its bare value.
        announcement.Value = slider->MaxValue > slider->MinValue
            ? $"{slider->Value} of {slider->MaxValue}"
            : slider->Value.ToString();
        return true;
    }

    private static unsafe bool DescribeNumeric(AtkComponentNumericInput* numeric, Announcement announcement)
    {
        if (numeric == null)
            return false;
        var suffix = NodeText.ReadRaw(numeric->Suffix.Value);
        announcement.Value = suffix.Length > 0 ? $"{numeric->Value}{suffix}" : numeric->Value.ToString();
        return true;
    }

    /// <summary>
    /// The dropdown list above a node whose checkbox is the given component.
    /// </summary>
    private static unsafe AtkComponentDropDownList* EnclosingDropDown(AtkResNode* node, AtkComponentBase* component)
    {
        for (var ancestor = node->ParentNode; ancestor != null; ancestor = ancestor->ParentNode)
        {
            var owner = ancestor->GetAsAtkComponentNode();
            if (owner == null || owner->Component == null)
                continue;
            ComponentType type;
            try
            {
                // A component whose type cannot be read is passed over, and the search goes on to
                // the next ancestor.
                type = owner->Component->GetComponentType();
            }
            catch
            {
                continue;
            }

            if (type != ComponentType.DropDownList)
                continue;
            var dropDown = (AtkComponentDropDownList*)owner->Component;
            // A dropdown only counts when its own checkbox is the given component. Any other
            // dropdown further up is ignored.
            if (dropDown->Checkbox == component)
                return dropDown;
        }

        return null;
    }

    /// <summary>
    /// The component node that holds a dropdown, if any.
    /// </summary>
    private static unsafe AtkResNode* OwnerNodeOf(AtkComponentDropDownList* dropDown)
    {
        return dropDown->OwnerNode != null ? (AtkResNode*)dropDown->OwnerNode : null;
    }

    private static unsafe bool DescribeButton(AtkComponentButton* button, Announcement announcement, bool state)
    {
        if (button == null)
            return false;

        var label = NodeText.Read(button->ButtonTextNode);
        if (label.Length > 0)
            announcement.Label = label;
        if (state)
            announcement.Value = button->IsChecked ? "checked" : "not checked";
        // Unavailability is appended to the checked state, as in "checked, unavailable", rather
        // than replacing it.
        if (!button->IsEnabled && SpeakUnavailable)
            announcement.Value = string.IsNullOrEmpty(announcement.Value) ? "unavailable" : announcement.Value + ", unavailable";
        // Returns true only when the button has its own text, even if a state or unavailable value
        // was set.
        return label.Length > 0;
    }

    /// <summary>
    /// The label and position of the item a list has selected.
    /// </summary>
    private static unsafe bool DescribeList(AtkComponentList* list, Announcement announcement)
    {
        if (list == null)
            return false;

        var count = list->ListLength;
        var selected = list->SelectedItemIndex;
        if (count <= 0)
            return false;

        var label = ItemLabel(list, selected);
        if (!string.IsNullOrEmpty(label))
            announcement.Label = label;
        // The position is 1-based, so index 0 of 5 reads "1 of 5". An index outside the list gives
        // a label lookup but no position.
        if (selected >= 0 && selected < count)
            announcement.Position = $"{selected + 1} of {count}";
        return !string.IsNullOrEmpty(label) || announcement.Position != null;
    }

    private static unsafe bool DescribeDropDown(AtkComponentDropDownList* dropDown, Announcement announcement)
    {
        if (dropDown == null)
            return false;

        string? label = null;
        if (dropDown->Checkbox != null)
        {
            var text = NodeText.Read(dropDown->Checkbox->ButtonTextNode);
            if (text.Length > 0)
                label = text;
        }

        // The selected list item is the fallback when the checkbox shows no text.
        if (label == null && dropDown->List != null)
            label = ItemLabel(dropDown->List, dropDown->List->SelectedItemIndex);
        if (!string.IsNullOrEmpty(label))
            announcement.Value = label;
        return !string.IsNullOrEmpty(label);
    }

    private static unsafe string? ItemLabel(AtkComponentList* list, int index)
    {
        if (list == null || list->ItemLabels == null || index < 0 || index >= list->ListLength)
            return null;
        // An unreadable item label gives null instead of failing the whole description.
        try
        {
            var item = list->ItemLabels[index].Value;
            return item == null ? null : NodeText.ReadRaw(item);
        }
        catch
        {
            return null;
        }
    }
}
