using Dalamud.Bindings.ImGui;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.World;

namespace XivAccess.Ui;

/// <summary>
/// Every member reads through the client build check, so the layout constants below are only
/// meaningful while ClientBuildPin accepts the build.
/// </summary>
internal static unsafe class MainCrossSelection
{
    private const int GroupCount = 7;

    private const int RowSize = 232;

    private const int RowComponentSize = 24;

    private const int MaxRows = 128;

    /// <summary>Every exit that is not success routes through here, so a refusal can never go unnamed.</summary>
    private static bool Refuse(string reason, out string refusal)
    {
        // Always false, so a caller can refuse and return in one statement.
        refusal = reason;
        return false;
    }

    /// <summary>The refusal reason for the client build when it cannot be trusted, or null when it can be — for the
    /// callers gating through this class's reads.</summary>
    public static string? BuildRefusal()
    {
        return ClientBuildPin.Refusal;
    }

    /// <summary>
    /// The selected command of the controller main menu: its group tab (one of seven), the row the
    /// group's list has selected among its rows, and the texts the menu prints for them. Anything
    /// that does not have the traced shape is refused with its reason, never guessed at.
    /// </summary>
    public static bool TryRead(AtkUnitBase* addon, List<(uint Id, string Text)> fragments, out Snapshot snapshot, out string refusal)
    {
        snapshot = default;
        string? build = BuildRefusal();
        if (!string.IsNullOrEmpty(build))
        {
            return Refuse(build, out refusal);
        }
        if (addon == null || addon->UldManager.NodeList == null)
        {
            return Refuse("the main menu has no node list", out refusal);
        }

        string title = addon->WindowNode != null && addon->WindowNode->Component != null
            ? NodeText.CollectFrom((AtkResNode*)addon->WindowNode->Component->OwnerNode, fragments)
            : string.Empty;

        // The group tabs and the list, in the window's own node order.
        Span<nint> groups = stackalloc nint[GroupCount];
        int groupsFound = 0;
        AtkComponentList* list = null;
        List<string> loose = new();
        for (int i = 0; i < addon->UldManager.NodeListCount && i < MaxRows * GroupCount; i++)
        {
            AtkResNode* node = addon->UldManager.NodeList[i];
            if (node == null)
            {
                continue;
            }
            if (Widget.TryResolve(node, out AtkComponentBase* component, out ComponentType type))
            {
                if (type == ComponentType.RadioButton)
                {
                    if (groupsFound == GroupCount)
                    {
                        return Refuse($"the main menu has more than {GroupCount} group tabs", out refusal);
                    }
                    groups[groupsFound++] = (nint)component;
                }
                else if (type == ComponentType.List && NodeText.IsVisibleWithAncestors(node))
                {
                    if (list != null)
                    {
                        return Refuse("the main menu shows more than one command list", out refusal);
                    }
                    list = (AtkComponentList*)component;
                }
                continue;
            }
            // Loose text outside the tabs and the list: the menu's hint line.
            AtkTextNode* text = node->GetAsAtkTextNode();
            if (text != null && NodeText.IsVisibleWithAncestors(node))
            {
                string value = NodeText.Read(text);
                if (value.Length > 0 && value != title)
                {
                    loose.Add(value);
                }
            }
        }
        if (groupsFound != GroupCount)
        {
            return Refuse($"the main menu has {groupsFound} group tabs, not {GroupCount}", out refusal);
        }

        int group = -1;
        for (int i = 0; i < GroupCount; i++)
        {
            if (((AtkComponentButton*)groups[i])->IsChecked)
            {
                if (group >= 0)
                {
                    return Refuse($"group tabs {group + 1} and {i + 1} are both selected", out refusal);
                }
                group = i;
            }
        }
        if (group < 0)
        {
            return Refuse("no group tab is selected", out refusal);
        }
        AtkComponentButton* tab = (AtkComponentButton*)groups[group];
        string section = NodeText.Read(tab->ButtonTextNode);
        if (section.Length == 0)
        {
            section = Tooltip.For((AtkResNode*)tab->OwnerNode);
        }
        if (section.Length == 0)
        {
            return Refuse($"group tab {group + 1} has no name", out refusal);
        }

        if (list == null)
        {
            return Refuse("the main menu shows no command list", out refusal);
        }
        int count = list->ListLength;
        if (count <= 0 || count > MaxRows)
        {
            return Refuse($"the command list reports {count} rows", out refusal);
        }
        int row = list->SelectedItemIndex;
        if (row < 0 || row >= count)
        {
            return Refuse($"the selected row {row} is outside the list's {count} rows", out refusal);
        }
        AtkComponentListItemRenderer* renderer = list->GetItemRenderer(row);
        if (renderer == null || renderer->OwnerNode == null)
        {
            return Refuse($"row {row + 1} has no renderer", out refusal);
        }

        // The row's first text is the command, the rest describe it.
        NodeText.CollectFrom((AtkResNode*)renderer->OwnerNode, fragments);
        if (fragments.Count == 0)
        {
            return Refuse($"row {row + 1} shows no text", out refusal);
        }
        string label = fragments[0].Text;
        List<string> rest = new(fragments.Count);
        for (int i = 1; i < fragments.Count; i++)
        {
            if (fragments[i].Text != label && !rest.Contains(fragments[i].Text))
            {
                rest.Add(fragments[i].Text);
            }
        }

        snapshot = new Snapshot(group, row, count, title, section, label, string.Join(", ", rest), string.Join(". ", loose));
        refusal = string.Empty;
        return true;
    }

    internal readonly record struct Snapshot(
        int Group,
        int Row,
        int Count,
        string Title,
        string Section,
        string Label,
        string Description,
        string Hint);
}
