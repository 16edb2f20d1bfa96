namespace XivAccess.World;

using System.Runtime.InteropServices;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using FFXIVClientStructs.FFXIV.Client.Game.Event;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Excel;
using Lumina.Excel.Sheets;

/// <summary>
/// Decides whether the client would offer and allow a warp's walk, so the resolver names only
/// the walks that exist.
///
/// Two independent answers, combined by <see cref="Evaluate"/>:
/// <list type="bullet">
/// <item><description>The row condition gate: the tests of the warp's <see cref="WarpCondition"/>
/// row that are reproduced here. A test that cannot be read makes the answer
/// <see cref="WarpVerdict.Unknown"/>, so nothing reads as a refusal the client has not made.</description></item>
/// <item><description><see cref="Available"/>: whether the warp's event handler is registered,
/// loaded and accepts talk-menu events, read from the event framework's handler registry.</description></item>
/// </list>
/// </summary>
internal sealed class WarpGate
{
    /// <summary>The byte length of <c>QuestManager.CompletedQuests</c>, from its read sites.</summary>
    private const int CompletedQuestBytes = 751;

    /// <summary>The slotted capacity of the quest list that a quest-blocked condition reads.</summary>
    private const int AcceptedQuestSlots = 30;

    private readonly QuestSessionWatcher session;
    private readonly ExcelSheet<WarpCondition>? conditions;

    /// <summary>A summary of the walk of the last handler-map lookup, for diagnostics.</summary>
    public string LastWalk { get; private set; } = "no lookup yet";

    public WarpGate(IDataManager data, QuestSessionWatcher session)
    {
        this.session = session;
        this.conditions = data.GetExcelSheet<WarpCondition>();
    }

    /// <summary>
    /// Decides whether the client would let the player pass a warp's talk-menu entry: first the
    /// condition gate, then the handler's availability. Reads the live game state; main game
    /// thread only.
    /// </summary>
    public unsafe (WarpVerdict Verdict, string Detail) Evaluate(WarpPassage warp)
    {
        // Every raw offset below depends on the game build, so an unmatched build answers Unknown
        // before any memory is read.
        if (!ClientBuildPin.Matches)
        {
            return (WarpVerdict.Unknown, "warps are off on an unchecked game build: " + ClientBuildPin.Refusal);
        }

        var playerState = PlayerState.Instance();
        if (playerState == null || !playerState->IsLoaded)
        {
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");
        }

        (WarpVerdict Verdict, string Detail) gated = this.Gate(warp.ConditionRow);
        // Loading and Unknown from the gate also stop here, so availability is read only after the
        // conditions pass.
        if (gated.Verdict != WarpVerdict.Allowed)
        {
            return gated;
        }

        return this.Available(warp.WarpRow, warp.ArrayHandler);
    }

