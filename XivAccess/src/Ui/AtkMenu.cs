using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>Which routes the position lookup may take.</summary>
public enum PositionScope
{
    /// <summary>Every route, down to counting all named controls across the window.</summary>
    List,

    /// <summary>Every route except the whole-window count of named controls.</summary>
    Subtree,

    /// <summary>The setting's name for <see cref="List"/>: positions count the whole window.</summary>
    Window = List,

    /// <summary>The setting's name for <see cref="Subtree"/>: positions count the control's group.</summary>
    Group = Subtree,
}

/// <summary>
/// Works out where a control stands among its peers in a game window, and logs what was counted.
/// </summary>
internal static partial class AtkMenu
{
    /// <summary>Reusable scratch list passed to <see cref="WidgetName.Of"/>.</summary>
    private static readonly List<(uint Id, string Text)> LabelScratch = new();

    /// <summary>
    /// Caps on list slots, sibling walks and counted peers.
    /// </summary>
    private const int MaxSiblings = 256;
    private const int MaxCollisionNodes = 1024;
    /// <summary>
    /// Caps the scan of any one node list during a recursive walk.
    /// </summary>
    private const int MaxNodeScan = 4096;
    private const int MaxNavigationSet = 512;
    private const int MaxNavigationCandidates = 256;
    private const int MaxNavigationDepth = 8;
    /// <summary>
    /// Caps the lines written by the graph dump and by a section listing.
    /// </summary>
    private const int MaxGraphLines = 120;
    /// <summary>
    /// Vertical distance within which two items are treated as one row, for panels and for
    /// headings.
    /// </summary>
    private const float SameRowTolerance = 10f;
    private static bool VisibilityCallFailed;
    private static readonly HashSet<nint> Diagnosed = new();
    private static readonly HashSet<nint> HeadingsListed = new();
    private static readonly HashSet<nint> SectionsListed = new();

    /// <summary>
    /// Whether the node carries a name. A node whose name cannot be read is kept.
    /// </summary>
    private static unsafe bool HasLabel(AtkResNode* node)
    {
        // A name that throws counts as present, so a control is never dropped from a count only
        // because its name could not be read.
        try { return WidgetName.Of(node, node, LabelScratch).Length > 0; }
        catch { return true; }
    }

    /// <summary>
    /// Whether the client considers the node visible. If the client's own test fails once, the node's
    /// visibility flag is used from then on.
    /// </summary>
    /// <param name="node">The node to test.</param>
    /// <param name="log">The journal sink.</param>
    public static unsafe bool OnScreen(AtkResNode* node, Journalist log)
    {
        if ((nint)node == 0) return false;
        // After one failed call, every later test uses the Visible flag only, for the rest of the
        // process.
        if (VisibilityCallFailed) return (node->NodeFlags & NodeFlags.Visible) != 0;
        try
        {
            return node->IsVisible();
        }
        catch (Exception CallFailure)
        {
            // Set before logging, so the failure message is written once and never again.
            VisibilityCallFailed = true;
            log($"    [visibility] the client's own IsVisible could not be called ({CallFailure.GetType().Name}); " +
                "falling back to the node flag, so counts may include hidden pages");
            return (node->NodeFlags & NodeFlags.Visible) != 0;
        }
    }

