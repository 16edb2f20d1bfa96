/*
 * Plays an IBeaconAudioStream on the default console render device through NAudio's WASAPI
 * shared-mode output, with about 80 ms of latency. Start opens the device and begins pulling data
 * through the nested WaveProvider, which requires the stream to fill every requested byte. Stop
 * and Dispose share Release, which tears down the player, device and enumerator, so output can
 * start again after Stop but not after Dispose. Playback that ends on its own, with or without an
 * exception, is forwarded through UnexpectedStop.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace XivAccess.Audio;

internal sealed class WasapiBeaconOutput : IBeaconOutput
{
    private const int DesiredLatencyMilliseconds = 80;

    public event Action<Exception?>? UnexpectedStop;
    private MMDeviceEnumerator? enumerator;
    private MMDevice? device;
    private WasapiOut? player;
    private WaveProvider? provider;
    private bool disposed;

    public void Start(IBeaconAudioStream stream)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Only one player is held at a time, so Start must not run again until Stop or a failed
        // start has cleared it.
        if (player is not null)
            throw new InvalidOperationException("WASAPI output is already started");
        try
        {
            enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            provider = new WaveProvider(stream);
            player = new WasapiOut(device, AudioClientShareMode.Shared, false, DesiredLatencyMilliseconds);
            // Subscribed before Play, so a stop raised right after starting is still reported.
            player.PlaybackStopped += OnPlaybackStopped;
            player.Init(provider);
            player.Play();
        }
        catch (Exception openFailure)
        {
            // Partial setup is released first; a cleanup failure is combined with the open
            // failure, an audio exception is rethrown as is, and anything else is wrapped as
            // output.open.
            Exception? cleanupFailure = null;
            try
            {
                Release();
            }
            catch (Exception releaseFailure)
            {
                cleanupFailure = releaseFailure;
            }
            if (cleanupFailure is not null)
                throw new BeaconAudioException(
                    "output.open_cleanup",
                    $"WASAPI shared output did not open ({openFailure.GetType().Name}: {openFailure.Message}) " +
                    $"and cleanup also failed ({cleanupFailure.GetType().Name}: {cleanupFailure.Message})",
                    new AggregateException(openFailure, cleanupFailure));
            if (openFailure is BeaconAudioException)
                throw;
            throw new BeaconAudioException("output.open", "WASAPI shared output did not open: " + openFailure.GetType().Name + ": " + openFailure.Message, openFailure);
        }
    }

    public void Stop()
    {
        // Returns early when output was never started or has already been stopped.
        if (player is null && device is null && enumerator is null)
            return;
        Release();
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        Release();
    }

    /// <summary>
    /// The exception is null when playback ended normally.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs args)
        => UnexpectedStop?.Invoke(args.Exception);

    private void Release()
    {
        Exception? releaseFailure = null;
        WasapiOut? loadedPlayer = player;
        if (loadedPlayer is not null)
        {
            // Unsubscribed before stopping, so stops requested through Stop or Dispose do not
            // raise UnexpectedStop.
            loadedPlayer.PlaybackStopped -= OnPlaybackStopped;
            try { loadedPlayer.Stop(); }
            catch (Exception failure) { releaseFailure ??= failure; }
            try { loadedPlayer.Dispose(); }
            catch (Exception failure) { releaseFailure ??= failure; }
        }
        // The fields are cleared even when a release step failed, so Start can run again and a
        // later Release does not retry disposed objects.
        player = null;
        provider = null;

        try { device?.Dispose(); }
        catch (Exception failure) { releaseFailure ??= failure; }
        device = null;
        try { enumerator?.Dispose(); }
        catch (Exception failure) { releaseFailure ??= failure; }
        enumerator = null;
        if (releaseFailure is not null)
            throw new BeaconAudioException("output.release", "releasing WASAPI output failed: " + releaseFailure.GetType().Name + ": " + releaseFailure.Message, releaseFailure);
    }

    private sealed class WaveProvider : IWaveProvider
    {
        internal WaveProvider(IBeaconAudioStream source)
        {
            this.source = source;
            BeaconAudioFormat format = source.Format;
            WaveFormat = new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// A short read is treated as an error rather than padded; the renderer always returns the
        /// full count, so this only trips for a stream that doesn't.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            if (read != count)
                throw new BeaconAudioException("output.short_buffer", $"beacon renderer was asked for {count} bytes and returned {read}");
            return read;
        }

        private readonly IBeaconAudioStream source;
    }
}
