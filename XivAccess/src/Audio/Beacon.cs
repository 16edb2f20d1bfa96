/*
 * Drives a spatial guide tone: a `SteamAudioRenderer` renders it and a `WasapiBeaconOutput` plays
 * it, and both are created in `Start` and released by `Stop`, `Dispose` or an unexpected output
 * stop. Lifecycle changes are serialised by the `lifecycle` lock through the `State` enum, and
 * `Disposed` is final. The setters take no lock: they publish into mailboxes that the renderer
 * reads on its own. If the output stops without a planned stop, the release is queued to the
 * thread pool and the beacon becomes `Failed`. After that, `Start` throws for the rest of the
 * session.
 */
using System;
using System.IO;
using System.Numerics;
using System.Threading;
using XivAccess.Diagnostics;

namespace XivAccess.Audio;

/// <summary>
/// A guide tone rendered through Steam Audio and played over WASAPI. Direction, gain, cutoff and
/// interval are handed to the renderer through latest-wins mailboxes; a failure stops the beacon
/// for the rest of the session.
/// </summary>
internal sealed class Beacon : IDisposable
{
    private const string PhononFileName = "phonon.dll";
    private const string ToneFileName = "pathfinder.wav";

    private readonly string pluginDirectory;
    private readonly Journal journal;
    /// <summary>
    /// Guards `state`, `output` and `renderer` during lifecycle changes. The setters and the
    /// output's event handler do not take this lock.
    /// </summary>
    private readonly object lifecycle = new();
    private readonly DirectionMailbox direction = new();
    private readonly FloatMailbox gain = new(1f);
    /// <summary>
    /// The default cutoff, 22050, is half of the 44100 Hz rate logged at start.
    /// </summary>
    private readonly FloatMailbox cutoff = new(22050f);
    private readonly FloatMailbox interval = new(SteamAudioRenderer.DefaultIntervalSeconds);
    private readonly BeepOnsets onsets = new();
    /// <summary>
    /// Shared with world sound and nav injection, so a tone is only ever mixed on one path.
    /// </summary>
    private readonly NavRoute route;

    private IBeaconOutput? output;
    private SteamAudioRenderer? renderer;
    private Beacon.State state;
    /// <summary>
    /// These are int flags holding 0 or 1, so that `Volatile` and `Interlocked` can work on them
    /// across threads.
    /// </summary>
    private int plannedStop;
    private int unexpectedStopQueued;
    private int failedForSession;
    /// <summary>
    /// Starts at 1, so a new beacon is muted until `SetMuted(false)` is called.
    /// </summary>
    private int mutedRequested = 1;

    internal Beacon(string pluginDirectory, Journal journal, NavRoute route)
    {
        this.pluginDirectory = Path.GetFullPath(pluginDirectory);
        this.journal = journal;
        this.route = route;
    }

    public bool HasFailed => Volatile.Read(in failedForSession) != 0;

    /// <summary>Tone onsets counted by every renderer this beacon has made.</summary>
    internal BeepOnsets Onsets => onsets;

    /// <summary>The running renderer's tone; null while no renderer is published.</summary>
    internal BeaconTone? Tone => Volatile.Read(in renderer)?.Tone;

    /// <summary>The latest listener-local direction; false when the last one published was zero or non-finite.</summary>
    internal bool TryReadDirection(out Vector3 listenerLocal) => direction.TryRead(out listenerLocal);

    public void Start()
    {
        lock (lifecycle)
        {
            // Calling Start while already running does nothing, but after a failure it throws, so
            // one failure keeps the beacon down until the plugin is reloaded.
            if (state == State.Disposed) throw new ObjectDisposedException(nameof(Beacon));
            if (state == State.Running) return;
            if (state == State.Failed) throw new InvalidOperationException("the beacon failed earlier this session and stays stopped");
            if (state is State.Starting or State.Stopping) throw new InvalidOperationException("the beacon is currently " + state.ToString().ToLowerInvariant());

            state = State.Starting;
            // Both flags are cleared so that the new output's first unexpected stop is reported
            // and handled.
            Volatile.Write(ref plannedStop, 0);
            Interlocked.Exchange(ref unexpectedStopQueued, 0);

            try
            {
                var created = new SteamAudioRenderer(
                    Path.Combine(pluginDirectory, PhononFileName),
                    Path.Combine(pluginDirectory, ToneFileName),
                    direction, gain, interval, cutoff, onsets, route);
                // The mute flag is applied before and after publishing. A `SetMuted` call made
                // between the first read and the write would only change `mutedRequested`, since
                // `renderer` was still null, and the second read picks it up.
                created.SetMuted(Volatile.Read(in mutedRequested) != 0);
                Volatile.Write(ref renderer, created);
                created.SetMuted(Volatile.Read(in mutedRequested) != 0);

                output = new WasapiBeaconOutput();
                // The handler is attached before `output.Start`, so a stop that happens while
                // starting is still seen.
                output.UnexpectedStop += OnUnexpectedStop;
                output.Start(created);

                state = State.Running;
                journal.Line(
                    $"[beacon.started] Steam Audio and WASAPI playback thread initialized; 44100 Hz, 1024-sample HRTF frames, {created.ToneSamples} tone samples, WASAPI shared output, " +
                    $"muted={Volatile.Read(in mutedRequested) != 0}");
                journal.Line("[beacon.phonon_path] " + created.PhononPath);
            }
            catch (Exception exception)
            {
                // Any failure, including one inside `output.Start`, marks the session failed,
                // releases whatever was already created and rethrows to the caller.
                state = State.Failed;
                Volatile.Write(ref failedForSession, 1);
                var code = exception is BeaconAudioException audio ? audio.Code : "start.unexpected";
                journal.Line($"[beacon.failure:{code}] {exception.GetType().Name}: {exception.Message}; beacon is stopped for this session");
                ReleaseOwnedObjects();
                throw;
            }
        }
    }

