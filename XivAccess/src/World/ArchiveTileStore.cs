using System.Text;
using DotRecast.Core.Numerics;
using DotRecast.Detour;
using DotRecast.Detour.Io;

namespace XivAccess.World;

/// <summary>
/// The on-disk tile cache: one file per built tile, named by its key, and one manifest per zone listing
/// the keys of every tile of its frame. A session store holds only the current zone: sweeping it keeps
/// the zone whose manifest was written last and deletes everything else.
/// </summary>
internal sealed class ArchiveTileStore
{
    private const int TileMagic = 0x4C544158;
    private const int ManifestMagic = 0x4D5A4158;
    private const int Format = 1;
    private readonly object gate = new();

    public ArchiveTileStore(string directory, bool session)
    {
        Directory = directory;
        Session = session;
        try
        {
            System.IO.Directory.CreateDirectory(TilesDirectory);
            System.IO.Directory.CreateDirectory(ZonesDirectory);
            Available = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Available = false;
        }
    }

    public string Directory { get; }

    /// <summary>Whether this store keeps the current zone only.</summary>
    public bool Session { get; }

    /// <summary>Whether the store's directory could be made.</summary>
    public bool Available { get; }

    private string TilesDirectory => Path.Combine(Directory, "tiles");

    private string ZonesDirectory => Path.Combine(Directory, "zones");

    /// <summary>Where maps are kept when the plugin names no other place.</summary>
    public static string DefaultMapsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XivAccess", "maps");

    /// <summary>
    /// A payload's length in store format 1, the format the estimates were measured in. This store
    /// writes format 1, so a measured length stands; an unmeasured one stays -1.
    /// </summary>
    public static long Format1Length(long payload) => payload < 0 ? -1 : payload;

    private string TilePath(TileKey key) => Path.Combine(TilesDirectory, key.Hex + ".tile");

    private string ZonePath(string root) => Path.Combine(ZonesDirectory, root.Replace('/', '_') + ".manifest");

    /// <summary>
    /// Reads a stored tile: Data with its polygons, Empty for a tile stored without polygons, Missing
    /// when nothing is stored, Refused when the file is not this key's tile or cannot be read.
    /// </summary>
    public TileRead Read(TileKey key, int x, int z, out DtMeshData? tile, out long stored, out long payload)
    {
        tile = null;
        stored = -1;
        payload = -1;
        if (key.Input != TileInput.Triangles || !Available)
            return TileRead.Missing;
        var path = TilePath(key);
        byte[] bytes;
        try
        {
            if (!File.Exists(path))
                return TileRead.Missing;
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return TileRead.Refused;
        }
        try
        {
            using var reader = new BinaryReader(new MemoryStream(bytes, false));
            if (!Header(reader, key, x, z, out var hasMesh, out var length) || length != bytes.Length - reader.BaseStream.Position)
                return TileRead.Refused;
            if (hasMesh)
            {
                tile = new DtMeshDataReader().Read(reader);
                if (reader.BaseStream.Position != bytes.Length)
                {
                    tile = null;
                    return TileRead.Refused;
                }
            }
            stored = bytes.Length;
            payload = length;
            return hasMesh ? TileRead.Data : TileRead.Empty;
        }
        catch (Exception error) when (error is InvalidDataException or EndOfStreamException or IOException)
        {
            tile = null;
            return TileRead.Refused;
        }
    }

