/*
 * Holds a zone's DotRecast input geometry together with its build settings, bounds and tile grid
 * size in one object. The constructor stores every argument as given, without checking or copying.
 */
using DotRecast.Core.Numerics;
using DotRecast.Recast;
using DotRecast.Recast.Geom;

namespace XivAccess.World;

/// <summary>
/// Рекастовый провайдер геометрии зоны + floor-flag для каждого треугольника (true = пол),
/// конфигурация, границы и число тайлов.
/// </summary>
internal sealed class ArchiveZoneGeometry
{
    public ArchiveZoneGeometry(RcSampleInputGeomProvider provider,
        bool[] floor, RcConfig config, RcVec3f min, RcVec3f max, int tilesX, int tilesZ)
    {
        this.Provider = provider;
        this.Floor = floor;
        this.Config = config;
        this.Min = min;
        this.Max = max;
        this.TilesX = tilesX;
        this.TilesZ = tilesZ;
    }

    public RcSampleInputGeomProvider Provider { get; }
    public bool[] Floor { get; }
    public RcConfig Config { get; }
    public RcVec3f Min { get; }
    public RcVec3f Max { get; }
    public int TilesX { get; }
    public int TilesZ { get; }
    /// <summary>
    /// The count comes from the length of the flag array, not from the provider. It matches the
    /// provider's triangles only if callers pass exactly one flag per triangle.
    /// </summary>
    public int Triangles => this.Floor.Length;
}
