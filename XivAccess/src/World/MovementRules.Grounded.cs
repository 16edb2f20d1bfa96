using System.Numerics;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using Character = FFXIVClientStructs.FFXIV.Client.Game.Character.Character;

namespace XivAccess.World;

// Whether an actor is in the ordinary grounded state the step test reproduces: read from the
// character's movement controller and the control instance, on the audited build only.
internal static partial class MovementRules
{
    /// <summary>
    /// Empty when the actor is in the ordinary grounded state (timeline active, jump/fall phase 0,
    /// movement state Normal, no live movement handler, the ordinary updater selected); otherwise
    /// the reason it is not, or why it cannot be read.
    /// </summary>
    public static unsafe string GroundedRefusal(IGameObject? actor)
    {
        if (actor == null)
            return "there is no character in the world";
        if (!ClientBuildPin.Matches)
            return "the grounded-movement reads are off: " + ClientBuildPin.Refusal;
        if (actor.Address == 0)
            return "the character has no address in game memory";
        var control = Control.Instance();
        if (control == null)
            return "the game's control instance is not available, so the movement handlers cannot be read";

        var character = (Character*)actor.Address;
        var controller = (byte*)&character->MoveController;
        if (controller[JumpFallPhaseOffset] != 0)
            return $"the character is in jump/fall phase {controller[JumpFallPhaseOffset]}, not on the ground";
        if (character->MoveController.MovementState != MovementStateOptions.Normal)
            return $"the character's movement state is {(int)character->MoveController.MovementState}, not Normal";
        var handler = HandlerRefusal(control, controller, "the character's");
        if (handler.Length > 0)
            return handler;
        return OrdinaryUpdaterRefusal(character);
    }

    /// <summary>The fields GroundedRefusal reads, for the journal.</summary>
    public static unsafe string GroundedReport(IGameObject? actor)
    {
        if (actor == null)
            return "no character";
        if (!ClientBuildPin.Matches)
            return "nothing read: " + ClientBuildPin.Refusal;
        if (actor.Address == 0)
            return "nothing read: the character has no address";
        var character = (Character*)actor.Address;
        var controller = (byte*)&character->MoveController;
        var control = Control.Instance();
        var slot = control == null ? 0 : SlotOf(control, controller);
        return $"jump/fall phase {controller[JumpFallPhaseOffset]}, movement state {(int)character->MoveController.MovementState}, " +
            $"timeline {(TimelineActive(character) ? "active" : "inactive")}, relation flags 0x{character->RelationFlags:X2}, " +
            $"render flags 0x{character->RenderFlags:X8}, handler selector {controller[1009]} (slot 0x{slot:X}), " +
            $"displacement norm context {DisplacementNormContext()}";
    }

    /// <summary>Whether the character's timeline container is present.</summary>
    public static unsafe bool TimelineActive(Character* character)
        => character != null && *(int**)((byte*)character + 1416) != null;
}