    public void SetDirection(Vector3 listenerLocal)
    {
        direction.Publish(listenerLocal);
    }

    public void SetVolume(float gain) { this.gain.Publish(gain); }
    public void SetCutoff(float hertz) { cutoff.Publish(hertz); }

    public void SetMuted(bool muted)
    {
        Volatile.Write(ref mutedRequested, muted ? 1 : 0);
        Volatile.Read(in renderer)?.SetMuted(muted);
    }

    public void SetInterval(float seconds) { interval.Publish(seconds); }

    public void Stop()
    {
        lock (lifecycle)
        {
            if (state is State.Stopped or State.Disposed) return;
            var priorFailure = state == State.Failed;
            state = State.Stopping;
            // Set before release so that a stop raised while tearing down is not treated as
            // unexpected.
            Volatile.Write(ref plannedStop, 1);
            var released = ReleaseOwnedObjects();
            // A beacon that had already failed stays `Failed`, and so does one whose cleanup
            // threw; otherwise it becomes `Stopped` and can be started again.
            state = priorFailure || !released ? State.Failed : State.Stopped;
            if (state == State.Failed) Volatile.Write(ref failedForSession, 1);
            if (state == State.Stopped) journal.Line("[beacon.stopped] output and Steam Audio released");
        }
    }

    public void Dispose()
    {
        lock (lifecycle)
        {
            if (state == State.Disposed) return;
            Volatile.Write(ref plannedStop, 1);
            state = State.Stopping;
            // The cleanup result is ignored here, and the state ends as `Disposed` either way.
            ReleaseOwnedObjects();
            state = State.Disposed;
        }
    }

    private void OnUnexpectedStop(Exception? exception)
    {
        // Planned stops are ignored, and the compare-exchange lets only the first unexpected stop
        // of a run through.
        if (Volatile.Read(in plannedStop) != 0 || Interlocked.CompareExchange(ref unexpectedStopQueued, 1, 0) != 0) return;

        var code = exception is BeaconAudioException audio ? audio.Code : "output.stopped";
        var detail = exception is null
            ? "the WASAPI playback thread ended without a requested stop"
            : exception.GetType().Name + ": " + exception.Message;
        journal.Line($"[beacon.failure:{code}] {detail}; beacon is stopping");
        // The release runs on the thread pool, so the handler neither waits for the lifecycle lock
        // nor tears down the output from inside the output's own event.
        ThreadPool.QueueUserWorkItem(owner => ((Beacon)owner!).ReleaseAfterUnexpectedStop(), this);
    }

    private void ReleaseAfterUnexpectedStop()
    {
        lock (lifecycle)
        {
            // If a `Stop` or `Dispose` took the lock first, there is nothing left to release.
            if (state is State.Stopped or State.Failed or State.Disposed) return;
            state = State.Stopping;
            Volatile.Write(ref plannedStop, 1);
            ReleaseOwnedObjects();
            state = State.Failed;
            Volatile.Write(ref failedForSession, 1);
            journal.Line("[beacon.failed_closed] output and Steam Audio released; no automatic restart will occur");
        }
    }

    /// <summary>
    /// Runs every teardown step even when an earlier one throws, keeps the first exception, logs it
    /// and returns false. It unsubscribes first so the stop it causes is not reported.
    /// </summary>
    private bool ReleaseOwnedObjects()
    {
        Exception? first = null;

        if (output != null)
        {
            output.UnexpectedStop -= OnUnexpectedStop;
            try { output.Stop(); }
            catch (Exception exception) { first ??= exception; }
            try { output.Dispose(); }
            catch (Exception exception) { first ??= exception; }
            output = null;
        }

        if (renderer != null)
        {
            try { renderer.Dispose(); }
            catch (Exception exception) { first ??= exception; }
            renderer = null;
        }

        if (first != null)
        {
            var code = first is BeaconAudioException audio ? audio.Code : "release.unexpected";
            journal.Line($"[beacon.failure:{code}] cleanup failed: {first.GetType().Name}: {first.Message}");
            return false;
        }

        return true;
    }

    private enum State { Stopped, Starting, Running, Stopping, Failed, Disposed }
}
