namespace XivAccess.Audio;

/// <summary>
/// A playback device for a beacon stream. UnexpectedStop reports a stop that neither Stop nor
/// Dispose asked for; the exception is the device's reason when it gave one.
/// </summary>
internal interface IBeaconOutput : IDisposable
{
    event Action<Exception?>? UnexpectedStop;

    /// <summary>Opens the device and starts pulling from the stream; throws BeaconAudioException when it cannot.</summary>
    void Start(IBeaconAudioStream stream);

    /// <summary>Stops playback and releases the device; a second call does nothing.</summary>
    void Stop();
}

/// <summary>
/// A rendered stream an output pulls from. Read always fills the whole request, in whole frames of
/// <see cref="Format"/>.
/// </summary>
internal interface IBeaconAudioStream
{
    BeaconAudioFormat Format { get; }

    int Read(byte[] buffer, int offset, int count);
}

/// <summary>Interleaved PCM: for 16-bit stereo one frame (BlockAlign) is 4 bytes.</summary>
internal readonly record struct BeaconAudioFormat(int SampleRate, int BitsPerSample, int Channels)
{
    internal int BlockAlign => Channels * BitsPerSample / 8;
}
