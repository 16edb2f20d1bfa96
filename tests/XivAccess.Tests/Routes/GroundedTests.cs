/*
 * Allocates a character, wraps its address in a PlayerCharacter, and changes one movement or
 * render field at a time. MovementRules.GroundedRefusal must return an empty string for the
 * untouched character and, after each change, a reason naming the changed field. Each change is
 * undone before the next one, so that a single cause is refused at a time; the render flag, set
 * last, is left in place. A null player and a player with no address are refused as well.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using FFXIVClientStructs.FFXIV.Client.Game.Character;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using Xunit;
using XivAccess.World;

namespace XivAccess.Tests.Routes;

public sealed unsafe class GroundedTests
{
    [Fact]
    public void OnlyTheOrdinaryWalkingStateIsGrounded()
    {
        var character = Character.Allocate();
        var player = new PlayerCharacter { Address = (nint)character };
        // An empty refusal and IsGrounded being true go together for the fresh character.
        Assert.Equal(string.Empty, MovementRules.GroundedRefusal(player));
        Assert.True(MovementRules.IsGrounded(player));

        character->MoveController.JumpFallPhase = 1;
        Assert.Contains("jump/fall phase 1", MovementRules.GroundedRefusal(player));
        character->MoveController.JumpFallPhase = 0;

        character->MoveController.MovementState = MovementStateOptions.Diving;
        Assert.Contains("movement state is 2", MovementRules.GroundedRefusal(player));
        character->MoveController.MovementState = MovementStateOptions.Normal;

        // A selector that indexes a live handler slot of the control instance.
        character->MoveController.HandlerSelector = 3;
        // Selector 3 alone is still grounded while slot 2 is zero. Once slot 2 holds a nonzero
        // value, the same selector is refused.
        Assert.Equal(string.Empty, MovementRules.GroundedRefusal(player));
        Control.Instance()->MovementHandlers[2] = 0x1234;
        Assert.Contains("indexes a live handler slot", MovementRules.GroundedRefusal(player));
        Control.Instance()->MovementHandlers[2] = 0;
        character->MoveController.HandlerSelector = 0;

        var timeline = character->Timeline;
        character->Timeline = null;
        Assert.Contains("timeline container is not active", MovementRules.GroundedRefusal(player));
        character->Timeline = timeline;

        character->RenderFlags = 0x04000000;
        Assert.Contains("render flag", MovementRules.GroundedRefusal(player));

        Assert.NotEqual(string.Empty, MovementRules.GroundedRefusal(null));
        Assert.NotEqual(string.Empty, MovementRules.GroundedRefusal(new PlayerCharacter()));
    }
}
