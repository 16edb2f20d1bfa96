/*
 * Holds a built navigation mesh together with the zone inputs it came from, its X/Z bounds, its
 * tile count and its stored size. Every value is set once in the constructor.
 */
using DotRecast.Detour;

namespace XivAccess.World;

/// <summary>A zone's navigation mesh, ready for use, with the area it covers and what it cost to store.</summary>
internal sealed class PreparedZone
{
    public PreparedZone(
        ArchiveZoneInputs zone,
        DtNavMesh mesh,
        bool whole,
        float minX,
        float maxX,
        float minZ,
        float maxZ,
        int tiles,
        long storedBytes)
    {
        this.Zone = zone;
        this.Mesh = mesh;
        this.Whole = whole;
        this.MinX = minX;
        this.MaxX = maxX;
        this.MinZ = minZ;
        this.MaxZ = maxZ;
        this.Tiles = tiles;
        this.StoredBytes = storedBytes;
    }

    public ArchiveZoneInputs Zone { get; }

    /// <summary>
    /// Root and Selection are read through from the zone inputs rather than stored separately.
    /// </summary>
    public string Root => this.Zone.Root;

    public string Selection => this.Zone.Selection;

    public DtNavMesh Mesh { get; }

    public bool Whole { get; }

    public float MinX { get; }

    public float MaxX { get; }

    public float MinZ { get; }

    public float MaxZ { get; }

    public int Tiles { get; }

    public long StoredBytes { get; }
}
