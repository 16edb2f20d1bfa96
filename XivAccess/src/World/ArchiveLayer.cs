/*
 * Describes archive layout data: a layer record with filter and festival settings, a background
 * override state, and a struct that reads an instance row's fields from a shared byte buffer at
 * fixed offsets from Offset. Before reading, each accessor checks that the row reaches far enough
 * into the buffer and throws InvalidDataException if it does not. Integer decoding is left to
 * ArchiveLayoutReader.
 */
namespace XivAccess.World;

/// <summary>One archive layer with its filter and festival settings.</summary>
internal sealed record ArchiveLayer(
    ushort Key,
    byte Visible,
    int FilterOp,
    uint[] FilterKeys,
    ushort FestivalId,
    ushort FestivalPhase,
    byte Byte1C,
    byte Variant);

/// <summary>Connected-group background visibility and StreamCollision runtime state.</summary>
internal readonly record struct ArchiveBgOverride(byte Visible, byte Collision, byte Material400);

/// <summary>Post-pointer instance row read at relative offsets.</summary>
internal readonly struct ArchiveInstance(byte[] data, int offset)
{
    public byte[] Data { get; } = data;

    public int Offset { get; } = offset;

    public int BgColliderType => Int(0x38, 0x3C);

    public (ulong Object, ulong Secondary) Material
    {
        get
        {
            if (Offset > Data.Length - 0x4C)
                throw new System.IO.InvalidDataException("layout instance material leaves the file");

            // Each 64-bit value joins two 32-bit halves: the low half comes from 0x3C or 0x40 and
            // the high half from 0x44 or 0x48. For example, 1 at 0x3C and 2 at 0x44 give
            // 0x200000001.
            var object400 = ArchiveLayoutReader.U32(Data, Offset + 0x3C)
                | ((ulong)ArchiveLayoutReader.U32(Data, Offset + 0x44) << 32);
            var material300 = ArchiveLayoutReader.U32(Data, Offset + 0x40)
                | ((ulong)ArchiveLayoutReader.U32(Data, Offset + 0x48) << 32);
            return (object400, material300);
        }
    }

    public int? AnalyticRecord
    {
        get
        {
            var delta = Int(0x4C, 0x50);
            var address = (long)Offset + delta;
            // The value at 0x4C is a delta from Offset. A delta of zero, or a target without 0x50
            // bytes left in the buffer, gives null.
            return delta != 0 && address >= 0 && address <= Data.Length - 0x50
                ? checked((int)address)
                : null;
        }
    }

    /// <summary>
    /// Keeps only the low four bits, so 0x23 gives 3.
    /// </summary>
    public int BoxShape => Int(0x30, 0x34) & 0x0F;

    public bool BoxActiveByDefault
    {
        get
        {
            if (Offset > Data.Length - 0x37)
                throw new System.IO.InvalidDataException("collision box flags leave the file");
            return Data[Offset + 0x36] != 0;
        }
    }

    public string BoxMeshPath => String(Int(0x50, 0x54));

    public bool BgActiveAtLoad
    {
        get
        {
            if (Offset > Data.Length - 0x51)
                throw new System.IO.InvalidDataException("background part flags leave the file");
            return Data[Offset + 0x50] != 0;
        }
    }

    private int Int(int field, int end)
    {
        // end is the exclusive end of the field, so the check covers all four bytes read at field.
        if (Offset > Data.Length - end)
            throw new System.IO.InvalidDataException("layout instance field leaves the file");
        return ArchiveLayoutReader.I32(Data, Offset + field);
    }

    private string String(int relative)
    {
        var address = (long)Offset + relative;
        // Offsets that are not positive, or that point past the buffer, give an empty string.
        // Otherwise it reads UTF-8 up to the first zero byte.
        if (relative <= 0 || address >= Data.Length)
            return string.Empty;
        var end = System.Array.IndexOf(Data, (byte)0, checked((int)address));
        if (end < 0)
            throw new System.IO.InvalidDataException("layout string is not terminated");
        return System.Text.Encoding.UTF8.GetString(Data, checked((int)address), end - checked((int)address));
    }
}