    /// <summary>The condition gate: the reproduced tests of the row's table.</summary>
    private unsafe (WarpVerdict Verdict, string Detail) Gate(uint conditionRow)
    {
        if (this.conditions?.GetRowOrDefault(conditionRow) is not { } condition)
        {
            return (WarpVerdict.Unknown, $"WarpCondition row {conditionRow} is not readable");
        }

        if (!this.session.TryAnchors(out var extendedStateRead, out var removeBlockLevelRead, out var newGamePlusRead))
        {
            return (WarpVerdict.Unknown, "the quest-list anchors are not resolved");
        }

        var playerState = PlayerState.Instance();
        var quests = QuestManager.Instance();
        // Both anchors must read 1, besides the player state being loaded. Before that the quest
        // data may be partial, so the answer is Loading rather than a refusal.
        if (playerState == null || quests == null || !playerState->IsLoaded || *extendedStateRead != 1 || *removeBlockLevelRead != 1)
        {
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");
        }

        var details = new List<string>();

        // The level test: the highest level over every class and job.
        if (condition.ClassLevel != 0)
        {
            ushort highest = 0;
            for (var index = 0; index < playerState->ClassJobLevels.Length; index++)
            {
                // A level is widened to ushort, and the maximum starts at 0. With no levels set,
                // any nonzero ClassLevel refuses.
                highest = Math.Max(highest, (ushort)playerState->ClassJobLevels[index]);
            }

            if (highest < condition.ClassLevel)
            {
                return (WarpVerdict.NotAllowed, $"needs level {condition.ClassLevel} in some class or job");
            }
        }

        // The gil test: a failed read declines the condition rather than refusing it.
        if (condition.Gil != 0)
        {
            var gil = Gil();
            // A failed gil read adds its reason and lets the remaining tests run. The overall
            // answer then becomes Unknown.
            if (!gil.Ok)
            {
                details.Add(gil.Detail);
            }
            else if (gil.Gil < condition.Gil)
            {
                return (WarpVerdict.NotAllowed, $"needs at least {condition.Gil} gil");
            }
        }

        // The quest tests: the three required IDs, read against the completed quests; an id16
        // of zero is skipped.
        var requiredQuests = new[] { condition.RequiredQuest1.RowId, condition.RequiredQuest2.RowId, condition.RequiredQuest3.RowId }
            .Select(id => id & 0xFFFFU).Where(id => id != 0).ToArray();
        // A CompleteParam of 1 requires every listed quest, and 2 requires any one of them. Other
        // values, or an empty list, skip this test.
        if (condition.CompleteParam is 1 or 2 && requiredQuests.Length != 0)
        {
            // During a New Game+ replay the answer is declined rather than guessed.
            var replay = *newGamePlusRead;
            if (replay == 0)
            {
                details.Add("the New Game+ manager is absent, where the client's test would read it");
            }
            else if (*(ushort*)(replay + 8) != 0 && *(byte*)(replay + 0x99) == 0)
            {
                details.Add("a New Game+ replay is active, whose answer is not reproduced");
            }
            else
            {
                var complete = requiredQuests.Select(id => Completed(quests, id)).ToArray();
                var satisfied = condition.CompleteParam == 1 ? complete.All(done => done) : complete.Any(done => done);
                if (!satisfied)
                {
                    return (WarpVerdict.NotAllowed, condition.CompleteParam == 1 ? "a required quest is not complete" : "none of the listed quests is complete");
                }
            }
        }

        // The blocking test: only a nonzero id16 asks, and the asked quest is blocked while
        // it is accepted; the accept search covers the thirty slotted records only.
        var blockingQuest = condition.RequiredQuest4.RowId & 0xFFFFU;
        if (blockingQuest != 0)
        {
            // The accepted-quest records begin 24 bytes into the quest manager and are 24 bytes
            // apart. The id is the first ushort of each record.
            var accepted = (byte*)quests + 24;
            for (var slot = 0; slot < AcceptedQuestSlots; slot++)
            {
                if (*(ushort*)(accepted + 24 * slot) == blockingQuest)
                {
                    return (WarpVerdict.NotAllowed, "a quest that blocks this warp is accepted");
                }
            }
        }

        if (condition.QuestReward != 0)
        {
            details.Add($"unlock link {condition.QuestReward} is not read yet");
        }

        // A collected detail turns an otherwise passing gate into Unknown. Allowed is returned
        // only when every reproduced test answered.
        return details.Count == 0
            ? (WarpVerdict.Allowed, string.Empty)
            : (WarpVerdict.Unknown, string.Join("; ", details));
    }

