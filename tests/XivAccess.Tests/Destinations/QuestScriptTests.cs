/*
 * Runs hand-assembled Lua bytecode through QuestScript and maps each way a function can end to a
 * ScriptOutcome. The host is built from one quest row whose FLAG parameter and accepted quest work
 * the scripts read. Run parses a class named Cls with a single Check function and calls Check with
 * the host.
 */
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using Lumina.Excel.Sheets;
using XivAccess.World;
using Xunit;
using static XivAccess.Tests.Destinations.LuaChunk;

namespace XivAccess.Tests.Destinations;

public class QuestScriptTests
{
    // function Cls:Check(player) return self.FLAG == 1 end
    private static readonly Function FlagIsOne = new(2, 3,
    [
        ABC(GetTable, 2, 0, 256), ABC(Eq, 1, 2, 257), AsBx(Jmp, 0, 1), ABC(LoadBool, 2, 0, 1), ABC(LoadBool, 2, 1, 0),
        ABC(Return, 2, 2, 0),
    ], ["FLAG", 1.0], []);

    private static QuestScriptHost Host(uint flag, params QuestWork[] accepted) => new(
        new Quest
        {
            RowId = 65540,
            QuestParams = [new Quest.QuestParamsStruct { ScriptInstruction = "FLAG", ScriptArg = flag }],
        },
        accepted, _ => false);

    private static (ScriptOutcome Outcome, string Detail) Run(Function body, IQuestScriptHost host)
    {
        // The parser's failure text is the assertion message, so a bad chunk shows why it was
        // rejected.
        var script = QuestScript.Parse(Script("Cls", ("Check", body)), out var failure);
        Assert.True(script is not null, failure);
        return script!.Run("Check", host, QuestScriptHost.Self, QuestScriptHost.Player, []);
    }

    [Fact]
    public void TheScriptsAnswerDecidesReadyOrDeclined()
    {
        // FLAG 1 makes Check return true (Ready); FLAG 2 makes it return false (Declined).
        Assert.Equal(ScriptOutcome.Ready, Run(FlagIsOne, Host(1)).Outcome);
        Assert.Equal(ScriptOutcome.Declined, Run(FlagIsOne, Host(2)).Outcome);
    }

    [Fact]
    public void OtherEndingsAreNamed()
    {
        // return self.FLAG: a number, not an answer.
        var (outcome, detail) = Run(new Function(2, 3, [ABC(GetTable, 2, 0, 256), ABC(Return, 2, 2, 0)], ["FLAG"], []), Host(7));
        // A non-boolean result is named with its value, here the FLAG of 7.
        Assert.Equal(ScriptOutcome.NotBoolean, outcome);
        Assert.Equal("returned 7", detail);

        // return (5).x: indexing a number is Lua's own error.
        Assert.Equal(ScriptOutcome.RuntimeError,
            Run(new Function(2, 3, [ABx(LoadK, 2, 0), ABC(GetTable, 2, 2, 257), ABC(Return, 2, 2, 0)], [5.0, "x"], []), Host(1)).Outcome);

        // return self.OTHER: the host does not know it, so nothing is guessed.
        Assert.Equal(ScriptOutcome.Unsupported,
            Run(new Function(2, 3, [ABC(GetTable, 2, 0, 256), ABC(Return, 2, 2, 0)], ["OTHER"], []), Host(1)).Outcome);

        // A function the script does not define.
        var script = QuestScript.Parse(Script("Cls", ("Check", FlagIsOne)), out _)!;
        Assert.Equal(ScriptOutcome.Unsupported, script.Run("Missing", Host(1), QuestScriptHost.Self, QuestScriptHost.Player, []).Outcome);

        // Not Lua 5.1 bytecode at all.
        Assert.Null(QuestScript.Parse([1, 2, 3], out var failure));
        Assert.NotEmpty(failure);
    }

    [Fact]
    public void TheHostAnswersQuestStateCalls()
    {
        // return self:IsQuestAccepted()
        var accepted = new Function(2, 4, [ABC(Self, 2, 0, 256), ABC(Call, 2, 2, 2), ABC(Return, 2, 2, 0)], ["IsQuestAccepted"], []);
        // With one accepted quest work entry the call answers true (Ready); with none it answers
        // false (Declined).
        Assert.Equal(ScriptOutcome.Ready, Run(accepted, Host(0, new QuestWork { QuestId = 4, Sequence = 2 })).Outcome);
        Assert.Equal(ScriptOutcome.Declined, Run(accepted, Host(0)).Outcome);

        // A binding the host does not answer stops the run.
        var unknown = new Function(2, 4, [ABC(Self, 2, 0, 256), ABC(Call, 2, 2, 2), ABC(Return, 2, 2, 0)], ["Teleport"], []);
        // A method the host does not bind ends the run as Unsupported instead of guessing an
        // answer.
        Assert.Equal(ScriptOutcome.Unsupported, Run(unknown, Host(0)).Outcome);
    }
}
