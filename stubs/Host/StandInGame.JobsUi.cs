// The stand-in game's dialogue box, text changes in an open window, health and combat, and the
// keyboard focus in the plugin's own windows, from typed lines.
using System.Globalization;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private string? ApplyJobsUi(string verb, string[] words)
    {
        switch (verb)
        {
            case "talk":
                // talk <speaker> <words> (underscores for spaces; "-" for no speaker): the dialogue box opens or shows the next line
                var speaker = words[0] == "-" ? string.Empty : words[0].Replace('_', ' ');
                var line = string.Join(' ', words.Skip(1)).Replace('_', ' ');
                if (!windows.TryGetValue("Talk", out var open))
                {
                    var talk = StandInUi.Open<AddonTalk>("Talk");
                    talk->AtkTextNode220 = StandInUi.AddText((AtkUnitBase*)talk, null, 2, speaker);
                    talk->AtkTextNode228 = StandInUi.AddText((AtkUnitBase*)talk, null, 3, line, 0, 20);
                    windows["Talk"] = (nint)talk;
                    Raise(AddonEvent.PostSetup, "Talk");
                }
                else
                {
                    StandInUi.SetText(((AddonTalk*)open)->AtkTextNode220, speaker);
                    StandInUi.SetText(((AddonTalk*)open)->AtkTextNode228, line);
                    Raise(AddonEvent.PostRefresh, "Talk");
                }
                return $"[game] {(speaker.Length > 0 ? speaker + " says" : "the dialogue box shows")}: {line}";
            case "text":
                // text <window> <node id> <text>: a text (a component's text, a text input's contents) of an open window changes
                var id = uint.Parse(words[1], CultureInfo.InvariantCulture);
                var node = (AtkResNode*)nodes[(words[0], id)];
                var component = node->GetAsAtkComponentNode() == null ? null : ((AtkComponentNode*)node)->Component;
                var said = string.Join(' ', words.Skip(2)).Replace('_', ' ');
                if (component != null && component->ComponentKind == ComponentType.TextInput)
                {
                    // Typed into: the window is not refreshed.
                    ((AtkComponentTextInput*)component)->Text.SetString(said);
                }
                else
                {
                    StandInUi.SetText(component == null ? (AtkTextNode*)node : component->GetTextNodeById(id * 100), said);
                    Raise(AddonEvent.PostRefresh, words[0]);
                }
                return $"[game] {words[0]} node {words[1]} reads {string.Join(' ', words.Skip(2))}";
            case "hp":
                // hp <object id | player> <current health>
                var character = words[0] == "player" ? Player : Objects.SearchById(ulong.Parse(words[0], CultureInfo.InvariantCulture)) as GameObject;
                character!.CurrentHp = uint.Parse(words[1], CultureInfo.InvariantCulture);
                return $"[game] {character.Name.TextValue} has {character.CurrentHp} of {character.MaxHp} health";
            case "combat":
                // combat on|off: the player enters or leaves combat
                Player.StatusFlags = words[0] == "off" ? Player.StatusFlags & ~StatusFlags.InCombat : Player.StatusFlags | StatusFlags.InCombat;
                return $"[game] the player is {(words[0] == "off" ? "out of" : "in")} combat";
            default:
                return null;
        }
    }
}
