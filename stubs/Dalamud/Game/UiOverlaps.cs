// Stand-in for the framework's map projection (Dalamud.Utility.MapUtil). Overlap: the Destinations
// part owns it; this is the minimal copy the target and compass readers need.
using System.Numerics;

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
