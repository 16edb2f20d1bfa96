using System.Numerics;
using System.Text;
using Dalamud.Plugin.Services;
using Lumina.Data;
using Lumina.Data.Parsing.Layer;
using XivAccess.World;

namespace XivAccess.Tests.ZoneMaps;

/// <summary>
/// A small made-up zone in the stand-in game's archive: a terrain list of two ground meshes (a 40 by
/// 20 yalm floor, and a 10 by 20 island 10 yalms beyond it that nothing joins), a scene naming its
/// base layout, and that layout with an automatic door standing across the floor at X 20 and a zone
/// exit near its far end.
/// </summary>
internal static class MadeUpZone
{
    public const uint Territory = 901;
    public const uint DoorInstance = 0x51;
    public const uint ExitInstance = 0x61;

    /// <summary>The material of walkable floor.</summary>
    public const ulong Floor = 0x2000;

    public static string Root(string name = "z1") => "bg/test/zone/fld/" + name;

    /// <summary>Adds the zone under the root named <paramref name="name"/>, its ground at <paramref name="height"/>.</summary>
    public static void Add(DataManager data, string name = "z1", float height = 0)
    {
        var root = Root(name);
        data.Files[root + "/collision/list.pcb"] = TerrainList(
            (0, new Vector3(0, height, 0), new Vector3(40, height, 20)),
            (1, new Vector3(50, height, 0), new Vector3(60, height, 20)));
        data.Files[root + "/collision/tr0000.pcb"] = Pcb(FloorGrid(0, 0, 40, 20, 4, height));
        data.Files[root + "/collision/tr0001.pcb"] = Pcb(FloorGrid(50, 0, 60, 20, 4, height));
        data.Files[root + "/level/" + name + ".lvb"] = Scene(root + "/level/bg.lgb");
        var doorPath = root + "/bgparts/door.sgb";
        data.Files[root + "/level/bg.lgb"] = Layout("LGB1", "LGP1", 0,
        [
            new(LayerEntryType.SharedGroup, DoorInstance, "door", new(20, 0, 10), Vector3.One, (record, text) =>
            {
                Put(record, 0x30, text(doorPath));
                Put(record, 0x34, (int)DoorState.Auto);
            }),
            new(LayerEntryType.ExitRange, ExitInstance, "exit", new(38, 1, 10), new(1, 2, 4), (record, _) =>
            {
                Put(record, 0x30, (int)TriggerBoxShape.Box);
                record[0x34] = 1;
                Put(record, 0x38, 1);
                BitConverter.TryWriteBytes(record.AsSpan(0x3C), (ushort)902);
                Put(record, 0x40, 7);
                Put(record, 0x44, 8);
            }),
        ]);
        // The door: its range, and a collision box 0.5 thick, 3 high and 8 wide across the floor.
        data.Files[doorPath] = Layout("SGB1", "SCN1", 64,
        [
            new(LayerEntryType.DoorRange, 1, "range", new(0, 1, 0), new(2, 2, 5), (_, _) => { }),
            new(LayerEntryType.CollisionBox, 2, "leaf", new(0, 1.5f, 0), new(0.25f, 1.5f, 4), (record, _) =>
            {
                Put(record, 0x30, 1);
                record[0x36] = 1;
            }),
        ]);
    }

