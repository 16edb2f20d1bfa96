/*
 * Reads layout, shared-group and scene byte arrays next to Lumina's typed parse, and returns what
 * that parse does not expose: absolute instance record offsets, layer filter records, scene
 * filters and external group paths, background override rules and timeline target ids. Each reader
 * checks a minimum header length, and the instance and scene readers also check two four-byte
 * tags. It then follows little-endian relative offsets through Checked and Require, so no read can
 * leave the array. Counts and ids read here are compared with Lumina's, and any mismatch or stray
 * offset throws InvalidDataException instead of returning partial data.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using Lumina.Data;
using Lumina.Data.Files;
using Lumina.Data.Parsing.Layer;
using static Lumina.Data.Parsing.Layer.LayerCommon;

namespace XivAccess.World;

// Reads what a layout file holds beyond Lumina's typed parse: the raw record offset of every
// instance, each layer's filter record, a scene's filters and shared groups, background
// overrides and timeline targets. Every read is bounds-checked, and where Lumina parsed the
// same records the two are compared.

internal static class ArchiveLayoutReader {
    // The raw record offset of every instance of an LGB, per layer, parallel to Lumina's layers.
    public static int[][] LgbInstances(byte[] data, Layer[] layers) {
        // The 36 bytes cover both tags and the 16-byte group header that Group reads at offset 20.
        Require(data, 0, 36);
        if (Encoding.ASCII.GetString(data, 0, 4) != "LGB1" ||
            Encoding.ASCII.GetString(data, 12, 4) != "LGP1")
            throw new InvalidDataException("layout is not an LGB1 file with a leading LGP1 section");

        // Offsets inside the section are relative to its start at 20.
        return Group(data, 20, layers, "LGB");
    }

    // The same for every layer group of an SGB: group, then layer, then instance.
    public static int[][][] SgbInstances(byte[] data, LayerGroup[] groups) {
        Require(data, 0, 84);
        if (Encoding.ASCII.GetString(data, 0, 4) != "SGB1" ||
            Encoding.ASCII.GetString(data, 12, 4) != "SCN1")
            throw new InvalidDataException("shared group is not an SGB1 file with a leading SCN1 section");

        int groupOffset = I32(data, 20);
        int groupCount = I32(data, 24);
        // Group headers are matched to Lumina's groups by index, so the counts must agree first.
        if (groupCount != groups.Length)
            throw new InvalidDataException(
                $"shared group has {groupCount} raw layer groups; Lumina read {groups.Length}");

        var map = new int[groupCount][][];
        for (int i = 0; i < groupCount; i++) {
            // The header is computed in long so a large offset or index cannot wrap; for example,
            // group offset 0x40 and i = 2 give 20 + 64 + 32 = 116, and 16 bytes must remain there.
            long header = 20L + groupOffset + 16L * i;
            if (header < 0 || header > data.Length - 16)
                throw new InvalidDataException("shared-group layer group header leaves the file");

            map[i] = Group(data, (int)header, groups[i].Layers, "SGB");
        }

        return map;
    }

    public static ArchiveScene Scene(byte[] data) {
        Require(data, 0, 84);
        if (Encoding.ASCII.GetString(data, 0, 4) != "LVB1" ||
            Encoding.ASCII.GetString(data, 12, 4) != "SCN1")
            throw new InvalidDataException("scene is not an LVB1 file with a leading SCN1 section");

        int scene = 20;
        // A length of 1 makes the flag byte read next lie inside the array.
        int externalFile = Checked(scene, I32(data, scene + 8), data, 1);
        bool external = data[externalFile] != 0;
        int embedded = I32(data, scene + 4);
        var filters = new List<ArchiveSceneFilter>();
        // The filter header needs 8 bytes: the array offset, relative to the header itself, and
        // the count.
        int filterHeader = Checked(scene, I32(data, scene + 12), data, 8);
        int rawFilter = Checked(filterHeader, I32(data, filterHeader), data, 0);
        int filterCount = I32(data, filterHeader + 4);
        // Records are 28 bytes. Math.Max makes a negative count require nothing, and the loop then
        // runs zero times.
        Require(data, rawFilter, 28L * Math.Max(filterCount, 0));
        for (int i = 0; i < filterCount; i++) {
            int p = rawFilter + 28 * i;
            filters.Add(new ArchiveSceneFilter(U32(data, p + 4),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 16)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 18))));
        }

        var groups = new List<string>();
        if (external) {
            // Each path entry is an offset relative to the table start. The string it reaches must
            // have at least one byte and is read up to its zero terminator.
            int paths = Checked(scene, I32(data, scene + 20), data, 0);
            int pathCount = I32(data, scene + 24);
            Require(data, paths, 4L * Math.Max(pathCount, 0));
            for (int i = 0; i < pathCount; i++)
                groups.Add(NullTerminated(data, Checked(paths, I32(data, paths + 4 * i), data, 1)));
        }

        // When the flag byte is zero, LayerGroups stays empty.
        return new ArchiveScene(external, embedded, filters.ToArray(), groups.ToArray());
    }

    // The layer records of an LGB, each naming its own filter keys, in the same order as Lumina's
    // layers and checked against them.
    public static ArchiveLayer[] LgbLayers(byte[] data, Layer[] layers) {
        Require(data, 0, 36);
        // The layer-record table offset at 28 is relative to the section start at 20.
        int records = Checked(20, I32(data, 28), data, 0);
        int count = I32(data, 32);
        if (count != layers.Length)
            throw new InvalidDataException($"LGB has {count} raw layers; Lumina read {layers.Length}");

        Require(data, records, 4L * count);
        var result = new ArchiveLayer[count];
        for (int i = 0; i < count; i++) {
            // Each record must hold 36 bytes, because fields up to the byte at +32 are read. Its
            // filter set needs 12: the operation, the key array offset and the key count.
            int record = Checked(records, I32(data, records + 4 * i), data, 36);
            int set = Checked(record, I32(data, record + 20), data, 12);
            int filterOp = I32(data, set);
            int keyCount = I32(data, set + 8);
            var keys = Array.Empty<uint>();
            // A zero or negative key count gives an empty key array without reading the key
            // offset.
            if (keyCount > 0) {
                int keyArray = Checked(set, I32(data, set + 4), data, 0);
                Require(data, keyArray, 4L * keyCount);
                keys = new uint[keyCount];
                for (int k = 0; k < keyCount; k++) keys[k] = U32(data, keyArray + 4 * k);
            }

            var layer = new ArchiveLayer(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record)),
                data[record + 16], filterOp, keys,
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record + 24)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(record + 26)),
                data[record + 28], data[record + 32]);
            var typed = layers[i];
            // Only two bytes of the key are read, so Lumina's LayerId is truncated to 16 bits
            // before comparing. Any disagreement means the offsets are not Lumina's records, and
            // the whole file is rejected.
            if (layer.Key != (ushort)typed.LayerId || layer.FestivalId != typed.FestivalID ||
                layer.FestivalPhase != typed.FestivalPhaseID ||
                layer.FilterOp != (int)typed.LayerSetReferencedList.ReferencedType)
                throw new InvalidDataException($"LGB layer {i} disagrees with Lumina's parse");

            result[i] = layer;
        }

        return result;
    }

    // The background overrides an instance record carries, keyed by mesh id.
    public static Dictionary<uint, ArchiveBgOverride> BgOverrides(byte[] data, int instance) {
        var overrides = new Dictionary<uint, ArchiveBgOverride>();
        // The instance is an absolute record offset such as those LgbInstances returns. Its count
        // is one byte at +60, so at most 255 rules.
        Require(data, instance, 64);
        int count = data[instance + 60];
        if (count == 0) return overrides;
        int entries = Checked(instance, I32(data, instance + 56), data, 0);
        Require(data, entries, 4L * count);
        for (int i = 0; i < count; i++) {
            int rule = Checked(entries, I32(data, entries + 4 * i), data, 20);
            // Only rules whose first int is 1 carry a mesh override; the others are skipped.
            if (I32(data, rule) != 1) continue;
            // The mesh id is assembled big-endian, unlike every other read here: bytes 01 02 03 04
            // give 0x01020304. A later rule for the same mesh replaces an earlier one.
            var mesh = ((uint)data[rule + 4] << 24) | ((uint)data[rule + 5] << 16) |
                       ((uint)data[rule + 6] << 8) | data[rule + 7];
            overrides[mesh] = new ArchiveBgOverride(data[rule + 16], data[rule + 17], data[rule + 18]);
        }
        return overrides;
    }

    // The instance ids every timeline of a scene names.
    public static HashSet<uint> TimelineTargets(byte[] data) {
        var targets = new HashSet<uint>();
        Require(data, 0, 84);
        int relative = I32(data, 36);
        // An offset of zero means the scene has no timelines.
        if (relative == 0) return targets;
        int header = Checked(20, relative, data, 8);
        int timelines = Checked(header, I32(data, header), data, 0);
        int count = I32(data, header + 4);
        // Timelines are 44-byte records. Each names an instance table (offset +8, relative to the
        // timeline; count +12) of 8-byte entries whose id sits at +4. The set drops duplicate ids.
        Require(data, timelines, 44L * Math.Max(count, 0));
        for (int i = 0; i < count; i++) {
            int timeline = timelines + 44 * i;
            int instanceCount = I32(data, timeline + 12);
            if (instanceCount <= 0) continue;
            int instances = Checked(timeline, I32(data, timeline + 8), data, 0);
            Require(data, instances, 8L * instanceCount);
            for (int k = 0; k < instanceCount; k++)
                targets.Add(U32(data, instances + 8 * k + 4));
        }
        return targets;
    }

    private static string NullTerminated(byte[] data, int start) {
        // The string runs from start to the first zero byte and is decoded as UTF-8. A zero byte
        // at start gives an empty string.
        int end = Array.IndexOf(data, (byte)0, start);
        if (end < 0) throw new InvalidDataException("layout string is not terminated");
        return Encoding.UTF8.GetString(data, start, end - start);
    }

    // One record per instance, checked against Lumina's asset type and instance id.
    private static int[][] Group(byte[] data, int group, Layer[] layers, string kind) {
        // The group header holds a table offset at +8 and a layer count at +12. Each table entry
        // leads to a 16-byte chain whose object table (+8, +12) lists records of at least 48
        // bytes.
        Require(data, group, 16);
        int instances = Checked(group, I32(data, group + 8), data, 0);
        int count = I32(data, group + 12);
        if (count != layers.Length)
            throw new InvalidDataException(
                $"{kind} has {count} raw layers; Lumina read {layers.Length}");

        Require(data, instances, 4L * count);
        var map = new int[count][];
        for (int layer = 0; layer < count; layer++) {
            int chain = Checked(instances, I32(data, instances + 4 * layer), data, 16);
            int objects = Checked(chain, I32(data, chain + 8), data, 0);
            int n = I32(data, chain + 12);
            var typed = layers[layer].InstanceObjects;
            if (n != typed.Length)
                throw new InvalidDataException(
                    $"{kind} layer {layer} has {n} raw instances; Lumina read {typed.Length}");

            Require(data, objects, 4L * n);
            var chains = new int[n];
            for (int i = 0; i < n; i++) {
                int record = Checked(objects, I32(data, objects + 4 * i), data, 48);
                // The record's first uint must equal Lumina's asset type and the second its
                // instance id. The stored value is then the record's absolute offset.
                if (U32(data, record) != (uint)typed[i].AssetType ||
                    U32(data, record + 4) != typed[i].InstanceId)
                    throw new InvalidDataException(
                        $"{kind} layer {layer} instance {i} disagrees with Lumina's parse");

                chains[i] = record;
            }

            map[layer] = chains;
        }

        return map;
    }

    private static int Checked(int baseOffset, int relative, byte[] data, int length) {
        // The sum is taken in long so it cannot overflow. Length is the number of bytes that must
        // remain: base 20, relative 100 and length 8 in a 120-byte array give 120 > 112, which
        // throws. A length of 0 accepts an offset equal to data.Length.
        long offset = (long)baseOffset + relative;
        if (offset < 0 || offset > (long)data.Length - length)
            throw new InvalidDataException($"layout offset 0x{offset:X} leaves the file");
        return (int)offset;
    }

    private static void Require(byte[] data, long offset, long length) {
        // All three values are long, so data.Length - length cannot wrap. A negative length also
        // throws.
        if (offset < 0 || length < 0 || offset > data.Length - length)
            throw new InvalidDataException($"layout read at 0x{offset:X} leaves the file");
    }

    /// <summary>
    /// Every caller bounds-checks the offset first. Otherwise an out-of-range span would throw
    /// ArgumentOutOfRangeException rather than InvalidDataException.
    /// </summary>
    internal static int I32(byte[] data, int offset) =>
        BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset));

    internal static uint U32(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset));

    /// <summary>
    /// The int's bits are reinterpreted as an IEEE single, not converted.
    /// </summary>
    internal static float F32(byte[] data, int offset) => BitConverter.Int32BitsToSingle(I32(data, offset));
    /// <summary>
    /// Reads three consecutive floats, 12 bytes.
    /// </summary>
    internal static Vector3 V3(byte[] data, int offset) =>
        new(F32(data, offset), F32(data, offset + 4), F32(data, offset + 8));
}

/// <summary>
/// ArchiveLayerSelection.Choose sorts these by Key, keeps the first filter of a duplicated key, and
/// matches content before territory.
/// </summary>
internal readonly record struct ArchiveSceneFilter(uint Key, ushort TerritoryTypeId, ushort CfcId);

internal sealed record ArchiveScene(bool ExternalLayerGroups, int EmbeddedLayerGroups,
    ArchiveSceneFilter[] Filters, string[] LayerGroups);
