/*
 * Generates a repeating beep: each 1024-sample mono frame is filled with copies of the tone
 * buffer, each copy faded at both ends and followed by a silent gap sized from the interval
 * mailbox. The frame is then passed through two cascaded one-pole low-pass filters whose cutoff
 * glides toward the cutoff mailbox value. Gain, interval, cutoff and the mute flag are re-read
 * every frame, so they can change between calls. Frame reports the previous and new gain instead
 * of applying it, leaving the per-sample ramp to the caller. Capture and Restore copy the phase,
 * gap, gain, filter and mute-tracking state out and back in.
 */
namespace XivAccess.Audio;

/// <summary>
/// Renders one beep cadence into mono frames.
/// Parameters are read from mailboxes on every frame.
/// </summary>
internal sealed class BeaconTone(
    float[] tone,
    FloatMailbox gain,
    FloatMailbox interval,
    FloatMailbox cutoff,
    BeepOnsets onsets)
{
    private const int FadeSamples = 88; // 2 ms at 44.1 kHz.
    private const int MinimumGapSamples = 2646; // 60 ms.
    private const int SampleRate = 44100;
    private const int FrameSize = 1024;
    private static long instances;

    private readonly BeepOnsets onsets = onsets;
    private int tonePosition;
    private int gapRemaining;
    private float currentGain;
    private float currentCutoff = SampleRate / 2f;
    private float filter1;
    private float filter2;
    private bool onsetInFrame;
    private int token;
    private bool wasMuted = true;
    /// <summary>
    /// Starts beyond any tone-plus-gap length, so the first unmuted frame restarts the cadence,
    /// with headroom for adding FrameSize on every frame.
    /// </summary>
    private long samplesSinceHeard = long.MaxValue / 2;
    private int muted = 1;

    /// <summary>
    /// Numbered from 1 by a counter shared by all instances.
    /// </summary>
    internal long Instance { get; } = Interlocked.Increment(ref instances);

    internal int Samples => tone.Length;

    internal bool TryEnter(NavRoute route, bool nativePath) => route.TryEnter(ref token, nativePath);
    internal void Exit() => NavRoute.Exit(ref token);
    internal void SetMuted(bool muted) => Volatile.Write(ref this.muted, muted ? 1 : 0);

    internal readonly record struct State(
        int TonePosition,
        int GapRemaining,
        float CurrentGain,
        float CurrentCutoff,
        float Filter1,
        float Filter2,
        bool WasMuted,
        long SamplesSinceHeard);

    internal State Capture() => new(tonePosition, gapRemaining, currentGain, currentCutoff, filter1, filter2, wasMuted, samplesSinceHeard);

    /// <summary>
    /// Leaves onsetInFrame, the mute flag and the route token untouched.
    /// </summary>
    internal void Restore(in State state)
    {
        tonePosition = state.TonePosition;
        gapRemaining = state.GapRemaining;
        currentGain = state.CurrentGain;
        currentCutoff = state.CurrentCutoff;
        filter1 = state.Filter1;
        filter2 = state.Filter2;
        wasMuted = state.WasMuted;
        samplesSinceHeard = state.SamplesSinceHeard;
    }
    internal void Reset()
    {
        tonePosition = 0;
        gapRemaining = 0;
        // Reset keeps wasMuted and samplesSinceHeard; the gain snaps to the mailbox value, or to 0
        // if it can't be read, and the next frame's startGain begins there.
        if (!gain.TryRead(out currentGain)) currentGain = 0;
        currentCutoff = SampleRate / 2f;
        filter1 = 0;
        filter2 = 0;
    }

    internal unsafe void Frame(float* mono, out float startGain, out float targetGain, List<int>? onsets = null)
    {
        onsets?.Clear();
        // Invalid mailbox values throw instead of falling back, so no frame is rendered.
        if (!gain.TryRead(out targetGain))
            throw new BeaconAudioException("volume.invalid", "SetVolume supplied a negative or non-finite gain");
        if (!cutoff.TryRead(out var cutoffTarget) || cutoffTarget is < 20f or > SampleRate / 2f)
            throw new BeaconAudioException("cutoff.invalid", "SetCutoff supplied an out-of-range frequency");

        var mute = Volatile.Read(ref muted) != 0;
        if (mute)
        {
            targetGain = 0;
            currentGain = 0;
        }

        // Only on unmute, and only after no onset has been heard for at least one tone plus one
        // gap; shorter mutes keep the current position.
        if (!mute && wasMuted && samplesSinceHeard >= tone.Length + NextGapSamples())
        {
            // Start a fresh cadence rather than continuing a frozen phase/gap.
            gapRemaining = 0;
            tonePosition = 0;
        }

        wasMuted = mute;
        FillMonoFrame(mono, onsets);

        var hasAudioTarget = targetGain > 0 || currentGain > 0;
        var heard = onsetInFrame && hasAudioTarget;
        if (onsetInFrame)
            this.onsets.Count(heard);
        samplesSinceHeard = heard ? 0 : samplesSinceHeard + FrameSize;

        // Moves a fifth of the way toward the target in log-frequency on each frame; from 22050 Hz
        // toward 1000 Hz, the first frame lands near 11880 Hz.
        currentCutoff *= MathF.Pow(cutoffTarget / currentCutoff, 0.2f);
        var coefficient = 1 - MathF.Exp(-2 * MathF.PI * currentCutoff / SampleRate);
        for (var a = 0; a < FrameSize; a++)
        {
            filter1 += coefficient * (mono[a] - filter1);
            filter2 += coefficient * (filter1 - filter2);
            mono[a] = filter2;
        }

        // The per-sample gain ramp is applied after the low-pass.
        startGain = currentGain;
        currentGain = targetGain;
    }

    private unsafe void FillMonoFrame(float* destination, List<int>? onsets)
    {
        onsetInFrame = false;
        for (var i = 0; i < FrameSize; i++)
        {
            if (gapRemaining > 0)
            {
                destination[i] = 0;
                if (--gapRemaining == 0) tonePosition = 0;
                continue;
            }
            if (tonePosition >= tone.Length) tonePosition = 0;
            if (tonePosition == 0)
            {
                onsetInFrame = true;
                onsets?.Add(i);
            }
            var sample = tone[tonePosition];
            // Linear fade-in over the first 88 samples and fade-out over the last 88; a tone
            // shorter than 176 samples gets both on the same samples.
            if (tonePosition < FadeSamples) sample *= tonePosition / (float)FadeSamples;
            var remaining = tone.Length - tonePosition;
            if (remaining <= FadeSamples) sample *= remaining / (float)FadeSamples;
            destination[i] = sample;
            // Reaching the end schedules the gap; when the gap counts down to zero, the position
            // resets, so the next sample is an onset.
            if (++tonePosition >= tone.Length) gapRemaining = NextGapSamples();
        }
    }

    private int NextGapSamples()
    {
        if (!interval.TryRead(out var seconds) || seconds <= 0) seconds = SteamAudioRenderer.DefaultIntervalSeconds;
        seconds = Math.Clamp(seconds, 0f, 60f);
        // The interval runs from onset to onset, so the tone length is subtracted: 0.5 s with a
        // 4410-sample tone gives 22050 - 4410 = 17640 silent samples, and any gap under 2646 is
        // raised to 2646.
        return Math.Max(MinimumGapSamples, (int)(seconds * SampleRate) - tone.Length);
    }
}