    /// <summary>The archive as the map code reads it: a missing file is null.</summary>
    internal sealed class Source(DataManager data) : IArchiveFileSource, IArchiveRootCatalog
    {
        public async Task<T?> Read<T>(string path, CancellationToken cancellation)
            where T : FileResource
        {
            try
            {
                return await data.GetFileAsync<T>(path, cancellation).ConfigureAwait(false);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public uint[] ZoneSharedGroupInstances(uint territory, out string failure)
        {
            failure = string.Empty;
            return [];
        }

        public IReadOnlyList<(string, uint)> Roots() => [(Root(), Territory)];

        public string GameVersion() => "test";
    }

    internal sealed record Instance(LayerEntryType Type, uint Id, string Name, Vector3 Position, Vector3 Scale,
        Action<byte[], Func<string, int>> Payload);

    /// <summary>Floor triangles over a rectangle in square cells, wound to face up.</summary>
    public static (Vector3, Vector3, Vector3)[] FloorGrid(float x0, float z0, float x1, float z1, float cell, float y = 0)
    {
        var triangles = new List<(Vector3, Vector3, Vector3)>();
        for (var x = x0; x < x1; x += cell)
            for (var z = z0; z < z1; z += cell)
            {
                var a = new Vector3(x, y, z);
                var b = new Vector3(x, y, z + cell);
                var c = new Vector3(x + cell, y, z + cell);
                var d = new Vector3(x + cell, y, z);
                triangles.Add((a, b, c));
                triangles.Add((a, c, d));
            }
        return [.. triangles];
    }

    /// <summary>A version 1 collision mesh of one node: raw vertices, then triangles of one material.</summary>
    public static byte[] Pcb((Vector3, Vector3, Vector3)[] triangles, ulong material = Floor)
    {
        var vertices = new List<Vector3>();
        int Index(Vector3 v)
        {
            var at = vertices.IndexOf(v);
            if (at < 0)
            {
                at = vertices.Count;
                vertices.Add(v);
            }
            return at;
        }
        var faces = triangles.Select(t => (Index(t.Item1), Index(t.Item2), Index(t.Item3))).ToArray();
        var min = vertices.Aggregate(new Vector3(float.MaxValue), Vector3.Min);
        var max = vertices.Aggregate(new Vector3(float.MinValue), Vector3.Max);
        var length = 16 + 48 + vertices.Count * 12 + faces.Length * 12;
        var bytes = new byte[(length + 15) / 16 * 16];
        Put(bytes, 0, 0);
        Put(bytes, 4, 1);
        Put(bytes, 8, 0);
        Put(bytes, 12, faces.Length);
        Put(bytes, 32, min);
        Put(bytes, 44, max);
        BitConverter.TryWriteBytes(bytes.AsSpan(58), (ushort)faces.Length);
        BitConverter.TryWriteBytes(bytes.AsSpan(60), (ushort)vertices.Count);
        var cursor = 64;
        foreach (var vertex in vertices)
        {
            Put(bytes, cursor, vertex);
            cursor += 12;
        }
        foreach (var (a, b, c) in faces)
        {
            bytes[cursor] = (byte)a;
            bytes[cursor + 1] = (byte)b;
            bytes[cursor + 2] = (byte)c;
            BitConverter.TryWriteBytes(bytes.AsSpan(cursor + 4), material);
            cursor += 12;
        }
        return bytes;
    }

    private static byte[] TerrainList(params (int Mesh, Vector3 Min, Vector3 Max)[] entries)
    {
        var bytes = new byte[32 + 32 * entries.Length];
        Put(bytes, 0, entries.Length);
        Put(bytes, 4, entries.Aggregate(new Vector3(float.MaxValue), (a, e) => Vector3.Min(a, e.Min)));
        Put(bytes, 16, entries.Aggregate(new Vector3(float.MinValue), (a, e) => Vector3.Max(a, e.Max)));
        for (var i = 0; i < entries.Length; i++)
        {
            Put(bytes, 32 + 32 * i, entries[i].Mesh);
            Put(bytes, 36 + 32 * i, entries[i].Min);
            Put(bytes, 48 + 32 * i, entries[i].Max);
        }
        return bytes;
    }

    /// <summary>A scene whose external layer groups are the layouts, the base layout first.</summary>
    public static byte[] Scene(params string[] layouts)
    {
        var head = new byte[96 + 4 * layouts.Length];
        Encoding.ASCII.GetBytes("LVB1").CopyTo(head, 0);
        Encoding.ASCII.GetBytes("SCN1").CopyTo(head, 12);
        // Scene section at 20: +8 external flag, +12 filter header, +20 layer group paths.
        Put(head, 28, 64);
        head[84] = 1;
        Put(head, 32, 68);
        Put(head, 88, 0);
        Put(head, 92, 0);
        Put(head, 40, 76);
        Put(head, 44, layouts.Length);
        var text = new List<byte>();
        for (var i = 0; i < layouts.Length; i++)
        {
            Put(head, 96 + 4 * i, 4 * layouts.Length + text.Count);
            text.AddRange(Encoding.UTF8.GetBytes(layouts[i] + "\0"));
        }
        return [.. head, .. text];
    }

    /// <summary>
    /// A layout (LGB1) or shared group (SGB1) of one layer holding the instances; the group header
    /// stands at byte 20, or <paramref name="groupOffset"/> past it for a shared group.
    /// </summary>
    public static byte[] Layout(string magic, string section, int groupOffset, Instance[] instances)
    {
        const int RecordSize = 0x58;
        var group = 20 + groupOffset;
        var table = group + 16;
        var layer = table + 4;
        var set = layer + 40;
        var instanceTable = set + 12;
        var records = instanceTable + 4 * instances.Length;
        var strings = records + RecordSize * instances.Length;
        var text = new List<byte>();
        var bytes = new byte[Math.Max(strings, 84)];
        Encoding.ASCII.GetBytes(magic).CopyTo(bytes, 0);
        Encoding.ASCII.GetBytes(section).CopyTo(bytes, 12);
        if (magic == "SGB1")
        {
            Put(bytes, 20, groupOffset);
            Put(bytes, 24, 1);
        }
        Put(bytes, group + 8, table - group);
        Put(bytes, group + 12, 1);
        Put(bytes, table, layer - table);
        BitConverter.TryWriteBytes(bytes.AsSpan(layer), (ushort)1);
        Put(bytes, layer + 8, instanceTable - layer);
        Put(bytes, layer + 12, instances.Length);
        bytes[layer + 16] = 1;
        Put(bytes, layer + 20, set - layer);
        for (var i = 0; i < instances.Length; i++)
        {
            var at = records + RecordSize * i;
            Put(bytes, instanceTable + 4 * i, at - instanceTable);
            var record = new byte[RecordSize];
            var instance = instances[i];
            Put(record, 0, (int)instance.Type);
            Put(record, 4, (int)instance.Id);
            Put(record, 12, instance.Position);
            Put(record, 36, instance.Scale);
            // Strings go after every record; their offsets are relative to the record.
            int Text(string value)
            {
                var offset = strings + text.Count - at;
                text.AddRange(Encoding.UTF8.GetBytes(value + "\0"));
                return offset;
            }
            Put(record, 8, Text(instance.Name));
            instance.Payload(record, Text);
            record.CopyTo(bytes, at);
        }
        var file = bytes.Concat(text).ToArray();
        Put(file, 4, file.Length);
        return file;
    }

    private static void Put(byte[] bytes, int at, int value) => BitConverter.TryWriteBytes(bytes.AsSpan(at), value);

    private static void Put(byte[] bytes, int at, Vector3 value)
    {
        BitConverter.TryWriteBytes(bytes.AsSpan(at), value.X);
        BitConverter.TryWriteBytes(bytes.AsSpan(at + 4), value.Y);
        BitConverter.TryWriteBytes(bytes.AsSpan(at + 8), value.Z);
    }
}
