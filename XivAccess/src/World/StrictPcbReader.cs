/*
 * Turns a collision resource's bytes into a CollisionMesh, or throws InvalidDataException at the
 * first inconsistency. Parse reads a 16-byte file header, then walks the node tree depth-first
 * from offset 16 with a stack, following child offsets relative to each parent and appending every
 * node's triangles to one shared list. A per-byte claim map and a visited set keep records from
 * overlapping each other or the header. Node and triangle totals must then match the header
 * exactly. Extent reads only the root node's bounds, with no other checks.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace XivAccess.World;

// Validated collision source. One strict byte parse checks resource layout,
// decoded positions and traversal coverage, and returns the triangle mesh.
internal static class StrictPcbReader
{
    public static CollisionMesh Parse(byte[] bytes)
    {
        // A resource under 64 bytes cannot hold the 16-byte file header plus one 48-byte node
        // header.
        if (bytes.Length < 64 || bytes.Length % 16 != 0)
            throw new InvalidDataException("PCB resource is shorter than one node or is not 16-byte aligned");
        ReadOnlySpan<byte> data = bytes;
        var discriminator = U32(data, 0);
        var version = U32(data, 4);
        var expectedNodeCount = U32(data, 8);
        var expectedTriangleCount = U32(data, 12);
        if (discriminator != 0 || version is not (1 or 4))
            throw new InvalidDataException($"Unsupported PCB discriminator/version {discriminator}/{version}");
        // Bounds counts before allocating: a 64-byte resource allows at most 3 counted nodes
        // (64/16 = 4, which must not be reached) and 5 triangles (64/12).
        if (expectedNodeCount >= bytes.Length / 16 || expectedTriangleCount > bytes.Length / 12)
            throw new InvalidDataException("PCB header counts cannot fit in the resource");

        var visited = new HashSet<int>();
        // The 16 header bytes are pre-marked so no node record can sit on them.
        var claimed = new bool[bytes.Length];
        Array.Fill(claimed, true, 0, 16);
        var pending = new Stack<int>();
        var triangles = new List<CollisionTriangle>((int)expectedTriangleCount);
        pending.Push(16);
        while (pending.TryPop(out var offset))
        {
            // Child offsets are only checked here, when popped.
            if (offset < 16 || offset > bytes.Length - 48 || offset % 16 != 0 || !visited.Add(offset))
                throw new InvalidDataException($"Reused, out-of-range, or misaligned PCB node 0x{offset:X}");
            // Header, AABB, and all discrete extents occupy one contiguous
            // record; a shared child or a cycle is rejected, so traversal work
            // and its coverage stay bounded.
            if (visited.Count > expectedNodeCount + 1)
                throw new InvalidDataException("PCB node count exceeds its header");
            var header = U64(data, offset);
            // Every node must carry the same version-specific header value.
            ulong expectedHeader = version == 1 ? 0 : 0x100000000UL;
            if (header != expectedHeader)
                throw new InvalidDataException($"Unexpected PCB node header 0x{header:X} at 0x{offset:X}");
            var left = I32(data, offset + 8);
            var right = I32(data, offset + 12);
            var min = new Vector3(F32(data, offset + 16), F32(data, offset + 20), F32(data, offset + 24));
            var max = new Vector3(F32(data, offset + 28), F32(data, offset + 32), F32(data, offset + 36));
            if (!Finite(min) || !Finite(max) || min.X > max.X || min.Y > max.Y || min.Z > max.Z)
                throw new InvalidDataException($"Invalid PCB node bounds at 0x{offset:X}");
            var compressedVertexCount = U16(data, offset + 40);
            var triangleCount = U16(data, offset + 42);
            var uncompressedVertexCount = U16(data, offset + 44);
            var padding = U16(data, offset + 46);
            // A cap of 256 vertices keeps every vertex reachable through the one-byte triangle
            // indices.
            if (uncompressedVertexCount + compressedVertexCount > 256 || padding != 0)
                throw new InvalidDataException($"Invalid PCB vertex count or padding at 0x{offset:X}");
            // Record length is 48 + 12 per full vertex + 6 per compressed vertex + 12 per
            // triangle, e.g. 2, 3 and 1 give 102 bytes; summed in long and checked before the
            // cast.
            var endLong = offset + 48L + uncompressedVertexCount * 12L
                + compressedVertexCount * 6L + triangleCount * 12L;
            if (endLong > bytes.Length)
                throw new InvalidDataException($"PCB node at 0x{offset:X} leaves the resource");
            var end = (int)endLong;
            // Marking each byte catches partial overlaps, not just repeated start offsets.
            for (var i = offset; i < end; ++i)
            {
                if (claimed[i])
                    throw new InvalidDataException($"PCB nodes overlap at 0x{i:X}");
                claimed[i] = true;
            }
            // Full-precision vertices come first, then compressed ones, the order triangle indices
            // refer to.
            var vertices = new Vector3[uncompressedVertexCount + compressedVertexCount];
            var cursor = offset + 48;
            for (var i = 0; i < uncompressedVertexCount; ++i)
            {
                vertices[i] = new Vector3(F32(data, cursor), F32(data, cursor + 4), F32(data, cursor + 8));
                if (!Finite(vertices[i]))
                    throw new InvalidDataException($"Nonfinite PCB vertex at 0x{cursor:X}");
                cursor += 12;
            }
            // Compressed coordinates map 0..65535 linearly onto min..max.
            for (var i = 0; i < compressedVertexCount; ++i)
            {
                // With min.X 0 and max.X 10, stored 65535 gives 10 and 32768 gives about 5.0001.
                var vertex = new Vector3(
                    Decode(min.X, max.X, U16(data, cursor)),
                    Decode(min.Y, max.Y, U16(data, cursor + 2)),
                    Decode(min.Z, max.Z, U16(data, cursor + 4)));
                vertices[uncompressedVertexCount + i] = vertex;
                if (!Finite(vertex)) throw new InvalidDataException($"Nonfinite compressed PCB vertex at 0x{cursor:X}");
                cursor += 6;
            }
            for (var i = 0; i < triangleCount; ++i)
            {
                // Each 12-byte entry holds three vertex indices, a zero byte, and a 64-bit value
                // passed to CollisionTriangle unchanged.
                var a = data[cursor]; var b = data[cursor + 1]; var c = data[cursor + 2];
                if (data[cursor + 3] != 0 || Math.Max(a, Math.Max(b, c)) >= vertices.Length)
                    throw new InvalidDataException($"Invalid PCB polygon at 0x{cursor:X}");
                triangles.Add(new CollisionTriangle(vertices[a], vertices[b], vertices[c], U64(data, cursor + 4)));
                cursor += 12;
            }
            foreach (var child in new[] { left, right })
            {
                if (child == 0) continue;
                // Offsets are relative to the parent and may be negative, so they are summed in
                // long; right is pushed last and thus visited first, which sets the triangle
                // order.
                long childLong = (long)offset + child;
                if (childLong < 16 || childLong >= bytes.Length) throw new InvalidDataException($"PCB child of 0x{offset:X} leaves the resource");
                pending.Push((int)childLong);
            }
        }
        // The header count excludes the root, hence the +1; a node not reachable from the root
        // leaves the count short.
        if (visited.Count != expectedNodeCount + 1 || triangles.Count != expectedTriangleCount)
            throw new InvalidDataException("PCB node or polygon count disagrees with its header");
        return new CollisionMesh(version, visited.Count, triangles.ToArray());
    }

    /// <summary>
    /// The root node's bounds of a resource the strict parse refused, or null when even they cannot
    /// be read: too short, or not finite and ordered.
    /// </summary>
    public static (Vector3 Min, Vector3 Max)? Extent(byte[] bytes)
    {
        if (bytes is null || bytes.Length < 64)
            return null;
        ReadOnlySpan<byte> data = bytes;
        // The root node starts at 16, so its min and max start at 32 and 44.
        var min = new Vector3(F32(data, 32), F32(data, 36), F32(data, 40));
        var max = new Vector3(F32(data, 44), F32(data, 48), F32(data, 52));
        if (!Finite(min) || !Finite(max) || min.X > max.X || min.Y > max.Y || min.Z > max.Z)
            return null;
        return (min, max);
    }

    /// <summary>
    /// Computed in double so the span and scaling keep precision before the final float cast.
    /// </summary>
    private static float Decode(float low, float high, ushort value)
        => (float)(low + ((double)high - low) / 65535d * value);
    private static bool Finite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    private static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    private static int I32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt32LittleEndian(data[offset..]);
    private static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
    private static float F32(ReadOnlySpan<byte> data, int offset) => BitConverter.Int32BitsToSingle(I32(data, offset));
}