    /// <summary>The availability of a walk on the client's own handler, read from the event framework's registry.</summary>
    private unsafe (WarpVerdict Verdict, string Detail) Available(uint warpRow, uint arrayHandler)
    {
        // LastWalk is reset first, so an early return never leaves the previous check's walk on
        // display.
        this.LastWalk = "no handler-map lookup on this check";
        // Warp event ids carry 2 in their high 16 bits. Any other row cannot name a warp handler,
        // so no lookup is made.
        if (warpRow >> 16 != 2)
        {
            return (WarpVerdict.Unknown, $"row {warpRow} is not a Warp event id");
        }

        var control = Control.Instance();
        var player = control == null ? null : (byte*)control->LocalPlayer;
        if (player == null)
        {
            return (WarpVerdict.Unknown, "availability: no local player");
        }

        if (player[0x90] != 1 || *(nint*)(player + 0x158) == 0)
        {
            return (WarpVerdict.Unknown, "availability: the player's Lua actor is absent");
        }

        var framework = EventFramework.Instance();
        if (framework == null)
        {
            return (WarpVerdict.Unknown, "availability: no event framework");
        }

        // LastWalk is updated even when the walk fails, so diagnostics show the map size and depth
        // reached.
        var (handler, walkError, walk, depth) = Lookup((byte*)framework, warpRow);
        var warp = (byte*)handler;
        this.LastWalk = $"handler map size {walk}, lookup depth {depth}";
        if (walkError.Length > 0)
        {
            return (WarpVerdict.Unknown, "availability: " + walkError);
        }

        if (warp == null)
        {
            // The destination's event holder has not registered its handler yet.
            return (WarpVerdict.Pending, "the warp's event handler is not registered yet (its holder has not loaded)");
        }

        // A misaligned handler, or one whose own event id at offset 32 differs from the looked-up
        // id, means the map entry cannot be trusted as this warp. The answer is then Unknown
        // rather than a refusal.
        if (((nint)warp & (Marshal.SizeOf<nuint>() - 1)) != 0 || *(uint*)(warp + 32) != warpRow)
        {
            return (WarpVerdict.Unknown, "availability: the handler's own event id disagrees");
        }

        // The warp must be among its array holder's children, when it has one.
        if (arrayHandler != 0)
        {
            var arrayAnswer = ArrayLists((byte*)framework, arrayHandler, warp);
            if (arrayAnswer.Verdict != null)
            {
                return (arrayAnswer.Verdict.Value, arrayAnswer.Detail);
            }
        }

        // The handler itself must have loaded.
        if ((warp[0x24] & 1) == 0)
        {
            return (WarpVerdict.Pending, "the warp's event handler is still loading");
        }

        // Its child handlers must be a bounded, well-formed vector of loaded leaves.
        var begin = *(nint*)(warp + 0x198);
        var end = *(nint*)(warp + 0x1A0);
        var limit = *(nint*)(warp + 0x1A8);
        // The child vector must satisfy begin ≤ end ≤ capacity and hold whole 8-byte pointers, at
        // most 8 of them. Anything else is treated as unreadable memory rather than walked.
        if (begin > end || end > limit || (end - begin) % 8 != 0 || (end - begin) / 8 > 8)
        {
            return (WarpVerdict.Unknown, "availability: the child-handler vector is malformed");
        }

        for (var slot = begin; slot < end; slot += 8)
        {
            var child = (byte*)(*(nint*)slot);
            if (child == null || ((nint)child & (Marshal.SizeOf<nuint>() - 1)) != 0)
            {
                return (WarpVerdict.Unknown, "availability: a child handler pointer is malformed");
            }

            if ((child[0x24] & 1) == 0)
            {
                return (WarpVerdict.Pending, "one of the warp's child handlers is still loading");
            }

            // Each child's vtable entry at 24 must match the warp's own. A child with a different
            // readiness rule cannot be judged by the load bit alone.
            if (*(nint*)(*(nint*)child + 24) != *(nint*)(*(nint*)warp + 24))
            {
                return (WarpVerdict.Unknown, "availability: a child handler's readiness rule differs");
            }

            if (*(nint*)(child + 0x198) != *(nint*)(child + 0x1A0))
            {
                return (WarpVerdict.Unknown, "availability: a child handler has children of its own");
            }
        }

        // The talk-menu accept bit.
        if (((*(uint*)(warp + 0x58)) & 2) == 0)
        {
            return (WarpVerdict.NotAllowed, "the handler does not accept talk-menu events");
        }

        if (*(ushort*)(warp + 0x2E6) == 0)
        {
            return (WarpVerdict.NotAllowed, "the handler's WarpLogic is 0");
        }

        // The handler's script key must be present.
        var key = (byte*)(*(nint*)(warp + 0x250));
        if (key == null || *key == 0)
        {
            return (WarpVerdict.Unknown, "availability: the handler's script key is empty");
        }

        // A warp that asks its script whether to accept is not decided here.
        if (warp[0x4E4] != 0)
        {
            return (WarpVerdict.Unknown, "availability: the warp asks its script whether to accept, which is not read");
        }

        // During a New Game+ replay no answer is given.
        if (!this.session.TryAnchors(out _, out _, out var newGamePlusRead))
        {
            return (WarpVerdict.Unknown, "availability: the New Game+ anchor is not resolved");
        }

        // A zero replay pointer counts as no active replay here, unlike in the gate, where it
        // declines the quest test.
        var replay = *(nint*)newGamePlusRead;
        if (replay != 0 && *(ushort*)(replay + 8) != 0 && *(byte*)(replay + 0x99) == 0)
        {
            return (WarpVerdict.Unknown, "a New Game+ replay is active, whose answer is not reproduced");
        }

        return (WarpVerdict.Allowed, string.Empty);
    }