    /// <summary>
    /// Logs, once per window, how many collision nodes are visible and focusable by the node flags and
    /// by the client's own visibility test, the section count, and the window's navigation graph.
    /// </summary>
    private static unsafe void Diagnose(AtkResNode* node, AtkResNode* focusedNode, AtkUnitBase* addon, Journalist log)
    {
        // HashSet.Add returns false for a window already seen, so each window is diagnosed at most
        // once per process.
        if ((nint)addon == 0 || !Diagnosed.Add((nint)addon)) return;
        AtkResNode** CollisionNodes = addon->CollisionNodeList;
        int CollisionTotal = (int)addon->CollisionNodeListCount;
        int CollisionVisible = 0, CollisionOnScreen = 0, CollisionVisibleFocusable = 0, CollisionOnScreenFocusable = 0;
        // Counts are skipped when the list is missing, empty or larger than 1024 entries. The
        // totals then stay at zero.
        if ((nint)CollisionNodes != 0 && CollisionTotal > 0 && CollisionTotal <= MaxCollisionNodes)
        {
            for (int Index = 0; Index < CollisionTotal; Index++)
            {
                AtkResNode* Entry = CollisionNodes[Index];
                if ((nint)Entry == 0) continue;
                bool ByFlags = (Entry->NodeFlags & NodeFlags.Visible) != 0;
                bool ByProbe = OnScreen(Entry, log);
                bool IsFocusable = (Entry->NodeFlags & NodeFlags.Focusable) != 0;
                if (ByFlags)
                {
                    CollisionVisible++;
                }

                if (ByProbe)
                {
                    CollisionOnScreen++;
                }

                if (ByFlags && IsFocusable)
                {
                    CollisionVisibleFocusable++;
                }

                if (ByProbe && IsFocusable)
                {
                    CollisionOnScreenFocusable++;
                }
            }
        }

        // The section lookup runs here only for its count. Its logging and its once-per-section
        // listing therefore take place during diagnosis, before TryGetPosition asks for the
        // section itself.
        int SectionCount = TryPositionInSection(node, addon, log, out _, out int Counted)
            ? Counted
            : -1;
        log($"    [denominators] collision list {CollisionTotal} total; by node flag {CollisionVisible} visible " +
            $"and {CollisionVisibleFocusable} of those focusable; by the client's own IsVisible {CollisionOnScreen} on screen " +
            $"and {CollisionOnScreenFocusable} of those focusable; section count {(SectionCount < 0 ? "none" : SectionCount.ToString())}");
        // Prefers the focused node's flags and falls back to the node being positioned.
        AtkResNode* Subject = (nint)focusedNode != 0 ? focusedNode : node;
        if ((nint)Subject != 0) log($"    [denominators] the focused node's flags: {Subject->NodeFlags}");
        DumpNavigationGraph(addon, log);
    }

    /// <summary>
    /// Lists every component in the window with its cursor neighbours, whether it is on screen, its
    /// class and its name. Bounded.
    /// </summary>
    private static unsafe void DumpNavigationGraph(AtkUnitBase* addon, Journalist log)
    {
        HashSet<nint> Seen = new();
        int Written = 0;
        log("    [graph] index: up down left right | on screen | class | name");
        DumpLevel(addon->UldManager.NodeList, addon->UldManager.NodeListCount, Seen, ref Written, log, 0);
        if (Written == 0) log("    [graph] no components found in this window");
        else if (Written >= MaxGraphLines) log($"    [graph] stopped after {MaxGraphLines} controls");
    }

