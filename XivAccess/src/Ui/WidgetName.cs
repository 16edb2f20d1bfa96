using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>
/// The caption of a widget, taken from its own text, its row, its tooltip, its icon or the focused node.
/// </summary>
internal static class WidgetName
{
    /// <summary>
    /// The plugin's own names for icons, or empty when none were loaded.
    /// </summary>
    public static PictureNames Pictures { get; set; } = PictureNames.Empty;

    /// <summary>
    /// The game's own names for icons, or empty when none were loaded.
    /// </summary>
    public static GameIconNames GameNames { get; set; } = GameIconNames.Empty;

    /// <summary>
    /// A widget's caption, or empty when none was found.
    /// </summary>
    public static unsafe string Of(AtkResNode* widget, AtkResNode* focusedNode, List<(uint Id, string Text)> scratch)
    {
        return Of(widget, focusedNode, scratch, out _);
    }

    /// <summary>
    /// The name and the place it was read from, so the log can say which kind of caption a widget has.
    /// </summary>
    public static unsafe string Of(AtkResNode* widget, AtkResNode* focusedNode, List<(uint Id, string Text)> scratch, out string route)
    {
        // The route is "none" whenever no caption is found.
        route = "none";
        if (widget == null && focusedNode == null)
            return string.Empty;

        if (widget != null)
        {
            // The order is: text inside the widget, then row text, then tooltip, then icon names,
            // then the focused node. The first non-empty source wins.
            var inside = NodeText.CollectFrom(widget, scratch);
            if (inside.Length > 0)
            {
                route = "inside the widget";
                return inside;
            }

            var beside = Widget.RowLabel(widget, out _);
            if (beside.Length > 0)
            {
                route = "beside it in the row";
                return beside;
            }
        }

        // What a tooltip already says about the focused node or the widget.
        var hint = Tooltip.ForAny(focusedNode, widget, out var hintRoute);
        // A tooltip can name the widget even when both the widget and the focused node are
        // null-free but textless.
        if (hint.Length > 0)
        {
            route = "tooltip (" + hintRoute + ")";
            return hint;
        }

        // Each content icon is tried in turn, and the first icon that has any name gives the
        // caption.
        if (widget != null)
            foreach (var icon in IconPicture.ContentIcons(widget))
            {
                // The game's own name comes before the plugin's.
                var game = GameNames.For(icon.IconId);
                if (game != null)
                {
                    route = $"the game's own name for icon {icon.IconId}";
                    return game;
                }

                var local = Pictures.For(icon.IconId);
                if (local != null)
                {
                    route = $"our own name for icon {icon.IconId}";
                    return local;
                }
            }

        // Last, the text of the focused node itself, when it is not the widget.
        if (focusedNode != null && focusedNode != widget)
        {
            var direct = NodeText.CollectFrom(focusedNode, scratch);
            if (direct.Length > 0)
            {
                route = "the focused node itself";
                return direct;
            }
        }

        return string.Empty;
    }
}
