// The stand-in game's windows, collision scene, camera and map markers, from the description file
// and from typed lines.
using System.Globalization;
using System.Numerics;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Game.NativeWrapper;
using Dalamud.Game.Text;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Newtonsoft.Json.Linq;
using BattleChara = FFXIVClientStructs.FFXIV.Client.Game.Character.BattleChara;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private readonly Dictionary<string, nint> windows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Window, uint Node), nint> nodes = new();

    public GameGui Gui { get; } = new();

    public ChatGui Chat { get; } = new();

    partial void LoadMore(JObject root)
    {
        // One game at a time: what an earlier one left in the process-wide structures goes.
        StandInUi.Reset();
        CollisionScene.Clear();
        // The player stands in game memory as a battle character in its ordinary walking state, as the movement and status reads expect.
        Player.Address = (nint)BattleChara.Allocate();
        foreach (var box in root["collision"] ?? new JArray())
        {
            CollisionScene.AddBox(Vector(box["min"]!), Vector(box["max"]!), box.Value<bool?>("wall") == true ? CollisionScene.Wall : CollisionScene.Ground);
        }
        CollisionScene.SetStreamingSphere(Player.Position, 500);
        Aim(Player.Rotation);
        foreach (var window in root["windows"] ?? new JArray())
        {
            Open((JObject)window);
        }
        LoadJobsCommands(root);
        LoadNavigation(root);
        LoadLayout(root);
    }

    private partial string? ApplyMore(string verb, string[] words)
    {
        switch (verb)
        {
            case "open":
                // open <window> [button:<id>:<text> | text:<id>:<text>]...
                var description = new JObject { ["name"] = words[0], ["nodes"] = new JArray(words.Skip(1).Select(Node)) };
                Open(description);
                return $"[game] window {words[0]} is open";
            case "focus":
                // focus <window> <node id>
                var addon = (AtkUnitBase*)windows[words[0]];
                StandInUi.Focus(addon, (AtkResNode*)nodes[(words[0], uint.Parse(words[1], CultureInfo.InvariantCulture))]);
                Raise(AddonEvent.PostFocusChanged, words[0]);
                return $"[game] focus on {words[0]} node {words[1]}";
            case "close":
                Raise(AddonEvent.PreFinalize, words[0]);
                StandInUi.Close((AtkUnitBase*)windows[words[0]]);
                windows.Remove(words[0]);
                return $"[game] window {words[0]} is closed";
            case "chat":
                // chat <kind number> <text>
                Chat.Post((XivChatType)ushort.Parse(words[0], CultureInfo.InvariantCulture), string.Join(' ', words.Skip(1)));
                return "[game] chat message posted";
            case "camera":
                // camera <radians> [first]: first person, or else third
                Aim(float.Parse(words[0], CultureInfo.InvariantCulture), words.Length > 1 && words[1] == "first" ? CameraZoomMode.FirstPerson : CameraZoomMode.ThirdPerson);
                return $"[game] the camera looks along {words[0]} radians";
            case "wall":
                CollisionScene.AddBox(Vector(words), Vector(words.Skip(3).ToArray()), CollisionScene.Wall);
                return "[game] a wall is added";
            default:
                return ApplyJobsUi(verb, words) ?? ApplyImGui(verb, words) ?? ApplyJobsCommands(verb, words) ?? ApplyInputs(verb, words);
        }
    }

    private static readonly Dictionary<string, ComponentType> Components = new()
    {
        ["button"] = ComponentType.Button, ["check"] = ComponentType.CheckBox, ["checked"] = ComponentType.CheckBox,
        ["input"] = ComponentType.TextInput, ["base"] = ComponentType.Base, ["canvas"] = ComponentType.JournalCanvas,
    };

    private static JObject Node(string word)
    {
        var parts = word.Split(':', 3);
        return new JObject { ["kind"] = parts[0], ["id"] = uint.Parse(parts[1], CultureInfo.InvariantCulture), ["text"] = parts.Length > 2 ? parts[2].Replace('_', ' ') : string.Empty };
    }

    /// <summary>
    /// Opens a window: plain texts and components (button, check box, ticked check box, text input, plain
    /// component, journal canvas; each with its text), each at its own row; the first component takes focus.
    /// A group (on the root, or in the node its text names) holds the nodes after it (group 0: the root again).
    /// </summary>
    private void Open(JObject description)
    {
        var name = (string)description["name"]!;
        var addon = StandInUi.Open(name);
        windows[name] = (nint)addon;
        AtkResNode* first = null;
        AtkResNode* group = null;
        var row = 0;
        foreach (var node in description["nodes"] ?? new JArray())
        {
            var id = node.Value<uint>("id");
            var text = node.Value<string>("text") ?? string.Empty;
            var kind = node.Value<string>("kind") ?? "text";
            AtkResNode* made;
            if (kind == "group")
            {
                group = id == 0 ? null : StandInUi.AddRes(addon, text.Length > 0 ? (AtkResNode*)nodes[(name, uint.Parse(text, CultureInfo.InvariantCulture))] : null, id);
                nodes[(name, id)] = (nint)group;
                continue;
            }
            if (Components.TryGetValue(kind, out var type))
            {
                var component = StandInUi.AddComponent(addon, group, id, type, 0, row * 20);
                if (type == ComponentType.TextInput)
                {
                    ((AtkComponentTextInput*)component->Component)->Text.SetString(text);
                }
                else
                {
                    var label = StandInUi.AddText(addon, (AtkResNode*)component, id * 100, text);
                    if (type != ComponentType.Base)
                    {
                        ((AtkComponentButton*)component->Component)->ButtonTextNode = label;
                        ((AtkComponentButton*)component->Component)->IsChecked = kind == "checked";
                    }
                }
                made = (AtkResNode*)component;
                if (first == null)
                {
                    first = made;
                }
            }
            else
            {
                made = (AtkResNode*)StandInUi.AddText(addon, group, id, text, 0, row * 20);
            }
            nodes[(name, id)] = (nint)made;
            row++;
        }
        Raise(AddonEvent.PostSetup, name);
        if (first != null)
        {
            StandInUi.Focus(addon, first);
            Raise(AddonEvent.PostFocusChanged, name);
        }
    }

    private void Raise(AddonEvent type, string window) =>
        AddonLifecycle.Raise(type, new AddonArgs { AddonName = window, Addon = new AtkUnitBasePtr(windows.GetValueOrDefault(window)) });

    /// <summary>Puts the player's camera behind the player, looking along <paramref name="yaw"/> (0 looks south, +Z).</summary>
    private void Aim(float yaw, CameraZoomMode mode = CameraZoomMode.ThirdPerson)
    {
        var forward = new Vector3(MathF.Sin(yaw), 0, MathF.Cos(yaw));
        CameraManager.Aim(Player.Position - forward * 5 + Vector3.UnitY * 2, forward, mode);
    }

    private static Vector3 Vector(JToken value) => new(value[0]!.Value<float>(), value[1]!.Value<float>(), value[2]!.Value<float>());
}