    /// <summary>
    /// The array holder's contribution: nothing when the warp's own handler is among its children,
    /// Pending while the array or the warp is not yet registered there, Unknown on an unreadable array.
    /// </summary>
    internal static unsafe (WarpVerdict? Verdict, string Detail) ArrayLists(byte* framework, uint arrayHandler, byte* handler)
    {
        // Array holders carry 13 in their high 16 bits.
        if (arrayHandler >> 16 != 13)
        {
            return (WarpVerdict.Unknown, $"availability: {arrayHandler} is not an array event id");
        }

        var (array, lookupError, _, _) = Lookup(framework, arrayHandler);
        if (lookupError.Length > 0)
        {
            return (WarpVerdict.Unknown, "availability: " + lookupError);
        }

        var node = (byte*)array;
        if (node == null)
        {
            return (WarpVerdict.Pending, "the warp's event array is not registered yet");
        }

        if (((nint)node & (Marshal.SizeOf<nuint>() - 1)) != 0 || *(uint*)(node + 32) != arrayHandler)
        {
            return (WarpVerdict.Unknown, "availability: the array handler's own event id disagrees");
        }

        const int arrayChildList = 0x1B8;
        const int arrayChildren = 0x10;

        // Only the 16 fixed child slots at 0x1B8 are searched. A null verdict means "no
        // objection", so the caller goes on to its remaining checks.
        for (var slot = 0; slot < arrayChildren; slot++)
        {
            if (*(nint*)(node + arrayChildList + 8 * slot) == (nint)handler)
            {
                return (null, string.Empty);
            }
        }

        return (WarpVerdict.Pending, "the warp is not yet among its event array's children");
    }

    internal static unsafe (nint Handler, string Error, ulong Size, int Depth) Lookup(byte* framework, uint id)
    {
        // The handler map is read at offset 0x40 and its element count at 0x48. Every pointer is
        // checked for null and pointer alignment before it is dereferenced.
        var map = (byte*)(*(nint*)(framework + 0x40));
        if (map == null || ((nint)map & (Marshal.SizeOf<nuint>() - 1)) != 0)
        {
            return (0, "the handler map has no head", 0, 0);
        }

        // The head must carry the sentinel marker before any link is followed, so a stale or moved
        // map is refused before the walk starts.
        if (*(ushort*)(map + 24) != 0x101)
        {
            return (0, "the handler map's head is not its sentinel", 0, 0);
        }

        var size = (ulong)*(long*)(framework + 0x48);
        var root = (byte*)(*(nint*)(map + 8));
        if (size == 0)
        {
            // An empty map is consistent only when the root link points back at the head. Then it
            // yields a null handler with no error.
            return root == map ? ((nint)0, string.Empty, 0UL, 0) : ((nint)0, "the empty handler map is inconsistent", 0UL, 0);
        }

        // A nonempty map needs a real, pointer-aligned root whose parent link is the head.
        // Otherwise the walk would start from an arbitrary address.
        if (root == map || root == null || ((nint)root & (Marshal.SizeOf<nuint>() - 1)) != 0 || *(nint*)(root + 8) != (nint)map)
        {
            return ((nint)0, "the handler map's root is inconsistent", size, 0);
        }

        // The walk bound is twice the bit length of size + 1, plus one, which allows for the
        // deepest path the shown walk can take in a balanced tree of that size. For example, size
        // 7 gives 8, a bit length of 4, and a bound of 9 steps. A longer walk is reported as an
        // error rather than looping on a corrupt map.
        var maximumDepth = 2 * (64 - System.Numerics.BitOperations.LeadingZeroCount(size + 1)) + 1;
        var subtree = map;
        var candidate = root;
        var walked = 0;
        // A nonzero byte at 25 marks a leaf or sentinel node, which ends the descent. Each step
        // follows the right link (offset 16) while the node's key is below id, and otherwise
        // remembers the node and follows the left link (offset 0).
        while (candidate[25] == 0)
        {
            if (walked >= maximumDepth)
            {
                return ((nint)0, "the handler map walk exceeded its bound", size, walked);
            }

            byte* next;
            if (*(uint*)(candidate + 32) < id)
            {
                next = (byte*)(*(nint*)(candidate + 16));
            }
            else
            {
                subtree = candidate;
                next = (byte*)(*(nint*)candidate);
            }

            if (next == null || ((nint)next & (Marshal.SizeOf<nuint>() - 1)) != 0)
            {
                return ((nint)0, "the handler map has a broken link", size, walked);
            }

            candidate = next;
            walked++;
        }

        // The remembered node is the first one whose key is not below id. It is a hit only when it
        // is a real node, not the head, and its key equals id exactly. Otherwise the result is a
        // null handler with no error, which callers read as not registered.
        return subtree == map || subtree[25] != 0 || *(uint*)(subtree + 32) != id
            ? ((nint)0, string.Empty, size, walked)
            : (*(nint*)(subtree + 40), string.Empty, size, walked);
    }

