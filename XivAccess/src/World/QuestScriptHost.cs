using System;
using System.Collections.Generic;
using System.Linq;
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using Lumina.Excel.Sheets;

namespace XivAccess.World;

/// <summary>What a Lua value is; Nil is the default.</summary>
internal enum LuaKind
{
    Nil = 0,
    Boolean,
    Number,
    String,
    HostObject,
    Function,
}

/// <summary>How a quest script's function ended: true, false, something else, a Lua error, or a step not decided exactly.</summary>
internal enum ScriptOutcome
{
    Ready,
    Declined,
    NotBoolean,
    RuntimeError,
    Unsupported,
}

/// <summary>The values a quest script reads from outside itself: fields of host objects, and calls of bindings.</summary>
internal interface IQuestScriptHost
{
    /// <summary>The results of calling binding <paramref name="name"/>; null with <paramref name="failure"/> when it is not answered exactly.</summary>
    IReadOnlyList<LuaValue>? Call(string name, LuaValue[] arguments, out string failure);

    /// <summary>The value of field <paramref name="name"/> of a host object; null when it is not known exactly.</summary>
    LuaValue? Index(LuaValue table, string name);
}

/// <summary>
/// Answers a quest script from the game state: <c>self</c> is the quest, whose fields are the
/// named constants of its Quest row, and the player answers what the quest manager holds about
/// quests (accepted, completed, the current sequence). Anything else is left unanswered, which
/// stops the run as unsupported rather than guessing.
/// </summary>
internal sealed class QuestScriptHost : IQuestScriptHost
{
    public static readonly LuaValue Self = LuaValue.HostObject(1);
    public static readonly LuaValue Player = LuaValue.HostObject(2);

    private static readonly HashSet<string> Bindings = new(StringComparer.Ordinal)
    {
        "IsQuestAccepted", "IsQuestCompleted", "GetQuestSequence",
    };

    private readonly Quest quest;
    private readonly IReadOnlyList<QuestWork> accepted;
    private readonly Func<uint, bool> completed;

    /// <param name="quest">The quest whose script runs.</param>
    /// <param name="accepted">The accepted quests, as the quest manager holds them.</param>
    /// <param name="completed">Whether a quest (by its 16-bit id) is complete.</param>
    public QuestScriptHost(Quest quest, IReadOnlyList<QuestWork> accepted, Func<uint, bool> completed)
    {
        this.quest = quest;
        this.accepted = accepted;
        this.completed = completed;
    }

    public LuaValue? Index(LuaValue table, string name)
    {
        if (Bindings.Contains(name) && (table.Equals(Self) || table.Equals(Player)))
            return LuaValue.Function(name);
        if (!table.Equals(Self))
            return null;
        // The quest's named constants; a name given twice is not one value.
        var values = (quest.QuestParams ?? [])
            .Where(param => string.Equals(param.ScriptInstruction.ExtractText(), name, StringComparison.Ordinal))
            .Select(param => param.ScriptArg)
            .Distinct()
            .ToArray();
        return values.Length == 1 ? LuaValue.Number(values[0]) : null;
    }

    public IReadOnlyList<LuaValue>? Call(string name, LuaValue[] arguments, out string failure)
    {
        failure = string.Empty;
        if (!Bindings.Contains(name))
        {
            failure = "not a binding this host answers";
            return null;
        }
        // Called as a method: the receiver comes first, then the quest asked about, by default
        // the script's own.
        var id = (ushort)quest.RowId;
        if (arguments.Length > 1)
        {
            if (!arguments[1].TryNumber(out var number) || number < 0 || number != Math.Floor(number))
            {
                failure = $"asked about {arguments[1]}, which is not a quest id";
                return null;
            }
            id = (ushort)(uint)number;
        }
        var slot = accepted.Where(work => work.QuestId == id).Select(work => (QuestWork?)work).FirstOrDefault();
        switch (name)
        {
            case "IsQuestAccepted":
                return [LuaValue.Boolean(slot is not null)];
            case "IsQuestCompleted":
                return [LuaValue.Boolean(completed(id))];
            default:
                if (slot is not { } work)
                {
                    failure = $"quest {id} is not accepted, so it has no sequence";
                    return null;
                }
                return [LuaValue.Number(work.Sequence)];
        }
    }
}
