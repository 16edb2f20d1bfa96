/*
 * Exercises the warp gate's refusals before the game state is read, and the quest entrance
 * decision. That decision weighs whether the quest is accepted or complete, its current sequence
 * against the warp's sequence ranges, and the quest script's own entrance function when it has
 * one.
 */
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class WarpGateTests
{
    /// <summary>
    /// A fresh copy on each read, so each test's with-expressions start from the same warp, whose
    /// condition row 5 is the one the first test adds.
    /// </summary>
    private static WarpPassage Warp => new(131073, 5, 2, ObjectKind.EventNpc, 1000, 7, default, null);

    [Fact]
    public void UntilTheGameStateIsReadTheGateRefusesWithItsReason()
    {
        var data = new DataManager();
        data.Excel.Add(new WarpCondition { RowId = 5 });
        data.Excel.Add(new Quest { RowId = 65540, Name = "A Quest" });
        // A unique temporary log path keeps runs from sharing a journal.
        var journal = new Journal(Path.Combine(Path.GetTempPath(), $"xivaccess-gate-{Guid.NewGuid():N}.log"));
        var gate = new WarpGate(data, new QuestSessionWatcher(new SigScanner(), journal), journal);

        // The stand-in game is the audited build, so the gate goes on to the game state it has not loaded.
        Assert.True(ClientBuildPin.Matches);
        // The bare warp stops at the unloaded player state, while adding a quest or a duty gives a
        // refusal naming what those checks lack.
        Assert.Equal((WarpVerdict.Loading, "the player's state for this session has not finished loading"), gate.Evaluate(Warp));
        Assert.Equal((WarpVerdict.Unknown, "the quest-list anchors are not resolved"), gate.Evaluate(Warp with { Quest = 65540 }));
        Assert.Equal((WarpVerdict.Unknown, "duty 1900545 entrance has no unlock bit"), gate.Evaluate(Warp with { Duty = 1900545 }));
    }

    [Fact]
    public void AQuestEntranceOpensOnlyAtItsSequences()
    {
        // The range (2, 4) admits sequences 2 and 3 only, as the reason given at sequence 4 shows.
        var warp = Warp with { Quest = 65540, QuestSequences = [(2, 4)] };
        var host = new QuestScriptHost(new Quest { RowId = 65540 }, [], _ => false);
        // The script's only function is not the entrance function, so its load-and-return of true
        // gives no entrance check.
        var script = QuestScript.Parse(LuaChunk.Script("Cls", ("Other", new LuaChunk.Function(2, 3,
            [LuaChunk.ABC(LuaChunk.LoadBool, 2, 1, 0), LuaChunk.ABC(LuaChunk.Return, 2, 2, 0)], [], []))), out _);

        Assert.Equal((WarpVerdict.NotAllowed, "quest 65540 is not accepted"),
            QuestEntranceGate.Decide(warp, null, false, script, string.Empty, host));
        // Completion is refused even with no quest work entry.
        Assert.Equal((WarpVerdict.NotAllowed, "quest 65540 is already complete"),
            QuestEntranceGate.Decide(warp, null, true, script, string.Empty, host));
        Assert.Equal((WarpVerdict.NotAllowed, "quest 65540 is at sequence 4; the entrance is used at 2 to 3"),
            QuestEntranceGate.Decide(warp, new QuestWork { QuestId = 4, Sequence = 4 }, false, script, string.Empty, host));
        // In range, and the script has no entrance check of its own.
        Assert.Equal((WarpVerdict.Allowed, string.Empty),
            QuestEntranceGate.Decide(warp, new QuestWork { QuestId = 4, Sequence = 3 }, false, script, string.Empty, host));
        // With no script and a load error given, the verdict cannot be decided.
        Assert.Equal(WarpVerdict.Unknown,
            QuestEntranceGate.Decide(warp, new QuestWork { QuestId = 4, Sequence = 3 }, false, null, "missing", host).Verdict);
    }

    [Fact]
    public void TheQuestsScriptCanDeclineItsEntrance()
    {
        // function Cls:CanUseEntrance(player) return false end
        var declines = QuestScript.Parse(LuaChunk.Script("Cls", (QuestEntranceGate.EntranceFunction, new LuaChunk.Function(2, 3,
            [LuaChunk.ABC(LuaChunk.LoadBool, 2, 0, 0), LuaChunk.ABC(LuaChunk.Return, 2, 2, 0)], [], []))), out _);
        var verdict = QuestEntranceGate.Decide(Warp with { Quest = 65540 }, new QuestWork { QuestId = 4 }, false, declines,
            string.Empty, new QuestScriptHost(new Quest { RowId = 65540 }, [], _ => false));
        Assert.Equal(WarpVerdict.NotAllowed, verdict.Verdict);
        // Only the start of the reason is fixed, since the reason goes on after it.
        Assert.StartsWith("the quest's script declines the entrance", verdict.Reason);
    }
}
