using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;

namespace XivAccess.World;

/// <summary>
/// The material filters the interactability checks aim the game's raycaster with.
/// </summary>
internal static class MaterialFilters
{
    /// <summary>
    /// Masks bits 11 and 13 with a value of bit 13, so it accepts only a material that has bit 13 set and
    /// bit 11 clear.
    /// </summary>
    public static RaycastMaterialFilter BodyContact => new() { Mask = MovementRules.StageBMask, Value = MovementRules.StageBValue };

    /// <summary>
    /// Masks bits 12, 27 and 28 with a value of zero, so it accepts any material carrying at least one of them.
    /// </summary>
    public static RaycastMaterialFilter StageA => new() { Mask = MovementRules.StageAMask, Value = 0x0 };

    /// <summary>Masks every bit with a value of zero — accepts any material that is not zero.</summary>
    public static RaycastMaterialFilter Anything => new() { Mask = ulong.MaxValue, Value = 0x0 };

    /// <summary>
    /// Whether the filter accepts a part's material. With a zero value, any material sharing a bit with the mask
    /// is accepted; with a nonzero value, the masked material must equal the value exactly.
    /// </summary>
    public static bool Accepts(in RaycastMaterialFilter filter, ulong material)
    {
        ulong masked = material & filter.Mask;

        // A zero value switches to "shares any bit", so no filter can require all masked bits
        // clear. For example, BodyContact accepts 0x2000 but rejects 0x2800.
        return filter.Value == 0 ? masked != 0 : masked == filter.Value;
    }
}