    /// <summary>The currency read: the content-inventory check, then the fixed currency container.</summary>
    private static unsafe (bool Ok, uint Gil, string Detail) Gil()
    {
        const int currencySlot = 5;

        try
        {
            // A content inventory whose vector is missing or not empty may own currency, so the
            // read declines with a stated reason rather than guessing.
            var mirror = ContentInventoryManager.Instance();
            if (mirror != null)
            {
                var vector = *(nint*)((byte*)mirror + 8);
                // An empty vector points back at itself. A missing vector or a self-link mismatch
                // may mean a content inventory holds the currency.
                if (vector == 0 || *(nint*)vector != vector)
                {
                    return (false, 0, "gil: a content inventory may own currency");
                }
            }

            var manager = InventoryManager.Instance();
            if (manager == null)
            {
                return (false, 0, "gil: no inventory manager");
            }

            var container = manager->Inventories;
            if (container == null)
            {
                // A missing container array, an empty slot list, or an item id of 0 all read as
                // zero gil, a successful read of nothing.
                return (true, 0, string.Empty);
            }

            var holder = container + currencySlot;
            // The currency container must have type 2000 and the stock container vtable before its
            // slots are read as items.
            if ((int)holder->Type != 2000 || (nint)holder->VirtualTable != (nint)InventoryContainer.StaticVirtualTablePointer)
            {
                return (false, 0, "gil: the currency container is not where the client reads it");
            }

            byte* slots = (byte*)(*(nint*)((byte*)holder + 8));
            if (slots == null || holder->Size <= 0)
            {
                return (true, 0, string.Empty);
            }

            var item = (InventoryItem*)slots;
            if ((nint)item->VirtualTable != (nint)InventoryItem.StaticVirtualTablePointer)
            {
                return (false, 0, "gil: the currency slot is not an inventory item");
            }

            // A symbolic slot points at another item, so its own quantity is not the balance.
            if (item->IsSymbolic)
            {
                return (false, 0, "gil: the currency slot is a link the client follows");
            }

            if (item->ItemId == 0)
            {
                return (true, 0, string.Empty);
            }

            return (true, (uint)item->Quantity, string.Empty);
        }
        catch (InvalidOperationException)
        {
            return (false, 0, "gil: an inventory address did not resolve");
        }
    }

    /// <summary>
    /// Reads whether the client's quest-completion bitfield holds a quest: the byte at
    /// <c>id16 >> 3</c>, the bit <c>0x80 >> (id16 &amp; 7)</c>. An index past the array's
    /// 751 bytes reads as not complete.
    /// </summary>
    private static unsafe bool Completed(QuestManager* quests, uint id16)
    {
        // For example, id16 1234 reads byte 154, because 1234 >> 3 = 154, and bit 0x80 >> 2 =
        // 0x20, because 1234 & 7 = 2.
        var index = id16 >> 3;
        return index < CompletedQuestBytes && (quests->CompletedQuests[(int)index] & (0x80 >> (int)(id16 & 7))) != 0;
    }
}

/// <summary>
/// A passage on the map, identified by the event id of the warp, its condition row, the
/// destination territory, and the object and points it was found at.
/// </summary>
internal readonly record struct WarpPassage(uint WarpRow, uint ConditionRow, uint DestinationTerritory, Dalamud.Game.ClientState.Objects.Enums.ObjectKind SourceKind, uint SourceBaseId, uint SourceInstance, System.Numerics.Vector3 SourcePoint, System.Numerics.Vector3? LandingPoint)
{
    /// <summary>The array holder's event id behind the warp, or zero when it has none.</summary>
    public uint ArrayHandler { get; init; }

    /// <summary>The population range of the destination.</summary>
    public uint PopRange { get; init; }
}
