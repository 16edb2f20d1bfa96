/*
 * Runs an A* search across navmesh polygons, with each step costed between shared-edge midpoints
 * rather than polygon centres. FindCorridor seeds a binary min-heap with the start polygon and
 * repeatedly pops the lowest estimated-total node. It expands that node's links and creates or
 * updates neighbour nodes through NodeFor, then rebuilds the polygon chain with PathTo. The node
 * array, heap and id index are instance state that every call resets and then reuses, growing them
 * as needed.
 */
using System;
using System.Collections.Generic;
using DotRecast.Core;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using Status = DotRecast.Detour.DtStatus;
namespace XivAccess.World;
/// <summary>Navmesh query with an A* corridor search over polygon edge midpoints.</summary>
internal sealed class ArchivePortalQuery : DtNavMeshQuery
{
    public ArchivePortalQuery(DtNavMesh mesh) : base(mesh)
    {
    }

    /// <summary>
    /// Returns only the left and right edge points between two adjacent polygons and discards the
    /// two remaining out values.
    /// </summary>
    public Status Portal(long from, long to, out RcVec3f left, out RcVec3f right)
    {
        return GetPortalPoints(from, to, out left, out right, out _, out _);
    }

    public Status FindCorridor(long startRef, long endRef, RcVec3f startPos, RcVec3f endPos, IDtQueryFilter filter,
        Span<long> path, out int pathCount, int maxPath)
    {
        pathCount = 0;
        // Any invalid reference, non-finite position, null filter or empty output aborts before
        // any search state is touched.
        if (!m_nav.IsValidPolyRef(startRef) || !m_nav.IsValidPolyRef(endRef) || !RcVec.IsFinite(startPos) ||
            !RcVec.IsFinite(endPos) || filter == null || path.IsEmpty || maxPath <= 0) return Status.DT_FAILURE | Status.DT_INVALID_PARAM;
        // Start and end in the same polygon need no search, so the corridor is that single
        // polygon.
        if (startRef == endRef)
        {
            path[0] = startRef;
            pathCount = 1;
            return Status.DT_SUCCESS;
        }
        // Resets the counts and the id index but keeps the arrays, so earlier nodes are
        // overwritten rather than reallocated.
        nodeCount = 0;
        heapCount = 0;
        firstNode.Clear();
        var startNode = NodeFor(startRef, 0);
        ref var start = ref nodes[startNode];
        start.Pos = startPos;
        start.Parent = 0;
        start.Cost = 0;
        // Scaling by 0.999 keeps the estimate just under the straight-line distance to the goal.
        start.Total = RcVec3f.Distance(startPos, endPos) * 0.999f;
        start.Id = startRef;
        start.Flags = Open;
        Push(startNode);
        // This node is what gets returned if the end polygon is never reached, so it starts at the
        // start node.
        var lastBestNode = startNode;
        var lastBestNodeCost = nodes[startNode].Total;
        while (heapCount > 0)
        {
            var bestNode = Pop();
            nodes[bestNode].Flags = (nodes[bestNode].Flags & ~Open) | Closed;
            if (nodes[bestNode].Id == endRef)
            {
                lastBestNode = bestNode;
                break;
            }
            var bestRef = nodes[bestNode].Id;
            m_nav.GetTileAndPolyByRefUnsafe(bestRef, out var bestTile, out var bestPoly);
            long parentRef = 0;
            DtMeshTile? parentTile = null;
            DtPoly? parentPoly = null;
            // Parent holds an index plus one, so 0 means no parent; the subtraction recovers the
            // real slot.
            if (nodes[bestNode].Parent != 0) parentRef = nodes[nodes[bestNode].Parent - 1].Id;
            if (parentRef != 0) m_nav.GetTileAndPolyByRefUnsafe(parentRef, out parentTile, out parentPoly);
            var i = bestPoly.firstLink;
            while (i != DtDetour.DT_NULL_LINK)
            {
                var neighbourRef = bestTile.links[i].refs;
                // A zero ref marks an unconnected link, and stepping back into the parent would
                // only undo the last move.
                if (neighbourRef == 0 || neighbourRef == parentRef)
                {
                    i = bestTile.links[i].next;
                    continue;
                }
                m_nav.GetTileAndPolyByRefUnsafe(neighbourRef, out var neighbourTile, out var neighbourPoly);
                if (!filter.PassFilter(neighbourRef, neighbourTile, neighbourPoly))
                {
                    i = bestTile.links[i].next;
                    continue;
                }
                var crossSide = 0;
                // A side of 0xff leaves the state at 0; any other side shifted right by one
                // becomes the state. A polygon entered through differently sided links therefore
                // gets separate nodes.
                if (bestTile.links[i].side != 0xff) crossSide = bestTile.links[i].side >> 1;
                var neighbourNode = NodeFor(neighbourRef, crossSide);
                ref var best = ref nodes[bestNode];
                ref var neighbour = ref nodes[neighbourNode];
                // Only a node NodeFor just created has zero flags, so its position is fixed at the
                // first edge midpoint it is reached through.
                if (neighbour.Flags == 0)
                {
                    var midpointStatus = GetEdgeMidPoint(bestRef, bestPoly, bestTile,
                        neighbourRef, neighbourPoly, neighbourTile, out neighbour.Pos);
                    // A failed midpoint lookup abandons the whole search and writes no path.
                    if (midpointStatus.Failed()) return Status.DT_FAILURE;
                }
                float cost, heuristic;
                // For the end polygon, the leg from the midpoint to endPos is added to the real
                // cost. The heuristic becomes 0, so an end node's total is its exact cost.
                if (neighbourRef == endRef)
                {
                    var currentCost = filter.GetCost(best.Pos, neighbour.Pos, parentRef, parentTile, parentPoly,
                        bestRef, bestTile, bestPoly, neighbourRef, neighbourTile, neighbourPoly);
                    var endCost = filter.GetCost(neighbour.Pos, endPos, bestRef, bestTile, bestPoly,
                        neighbourRef, neighbourTile, neighbourPoly, 0, null, null);
                    cost = best.Cost + currentCost + endCost;
                    heuristic = 0;
                }
                else
                {
                    var currentCost = filter.GetCost(best.Pos, neighbour.Pos, parentRef, parentTile, parentPoly,
                        bestRef, bestTile, bestPoly, neighbourRef, neighbourTile, neighbourPoly);
                    cost = best.Cost + currentCost;
                    heuristic = RcVec3f.Distance(neighbour.Pos, endPos) * 0.999f;
                }
                var total = cost + heuristic;
                // A neighbour already open or closed with an equal or lower total is not improved
                // by this route and is left alone.
                if ((neighbour.Flags & Open) != 0 && total >= neighbour.Total)
                {
                    i = bestTile.links[i].next;
                    continue;
                }
                if ((neighbour.Flags & Closed) != 0 && total >= neighbour.Total)
                {
                    i = bestTile.links[i].next;
                    continue;
                }
                neighbour.Parent = bestNode + 1;
                neighbour.Id = neighbourRef;
                // Clearing Closed lets a closed node that gets a cheaper route be reopened and
                // expanded again.
                neighbour.Flags = neighbour.Flags & ~Closed;
                neighbour.Cost = cost;
                neighbour.Total = total;
                if ((neighbour.Flags & Open) != 0) Reposition(neighbourNode);
                else
                {
                    neighbour.Flags |= Open;
                    Push(neighbourNode);
                }
                // Keeps the node with the smallest remaining estimate as the fallback target for a
                // partial path.
                if (heuristic < lastBestNodeCost)
                {
                    lastBestNodeCost = heuristic;
                    lastBestNode = neighbourNode;
                }
                i = bestTile.links[i].next;
            }
        }
        var status = PathTo(lastBestNode, path, out pathCount, maxPath);
        // The result is marked partial when the search ran out of open nodes before popping the
        // end polygon.
        if (nodes[lastBestNode].Id != endRef) status |= Status.DT_PARTIAL_RESULT;
        return status;
    }

