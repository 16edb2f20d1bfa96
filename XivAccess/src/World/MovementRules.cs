/*
 * Decides whether surface hits and character state permit player locomotion. The surface checks
 * are layered: OnMovementLayer needs a collider and the required layer bit, and BlocksMotion and
 * HasSupportMaterial each add a material mask test on top of it. IsSupport also needs an upward
 * normal flatter than the slope limit. The refusal helpers return an empty string when there is no
 * refusal and a reason sentence otherwise, and IsGrounded relies on that convention.
 */
using System;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Types;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using Character = FFXIVClientStructs.FFXIV.Client.Game.Character.Character;

namespace XivAccess.World;

// The chain for accepting and clipping player locomotion.  This class does
// not probe obstructions or choose a route.
internal static partial class MovementRules
{
    public const float BodyRadius = 0.5f;
    public const float BodyCentreHeight = 1.01f;
    public const float StepHeight = 0.51f;

    public const float MovementQueryExtension = 0.01f;
    public const int JumpFallPhaseOffset = 208;

    public const float MaxSupportSlopeRadians = 0.9616765f;

    public const ulong StageAMask = 402657280UL;
    public const ulong StageBMask = 10240UL;
    /// <summary>
    /// HasSupportMaterial needs the masked material to equal this value exactly. StageBMask covers
    /// 8192 and 2048, so a material with both bits set is not support.
    /// </summary>
    public const ulong StageBValue = 8192UL;
    public const ulong SwimSupportBits = 12582912UL;
    public const ulong StageARequeryBits = 1050624UL;
    public const ulong RequiredLayerBit = 1UL;

    public static bool OnMovementLayer(in SurfaceHit surface)
        => surface.HasCollider && (surface.LayerMask & RequiredLayerBit) != 0;

    public static bool BlocksMotion(in SurfaceHit surface)
        => OnMovementLayer(surface) && (surface.EffectiveMaterial & StageAMask) != 0;

    public static bool HasSupportMaterial(in SurfaceHit surface)
        => OnMovementLayer(surface) && (surface.EffectiveMaterial & StageBMask) == StageBValue;

    public static bool IsSupport(in SurfaceHit surface, Vector3 normal)
    {
        if (!HasSupportMaterial(surface))
            return false;

        float slope = SlopeRadians(normal);
        // A wall or downward normal gives NaN, and any comparison with NaN is false, so such
        // surfaces are never support.
        return slope < MaxSupportSlopeRadians;
    }

    public static float SlopeRadians(Vector3 normal)
    {
        // Walls and downward-facing surfaces are not standable supports.
        if (!(normal.Y > 0f))
            return float.NaN;
        return ClientSlope.Angle(normal);
    }

    public static float SlopeDegrees(Vector3 normal) => SlopeRadians(normal) * 180f / MathF.PI;

    public static Vector3 BodyCentre(Vector3 root) => root with { Y = root.Y + BodyCentreHeight };

    // Maximum grounded descent for one horizontal increment.
    public static float MaxGroundedDescent(float horizontal)
        => MathF.Abs(MathF.Tan(MaxSupportSlopeRadians) * horizontal);

    public static bool IsGrounded(IGameObject actor) => GroundedRefusal(actor).Length == 0;

    public static unsafe byte DisplacementNormContext()
    {
        var control = Control.Instance();
        return control == null ? (byte)0xff : ((byte*)control)[28835];
    }

    private static unsafe string OrdinaryUpdaterRefusal(Character* character)
    {
        if (!TimelineActive(character))
            return "the character's timeline container is not active, so the dispatcher does not select the ordinary movement updater";
        bool noteKnockback = (character->RelationFlags & 0x01) != 0;
        // When this bit is set and the timeline value is 2, the method returns no refusal at once,
        // so the render flag test below is skipped.
        if (noteKnockback)
        {
            var timeline = *(int**)((byte*)character + 1416);
            if (timeline != null && *timeline == 2)
                return string.Empty;
        }
        if (((int)character->RenderFlags & 0x04000000) != 0)
            return "the character carries render flag 0x04000000, so the dispatcher does not select the ordinary movement updater";
        return string.Empty;
    }

    private static unsafe nint SlotOf(Control* control, byte* controller)
    {
        byte index = controller[1009];
        // Selectors 1 to 10 map to consecutive 8-byte slots, so 1 reads offset 30160 and 10 reads
        // 30232. Any other selector yields 0, which HandlerRefusal treats as no refusal.
        return index is < 1 or > 10 ? 0 : *(nint*)((byte*)control + 30160 + 8 * (index - 1));
    }

    private static unsafe string HandlerRefusal(Control* control, byte* controller, string whose)
        => SlotOf(control, controller) == 0
            ? string.Empty
            : $"{whose} movement handler selector {controller[1009]} indexes a live handler slot";
}
