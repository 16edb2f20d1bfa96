// Stand-in for the framework's map projection (Dalamud.Utility.MapUtil) and the namespace of its
// ImGui bindings, which MainCrossSelection names. Overlap: the Destinations and Plugin windows parts
// own these; this is the minimal copy the UI narration needs.
using System.Numerics;

namespace Dalamud.Bindings.ImGui
{
    /// <summary>The ImGui bindings; the UI narration calls none of them.</summary>
    public static partial class ImGui
    {
    }
}

namespace Dalamud.Utility
{
    public static partial class MapUtil
    {
        /// <summary>A world position (X, Z) as the map's coordinates (1 to about 42), as the game's map shows them.</summary>
        public static Vector2 WorldToMap(Vector2 worldCoordinates, Lumina.Excel.Sheets.Map map)
        {
            var scale = (map.SizeFactor == 0 ? 100 : map.SizeFactor) / 100f;
            return new Vector2(ToMap(worldCoordinates.X, map.OffsetX, scale), ToMap(worldCoordinates.Y, map.OffsetY, scale));
        }

        private static float ToMap(float world, short offset, float scale) =>
            41f / scale * (((world + offset) * scale + 1024f) / 2048f) + 1f;
    }
}
