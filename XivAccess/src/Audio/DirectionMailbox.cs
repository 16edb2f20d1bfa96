/*
 * Hands values from one thread to another so that a reader always sees the most recent write.
 * `DirectionMailbox` packs a unit vector into one `long` with 21 bits per axis, so that a write
 * and a read are each a single atomic 64-bit operation and cannot tear. `FloatMailbox` does the
 * same for one float by storing its bits in an `int`.
 */
using System;
using System.Numerics;
using System.Threading;

namespace XivAccess.Audio;

/// <summary>
/// Latest-wins listener-local direction between one writer and one renderer. Zero or non-finite
/// values are published as invalid and read back as no direction.
/// </summary>
internal sealed class DirectionMailbox
{
    private const int ComponentBits = 21;
    /// <summary>
    /// 2^20-1 = 1048575, so 1.0 quantises to 1048575 and -1.0 to -1048575.
    /// </summary>
    private const int ComponentMaximum = (1 << (ComponentBits - 1)) - 1;
    private const long ComponentMask = (1L << ComponentBits) - 1L;
    private const long Invalid = long.MinValue;

    /// <summary>
    /// Until the first Publish, TryRead returns (0, 0, -1).
    /// </summary>
    private long packed = Pack(Vector3.UnitZ * -1f);

    internal void Publish(Vector3 direction)
    {
        var length = direction.LengthSquared();
        // A zero, NaN or infinite vector is stored as `Invalid`.
        if (!float.IsFinite(length) || length <= 0f) { Interlocked.Exchange(ref packed, Invalid); return; }
        var normalised = direction / MathF.Sqrt(length);
        Interlocked.Exchange(ref packed, Pack(normalised));
    }

    internal bool TryRead(out Vector3 direction)
    {
        var value = Volatile.Read(ref packed);
        if (value == Invalid) { direction = default; return false; }
        var x = SignExtend((int)(value & ComponentMask));
        var y = SignExtend((int)((value >> ComponentBits) & ComponentMask));
        var z = SignExtend((int)((value >> (ComponentBits * 2)) & ComponentMask));
        direction = new Vector3(x / (float)ComponentMaximum, y / (float)ComponentMaximum, z / (float)ComponentMaximum);
        var length = direction.LengthSquared();
        if (!float.IsFinite(length) || length <= 0f) return false;
        // The vector is normalised again because rounding leaves its length slightly off 1.
        direction /= MathF.Sqrt(length);
        return true;
    }

    private static long Pack(Vector3 direction)
    {
        var xBits = Quantise(direction.X) & ComponentMask;
        var yBits = Quantise(direction.Y) & ComponentMask;
        var zBits = Quantise(direction.Z) & ComponentMask;
        // X sits in bits 0–20, Y in 21–41 and Z in 42–62. Bit 63 is never set, so no packed
        // direction can equal `Invalid`.
        return xBits | (yBits << ComponentBits) | (zBits << (ComponentBits * 2));
    }

    private static int Quantise(float component)
    {
        var clamped = Math.Clamp(component, -1f, 1f);
        return (int)MathF.Round(clamped * ComponentMaximum);
    }

    private static int SignExtend(int component)
    {
        const int Shift = 32 - ComponentBits;
        // Shifting left by 11 and then arithmetically right by 11 restores the sign; for example,
        // 0x1FFFFF becomes -1.
        return (int)((uint)component << Shift) >> Shift;
    }
}

/// <summary>Latest-wins scalar used for gain, interval and low-pass cutoff.</summary>
internal sealed class FloatMailbox
{
    private int bits;

    internal FloatMailbox(float initial)
    {
        bits = BitConverter.SingleToInt32Bits(initial);
    }

    internal void Publish(float value) => Interlocked.Exchange(ref bits, BitConverter.SingleToInt32Bits(value));

    internal bool TryRead(out float value)
    {
        value = BitConverter.Int32BitsToSingle(Volatile.Read(ref bits));
        // Negative and non-finite values read as false.
        return float.IsFinite(value) && value >= 0f;
    }
}
