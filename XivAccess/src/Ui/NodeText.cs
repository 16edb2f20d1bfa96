using Dalamud.Game.Text.SeStringHandling;
using FFXIVClientStructs.FFXIV.Client.System.String;
using FFXIVClientStructs.FFXIV.Component.GUI;

using XivAccess.Diagnostics;

namespace XivAccess.Ui;

internal static unsafe partial class NodeText
{
    /// <summary>
    /// Caps the nodes one walk may visit, so a looped or corrupt tree still ends; the sibling and
    /// child lists stop at the same number.
    /// </summary>
    private const int MaxNodesVisited = 8192;

    /// <summary>
    /// The deepest level a walk descends to; the root is depth 0, so 17 levels are read in all.
    /// </summary>
    private const int MaxDepth = 16;

    /// <summary>
    /// Caps the pieces of text one call gathers, keeping what is spoken short; a walk stops adding
    /// once the list holds this many.
    /// </summary>
    private const int MaxFragments = 24;

    /// <summary>
    /// The text of a focused node, read from the widget that owns it, or from the node itself when that
    /// widget has nothing to say.
    /// </summary>
    public static string Collect(AtkResNode* node, AtkUnitBase* owningAddon, List<(uint Id, string Text)> fragments,
        out string route)
    {
        // The list is reused between calls, so whatever it held from the last read is dropped
        // before anything else.
        fragments.Clear();
        route = "node itself";
        if ((nint)node == 0)
        {
            return string.Empty;
        }

        var visited = 0;
        // The owning widget is read rather than the bare node, because a focused node is often a
        // collision or image node with no text of its own.
        var target = ResolveFocusTarget(node, owningAddon, ref route);
        Walk(target, 0, ref visited, fragments);
        // Only when the widget yielded nothing and is a different node; when the target is the
        // node itself, walking it again would read the same nothing.
        if (fragments.Count == 0 && (nint)target != (nint)node)
        {
            // The second walk gets a fresh budget, not what the first one left over.
            visited = 0;
            route += " (empty, fell back to the node itself)";
            Walk(node, 0, ref visited, fragments);
        }

        if (fragments.Count == 0)
        {
            return string.Empty;
        }
        return Join(fragments);
    }

    /// <summary>Everything readable under <paramref name="node"/>.</summary>
    public static string CollectFrom(AtkResNode* node, List<(uint Id, string Text)> fragments)
    {
        fragments.Clear();
        if ((nint)node == 0)
        {
            return string.Empty;
        }

        var visited = 0;
        Walk(node, 0, ref visited, fragments);
        return fragments.Count != 0 ? Join(fragments) : string.Empty;
    }

    private static string Join(List<(uint Id, string Text)> fragments)
    {
        // Ordinal, so two fragments count as repeats only when they match character for character;
        // the first one seen keeps its place.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>(fragments.Count);
        foreach (var (_, text) in fragments)
        {
            if (seen.Add(text))
            {
                list.Add(text);
            }
        }
        return string.Join(", ", list);
    }

    /// <summary>True when <see cref="CollectContext"/> stopped at the node budget, not because it ran out of nodes.</summary>
    public static bool Truncated { get; private set; }

