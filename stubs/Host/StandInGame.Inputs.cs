// The stand-in game's inputs for the plugin's readers and options, from typed lines: another program's
// window in front ("foreground other|game"), an enemy casting at the player with its bar on the
// CastBarEnemy window ("cast <object id> <action id> <action name>", "cast <object id> off"), the player
// off the ground ("jump", "land"); and each UI sound the plugin plays, printed as "[sound] ..." after its frame.
using System.Globalization;
using System.Runtime.InteropServices;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Character = FFXIVClientStructs.FFXIV.Client.Game.Character.Character;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    private int soundsPrinted = UIGlobals.PlayedSoundEffects.Count;

    private void PrintSounds()
    {
        var played = UIGlobals.PlayedSoundEffects;
        for (; soundsPrinted < played.Count; soundsPrinted++)
        {
            Console.WriteLine($"[sound] UI sound effect {played[soundsPrinted]}");
        }
    }

    private string? ApplyInputs(string verb, string[] words)
    {
        switch (verb)
        {
            case "foreground":
                StandIn_SetForeground(words[0] == "game" ? 0u : 1u);
                return $"[game] {(words[0] == "game" ? "the game's" : "another program's")} window is in front";
            case "jump":
            case "land":
                // The character's movement controller: a jump or fall under way, or none.
                ((Character*)Player.Address)->MoveController.JumpFallPhase = (byte)(verb == "jump" ? 1 : 0);
                return $"[game] the player is {(verb == "jump" ? "off" : "on")} the ground";
            case "cast":
                var caster = Objects.SearchById(ulong.Parse(words[0], CultureInfo.InvariantCulture)) as GameObject ?? throw new KeyNotFoundException();
                var casting = words[1] != "off";
                caster.IsCasting = casting;
                caster.CastTargetObjectId = Player.GameObjectId;
                if (!windows.TryGetValue("CastBarEnemy", out var open))
                {
                    windows["CastBarEnemy"] = open = (nint)StandInUi.Open("CastBarEnemy");
                }
                var bar = (AddonCastBarEnemy*)open;
                var slot = 0;
                while (slot < 9 && bar->CastBarInfo[slot].EntityId != caster.EntityId && bar->CastBarInfo[slot].EntityId != 0)
                {
                    slot++;
                }
                ref var shown = ref bar->CastBarNodes[slot];
                if (shown.CastBarNode == null)
                {
                    shown.ObjectId.ObjectId = caster.EntityId;
                    shown.CastBarNode = StandInUi.AddRes((AtkUnitBase*)bar, null, (uint)(10 + slot));
                    shown.CastNameTextNode = StandInUi.AddText((AtkUnitBase*)bar, shown.CastBarNode, (uint)(20 + slot), string.Empty);
                }
                bar->CastBarInfo[slot].EntityId = caster.EntityId;
                bar->CastBarInfo[slot].Progress = (byte)(casting ? 0 : 255);
                StandInUi.SetVisible(shown.CastBarNode, casting);
                if (!casting)
                {
                    return $"[game] {caster.Name.TextValue} stops casting";
                }
                caster.CastActionId = uint.Parse(words[1], CultureInfo.InvariantCulture);
                StandInUi.SetText(shown.CastNameTextNode, string.Join(' ', words.Skip(2)).Replace('_', ' '));
                return $"[game] {caster.Name.TextValue} casts {string.Join(' ', words.Skip(2))} at the player";
            default:
                return null;
        }
    }

    [DllImport("user32.dll")]
    private static extern void StandIn_SetForeground(uint process);
}
