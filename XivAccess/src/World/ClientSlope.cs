using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using static System.Runtime.Intrinsics.X86.Sse;

namespace XivAccess.World;

/// <summary>
/// The slope-angle operations the engine runs between a collision answer and the ground state that decides what a
/// reachable surface does to the character, reproduced so the corrected movement below is computed the way the
/// game computes it rather than the way a port chose to.
/// </summary>
/// <remarks>
/// The engine measures a slope as atan(sqrt(nz*nz + nx*nx) / ny), through a rational approximation evaluated in
/// double precision, followed by a two-pi wrap in single precision.
/// </remarks>
internal static class ClientSlope
{
    /// <summary>The slope angle of a surface normal, as the engine computes it.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static float Angle(Vector3 normal)
    {
        // The X term is squared first and added after Z, the order the engine sums them;
        // floating-point addition is not associative, so swapping them can change the last bit.
        var lateral = normal.X * normal.X;
        return Wrap(Atanf(MathF.Sqrt((normal.Z * normal.Z) + lateral) / normal.Y));
    }

    /// <summary>
    /// The engine's single-precision arctangent: the input is widened to double, reduced into one of five ranges,
    /// and evaluated there.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static float Atanf(float f)
    {
        // Widening to double is exact, so the range tests below run on the same value the engine
        // sees.
        double x = f;
        var bits = BitConverter.DoubleToInt64Bits(x);
        var magnitude = bits & long.MaxValue;
        var negative = bits < 0;
        // Flipping only the sign bit gives the magnitude without any arithmetic; the sign is put
        // back on the result at the end.
        var y = negative ? BitConverter.Int64BitsToDouble(bits ^ long.MinValue) : x;

        double offset;
        double argument;
        // These bit thresholds choose among the five reductions by the size of the magnitude; each
        // branch pairs an offset with a reduced argument so that offset minus the polynomial
        // correction gives the arctangent.
        if (magnitude < 0x3fdc_0000_0000_0000)
        {
            offset = 0;
            argument = y;
        }
        else if (magnitude < 0x3fe6_0000_0000_0000)
        {
            offset = AtanHalf;
            var doubled = y + y;
            var shifted = y + 2;
            var numerator = doubled - 1;
            argument = numerator / shifted;
        }
        else if (magnitude < 0x3ff3_0000_0000_0000)
        {
            offset = AtanOne;
            var shifted = y - 1;
            var widened = y + 1;
            var numerator = shifted;
            argument = numerator / widened;
        }
        else if (magnitude < 0x4003_8000_0000_0000)
        {
            offset = AtanOneAndHalf;
            var shifted = y - 1.5;
            var widened = (y * 1.5) + 1;
            var numerator = shifted;
            argument = numerator / widened;
        }
        else
        {
            // A magnitude above the infinity pattern is a NaN; setting the quiet bit returns it as
            // a quiet NaN with its payload kept.
            if (magnitude > 0x7ff0_0000_0000_0000)
            {
                return BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(f) | 0x0040_0000);
            }

            if (y > HugeCutoff)
            {
                // Past the cutoff the result is the single-precision half-pi bit pattern, with the
                // sign of the input.
                return BitConverter.Int32BitsToSingle(negative ? unchecked((int)0xbfc9_0fdb) : unchecked((int)0x3fc9_0fdb));
            }

            offset = HalfPi;
            argument = -1 / y;
        }

        // The steps are written one by one in the engine's order; folding them into a single
        // expression could let the compiler reorder or fuse them and move the last bit.
        var square = argument * argument;
        var higher = square * N2;
        higher += N1;
        var lower = square * D2;
        lower += D1;
        var cubed = square * argument;
        higher *= square;
        higher += N0;
        lower *= square;
        lower += D0;
        higher *= cubed;
        higher /= lower;
        higher -= argument;
        var result = offset - higher;
        if (negative)
        {
            // A sign-bit flip rather than negation keeps a zero result signed the same way as the
            // input.
            result = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(result) ^ long.MinValue);
        }

        return (float)result;
    }

    /// <summary>
    /// The two-pi wrap the engine applies after an arctangent: the number of whole turns is truncated to an
    /// unsigned 32-bit count and added or taken away. Non-finite input wraps to zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static float Wrap(float a)
    {
        // IsFinite already excludes NaN, so the second test alone decides.
        if (float.IsNaN(a) || !float.IsFinite(a))
        {
            return 0;
        }

        // Written as !(-Pi < a) rather than a <= -Pi so the comparison keeps the engine's form.
        if (!(-Pi < a))
        {
            var turns = (Pi - a) / Tau;
            // For example, with a = -4 the turns come to (Pi + 4) / Tau, about 1.14; truncation
            // gives 1, and the result is about 2.28.
            return a + Truncate(turns) * Tau;
        }

        if (a > Pi)
        {
            var turns = (a + Pi) / Tau;
            return a - Truncate(turns) * Tau;
        }

        return a;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Truncate(float t)
    {
        if (X64.IsSupported)
        {
            // On x64 this is the hardware truncation, which yields the integer-indefinite value on
            // overflow; the low 32 bits of that value are what the cast keeps.
            return (uint)X64.ConvertToInt64WithTruncation(Vector128.CreateScalar(t));
        }

        // Without x64 the out-of-range and NaN cases give 0 instead.
        return float.IsNaN(t) || t >= 9.223372E+18f || t < -9.223372E+18f ? 0 : (uint)(long)t;
    }

    // The offsets are the arctangents of the reduction points 0.5, 1 and 1.5, and half pi.
    private static readonly double AtanHalf = 0.4636476090008061;
    private static readonly double AtanOne = 0.7853981633974483;
    private static readonly double AtanOneAndHalf = 0.982793723247329;
    private static readonly double HalfPi = 1.5707963267948966;

    // (t - atan t) / t^3 as a quotient of two quadratics in t^2: the [2/2] Pade approximant of its
    // series 1/3 - s/5 + s^2/7 - ..., namely (1/3 + 37/165 s + 64/10395 s^2) / (1 + 14/11 s + 35/99 s^2).
    // Over the reduced range |t| <= 0.4375 it is within 2e-8 of the arctangent, under single precision.
    private static readonly double N0 = 1.0 / 3.0;
    private static readonly double N1 = 37.0 / 165.0;
    private static readonly double N2 = 64.0 / 10395.0;

    private static readonly double D0 = 1.0;
    private static readonly double D1 = 14.0 / 11.0;
    private static readonly double D2 = 35.0 / 99.0;

    // 2^26: past it, -1/x no longer moves the single-precision result off half pi.
    private static readonly double HugeCutoff = 67108864.0;

    private static readonly float Pi = BitConverter.UInt32BitsToSingle(1078530011U);

    private static readonly float Tau = BitConverter.UInt32BitsToSingle(1086918619U);
}
