/*
 * Produces a repeating mono beacon tone separated by silent gaps, passes it through a low-pass
 * filter, places it in 3D with the Steam Audio binaural effect, and hands it out as 16-bit
 * little-endian stereo PCM. The constructor loads the tone and the native library, then creates a
 * context, an HRTF, the effect and a mono and a stereo buffer in that order; Dispose releases them
 * in reverse. Read drains a one-frame byte buffer and calls RenderFrame whenever it is empty.
 * RenderFrame reads direction, gain and cutoff from their mailboxes once per frame, so changes
 * take effect at frame boundaries. Tone position, gap count, filter state and current gain carry
 * over from frame to frame until Reset clears them.
 */
using System;
using System.Numerics;

namespace XivAccess.Audio;

internal sealed class SteamAudioRenderer : IBeaconAudioStream
{
    /// <summary>
    /// SampleRate and FrameSize are also the native audio settings, so every Steam Audio buffer and
    /// the effect work in blocks of 1024 samples at 44100 Hz.
    /// </summary>
    internal const int SampleRate = 44100;
    internal const int FrameSize = 1024;
    internal const float DefaultIntervalSeconds = 1.5f;

    /// <summary>
    /// Length of the linear fade-in at the start of each tone and the fade-out at its end; 88
    /// samples is about 2 ms at 44100 Hz.
    /// </summary>
    private const int FadeSamples = 88;
    /// <summary>
    /// NextGapSamples never returns less than this, so at least 2646 silent samples (60 ms)
    /// separate tones even when the interval is shorter than the tone.
    /// </summary>
    private const int MinimumGapSamples = 2646;

    private static readonly BeaconAudioFormat OutputFormat =
        new BeaconAudioFormat(SampleRate, 16, 2);

    private readonly DirectionMailbox direction;
    private readonly FloatMailbox gain;
    private readonly FloatMailbox interval;
    private readonly FloatMailbox cutoff;
    private readonly float[] tone;
    private SteamAudioNative? native;
    private nint context;
    private nint hrtf;
    private nint effect;
    private SteamAudioInterop.IPLAudioBuffer mono;
    private SteamAudioInterop.IPLAudioBuffer stereo;
    private bool monoAllocated;
    private bool stereoAllocated;
    /// <summary>
    /// One rendered frame: 1024 stereo samples at 4 bytes each; outputPosition and outputRemaining
    /// mark the part Read has not copied yet.
    /// </summary>
    private readonly byte[] outputFrame = new byte[FrameSize * 4];
    private int tonePosition;
    /// <summary>
    /// Silent samples left before the tone restarts; zero means the tone is playing.
    /// </summary>
    private int gapRemaining;
    private int outputPosition;
    private int outputRemaining;
    private float currentGain;
    /// <summary>
    /// filter1 and filter2 hold the two cascaded one-pole low-pass stages and persist across
    /// frames, so the filter has no seam at frame edges.
    /// </summary>
    private float filter1;
    private float filter2;
    /// <summary>
    /// Starts at the top of the accepted range (20 to 22050 Hz), so the filter starts open and
    /// eases down to the target.
    /// </summary>
    private float currentCutoff = 22050f;
    /// <summary>
    /// An int so it can go through Volatile; it starts at 1, so output stays silent until
    /// SetMuted(false).
    /// </summary>
    private int muted = 1;
    private bool disposed;

    internal SteamAudioRenderer(
        string phononPath,
        string tonePath,
        DirectionMailbox direction,
        FloatMailbox gain,
        FloatMailbox interval,
        FloatMailbox cutoff)
    {
        this.direction = direction;
        this.gain = gain;
        this.interval = interval;
        this.cutoff = cutoff;
        // The tone is read outside the try, so a bad tone file throws before any native object
        // exists.
        tone = Pcm16MonoWave.Read(tonePath, SampleRate);
        // If any native step fails, Dispose frees whatever was created; its zero checks and
        // allocated flags let it cope with a half-built state.
        try
        {
            native = SteamAudioNative.Load(phononPath);
            CreateNativeObjects();
            Reset();
        }
        catch (Exception primary)
        {
            try { Dispose(); }
            catch (Exception cleanup)
            {
                // Both failures are kept in the AggregateException so the cleanup error does not
                // hide the startup cause.
                throw new BeaconAudioException(
                    "phonon.start_cleanup",
                    $"Steam Audio startup failed ({primary.GetType().Name}: {primary.Message}) " +
                        $"and cleanup also failed ({cleanup.GetType().Name}: {cleanup.Message})",
                    new AggregateException(primary, cleanup));
            }
            // A bare throw rethrows the startup error with its original stack trace once cleanup
            // has succeeded.
            throw;
        }
    }

