/*
 * Decides whether a warp destination can be used now, returning a verdict with a reason. Quest and
 * duty entrances go to their own gates. Other warps must pass the client-build pin and a loaded
 * player state. Gate then checks the WarpCondition row, and only if it allows does Available
 * inspect the warp's live event handler, which Lookup finds in the event framework's handler map.
 * Readings that cannot be made become Unknown instead of a refusal, and Pending marks handlers or
 * arrays that are not loaded yet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Event;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Excel;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;
using Control = FFXIVClientStructs.FFXIV.Client.Game.Control.Control;

namespace XivAccess.World;

/// <summary>
/// Whether a known warp destination is usable right now. Quest and duty entrances are handed to their
/// own gates; any other warp is checked against its WarpCondition row (level, gil, required and
/// blocking quests) and then against the live state of its event handler. Conditions that are not
/// read are reported as unknown rather than treated as proof that travel is allowed.
/// </summary>
internal sealed class WarpGate
{
    /// <summary>
    /// Diagnostic text only. Evaluate sets it for quest or duty entrances and Available sets it on
    /// each call, so after a Gate refusal it still describes an earlier lookup.
    /// </summary>
    public string LastWalk { get; private set; } = "no lookup yet";
    /// <summary>
    /// Bytes of the completed-quest bitfield that Completed may index; 751 bytes hold bits for
    /// quest ids 0 to 6007.
    /// </summary>
    private const int CompletedQuestBytes = 751;
    /// <summary>
    /// Accepted-quest entries scanned for the blocking quest, 24 bytes apart.
    /// </summary>
    private const int AcceptedQuestSlots = 30;
    private readonly QuestSessionWatcher session;
    private readonly ExcelSheet<WarpCondition> conditions;
    private readonly QuestEntranceGate quests;
    private readonly DutyEntranceGate duties;

    public WarpGate(IDataManager data, QuestSessionWatcher session, Journal? log = null)
    {
        this.session = session;
        conditions = data.GetExcelSheet<WarpCondition>()!;
        quests = new QuestEntranceGate(data, session, log);
        duties = new DutyEntranceGate(data, session);
    }

    /// <summary>What is known about a warp, under the player's current state.</summary>
    public unsafe (WarpVerdict Verdict, string Reason) Evaluate(WarpPassage warp)
    {
        if (warp.Quest != 0 || warp.Duty != 0) LastWalk = "not measured for quest and duty entrances";
        // A passage carrying both a quest and a duty goes to the quest gate.
        if (warp.Quest != 0) return quests.Evaluate(warp);
        if (warp.Duty != 0) return duties.Evaluate(warp);
        // The condition and handler reads below use fixed field offsets, valid only on the pinned build.
        if (!ClientBuildPin.Matches) return (WarpVerdict.Unknown,
            "warps are off on an unchecked game build: " + ClientBuildPin.Refusal);
        var playerState = PlayerState.Instance();
        if (playerState == null || !playerState->IsLoaded)
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");

        // Unknown, Loading and NotAllowed from Gate are returned unchanged; the handler is
        // inspected only when the row allows.
        var (verdict, reason) = Gate(warp.ConditionRow);
        if (verdict != WarpVerdict.Allowed) return (verdict, reason);
        return Available(warp.WarpRow, warp.ArrayHandler);
    }

    // The destination's WarpCondition row, read against the client's own player and quest state.
    private unsafe (WarpVerdict Verdict, string Reason) Gate(uint conditionRow)
    {
        // A missing row gives Unknown, not a refusal.
        var condition = conditions?.GetRowOrDefault(conditionRow);
        if (condition is not { } row) return (WarpVerdict.Unknown, $"WarpCondition row {conditionRow} is not readable");
        // Both quest-load flags behind the anchors must read exactly 1 before any quest bit is
        // trusted.
        if (!session.TryAnchors(out var listLoaded, out var questLoaded, out var newGamePlus))
            return (WarpVerdict.Unknown, "the quest-list anchors are not resolved");

        var playerState = PlayerState.Instance();
        var quests = QuestManager.Instance();
        if (playerState == null || quests == null || !playerState->IsLoaded ||
            *listLoaded != 1 || *questLoaded != 1)
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");

        var unknown = new List<string>();

        // The requirement is met by the single highest level across every class and job, not the
        // current one. With levels 50 and 30, a row needing 60 refuses and one needing 45 passes.
        if (row.ClassLevel != 0)
        {
            ushort best = 0;
            foreach (var level in playerState->ClassJobLevels) best = Math.Max(best, (ushort)level);
            if (best < row.ClassLevel)
                return (WarpVerdict.NotAllowed, $"needs level {row.ClassLevel} in some class or job");
        }

        if (row.Gil != 0)
        {
            // An unreadable gil amount does not stop the checks. It is noted and later turns an
            // otherwise allowed result into Unknown.
            var (known, gil, why) = Gil();
            if (!known) unknown.Add(why);
            else if (gil < row.Gil) return (WarpVerdict.NotAllowed, $"needs at least {row.Gil} gil");
        }

        // Quest ids are cut to their low 16 bits before the bitfield lookup, so 65536 + 1234
        // becomes 1234. Empty slots (0) are dropped.
        var wanted = new[]
            {
                row.RequiredQuest1.RowId, row.RequiredQuest2.RowId, row.RequiredQuest3.RowId,
            }.Select(id => id & 65535u).Where(id => id != 0).ToArray();
        // CompleteParam 1 needs every listed quest complete and 2 needs at least one. Any other
        // value, or no listed quests, skips the check.
        if ((row.CompleteParam is 1 or 2) && wanted.Length > 0)
        {
            var manager = *newGamePlus;
            // Here an absent manager gives Unknown, while Available treats an absent manager as no
            // replay.
            if (manager == 0)
                unknown.Add("the New Game+ manager is absent, where the client's test would read it");
            else if (*(ushort*)(manager + 8) != 0 && *(byte*)(manager + 153) == 0)
                unknown.Add("a New Game+ replay is active, whose answer is not reproduced");
            else
            {
                var done = wanted.Select(id => Completed(quests, id)).ToArray();
                var approved = row.CompleteParam == 1 ? done.All(d => d) : done.Any(d => d);
                if (!approved)
                    return (WarpVerdict.NotAllowed, row.CompleteParam == 1
                        ? "a required quest is not complete"
                        : "none of the listed quests is complete");
            }
        }

        // Masked the same way; if this id matches any accepted entry the warp is refused.
        var blocking = row.RequiredQuest4.RowId & 65535u;
        if (blocking != 0)
        {
            // Compares the first 16 bits of each of 30 entries, starting 24 bytes into the quest
            // manager.
            var accepted = (byte*)quests + 24;
            for (var i = 0; i < AcceptedQuestSlots; i++)
                if (*(ushort*)(accepted + i * 24) == blocking)
                    return (WarpVerdict.NotAllowed, "a quest that blocks this warp is accepted");
        }

        if (row.QuestReward != 0)
            unknown.Add($"unlock link {row.QuestReward} is not read yet");

        // Allowed only when nothing was left unread; otherwise every unread reason is joined with
        // semicolons.
        return unknown.Count == 0
            ? (WarpVerdict.Allowed, string.Empty)
            : (WarpVerdict.Unknown, string.Join("; ", unknown));
    }

    private unsafe (WarpVerdict Verdict, string Reason) Available(uint warpRow, uint arrayHandler)
    {
        LastWalk = "no handler-map lookup on this check";
        // Only Warp event ids (kind 2) are checked here.
        if (warpRow >> 16 != 2) return (WarpVerdict.Unknown, $"row {warpRow} is not a Warp event id");

        var control = Control.Instance();
        var player = (byte*)(control == null ? null : control->LocalPlayer);
        if (player == null) return (WarpVerdict.Unknown, "availability: no local player");
        // The player's byte at 144 must be 1 and the pointer at 344 set; otherwise the result is
        // Unknown.
        if (player[144] != 1 || *(nint*)(player + 344) == 0)
            return (WarpVerdict.Unknown, "availability: the player's Lua actor is absent");
        if (!session.TryAnchors(out _, out _, out var newGamePlus))
            return (WarpVerdict.Unknown, "availability: the New Game+ anchor is not resolved");
        var manager = *newGamePlus;
        // Unlike Gate, a null manager passes here.
        if (manager != 0 && *(ushort*)(manager + 8) != 0 && *(byte*)(manager + 153) == 0)
            return (WarpVerdict.Unknown, "a New Game+ replay is active, whose answer is not reproduced");

        var framework = EventFramework.Instance();
        if (framework == null) return (WarpVerdict.Unknown, "availability: no event framework");

        var (raw, walkProblem, handlerCount, walkSteps) = Lookup((byte*)framework, warpRow);
        var handler = (byte*)raw;
        // Set from the walk even when it reports a problem, so the map size and depth are visible
        // for failed lookups too.
        LastWalk = $"handler map size {handlerCount}, lookup depth {walkSteps}";
        if (walkProblem.Length > 0) return (WarpVerdict.Unknown, "availability: " + walkProblem);
        // A null handler with no walk problem means the id is absent from the map, which is read
        // as not yet loaded rather than refused.
        if (handler == null)
            return (WarpVerdict.Pending,
                "the warp's event handler is not registered yet (its holder has not loaded)");

        // The handler must be 8-byte aligned and carry warpRow at offset 32, the key Lookup
        // matched, before any other field is trusted.
        if ((nint)handler % 8 != 0 || *(uint*)(handler + 32) != warpRow)
            return (WarpVerdict.Unknown, "availability: the handler's own event id disagrees");

        // A passage with an event array must have this handler among the array's children.
        if (arrayHandler != 0)
        {
            var (finding, arrayMessage) = ArrayLists((byte*)framework, arrayHandler, handler);
            // A null verdict means the handler was found among the array's children and checking
            // goes on; any verdict ends the check.
            if (finding is { } decided) return (decided, arrayMessage);
        }

        // The readiness bit.
        if ((handler[36] & 1) == 0)
            return (WarpVerdict.Pending, "the warp's event handler is still loading");

        // Child handlers must be ready, share the handler's readiness rule and have no children.
        var begin = *(nint*)(handler + 408);
        var end = *(nint*)(handler + 416);
        var last = *(nint*)(handler + 424);
        // Requires begin ≤ end ≤ last, whole 8-byte pointers and at most 8 children; an end −
        // begin of 24 means three children.
        if (begin > end || end > last || (end - begin) % 8 != 0 || (end - begin) / 8 > 8)
            return (WarpVerdict.Unknown, "availability: the child-handler vector is malformed");
        // The expected rule is the value 24 bytes into the table the handler's first field points
        // to. Each child's table must hold the same value there.
        var expectedRule = *(nint*)(*(nint*)handler + 24);
        for (var pointer = begin; pointer < end; pointer += 8)
        {
            var child = (byte*)(*(nint*)pointer);
            if (child == null || (nint)child % 8 != 0)
                return (WarpVerdict.Unknown, "availability: a child handler pointer is malformed");
            if ((child[36] & 1) == 0)
                return (WarpVerdict.Pending, "one of the warp's child handlers is still loading");
            if (*(nint*)(*(nint*)child + 24) != expectedRule)
                return (WarpVerdict.Unknown, "availability: a child handler's readiness rule differs");
            var childBegin = *(nint*)(child + 408);
            var childEnd = *(nint*)(child + 416);
            // Children must be leaves: any child with a non-empty vector makes the result Unknown.
            if (childBegin != childEnd)
                return (WarpVerdict.Unknown, "availability: a child handler has children of its own");
        }

        // Once the structure checks pass, these two fields give firm refusals, unlike the checks
        // above, which only give Unknown or Pending.
        if ((*(uint*)(handler + 88) & 2) == 0)
            return (WarpVerdict.NotAllowed, "the handler does not accept talk-menu events");
        if (*(ushort*)(handler + 742) == 0)
            return (WarpVerdict.NotAllowed, "the handler's WarpLogic is 0");

        var script = (byte*)(*(nint*)(handler + 592));
        // The script key is read through a pointer; null or a zero first byte counts as empty.
        if (script == null || *script == 0)
            return (WarpVerdict.Unknown, "availability: the handler's script key is empty");
        // A nonzero byte at 1252 means the answer rests with the script, so Allowed is never
        // returned in that case.
        if (handler[1252] != 0)
            return (WarpVerdict.Unknown,
                "availability: the warp asks its script whether to accept, which is not read");
        return (WarpVerdict.Allowed, string.Empty);
    }

    /// <summary>
    /// The passage's event array: no verdict when it holds <paramref name="handler"/>, Pending when the
    /// array is absent or does not hold it yet, Unknown when the array cannot be read.
    /// </summary>
    internal static unsafe (WarpVerdict? Verdict, string Reason) ArrayLists(
        byte* framework, uint arrayHandler, byte* handler)
    {
        // Array event ids must have kind 13 in their upper 16 bits.
        if (arrayHandler >> 16 != 13) return (WarpVerdict.Unknown, $"availability: {arrayHandler} is not an array event id");
        var (raw, problem, _, _) = Lookup(framework, arrayHandler);
        if (problem.Length > 0) return (WarpVerdict.Unknown, "availability: " + problem);
        var array = (byte*)raw;
        if (array == null) return (WarpVerdict.Pending, "the passage's event array is not registered yet");
        // The same alignment and own-id check as for the warp handler.
        if ((nint)array % 8 != 0 || *(uint*)(array + 32) != arrayHandler)
            return (WarpVerdict.Unknown, "availability: the array handler's own event id disagrees");
        // The children are read as 16 pointer slots starting at offset 0x1B8; an empty slot simply
        // does not match.
        for (var i = 0; i < 16; i++)
            if (*(nint*)(array + 0x1B8 + 8 * i) == (nint)handler) return (null, string.Empty);
        return (WarpVerdict.Pending, "the passage's handler is not yet among its event array's children");
    }

    /// <summary>
    /// A walk of the balanced search tree whose every read is checked and whose step count is bounded.
    /// </summary>
    internal static unsafe (nint Handler, string Problem, ulong HandlerCount, int Steps)
        Lookup(byte* framework, uint id)
    {
        // The head pointer sits at offset 64 and the element count at 0x48. The head is a sentinel
        // node whose bytes at 24 and 25 must both be 1.
        var map = *(byte**)(framework + 64);
        if (map == null || (nint)map % 8 != 0)
            return (0, "the handler map has no head", 0, 0);
        var head = map;
        if (*(ushort*)(head + 0x18) != 0x0101) return (0, "the handler map's head is not its sentinel", 0, 0);
        var count = *(ulong*)(framework + 0x48);
        // The sentinel's field at 8 is the root, and the root's own field at 8 must point back to
        // the sentinel.
        var node = *(byte**)(head + 0x08);
        // An empty map is consistent only when the sentinel's root field points at the sentinel
        // itself.
        if (count == 0)
            return node == head ? (0, string.Empty, 0ul, 0)
                : (0, "the empty handler map is inconsistent", 0ul, 0);
        if (node == head || node == null || (nint)node % 8 != 0 || *(nint*)(node + 8) != (nint)head)
            return (0, "the handler map's root is inconsistent", count, 0);

        // The bound is twice the bit length of count + 1, plus one, which covers a balanced tree's
        // height: count 100 gives 101, which is 7 bits, so the bound is 15.
        var maximumSteps = 2 * (64 - System.Numerics.BitOperations.LeadingZeroCount(count + 1)) + 1;
        var parent = head;
        var current = node;
        var steps = 0;
        // A nonzero byte at 25 marks a sentinel leaf and ends the descent.
        while (current[25] == 0)
        {
            if (steps >= maximumSteps)
                return (0, "the handler map walk exceeded its bound", count, steps);
            byte* next;
            // A lower-bound search. Keys below id send the walk right through offset 16; otherwise
            // the node is remembered and the walk goes left through offset 0. With keys 10, 20 and
            // 30 and id 20, the walk ends with 20 remembered.
            if (*(uint*)(current + 32) < id)
                next = *(byte**)(current + 16);
            else
            {
                parent = current;
                next = *(byte**)current;
            }
            if (next == null || (nint)next % 8 != 0)
                return (0, "the handler map has a broken link", count, steps);
            current = next;
            steps++;
        }

        // The remembered node holds the smallest key not below id. It matches only if its key
        // equals id, and then the handler pointer is read from offset 40. An absent id gives 0
        // with no problem.
        return parent == head || parent[25] != 0 || *(uint*)(parent + 32) != id
            ? (0, string.Empty, count, steps)
            : (*(nint*)(parent + 40), string.Empty, count, steps);
    }

    /// <summary>
    /// The player's gil, read from the first slot of the currency container; unknown when a content
    /// inventory may own currency or the container is not where it is expected.
    /// </summary>
    private static unsafe (bool Known, uint Gil, string Reason) Gil()
    {
        try
        {
            var content = ContentInventoryManager.Instance();
            if (content != null)
            {
                // Content inventories count as holding nothing only when the list's first field
                // points back at itself; anything else makes the amount unknown.
                var contents = *(byte**)((byte*)content + 8);
                if (contents == null || *(nint*)contents != (nint)contents)
                    return (false, 0, "gil: a content inventory may own currency");
            }

            var manager = InventoryManager.Instance();
            if (manager == null) return (false, 0, "gil: no inventory manager");
            var inventories = manager->Inventories;
            // No inventory array is read as a known zero.
            if (inventories == null) return (true, 0, string.Empty);

            // The currency container is the sixth entry. It must have type 2000 and the container
            // class's own table pointer.
            var container = inventories + 5;
            if ((int)container->Type != 2000 ||
                (nint)container->VirtualTable != (nint)InventoryContainer.StaticVirtualTablePointer)
                return (false, 0, "gil: the currency container is not where the client reads it");
            var slots = *(byte**)((byte*)container + 8);
            // A container with no slots or no size reads as a known zero.
            if (slots == null || container->Size <= 0) return (true, 0, string.Empty);

            var gil = (InventoryItem*)slots;
            if ((nint)gil->VirtualTable != (nint)InventoryItem.StaticVirtualTablePointer)
                return (false, 0, "gil: the currency slot is not an inventory item");
            if (gil->IsSymbolic) return (false, 0, "gil: the currency slot is a link the client follows");
            // An empty slot (item id 0) reads as zero gil whatever its quantity field holds.
            return gil->ItemId == 0
                ? (true, 0, string.Empty)
                : (true, (uint)gil->Quantity, string.Empty);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException during these reads makes the amount unknown instead of
            // ending the evaluation.
            return (false, 0, "gil: an inventory address did not resolve");
        }
    }

    private static unsafe bool Completed(QuestManager* quests, uint id16)
    {
        // Bits run most-significant first within each byte: id 1234 reads byte 154 with mask 128
        // >> 2 = 32. Ids from 6008 up fall outside and count as not complete.
        var index = id16 >> 3;
        return index < CompletedQuestBytes &&
            ((quests->CompletedQuests[(int)index] & (128 >> ((int)id16 & 7))) != 0);
    }
}