    /// <summary>
    /// Walks Parent links back from endNode, so the ids come out end-first and are written from the
    /// back of the buffer. When the chain is longer than maxPath, the start-side prefix is kept.
    /// </summary>
    private Status PathTo(int endNode, Span<long> path, out int pathCount, int maxPath)
    {
        var length = 0;
        for (var node = endNode + 1; node != 0; node = nodes[node - 1].Parent) length++;
        var cursor = endNode + 1;
        var copied = length;
        // For example, a chain of 5 with maxPath 3 steps back two nodes from the end. It then
        // writes the third, second and first polygons into slots 2, 1 and 0.
        for (; copied > maxPath; copied--) cursor = nodes[cursor - 1].Parent;
        for (var index = copied - 1; index >= 0; index--)
        {
            path[index] = nodes[cursor - 1].Id;
            cursor = nodes[cursor - 1].Parent;
        }
        pathCount = Math.Min(length, maxPath);
        return length <= maxPath ? Status.DT_SUCCESS : Status.DT_SUCCESS | Status.DT_BUFFER_TOO_SMALL;
    }

    /// <summary>
    /// Finds or creates the node for an (id, state) pair. Nodes sharing an id form a singly linked
    /// chain starting at firstNode[id] and following Next. A new node is appended to that chain and
    /// has zero flags, cost and total.
    /// </summary>
    private int NodeFor(long id, int state)
    {
        var previous = -1;
        if (firstNode.TryGetValue(id, out var index))
            while (index >= 0)
            {
                if (nodes[index].State == state) return index;
                previous = index;
                index = nodes[index].Next;
            }
        if (nodeCount == nodes.Length) Array.Resize(ref nodes, nodes.Length * 2);
        var node = nodeCount++;
        nodes[node] = new() { Id = id, State = state, Next = -1, HeapIndex = -1 };
        if (previous >= 0) nodes[previous].Next = node;
        else firstNode[id] = node;
        return node;
    }

