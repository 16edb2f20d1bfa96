// Stand-in for DotRecast.Detour.Io (navigation mesh files): a tile and a whole mesh written to and read
// from a plain binary form of the stand-in's own.
using DotRecast.Core;
using DotRecast.Core.Numerics;

namespace DotRecast.Detour.Io
{
    /// <summary>Writes one tile: its grid place, bounds, vertices, then each polygon's vertices and neighbours.</summary>
    public partial class DtMeshDataWriter
    {
        public void Write(BinaryWriter writer, DtMeshData data)
        {
            writer.Write(data.x);
            writer.Write(data.z);
            Write(writer, data.bmin);
            Write(writer, data.bmax);
            writer.Write(data.verts.Length);
            foreach (var value in data.verts)
                writer.Write(value);
            writer.Write(data.polys.Length);
            foreach (var poly in data.polys)
            {
                writer.Write(poly.vertCount);
                for (var i = 0; i < poly.vertCount; i++)
                {
                    writer.Write(poly.verts[i]);
                    // Links across tile borders are made again when the tile is added to a mesh.
                    writer.Write(poly.neis[i] >= DtPoly.ExternalLink ? 0 : poly.neis[i]);
                }
            }
        }

        private static void Write(BinaryWriter writer, RcVec3f value)
        {
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }
    }

    /// <summary>Reads what <see cref="DtMeshDataWriter"/> wrote, refusing indices outside the tile.</summary>
    public partial class DtMeshDataReader
    {
        public DtMeshData Read(BinaryReader reader)
        {
            var data = new DtMeshData { x = reader.ReadInt32(), z = reader.ReadInt32(), bmin = Vector(reader), bmax = Vector(reader) };
            var vertCount = reader.ReadInt32();
            if (vertCount < 0 || vertCount % 3 != 0 || vertCount > reader.BaseStream.Length)
                throw new InvalidDataException("the tile's vertex count is invalid");
            data.verts = new float[vertCount];
            for (var i = 0; i < vertCount; i++)
                data.verts[i] = reader.ReadSingle();
            var polyCount = reader.ReadInt32();
            if (polyCount < 0 || polyCount > reader.BaseStream.Length)
                throw new InvalidDataException("the tile's polygon count is invalid");
            data.polys = new DtPoly[polyCount];
            for (var p = 0; p < polyCount; p++)
            {
                var count = reader.ReadInt32();
                if (count < 3 || count > 6)
                    throw new InvalidDataException("a polygon's vertex count is invalid");
                var poly = new DtPoly(count) { vertCount = count };
                for (var i = 0; i < count; i++)
                {
                    poly.verts[i] = reader.ReadInt32();
                    poly.neis[i] = reader.ReadInt32();
                    if (poly.verts[i] < 0 || poly.verts[i] >= vertCount / 3 || poly.neis[i] < 0 || poly.neis[i] > polyCount)
                        throw new InvalidDataException("a polygon names a vertex or neighbour outside its tile");
                }
                data.polys[p] = poly;
            }
            return data;
        }

        private static RcVec3f Vector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>Writes a whole mesh: its origin, tile width, room for tiles, then every tile.</summary>
    public partial class DtMeshSetWriter
    {
        private const int Magic = 0x4D534554;

        /// <summary>
        /// In this stub only little-endian order is written and cCompatibility is ignored, whereas
        /// DotRecast's writer writes either byte order and lets cCompatibility shape the tile
        /// layout it writes.
        /// </summary>
        public void Write(BinaryWriter writer, DtNavMesh mesh, RcByteOrder order, bool cCompatibility)
        {
            if (order != RcByteOrder.LITTLE_ENDIAN)
                throw new NotSupportedException("the stand-in writes little-endian meshes only");
            writer.Write(Magic);
            writer.Write(mesh.Origin.X);
            writer.Write(mesh.Origin.Y);
            writer.Write(mesh.Origin.Z);
            writer.Write(mesh.TileWidth);
            writer.Write(mesh.GetMaxTiles());
            writer.Write(mesh.Tiles.Count);
            var tiles = new DtMeshDataWriter();
            foreach (var tile in mesh.Tiles)
                tiles.Write(writer, tile.data);
        }
    }

    public partial class DtMeshSetReader
    {
        public DtNavMesh Read(BinaryReader reader)
        {
            if (reader.ReadInt32() != 0x4D534554)
                throw new InvalidDataException("not a navmesh set");
            var origin = new RcVec3f(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var width = reader.ReadSingle();
            var maxTiles = reader.ReadInt32();
            var count = reader.ReadInt32();
            if (maxTiles < 0 || count < 0 || count > maxTiles)
                throw new InvalidDataException("the navmesh set's tile count is invalid");
            var mesh = new DtNavMesh(origin, width, maxTiles);
            var tiles = new DtMeshDataReader();
            for (var i = 0; i < count; i++)
                mesh.AddTile(tiles.Read(reader));
            return mesh;
        }
    }
}
