using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>
/// The game's hover description, read where the game shows it.
/// <para>
/// <see cref="AtkStage.TooltipManager"/> knows which node the game is showing the tooltip for, and the
/// <c>Tooltip</c> addon holds the panel it rendered.
/// </para>
/// </summary>
internal static unsafe partial class Tooltip
{
    /// <summary>
    /// One list shared by every call; what it holds is overwritten each time, so it is good only
    /// until the next read.
    /// </summary>
    private static readonly List<(uint Id, string Text)> Scratch = new();

    /// <summary>
    /// The tooltip the game is DISPLAYING for exactly this focus target, and how it was read.
    /// <para>
    /// Displayed means the manager's target node is the focused node or its widget, so a panel that is open
    /// but belongs to a different control returns empty rather than somebody else's text.
    /// </para>
    /// </summary>
    public static string Displayed(AtkResNode* focusedNode, AtkResNode* widget, out string why)
    {
        why = "not checked";
        if ((nint)focusedNode == 0 && (nint)widget == 0)
        {
            return string.Empty;
        }

        try
        {
            var stage = AtkStage.Instance();
            if ((nint)stage == 0)
            {
                why = "no Atk stage";
                return string.Empty;
            }

            var displayed = stage->TooltipManager.TargetNode;
            if ((nint)displayed == 0)
            {
                why = "the game is not displaying a tooltip";
                return string.Empty;
            }

            // Pointer comparison only: a tooltip shown for a child of the widget, rather than the
            // widget itself, does not count.
            if ((nint)displayed != (nint)focusedNode && (nint)displayed != (nint)widget)
            {
                why = "the displayed tooltip belongs to a different control";
                return string.Empty;
            }

            // The panel itself, the Tooltip addon.
            var manager = RaptureAtkUnitManager.Instance();
            if ((nint)manager == 0)
            {
                why = "no UI manager";
                return string.Empty;
            }

            var panel = manager->GetAddonByName("Tooltip");
            if ((nint)panel == 0)
            {
                why = "the Tooltip window is not loaded";
                return string.Empty;
            }

            // A loaded but hidden panel can still hold the text of an earlier tooltip, so it is
            // read only while ready and visible.
            if (!panel->IsReady || !panel->IsVisible || (nint)panel->RootNode == 0)
            {
                why = "the Tooltip window is loaded but not on screen yet";
                return string.Empty;
            }

            var text = NodeText.CollectFrom(panel->RootNode, Scratch);
            why = text.Length == 0 ? "the Tooltip window is on screen but empty" : "read from the displayed panel";
            return text;
        }
        catch (Exception error)
        {
            why = "threw " + error.GetType().Name;
            return string.Empty;
        }
    }

    /// <summary>
    /// Anything the game will show for <paramref name="focusedNode"/>, and where it came from: the focused
    /// node, then the widget, then the widget's collision node.
    /// </summary>
    public static string ForAny(AtkResNode* focusedNode, AtkResNode* widget, out string source)
    {
        var text = For(focusedNode);
        if (text.Length > 0)
        {
            source = "focused node";
            return text;
        }

        if ((nint)widget != 0)
        {
            // When the widget is the focused node it was already tried, so that lookup is skipped;
            // its collision node is still tried.
            if ((nint)widget != (nint)focusedNode)
            {
                text = For(widget);
                if (text.Length > 0)
                {
                    source = "widget node";
                    return text;
                }
            }

            var comp = widget->GetAsAtkComponentNode();
            if ((nint)comp != 0 && (nint)comp->Component != 0)
            {
                text = For(FindCollision(comp->Component));
                if (text.Length > 0)
                {
                    source = "widget collision node";
                    return text;
                }
            }
        }

        source = "none";
        return string.Empty;
    }

    /// <summary>
    /// The tooltip text the game has attached to exactly this node, or empty.
    /// </summary>
    public static string For(AtkResNode* node)
    {
        if ((nint)node == 0)
        {
            return string.Empty;
        }

        var stage = AtkStage.Instance();
        if ((nint)stage == 0 || (nint)stage->TooltipManager.Tooltips == 0)
        {
            return string.Empty;
        }

        for (var i = 0; i < stage->TooltipManager.TooltipCount; i++)
        {
            ref var tooltip = ref stage->TooltipManager.Tooltips[i];
            if ((nint)tooltip.Node == (nint)node)
            {
                return NodeText.ReadRaw(tooltip.Text.Value);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The collision node in a component's own nodes: the node the game attaches a control's tooltip to.
    /// </summary>
    public static AtkResNode* FindCollision(AtkComponentBase* component)
    {
        if ((nint)component == 0 || (nint)component->UldManager.NodeList == 0)
        {
            return null;
        }

        for (var i = 0; i < component->UldManager.NodeListCount; i++)
        {
            var node = component->UldManager.NodeList[i];
            if ((nint)node != 0 && (nint)node->GetAsAtkCollisionNode() != 0)
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>How many nodes have a tooltip attached, for the diagnostics.</summary>
    public static int RegisteredCount()
    {
        var stage = AtkStage.Instance();
        return (nint)stage == 0 ? 0 : stage->TooltipManager.TooltipCount;
    }
}
