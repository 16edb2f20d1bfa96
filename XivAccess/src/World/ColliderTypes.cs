/*
 * Turns a collider's vtable offset into a ColliderType through a fixed lookup table, and builds a
 * readable description for diagnostics. Zero means the offset could not be computed, and both
 * methods report it separately from an offset that is simply absent from the table.
 */
namespace XivAccess.World;

internal static class ColliderTypes
{
    public static FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType? Of(nint vtableOffset)
    {
        // Returns null both for zero and for any offset not listed.
        return vtableOffset != 0 && ColliderTypes.Known.TryGetValue(vtableOffset, out FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType type)
            ? type
            : null;
    }

    public static string Describe(nint vtableOffset)
    {
        if (vtableOffset == 0) {
            return "collider type unavailable (module base unknown)";
        }

        FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType? type = ColliderTypes.Of(vtableOffset);

        return type is not null
        ? $"collider type {type} (vtable +0x{vtableOffset:X})"
        : $"collider type UNKNOWN for vtable +0x{vtableOffset:X} — not in the offline table, " + "so no type-specific field was read";
    }

    /// <summary>
    /// Keys are offsets shown as "+0x" from the module base; an offset missing here reads as an
    /// unknown type.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<nint, FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType> Known = new() {
        [0x257E6C0] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Streamed, [0x257E988] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Mesh, [0x257EB88] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Box, [0x257EF40] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Cylinder, [0x257F030] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Sphere, [0x257F158] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.Plane, [0x257F270] = FFXIVClientStructs.FFXIV.Common.Component.BGCollision.ColliderType.PlaneTwoSided,
    };
}
