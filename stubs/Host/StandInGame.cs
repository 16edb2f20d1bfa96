// The stand-in game the host example plays: the player, the objects around it, the territory, the
// game's conditions, target and controller, its data sheets and archive files, read from a
// description file (JSON) and changed by the lines typed between commands.
using System.Globalization;
using System.Numerics;
using System.Reflection;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.GamePad;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using Lumina.Excel;
using Newtonsoft.Json.Linq;

namespace XivAccess.Host;

internal sealed partial class StandInGame
{
    public StandInGame(string? description)
    {
        Objects.LocalPlayer = Player;
        var root = description == null ? new JObject() : JObject.Parse(description);
        ClientState.TerritoryType = root.Value<ushort?>("territory") ?? 0;
        ClientState.MapId = root.Value<uint?>("map") ?? 0;
        if (root["player"] is JObject player)
        {
            Describe(Player, player);
        }
        foreach (var item in root["objects"] ?? new JArray())
        {
            var added = new GameObject();
            Describe(added, (JObject)item);
            Objects.Objects.Add(added);
        }
        foreach (var flag in root["conditions"] ?? new JArray())
        {
            Condition.Set.Add(Enum.Parse<ConditionFlag>((string)flag!, ignoreCase: true));
        }
        foreach (var sheet in (root["sheets"] as JObject ?? new JObject()).Properties())
        {
            AddRows(sheet.Name, (JArray)sheet.Value);
        }
        foreach (var file in (root["files"] as JObject ?? new JObject()).Properties())
        {
            Data.Files[file.Name] = Convert.FromBase64String((string)file.Value!);
        }
        LoadMore(root);
    }

    /// <summary>
    /// The player starts with a fixed id, the name "Player" and 100 of 100 HP, and a "player"
    /// object in the description can replace any of these through Describe. In the game, these
    /// values come from the logged-in character.
    /// </summary>
    public PlayerCharacter Player { get; } = new() { GameObjectId = 0x10000001, EntityId = 0x10000001, Name = "Player", CurrentHp = 100, MaxHp = 100 };

    public ObjectTable Objects { get; } = new();

    public ClientState ClientState { get; } = new();

    public Condition Condition { get; } = new();

    public TargetManager Targets { get; } = new();

    public GamepadState Gamepad { get; } = new();

    public AddonLifecycle AddonLifecycle { get; } = new();

    public DataManager Data { get; } = new();

    /// <summary>Ends a frame of the game: the UI sounds played in it are printed.</summary>
    public void EndFrame()
    {
        Gamepad.EndFrame();
        PrintSounds();
    }

    /// <summary>Applies one typed game change, and says what it did.</summary>
    public string Apply(string verb, string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (verb)
        {
            case "move":
                Player.Position = Vector(words);
                return $"[game] the player is at {Player.Position}";
            case "face":
                Player.Rotation = float.Parse(words[0], CultureInfo.InvariantCulture);
                return $"[game] the player faces {Player.Rotation} radians";
            case "territory":
                ClientState.TerritoryType = ushort.Parse(words[0], CultureInfo.InvariantCulture);
                EnterTerritory();
                return $"[game] territory {ClientState.TerritoryType}";
            case "target":
                Targets.Target = words.Length == 0 ? null : Objects.SearchById(ulong.Parse(words[0], CultureInfo.InvariantCulture));
                return $"[game] target {Targets.Target?.Name.TextValue ?? "none"}";
            case "remove":
                if (Objects.SearchById(ulong.Parse(words[0], CultureInfo.InvariantCulture)) is GameObject gone)
                {
                    gone.Present = false;
                }
                return $"[game] object {words[0]} is gone";
            case "condition":
                var flag = Enum.Parse<ConditionFlag>(words[0], ignoreCase: true);
                if (words.Length > 1 && words[1] == "off")
                {
                    Condition.Set.Remove(flag);
                }
                else
                {
                    Condition.Set.Add(flag);
                }
                return $"[game] condition {flag} {(Condition[flag] ? "on" : "off")}";
            case "press":
                var buttons = words.Aggregate(GamepadButtons.None, (all, word) => all | Enum.Parse<GamepadButtons>(word, ignoreCase: true));
                Gamepad.Hold(buttons);
                return $"[game] holding {buttons}";
            case "release":
                Gamepad.Release(words.Aggregate(GamepadButtons.None, (all, word) => all | Enum.Parse<GamepadButtons>(word, ignoreCase: true)));
                return "[game] released";
            default:
                return ApplyMore(verb, words) ?? $"[host] unknown line: {verb} {rest}";
        }
    }

