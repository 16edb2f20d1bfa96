// The stand-in game's keybind table, from the description file: "keybinds" lists the game's actions,
// each the one or two controller inputs it is bound to, written "KEY" or "MODIFIER+...+KEY" with the
// names of SeVirtualKey and GamepadModifierFlag (for example ["LB+PAD_DPAD_UP", "PAD_START"]).
// The game's sound manager, which plays the sounds the plugin asks for (SoundManager.Played lists them).
// And the typed line "disable <window> <button id>", which greys a window's button out.
using FFXIVClientStructs.FFXIV.Client.Sound;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Client.System.Input;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Newtonsoft.Json.Linq;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private string? ApplyJobsCommands(string verb, string[] words)
    {
        if (verb != "disable")
        {
            return null;
        }
        var button = (AtkComponentNode*)nodes[(words[0], uint.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture))];
        ((AtkComponentButton*)button->Component)->IsEnabled = false;
        return $"[game] button {words[1]} of {words[0]} is unavailable";
    }

    private static void LoadJobsCommands(JObject root)
    {
        if (Framework.Instance()->SoundManager == null)
        {
            Framework.Set(SoundManager.Create());
        }
        if (root["keybinds"] is not JArray actions)
        {
            return;
        }
        var table = new Keybind[actions.Count];
        for (var action = 0; action < actions.Count; action++)
        {
            var inputs = (JArray)actions[action];
            for (var slot = 0; slot < Math.Min(2, inputs.Count); slot++)
            {
                var parts = ((string)inputs[slot]!).Split('+');
                table[action].GamepadSettings[slot] = new KeySetting
                {
                    Key = Enum.Parse<SeVirtualKey>(parts[^1], ignoreCase: true),
                    GamepadModifier = parts[..^1].Aggregate(GamepadModifierFlag.NoModifier, (all, part) => all | Enum.Parse<GamepadModifierFlag>(part, ignoreCase: true)),
                };
            }
        }
        UIInputData.SetKeybinds(table);
    }
}