    private static unsafe void DumpLevel(AtkResNode** nodes, int total, HashSet<nint> seen, ref int written,
                                         Journalist log, int depth)
    {
        // Stops at depth 8 or after 120 logged controls. The seen set guards against a node
        // reachable through more than one list.
        if ((nint)nodes == 0 || total <= 0 || depth > MaxNavigationDepth || written >= MaxGraphLines) return;
        for (int Scanned = 0; Scanned < total && Scanned < MaxNodeScan && written < MaxGraphLines; Scanned++)
        {
            AtkResNode* Entry = nodes[Scanned];
            // A node already visited is skipped, which also breaks cycles between component node
            // lists.
            if ((nint)Entry == 0 || !seen.Add((nint)Entry)) continue;
            AtkComponentNode* Component = Entry->GetAsAtkComponentNode();
            if ((nint)Component != 0 && (nint)Component->Component != 0)
            {
                ref readonly AtkCursorNavigationInfo Cursor = ref Component->Component->CursorNavigationInfo;
                string ComponentClass;
                // The component type call is wrapped because it may throw for a component that is
                // not fully set up. The line is still logged.
                try { ComponentClass = Component->Component->GetComponentType().ToString(); }
                catch { ComponentClass = "unreadable"; }
                string NameHere;
                try { NameHere = WidgetName.Of(Entry, Entry, LabelScratch); }
                catch { NameHere = "(threw)"; }
                // Counted before logging, so the 120-line cap includes this control.
                written++;
                log($"    [graph] {Cursor.Index}: {Cursor.UpIndex} {Cursor.DownIndex} {Cursor.LeftIndex} {Cursor.RightIndex} | " +
                    $"{(OnScreen(Entry, log) ? "yes" : "no ")} | {ComponentClass} | {(string.IsNullOrEmpty(NameHere) ? "(no name)" : NameHere)}");
                // Recursing here lists the controls inside this component, one level deeper.
                DumpLevel(Component->Component->UldManager.NodeList, Component->Component->UldManager.NodeListCount,
                          seen, ref written, log, depth + 1);
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="node"/> is a control a player could choose. Windows, scroll bars and
    /// base components are not; a node whose widget cannot be resolved is kept.
    /// </summary>
    private static unsafe bool IsChoosable(AtkResNode* node)
    {
        // An unresolvable widget counts as choosable, which keeps it in the count rather than
        // hiding it.
        if (!Widget.TryResolve(node, out AtkComponentBase* Base, out ComponentType Type)) return true;
        return Type switch
        {
            ComponentType.Window => false,
            ComponentType.ScrollBar => false,
            ComponentType.Base => false,
            _ => true,
        };
    }

    /// <summary>
    /// Where <paramref name="node"/> stands among its peers: the list it is a row of first, then the
    /// section of the window, then wider counts. <paramref name="how"/> names the route that answered.
    /// </summary>
    public static unsafe bool TryGetPosition(AtkResNode* node, AtkResNode* focusedNode, AtkUnitBase* addon,
                                             PositionScope scope, Journalist log,
                                             out int index, out int count, out string how)
    {
        how = "no route succeeded";
        Diagnose(node, focusedNode, addon, log);
        // Resolved before the list attempt so a row can be told apart from other controls if that
        // attempt fails.
        bool IsRow = Widget.TryResolve(node, out AtkComponentBase* Base, out ComponentType Type)
                     && Type == ComponentType.ListItemRenderer;
        if (TryPositionInList(node, addon, log, out index, out count))
        {
            how = "the list's own length and selected row";
            return true;
        }
        // A list row whose owning list was not found stops the lookup here. Wider routes would
        // number the row among unrelated controls.
        if (IsRow)
        {
            how = "a list row whose list could not be identified";
            return false;
        }
        if (TryPositionInSection(node, addon, log, out index, out count))
        {
            how = "the controls in this part of the window";
            return true;
        }
        // The whole-window count of named controls applies only under PositionScope.List. Subtree
        // skips it and goes straight to siblings.
        if (scope == PositionScope.List && TryPositionAcrossWindow(node, addon, out index, out count))
        {
            how = "every named control in the window, in reading order";
            return true;
        }
        if (TryPositionAmongSiblings(node, out index, out count))
        {
            how = "sibling widgets of the same kind";
            return true;
        }
        if (TryPositionAcrossAddon(node, addon, out index, out count))
        {
            how = "same-kind widgets across the window, in reading order";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Position of a list row, or of a focused list's selected row, from the list's own length.
    /// <paramref name="index"/> is 1-based.
    /// </summary>
    private static unsafe bool TryPositionInList(AtkResNode* node, AtkUnitBase* addon, Journalist log,
                                                 out int index, out int count)
    {
        index = 0;
        count = 0;
        if ((nint)node == 0 || (nint)addon == 0) return false;
        AtkComponentList* List;
        int Slot = -1;
        if (Widget.TryResolve(node, out AtkComponentBase* Base, out ComponentType Type)
            && Type is ComponentType.List or ComponentType.TreeList)
        {
            // The list itself has focus: its selected row is the one the player is on.
            List = (AtkComponentList*)Base;
            Slot = List->SelectedItemIndex;
        }
        else
        {
            List = ListOwning(node, addon);
            if ((nint)List == 0) return false;
            int Length = List->ListLength;
            for (int Candidate = 0; Candidate < Length && Candidate < MaxSiblings; Candidate++)
            {
                AtkComponentListItemRenderer* Renderer = List->GetItemRenderer(Candidate);
                if ((nint)Renderer != 0 && (nint)Renderer->OwnerNode == (nint)node)
                {
                    Slot = Candidate;
                    break;
                }
            }
        }
        int Total = List->ListLength;
        if (Slot < 0 || Slot >= Total)
        {
            log($"    [list] row {Slot} is outside the list's {Total} rows");
            return false;
        }
        index = Slot + 1;
        count = Total;
        return true;
    }

    /// <summary>
    /// Position among every visible, choosable, named component node in the window's node list, in
    /// reading order (top to bottom, then left to right).
    /// </summary>
    private static unsafe bool TryPositionAcrossWindow(AtkResNode* node, AtkUnitBase* addon,
                                                       out int index, out int count)
    {
        index = 0;
        count = 0;
        if ((nint)node == 0 || (nint)addon == 0) return false;
        AtkResNode** All = addon->UldManager.NodeList;
        int AllCount = addon->UldManager.NodeListCount;
        if ((nint)All == 0 || AllCount <= 0) return false;
        int Before = 0;
        int Total = 0;
        bool Found = false;
        // Only the first 256 entries of the node list are examined.
        for (int Index = 0; Index < AllCount && Index < MaxSiblings; Index++)
        {
            AtkResNode* Entry = All[Index];
            if ((nint)Entry == 0 || (Entry->NodeFlags & NodeFlags.Visible) == 0) continue;
            if ((nint)Entry->GetAsAtkComponentNode() == 0 || !IsChoosable(Entry) || !HasLabel(Entry)) continue;
            Total++;
            // The node itself is counted in Total but not in Before. This gives a 1-based index:
            // three controls above it give index 4.
            if ((nint)Entry == (nint)node) Found = true;
            else if (Entry->ScreenY < node->ScreenY || Math.Abs(Entry->ScreenY - node->ScreenY) < 0.5f && Entry->ScreenX < node->ScreenX) Before++;
        }
        // A lone control, or a node not in the list, has no position worth announcing.
        if (!Found || Total <= 1) return false;
        index = Before + 1;
        count = Total;
        return true;
    }

    /// <summary>
    /// The list or tree list in the window that has an item renderer whose owner node is
    /// <paramref name="row"/>, or null.
    /// </summary>
    private static unsafe AtkComponentList* ListOwning(AtkResNode* row, AtkUnitBase* addon)
    {
        AtkResNode** Nodes = addon->UldManager.NodeList;
        int Total = addon->UldManager.NodeListCount;
        if ((nint)Nodes == 0 || Total <= 0) return null;
        HashSet<nint> Seen = new();
        return ListOwning(row, Nodes, Total, Seen, 0);
    }

    private static unsafe AtkComponentList* ListOwning(AtkResNode* row, AtkResNode** nodes, int total,
                                                       HashSet<nint> seen, int depth)
    {
        if ((nint)nodes == 0 || depth > MaxNavigationDepth) return null;
        for (int Scanned = 0; Scanned < total && Scanned < MaxNodeScan; Scanned++)
        {
            AtkResNode* Entry = nodes[Scanned];
            if ((nint)Entry == 0 || !seen.Add((nint)Entry)) continue;
            AtkComponentNode* Component = Entry->GetAsAtkComponentNode();
            if ((nint)Component != 0 && (nint)Component->Component != 0)
            {
                ComponentType Type;
                // A component whose type cannot be read is skipped, along with its nested lists.
                try { Type = Component->Component->GetComponentType(); }
                catch { continue; }
                if (Type is ComponentType.List or ComponentType.TreeList)
                {
                    AtkComponentList* List = (AtkComponentList*)Component->Component;
                    try
                    {
                        // Only the first 256 slots are checked. Renderers are matched by owner
                        // node address.
                        int Length = List->ListLength;
                        for (int Slot = 0; Slot < Length && Slot < MaxSiblings; Slot++)
                        {
                            AtkComponentListItemRenderer* Renderer = List->GetItemRenderer(Slot);
                            if ((nint)Renderer != 0 && (nint)Renderer->OwnerNode != 0 && (nint)Renderer->OwnerNode == (nint)row) return List;
                        }
                    }
                    catch { }
                }
                // Lists can sit inside other components, so nested node lists are searched up to
                // depth 8.
                AtkComponentList* Inner = ListOwning(row, Component->Component->UldManager.NodeList,
                                                     Component->Component->UldManager.NodeListCount, seen,
                                                     depth + 1);
                if ((nint)Inner != 0) return Inner;
            }
        }
        return null;
    }

    /// <summary>
    /// The top-level part of this window that holds <paramref name="node"/>, and where the node stands
    /// among the controls found there. <paramref name="index"/> is 1-based.
    /// </summary>
    private static unsafe bool TryPositionInSection(AtkResNode* node, AtkUnitBase* addon, Journalist log,
                                                    out int index, out int count)
    {
        index = 0;
        count = 0;
        if ((nint)node == 0 || (nint)addon == 0 || (nint)addon->RootNode == 0) return false;
        AtkResNode* Subject = node;
        // The 32-step cap bounds the parent walk if the chain never reaches the root.
        for (int Depth = 0; Depth < 32; Depth++)
        {
            AtkResNode* Up = Subject->ParentNode;
            if ((nint)Up == 0) break;
            if ((nint)Up == (nint)addon->RootNode)
            {
                // Up is the window root, so Subject is the top-level part that holds the node.
                // Panels are tried first, then that part alone, then the whole root.
                if (CountAcrossPanels(Subject, node, addon, log, out index, out count)) return true;
                if (CountSection(Subject, node, log, out index, out count)) return true;
                // Falls back to the whole root when the node's own top-level part holds one
                // control or fewer.
                return CountSection(addon->RootNode, node, log, out index, out count);
            }
            Subject = Up;
        }
        // Reached when the walk hits a null parent or runs out of steps before finding the window
        // root.
        log("    section: could not find the part of the window this control belongs to");
        return false;
    }

    /// <summary>
    /// The text a sighted player would read above this control: the lowest loose text in its part of
    /// the window that is not below the control's row and does not share a row with a control. The
    /// candidates are logged once per part of the window.
    /// </summary>
    public static unsafe string HeadingFor(AtkResNode* node, AtkUnitBase* addon, Journalist log)
    {
        if ((nint)node == 0 || (nint)addon == 0 || (nint)addon->RootNode == 0) return string.Empty;
        AtkResNode* Child = node;
        // Climbs at most 32 levels to the child of the window root. If the chain ends before
        // reaching the root, there is no heading.
        for (int Depth = 0; Depth < 32; Depth++)
        {
            AtkResNode* Up = Child->ParentNode;
            if ((nint)Up == 0) return string.Empty;
            if ((nint)Up == (nint)addon->RootNode) break;
            Child = Up;
        }

        List<nint> Text = new();
        GatherLooseText(Child, Text, 0);
        string Heading = string.Empty;
        // Starts at float.MinValue so the first text that passes the row test always becomes the
        // heading.
        float HeadingPosition = float.MinValue;
        List<string> Candidates = new();
        foreach (nint Entry in Text)
        {
            AtkResNode* Run = (AtkResNode*)Entry;
            // Text that sits beside a choosable component is treated as that control's label,
            // never as a heading.
            if (RowHoldsAControl(Run)) continue;
            string Spoken = NodeText.Read(Run->GetAsAtkTextNode());
            if (Spoken.Length == 0) continue;
            Candidates.Add($"{Spoken} (y{(int)Run->ScreenY})");
            // Skips text more than 10 units below the control's row, and any text above the best
            // heading found so far. What remains is the lowest text at or above the row.
            if (Run->ScreenY > node->ScreenY + SameRowTolerance || Run->ScreenY < HeadingPosition) continue;
            HeadingPosition = Run->ScreenY;
            Heading = Spoken;
        }

        // Candidates are logged once per top-level part. Later calls for the same part log nothing
        // but still return the heading.
        if (HeadingsListed.Add((nint)Child))
            log(Candidates.Count == 0
                ? "    [headings] none found in this part of the window"
                : "    [headings] " + string.Join("; ", Candidates));

        return Heading;
    }

    /// <summary>Collects visible text nodes under the node, looking through containers and skipping components.</summary>
    private static unsafe void GatherLooseText(AtkResNode* node, List<nint> text, int depth)
    {
        if ((nint)node == 0 || depth > MaxNavigationDepth * 4 || text.Count >= MaxSiblings) return;
        for (AtkResNode* Child = node->ChildNode; (nint)Child != 0; Child = Child->PrevSiblingNode)
        {
            // Components are skipped entirely, so text inside buttons or lists is never offered as
            // a heading.
            if ((Child->NodeFlags & NodeFlags.Visible) == 0 || (nint)Child->GetAsAtkComponentNode() != 0) continue;
            if ((nint)Child->GetAsAtkTextNode() != 0) text.Add((nint)Child);
            else GatherLooseText(Child, text, depth + 1);
        }
    }

    /// <summary>
    /// Whether a visible, choosable component shares the text run's parent, which makes the text a
    /// control's label rather than a heading.
    /// </summary>
    private static unsafe bool RowHoldsAControl(AtkResNode* text)
    {
        if ((nint)text == 0 || (nint)text->ParentNode == 0) return false;
        for (AtkResNode* Peer = text->ParentNode->ChildNode; (nint)Peer != 0; Peer = Peer->PrevSiblingNode)
        {
            if ((nint)Peer->GetAsAtkComponentNode() != 0 &&
                (nint)((AtkComponentNode*)Peer)->Component != 0 &&
                (Peer->NodeFlags & NodeFlags.Visible) != 0 && IsChoosable(Peer)) return true;
        }
        return false;
    }

    /// <summary>
    /// For windows that give each choice its own top-level panel: when the node is the only control in
    /// its panel, counts the visible panels that hold exactly one control, in reading order.
    /// </summary>
    private static unsafe bool CountAcrossPanels(AtkResNode* panel, AtkResNode* node, AtkUnitBase* addon,
                                                 Journalist log, out int index, out int count)
    {
        index = 0;
        count = 0;

        List<nint> Reached = new();
        Gather(panel, Reached, log, 0);
        // Runs only when this panel holds exactly one control and that control is the node itself.
        // Otherwise the section count below is used instead.
        if (Reached.Count != 1 || Reached[0] != (nint)node) return false;

        List<nint> Panels = new();
        for (AtkResNode* Scan = addon->RootNode->ChildNode; (nint)Scan != 0; Scan = Scan->PrevSiblingNode)
        {
            if ((Scan->NodeFlags & NodeFlags.Visible) == 0) continue;
            List<nint> Held = new();
            Gather(Scan, Held, log, 0);
            // A panel holding zero or several controls is left out of the count, so mixed windows
            // do not inflate the total.
            if (Held.Count == 1) Panels.Add(Held[0]);
        }

        if (Panels.Count <= 1) return false;
        int Before = 0;
        bool Found = false;
        foreach (nint Entry in Panels)
        {
            AtkResNode* Panel = (AtkResNode*)Entry;
            if ((nint)Panel == (nint)node) { Found = true; continue; }
            // Panels within SameRowTolerance (10) of the node's height share its row, so their X
            // decides the order. A panel at y=95 with the node at y=100 counts as the same row and
            // goes before it only if it lies further left.
            if (Panel->ScreenY < node->ScreenY - SameRowTolerance
                || Math.Abs(Panel->ScreenY - node->ScreenY) <= SameRowTolerance && Panel->ScreenX < node->ScreenX) Before++;
        }
        if (!Found) return false;
        // Reached only when the node is the sole control in its own panel and at least one other
        // visible panel also holds exactly one control.
        log($"    [panels] {Panels.Count} panels each holding one choice");
        index = Before + 1;
        count = Panels.Count;
        return true;
    }

    /// <summary>
    /// Controls found under <paramref name="section"/>, counted in reading order. When the node itself
    /// is not among them, its nearest ancestor that is stands in for it.
    /// </summary>
    private static unsafe bool CountSection(AtkResNode* section, AtkResNode* node, Journalist log,
                                            out int index, out int count)
    {
        index = 0;
        count = 0;
        List<nint> Peers = new();
        Gather(section, Peers, log, 0);
        // Checks SectionsListed without adding to it, so this line may repeat until
        // DescribeSection marks the group as listed.
        if (!SectionsListed.Contains((nint)section) && Peers.Count > 0) log($"    [section] this group holds {Peers.Count}, containing the focused control");
        // A group of one has no "n of m" to give.
        if (Peers.Count <= 1)
        {
            log($"    section: {Peers.Count} control(s) here, so there is no position to give");
            return false;
        }
        AtkResNode* peer = node;
        // When the node is something inside a counted component rather than the component itself,
        // the nearest counted ancestor is numbered in its place.
        if (!Peers.Contains((nint)peer))
        {
            for (AtkResNode* up = node->ParentNode; (nint)up != 0; up = up->ParentNode)
            {
                if (!Peers.Contains((nint)up)) continue;
                peer = up;
                break;
            }
        }
        bool Found = false;
        int Before = 0;
        foreach (nint entry in Peers)
        {
            AtkResNode* Sibling = (AtkResNode*)entry;
            // Rows are equal when their Y differs by less than half a pixel. Entries at x=40 and
            // x=120 on the same Y therefore count left to right.
            if ((nint)Sibling == (nint)peer) Found = true;
            else if (Sibling->ScreenY < peer->ScreenY || Math.Abs(Sibling->ScreenY - peer->ScreenY) < 0.5f && Sibling->ScreenX < peer->ScreenX) Before++;
        }
        if (!Found)
        {
            log("    section: the focused control is not among the controls found here");
            return false;
        }
        index = Before + 1;
        count = Peers.Count;
        DescribeSection(section, Peers, log);
        return true;
    }

    /// <summary>
    /// Logs a group's controls once, in the order they received their numbers.
    /// </summary>
    private static unsafe void DescribeSection(AtkResNode* section, List<nint> peers, Journalist log)
    {
        if (!SectionsListed.Add((nint)section)) return;
        log($"    [counted] this part of the window holds {peers.Count} controls, in counting order:");
        // Sorts a copy so the caller's peer list keeps its gathering order.
        List<nint> Ordered = new(peers);
        Ordered.Sort((left, right) =>
        {
            AtkResNode* A = (AtkResNode*)left, B = (AtkResNode*)right;
            // Uses the same half-pixel row rule as CountSection, so the logged order matches the
            // numbers given out.
            return Math.Abs(A->ScreenY - B->ScreenY) >= 0.5f
                ? A->ScreenY.CompareTo(B->ScreenY)
                : A->ScreenX.CompareTo(B->ScreenX);
        });
        for (int Index = 0; Index < Ordered.Count && Index < MaxGraphLines; Index++)
        {
            AtkResNode* item = (AtkResNode*)Ordered[Index];
            string ClassHere = Widget.TryResolve(item, out _, out var ClassType) ? ClassType.ToString() : "unresolved";
            string NameHere;
            try { NameHere = WidgetName.Of(item, item, LabelScratch); }
            catch { NameHere = "(threw)"; }
            log($"    [counted] {Index + 1}: {ClassHere} definition {(ushort)item->Type} " +
                $"at x{(int)item->ScreenX} y{(int)item->ScreenY} — {(string.IsNullOrEmpty(NameHere) ? "(no name)" : NameHere)}");
        }
    }

    /// <summary>
    /// Visible, choosable, named components found under the node. Components' own node lists are
    /// searched as well as child nodes, and anything else is looked through rather than counted.
    /// </summary>
    private static unsafe void Gather(AtkResNode* node, List<nint> peers, Journalist log, int depth)
        => Gather(node, peers, new HashSet<nint>(), log, depth);

    private static unsafe void Gather(AtkResNode* node, List<nint> peers, HashSet<nint> seen, Journalist log,
                                      int depth)
    {
        if ((nint)node == 0 || depth > MaxNavigationDepth * 4 || peers.Count >= MaxSiblings) return;
        if (!seen.Add((nint)node)) return;
        AtkComponentNode* Component = node->GetAsAtkComponentNode();
        if ((nint)Component != 0 && (nint)Component->Component != 0)
        {
            AtkResNode** list = Component->Component->UldManager.NodeList;
            int Count = Component->Component->UldManager.NodeListCount;
            // A component's own node list is searched one level deeper than its child nodes, so
            // the depth cap bounds both paths.
            for (int Scanned = 0; Scanned < Count && Scanned < MaxNodeScan; Scanned++) Consider(list[Scanned], peers, seen, log, depth + 1);
        }
        for (AtkResNode* child = node->ChildNode; (nint)child != 0; child = child->PrevSiblingNode)
        {
            // Rechecked inside the loop because Consider can add many peers through recursion. The
            // cap is MaxSiblings (256).
            if (peers.Count >= MaxSiblings) return;
            Consider(child, peers, seen, log, depth);
        }
    }

    private static unsafe void Consider(AtkResNode* child, List<nint> peers, HashSet<nint> seen, Journalist log, int depth)
    {
        if ((nint)child == 0) return;
        AtkComponentNode* inner = child->GetAsAtkComponentNode();
        // A counted component is not searched further. Buttons nested inside a choosable component
        // are therefore not counted separately.
        if ((nint)inner != 0 && (nint)inner->Component != 0
            && (child->NodeFlags & NodeFlags.Visible) != 0 && IsChoosable(child) && HasLabel(child))
        {
            // The seen set keeps a component that is reachable both as a child node and through a
            // node list from being counted twice.
            if (seen.Add((nint)child)) peers.Add((nint)child);
            return;
        }
        Gather(child, peers, seen, log, depth + 1);
    }

    /// <summary>
    /// Position among <paramref name="node"/>'s siblings, counting only visible, choosable, named ones
    /// of the same type. Returns false when there is no position worth announcing.
    /// </summary>
    private static unsafe bool TryPositionAmongSiblings(AtkResNode* node, out int index, out int count)
    {
        index = 0;
        count = 0;
        if ((nint)node == 0) return false;
        var Parent = node->ParentNode;
        ushort ReadType = (ushort)node->Type;
        AtkResNode* start = node;
        // Walks back to the first sibling under the same parent. Stepping stops at a self-link, a
        // parent change or 256 steps.
        for (var Step = 0; Step < MaxSiblings; Step++)
        {
            AtkResNode* previous = start->PrevSiblingNode;
            if ((nint)previous == 0 || (nint)previous->ParentNode != (nint)Parent || (nint)previous == (nint)start) break;
            start = previous;
        }
        var Position = 0;
        int Total = 0;
        for (var Sibling = start; (nint)Sibling != 0 && Total < MaxSiblings; Sibling = Sibling->NextSiblingNode)
        {
            // Stops at the first node with a different parent, because the sibling chain can run
            // past this parent's children.
            if ((nint)Sibling->ParentNode != (nint)Parent) break;
            if ((ushort)Sibling->Type != ReadType || (Sibling->NodeFlags & NodeFlags.Visible) == 0 || !IsChoosable(Sibling) || !HasLabel(Sibling)) continue;
            Total++;
            // Position is 1-based and is recorded only when the node itself passes the filters. A
            // node that fails them gives 0, and the method returns false.
            if ((nint)Sibling == (nint)node) Position = Total;
        }
        if (Total <= 1 || Position == 0) return false;
        index = Position;
        count = Total;
        return true;
    }

    /// <summary>
    /// Position among visible, choosable, named nodes of the same type in the window's node list, in
    /// reading order (top to bottom, then left to right).
    /// </summary>
    private static unsafe bool TryPositionAcrossAddon(AtkResNode* node, AtkUnitBase* addon,
                                                      out int index, out int count)
    {
        index = 0;
        count = 0;
        if ((nint)node == 0 || (nint)addon == 0) return false;
        AtkResNode** All = addon->UldManager.NodeList;
        int AllCount = addon->UldManager.NodeListCount;
        if ((nint)All == 0 || AllCount <= 0) return false;
        ushort ReadType = (ushort)node->Type;
        bool Found = false;
        int Before = 0;
        int Total = 0;
        for (int Index = 0; Index < AllCount && Index < MaxSiblings; Index++)
        {
            AtkResNode* Entry = All[Index];
            if ((nint)Entry == 0 || (ushort)Entry->Type != ReadType || (Entry->NodeFlags & NodeFlags.Visible) == 0 || !IsChoosable(Entry) || !HasLabel(Entry)) continue;
            Total++;
            if ((nint)Entry == (nint)node) { Found = true; continue; }
            // Reading order here uses the half-pixel row rule. Same-type nodes in the first 256
            // entries of the list are compared.
            if (Entry->ScreenY < node->ScreenY || Math.Abs(Entry->ScreenY - node->ScreenY) < 0.5f && Entry->ScreenX < node->ScreenX) Before++;
        }
        if (!Found || Total <= 1) return false;
        index = Before + 1;
        count = Total;
        return true;
    }
}