    private static Vector3 Vector(IReadOnlyList<string> words) =>
        new(float.Parse(words[0], CultureInfo.InvariantCulture), float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));

    private static void Describe(GameObject target, JObject item)
    {
        target.GameObjectId = item.Value<ulong?>("id") ?? target.GameObjectId;
        target.EntityId = item.Value<uint?>("entity") ?? (uint)target.GameObjectId;
        target.BaseId = item.Value<uint?>("baseId") ?? target.BaseId;
        target.Name = item.Value<string>("name") ?? target.Name.TextValue;
        if (item.Value<string>("kind") is { } kind)
        {
            target.ObjectKind = Enum.Parse<ObjectKind>(kind, ignoreCase: true);
        }
        if (item["position"] is JArray position)
        {
            target.Position = new Vector3(position[0].Value<float>(), position[1].Value<float>(), position[2].Value<float>());
        }
        target.Rotation = item.Value<float?>("rotation") ?? target.Rotation;
        target.CurrentHp = item.Value<uint?>("hp") ?? target.CurrentHp;
        target.MaxHp = item.Value<uint?>("maxHp") ?? target.MaxHp;
        target.IsTargetable = item.Value<bool?>("targetable") ?? target.IsTargetable;
    }

    /// <summary>
    /// Adds a sheet's rows, each a JSON object of its columns: text columns are strings, a reference
    /// to another sheet's row is that row's id, and a list column is a JSON array. A sheet of no row
    /// type is read by name as raw rows.
    /// </summary>
    private void AddRows(string sheetName, JArray rows)
    {
        if (typeof(IExcelRow).Assembly.GetTypes().SingleOrDefault(type => type.Name == sheetName && typeof(IExcelRow).IsAssignableFrom(type)) is not { } rowType)
        {
            AddRawRows(sheetName, rows);
            return;
        }
        var add = typeof(ExcelModule).GetMethod(nameof(ExcelModule.Add))!.MakeGenericMethod(rowType);
        foreach (JObject row in rows)
        {
            add.Invoke(Data.Excel, [Row(rowType, row)]);
        }
    }

    /// <summary>A row, or a structure within one (a JSON object of its fields).</summary>
    private object Row(Type type, JObject fields)
    {
        object value = Activator.CreateInstance(type)!;
        foreach (var column in fields.Properties())
        {
            var property = type.GetProperty(column.Name) ?? throw new InvalidDataException($"{type.Name} has no column {column.Name}");
            property.SetValue(value, Column(property.PropertyType, column.Value));
        }
        return value;
    }

    private object? Column(Type type, JToken value)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
        {
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type.GenericTypeArguments))!;
            foreach (var item in value)
            {
                list.Add(Column(type.GenericTypeArguments[0], item));
            }
            return list;
        }
        if (value is JObject fields)
        {
            return Row(type, fields);
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(RowRef<>))
        {
            return Activator.CreateInstance(type, Data.Excel, value.Value<uint>());
        }
        if (type == typeof(RowRef))
        {
            return new RowRef(value.Value<uint>());
        }
        if (type == typeof(Lumina.Text.ReadOnly.ReadOnlySeString))
        {
            return new Lumina.Text.ReadOnly.ReadOnlySeString(value.Value<string>() ?? string.Empty);
        }
        return value.ToObject(type);
    }

    /// <summary>Loads the parts of the description that the UI, collision and sound stand-ins hold.</summary>
    partial void LoadMore(JObject root);

    private partial string? ApplyMore(string verb, string[] words);
}
