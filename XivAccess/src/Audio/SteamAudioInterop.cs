/*
 * Declares managed mirrors of Steam Audio C enums and structs for native interop, plus a check
 * that their marshalled x64 sizes and field offsets match fixed values. AssertX64Layouts first
 * rejects any process that is not 64-bit x64, then checks each struct through AssertLayout. Any
 * mismatch throws a BeaconAudioException with a "phonon." reason code. Running the check before
 * these structs reach native code turns a layout drift into a reported error instead of misread
 * memory.
 */
using System.Runtime.InteropServices;

namespace XivAccess.Audio;

internal static class SteamAudioInterop
{
    /// <summary>
    /// Packs three components, 8 bits each above the lowest: 4&lt;&lt;16 | 8&lt;&lt;8 | 1 = 262144
    /// + 2048 + 1 = 264193.
    /// </summary>
    internal const uint Version = (4u << 16) | (8u << 8) | 1u;

    internal static void AssertX64Layouts()
    {
        if (IntPtr.Size != 8 || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            throw new BeaconAudioException("phonon.architecture",
                $"Steam Audio requires an x64 process; architecture={RuntimeInformation.ProcessArchitecture}, IntPtr.Size={IntPtr.Size}");
        AssertLayout<IPLVector3>(12, ("x", 0), ("y", 4), ("z", 8));
        // The uint at offset 0 is followed by 4 padding bytes, so the first pointer sits at 8.
        // Three 8-byte pointers end at 32, and the two 4-byte enums fill 32 to 40.
        AssertLayout<IPLContextSettings>(40,
            ("version", 0), ("logCallback", 8), ("allocateCallback", 16),
            ("freeCallback", 24), ("simdLevel", 32), ("flags", 36));
        AssertLayout<IPLAudioSettings>(8, ("samplingRate", 0), ("frameSize", 4));
        // Padding after type aligns the pointers at 8 and 16. normType ends at 36, and 4 bytes of
        // tail padding round the size to 40 for 8-byte alignment.
        AssertLayout<IPLHRTFSettings>(40,
            ("type", 0), ("sofaFileName", 8), ("sofaData", 16),
            ("sofaDataSize", 24), ("volume", 28), ("normType", 32));
        AssertLayout<IPLBinauralEffectSettings>(8, ("hrtf", 0));
        // The 12-byte vector occupies 0 to 12, followed by interpolation and spatialBlend. Four
        // padding bytes after 20 align hrtf to 24, and peakDelays sits at 32.
        AssertLayout<IPLBinauralEffectParams>(40,
            ("direction", 0), ("interpolation", 12), ("spatialBlend", 16),
            ("hrtf", 24), ("peakDelays", 32));
        AssertLayout<IPLAudioBuffer>(16, ("numChannels", 0), ("numSamples", 4), ("data", 8));
    }

    /// <summary>
    /// Marshal.SizeOf and OffsetOf report the marshalled layout, which is what native calls see. A
    /// field name not present in T makes OffsetOf throw ArgumentException, which is not wrapped.
    /// </summary>
    private static void AssertLayout<T>(int expectedSize, params (string Name, int Offset)[] fields)
        where T : struct
    {
        int size = Marshal.SizeOf<T>();
        if (size != expectedSize)
            throw new BeaconAudioException("phonon.layout_size",
                $"{typeof(T).Name} expected size {expectedSize}, actual {size}");
        foreach (var (name, offset) in fields)
        {
            int actual = Marshal.OffsetOf<T>(name).ToInt32();
            if (actual != offset)
                throw new BeaconAudioException("phonon.layout_offset",
                    $"{typeof(T).Name}.{name} expected offset {offset}, actual {actual}");
        }
    }

    internal enum IPLerror { Success = 0, Failure = 1, OutOfMemory = 2, Initialization = 3 }
    [Flags] internal enum IPLContextFlags { None = 0, Validation = 1 << 0, Force32Bit = 0x7FFFFFFF }
    internal enum IPLSIMDLevel { SSE2 = 0, SSE4 = 1, AVX = 2, AVX2 = 3, AVX512 = 4 }
    internal enum IPLHRTFType { Default = 0, Sofa = 1 }
    internal enum IPLHRTFNormType { None = 0, Rms = 1 }
    internal enum IPLHRTFInterpolation { Nearest = 0, Bilinear = 1 }
    internal enum IPLAudioEffectState { TailRemaining = 0, TailComplete = 1 }

    internal struct IPLVector3
    {
        internal float x, y, z;
        internal IPLVector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    internal struct IPLContextSettings
    {
        internal uint version;
        internal nint logCallback;
        internal nint allocateCallback;
        internal nint freeCallback;
        internal IPLSIMDLevel simdLevel;
        internal IPLContextFlags flags;
    }

    internal struct IPLAudioSettings
    {
        internal int samplingRate;
        internal int frameSize;
    }

    internal struct IPLHRTFSettings
    {
        internal IPLHRTFType type;
        internal nint sofaFileName;
        internal nint sofaData;
        internal int sofaDataSize;
        internal float volume;
        internal IPLHRTFNormType normType;
    }

    internal struct IPLBinauralEffectSettings { internal nint hrtf; }

    internal struct IPLBinauralEffectParams
    {
        internal IPLVector3 direction;
        internal IPLHRTFInterpolation interpolation;
        internal float spatialBlend;
        internal nint hrtf;
        internal unsafe float* peakDelays;
    }

    internal struct IPLAudioBuffer
    {
        internal int numChannels;
        internal int numSamples;
        /// <summary>
        /// A pointer to per-channel sample pointers, numChannels of them, each expected to hold
        /// numSamples floats.
        /// </summary>
        internal unsafe float** data;
    }
}
