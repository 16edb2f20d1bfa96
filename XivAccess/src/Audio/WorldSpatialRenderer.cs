/*
 * Renders each of 25 world voices into one shared mono buffer, then spatializes it through that
 * voice's own Steam Audio binaural effect into one shared stereo buffer, and sums the results into
 * a 16-bit little-endian stereo frame. Read is the pull side: it drains the current frame and
 * calls RenderFrame only when that frame is used up. SetSources publishes a whole cue array, and
 * RenderFrame snapshots it once per frame. The constructor builds every native object before any
 * Read. Dispose releases the effects and buffers before the HRTF and context they were made from.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace XivAccess.Audio;

/// <summary>
/// Renders the 25 world-sound voices (people, the tracked target, the wall sonar) through one
/// binaural effect each and mixes them into one 16-bit stereo stream, 1024 samples a frame. The
/// cues arrive latest-wins through <see cref="SetSources"/>; a voice whose tone is on the game's
/// path (see <see cref="NavRoute"/>) is left out of this mix.
/// </summary>
internal sealed class WorldSpatialRenderer : IBeaconAudioStream, IDisposable
{
    internal const int SampleRate = 44_100;
    internal const int FrameSize = 1024;
    internal const int Voices = 25;
    private const string PhononFileName = "phonon.dll";
    private const string ToneFileName = "pathfinder.wav";
    private static readonly BeaconAudioFormat OutputFormat = new(SampleRate, 16, 2);

    private readonly NavRoute route;
    private readonly WorldVoiceTone[] tones = new WorldVoiceTone[Voices];
    private readonly int personSamples;
    /// <summary>
    /// Two bytes per channel and two channels, so 1024 samples make 4096 bytes. RenderFrame fills
    /// this array and Read drains it.
    /// </summary>
    private readonly byte[] outputFrame = new byte[FrameSize * 4];
    /// <summary>
    /// Float accumulators summed across all voices before conversion, so clamping happens once, on
    /// the total, not per voice.
    /// </summary>
    private readonly float[] mixLeft = new float[FrameSize];
    private readonly float[] mixRight = new float[FrameSize];
    /// <summary>
    /// One binaural effect per voice, each carrying only that voice's history. A zero entry means
    /// the effect was not created, and Dispose skips it.
    /// </summary>
    private readonly IntPtr[] effects = new IntPtr[Voices];
    /// <summary>Each voice's last good direction, so a fading-out voice keeps its place.</summary>
    private readonly Vector3[] directions = new Vector3[Voices];
    /// <summary>A voice skipped while on the game's path has stale effect history.</summary>
    private readonly bool[] routedAway = new bool[Voices];
    /// <summary>
    /// Replaced whole and never edited in place. It is written and read through Volatile so a Read
    /// on another thread sees a complete array.
    /// </summary>
    private WorldCue[] sources = [];

    private SteamAudioNative? native;
    /// <summary>
    /// Zero until created. Dispose tests each handle against zero, so a constructor that fails
    /// halfway releases only what exists.
    /// </summary>
    private IntPtr context;
    private IntPtr hrtf;
    private SteamAudioInterop.IPLAudioBuffer mono;
    private SteamAudioInterop.IPLAudioBuffer stereo;
    /// <summary>
    /// Set right after each allocation so Dispose frees only a buffer that was actually allocated.
    /// </summary>
    private bool monoAllocated;
    private bool stereoAllocated;
    /// <summary>
    /// Byte offset and bytes left in outputFrame. When no bytes are left, the next Read renders a
    /// new frame.
    /// </summary>
    private int outputPosition;
    private int outputRemaining;
    private bool disposed;

    internal WorldSpatialRenderer(string pluginDirectory, NavRoute route)
    {
        this.route = route;
        // The sound is read before any native object exists, so a bad wave file fails with
        // nothing to release.
        var tone = Pcm16MonoWave.Read(Path.Combine(pluginDirectory, ToneFileName), SampleRate);
        personSamples = tone.Length;
        for (var voice = 0; voice < Voices; voice++)
        {
            // Each voice keeps its own cadence and filter state over the same sample array, so the
            // voices repeat independently of each other.
            tones[voice] = new WorldVoiceTone(tone);
            // A starting unit direction, so a voice that sounds before any usable cue direction
            // arrives still has a place.
            directions[voice] = -Vector3.UnitZ;
        }

        try
        {
            native = SteamAudioNative.Load(Path.Combine(pluginDirectory, PhononFileName));
            CreateNativeObjects();
        }
        catch
        {
            // Releases whatever CreateNativeObjects created before it threw, then passes the
            // original exception on.
            Dispose();
            throw;
        }
    }

    public BeaconAudioFormat Format => OutputFormat;
    internal int PersonSamples => personSamples;
    internal WorldCue[] Sources => Volatile.Read(ref sources);
    internal IReadOnlyList<WorldVoiceTone> Tones => tones;

    /// <summary>Replaces every voice's cue at once; slot n is voice n, and a missing slot is silent.</summary>
    internal void SetSources(WorldCue[] cues) => Volatile.Write(ref sources, cues ?? []);

    public int Read(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(buffer);
        // Written as offset > Length - count so that a large offset plus count cannot overflow
        // int.
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new BeaconAudioException("output.buffer_bounds", $"output buffer length={buffer.Length}, offset={offset}, count={count}");
        // Whole stereo frames only, so a copy never splits a sample and left and right stay in
        // step across calls.
        if ((offset % OutputFormat.BlockAlign) != 0 || (count % OutputFormat.BlockAlign) != 0)
            throw new BeaconAudioException("output.buffer_alignment", $"output offset {offset} and count {count} must align to {OutputFormat.BlockAlign}-byte stereo frames");

        var written = 0;
        while (written < count)
        {
            if (outputRemaining == 0)
                RenderFrame();
            // For example, a Read of 6000 bytes with nothing buffered copies 4096 bytes, renders
            // again, copies 1904 and leaves 2192 for the next call.
            var chunk = Math.Min(count - written, outputRemaining);
            Buffer.BlockCopy(outputFrame, outputPosition, buffer, offset + written, chunk);
            outputPosition += chunk;
            outputRemaining -= chunk;
            written += chunk;
        }
        return written;
    }

    /// <summary>Releases the effects, buffers, HRTF, context and library, in that order; the first error is rethrown.</summary>
    public void Dispose()
    {
        if (disposed)
            return;
        // Set before any release, so a second call returns at once and a later Read throws
        // ObjectDisposedException.
        disposed = true;

        // Each release has its own try so one failure does not skip the rest. Only the first
        // failure is kept, and it is thrown after every release has been attempted.
        Exception? releaseFailure = null;
        var loaded = native;
        if (loaded is not null)
        {
            for (var voice = 0; voice < Voices; voice++)
            {
                try { if (effects[voice] != 0) loaded.BinauralEffectRelease(ref effects[voice]); }
                catch (Exception failure) { releaseFailure ??= failure; }
            }
            try
            {
                // Buffers are freed through the context, so this runs before ContextRelease.
                if (stereoAllocated && context != 0)
                {
                    loaded.AudioBufferFree(context, ref stereo);
                    stereoAllocated = false;
                }
            }
            catch (Exception failure) { releaseFailure ??= failure; }
            try
            {
                if (monoAllocated && context != 0)
                {
                    loaded.AudioBufferFree(context, ref mono);
                    monoAllocated = false;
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
        // Cleared so a RenderFrame after disposal throws instead of using released handles.
        native = null;
        if (releaseFailure is not null)
            throw new BeaconAudioException("phonon.release", "releasing Steam Audio failed: " + releaseFailure.GetType().Name + ": " + releaseFailure.Message, releaseFailure);
    }

    private unsafe void CreateNativeObjects()
    {
        var native = this.native ?? throw new BeaconAudioException("phonon.native_state", "phonon.dll was not loaded");
        SteamAudioInterop.IPLContextSettings contextSettings = new()
        {
            version = SteamAudioInterop.Version,
            simdLevel = SteamAudioInterop.IPLSIMDLevel.AVX2,
            flags = SteamAudioInterop.IPLContextFlags.None,
        };
        var error = native.ContextCreate(ref contextSettings, out context);
        RequireHandle(error, context, "phonon.context_create", "iplContextCreate");

        SteamAudioInterop.IPLAudioSettings audioSettings = new() { samplingRate = SampleRate, frameSize = FrameSize };
        SteamAudioInterop.IPLHRTFSettings hrtfSettings = new()
        {
            type = SteamAudioInterop.IPLHRTFType.Default,
            volume = 1f,
            normType = SteamAudioInterop.IPLHRTFNormType.None,
        };
        error = native.HrtfCreate(context, ref audioSettings, ref hrtfSettings, out hrtf);
        RequireHandle(error, hrtf, "phonon.hrtf_create", "iplHRTFCreate");

        SteamAudioInterop.IPLBinauralEffectSettings effectSettings = new() { hrtf = hrtf };
        // One effect per voice, all built on the single HRTF created above.
        for (var voice = 0; voice < Voices; voice++)
        {
            error = native.BinauralEffectCreate(context, ref audioSettings, ref effectSettings, out effects[voice]);
            RequireHandle(error, effects[voice], "phonon.effect_create", "iplBinauralEffectCreate");
        }

        error = native.AudioBufferAllocate(context, 1, FrameSize, out mono);
        monoAllocated = error == SteamAudioInterop.IPLerror.Success;
        if (!monoAllocated)
            throw new BeaconAudioException("phonon.mono_allocate", $"iplAudioBufferAllocate(mono) returned {error}");
        error = native.AudioBufferAllocate(context, 2, FrameSize, out stereo);
        stereoAllocated = error == SteamAudioInterop.IPLerror.Success;
        if (!stereoAllocated)
            throw new BeaconAudioException("phonon.stereo_allocate", $"iplAudioBufferAllocate(stereo) returned {error}");
        // Each buffer's data is an array of channel pointers. RenderFrame dereferences them
        // without further checks, so every pointer is required to be non-null here.
        if (mono.numChannels != 1 || mono.numSamples != FrameSize || mono.data == null || *(IntPtr*)mono.data == 0)
            throw new BeaconAudioException("phonon.mono_buffer_shape", $"mono buffer expected 1x{FrameSize} with data; actual {mono.numChannels}x{mono.numSamples}");
        if (stereo.numChannels != 2 || stereo.numSamples != FrameSize || stereo.data == null || *(IntPtr*)stereo.data == 0 || *(IntPtr*)(stereo.data + 1) == 0)
            throw new BeaconAudioException("phonon.stereo_buffer_shape", $"stereo buffer expected 2x{FrameSize} with two channels; actual {stereo.numChannels}x{stereo.numSamples}");
    }

    private unsafe void RenderFrame()
    {
        var native = this.native ?? throw new BeaconAudioException("phonon.render_state", "Steam Audio has already been released");
        // Read once, so every voice in this frame comes from the same published array even if
        // SetSources runs meanwhile.
        var cues = Volatile.Read(ref sources);
        Array.Clear(mixLeft);
        Array.Clear(mixRight);
        // Frame writes the voice's mono samples into input, and the effect writes left and right
        // from it.
        var input = (float*)*(IntPtr*)mono.data;
        var left = (float*)*(IntPtr*)stereo.data;
        var right = (float*)*(IntPtr*)(stereo.data + 1);

        for (var voice = 0; voice < Voices; voice++)
        {
            var tone = tones[voice];
            // A voice on the game's path is skipped here; its effect history is stale after that.
            if (!tone.TryEnter(route, false))
            {
                // Recorded so the effect's history is reset when the voice comes back to this mix.
                routedAway[voice] = true;
                continue;
            }

            bool produced, reset;
            float gainStart, gainEnd;
            try
            {
                produced = tone.Frame(cues, voice, input, true, out gainStart, out gainEnd, out reset, null);
            }
            finally
            {
                // In finally so the route token is released even when Frame throws.
                tone.Exit();
            }

            // A changed sound, or a return from the game's path, clears the binaural history so
            // that no old tail carries into the new cadence. This runs even for a voice that then
            // produces nothing.
            if (reset || routedAway[voice])
            {
                native.BinauralEffectReset(effects[voice]);
                routedAway[voice] = false;
            }
            // A silent voice wrote nothing to input and adds nothing to the mix.
            if (!produced)
                continue;

            // A slot past the end of the array reads as a default cue with Id 0, the same as an
            // empty slot.
            var cue = voice < cues.Length ? cues[voice] : default;
            var length = cue.Direction.LengthSquared();
            // Only a usable direction moves the voice; a fading or bad cue keeps the last one.
            if (cue.Id != 0 && float.IsFinite(length) && length > 0f)
                directions[voice] = cue.Direction / MathF.Sqrt(length);
            var direction = directions[voice];
            // A spread of 0.25 gives spatialBlend 0.75. A non-finite spread counts as 0, which is
            // fully directional.
            var spread = float.IsFinite(cue.Spread) ? Math.Clamp(cue.Spread, 0f, 1f) : 0f;

            SteamAudioInterop.IPLBinauralEffectParams parameters = new()
            {
                direction = new SteamAudioInterop.IPLVector3(direction.X, direction.Y, direction.Z),
                interpolation = SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
                spatialBlend = 1f - spread,
                hrtf = hrtf,
                peakDelays = null,
            };
            var state = native.BinauralEffectApply(effects[voice], ref parameters, ref mono, ref stereo);
            // Any state other than the two tail states ends the frame with an exception.
            if (state != SteamAudioInterop.IPLAudioEffectState.TailRemaining && state != SteamAudioInterop.IPLAudioEffectState.TailComplete)
                throw new BeaconAudioException("phonon.apply_state", $"iplBinauralEffectApply returned invalid state {(int)state}");

            // The same ramp as the beacon's: the last sample gets exactly gainEnd.
            var step = (gainEnd - gainStart) / FrameSize;
            var gain = gainStart;
            for (var sample = 0; sample < FrameSize; sample++)
            {
                // Incremented before use, so the first sample gets gainStart + step and the last
                // gets gainStart + 1024 × step, which is gainEnd. A ramp from 0 to 0.5 moves about
                // 0.000488 per sample.
                gain += step;
                mixLeft[sample] += left[sample] * gain;
                mixRight[sample] += right[sample] * gain;
            }
        }

        for (var sample = 0; sample < FrameSize; sample++)
        {
            WritePcm16(outputFrame.AsSpan(sample * 4, 2), mixLeft[sample]);
            WritePcm16(outputFrame.AsSpan(sample * 4 + 2, 2), mixRight[sample]);
        }
        // Reset only after the whole frame is written, so Read copies from its start.
        outputPosition = 0;
        outputRemaining = outputFrame.Length;
    }

    private static void WritePcm16(Span<byte> destination, float value)
    {
        // A NaN or infinity in the mix throws rather than being converted into a sample.
        if (!float.IsFinite(value))
            throw new BeaconAudioException("phonon.nonfinite_output", "Steam Audio returned a non-finite output sample");
        // A mix of many voices can pass full scale; it is clamped rather than wrapped.
        var pcm = value >= 1f ? short.MaxValue : value <= -1f ? short.MinValue : (short)MathF.Round(value * short.MaxValue);
        // Little-endian whatever the machine's byte order. For example, 0.5 becomes Round(16383.5)
        // = 16384 and is stored as the bytes 0x00, 0x40.
        BinaryPrimitives.WriteInt16LittleEndian(destination, pcm);
    }

    private static void RequireHandle(SteamAudioInterop.IPLerror error, IntPtr handle, string code, string operation)
    {
        // Both are checked, so a Success that comes with a zero handle still fails before anything
        // uses the handle.
        if (error != SteamAudioInterop.IPLerror.Success || handle == 0)
            throw new BeaconAudioException(code, $"{operation} expected Success/non-null, actual {error}/0x{handle:X}");
    }
}
