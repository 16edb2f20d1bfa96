using System;
using System.Buffers.Binary;
using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// The decoded header of a terrain list.
///
/// <code>
/// 0x00  int32    entry count
/// 0x04  float3   min  (AABB of every entry, in world space)
/// 0x10  float3   max
/// 0x1C  uint32   always zero
/// then count * 0x20, one per subzone:
/// 0x00  int32    mesh index
/// 0x04  float3   this subzone's min
/// 0x10  float3   this subzone's max
/// 0x1C  uint32   always zero
/// </code>
/// </summary>
internal readonly record struct TerrainList(Vector3 Min, Vector3 Max, GroundTile[] Tiles);

/// <summary>A single mesh's share of the terrain list.</summary>
/// <param name="Min">This subzone only, not the whole mesh.</param>
internal readonly record struct GroundTile(int MeshId, Vector3 Min, Vector3 Max)
{
    /// <summary>Whether the point lies over this subzone, seen from above; its edges count.</summary>
    public bool Covers(float x, float z) => x >= Min.X && x <= Max.X && z >= Min.Z && z <= Max.Z;
}

/// <summary>Decodes that layout. Any file that does not match it exactly is rejected outright.</summary>
internal static class TerrainListReader
{
    /// <summary>The entry count, the overall AABB and a zero word.</summary>
    private const int HeaderSize = 0x20;

    private const int EntrySize = 0x20;

    /// <param name="failureReason">Set whenever this returns false, so the first rejected file says why, rather than silently dropping out of every lookup.</param>
    public static bool TryRead(byte[] data, out TerrainList list, out string failureReason)
    {
        // list is set before any early return, so callers never see an unassigned value on
        // failure.
        list = default;

        if (data == null)
        {
            failureReason = "Lumina returned a null data buffer for the terrain list";
            return false;
        }

        // This guarantees the reads at 0x00 through 0x1F below stay inside the buffer.
        if (data.Length < HeaderSize)
        {
            failureReason = $"the terrain-list file is {data.Length} bytes, shorter than its 0x{HeaderSize:X}-byte header";
            return false;
        }

        ReadOnlySpan<byte> bytes = data;

        int count = BinaryPrimitives.ReadInt32LittleEndian(bytes[0x00..]);

        // A zero count is refused before the length check, even though a bare 0x20-byte file would
        // satisfy that check.
        if (count == 0)
        {
            failureReason = "the first word is zero, so this is a mesh PCB or an ambiguous zero-entry list; a streamed terrain list must have a nonzero entry count";
            return false;
        }

        if (count < 0)
        {
            failureReason = $"the terrain-list entry count is negative ({count})";
            return false;
        }

        // The product is computed in long because an int count near int.MaxValue times 0x20
        // overflows int32. The match must be exact, so trailing bytes are rejected too. For
        // example, 3 entries need 0x20 + 3 * 0x20 = 128 bytes.
        long expected = HeaderSize + ((long)count * EntrySize);
        if (expected != data.Length)
        {
            failureReason = $"terrain-list length mismatch: file has {data.Length} bytes, but " +
                $"0x{HeaderSize:X} + {count} * 0x{EntrySize:X} requires {expected}";
            return false;
        }

        // Header padding is checked before the AABB is decoded.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes[0x1C..]) != 0)
        {
            failureReason = "the terrain-list header padding at 0x1C is nonzero; this file format is not established";
            return false;
        }

        Vector3 min = ReadVector3(bytes, 0x04);
        Vector3 max = ReadVector3(bytes, 0x10);
        if (!ValidBounds(min, max))
        {
            failureReason = $"the terrain-list header has an invalid AABB: {Bounds(min, max)}";
            return false;
        }

        GroundTile[] subzones = new GroundTile[count];
        for (int i = 0; i < count; i++)
        {
            // The exact-length check above keeps at + 0x20 within the buffer, so no slice below
            // can run past the end.
            int at = HeaderSize + (i * EntrySize);

            // Padding is checked before the entry's fields, so a bad entry is reported by its
            // offset.
            if (BinaryPrimitives.ReadUInt32LittleEndian(bytes[(at + 0x1C)..]) != 0)
            {
                failureReason = $"terrain-list entry {i} has nonzero padding at file offset 0x{at + 0x1C:X}; " +
                    "this file format is not established";
                return false;
            }

            int meshIndex = BinaryPrimitives.ReadInt32LittleEndian(bytes[(at + 0x00)..]);
            Vector3 subMin = ReadVector3(bytes, at + 0x04);
            Vector3 subMax = ReadVector3(bytes, at + 0x10);

            if (!ValidBounds(subMin, subMax))
            {
                failureReason = $"terrain-list entry {i} (mesh {meshIndex}) has an invalid AABB: {Bounds(subMin, subMax)}";
                return false;
            }

            subzones[i] = new GroundTile(meshIndex, subMin, subMax);
        }

        list = new TerrainList(min, max, subzones);
        // Empty on success, so failureReason is always assigned.
        failureReason = string.Empty;
        return true;
    }

    private static Vector3 ReadVector3(ReadOnlySpan<byte> bytes, int offset)
    {
        return new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(bytes[offset..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[(offset + 4)..]),
            BinaryPrimitives.ReadSingleLittleEndian(bytes[(offset + 8)..]));
    }

    /// <summary>
    /// Accepts only finite boxes whose minimum does not exceed their maximum on any axis.
    /// </summary>
    private static bool ValidBounds(Vector3 min, Vector3 max)
    {
        // NaN and infinities fail here. A box with min equal to max on an axis is accepted.
        return float.IsFinite(min.X) && float.IsFinite(min.Y) && float.IsFinite(min.Z)
            && float.IsFinite(max.X) && float.IsFinite(max.Y) && float.IsFinite(max.Z)
            && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;
    }

    /// <summary>
    /// R round-trips each float, so the logged values are the exact ones that were rejected.
    /// </summary>
    private static string Bounds(Vector3 min, Vector3 max) =>
        $"({min.X:R}, {min.Y:R}, {min.Z:R}) to ({max.X:R}, {max.Y:R}, {max.Z:R})";
}
