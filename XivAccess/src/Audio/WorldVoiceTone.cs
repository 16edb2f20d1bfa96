namespace XivAccess.Audio;

/// <summary>
/// One world voice's cadence, the per-voice twin of <see cref="BeaconTone"/>: it renders the cue
/// its slot holds into mono frames, repeating the sound once a second, with the cue's height
/// low-pass and a gain that ramps from frame to frame. A new cue in the slot starts a fresh
/// cadence; an emptied slot fades out over one frame and then produces nothing.
/// </summary>
internal sealed class WorldVoiceTone(float[] tone)
{
    private const int FadeSamples = 88; // 2 ms at 44.1 kHz.
    private const int SampleRate = 44100;
    private const int FrameSize = 1024;
    private const float RepeatSeconds = 1f;

    private ulong id;
    private WorldSound sound;
    private int tonePosition;
    private int gapRemaining;
    private float currentGain;
    private float currentCutoff = SampleRate / 2f;
    private float filter1;
    private float filter2;
    private int token;

    internal bool TryEnter(NavRoute route, bool nativePath) => route.TryEnter(ref token, nativePath);
    internal void Exit() => NavRoute.Exit(ref token);

    internal readonly record struct State(
        ulong Id,
        WorldSound Sound,
        int TonePosition,
        int GapRemaining,
        float CurrentGain,
        float CurrentCutoff,
        float Filter1,
        float Filter2);

    internal State Capture() => new(id, sound, tonePosition, gapRemaining, currentGain, currentCutoff, filter1, filter2);

    internal void Restore(in State state)
    {
        id = state.Id;
        sound = state.Sound;
        tonePosition = state.TonePosition;
        gapRemaining = state.GapRemaining;
        currentGain = state.CurrentGain;
        currentCutoff = state.CurrentCutoff;
        filter1 = state.Filter1;
        filter2 = state.Filter2;
    }

    /// <summary>
    /// Renders the next frame of voice <paramref name="voice"/> of <paramref name="sources"/>.
    /// withDistanceGain folds the cue's distance gain into the target gain; without it only the
    /// volume is applied (the game's mixer applies the distance itself). reset is true when the
    /// voice's sound changed, so anything holding its history starts over. False means the voice
    /// is silent and nothing was written.
    /// </summary>
    internal unsafe bool Frame(WorldCue[] sources, int voice, float* mono, bool withDistanceGain, out float startGain, out float targetGain, out bool reset, List<int>? onsets)
    {
        onsets?.Clear();
        var cue = voice < sources.Length ? sources[voice] : default;
        reset = false;

        if (cue.Id != 0 && (cue.Id != id || cue.Sound != sound))
        {
            // A new sound in the slot: a fresh cadence from silence, with no filter history.
            reset = id != 0 || currentGain != 0;
            id = cue.Id;
            sound = cue.Sound;
            tonePosition = 0;
            gapRemaining = 0;
            currentGain = 0;
            filter1 = 0;
            filter2 = 0;
            currentCutoff = ValidCutoff(cue.Cutoff);
        }

        if (cue.Id == 0)
        {
            if (id == 0 || currentGain == 0)
            {
                // Nothing held, or the fade-out already ended: the slot is empty.
                reset = id != 0;
                id = 0;
                currentGain = 0;
                startGain = 0;
                targetGain = 0;
                return false;
            }

            // The held sound fades out over this frame.
            targetGain = 0;
        }
        else
        {
            var level = cue.Volume * (withDistanceGain ? cue.DistanceGain : 1f);
            targetGain = float.IsFinite(level) ? Math.Clamp(level, 0f, 1f) : 0f;
        }

        Fill(mono, onsets);

        var cutoffTarget = cue.Id == 0 ? currentCutoff : ValidCutoff(cue.Cutoff);
        // The cutoff moves a fifth of the way in log terms each frame, as the beacon's does.
        currentCutoff *= MathF.Pow(cutoffTarget / currentCutoff, 0.2f);
        var coefficient = 1 - MathF.Exp(-2 * MathF.PI * currentCutoff / SampleRate);
        for (var a = 0; a < FrameSize; a++)
        {
            filter1 += coefficient * (mono[a] - filter1);
            filter2 += coefficient * (filter1 - filter2);
            mono[a] = filter2;
        }

        startGain = currentGain;
        currentGain = targetGain;
        return true;
    }

    private unsafe void Fill(float* destination, List<int>? onsets)
    {
        for (var i = 0; i < FrameSize; i++)
        {
            if (gapRemaining > 0)
            {
                destination[i] = 0;
                if (--gapRemaining == 0) tonePosition = 0;
                continue;
            }
            if (tonePosition >= tone.Length) tonePosition = 0;
            if (tonePosition == 0) onsets?.Add(i);
            var sample = tone[tonePosition];
            if (tonePosition < FadeSamples) sample *= tonePosition / (float)FadeSamples;
            var remaining = tone.Length - tonePosition;
            if (remaining <= FadeSamples) sample *= remaining / (float)FadeSamples;
            destination[i] = sample;
            if (++tonePosition >= tone.Length) gapRemaining = Math.Max(1, (int)(RepeatSeconds * SampleRate) - tone.Length);
        }
    }

    /// <summary>A cutoff outside 20 Hz to Nyquist, or not finite, is taken as no filtering.</summary>
    private static float ValidCutoff(float hertz) =>
        float.IsFinite(hertz) && hertz >= 20f && hertz <= SampleRate / 2f ? hertz : SampleRate / 2f;
}
