/*
 * Holds the error type shared by the beacon audio code and the managed mirrors of native Steam
 * Audio types: enums, structs and a packed version constant. AssertX64Layouts checks at runtime
 * that each mirrored struct's marshalled size and field offsets match the expected 64-bit layout.
 * Any mismatch throws BeaconAudioException with a phonon code before a struct is handed to native
 * code.
 */
using System.Runtime.InteropServices;

namespace XivAccess.Audio;

/// <summary>
/// Carries a short dotted code such as tone.format or phonon.hash next to the readable message, so
/// callers can tell failures apart without parsing text.
/// </summary>
internal sealed class BeaconAudioException : Exception {
    internal BeaconAudioException(string code, string message) : base(message) {
        Code = code;
    }

    internal BeaconAudioException(string code, string message, Exception innerException) : base(message, innerException) {
        Code = code;
    }

    internal string Code { get; }
}

internal static class SteamAudioInterop {
    /// <summary>
    /// Packs 4, 8 and 1 into bits 16 and up, bits 8 to 15 and bits 0 to 7, giving 0x040801.
    /// </summary>
    internal const uint Version = (4u << 16) | (8u << 8) | 1u;

    internal static void AssertX64Layouts() {
        // Both checks are needed because the offsets below assume 8-byte pointers in a 64-bit
        // process.
        if (IntPtr.Size != 8 || RuntimeInformation.ProcessArchitecture != Architecture.X64) {
            throw new BeaconAudioException(
                "phonon.architecture",
                $"Steam Audio requires an x64 process; architecture={RuntimeInformation.ProcessArchitecture}, IntPtr.Size={IntPtr.Size}");
        }

        AssertLayout<IPLVector3>(12, ("x", 0), ("y", 4), ("z", 8));
        // version takes 4 bytes at 0, then 4 padding bytes align the three 8-byte callback
        // pointers to 8, 16 and 24. The two 4-byte enums follow and end at 40.
        AssertLayout<IPLContextSettings>(
            40,
            ("version", 0),
            ("logCallback", 8),
            ("allocateCallback", 16),
            ("freeCallback", 24),
            ("simdLevel", 32),
            ("flags", 36));
        AssertLayout<IPLAudioSettings>(8, ("samplingRate", 0), ("frameSize", 4));
        // The 4-byte type is followed by 4 padding bytes before the pointers. normType ends at 36,
        // and the size rounds up to 40 for 8-byte alignment.
        AssertLayout<IPLHRTFSettings>(
            40,
            ("type", 0),
            ("sofaFileName", 8),
            ("sofaData", 16),
            ("sofaDataSize", 24),
            ("volume", 28),
            ("normType", 32));
        AssertLayout<IPLBinauralEffectSettings>(8, ("hrtf", 0));
        // The 12-byte direction, interpolation and spatialBlend end at 20, so hrtf is padded to 24
        // and peakDelays sits at 32.
        AssertLayout<IPLBinauralEffectParams>(
            40,
            ("direction", 0),
            ("interpolation", 12),
            ("spatialBlend", 16),
            ("hrtf", 24),
            ("peakDelays", 32));
        // The two ints fill exactly the 8 bytes before the pointer, so no padding is expected.
        AssertLayout<IPLAudioBuffer>(16, ("numChannels", 0), ("numSamples", 4), ("data", 8));
    }

    /// <summary>
    /// Marshal.SizeOf and OffsetOf report the marshalled layout, which is what native calls see.
    /// OffsetOf throws ArgumentException for a field name the struct does not have.
    /// </summary>
    private static void AssertLayout<T>(int expectedSize, params (string Name, int Offset)[] fields) where T : struct {
        var size = Marshal.SizeOf<T>();
        if (size != expectedSize) {
            throw new BeaconAudioException("phonon.layout_size", $"{typeof(T).Name} expected size {expectedSize}, actual {size}");
        }

        foreach (var field in fields) {
            var actual = Marshal.OffsetOf<T>(field.Name).ToInt32();
            if (actual != field.Offset) {
                throw new BeaconAudioException(
                    "phonon.layout_offset",
                    $"{typeof(T).Name}.{field.Name} expected offset {field.Offset}, actual {actual}");
            }
        }
    }

    /// <summary>
    /// Backed by int so each value matches a 32-bit native status code.
    /// </summary>
    internal enum IPLerror : int {
        Success = 0,
        Failure = 1,
        OutOfMemory = 2,
        Initialization = 3,
    }

    internal struct IPLVector3 {
        internal float x;
        internal float y;
        internal float z;

        internal IPLVector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// data is a float** read by native code together with numChannels and numSamples.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct IPLAudioBuffer {
        internal int numChannels;
        internal int numSamples;
        internal unsafe float** data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IPLContextSettings {
        internal uint version;
        internal nint logCallback;
        internal nint allocateCallback;
        internal nint freeCallback;
        internal IPLSIMDLevel simdLevel;
        internal IPLContextFlags flags;
    }

    internal struct IPLAudioSettings {
        internal int samplingRate;
        internal int frameSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IPLHRTFSettings {
        internal IPLHRTFType type;
        internal nint sofaFileName;
        internal nint sofaData;
        internal int sofaDataSize;
        internal float volume;
        internal IPLHRTFNormType normType;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IPLBinauralEffectSettings {
        internal nint hrtf;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IPLBinauralEffectParams {
        internal IPLVector3 direction;
        internal IPLHRTFInterpolation interpolation;
        internal float spatialBlend;
        internal nint hrtf;
        internal unsafe float* peakDelays;
    }

    /// <summary>
    /// Returned by the binaural apply and tail calls instead of an IPLerror.
    /// </summary>
    internal enum IPLAudioEffectState : int {
        TailRemaining = 0,
        TailComplete = 1,
    }

    [Flags]
    internal enum IPLContextFlags : int {
        None = 0,
        Validation = 1 << 0,
        Force32Bit = int.MaxValue,
    }

    internal enum IPLSIMDLevel : int {
        SSE2 = 0,
        SSE4 = 1,
        AVX = 2,
        AVX2 = 3,
        AVX512 = 4,
    }

    internal enum IPLHRTFInterpolation : int {
        Nearest = 0,
        Bilinear = 1,
    }

    internal enum IPLHRTFNormType : int {
        None = 0,
        Rms = 1,
    }

    internal enum IPLHRTFType : int {
        Default = 0,
        Sofa = 1,
    }
}