    /// <summary>
    /// The context around a control: what the player should hear before the control's own label.
    /// Gathered from the addon's root node, which holds the window title, the tab captions and the
    /// section captions.
    /// <para>
    /// <paramref name="spokenElsewhere"/> names the text nodes that are spoken by another route; those are
    /// left out here.
    /// </para>
    /// </summary>
    public static string CollectContext(AtkUnitBase* addon, List<(uint Id, string Text)> fragments,
        Func<uint, bool> spokenElsewhere = null)
    {
        fragments.Clear();
        // Reset on every call, so a read that returns early never reports an earlier call's
        // truncation.
        Truncated = false;
        if ((nint)addon == 0 || (nint)addon->RootNode == 0)
        {
            return string.Empty;
        }

        var visited = 0;
        WalkContext(addon->RootNode, 0, ref visited, fragments, spokenElsewhere);
        if (fragments.Count == 0)
        {
            return string.Empty;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>(fragments.Count);
        foreach (var (_, text) in fragments)
        {
            if (seen.Add(text))
            {
                list.Add(text);
            }
        }
        // Context pieces are joined with full stops, unlike the commas of a control's own text, so
        // each caption is heard as its own phrase.
        return string.Join(". ", list);
    }

    private static void WalkContext(AtkResNode* node, int depth, ref int visited,
        List<(uint Id, string Text)> fragments, Func<uint, bool> spokenElsewhere)
    {
        if ((nint)node == 0 || depth > MaxDepth || fragments.Count >= MaxFragments)
        {
            return;
        }
        // The count goes up before the check, so it is exactly MaxNodesVisited + 1 on the first
        // node past the budget; Truncated is set only then, not on every later refusal.
        if (++visited > MaxNodesVisited)
        {
            if (visited == MaxNodesVisited + 1)
            {
                Truncated = true;
            }
            return;
        }
        // A hidden node keeps its last text, so it is skipped.
        if (((uint)node->NodeFlags & (uint)NodeFlags.Visible) == 0)
        {
            return;
        }

        // A button, a checkbox, a slider, a list: its text is its own label, not context. Only plain
        // base components are walked through.
        var comp = node->GetAsAtkComponentNode();
        if ((nint)comp != 0)
        {
            var plainBase = false;
            if ((nint)comp->Component != 0)
            {
                // Reading the component type can throw on a half-built component; that is treated
                // as not plain base, so the node is skipped.
                try { plainBase = comp->Component->GetComponentType() == ComponentType.Base; }
                catch { plainBase = false; }
            }

            if (!plainBase)
            {
                return;
            }
        }

        var text = node->GetAsAtkTextNode();
        if ((nint)text != 0)
        {
            // A text node is a leaf here: whether it is taken or left out, nothing beneath it is
            // walked.
            if (spokenElsewhere == null || !spokenElsewhere(node->NodeId))
            {
                TakeText(text, fragments);
            }
            return;
        }

        foreach (var child in ChildrenInOrder(node->ChildNode))
        {
            if (fragments.Count >= MaxFragments)
            {
                return;
            }
            WalkContext((AtkResNode*)child, depth + 1, ref visited, fragments, spokenElsewhere);
        }
    }

    /// <summary>
    /// The children of a node, both kinds.
    /// <para>
    /// The chain through <see cref="AtkResNode.ChildNode"/> is the markup order, but a component's own nodes
    /// are not always on it: they live in the component's own UldManager and are only tied to the node
    /// through <c>ParentNode</c>.
    /// </para>
    /// </summary>
    public static List<nint> ChildrenOf(AtkResNode* parent, Journalist log = null)
    {
        if ((nint)parent == 0)
        {
            return new List<nint>(0);
        }
        // The sibling chain comes first, so markup order is kept and the component's extra nodes
        // are appended after it.
        var list = ChildrenInOrder(parent->ChildNode);
        var chain = list.Count;
        var comp = parent->GetAsAtkComponentNode();
        if ((nint)comp != 0 && (nint)comp->Component != 0)
        {
            var nodes = comp->Component->UldManager.NodeList;
            var count = comp->Component->UldManager.NodeListCount;
            for (var i = 0; i < count && i < MaxNodesVisited && (nint)nodes != 0; i++)
            {
                var n = nodes[i];
                // Only nodes whose parent is this very node are added, and none already in the
                // list, so a node found both ways is listed once.
                if ((nint)n != 0 && (nint)n->ParentNode == (nint)parent && !list.Contains((nint)n))
                {
                    list.Add((nint)n);
                }
            }
        }

        // Once per component, when the two routes disagree.
        if (log != null && list.Count != chain && ComponentRouteReported.Add((nint)parent))
        {
            log($"    [children] node {parent->NodeId}: the sibling chain reached {chain}, " +
                $"its own component tree brings that to {list.Count}");
        }

        return list;
    }

    private static readonly HashSet<nint> ComponentRouteReported = new();

    /// <summary>
    /// Every sibling of <paramref name="start"/>, in the order the markup draws them.
    /// <para>
    /// Each node's <see cref="AtkResNode.PrevSiblingNode"/> steps back towards the first sibling, so those come
    /// first, in reverse of how they were reached, then the node itself, then the ones after it.
    /// </para>
    /// </summary>
    public static List<nint> ChildrenInOrder(AtkResNode* start)
    {
        var children = new List<nint>(8);
        if ((nint)start == 0)
        {
            return children;
        }

        var parent = start->ParentNode;
        var before = new List<nint>(8);
        // Stops at a node with a different parent or one already seen, so a broken or looped back
        // link cannot repeat nodes or run away.
        for (var p = start->PrevSiblingNode; (nint)p != 0 && before.Count < MaxNodesVisited; p = p->PrevSiblingNode)
        {
            if ((nint)p->ParentNode != (nint)parent || before.Contains((nint)p))
            {
                break;
            }
            before.Add((nint)p);
        }
        // The back links were followed from the nearest sibling outward; reversing puts the first
        // sibling first.
        before.Reverse();
        children.AddRange(before);
        children.Add((nint)start);

        var after = start->NextSiblingNode;
        for (var n = after; (nint)n != 0 && children.Count < MaxNodesVisited; n = n->NextSiblingNode)
        {
            if ((nint)n->ParentNode != (nint)parent || children.Contains((nint)n))
            {
                break;
            }
            children.Add((nint)n);
        }

        return children;
    }

    /// <summary>
    /// The node whose text we actually want. Tries the collision node's owner first, then the ancestors,
    /// then (if still nothing) scans the addon for a component whose own NodeList contains the target.
    /// </summary>
    public static AtkResNode* ResolveFocusTarget(AtkResNode* node, AtkUnitBase* addon)
    {
        var route = string.Empty;
        // A null node gives null rather than being passed on, since the private overload reads it
        // without a check.
        return (nint)node != 0 ? ResolveFocusTarget(node, addon, ref route) : null;
    }

    /// <summary>
    /// The route is returned too, so the diagnostics can tell which way the target was found.
    /// </summary>
    private static AtkResNode* ResolveFocusTarget(AtkResNode* node, AtkUnitBase* addon, ref string route)
    {
        // A collision node ties itself to the widget that owns it.
        var collision = node->GetAsAtkCollisionNode();
        // A collision node with no linked component, or one whose owner is null, falls through to
        // the parent chain.
        if ((nint)collision != 0 && (nint)collision->LinkedComponent != 0)
        {
            var owner = collision->LinkedComponent->OwnerNode;
            if ((nint)owner != 0)
            {
                route = "collision.LinkedComponent";
                return (AtkResNode*)owner;
            }
        }

        var current = node->ParentNode;
        // The first component ancestor within MaxDepth wins; depth is reported from 1 for the
        // direct parent.
        for (var depth = 0; (nint)current != 0 && depth < MaxDepth; current = current->ParentNode, depth++)
        {
            if ((nint)current->GetAsAtkComponentNode() != 0)
            {
                route = $"parent chain (depth {depth + 1})";
                return current;
            }
        }

        if ((nint)addon != 0)
        {
            var owner = FindOwningComponentNode(node, addon);
            if ((nint)owner != 0)
            {
                route = "addon node scan";
                return owner;
            }
        }

        // When every route fails the focused node is its own target.
        return node;
    }

    private static AtkResNode* FindOwningComponentNode(AtkResNode* target, AtkUnitBase* addon)
    {
        var nodes = addon->UldManager.NodeList;
        var count = addon->UldManager.NodeListCount;
        // A null list or a count of zero or less means there is nothing to scan; NodeListCount is
        // trusted only after this check.
        if ((nint)nodes == 0 || count <= 0)
        {
            return null;
        }

        // The first component listing the target wins, in the addon's NodeList order; only one
        // level of nesting is searched.
        for (var i = 0; i < count; i++)
        {
            var node = nodes[i];
            if ((nint)node == 0)
            {
                continue;
            }

            var component = node->GetAsAtkComponentNode();
            if ((nint)component == 0 || (nint)component->Component == 0)
            {
                continue;
            }

            var subNodes = component->Component->UldManager.NodeList;
            var subCount = component->Component->UldManager.NodeListCount;
            if ((nint)subNodes == 0 || subCount <= 0)
            {
                continue;
            }

            for (var s = 0; s < subCount; s++)
            {
                if ((nint)subNodes[s] == (nint)target)
                {
                    return node;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Writes the tree under a node, one line per node, for the diagnostics.
    /// </summary>
    public static void DumpTree(AtkResNode* node, Action<string> line, int maxNodes = 160)
    {
        var budget = maxNodes;
        DumpNode(node, 0, ref budget, line);
        // The budget only reaches zero when the cap was hit, or when the tree held exactly
        // maxNodes nodes, so the note can show in that case too.
        if (budget <= 0)
        {
            line($"        (stopped at the {maxNodes} node cap)");
        }
    }

    private static void DumpNode(AtkResNode* node, int depth, ref int budget, Action<string> line)
    {
        if ((nint)node == 0 || depth > MaxDepth || budget <= 0)
        {
            return;
        }
        // Spent before the line is written, so a node counts against the budget even if its
        // children are cut off.
        budget--;

        var indent = new string(' ', 8 + depth * 2);
        var visible = ((uint)node->NodeFlags & (uint)NodeFlags.Visible) != 0;

        var text = string.Empty;
        var textNode = node->GetAsAtkTextNode();
        if ((nint)textNode != 0)
        {
            var read = Read(textNode);
            // An empty read is logged with the raw buffer fields, to tell an empty string from one
            // the parser could not read.
            text = read.Length > 0 ? $" text=\"{read}\"" : $" text=(empty) [{DescribeRaw(textNode)}]";
        }

        var collision = node->GetAsAtkCollisionNode();
        if ((nint)collision != 0)
        {
            text += $" linked=0x{(nint)collision->LinkedComponent:x}";
        }

        var comp = node->GetAsAtkComponentNode();
        if ((nint)comp != 0)
        {
            var isButton = (nint)node->GetAsAtkComponentButton() != 0;
            var kind = Widget.TryResolve(node, out _, out var componentType) ? componentType.ToString() : "unknown";
            text += $" component=0x{(nint)comp->Component:x} kind={kind}{(isButton ? " (button)" : string.Empty)}";
            if (isButton)
            {
                var buttonText = node->GetAsAtkComponentButton()->ButtonTextNode;
                text += (nint)buttonText != 0 ? $" buttonText=\"{Read(buttonText)}\"" : " buttonText=(null)";
            }
        }

        line($"{indent}[{node->NodeId}] {node->Type} visible={visible} alpha={node->Color.A}{text}");

        // The component tree comes first, the node's own children after it.
        if ((nint)comp != 0 && (nint)comp->Component != 0)
        {
            var componentRoot = comp->Component->UldManager.RootNode;
            if ((nint)componentRoot != 0)
            {
                line($"{indent}  (component tree)");
                DumpSiblings(componentRoot, depth + 2, ref budget, line);
            }
            else
            {
                // Without a root node the manager still keeps a flat list.
                var subNodes = comp->Component->UldManager.NodeList;
                var subCount = comp->Component->UldManager.NodeListCount;
                line($"{indent}  (component has no root node; flat list of {subCount})");
                // Rechecked every pass, so the flat list stops as soon as the shared budget runs
                // out.
                for (var i = 0; i < subCount && budget > 0; i++)
                {
                    if ((nint)subNodes != 0 && (nint)subNodes[i] != 0)
                    {
                        DumpNode(subNodes[i], depth + 2, ref budget, line);
                    }
                }
            }
        }

        DumpSiblings(node->ChildNode, depth + 1, ref budget, line);
    }

    private static void DumpSiblings(AtkResNode* start, int depth, ref int budget, Action<string> line)
    {
        if ((nint)start == 0)
        {
            return;
        }

        foreach (var child in ChildrenInOrder(start))
        {
            if (budget <= 0)
            {
                return;
            }
            DumpNode((AtkResNode*)child, depth, ref budget, line);
        }
    }

    /// <summary>One node's text, parsed as a SeString, or as plain text when that yields nothing.</summary>
    public static string Read(AtkTextNode* node)
    {
        if ((nint)node == 0)
        {
            return string.Empty;
        }

        try
        {
            var span = node->NodeText.AsSpan();
            if (!span.IsEmpty)
            {
                // The SeString parse drops the game's payloads; when nothing is left, the raw
                // string is read as plain text instead.
                var parsed = Clean(SeString.Parse(span).TextValue);
                if (parsed.Length > 0)
                {
                    return parsed;
                }
            }
            return Clean(node->NodeText.ToString());
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string Read(Utf8String* text) =>
        TryRead(text, out var value) ? value : string.Empty;

    /// <summary>
    /// Every ancestor flagged visible, not just the node itself.
    /// <para>
    /// A node's own flag can stay set after its container is hidden, so the whole chain is checked.
    /// </para>
    /// </summary>
    public static bool IsVisibleWithAncestors(AtkResNode* node)
    {
        var depth = 0;
        for (var current = node; (nint)current != 0; current = current->ParentNode)
        {
            if (((uint)current->NodeFlags & (uint)NodeFlags.Visible) == 0)
            {
                return false;
            }

            // A chain deeper than this is not trusted.
            if (++depth >= 32)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a NUL-terminated UTF-8 SeString of up to 4096 bytes.
    /// </summary>
    public static string ReadRaw(byte* text)
    {
        if ((nint)text == 0)
        {
            return string.Empty;
        }

        try
        {
            var length = 0;
            // Scans at most 4096 bytes, so a string with no terminator in that range is cut there
            // rather than read without end.
            for (; length < 4096 && text[length] != 0; length++) { }
            if (length == 0)
            {
                return string.Empty;
            }

            var bytes = new ReadOnlySpan<byte>(text, length);
            return Clean(SeString.Parse(bytes).TextValue);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// One line describing what an empty read was made of.
    /// </summary>
    public static string DescribeRaw(AtkTextNode* node)
    {
        if ((nint)node == 0)
        {
            return "(null)";
        }

        try
        {
            ref readonly var s = ref node->NodeText;
            return $"ptr=0x{(nint)s.StringPtr.Value:x} bufSize={s.BufSize} bufUsed={s.BufUsed} " +
                   $"len={s.StringLength} inline={s.IsUsingInlineBuffer}";
        }
        catch (Exception error)
        {
            return $"(unreadable: {error.GetType().Name})";
        }
    }

    // --- tree walk --------------------------------------------------------------------------

    private static void Walk(AtkResNode* node, int depth, ref int visited,
        List<(uint Id, string Text)> fragments)
    {
        // visited is counted only after the cheaper checks pass, so a null node or a full list
        // costs no budget.
        if ((nint)node == 0 || depth > MaxDepth || fragments.Count >= MaxFragments ||
            ++visited > MaxNodesVisited)
        {
            return;
        }

        if (((uint)node->NodeFlags & (uint)NodeFlags.Visible) == 0)
        {
            return;
        }

        var text = node->GetAsAtkTextNode();
        if ((nint)text != 0)
        {
            var value = Read(text);
            if (value.Length > 0)
            {
                fragments.Add((node->NodeId, value));
            }
            return;
        }

        var comp = node->GetAsAtkComponentNode();
        if ((nint)comp != 0 && (nint)comp->Component != 0)
        {
            var before = fragments.Count;
            var button = node->GetAsAtkComponentButton();
            if ((nint)button != 0)
            {
                TakeText(button->ButtonTextNode, fragments);
            }

            // A button's own label takes the place of its parts; the component tree is walked only
            // when that label added nothing.
            if (fragments.Count == before)
            {
                WalkComponent(comp->Component, depth + 1, ref visited, fragments);
            }
            return;
        }

        // Everything else, container nodes especially, just passes through.
        WalkSiblings(node->ChildNode, depth + 1, ref visited, fragments);
    }

    private static void WalkComponent(AtkComponentBase* component, int depth, ref int visited,
        List<(uint Id, string Text)> fragments)
    {
        // A component's drawn content hangs under its root node. Without one, the flat NodeList is read
        // for its visible text nodes.
        var root = component->UldManager.RootNode;
        if ((nint)root != 0)
        {
            WalkSiblings(root, depth, ref visited, fragments);
            return;
        }

        var nodes = component->UldManager.NodeList;
        var count = component->UldManager.NodeListCount;
        if ((nint)nodes == 0 || count <= 0)
        {
            return;
        }

        // Here each node gets the full ancestor check rather than the flag alone, since this flat
        // route never passed through its parents.
        for (var i = 0; i < count && fragments.Count < MaxFragments; i++)
        {
            if (++visited > MaxNodesVisited)
            {
                return;
            }
            var node = nodes[i];
            if ((nint)node == 0)
            {
                continue;
            }

            var text = node->GetAsAtkTextNode();
            if ((nint)text != 0 && IsVisibleWithAncestors(node))
            {
                TakeText(text, fragments);
            }
        }
    }

    private static void TakeText(AtkTextNode* text, List<(uint Id, string Text)> fragments)
    {
        if ((nint)text == 0 || fragments.Count >= MaxFragments)
        {
            return;
        }

        if (((uint)text->AtkResNode.NodeFlags & (uint)NodeFlags.Visible) == 0)
        {
            return;
        }

        var value = Read(text);
        if (value.Length > 0)
        {
            fragments.Add((text->AtkResNode.NodeId, value));
        }
    }

    /// <summary>
    /// Walks a chain of siblings from its head, whichever node of it the caller handed us.
    /// </summary>
    private static void WalkSiblings(AtkResNode* start, int depth, ref int visited,
        List<(uint Id, string Text)> fragments)
    {
        if ((nint)start == 0)
        {
            return;
        }

        for (var head = HeadOfSiblings(start);
             (nint)head != 0 && fragments.Count < MaxFragments;
             head = head->NextSiblingNode)
        {
            // The walk's own check stops once visited passes the cap; this one also ends the loop
            // so the rest of the chain is not stepped through.
            if (visited > MaxNodesVisited)
            {
                return;
            }

            Walk(head, depth, ref visited, fragments);
        }
    }

    /// <summary>
    /// The first node of a sibling chain, found by following the back links while they stay under the same
    /// parent.
    /// </summary>
    private static AtkResNode* HeadOfSiblings(AtkResNode* start)
    {
        var parent = start->ParentNode;
        var head = start;
        for (var guard = 0; guard < MaxNodesVisited; guard++)
        {
            var previous = head->PrevSiblingNode;
            // A node whose back link points to itself would otherwise keep the loop spinning until
            // the guard ran out.
            if ((nint)previous == 0 || (nint)previous->ParentNode != (nint)parent || (nint)previous == (nint)head)
            {
                break;
            }

            head = previous;
        }

        return head;
    }

    /// <summary>
    /// Text as it is to be spoken: the unspeakable characters dropped, every run of spaces and line
    /// breaks made one space, and the ends trimmed.
    /// </summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(text.Length);
        var space = false;
        foreach (var c in text)
        {
            if (IsUnspeakable(c) || char.IsControl(c) && !char.IsWhiteSpace(c))
            {
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                space = builder.Length > 0;
                continue;
            }
            if (space)
            {
                builder.Append(' ');
                space = false;
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The text of a game string, parsed as a SeString; false when there is none or it cannot be read.
    /// </summary>
    public static bool TryRead(Utf8String* text, out string value)
    {
        value = string.Empty;
        if ((nint)text == 0)
        {
            return false;
        }

        try
        {
            var span = text->AsSpan();
            if (span.IsEmpty)
            {
                return false;
            }
            value = Clean(SeString.Parse(span).TextValue);
            return value.Length > 0;
        }
        catch
        {
            value = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Characters the game renders but which must never be spoken.
    /// <para>
    /// Private-use glyphs (the game's icon fonts), a few symbol marks, and U+FEFF.
    /// </para>
    /// </summary>
    private static bool IsUnspeakable(char c) =>
        c is >= '\uE000' and <= '\uF8FF' or '★' or '☆' or '※' or '○' or '●' or '□' or '■' or '◇' or '◆' or '\uFEFF';
}
