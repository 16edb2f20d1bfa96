/*
 * Produces an endless 44.1 kHz 16-bit stereo PCM stream in which a beacon tone is placed in 3D by
 * Steam Audio's binaural effect. The constructor loads phonon.dll and creates a context, an HRTF,
 * the effect and one mono and one stereo buffer, then resets. Each Read drains a one-frame cache
 * of 1024 samples and calls RenderFrame whenever the cache runs dry. RenderFrame reads the latest
 * direction, has the tone fill the mono buffer, spatialises it into the stereo buffer and converts
 * the result to interleaved PCM with a per-sample gain ramp. Dispose releases the native objects
 * in reverse order of creation and then the library.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace XivAccess.Audio;

internal sealed class SteamAudioRenderer : IBeaconAudioStream
{
    internal const int SampleRate = 44_100;
    internal const int FrameSize = 1024;
    internal const float DefaultIntervalSeconds = 1.5f;
    /// <summary>
    /// The block align is 4 bytes, two channels of two bytes each, and Read's alignment checks rely
    /// on it.
    /// </summary>
    private static readonly BeaconAudioFormat OutputFormat = new(SampleRate, 16, 2);

    private readonly DirectionMailbox direction;
    private readonly BeaconTone tone;
    private readonly NavRoute route;
    /// <summary>
    /// One rendered frame of interleaved 16-bit stereo: 1024 samples × 2 channels × 2 bytes = 4096
    /// bytes.
    /// </summary>
    private readonly byte[] outputFrame = new byte[FrameSize * 4];

    private SteamAudioNative? native;
    private IntPtr context;
    private IntPtr hrtf;
    private IntPtr effect;
    private SteamAudioInterop.IPLAudioBuffer mono;
    private SteamAudioInterop.IPLAudioBuffer stereo;
    /// <summary>
    /// Set only when allocation returned Success, so Dispose frees only the buffers the library
    /// actually handed out.
    /// </summary>
    private bool monoAllocated;
    private bool stereoAllocated;
    /// <summary>
    /// Byte cursor into outputFrame and the count of bytes not yet copied out; when outputRemaining
    /// reaches zero, the next Read renders a new frame.
    /// </summary>
    private int outputPosition;
    private int outputRemaining;
    /// <summary>
    /// Set while the tone is routed away and silence is being output, so that the effect is reset
    /// before the next spatialised frame.
    /// </summary>
    private bool routedAway;
    private bool disposed;

    internal SteamAudioRenderer(
        string phononPath,
        string tonePath,
        DirectionMailbox direction,
        FloatMailbox gain,
        FloatMailbox interval,
        FloatMailbox cutoff,
        BeepOnsets onsets,
        NavRoute route)
    {
        this.direction = direction;
        this.route = route;
        // The tone is built before the try, so a bad tone file fails before phonon.dll is loaded
        // and nothing needs releasing.
        tone = new BeaconTone(Pcm16MonoWave.Read(tonePath, SampleRate), gain, interval, cutoff, onsets);
        try
        {
            native = SteamAudioNative.Load(phononPath);
            CreateNativeObjects();
            Reset();
        }
        catch (Exception startupFailure)
        {
            // Dispose releases whatever part of the native setup exists; if that also throws, both
            // failures are combined, and otherwise the original exception is rethrown unchanged.
            try
            {
                Dispose();
            }
            catch (Exception releaseFailure)
            {
                throw new BeaconAudioException(
                    "phonon.start_cleanup",
                    $"Steam Audio startup failed ({startupFailure.GetType().Name}: {startupFailure.Message}) " +
                    $"and cleanup also failed ({releaseFailure.GetType().Name}: {releaseFailure.Message})",
                    new AggregateException(startupFailure, releaseFailure));
            }
            throw;
        }
    }

    public BeaconAudioFormat Format => OutputFormat;
    internal int ToneSamples => tone.Samples;
    internal BeaconTone Tone => tone;
    internal string PhononPath => native?.Path ?? string.Empty;

    /// <summary>
    /// Always fills exactly count bytes, rendering as many frames as needed; for example, count
    /// 6000 copies 4096 bytes from one frame, renders another, copies 1904 bytes and leaves 2192
    /// cached for the next call.
    /// </summary>
    public unsafe int Read(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(buffer);
        // Written as offset > Length - count so that the check cannot overflow when offset + count
        // would exceed int.MaxValue.
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new BeaconAudioException("output.buffer_bounds", $"output buffer length={buffer.Length}, offset={offset}, count={count}");
        // Only whole 4-byte frames are allowed, so a copy never starts mid-sample and left and
        // right stay paired across calls.
        if ((offset % OutputFormat.BlockAlign) != 0 || (count % OutputFormat.BlockAlign) != 0)
            throw new BeaconAudioException("output.buffer_alignment", $"output offset {offset} and count {count} must align to {OutputFormat.BlockAlign}-byte stereo frames");

        int written = 0;
        while (written < count)
        {
            if (outputRemaining == 0)
                RenderFrame();
            int chunk = Math.Min(count - written, outputRemaining);
            Buffer.BlockCopy(outputFrame, outputPosition, buffer, offset + written, chunk);
            outputPosition += chunk;
            outputRemaining -= chunk;
            written += chunk;
        }
        return written;
    }

    internal void SetMuted(bool muted) => tone.SetMuted(muted);

    /// <summary>
    /// Needs the effect to exist, which the constructor ensures before calling this; clearing the
    /// cache drops any half-read frame, so the next Read starts on a freshly rendered one.
    /// </summary>
    internal unsafe void Reset()
    {
        if (disposed)
            throw new ObjectDisposedException(nameof(SteamAudioRenderer));
        if (effect == 0 || native is null)
            throw new BeaconAudioException("phonon.reset_state", "cannot reset before the binaural effect exists");
        native.BinauralEffectReset(effect);
        tone.Reset();
        outputPosition = 0;
        outputRemaining = 0;
        Array.Clear(outputFrame);
    }

    public void Dispose()
    {
        // disposed is set before releasing anything, so a second call returns at once even if the
        // first one threw.
        if (disposed)
            return;
        disposed = true;

        // Each release sits in its own try so one failure doesn't skip the rest, and only the
        // first failure is reported once all steps have been attempted.
        Exception? releaseFailure = null;
        SteamAudioNative? loaded = native;
        if (loaded is not null)
        {
            // Release runs in reverse order of creation: the effect first, then the buffers while
            // the context still exists, then the HRTF, the context and finally the library.
            try { if (effect != 0) loaded.BinauralEffectRelease(ref effect); }
            catch (Exception failure) { releaseFailure ??= failure; }
            try
            {
                if (stereoAllocated && context != 0)
                {
                    loaded.AudioBufferFree(context, ref stereo);
                    stereoAllocated = false;
                    stereo = default;
                }
            }
            catch (Exception failure) { releaseFailure ??= failure; }
            try
            {
                if (monoAllocated && context != 0)
                {
                    loaded.AudioBufferFree(context, ref mono);
                    monoAllocated = false;
                    mono = default;
                }
            }
            catch (Exception failure) { releaseFailure ??= failure; }
            try { if (hrtf != 0) loaded.HrtfRelease(ref hrtf); }
            catch (Exception failure) { releaseFailure ??= failure; }
            try { if (context != 0) loaded.ContextRelease(ref context); }
            catch (Exception failure) { releaseFailure ??= failure; }
            try { loaded.Dispose(); }
            catch (Exception failure) { releaseFailure ??= failure; }
        }
        native = null;
        if (releaseFailure is not null)
            throw new BeaconAudioException("phonon.release", "releasing Steam Audio failed: " + releaseFailure.GetType().Name + ": " + releaseFailure.Message, releaseFailure);
    }

    private unsafe void CreateNativeObjects()
    {
        // Each handle is stored in its field before it is checked, so after a later failure
        // Dispose can still release everything created so far.
        SteamAudioNative native = this.native ?? throw new BeaconAudioException("phonon.native_state", "phonon.dll was not loaded");
        SteamAudioInterop.IPLContextSettings contextSettings = new()
        {
            version = SteamAudioInterop.Version,
            logCallback = 0,
            allocateCallback = 0,
            freeCallback = 0,
            simdLevel = SteamAudioInterop.IPLSIMDLevel.AVX2,
            flags = SteamAudioInterop.IPLContextFlags.None,
        };
        SteamAudioInterop.IPLerror error = native.ContextCreate(ref contextSettings, out context);
        RequireHandle(error, context, "phonon.context_create", "iplContextCreate");

        // The HRTF and the effect get the same rate and frame size, which match the 1024-sample
        // frames that RenderFrame produces.
        SteamAudioInterop.IPLAudioSettings audioSettings = new()
        {
            samplingRate = SampleRate,
            frameSize = FrameSize,
        };
        // Uses the default HRTF with no SOFA file, at unity volume and without normalisation.
        SteamAudioInterop.IPLHRTFSettings hrtfSettings = new()
        {
            type = SteamAudioInterop.IPLHRTFType.Default,
            sofaFileName = 0,
            sofaData = 0,
            sofaDataSize = 0,
            volume = 1f,
            normType = SteamAudioInterop.IPLHRTFNormType.None,
        };
        error = native.HrtfCreate(context, ref audioSettings, ref hrtfSettings, out hrtf);
        RequireHandle(error, hrtf, "phonon.hrtf_create", "iplHRTFCreate");

        SteamAudioInterop.IPLBinauralEffectSettings effectSettings = new() { hrtf = hrtf };
        error = native.BinauralEffectCreate(context, ref audioSettings, ref effectSettings, out effect);
        RequireHandle(error, effect, "phonon.effect_create", "iplBinauralEffectCreate");

        error = native.AudioBufferAllocate(context, 1, FrameSize, out mono);
        monoAllocated = error == SteamAudioInterop.IPLerror.Success;
        if (!monoAllocated)
            throw new BeaconAudioException("phonon.mono_allocate", $"iplAudioBufferAllocate(mono) returned {error}");
        error = native.AudioBufferAllocate(context, 2, FrameSize, out stereo);
        stereoAllocated = error == SteamAudioInterop.IPLerror.Success;
        if (!stereoAllocated)
            throw new BeaconAudioException("phonon.stereo_allocate", $"iplAudioBufferAllocate(stereo) returned {error}");
        // data points to an array of per-channel float pointers: entry 0 is the mono channel, and
        // entries 0 and 1 of the stereo buffer are the left and right channels that RenderFrame
        // reads.
        if (mono.numChannels != 1 || mono.numSamples != FrameSize || mono.data == null || *(IntPtr*)mono.data == 0)
            throw new BeaconAudioException("phonon.mono_buffer_shape", $"mono buffer expected 1x{FrameSize} with data; actual {mono.numChannels}x{mono.numSamples}, data=0x{(nint)mono.data:X}");
        if (stereo.numChannels != 2 || stereo.numSamples != FrameSize || stereo.data == null || *(IntPtr*)stereo.data == 0 || *(IntPtr*)(stereo.data + 1) == 0)
            throw new BeaconAudioException("phonon.stereo_buffer_shape", $"stereo buffer expected 2x{FrameSize} with two channels; actual {stereo.numChannels}x{stereo.numSamples}, data=0x{(nint)stereo.data:X}");

        // The tail size is only checked for a negative value and is not used further.
        int tailSize = native.BinauralEffectGetTailSize(effect);
        if (tailSize < 0)
            throw new BeaconAudioException("phonon.tail_size", $"iplBinauralEffectGetTailSize returned {tailSize}");
    }

    private unsafe void RenderFrame()
    {
        SteamAudioNative native = this.native ?? throw new BeaconAudioException("phonon.render_state", "Steam Audio has already been released");
        // Direction is read once per frame, so a change takes effect at the next 1024-sample
        // boundary, about 23 ms at 44.1 kHz.
        if (!direction.TryRead(out Vector3 soundDirection))
            throw new BeaconAudioException("direction.invalid", "SetDirection supplied a zero or non-finite vector");

        // When the tone can't be entered, the frame is output as silence rather than skipped,
        // which keeps the stream continuous.
        if (!tone.TryEnter(route, false))
        {
            Array.Clear(outputFrame);
            routedAway = true;
            outputPosition = 0;
            outputRemaining = outputFrame.Length;
            return;
        }

        float gainStart;
        float gainEnd;
        try
        {
            // The tone writes 1024 samples into the mono channel and reports the gain at the start
            // and end of the frame; Exit in the finally block pairs with the successful TryEnter
            // even if Frame throws.
            tone.Frame((float*)*(IntPtr*)mono.data, out gainStart, out gainEnd, null);
        }
        finally
        {
            tone.Exit();
        }
        // Resetting after a silent gap clears the effect's state, so audio from before the gap
        // does not mix into the returning tone.
        if (routedAway)
        {
            native.BinauralEffectReset(effect);
            routedAway = false;
        }

        SteamAudioInterop.IPLBinauralEffectParams parameters = new()
        {
            direction = new SteamAudioInterop.IPLVector3(soundDirection.X, soundDirection.Y, soundDirection.Z),
            interpolation = SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
            spatialBlend = 1f,
            hrtf = hrtf,
            peakDelays = null,
        };
        // Only the two tail states are accepted, and any other value is treated as a failed apply.
        SteamAudioInterop.IPLAudioEffectState state = native.BinauralEffectApply(effect, ref parameters, ref mono, ref stereo);
        if (state != SteamAudioInterop.IPLAudioEffectState.TailRemaining && state != SteamAudioInterop.IPLAudioEffectState.TailComplete)
            throw new BeaconAudioException("phonon.apply_state", $"iplBinauralEffectApply returned invalid state {(int)state}");

        float* left = (float*)*(IntPtr*)stereo.data;
        float* right = (float*)*(IntPtr*)(stereo.data + 1);
        // Linear gain ramp across the frame, advanced before use: sample 0 gets start + step and
        // sample 1023 reaches the end value, so start 0 and end 1 give about 0.00098 for the first
        // sample and 1.0 for the last.
        float gainStep = (gainEnd - gainStart) / FrameSize;
        float gain = gainStart;
        for (int sample = 0; sample < FrameSize; sample++)
        {
            gain += gainStep;
            // Interleaved little-endian layout, with left at byte sample*4 and right at sample*4 +
            // 2.
            WritePcm16(outputFrame.AsSpan(sample * 4, 2), left[sample] * gain);
            WritePcm16(outputFrame.AsSpan(sample * 4 + 2, 2), right[sample] * gain);
        }
        outputPosition = 0;
        outputRemaining = outputFrame.Length;
    }

    private static void WritePcm16(Span<byte> destination, float value)
    {
        if (!float.IsFinite(value))
            throw new BeaconAudioException("phonon.nonfinite_output", "Steam Audio returned a non-finite output sample");
        // Clamps to the 16-bit range and rounds ties to even: 0.5 becomes 16384, 2.0 becomes 32767
        // and -1.0 becomes -32768.
        short pcm = value >= 1f ? short.MaxValue : value <= -1f ? short.MinValue : (short)MathF.Round(value * short.MaxValue);
        BinaryPrimitives.WriteInt16LittleEndian(destination, pcm);
    }

    private static void RequireHandle(SteamAudioInterop.IPLerror error, IntPtr handle, string code, string operation)
    {
        // A success code with a zero handle is rejected as well, because later calls need a live
        // handle.
        if (error != SteamAudioInterop.IPLerror.Success || handle == 0)
            throw new BeaconAudioException(code, $"{operation} expected Success/non-null, actual {error}/0x{handle:X}");
    }
}
