// The stand-in game's loaded territory and player, from the description file: the game's territory
// and active layout as the layer-selection watcher reads them (GameMain, LayoutWorld), loaded for the
// current territory and again on each "territory" line, with the layout's selection from "layout"
// ({ "type", "filterKey", "content", "festivals": [[id, phase], ...] }); the player's state, loaded,
// with the accepted quests of the player's "quests" ([{ "quest", "sequence" }, ...]); and the rows of
// sheets read by name as raw rows, each { "RowId", ["SubrowId",] "Columns": [[type, offset, value], ...] }
// with the integer and packed-bool column types of ExcelColumnDataType (a packed bool's value is 0 or 1).
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using FFXIVClientStructs.FFXIV.Client.LayoutEngine;
using Lumina.Data.Structs.Excel;
using Lumina.Excel;
using Newtonsoft.Json.Linq;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private JObject layout = new();

    private void LoadLayout(JObject root)
    {
        layout = root["layout"] as JObject ?? new JObject();
        EnterTerritory();
        PlayerState.Create()->IsLoaded = true;
        var quests = QuestManager.Create();
        *quests = default;
        var accepted = (root["player"]?["quests"] as JArray ?? new JArray()).Cast<JObject>().ToArray();
        for (var i = 0; i < accepted.Length; i++)
        {
            quests->NormalQuests[i] = new() { QuestId = (ushort)accepted[i].Value<uint>("quest"), Sequence = accepted[i].Value<byte>("sequence") };
        }
    }

    /// <summary>The game has loaded the current territory: its territory, and its active layout with the described selection.</summary>
    private void EnterTerritory()
    {
        var territory = (uint)ClientState.TerritoryType;
        var festivals = (layout["festivals"] as JArray ?? new JArray()).Select(pair => new GameMain.Festival { Id = pair[0]!.Value<ushort>(), Phase = pair[1]!.Value<ushort>() }).ToArray();
        var game = GameMain.Create();
        *game = default;
        game->CurrentTerritoryTypeId = territory;
        game->TerritoryLoadState = territory == 0 ? 0u : 2;
        game->CurrentTerritoryFilterKey = layout.Value<uint?>("filterKey") ?? 0;
        game->CurrentContentFinderConditionId = layout.Value<ushort?>("content") ?? 0;
        festivals.CopyTo(game->ActiveFestivals);
        var active = LayoutWorld.Create()->ActiveLayout;
        *active = default;
        active->InitState = territory == 0 ? 0 : 7;
        active->Type = layout.Value<int?>("type") ?? 2;
        active->TerritoryTypeId = territory;
        active->CfcId = game->CurrentContentFinderConditionId;
        active->LayerFilterKey = game->CurrentTerritoryFilterKey;
        festivals.CopyTo(active->ActiveFestivals);
    }

    /// <summary>The game closes: the player's state is no longer loaded.</summary>
    public void Leave() => PlayerState.Instance()->IsLoaded = false;

    /// <summary>Adds the rows of a sheet read by its name as raw rows, or as raw subrows when they give a SubrowId.</summary>
    private void AddRawRows(string sheetName, JArray rows)
    {
        foreach (JObject row in rows)
        {
            var columns = (row["Columns"] as JArray ?? throw new InvalidDataException($"{sheetName} is not a sheet of the stand-in's row types, and its rows give no Columns"))
                .Select(column => (Type: Enum.Parse<ExcelColumnDataType>((string)column[0]!, ignoreCase: true), Offset: column[1]!.Value<ushort>(), Value: column[2]!.Value<long>()))
                .ToArray();
            var data = new byte[columns.Max(column => column.Offset) + 8];
            foreach (var (type, offset, value) in columns)
            {
                if (type >= ExcelColumnDataType.PackedBool0)
                {
                    data[offset] |= (byte)((value & 1) << (type - ExcelColumnDataType.PackedBool0));
                }
                else
                {
                    var size = type switch { ExcelColumnDataType.Int16 or ExcelColumnDataType.UInt16 => 2, ExcelColumnDataType.Int32 or ExcelColumnDataType.UInt32 => 4, ExcelColumnDataType.Int64 or ExcelColumnDataType.UInt64 => 8, _ => 1 };
                    BitConverter.GetBytes(value).AsSpan(0, size).CopyTo(data.AsSpan(offset));
                }
            }
            var definitions = columns.Select(column => new ExcelColumnDefinition(column.Type, column.Offset)).ToArray();
            if (row.Value<ushort?>("SubrowId") is { } subrow)
            {
                Data.Excel.AddRaw(sheetName, new RawSubrow(row.Value<uint>("RowId"), subrow, definitions, data));
            }
            else
            {
                Data.Excel.AddRaw(sheetName, new RawRow(row.Value<uint>("RowId"), definitions, data));
            }
        }
    }
}