    public BeaconAudioFormat Format => OutputFormat;
    internal int ToneSamples => tone.Length;
    internal string PhononPath => native?.Path ?? string.Empty;

    public int Read(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(buffer);
        // Written as offset > length - count so the check cannot overflow the way offset + count
        // could.
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new BeaconAudioException(
                "output.buffer_bounds",
                $"output buffer length={buffer.Length}, offset={offset}, count={count}");
        // Whole-frame alignment means a copy never splits a left/right pair, so the staging
        // position stays on a frame boundary between calls.
        if (offset % OutputFormat.BlockAlign != 0 || count % OutputFormat.BlockAlign != 0)
            throw new BeaconAudioException(
                "output.buffer_alignment",
                $"output offset {offset} and count {count} must align to {OutputFormat.BlockAlign}-byte stereo frames");

        var copied = 0;
        // A request can span frames: for count 6000 on an empty buffer, 4096 bytes come from one
        // frame, a second frame is rendered, 1904 bytes are copied, and 2192 stay for the next
        // call. The result always equals count.
        while (copied < count)
        {
            if (outputRemaining == 0) RenderFrame();
            var chunk = Math.Min(count - copied, outputRemaining);
            Buffer.BlockCopy(outputFrame, outputPosition, buffer, offset + copied, chunk);
            outputPosition += chunk;
            outputRemaining -= chunk;
            copied += chunk;
        }
        return copied;
    }

    internal void SetMuted(bool muted)
    {
        System.Threading.Volatile.Write(ref this.muted, muted ? 1 : 0);
    }

    /// <summary>
    /// Needs the effect to exist; the constructor calls this as its last step.
    /// </summary>
    internal void Reset()
    {
        if (disposed) throw new ObjectDisposedException(nameof(SteamAudioRenderer));
        if (effect == 0 || native is null)
            throw new BeaconAudioException("phonon.reset_state", "cannot reset before the binaural effect exists");
        // Clears the effect's internal history so earlier audio does not carry into the next
        // frame.
        native.BinauralEffectReset(effect);
        tonePosition = 0;
        gapRemaining = 0;
        outputPosition = 0;
        outputRemaining = 0;
        Array.Clear(outputFrame);
        // The controller owns runtime volume. A missing mailbox value is an explicit
        // muted baseline.
        if (!gain.TryRead(out currentGain)) currentGain = 0f;
        // Cutoff restarts fully open and both filter stages are zeroed so no filtered history
        // remains.
        currentCutoff = 22050f;
        filter1 = 0f;
        filter2 = 0f;
    }

