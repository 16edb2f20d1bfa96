/*
 * Plays an IBeaconAudioStream on the default console render device through NAudio's WASAPI output
 * in shared mode, polled rather than event-driven, at 80 ms latency. Start builds the enumerator,
 * device, provider adapter and player in order, and on any failure Release tears down whatever was
 * built. Stop and Dispose both go through Release; after Stop the object can be started again,
 * after Dispose it cannot. Stops reported by the player reach listeners through UnexpectedStop,
 * but Release unhooks that handler before stopping, so stops it causes itself are not reported.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace XivAccess.Audio;

internal sealed class WasapiBeaconOutput : IBeaconOutput
{
    private const int DesiredLatencyMilliseconds = 80;
    private MMDeviceEnumerator? enumerator;
    private MMDevice? device;
    private WasapiOut? player;
    private WaveProvider? provider;
    private bool disposed;

    public event Action<Exception?>? UnexpectedStop;

    public void Start(IBeaconAudioStream stream)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Only one player at a time; call Stop before starting again.
        if (player is not null)
            throw new InvalidOperationException("WASAPI output is already started");
        try
        {
            enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            provider = new WaveProvider(stream);
            player = new WasapiOut(
                device,
                AudioClientShareMode.Shared,
                useEventSync: false,
                latency: DesiredLatencyMilliseconds);
            // The handler is attached before Play, so any stop once playback is running is
            // forwarded.
            player.PlaybackStopped += OnPlaybackStopped;
            player.Init(provider);
            player.Play();
        }
        catch (Exception primary)
        {
            Exception? cleanup = null;
            try { Release(); }
            catch (Exception error) { cleanup = error; }
            if (cleanup is not null)
                throw new BeaconAudioException(
                    "output.open_cleanup",
                    $"WASAPI shared output did not open ({primary.GetType().Name}: {primary.Message}) " +
                        $"and cleanup also failed ({cleanup.GetType().Name}: {cleanup.Message})",
                    new AggregateException(primary, cleanup));
            // A BeaconAudioException passes through unchanged; anything else is wrapped with the
            // output.open code.
            if (primary is BeaconAudioException) throw;
            throw new BeaconAudioException("output.open", "WASAPI shared output did not open: " + primary.GetType().Name + ": " + primary.Message, primary);
        }
    }

    public void Stop()
    {
        // With nothing built, Stop does nothing, so extra calls are harmless.
        if (player is null && device is null && enumerator is null) return;
        Release();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Release();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs args)
    {
        // args.Exception can be null when no error caused the stop; it is passed on as is.
        UnexpectedStop?.Invoke(args.Exception);
    }

    private void Release()
    {
        Exception? primary = null;
        var playback = player;
        if (playback is not null)
        {
            // Unhooked first so the Stop below is not reported as an unexpected stop.
            playback.PlaybackStopped -= OnPlaybackStopped;
            try { playback.Stop(); } catch (Exception error) { primary ??= error; }
            try { playback.Dispose(); } catch (Exception error) { primary ??= error; }
        }
        // Fields are cleared even when a release step failed, so Start can run again; the first
        // error is thrown after every step has run.
        player = null;
        provider = null;
        try { device?.Dispose(); } catch (Exception error) { primary ??= error; }
        device = null;
        try { enumerator?.Dispose(); } catch (Exception error) { primary ??= error; }
        enumerator = null;
        if (primary is not null)
            throw new BeaconAudioException("output.release", "releasing WASAPI output failed: " + primary.GetType().Name + ": " + primary.Message, primary);
    }

    private sealed class WaveProvider : IWaveProvider
    {
        private readonly IBeaconAudioStream source;
        internal WaveProvider(IBeaconAudioStream source)
        {
            this.source = source;
            var format = source.Format;
            WaveFormat = new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
        }
        public WaveFormat WaveFormat { get; }
        public int Read(byte[] buffer, int offset, int count)
        {
            var read = source.Read(buffer, offset, count);
            // A short read is an error, not unfilled buffer space.
            if (read != count)
                throw new BeaconAudioException(
                    "output.short_buffer",
                    $"beacon renderer was asked for {count} bytes and returned {read}");
            return read;
        }
    }
}
