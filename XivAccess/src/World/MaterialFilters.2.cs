using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;

namespace XivAccess.World;

// The RaycastMaterialFilter words the area's probes use, each stated once. Mask is the
// bits the test looks at and Value what they are compared against - `hit & Mask == Value`.
internal static class MaterialFilters
{
    // 0x2800 / 0x2000: the body test.
    public static RaycastMaterialFilter BodyContact => new() { Mask = (1UL << 13) | (1UL << 11), Value = 1UL << 13 };

    // 0x18001000 / 0.
    public static RaycastMaterialFilter StageA => new() { Mask = (1UL << 28) | (1UL << 27) | (1UL << 12), Value = 0 };

    // Every bit clear.
    public static RaycastMaterialFilter Anything => new() { Mask = ulong.MaxValue, Value = 0 };
}
