using System.Numerics;

namespace XivAccess.Audio;

/// <summary>
/// What a world voice sounds like. The key a voice is published under carries this value in its
/// top byte, so a slot that changes sound is a new sound.
/// </summary>
internal enum WorldSound
{
    Person,
    Tracking,
    /// <summary>Wall voice 0; voices 1 to 3 follow it, one per sonar cardinal (0 -Z, 1 +X, 2 +Z, 3 -X).</summary>
    WallSonarHorizonLeft,
    WallSonarHorizonFront,
    WallSonarHorizonRight,
    WallSonarHorizonBack,
}

/// <summary>
/// One spatial world-sound slot. Id 0 is an empty slot and is silent. Direction is listener-local
/// (as the beacon's); Volume is the setting's level, Cutoff the height low-pass in hertz, Spread how
/// far the sound is widened from a point (0 a point, 1 heard without direction). Position is the
/// world point the cue stands for, Curve its distance curve, DistanceGain what that curve gives at
/// Distance from the listener.
/// </summary>
internal readonly record struct WorldCue
{
    internal WorldCue(
        ulong id,
        WorldSound sound,
        Vector3 direction,
        float volume,
        float cutoff,
        float spread,
        Vector3? position = null,
        PointSoundCurve? curve = null,
        float directGain = 1f,
        float distance = 0f)
    {
        Id = id;
        Sound = sound;
        Direction = direction;
        Volume = volume;
        Cutoff = cutoff;
        Spread = spread;
        Position = position;
        Curve = curve;
        DistanceGain = directGain;
        Distance = distance;
    }

    internal ulong Id { get; }
    internal WorldSound Sound { get; }
    internal Vector3 Direction { get; }
    internal float Volume { get; }
    internal float Cutoff { get; }
    internal float Spread { get; }
    internal Vector3? Position { get; }
    internal PointSoundCurve? Curve { get; }
    internal float DistanceGain { get; }
    internal float Distance { get; }
}

/// <summary>
/// The world sound's lifecycle, held as an int. Failed and every state after it are terminal: no
/// update builds cues and no start is tried again.
/// </summary>
internal enum WorldAudioState
{
    Idle,
    Starting,
    Running,
    Failed,
    Stopping,
}
