using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

// Finds the picture nodes under a widget and says what each is: the icon id,
// the game path it resolves to, and whether it is drawn.
internal static partial class IconPicture
{
    // At 8 the walk can never loop, and it still exceeds any widget this reads.
    private const int MaxDepth = 8;

    // What one icon's answer found: its id, the raw game path and whether the
    // widget it was found on is drawn this frame.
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

        // Hidden pictures are kept too, and the caller decides.
        public bool Visible { get; }

        public override string ToString()
        {
            var visibility = Visible ? "shown" : "hidden";
            var content = IconId != 0 ? $"icon {IconId}" : "not an icon";
            var location = Path.Length > 0 ? $" at {Path}" : string.Empty;
            return $"node {NodeId} part {PartId}: {content}{location} ({visibility})";
        }
    }

    /// <summary>
    /// At most 12 pictures are gathered unless a limit is given.
    /// </summary>
    public static unsafe List<Found> Under(AtkResNode* widget, int limit = 12)
        => Under(widget, null, limit);

    public static unsafe List<Found> Under(AtkResNode* widget, List<string>? rejected, int limit = 12)
    {
        var found = new List<Found>(4);
        // A null widget gives an empty list.
        if (widget != null)
            Collect(widget, 0, found, rejected, limit);
        return found;
    }

    // The icons under a widget that can be named: a real icon id with a path
    // under ui/icon/. Drawn icons come first, then hidden ones, each in walk
    // order.
    public static unsafe List<Found> ContentIcons(AtkResNode* widget, List<string>?
    rejected = null)
    {
        var icons = new List<Found>(2);
        foreach (var found in Under(widget, rejected))
        {
            // Ids 0 and uint.MaxValue are skipped without adding a note to rejected.
            if (found.IconId == 0 || found.IconId == uint.MaxValue)
                continue;
            // Only pictures filed under ui/icon/ are named.
            if (!found.Path.StartsWith("ui/icon/", System.StringComparison.OrdinalIgnoreCase))
            {
                rejected?.Add(found.Path.Length == 0
                    ? $"node {found.NodeId}: icon {found.IconId} not named — its path could not be read"
                    : $"node {found.NodeId}: icon {found.IconId} not named — path is {found.Path}");
                continue;
            }
            icons.Add(found);
        }
        // With fewer than two icons there is nothing to reorder.
        if (icons.Count < 2)
            return icons;

        // Two passes keep walk order within the drawn icons and within the hidden ones.
        var ordered = new List<Found>(icons.Count);
        foreach (var icon in icons)
            if (icon.Visible) ordered.Add(icon);
        foreach (var icon in icons)
            if (!icon.Visible) ordered.Add(icon);
        return ordered;
    }

    private static unsafe void Collect(AtkResNode* node, int depth, List<Found> found, List<string>?
    rejected, int limit)
    {
        // Depths 0 through 8 are read. A null node is the ordinary end of a branch and adds no
        // note.
        if (node == null || depth > MaxDepth || found.Count >= limit)
        {
            if (node != null && rejected != null)
                rejected.Add(depth > MaxDepth
                    ? $"stopped at the depth limit of {MaxDepth}"
                    : $"stopped at the {limit} picture limit");
            return;
        }

        // A read can succeed and still carry a note. The picture is kept either way.
        if (TryRead(node, out var icon, out var why))
        {
            found.Add(icon);
            if (why != null && rejected != null)
                rejected.Add($"node {icon.NodeId}: icon read but {why}");
        }
        else if (why != null && rejected != null)
            rejected.Add($"node {node->NodeId}: {why}");

        // A component's own tree is walked before the node's children, so its pictures come
        // earlier in walk order.
        var component = node->GetAsAtkComponentNode();
        if (component != null && component->Component != null)
            CollectSiblings(component->Component->UldManager.RootNode, depth + 1, found, rejected, limit);
        CollectSiblings(node->ChildNode, depth + 1, found, rejected, limit);
    }

    private static unsafe void CollectSiblings(AtkResNode* start, int depth, List<Found> found, List<string>?
    rejected, int limit)
    {
        if (start == null)
            return;
        foreach (var address in NodeText.ChildrenInOrder(start))
        {
            // This check stops visiting the remaining siblings once the limit is reached.
            if (found.Count >= limit)
                return;
            Collect((AtkResNode*)address, depth, found, rejected, limit);
        }
    }

    // One picture node: the part it draws, the icon that part's texture came from and the texture's
    // path. False for a node that is not a picture, or one whose part cannot be found; why says what
    // was wrong, and stays null for a node that simply is not a picture.
    private static unsafe bool TryRead(AtkResNode* node, out Found found, out string? why)
    {
        found = default;
        why = null;
        var image = node->GetAsAtkImageNode();
        if (image == null)
            return false;
        var list = image->PartsList;
        if (list == null || list->Parts == null || image->PartId >= list->PartCount)
        {
            why = $"picture part {image->PartId} is outside its parts list";
            return false;
        }

        var visible = NodeText.IsVisibleWithAncestors(node);
        var asset = list->Parts[image->PartId].UldAsset;
        var resource = asset == null ? null : asset->AtkTexture.Resource;
        if (resource == null)
        {
            found = new Found(node->NodeId, image->PartId, 0, string.Empty, visible);
            why = "its texture is not loaded";
            return true;
        }

        var path = NodeText.ReadRaw(resource->FileName.Value);
        found = new Found(node->NodeId, image->PartId, resource->IconId, path, visible);
        if (path.Length == 0)
            why = "its path could not be read";
        return true;
    }
}
