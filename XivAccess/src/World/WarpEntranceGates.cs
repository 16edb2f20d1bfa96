using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Application.Network.WorkDefinitions;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Data;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// Whether a quest's own entrance is open: the quest must be accepted and at a sequence the
/// entrance is listed for, and when the quest's script defines the entrance check, the script,
/// run against the game state through <see cref="QuestScriptHost"/>, must answer true.
/// </summary>
internal sealed class QuestEntranceGate
{
    /// <summary>The quest script's function asked whether its entrance may be used.</summary>
    internal const string EntranceFunction = "CanUseEntrance";

    private const int CompletedQuestBytes = 751;

    private readonly IDataManager data;
    private readonly QuestSessionWatcher session;
    private readonly Journal? log;

    /// <summary>Each quest's script, read once: the parsed script, or why there is none.</summary>
    private readonly Dictionary<uint, Task<(QuestScript? Script, string Failure)>> scripts = new();

    public QuestEntranceGate(IDataManager data, QuestSessionWatcher session, Journal? log)
    {
        this.data = data;
        this.session = session;
        this.log = log;
    }

    public unsafe (WarpVerdict Verdict, string Reason) Evaluate(WarpPassage warp)
    {
        if (data.GetExcelSheet<Quest>()?.GetRowOrDefault(warp.Quest) is not { } row)
            return (WarpVerdict.Unknown, $"quest {warp.Quest} has no Quest row");
        if (!session.TryAnchors(out var listLoaded, out var questLoaded, out _))
            return (WarpVerdict.Unknown, "the quest-list anchors are not resolved");
        var playerState = PlayerState.Instance();
        var quests = QuestManager.Instance();
        if (playerState == null || quests == null || !playerState->IsLoaded ||
            *listLoaded != 1 || *questLoaded != 1)
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");

        var accepted = quests->NormalQuests.ToArray().Where(work => work.QuestId != 0).ToArray();
        var id = (ushort)warp.Quest;
        var completed = Completed(quests, id);
        var slot = accepted.Where(work => work.QuestId == id).Select(work => (QuestWork?)work).FirstOrDefault();
        var host = new QuestScriptHost(row, accepted, quest => Completed(quests, quest));
        // The quest's own state decides before its script is read at all.
        var decided = Decide(warp, slot, completed, null, "not read yet", host);
        if (decided.Verdict != WarpVerdict.Unknown)
            return decided;
        var read = Script(row);
        if (!read.IsCompleted)
            return (WarpVerdict.Loading, "the quest's script is still being read");
        var (script, failure) = read.IsCompletedSuccessfully
            ? read.Result
            : (null, "reading it failed: " + read.Exception?.GetBaseException().Message);
        return Decide(warp, slot, completed, script, failure, host);
    }

    /// <summary>
    /// The verdict from what was read: the quest's slot (null when not accepted), whether it is
    /// complete, and its script (null with <paramref name="scriptFailure"/> when it could not be read).
    /// </summary>
    internal static (WarpVerdict Verdict, string Reason) Decide(WarpPassage warp, QuestWork? slot, bool completed,
        QuestScript? script, string scriptFailure, IQuestScriptHost host)
    {
        if (slot is not { } work)
            return (WarpVerdict.NotAllowed, completed
                ? $"quest {warp.Quest} is already complete"
                : $"quest {warp.Quest} is not accepted");
        // The listed sequences are half-open ranges (start, end); none listed leaves the sequence open.
        var ranges = warp.QuestSequences;
        if (ranges.Length > 0 && !ranges.Any(range => work.Sequence >= range.Item1 && work.Sequence < range.Item2))
            return (WarpVerdict.NotAllowed,
                $"quest {warp.Quest} is at sequence {work.Sequence}; the entrance is used at " +
                string.Join(", ", ranges.Select(range => range.Item2 == range.Item1 + 1
                    ? range.Item1.ToString()
                    : $"{range.Item1} to {range.Item2 - 1}")));
        if (script is null)
            return (WarpVerdict.Unknown, "the quest's script: " + scriptFailure);
        if (!script.Has(EntranceFunction))
            return (WarpVerdict.Allowed, string.Empty);
        var (outcome, detail) = script.Run(EntranceFunction, host, QuestScriptHost.Self, QuestScriptHost.Player, []);
        return outcome switch
        {
            ScriptOutcome.Ready => (WarpVerdict.Allowed, string.Empty),
            ScriptOutcome.Declined => (WarpVerdict.NotAllowed, $"the quest's script declines the entrance ({detail})"),
            _ => (WarpVerdict.Unknown, $"the quest's script was not decided: {outcome}, {detail}"),
        };
    }

