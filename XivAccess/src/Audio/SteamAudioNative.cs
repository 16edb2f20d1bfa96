/*
 * Loads a Steam Audio phonon.dll from an exact path, but only after its SHA-256 matches a fixed
 * value and its PE header names the AMD64 machine type, and then confirms that the loaded module
 * is that same file. Load is the only way to get an instance. Its private constructor resolves
 * twelve exports into delegates, so a missing export fails the whole load and the library is
 * freed. The thin wrapper methods forward straight to those delegates, and the renderer uses them
 * to create and release contexts, HRTFs, binaural effects and audio buffers. Dispose frees the
 * library handle once, and after that Export refuses to resolve names.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace XivAccess.Audio;

internal sealed class SteamAudioNative : IDisposable
{
    /// <summary>
    /// Uppercase hex digest of the only accepted phonon.dll; Load compares it ignoring case.
    /// </summary>
    internal const string ExpectedSha256 = "CA3DBC01DBC24492717011E80F6A51404CA143AE344CA660971D2C983F1E058D";
    /// <summary>
    /// PE COFF machine value for x64, compared with the two bytes that ReadMachine returns from
    /// just after the PE signature.
    /// </summary>
    internal const ushort Amd64Machine = 0x8664;

    /// <summary>
    /// Library handle from NativeLibrary.Load, or zero after Dispose, which Export checks. It is
    /// not readonly because Dispose swaps it out atomically.
    /// </summary>
    private IntPtr handle;
    /// <summary>
    /// Bound once in the constructor; the native code behind these delegates is unloaded by
    /// Dispose, so the wrapper methods must not be called after it.
    /// </summary>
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
    /// Full path the library was verified and loaded from; only Load sets it, through the init
    /// accessor.
    /// </summary>
    internal string Path { get; private init; } = string.Empty;

    /// <summary>
    /// Reached only from Load once the module path has been checked; a Bind failure throws out of
    /// here and Load's catch frees the handle.
    /// </summary>
    private SteamAudioNative(IntPtr handle)
    {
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

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int GetModuleFileNameW(IntPtr module, StringBuilder buffer, int size);

    /// <summary>
    /// The file is hashed and its header read before NativeLibrary.Load, because loading a DLL runs
    /// its entry point and a mismatched file must be rejected before that.
    /// </summary>
    internal static SteamAudioNative Load(string fullPath)
    {
        SteamAudioInterop.AssertX64Layouts();
        // One canonical absolute path is shared by the messages, the loaded-module comparison and
        // Path.
        string resolved = System.IO.Path.GetFullPath(fullPath);
        if (!File.Exists(resolved))
            throw new BeaconAudioException("phonon.missing", $"phonon.dll is not beside the plugin: {resolved}");

        // Other failures while hashing or reading the header, such as a locked or truncated file,
        // are rewrapped as phonon.verify, while audio exceptions pass through with their own
        // codes.
        try
        {
            using FileStream file = File.OpenRead(resolved);
            string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
            if (!string.Equals(actual, ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new BeaconAudioException("phonon.hash", $"phonon.dll SHA-256 expected {ExpectedSha256}, actual {actual}");
            // ReadMachine opens its own stream, so the header check does not depend on where
            // hashing left the first stream.
            ushort machine = ReadMachine(resolved);
            if (machine != Amd64Machine)
                throw new BeaconAudioException("phonon.machine", $"phonon.dll expected AMD64 machine 0x{Amd64Machine:X4}, actual 0x{machine:X4}");
        }
        catch (BeaconAudioException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new BeaconAudioException("phonon.verify", $"could not verify {resolved}: {exception.GetType().Name}: {exception.Message}", exception);
        }

        // Declared outside the try so that both catch blocks can free a handle obtained before the
        // failure.
        IntPtr nativeHandle = 0;
        try
        {
            nativeHandle = NativeLibrary.Load(resolved);
            if (nativeHandle == 0)
                throw new BeaconAudioException("phonon.load", $"NativeLibrary.Load returned a null handle for {resolved}");

            // Confirms that the handle refers to the module at the verified path and not to
            // another module of the same name; a path query that fails is rejected too.
            string? loadedPath = ModulePath(nativeHandle);
            if (loadedPath is null || !string.Equals(System.IO.Path.GetFullPath(loadedPath), resolved, StringComparison.OrdinalIgnoreCase))
                throw new BeaconAudioException("phonon.loaded_path", $"phonon.dll expected module path {resolved}, actual {loadedPath ?? "unavailable"}");

            // The constructor runs inside the try, so an export missing from the verified file
            // still leads to the handle being freed.
            return new SteamAudioNative(nativeHandle) { Path = resolved };
        }
        catch (BeaconAudioException)
        {
            if (nativeHandle != 0)
                NativeLibrary.Free(nativeHandle);
            throw;
        }
        catch (Exception exception)
        {
            if (nativeHandle != 0)
                NativeLibrary.Free(nativeHandle);
            throw new BeaconAudioException("phonon.load", $"could not load or bind {resolved}: {exception.GetType().Name}: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// These wrappers pass arguments through unchanged and return native error codes or states for
    /// the caller to check; nothing is checked here.
    /// </summary>
    internal SteamAudioInterop.IPLerror ContextCreate(ref SteamAudioInterop.IPLContextSettings settings, out IntPtr context)
        => contextCreate(ref settings, out context);
    internal void ContextRelease(ref IntPtr context) => contextRelease(ref context);
    internal SteamAudioInterop.IPLerror HrtfCreate(IntPtr context, ref SteamAudioInterop.IPLAudioSettings audioSettings, ref SteamAudioInterop.IPLHRTFSettings hrtfSettings, out IntPtr hrtf)
        => hrtfCreate(context, ref audioSettings, ref hrtfSettings, out hrtf);
    internal void HrtfRelease(ref IntPtr hrtf) => hrtfRelease(ref hrtf);
    internal SteamAudioInterop.IPLerror BinauralEffectCreate(IntPtr context, ref SteamAudioInterop.IPLAudioSettings audioSettings, ref SteamAudioInterop.IPLBinauralEffectSettings effectSettings, out IntPtr effect)
        => binauralEffectCreate(context, ref audioSettings, ref effectSettings, out effect);
    internal void BinauralEffectRelease(ref IntPtr effect) => binauralEffectRelease(ref effect);
    internal void BinauralEffectReset(IntPtr effect) => binauralEffectReset(effect);
    internal SteamAudioInterop.IPLAudioEffectState BinauralEffectApply(IntPtr effect, ref SteamAudioInterop.IPLBinauralEffectParams parameters, ref SteamAudioInterop.IPLAudioBuffer input, ref SteamAudioInterop.IPLAudioBuffer output)
        => binauralEffectApply(effect, ref parameters, ref input, ref output);
    internal int BinauralEffectGetTailSize(IntPtr effect) => binauralEffectGetTailSize(effect);
    internal SteamAudioInterop.IPLAudioEffectState BinauralEffectGetTail(IntPtr effect, ref SteamAudioInterop.IPLAudioBuffer output)
        => binauralEffectGetTail(effect, ref output);
    internal SteamAudioInterop.IPLerror AudioBufferAllocate(IntPtr context, int channels, int samples, out SteamAudioInterop.IPLAudioBuffer buffer)
        => audioBufferAllocate(context, channels, samples, out buffer);
    internal void AudioBufferFree(IntPtr context, ref SteamAudioInterop.IPLAudioBuffer buffer) => audioBufferFree(context, ref buffer);

    /// <summary>
    /// Reads the handle once; after Dispose it is zero and the call fails with phonon.export
    /// instead of passing zero to GetExport.
    /// </summary>
    internal IntPtr Export(string name)
    {
        IntPtr loaded = handle;
        if (loaded == 0)
            throw new BeaconAudioException("phonon.export", $"phonon.dll is released; cannot resolve {name}");
        return NativeLibrary.GetExport(loaded, name);
    }

    /// <summary>
    /// Interlocked.Exchange hands the handle to exactly one caller, so repeated or concurrent
    /// Dispose calls free the library once.
    /// </summary>
    public void Dispose()
    {
        IntPtr loaded = Interlocked.Exchange(ref handle, IntPtr.Zero);
        if (loaded != 0)
            NativeLibrary.Free(loaded);
    }

    /// <summary>
    /// GetExport throws when the symbol is absent, which is reported as phonon.export naming that
    /// export. The pointer is then wrapped in a delegate of type T, whose signature must match the
    /// native function.
    /// </summary>
    private static T Bind<T>(IntPtr handle, string export) where T : Delegate
    {
        IntPtr pointer;
        try
        {
            pointer = NativeLibrary.GetExport(handle, export);
        }
        catch (Exception exception)
        {
            throw new BeaconAudioException("phonon.export", $"phonon.dll does not export {export}: {exception.GetType().Name}: {exception.Message}", exception);
        }
        return Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }

    /// <summary>
    /// Reads only what the check needs: the 2-byte MZ signature at offset 0, the 4-byte header
    /// offset stored at 0x3C, the 4-byte PE signature at that offset and the 2-byte machine field
    /// right after it.
    /// </summary>
    private static ushort ReadMachine(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using BinaryReader reader = new(stream);
        if (reader.ReadUInt16() != 0x5A4D)
            throw new InvalidDataException("missing DOS MZ signature");
        stream.Position = 0x3C;
        int peOffset = reader.ReadInt32();
        // The offset must leave room for the 4-byte signature plus the 2-byte machine field; for
        // example, in a 0x400-byte file the largest accepted offset is 0x3FA.
        if (peOffset < 0 || peOffset > stream.Length - 6)
            throw new InvalidDataException($"invalid PE offset 0x{peOffset:X}");
        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550)
            throw new InvalidDataException("missing PE signature");
        // BinaryReader reads little-endian, as the PE format stores it, so an x64 image yields
        // 0x8664.
        return reader.ReadUInt16();
    }

    /// <summary>
    /// GetModuleFileNameW returns the number of characters copied, or 0 on failure; a path longer
    /// than the 1024-character buffer comes back truncated and then fails Load's comparison.
    /// </summary>
    private static string? ModulePath(IntPtr module)
    {
        StringBuilder buffer = new(1024);
        return GetModuleFileNameW(module, buffer, buffer.Capacity) <= 0 ? null : buffer.ToString();
    }

    /// <summary>
    /// Each delegate signature must match its native export exactly; on x64 the StdCall setting has
    /// no effect, because that platform has a single calling convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLerror AudioBufferAllocateDelegate(IntPtr context, int channels, int samples, out SteamAudioInterop.IPLAudioBuffer buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void AudioBufferFreeDelegate(IntPtr context, ref SteamAudioInterop.IPLAudioBuffer buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLAudioEffectState BinauralEffectApplyDelegate(IntPtr effect, ref SteamAudioInterop.IPLBinauralEffectParams parameters, ref SteamAudioInterop.IPLAudioBuffer input, ref SteamAudioInterop.IPLAudioBuffer output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLerror BinauralEffectCreateDelegate(IntPtr context, ref SteamAudioInterop.IPLAudioSettings audioSettings, ref SteamAudioInterop.IPLBinauralEffectSettings effectSettings, out IntPtr effect);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLerror ContextCreateDelegate(ref SteamAudioInterop.IPLContextSettings settings, out IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLAudioEffectState EffectGetTailDelegate(IntPtr effect, ref SteamAudioInterop.IPLAudioBuffer output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EffectGetTailSizeDelegate(IntPtr effect);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EffectResetDelegate(IntPtr effect);
    /// <summary>
    /// One shape serves the context, HRTF and effect release exports, each of which takes its
    /// handle by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void HandleReleaseDelegate(ref IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate SteamAudioInterop.IPLerror HrtfCreateDelegate(IntPtr context, ref SteamAudioInterop.IPLAudioSettings audioSettings, ref SteamAudioInterop.IPLHRTFSettings hrtfSettings, out IntPtr hrtf);
}