    /// <summary>
    /// Ties on Total go to the lower node index, so the pop order does not depend on how the heap
    /// happened to be arranged.
    /// </summary>
    private bool Before(int a, int b)
    {
        var comparison = nodes[a].Total.CompareTo(nodes[b].Total);
        return comparison == 0 ? a < b : comparison < 0;
    }

    private void Push(int node)
    {
        if (heapCount == heap.Length) Array.Resize(ref heap, heap.Length * 2);
        heap[heapCount] = node;
        nodes[node].HeapIndex = heapCount++;
        SiftUp(heapCount - 1);
    }

    /// <summary>
    /// Requires a non-empty heap. The last entry moves into the root and sinks, and the popped
    /// node's HeapIndex becomes -1.
    /// </summary>
    private int Pop()
    {
        var top = heap[0];
        nodes[top].HeapIndex = -1;
        heapCount--;
        if (heapCount > 0)
        {
            heap[0] = heap[heapCount];
            nodes[heap[0]].HeapIndex = 0;
            SiftDown(0);
        }
        return top;
    }

    /// <summary>
    /// Runs both sifts because a changed Total can move a node either way; only one of them will
    /// actually move it.
    /// </summary>
    private void Reposition(int node)
    {
        SiftUp(nodes[node].HeapIndex);
        SiftDown(nodes[node].HeapIndex);
    }

    /// <summary>
    /// Moves the node into a hole at each step and writes it once at its final slot, keeping every
    /// HeapIndex in step with heap.
    /// </summary>
    private void SiftUp(int at)
    {
        var node = heap[at];
        while (at > 0)
        {
            var parent = (at - 1) >> 1;
            if (!Before(node, heap[parent])) break;
            heap[at] = heap[parent];
            nodes[heap[at]].HeapIndex = at;
            at = parent;
        }
        heap[at] = node;
        nodes[node].HeapIndex = at;
    }

    private void SiftDown(int at)
    {
        var node = heap[at];
        while (true)
        {
            var child = 2 * at + 1;
            if (child >= heapCount) break;
            // Picks the child that sorts first, so the parent is compared against the smaller
            // child.
            if (child + 1 < heapCount && Before(heap[child + 1], heap[child])) child++;
            if (!Before(heap[child], node)) break;
            heap[at] = heap[child];
            nodes[heap[at]].HeapIndex = at;
            at = child;
        }
        heap[at] = node;
        nodes[node].HeapIndex = at;
    }

    /// <summary>
    /// Parent is a node index plus one, with 0 for none. Next links nodes sharing an Id, and
    /// HeapIndex is -1 while the node is out of the heap.
    /// </summary>
    private struct Node
    {
        public RcVec3f Pos;
        public float Cost, Total;
        public int Parent, State, Flags;
        public long Id;
        public int Next, HeapIndex;
    }

    private const int Open = 1, Closed = 2;
    private int[] heap = new int[1024];
    private readonly Dictionary<long, int> firstNode = new();
    private int nodeCount, heapCount;
    private Node[] nodes = new Node[1024];
}
