/*
 * Turns the game world around the local player into positional sound cues and runs the audio
 * output that plays them. OnUpdate runs on each frame. It rebuilds a fixed set of 25 cue slots and
 * publishes them. The first time any slot holds a cue, it starts the renderer and output on a
 * worker task. The state field is changed atomically. Start, OnUnexpectedStop, Release and Dispose
 * coordinate through it and through the lifecycle lock, which guards swapping the renderer and
 * output in or out. Any failure moves the driver to a failed state that stops further updates and
 * releases the audio objects.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using KindSubKinds = Dalamud.Game.ClientState.Objects.SubKinds;
using ObjectTypes = Dalamud.Game.ClientState.Objects.Types;

namespace XivAccess.World;

internal sealed partial class WorldSoundDriver : IDisposable {
    private const float Range = 40f;
    private static readonly PointSoundCurve PersonCurve = PointSoundCurve.Linear(Range);
    private const float TrackingLevel = 0.5956621f;
    private readonly string pluginDirectory;
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;
    private readonly ITargetManager targets;
    private readonly BeaconDriver control;
    private readonly CollisionQuery collision;
    private readonly Configuration config;
    private readonly NavRoute route;
    /// <summary>
    /// Held while the renderer and output are published or torn down, so Start and Release never
    /// interleave.
    /// </summary>
    private readonly object lifecycle = new();
    /// <summary>
    /// Cleared whenever control or the player is unavailable, so the per-slot entries start empty
    /// on the next valid frame.
    /// </summary>
    private readonly ulong[] owners = new ulong[20];
    /// <summary>
    /// Each distinct refusal text is logged once for the driver's lifetime, so a reason repeated on
    /// every frame does not flood the journal.
    /// </summary>
    private readonly HashSet<string> refusals = new(StringComparer.Ordinal);
    private int lastWallMask; private int wallTransitions;
    private readonly WallSonar sonar = new();
    private WorldCue[] latest = [];
    private WorldSpatialRenderer? renderer;
    private WasapiBeaconOutput? output;
    private Task? starting;
    /// <summary>
    /// Kept as an int so Interlocked and Volatile can act on it across the game thread, the start
    /// task and output callbacks.
    /// </summary>
    private int state; // WorldAudioState
    private bool failureAnnounced;

    internal WorldSoundDriver(string pluginDirectory, Journal log, ScreenReader speech, IObjectTable objects,
        ITargetManager targets, BeaconDriver control, CollisionQuery collision, Configuration config,
        NavRoute route) {
        this.route = route;
        this.pluginDirectory = pluginDirectory;
        this.log = log;
        this.speech = speech;
        this.objects = objects;
        this.targets = targets;
        this.control = control;
        this.collision = collision;
        this.config = config;
    }

    internal WorldSpatialRenderer? Renderer => Volatile.Read(ref renderer);
    internal WorldCue[] LatestCues => Volatile.Read(ref latest);

    internal void OnUpdate() {
        // The spoken failure notice is given at most once, on the first frame that sees the failed
        // state.
        if (Volatile.Read(ref state) == (int)WorldAudioState.Failed && !failureAnnounced) {
            failureAnnounced = true;
            speech.SayImportant(NavigationText.WorldSoundFailed);
        }
        // States at or above Failed stop all cue building.
        if (Volatile.Read(ref state) >= (int)WorldAudioState.Failed) return;
        try {
            var sources = BuildSources();
            Volatile.Write(ref latest, sources);
            Volatile.Read(ref renderer)?.SetSources(sources);
            // A slot whose Id is zero counts as empty. The compare-exchange lets only one frame
            // move Idle to Starting, so at most one start task is launched.
            if (sources.Any(source => source.Id != 0)
                && Interlocked.CompareExchange(ref state, (int)WorldAudioState.Starting, (int)WorldAudioState.Idle)
                    == (int)WorldAudioState.Idle)
                starting = Task.Run(Start);
        } catch (Exception ex) {
            // After an error the published cues and the renderer are emptied first, then the state
            // is set so later frames skip work. Release is queued so this frame does not wait on
            // the lifecycle lock.
            Volatile.Write(ref latest, []);
            Volatile.Read(ref renderer)?.SetSources([]);
            Volatile.Write(ref state, (int)WorldAudioState.Failed);
            log.Line("[world.audio] stopped after " + ex.GetType().Name + ": " + ex.Message);
            ThreadPool.QueueUserWorkItem(_ => Release());
        }
    }

    private WorldCue[] BuildSources() {
        var result = new WorldCue[25];
        var silence = control.Silence();
        if (silence is not null) Refuse("control: " + silence);
        // With control silenced or no local player, all 25 slots stay empty and the wall scan
        // state is reset.
        if (silence is not null || objects.LocalPlayer is not { } player) {
            Array.Clear(owners);
            ClearWallState("player/control unavailable");
            return result;
        }
        var position = player.Position;
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)) {
            ClearWallState("player position invalid");
            return result;
        }
        BuildNpcSources(position, result);
        // With soft-target following on, a soft target takes precedence and the hard target is the
        // fallback.
        var target = config.TrackingFollowSoftTargets ? targets.SoftTarget ?? targets.Target : targets.Target;
        BuildTargetSource(target, position, result);
        BuildWallSources(position, result);
        return result;
    }

    private unsafe void BuildWallSources(Vector3 player, WorldCue[] result) {
        if (!config.WallSonarEnabled) { ClearWallState("disabled"); return; }
        // A NaN or infinite volume becomes 0, which disables the sonar below.
        var volume = float.IsFinite(config.WallSonarVolume) ? Math.Clamp(config.WallSonarVolume, 0f, 1f) : 0f;
        if (volume <= 0f) { ClearWallState("volume zero"); return; }
        var cameras = FFXIVClientStructs.FFXIV.Client.Game.Control.CameraManager.Instance();
        var camera = (nuint)cameras == 0 ? null :
            cameras->GetActiveCamera();
        // Sonar runs only when the active camera is the manager's main camera; any other camera is
        // refused and clears the wall voices.
        if ((nuint)camera == 0 || (nint)camera != (nint)cameras->Camera) {
            ClearWallState("player camera unavailable"); Refuse("sonar: the active camera is not the player's full camera"); return;
        }
        var separation = Vector3.Distance(camera->CameraBase.SceneCamera.Position, player);
        if (!float.IsFinite(separation)) {
            ClearWallState("camera separation invalid"); Refuse("sonar: camera-to-player separation is invalid"); return;
        }
        // The scan reaches 10 units beyond the camera's distance from the player, kept between 10
        // and 30. A separation of 4 gives 14, and a separation of 25 is capped at 30.
        var horizonRange = Math.Clamp(10f + separation, 10f, 30f);
        var horizon = PointSoundCurve.Linear(horizonRange);
        var view = camera->CameraBase.SceneCamera.ViewMatrix;
        // Horizontal forward is the negated third column of the view matrix, projected onto X and
        // Z.
        var forward = new Vector2(-view.M13, -view.M33);
        var scanned = sonar.Scan(player, forward, horizonRange, collision);
        if (!float.IsFinite(forward.X) || !float.IsFinite(forward.Y) || forward.LengthSquared() < 0.0001f)
            return;
        forward = Vector2.Normalize(forward);
        for (var index = 0; index < 4; index++) {
            var hit = sonar.Get(index);
            // Only hits lying ahead of the camera's facing, with a positive dot product, produce a
            // voice. A hit level with or behind the player is skipped.
            if (!hit.Active || Vector2.Dot(new Vector2(hit.Point.X - player.X, hit.Point.Z - player.Z), forward) <= 0f) continue;
            var gain = horizon.DirectGain(hit.Distance);
            if (gain <= 0f) continue;
            // The anchor is lifted to the player's own height.
            var anchor = new Vector3(hit.Point.X, player.Y, hit.Point.Z);
            if (!control.TryDirection(anchor, out var angles, out var height, out var refusal)) {
                Refuse("sonar direction: " + (refusal ?? "no reason")); continue;
            }
            // Wall voices fill slots 20 to 23 with Ids 1 to 4, and each index selects its own wall
            // sound.
            result[20 + index] = new WorldCue((ulong)(index + 1),
                WorldSound.WallSonarHorizonLeft + index, angles, volume,
                BeaconDriver.HeightCutoff(height), 0f, anchor, horizon, directGain: gain,
                distance: hit.Distance);
        }
        if (!scanned) return;
        var mask = 0;
        // Each voiced wall slot sets one bit. For example, voices in slots 20 and 22 give a mask
        // of 5.
        for (var index = 0; index < 4; index++) if (result[20 + index].Id != 0) mask |= 1 << index;
        if (mask != lastWallMask) {
            // The transition counter is shared with ClearWallState, capping developer logging at
            // 100 mask changes in total.
            if (Journal.Developer && wallTransitions++ < 100) {
                log.Debug($"[sonar] voice mask {lastWallMask:X}->{mask:X}; "
                    + $"rays hit={sonar.LastHits} miss={sonar.LastMisses} "
                    + $"refused={sonar.LastRefusals}; range={horizonRange:F1}");
            }
            lastWallMask = mask;
        }
    }

    private void ClearWallState(string reason) {
        sonar.Clear();
        // The sonar is always cleared, but a change is logged only if some wall voice was
        // previously active.
        if (lastWallMask == 0) return;
        if (Journal.Developer && wallTransitions++ < 100) {
            log.Debug($"[sonar] voice mask {lastWallMask:X}->0; {reason}");
        }
        lastWallMask = 0;
    }

    private void Refuse(string reason) {
        if (refusals.Add(reason)) log.Line("[world.audio] " + reason);
    }

    [SuppressMessage("Style", "IDE0004:Remove Unnecessary Cast", Justification = "Exchange elements are nullable under analyzers but not by Dalamud's declared API.")]
    private void Start() {
        WorldSpatialRenderer? newRenderer = null;
        WasapiBeaconOutput? newOutput = null;
        try {
            newRenderer = new(pluginDirectory, route);
            newRenderer.SetSources([]);
            newOutput = new();
            newOutput.UnexpectedStop += OnUnexpectedStop;
            // Construction happens outside the lock. Inside it, the state is checked again because
            // Dispose or a failure may have left Starting in the meantime, in which case nothing
            // is published.
            lock (lifecycle) {
                if (Volatile.Read(ref state) != (int)WorldAudioState.Starting) return;
                Volatile.Write(ref renderer, newRenderer);
                output = newOutput;
                // The renderer is seeded with the most recent cues before playback begins, so the
                // first buffer is not silent.
                newRenderer.SetSources(Volatile.Read(ref latest));
                newOutput.Start(newRenderer);
                // If the state changed during startup, the objects stay published for Release to
                // tear down and the start is not logged.
                if (Interlocked.CompareExchange(ref state, (int)WorldAudioState.Running, (int)WorldAudioState.Starting)
                    != (int)WorldAudioState.Starting)
                    return;
                log.Line($"[world.audio] started; {newRenderer.PersonSamples} samples per person, 25 voices");
            }
        } catch (Exception ex) {
            Volatile.Write(ref state, (int)WorldAudioState.Failed);
            log.Line("[world.audio] failed to start: " + ex.GetType().Name + ": " + ex.Message);
            Release();
        } finally {
            // When the output field does not hold this attempt's output, whether it was never
            // published or already swapped out, the local objects are disposed here.
            if (!ReferenceEquals(output, newOutput)) {
                try { newOutput?.Dispose(); }
                catch (Exception ex) { log.Line("[world.audio] output cleanup failed: " + ex.Message); }
                try { newRenderer?.Dispose(); }
                catch (Exception ex) { log.Line("[world.audio] renderer cleanup failed: " + ex.Message); }
            }
        }
    }

    private void OnUnexpectedStop(Exception? ex) {
        // Exchange makes only the first stop report act; a driver already failed or stopping
        // ignores it.
        if (Interlocked.Exchange(ref state, (int)WorldAudioState.Failed) >= (int)WorldAudioState.Failed) return;
        log.Line("[world.audio] playback stopped: " + (ex?.Message ?? "no exception supplied"));
        // Cleanup is queued so the handler returns without waiting on the lifecycle lock.
        ThreadPool.QueueUserWorkItem(_ => Release());
    }

    private void Release() {
        lock (lifecycle) {
            // The fields are detached first, so readers of Renderer see null while teardown
            // proceeds.
            var currentRenderer = renderer;
            var currentOutput = output;
            Volatile.Write(ref renderer, null);
            output = null;
            Exception? first = null;
            if (currentOutput is not null) {
                // Unsubscribing before Stop keeps a stop raised during shutdown from reaching
                // OnUnexpectedStop.
                currentOutput.UnexpectedStop -= OnUnexpectedStop;
                try { currentOutput.Stop(); }
                catch (Exception ex) { first ??= ex; }
                try { currentOutput.Dispose(); }
                catch (Exception ex) { first ??= ex; }
            }
            try { currentRenderer?.Dispose(); }
            catch (Exception ex) { first ??= ex; }
            if (first is not null) log.Line("[world.audio] cleanup failed: " + first.GetType().Name + ": " + first.Message);
        }
    }

    public void Dispose() {
        // The state is set before waiting so a start still in progress sees it is no longer
        // Starting and backs out. Release then runs even if waiting throws.
        Volatile.Write(ref state, (int)WorldAudioState.Stopping);
        try { starting?.GetAwaiter().GetResult(); }
        finally { Release(); }
    }
}
