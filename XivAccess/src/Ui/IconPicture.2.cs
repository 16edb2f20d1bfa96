using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>
/// Finds the game icon a widget is actually drawing, under any button, window
/// or bar it happens to sit inside.
/// </summary>
internal static partial class IconPicture
{
    /// <summary>
    /// Collect goes one level past this depth before stopping, so nodes down to depth MaxDepth are
    /// read.
    /// </summary>
    private const int MaxDepth = 8;

    /// <summary>
    /// The pictures under <paramref name="widget"/>, in reading order, up to
    /// <paramref name="limit"/> of them.
    /// </summary>
    public static unsafe List<Found> Under(AtkResNode* widget, int limit = 12)
    {
        return Under(widget, null, limit);
    }

    /// <summary>
    /// Every picture under <paramref name="widget"/>, and, when
    /// <paramref name="rejected"/> is given, why nodes were passed over.
    /// </summary>
    public static unsafe List<Found> Under(AtkResNode* widget, List<string>? rejected, int limit = 12)
    {
        var found = new List<Found>(4);
        // A null widget yields an empty list, not an error.
        if (widget != null)
            Collect(widget, 0, found, rejected, limit);
        return found;
    }

    /// <summary>
    /// Keeps the pictures that are game icons under <c>ui/icon/</c>, noting why
    /// the others were dropped, and orders them shown-before-hidden.
    /// </summary>
    public static unsafe List<Found> ContentIcons(AtkResNode* widget, List<string>? rejected = null)
    {
        var picked = new List<Found>(2);
        foreach (var image in Under(widget, rejected))
        {
            // Icon 0 and uint.MaxValue are dropped without being listed among the rejected nodes.
            if (image.IconId == 0 || image.IconId == uint.MaxValue)
                continue;
            if (!image.Path.StartsWith("ui/icon/", StringComparison.OrdinalIgnoreCase))
            {
                rejected?.Add(image.Path.Length == 0
                    ? $"node {image.NodeId}: icon {image.IconId} not named — its path could not be read"
                    : $"node {image.NodeId}: icon {image.IconId} not named — path is {image.Path}");
                continue;
            }

            picked.Add(image);
        }

        // With fewer than two, the order cannot change, so the list is returned without copying.
        if (picked.Count < 2)
            return picked;
        // Shown icons come first, then hidden ones; each group keeps its reading order.
        var orderedLazily = new List<Found>(picked.Count);
        foreach (var image in picked)
        {
            if (image.Visible)
                orderedLazily.Add(image);
        }

        foreach (var image in picked)
        {
            if (!image.Visible)
                orderedLazily.Add(image);
        }

        return orderedLazily;
    }

    private static unsafe void Collect(
        AtkResNode* node,
        int depth,
        List<Found> found,
        List<string>? rejected,
        int limit)
    {
        // Limit and depth are checked before reading, so the list never exceeds the limit; a null
        // node is skipped without recording a reason.
        if (node == null || depth > MaxDepth || found.Count >= limit)
        {
            if (node != null && rejected != null)
                rejected.Add(depth > MaxDepth ? $"stopped at the depth limit of {MaxDepth}" : $"stopped at the {limit} picture limit");
            return;
        }

        // A node can be kept and still carry a reason; it then appears both in the result and
        // among the rejections.
        if (TryRead(node, out var image, out var reason))
        {
            found.Add(image);
            if (reason != null && rejected != null)
                rejected.Add($"node {image.NodeId}: icon read but {reason}");
        }
        else if (reason != null && rejected != null)
        {
            rejected.Add($"node {node->NodeId}: {reason}");
        }

        var component = node->GetAsAtkComponentNode();
        // A component's own node tree is walked before the node's direct children, so its pictures
        // come first in reading order.
        if (component != null && component->Component != null)
            CollectSiblings(component->Component->UldManager.RootNode, depth + 1, found, rejected, limit);
        CollectSiblings(node->ChildNode, depth + 1, found, rejected, limit);
    }

    /// <summary>
    /// Visits <paramref name="start"/> and its siblings in reading order,
    /// stopping once the picture limit is reached.
    /// </summary>
    private static unsafe void CollectSiblings(
        AtkResNode* start,
        int depth,
        List<Found> found,
        List<string>? rejected,
        int limit)
    {
        if (start == null)
            return;
        foreach (var address in NodeText.ChildrenInOrder(start))
        {
            // Checked before each sibling so a full list stops the walk at once, without also
            // recording a stop reason for every remaining sibling.
            if (found.Count >= limit)
                return;
            Collect((AtkResNode*)address, depth, found, rejected, limit);
        }
    }

    internal readonly struct Found
    {
        public Found(uint nodeId, ushort partId, uint iconId, string path, bool visible)
        {
            NodeId = nodeId;
            PartId = partId;
            IconId = iconId;
            Path = path;
            Visible = visible;
        }

        public uint NodeId { get; }
        public ushort PartId { get; }
        public uint IconId { get; }
        public string Path { get; }
        public bool Visible { get; }

        public override string ToString()
        {
            var state = Visible ? "shown" : "hidden";
            var label = IconId != 0 ? $"icon {IconId}" : "not an icon";
            var where = Path.Length > 0 ? $" at {Path}" : string.Empty;
            return $"node {NodeId} part {PartId}: {label}{where} ({state})";
        }
    }
}
