// The stand-in game's parts the destination jobs read, from the description file: event objects the
// game draws (an object's "drawn": true gives it game memory with its render flags clear), the map's
// quest markers ("questMarkers" for accepted objectives, "questOffers" for quests to accept), and the
// zone lines of a territory's planmap layout ("zoneLines"); and the typed lines that move focus in and
// activate the plugin's own ImGui windows ("imgui down|up [n]", "imgui activate"), and switch the
// controller's driving of plugin windows ("imgui gamepad on|off"); "wait <ms>" lets time pass.
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using QuestMap = FFXIVClientStructs.FFXIV.Client.Game.UI.Map;
using Lumina.Excel.Sheets;
using Newtonsoft.Json.Linq;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private void LoadNavigation(JObject root)
    {
        var described = (root["objects"] as JArray ?? new JArray()).Cast<JObject>().ToArray();
        for (var i = 0; i < described.Length; i++)
        {
            if (described[i].Value<bool?>("drawn") == true && Objects.Objects[i] is GameObject drawn)
            {
                drawn.Address = (nint)NativeMemory.AllocZeroed((nuint)sizeof(FFXIVClientStructs.FFXIV.Client.Game.Object.GameObject));
            }
        }

        // One game at a time: the map keeps no markers an earlier game left.
        var map = QuestMap.Instance();
        if (map != null)
        {
            *map = default;
        }
        var markers = (root["questMarkers"] as JArray ?? new JArray()).Cast<JObject>().Select(Marker).ToArray();
        var offers = (root["questOffers"] as JArray ?? new JArray()).Cast<JObject>().Select(Marker).ToArray();
        if (markers.Length > 0 || offers.Length > 0)
        {
            map = QuestMap.Create();
            markers.CopyTo(map->QuestMarkers);
            map->UnacceptedQuestMarkers.Assign(offers);
        }

        foreach (var territory in (root["zoneLines"] as JArray ?? new JArray()).Cast<JObject>().GroupBy(line => line.Value<uint>("territory")))
        {
            var bg = Data.Excel.GetSheet<TerritoryType>()?.GetRowOrDefault(territory.Key)?.Bg.ExtractText() ?? string.Empty;
            var level = bg.LastIndexOf("/level/", StringComparison.Ordinal);
            if (level < 0)
            {
                throw new InvalidDataException($"zone lines of territory {territory.Key}, whose Bg path \"{bg}\" has no level folder");
            }
            Data.Files["bg/" + bg[..level] + "/level/planmap.lgb"] = Planmap(territory.ToArray());
        }
    }

    /// <summary>A quest marker: objective, label, level, position, territory, icon and marker type (0 for an area).</summary>
    private static MarkerInfo Marker(JObject item)
    {
        var marker = new MarkerInfo { ObjectiveId = item.Value<uint>("objective"), ShouldRender = item.Value<bool?>("shown") ?? true };
        marker.Label.SetString(item.Value<string>("label") ?? string.Empty);
        var at = Vector(item["position"]!);
        marker.MarkerData.Assign([new MapMarkerData
        {
            LevelId = item.Value<uint>("level"), IconId = item.Value<uint>("icon"), X = at.X, Y = at.Y, Z = at.Z,
            Radius = item.Value<float?>("radius") ?? 0, TerritoryTypeId = item.Value<uint>("territory"),
            MarkerType = item.Value<byte?>("type") ?? 1,
        }]);
        return marker;
    }

    /// <summary>
    /// A planmap layout (LGB1) of one layer holding a box-shaped, enabled zone line per entry: its
    /// instance, position, size, the territory it leads to, the instance it arrives at and the one back.
    /// </summary>
    private static byte[] Planmap(JObject[] lines)
    {
        const int RecordSize = 0x58;
        const int Group = 20, Table = Group + 16, Layer = Table + 4, Set = Layer + 40, Instances = Set + 12;
        var records = Instances + 4 * lines.Length;
        var bytes = new byte[records + RecordSize * lines.Length];
        Encoding.ASCII.GetBytes("LGB1").CopyTo(bytes, 0);
        Encoding.ASCII.GetBytes("LGP1").CopyTo(bytes, 12);
        Put(bytes, 4, bytes.Length);
        Put(bytes, Group + 8, Table - Group);
        Put(bytes, Group + 12, 1);
        Put(bytes, Table, Layer - Table);
        Put(bytes, Layer + 8, Instances - Layer);
        Put(bytes, Layer + 12, lines.Length);
        Put(bytes, Layer + 20, Set - Layer);
        for (var i = 0; i < lines.Length; i++)
        {
            var at = records + RecordSize * i;
            var line = lines[i];
            Put(bytes, Instances + 4 * i, at - Instances);
            Put(bytes, at, 41);
            Put(bytes, at + 4, line.Value<int>("instance"));
            Put(bytes, at + 12, Vector(line["position"]!));
            Put(bytes, at + 36, line["size"] is { } size ? Vector(size) : Vector3.One);
            Put(bytes, at + 0x30, 1);
            bytes[at + 0x34] = 1;
            Put(bytes, at + 0x38, 1);
            BitConverter.TryWriteBytes(bytes.AsSpan(at + 0x3C), line.Value<ushort>("to"));
            Put(bytes, at + 0x40, line.Value<int>("arrival"));
            Put(bytes, at + 0x44, line.Value<int?>("back") ?? 0);
        }
        return bytes;
    }

    private static void Put(byte[] bytes, int at, int value) => BitConverter.TryWriteBytes(bytes.AsSpan(at), value);

    private static void Put(byte[] bytes, int at, Vector3 value)
    {
        BitConverter.TryWriteBytes(bytes.AsSpan(at), value.X);
        BitConverter.TryWriteBytes(bytes.AsSpan(at + 4), value.Y);
        BitConverter.TryWriteBytes(bytes.AsSpan(at + 8), value.Z);
    }

    private static readonly Dictionary<string, ImGuiKey> ImGuiKeys = new()
    {
        ["l1"] = ImGuiKey.GamepadL1, ["r1"] = ImGuiKey.GamepadR1, ["cancel"] = ImGuiKey.GamepadFaceRight, ["escape"] = ImGuiKey.Escape,
    };

    /// <summary>
    /// imgui down|up [n]: moves focus n items (1 by default) in the focused ImGui window, among the
    /// items of the last frame; imgui activate: the focused item acts in the next frame; imgui left|right:
    /// the focused slider steps; imgui l1|r1|cancel|escape: that key is pressed in the next frame; imgui gamepad on|off.
    /// </summary>
    private static string? ApplyImGui(string verb, string[] words)
    {
        if (verb == "wait" && words.Length == 1)
        {
            // Lets the game's time pass without frames, for work the plugin hands to other threads.
            Thread.Sleep(int.Parse(words[0], CultureInfo.InvariantCulture));
            return $"[game] {words[0]} ms pass";
        }
        if (verb != "imgui" || words.Length == 0)
        {
            return null;
        }
        var context = ImGui.GetCurrentContext().Handle;
        if (words[0] == "gamepad" && words.Length > 1)
        {
            // The framework's setting that lets the controller drive plugin windows instead of the game.
            context->IO.ConfigFlags = words[1] == "off"
                ? context->IO.ConfigFlags & ~ImGuiConfigFlags.NavEnableGamepad
                : context->IO.ConfigFlags | ImGuiConfigFlags.NavEnableGamepad;
            return $"[game] the controller drives plugin windows: {words[1]}";
        }
        if (context->NavWindow == null)
        {
            return "[game] no ImGui window has focus";
        }
        if (words[0] == "activate")
        {
            context->NavInputSource = ImGuiInputSource.Keyboard;
            ImGuiP.ActivateItem(context->NavId);
            return "[game] the focused ImGui item is activated";
        }
        if (words[0] is "left" or "right")
        {
            ImGuiHost.Adjust(words[0] == "right" ? 1 : -1, ImGuiInputSource.Keyboard);
            return $"[game] the focused ImGui slider steps {words[0]}";
        }
        if (ImGuiKeys.TryGetValue(words[0], out var key))
        {
            ImGuiHost.PressKey(key);
            return $"[game] {words[0]} is pressed";
        }
        var items = ImGuiHost.ItemsOf(context->NavWindow);
        var step = (words.Length > 1 ? int.Parse(words[1], CultureInfo.InvariantCulture) : 1) * (words[0] is "up" or "prev" ? -1 : 1);
        var at = items.ToList().IndexOf(context->NavId);
        if (words[0] is not ("down" or "up" or "next" or "prev"))
        {
            return null;
        }
        if (items.Count == 0)
        {
            return "[game] the focused ImGui window has no items: focus stays";
        }
        ImGuiHost.Focus(context->NavWindow, items[Math.Clamp(at + step, 0, items.Count - 1)], ImGuiInputSource.Keyboard);
        return $"[game] ImGui focus moves {words[0]} {Math.Abs(step)}";
    }
}