    /// <summary>
    /// disposed is set before any release, so a second call returns at once even if this one
    /// throws. Each release runs in its own try so one failure does not skip the rest, and the
    /// first error is thrown only after all have run.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Exception? primary = null;
        var library = native;
        if (library is not null)
        {
            try { if (effect != 0) library.BinauralEffectRelease(ref effect); }
            catch (Exception error) { primary ??= error; }
            try
            {
                // Buffers are freed through the context, so this only runs while the context
                // handle is still non-zero.
                if (stereoAllocated && context != 0)
                {
                    library.AudioBufferFree(context, ref stereo);
                    stereoAllocated = false;
                    stereo = default;
                }
            }
            catch (Exception error) { primary ??= error; }
            try
            {
                if (monoAllocated && context != 0)
                {
                    library.AudioBufferFree(context, ref mono);
                    monoAllocated = false;
                    mono = default;
                }
            }
            catch (Exception error) { primary ??= error; }
            try { if (hrtf != 0) library.HrtfRelease(ref hrtf); }
            catch (Exception error) { primary ??= error; }
            try { if (context != 0) library.ContextRelease(ref context); }
            catch (Exception error) { primary ??= error; }
            try { library.Dispose(); }
            catch (Exception error) { primary ??= error; }
        }
        // Cleared even after a failure, so later renders report the renderer as released.
        native = null;
        if (primary is not null)
        {
            throw new BeaconAudioException(
                "phonon.release",
                "releasing Steam Audio failed: " +
                    primary.GetType().Name + ": " + primary.Message,
                primary);
        }
    }

    private unsafe void CreateNativeObjects()
    {
        var output = native ?? throw new BeaconAudioException("phonon.native_state", "phonon.dll was not loaded");

        var contextSettings = new SteamAudioInterop.IPLContextSettings
        {
            version = 264193u,
            logCallback = 0,
            allocateCallback = 0,
            freeCallback = 0,
            simdLevel = SteamAudioInterop.IPLSIMDLevel.AVX2,
            flags = SteamAudioInterop.IPLContextFlags.None,
        };
        var result = output.ContextCreate(ref contextSettings, out context);
        // A failure code or a zero handle both count as failure; the handle is still stored in its
        // field for Dispose.
        RequireHandle(result, context, "phonon.context_create", "iplContextCreate");

        var audioSettings = new SteamAudioInterop.IPLAudioSettings
        {
            samplingRate = SampleRate,
            frameSize = FrameSize,
        };
        var hrtfSettings = new SteamAudioInterop.IPLHRTFSettings
        {
            type = SteamAudioInterop.IPLHRTFType.Default,
            sofaFileName = 0,
            sofaData = 0,
            sofaDataSize = 0,
            volume = 1f,
            normType = SteamAudioInterop.IPLHRTFNormType.None,
        };
        result = output.HrtfCreate(context, ref audioSettings, ref hrtfSettings, out hrtf);
        RequireHandle(result, hrtf, "phonon.hrtf_create", "iplHRTFCreate");

        var effectSettings = new SteamAudioInterop.IPLBinauralEffectSettings { hrtf = hrtf };
        result = output.BinauralEffectCreate(context, ref audioSettings, ref effectSettings, out effect);
        RequireHandle(result, effect, "phonon.effect_create", "iplBinauralEffectCreate");

        // The allocated flags come straight from the result, so Dispose frees only buffers that
        // were really allocated.
        result = output.AudioBufferAllocate(context, 1, FrameSize, out mono);
        monoAllocated = result == SteamAudioInterop.IPLerror.Success;
        if (!monoAllocated)
            throw new BeaconAudioException("phonon.mono_allocate", $"iplAudioBufferAllocate(mono) returned {result}");
        result = output.AudioBufferAllocate(context, 2, FrameSize, out stereo);
        stereoAllocated = result == SteamAudioInterop.IPLerror.Success;
        if (!stereoAllocated)
            throw new BeaconAudioException("phonon.stereo_allocate", $"iplAudioBufferAllocate(stereo) returned {result}");
        // RenderFrame and FillMonoFrame write FrameSize samples through these raw pointers without
        // bounds checks, so the shape is confirmed once here.
        if (mono.numChannels != 1 || mono.numSamples != FrameSize ||
            mono.data == null || mono.data[0] == null)
            throw new BeaconAudioException(
                "phonon.mono_buffer_shape",
                $"mono buffer expected 1x{FrameSize} with data; actual {mono.numChannels}x{mono.numSamples}, data=0x{(nint)mono.data:X}");
        if (stereo.numChannels != 2 || stereo.numSamples != FrameSize ||
            stereo.data == null || stereo.data[0] == null || stereo.data[1] == null)
            throw new BeaconAudioException(
                "phonon.stereo_buffer_shape",
                $"stereo buffer expected 2x{FrameSize} with two channels; actual {stereo.numChannels}x{stereo.numSamples}, data=0x{(nint)stereo.data:X}");
        // The tail size is only checked for being non-negative; it is not kept.
        var tailSize = output.BinauralEffectGetTailSize(effect);
        if (tailSize < 0)
            throw new BeaconAudioException("phonon.tail_size", $"iplBinauralEffectGetTailSize returned {tailSize}");
    }

    private unsafe void RenderFrame()
    {
        var library = native ?? throw new BeaconAudioException("phonon.render_state", "Steam Audio has already been released");
        // Every mailbox read must succeed; a failure throws out of Read and ends rendering.
        if (!direction.TryRead(out var vector))
            throw new BeaconAudioException("direction.invalid", "SetDirection supplied a zero or non-finite vector");
        if (!gain.TryRead(out var targetGain))
            throw new BeaconAudioException("volume.invalid", "SetVolume supplied a negative or non-finite gain");
        if (!cutoff.TryRead(out var targetCutoff) || targetCutoff < 20f || targetCutoff > 22050f)
            throw new BeaconAudioException("cutoff.invalid", "SetCutoff supplied an out-of-range frequency");
        // Zeroing both the target and the current gain makes the frame silent at once, and after
        // unmuting the gain ramps up from zero.
        if (System.Threading.Volatile.Read(ref muted) != 0)
        {
            targetGain = 0f;
            currentGain = 0f;
        }
        FillMonoFrame(mono.data[0]);
        // The cutoff eases toward its target once per frame; the filter coefficient is
        // derived from the native 44100 Hz sample clock.
        currentCutoff *= MathF.Pow(targetCutoff / currentCutoff, 0.2f);
        // One-pole coefficient: about 0.957 at 22050 Hz (exp(-π) ≈ 0.043) and about 0.00285 at 20
        // Hz.
        var coefficient = 1f - MathF.Exp(-2f * MathF.PI * currentCutoff / SampleRate);
        var source = mono.data[0];
        // Two identical one-pole stages in series give a 12 dB-per-octave roll-off, applied in
        // place to the mono buffer before spatialization.
        for (var sample = 0; sample < FrameSize; sample++)
        {
            filter1 += coefficient * (source[sample] - filter1);
            filter2 += coefficient * (filter1 - filter2);
            source[sample] = filter2;
        }
        var parameters = new SteamAudioInterop.IPLBinauralEffectParams
        {
            direction = new SteamAudioInterop.IPLVector3(vector.X, vector.Y, vector.Z),
            interpolation = SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
            spatialBlend = 1f,
            hrtf = hrtf,
            peakDelays = null,
        };
        var state = library.BinauralEffectApply(effect, ref parameters, ref mono, ref stereo);
        // Any state other than the two tail states is treated as a native failure.
        if (state != SteamAudioInterop.IPLAudioEffectState.TailRemaining
            && state != SteamAudioInterop.IPLAudioEffectState.TailComplete)
            throw new BeaconAudioException("phonon.apply_state", $"iplBinauralEffectApply returned invalid state {(int)state}");

        var left = stereo.data[0];
        var right = stereo.data[1];
        // The gain ramps linearly over the frame and the step is added before each sample, so the
        // last sample gets exactly targetGain. From 0 to 1, the first sample is scaled by 1/1024.
        var step = (targetGain - currentGain) / FrameSize;
        var appliedGain = currentGain;
        for (var sample = 0; sample < FrameSize; sample++)
        {
            appliedGain += step;
            WritePcm16(outputFrame.AsSpan(sample * 4, 2), left[sample] * appliedGain);
            WritePcm16(outputFrame.AsSpan(sample * 4 + 2, 2), right[sample] * appliedGain);
        }
        currentGain = targetGain;
        outputPosition = 0;
        outputRemaining = outputFrame.Length;
    }

    private unsafe void FillMonoFrame(float* destination)
    {
        for (var sample = 0; sample < FrameSize; sample++)
        {
            // During a gap the output is silent, and the tone restarts from its first sample when
            // the gap reaches zero.
            if (gapRemaining > 0)
            {
                destination[sample] = 0f;
                gapRemaining--;
                if (gapRemaining == 0) tonePosition = 0;
                continue;
            }
            if (tonePosition >= tone.Length) tonePosition = 0;
            var value = tone[tonePosition];
            // Fade-in: position 44 is scaled by 0.5. Fade-out: the final sample, with remaining 1,
            // is scaled by 1/88.
            if (tonePosition < FadeSamples) value *= tonePosition / (float)FadeSamples;
            var remaining = tone.Length - tonePosition;
            if (remaining <= FadeSamples) value *= remaining / (float)FadeSamples;
            destination[sample] = value;
            tonePosition++;
            // After the tone's last sample, a new gap is computed from the current interval.
            if (tonePosition < tone.Length) continue;
            gapRemaining = NextGapSamples();
        }
    }

    /// <summary>
    /// The gap is the interval minus the tone length, so the interval measures start to start: 1.5
    /// s is 66150 samples, and a 22050-sample tone leaves a 44100-sample gap. A missing or
    /// non-positive interval uses the default, and the interval is capped at 60 s.
    /// </summary>
    private int NextGapSamples()
    {
        if (!interval.TryRead(out var seconds) || seconds <= 0f)
            seconds = DefaultIntervalSeconds;
        seconds = Math.Clamp(seconds, 0f, 60f);
        var configured = (int)(seconds * SampleRate) - tone.Length;
        return Math.Max(MinimumGapSamples, configured);
    }

    /// <summary>
    /// Values of 1 or more become 32767, values of -1 or less become -32768, and anything between
    /// is scaled by 32767 and rounded; NaN or infinity throws.
    /// </summary>
    private static void WritePcm16(Span<byte> destination, float value)
    {
        if (!float.IsFinite(value))
            throw new BeaconAudioException("phonon.nonfinite_output", "Steam Audio returned a non-finite output sample");
        short pcm = value >= 1f ? short.MaxValue :
            value <= -1f ? short.MinValue : (short)MathF.Round(value * short.MaxValue);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(destination, pcm);
    }

    private static void RequireHandle(
        SteamAudioInterop.IPLerror error,
        nint handle,
        string code,
        string operation)
    {
        if (error != SteamAudioInterop.IPLerror.Success || handle == 0)
            throw new BeaconAudioException(
                code,
                $"{operation} expected Success/non-null, actual {error}/0x{handle:X}");
    }
}
