/*
 * Loads the Steam Audio native library from an explicit path and exposes a small set of its
 * exports as typed delegates. Load checks struct layouts, the file's SHA-256 and its PE machine
 * type, then loads the module and confirms the loaded module's path. The private constructor then
 * binds every export, and any failure along the way frees the handle and throws
 * BeaconAudioException. The wrapper methods pass arguments straight through and return native
 * results without checking them. Dispose unloads the library, so every wrapper call must happen
 * before it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using static XivAccess.Audio.SteamAudioInterop;

namespace XivAccess.Audio;

internal sealed class SteamAudioNative : IDisposable {
    /// <summary>
    /// Compared case-insensitively with the uppercase hex produced by Convert.ToHexString.
    /// </summary>
    internal const string ExpectedSha256 = "CA3DBC01DBC24492717011E80F6A51404CA143AE344CA660971D2C983F1E058D";
    /// <summary>
    /// Value that ReadMachine must return for the file to pass.
    /// </summary>
    internal const ushort Amd64Machine = 0x8664;

    /// <summary>
    /// Module handle from NativeLibrary.Load; Dispose swaps it to 0 so the library is freed only
    /// once.
    /// </summary>
    private nint handle;
    private readonly ContextCreateDelegate contextCreate;
    private readonly HandleReleaseDelegate contextRelease;
    private readonly HrtfCreateDelegate hrtfCreate;
    private readonly HandleReleaseDelegate hrtfRelease;
    private readonly BinauralEffectCreateDelegate binauralEffectCreate;
    private readonly HandleReleaseDelegate binauralEffectRelease;
    private readonly EffectResetDelegate binauralEffectReset;
    private readonly BinauralEffectApplyDelegate binauralEffectApply;
    private readonly EffectGetTailSizeDelegate binauralEffectGetTailSize;
    private readonly EffectGetTailDelegate binauralEffectGetTail;
    private readonly AudioBufferAllocateDelegate audioBufferAllocate;
    private readonly AudioBufferFreeDelegate audioBufferFree;

    /// <summary>
    /// Normalized full path the library was verified and loaded from, set only by Load.
    /// </summary>
    internal string Path { get; private init; } = string.Empty;

    /// <summary>
    /// Bind throws BeaconAudioException for a missing export, which Load catches so it can free the
    /// handle.
    /// </summary>
    private SteamAudioNative(nint handle) {
        this.handle = handle;
        contextCreate = Bind<ContextCreateDelegate>(handle, "iplContextCreate");
        contextRelease = Bind<HandleReleaseDelegate>(handle, "iplContextRelease");
        hrtfCreate = Bind<HrtfCreateDelegate>(handle, "iplHRTFCreate");
        hrtfRelease = Bind<HandleReleaseDelegate>(handle, "iplHRTFRelease");
        binauralEffectCreate = Bind<BinauralEffectCreateDelegate>(handle, "iplBinauralEffectCreate");
        binauralEffectRelease = Bind<HandleReleaseDelegate>(handle, "iplBinauralEffectRelease");
        binauralEffectReset = Bind<EffectResetDelegate>(handle, "iplBinauralEffectReset");
        binauralEffectApply = Bind<BinauralEffectApplyDelegate>(handle, "iplBinauralEffectApply");
        binauralEffectGetTailSize = Bind<EffectGetTailSizeDelegate>(handle, "iplBinauralEffectGetTailSize");
        binauralEffectGetTail = Bind<EffectGetTailDelegate>(handle, "iplBinauralEffectGetTail");
        audioBufferAllocate = Bind<AudioBufferAllocateDelegate>(handle, "iplAudioBufferAllocate");
        audioBufferFree = Bind<AudioBufferFreeDelegate>(handle, "iplAudioBufferFree");
    }

    internal static SteamAudioNative Load(string fullPath) {
        // The layout check runs first, so a process or struct mismatch fails before the file is
        // touched.
        AssertX64Layouts();
        var path = System.IO.Path.GetFullPath(fullPath);
        if (!File.Exists(path)) {
            throw new BeaconAudioException("phonon.missing", $"phonon.dll is not beside the plugin: {path}");
        }

        try {
            using var stream = File.OpenRead(path);
            // Hashes the whole file; the mismatch throw inside this try is rethrown unchanged by
            // the first catch.
            var sha256 = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(sha256, ExpectedSha256, StringComparison.OrdinalIgnoreCase)) {
                throw new BeaconAudioException(
                    "phonon.hash",
                    $"phonon.dll SHA-256 expected {ExpectedSha256}, actual {sha256}");
            }

            // ReadMachine opens the file again on its own stream.
            var machine = ReadMachine(path);
            if (machine != Amd64Machine) {
                throw new BeaconAudioException(
                    "phonon.machine",
                    $"phonon.dll expected AMD64 machine 0x{Amd64Machine:X4}, actual 0x{machine:X4}");
            }
        } catch (BeaconAudioException) {
            throw;
        } catch (Exception ex) {
            throw new BeaconAudioException("phonon.verify", $"could not verify {path}: {ex.GetType().Name}: {ex.Message}", ex);
        }

        nint handle = 0;
        try {
            // NativeLibrary.Load normally throws on failure; the zero check covers a null handle
            // returned without an exception.
            handle = NativeLibrary.Load(path);
            if (handle == 0) {
                throw new BeaconAudioException("phonon.load", $"NativeLibrary.Load returned a null handle for {path}");
            }

            // Compares the path Windows reports for the loaded module with the verified path, so a
            // handle backed by any other file is rejected.
            var loadedPath = ModulePath(handle);
            if (loadedPath == null || !string.Equals(System.IO.Path.GetFullPath(loadedPath), path, StringComparison.OrdinalIgnoreCase)) {
                throw new BeaconAudioException("phonon.loaded_path", $"phonon.dll expected module path {path}, actual {loadedPath ?? "unavailable"}");
            }

            return new SteamAudioNative(handle) {
                Path = path,
            };
        } catch (BeaconAudioException) {
            if (handle != 0) {
                NativeLibrary.Free(handle);
            }

            throw;
        } catch (Exception ex) {
            if (handle != 0) {
                NativeLibrary.Free(handle);
            }

            throw new BeaconAudioException("phonon.load", $"could not load or bind {path}: {ex.GetType().Name}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns the native status instead of throwing, so context must only be used after checking
    /// for IPLerror.Success.
    /// </summary>
    internal IPLerror ContextCreate(ref IPLContextSettings settings, out nint context) {
        return contextCreate(ref settings, out context);
    }

    /// <summary>
    /// The handle is passed by ref, so the native release can write to the caller's variable.
    /// </summary>
    internal void ContextRelease(ref nint context) {
        contextRelease(ref context);
    }

    internal IPLerror HrtfCreate(nint context, ref IPLAudioSettings audioSettings, ref IPLHRTFSettings hrtfSettings, out nint hrtf) {
        return hrtfCreate(context, ref audioSettings, ref hrtfSettings, out hrtf);
    }

    internal void HrtfRelease(ref nint hrtf) {
        hrtfRelease(ref hrtf);
    }

    internal IPLerror BinauralEffectCreate(nint context, ref IPLAudioSettings audioSettings, ref IPLBinauralEffectSettings effectSettings, out nint effect) {
        return binauralEffectCreate(context, ref audioSettings, ref effectSettings, out effect);
    }

    internal void BinauralEffectRelease(ref nint effect) {
        binauralEffectRelease(ref effect);
    }

    internal void BinauralEffectReset(nint effect) {
        binauralEffectReset(effect);
    }

    internal IPLAudioEffectState BinauralEffectApply(
        nint effect,
        ref IPLBinauralEffectParams parameters,
        ref IPLAudioBuffer input,
        ref IPLAudioBuffer output) {
        return binauralEffectApply(effect, ref parameters, ref input, ref output);
    }

    /// <summary>
    /// Pairs with BinauralEffectGetTail, which writes into output and reports through
    /// IPLAudioEffectState whether more tail remains.
    /// </summary>
    internal int BinauralEffectGetTailSize(nint effect) {
        return binauralEffectGetTailSize(effect);
    }

    internal IPLAudioEffectState BinauralEffectGetTail(nint effect, ref IPLAudioBuffer output) {
        return binauralEffectGetTail(effect, ref output);
    }

    /// <summary>
    /// The buffer is allocated natively against context and is released through AudioBufferFree
    /// with a context.
    /// </summary>
    internal IPLerror AudioBufferAllocate(nint context, int channels, int samples, out IPLAudioBuffer buffer) {
        return audioBufferAllocate(context, channels, samples, out buffer);
    }

    internal void AudioBufferFree(nint context, ref IPLAudioBuffer buffer) {
        audioBufferFree(context, ref buffer);
    }

    public void Dispose() {
        // Interlocked.Exchange means that repeated or concurrent Dispose calls free the module at
        // most once.
        var handle = Interlocked.Exchange(ref this.handle, 0);
        if (handle != 0) {
            NativeLibrary.Free(handle);
        }
    }

    /// <summary>
    /// NativeLibrary.GetExport throws when the export is absent; the error is rewrapped as
    /// phonon.export with the export name.
    /// </summary>
    private static T Bind<T>(nint handle, string export) where T : Delegate {
        nint address;
        try {
            address = NativeLibrary.GetExport(handle, export);
        } catch (Exception ex) {
            throw new BeaconAudioException("phonon.export", $"phonon.dll does not export {export}: {ex.GetType().Name}: {ex.Message}", ex);
        }

        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    /// <summary>
    /// Checks the DOS signature, reads the 4-byte PE header offset stored at 0x3C and checks the PE
    /// signature there. It then returns the 2-byte machine field that follows the signature.
    /// </summary>
    private static ushort ReadMachine(string path) {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        if (reader.ReadUInt16() != 0x5A4D) {
            throw new InvalidDataException("missing DOS MZ signature");
        }

        stream.Position = 0x3C;
        var peOffset = reader.ReadInt32();
        // The upper bound leaves room for the 4-byte signature plus the 2-byte machine field, so a
        // 1000-byte file allows offsets up to 994.
        if (peOffset < 0 || peOffset > stream.Length - 6) {
            throw new InvalidDataException($"invalid PE offset 0x{peOffset:X}");
        }

        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550) {
            throw new InvalidDataException("missing PE signature");
        }

        return reader.ReadUInt16();
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetModuleFileNameW(nint module, StringBuilder buffer, int size);

    private static string? ModulePath(nint module) {
        var buffer = new StringBuilder(1024);
        // GetModuleFileNameW returns the number of characters copied, or 0 on failure. A path
        // longer than the buffer comes back truncated and then fails the path comparison in Load.
        return GetModuleFileNameW(module, buffer, buffer.Capacity) > 0 ? buffer.ToString() : null;
    }

    /// <summary>
    /// On x64 the StdCall setting is ignored and the single x64 calling convention applies.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLerror ContextCreateDelegate(ref IPLContextSettings settings, out nint context);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void HandleReleaseDelegate(ref nint handle);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLerror HrtfCreateDelegate(nint context, ref IPLAudioSettings audioSettings, ref IPLHRTFSettings hrtfSettings, out nint hrtf);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLerror BinauralEffectCreateDelegate(nint context, ref IPLAudioSettings audioSettings, ref IPLBinauralEffectSettings effectSettings, out nint effect);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EffectResetDelegate(nint effect);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLAudioEffectState BinauralEffectApplyDelegate(nint effect, ref IPLBinauralEffectParams parameters, ref IPLAudioBuffer input, ref IPLAudioBuffer output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EffectGetTailSizeDelegate(nint effect);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLAudioEffectState EffectGetTailDelegate(nint effect, ref IPLAudioBuffer output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IPLerror AudioBufferAllocateDelegate(nint context, int channels, int samples, out IPLAudioBuffer buffer);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void AudioBufferFreeDelegate(nint context, ref IPLAudioBuffer buffer);
}
