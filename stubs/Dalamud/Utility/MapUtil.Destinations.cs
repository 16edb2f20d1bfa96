// Stand-in for the framework's map helpers (Dalamud.Utility.MapUtil): the game's projection of world
// coordinates onto a zone map's coordinates, from the map's scale and offset.
using System.Numerics;
using Lumina.Excel.Sheets;

namespace Dalamud.Utility
{
    public static partial class MapUtil
    {
        /// <summary>
        /// The map coordinates of a world point (X, Z): the point is offset by the map's offset,
        /// scaled by its size factor onto a 2048-unit square centred on the origin, and read on the
        /// map's 1-based coordinate grid of 41 units at scale 100.
        /// </summary>
        public static Vector2 WorldToMap(Vector2 worldCoordinates, Map map)
        {
            var scale = map.SizeFactor / 100f;
            float Axis(float value, short offset) => 41f / scale * (((value + offset) * scale + 1024f) / 2048f) + 1f;
            return new Vector2(Axis(worldCoordinates.X, map.OffsetX), Axis(worldCoordinates.Y, map.OffsetY));
        }
    }
}