    private Task<(QuestScript? Script, string Failure)> Script(Quest row)
    {
        if (scripts.TryGetValue(row.RowId, out var known))
            return known;
        var path = ScriptPath(row.Id.ExtractText());
        var task = path.Length == 0
            ? Task.FromResult<(QuestScript?, string)>((null, $"quest {row.RowId} names no script"))
            : Read(path);
        scripts[row.RowId] = task;
        return task;
    }

    private async Task<(QuestScript? Script, string Failure)> Read(string path)
    {
        var file = await DalamudArchiveFileSource.ReadMissingAsNull(
            () => data.GetFileAsync<FileResource>(path, CancellationToken.None)).ConfigureAwait(false);
        if (file is null)
            return (null, $"{path} is not in the game's files");
        var script = QuestScript.Parse(file.Data, out var failure);
        if (script is null)
            log?.Line($"[warp gate] {path} is not read: {failure}");
        return (script, failure);
    }

    /// <summary>
    /// Where a quest's script lies: "game_script/quest/" then the first three digits of the number
    /// after the name's underscore, then the name. "Abc123_04567" gives
    /// "game_script/quest/045/Abc123_04567.luab"; a name without such a number gives none.
    /// </summary>
    internal static string ScriptPath(string id)
    {
        var underscore = id.LastIndexOf('_');
        if (underscore < 0 || id.Length - underscore - 1 < 3 || !id[(underscore + 1)..].All(char.IsAsciiDigit))
            return string.Empty;
        return $"game_script/quest/{id.Substring(underscore + 1, 3)}/{id}.luab";
    }

    private static unsafe bool Completed(QuestManager* quests, uint id16)
    {
        // Most significant bit first, as the quest manager keeps them.
        var index = id16 >> 3;
        return index < CompletedQuestBytes &&
            (quests->CompletedQuests[(int)index] & (128 >> ((int)id16 & 7))) != 0;
    }
}

/// <summary>
/// Whether a duty's entrance is open: the duty must be unlocked, which is one bit of an unlock
/// array in the UI state (<see cref="WarpPassage.DutyUnlock"/> gives the array's offset and the
/// bit). The offsets hold only on the pinned build.
/// </summary>
internal sealed class DutyEntranceGate
{
    private readonly IDataManager data;
    private readonly QuestSessionWatcher session;

    public DutyEntranceGate(IDataManager data, QuestSessionWatcher session)
    {
        this.data = data;
        this.session = session;
    }

    public unsafe (WarpVerdict Verdict, string Reason) Evaluate(WarpPassage warp)
    {
        if (!ClientBuildPin.Matches)
            return (WarpVerdict.Unknown, "duty entrances are off on an unchecked game build: " + ClientBuildPin.Refusal);
        var (array, bit) = warp.DutyUnlock;
        if (array == 0)
            return (WarpVerdict.Unknown, $"{warp.Label} has no unlock bit");
        if (!session.TryAnchors(out var listLoaded, out var questLoaded, out _))
            return (WarpVerdict.Unknown, "the quest-list anchors are not resolved");
        var playerState = PlayerState.Instance();
        var ui = UIState.Instance();
        if (playerState == null || ui == null || !playerState->IsLoaded || *listLoaded != 1 || *questLoaded != 1)
            return (WarpVerdict.Loading, "the player's state for this session has not finished loading");
        // Least significant bit first within each byte of the array.
        var unlocked = (((byte*)ui)[array + (bit >> 3)] & (1 << (bit & 7))) != 0;
        return unlocked
            ? (WarpVerdict.Allowed, string.Empty)
            : (WarpVerdict.NotAllowed, $"the duty leading to {AreaName(warp.DestinationTerritory)} is not unlocked");
    }

    private string AreaName(uint territory)
    {
        var name = data.GetExcelSheet<TerritoryType>()?.GetRowOrDefault(territory)?.PlaceName.ValueNullable?.Name
            .ExtractText() ?? string.Empty;
        return name.Length > 0 ? name : $"territory {territory}";
    }
}