    /// <summary>Stores a tile under its key, with no polygons when <paramref name="tile"/> is null; returns the file's length.</summary>
    public long Write(TileKey key, int x, int z, DtMeshData? tile, out long payload)
    {
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
        {
            if (tile is not null)
                new DtMeshDataWriter().Write(writer, tile);
        }
        payload = body.Length;
        var path = TilePath(key);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(output, Encoding.UTF8, false))
        {
            writer.Write(TileMagic);
            writer.Write(Format);
            writer.Write(x);
            writer.Write(z);
            writer.Write((byte)key.Hash.Length);
            writer.Write(key.Hash);
            writer.Write(tile is not null);
            writer.Write(payload);
            writer.Write(body.GetBuffer(), 0, (int)body.Length);
        }
        File.Move(temporary, path, true);
        return new FileInfo(path).Length;
    }

    /// <summary>The stored file's length and its payload's, without reading the tile.</summary>
    public bool StoredSizes(TileKey key, out long length, out long payload)
    {
        length = payload = -1;
        if (key.Input != TileInput.Triangles || !Available)
            return false;
        try
        {
            var path = TilePath(key);
            if (!File.Exists(path))
                return false;
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != TileMagic || reader.ReadInt32() != Format)
                return false;
            reader.ReadInt32();
            reader.ReadInt32();
            reader.ReadBytes(reader.ReadByte());
            reader.ReadBoolean();
            payload = reader.ReadInt64();
            length = stream.Length;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or EndOfStreamException)
        {
            return false;
        }
    }

    private static bool Header(BinaryReader reader, TileKey key, int x, int z, out bool hasMesh, out long length)
    {
        hasMesh = false;
        length = -1;
        if (reader.ReadInt32() != TileMagic || reader.ReadInt32() != Format || reader.ReadInt32() != x || reader.ReadInt32() != z)
            return false;
        var hash = reader.ReadBytes(reader.ReadByte());
        if (!hash.AsSpan().SequenceEqual(key.Hash))
            return false;
        hasMesh = reader.ReadBoolean();
        length = reader.ReadInt64();
        return true;
    }

    /// <summary>The zone's stored manifest for this layer selection, or null when there is none or it cannot be read.</summary>
    public ArchiveZoneManifest? Manifest(string root, string selection)
    {
        var manifest = ReadManifest(ZonePath(root));
        return manifest is not null && manifest.Root == root && manifest.Selection == selection ? manifest : null;
    }

    public void WriteManifest(ArchiveZoneManifest manifest)
    {
        if (!Available)
            return;
        var path = ZonePath(manifest.Root);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        lock (gate)
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output, Encoding.UTF8, false))
            {
                writer.Write(ManifestMagic);
                writer.Write(Format);
                writer.Write(manifest.Root);
                writer.Write(manifest.Selection);
                writer.Write(manifest.Territory);
                Write(writer, manifest.FrameMin);
                Write(writer, manifest.FrameMax);
                writer.Write(manifest.TilesX);
                writer.Write(manifest.TilesZ);
                writer.Write(manifest.Keys.Length);
                foreach (var (x, z, data) in manifest.Keys)
                {
                    writer.Write(x);
                    writer.Write(z);
                    writer.Write((byte)data.Length);
                    writer.Write(data);
                }
                writer.Write(manifest.StoredBytes);
                writer.Write(manifest.BuildMilliseconds);
                writer.Write(manifest.LastUsedUtc.ToBinary());
                writer.Write(manifest.BuiltTiles);
                writer.Write(manifest.Workers);
                writer.Write(manifest.Complete);
                writer.Write(manifest.CheckedVersion);
            }
            File.Move(temporary, path, true);
        }
    }

    private static ArchiveZoneManifest? ReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8, false);
            if (reader.ReadInt32() != ManifestMagic || reader.ReadInt32() != Format)
                return null;
            var root = reader.ReadString();
            var selection = reader.ReadString();
            var territory = reader.ReadUInt32();
            var frameMin = Vector(reader);
            var frameMax = Vector(reader);
            var tilesX = reader.ReadInt32();
            var tilesZ = reader.ReadInt32();
            var count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length)
                return null;
            var keys = new (int X, int Z, byte[] Data)[count];
            for (var i = 0; i < count; i++)
                keys[i] = (reader.ReadInt32(), reader.ReadInt32(), reader.ReadBytes(reader.ReadByte()));
            return new ArchiveZoneManifest(root, selection, territory, frameMin, frameMax, tilesX, tilesZ, keys,
                reader.ReadInt64(), reader.ReadInt64(), DateTime.FromBinary(reader.ReadInt64()))
            {
                BuiltTiles = reader.ReadInt32(),
                Workers = reader.ReadInt32(),
                Complete = reader.ReadBoolean(),
                CheckedVersion = reader.ReadString(),
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or EndOfStreamException or ArgumentException)
        {
            return null;
        }
    }

    private static void Write(BinaryWriter writer, RcVec3f value)
    {
        writer.Write(value.X);
        writer.Write(value.Y);
        writer.Write(value.Z);
    }

    private static RcVec3f Vector(BinaryReader reader) => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>Every zone the store holds a manifest for, with the bytes of the tiles it names.</summary>
    public List<(string Root, long Bytes, DateTime LastUsedUtc)> Zones()
    {
        var zones = new List<(string, long, DateTime)>();
        if (!Available)
            return zones;
        lock (gate)
        {
            foreach (var path in System.IO.Directory.EnumerateFiles(ZonesDirectory, "*.manifest"))
            {
                if (ReadManifest(path) is not { } manifest)
                    continue;
                long bytes = 0;
                foreach (var key in manifest.Keys)
                {
                    var tile = Path.Combine(TilesDirectory, Convert.ToHexString(key.Data).ToLowerInvariant() + ".tile");
                    if (File.Exists(tile))
                        bytes += new FileInfo(tile).Length;
                }
                zones.Add((manifest.Root, bytes, manifest.LastUsedUtc));
            }
        }
        return zones;
    }

    /// <summary>Deletes the zone's manifest and every tile no other zone names.</summary>
    public void DeleteZone(string root)
    {
        lock (gate)
        {
            var path = ZonePath(root);
            if (File.Exists(path))
                File.Delete(path);
        }
        SweepTiles();
    }

    /// <summary>
    /// Deletes the tiles no manifest names. A session store first drops every manifest but the one
    /// written last, so only the current zone survives.
    /// </summary>
    public void SweepUnreferenced()
    {
        if (!Available)
            return;
        if (Session)
        {
            lock (gate)
            {
                var manifests = new DirectoryInfo(ZonesDirectory).EnumerateFiles("*.manifest")
                    .OrderByDescending(file => file.LastWriteTimeUtc).ToList();
                foreach (var stale in manifests.Skip(1))
                    stale.Delete();
            }
        }
        SweepTiles();
    }

    private void SweepTiles()
    {
        if (!Available)
            return;
        lock (gate)
        {
            var kept = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in System.IO.Directory.EnumerateFiles(ZonesDirectory, "*.manifest"))
                foreach (var key in ReadManifest(path)?.Keys ?? [])
                    kept.Add(Convert.ToHexString(key.Data).ToLowerInvariant());
            foreach (var tile in System.IO.Directory.EnumerateFiles(TilesDirectory, "*.tile"))
            {
                var name = Path.GetFileName(tile);
                if (!kept.Contains(name[..^5]))
                {
                    try
                    {
                        File.Delete(tile);
                    }
                    catch (IOException)
                    {
                        // A tile being written this moment is swept next time.
                    }
                }
            }
        }
    }
}
