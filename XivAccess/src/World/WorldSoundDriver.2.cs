/*
 * Turns game state into a spatial audio feed. Each OnUpdate fills a fixed cue array from
 * BuildNpcSources, BuildTargetSource and the wall sonar, publishes it and passes it to the
 * renderer if one exists. The renderer and output are created lazily on a thread-pool task the
 * first time any cue is live. An integer state changed through Interlocked and Volatile calls
 * guards that work, together with a lock shared by Start and Release. A failure in building,
 * starting or playback moves the state to Failed, which is terminal: cues are cleared, resources
 * are released and the failure is spoken once.
 */
using System.Numerics;
using System.Threading;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.World;

internal sealed partial class WorldSoundDriver : IDisposable
{
    private const float Range = 40f;
    /// <summary>
    /// The checks rely on the order of these values: Failed and Disposing both compare as &gt;=
    /// Failed, and either one stops further work.
    /// </summary>
    private const int Idle = 0;
    private const int Starting = 1;
    private const int Running = 2;
    private const int Failed = 3;
    private const int Disposing = 4;
    private readonly string pluginDirectory;
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;
    private readonly ITargetManager targets;
    private readonly BeaconDriver control;
    private readonly CollisionQuery collision;
    private readonly Configuration config;
    private readonly ulong[] owners = new ulong[20];
    /// <summary>
    /// Reasons already logged by Refuse; with ordinal matching, each exact string is logged once
    /// for the driver's life.
    /// </summary>
    private readonly HashSet<string> refusals = new(StringComparer.Ordinal);
    private readonly WallSonar sonar = new();
    private readonly object lifecycle = new();
    /// <summary>
    /// The last published cue array, written with Volatile so that Start on a worker thread can
    /// seed a new renderer with it.
    /// </summary>
    private WorldCue[] latest = [];
    private WorldSpatialRenderer? renderer;
    private WasapiBeaconOutput? output;
    private Task? starting;
    private int state;
    private int lastWallMask;
    private int wallTransitions;
    private bool failureAnnounced;

    internal WorldSoundDriver(
        string pluginDirectory, Journal log, ScreenReader speech,
        IObjectTable objects, ITargetManager targets, BeaconDriver control,
        CollisionQuery collision, Configuration config)
    {
        this.pluginDirectory = pluginDirectory; this.log = log; this.speech = speech;
        this.objects = objects; this.targets = targets; this.control = control;
        this.collision = collision; this.config = config;
    }

    internal void OnUpdate()
    {
        // The flag makes the failure be spoken only once, on the first update that sees a failure
        // recorded on any thread.
        if (Volatile.Read(ref state) == Failed && !failureAnnounced)
        {
            failureAnnounced = true;
            speech.SayImportant(NavigationText.WorldSoundFailed);
        }
        // Nothing moves state back to Idle, so after a failure or disposal the pipeline is never
        // restarted.
        if (Volatile.Read(ref state) >= Failed) return;

        try
        {
            WorldCue[] snapshot = BuildSources();
            Volatile.Write(ref latest, snapshot);
            Volatile.Read(ref renderer)?.SetSources(snapshot);
            // The pipeline is built only once some cue is live (nonzero Id), and the
            // compare-exchange lets just one update move Idle to Starting.
            if (snapshot.Any(source => source.Id != 0)
                && Interlocked.CompareExchange(ref state, Starting, Idle) == Idle)
            {
                starting = Task.Run(Start);
            }
        }
        catch (Exception failure)
        {
            // Empties the published cues so a running renderer goes silent. Release is queued on
            // the thread pool, so this call never waits on the lifecycle lock.
            Volatile.Write(ref latest, []);
            Volatile.Read(ref renderer)?.SetSources([]);
            Volatile.Write(ref state, Failed);
            log.Line("[world.audio] stopped after " + failure.GetType().Name + ": " + failure.Message);
            ThreadPool.QueueUserWorkItem(_ => Release());
        }
    }

    private WorldCue[] BuildSources()
    {
        // Fixed 25 slots. Entries left at default have Id 0 and count as silent, and the wall pass
        // writes slots 20 to 23.
        WorldCue[] result = new WorldCue[25];
        // A non-null string from Silence is a reason to stay quiet; it is logged once and every
        // slot is left empty.
        string? controlState = control.Silence();
        if (controlState is not null) Refuse("control: " + controlState);
        IPlayerCharacter? player = controlState is null ? objects.LocalPlayer : null;
        if (player is null)
        {
            Array.Clear(owners);
            ClearWallState("player/control unavailable");
            return result;
        }
        Vector3 position = player.Position;
        // A non-finite position also returns empty cues but, unlike the branch above, keeps
        // owners.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y)
            || !float.IsFinite(position.Z))
        {
            ClearWallState("player position invalid");
            return result;
        }

        BuildNpcSources(position, result);
        // When soft targets are followed, the soft target wins and the hard target is the
        // fallback.
        IGameObject? target = config.TrackingFollowSoftTargets
            ? targets.SoftTarget ?? targets.Target
            : targets.Target;
        BuildTargetSource(target, position, result);
        BuildWallSources(position, result);
        return result;
    }

    private unsafe void BuildWallSources(Vector3 player, WorldCue[] result)
    {
        if (!config.WallSonarEnabled)
        {
            ClearWallState("disabled");
            return;
        }
        // A non-finite volume counts as zero; other values are clamped to 0..1, and zero clears
        // the wall voices.
        float volume = float.IsFinite(config.WallSonarVolume)
            ? Math.Clamp(config.WallSonarVolume, 0f, 1f) : 0f;
        if (volume <= 0f)
        {
            ClearWallState("volume zero");
            return;
        }

        CameraManager* manager = CameraManager.Instance();
        Camera* camera = manager is not null ? manager->GetActiveCamera() : null;
        // Only the manager's own Camera is accepted; any other active camera clears the sonar and
        // logs a refusal.
        if (camera is null || camera != manager->Camera)
        {
            ClearWallState("player camera unavailable");
            Refuse("sonar: the active camera is not the player's full camera");
            return;
        }
        float separation = Vector3.Distance(camera->CameraBase.SceneCamera.Position, player);
        if (!float.IsFinite(separation))
        {
            ClearWallState("camera separation invalid");
            Refuse("sonar: camera-to-player separation is invalid");
            return;
        }
        // Range grows with camera distance: a separation of 0 gives 10, 6 units back gives 16, and
        // 25 units back is capped at 30.
        float range = Math.Clamp(10f + separation, 10f, 30f);
        Matrix4x4 view = camera->CameraBase.SceneCamera.ViewMatrix;
        Vector2 forward = new(-view.M13, -view.M33);
        // Scan is called before the forward check because it clears its own hits when forward is
        // invalid; this method then returns without voicing anything.
        bool scanned = sonar.Scan(player, forward, range, collision);
        if (!float.IsFinite(forward.X) || !float.IsFinite(forward.Y) || forward.LengthSquared() < 0.0001f)
            return;
        forward = Vector2.Normalize(forward);

        // This loop runs on every update, including throttled ones, so stored hits are re-aimed
        // from the current position and facing between scans.
        for (int cardinal = 0; cardinal < 4; cardinal++)
        {
            WallSonar.WallHit wall = sonar.Get(cardinal);
            if (!wall.Active) continue;
            Vector2 ahead = new(wall.Point.X - player.X, wall.Point.Z - player.Z);
            // Hits that have fallen behind the current facing since the last scan stay muted until
            // the next one.
            if (Vector2.Dot(ahead, forward) <= 0f) continue;
            Vector3 anchor = wall.Point;
            // Levelling the anchor at the player's height keeps the hit's vertical offset out of
            // the direction and out of the height passed to HeightCutoff.
            anchor.Y = player.Y;
            if (!control.TryDirection(anchor, out Vector3 direction, out float height, out string? reason))
            {
                Refuse("sonar direction: " + (reason ?? "no reason"));
                continue;
            }
            // Ids 1 to 4 stay nonzero, so a wall cue counts as live; the sound is picked by adding
            // the cardinal to Wall0.
            result[20 + cardinal] = new(
                (ulong)(cardinal + 1), WorldSound.Wall0 + cardinal,
                direction, wall.Gain * volume, BeaconDriver.HeightCutoff(height), 0f);
        }

        // Masks are logged only on frames with a fresh scan. Bit n means slot 20+n is live, so 0x5
        // means cardinals 0 and 2.
        if (!scanned) return;
        int mask = 0;
        for (int cardinal = 0; cardinal < 4; cardinal++)
        {
            if (result[20 + cardinal].Id != 0)
                mask |= 1 << cardinal;
        }
        if (mask != lastWallMask)
        {
            // The counter is shared with ClearWallState, which caps sonar transition lines at 100
            // in total.
            if (wallTransitions++ < 100)
            {
                log.Line($"[sonar] voice mask {lastWallMask:X}->{mask:X}; "
                    + $"rays hit={sonar.LastHits} miss={sonar.LastMisses} "
                    + $"refused={sonar.LastRefusals}; range={range:F1}");
            }
            lastWallMask = mask;
        }
    }

    private void ClearWallState(string reason)
    {
        sonar.Clear();
        // Logs only when wall voices were actually on, so repeated clears stay quiet.
        if (lastWallMask == 0) return;
        if (wallTransitions++ < 100) log.Line($"[sonar] voice mask {lastWallMask:X}->0; {reason}");
        lastWallMask = 0;
    }

    private void Refuse(string reason)
    {
        if (refusals.Add(reason)) log.Line("[world.audio] " + reason);
    }

    /// <summary>
    /// Runs on the thread pool and builds the objects outside the lock. Under the lock the state is
    /// checked again, so a Dispose or a failure during construction wins and nothing is published.
    /// </summary>
    private void Start()
    {
        WorldSpatialRenderer? created = null;
        WasapiBeaconOutput? createdOutput = null;
        try
        {
            created = new WorldSpatialRenderer(pluginDirectory);
            created.SetSources([]);
            createdOutput = new WasapiBeaconOutput();
            createdOutput.UnexpectedStop += OnUnexpectedStop;
            lock (lifecycle)
            {
                if (Volatile.Read(ref state) != Starting) return;
                renderer = created;
                output = createdOutput;
                // Seeds the renderer with the latest snapshot so it doesn't stay empty until the
                // next update.
                created.SetSources(Volatile.Read(ref latest));
                createdOutput.Start(created);
                // If an unexpected stop set Failed during output start, this returns without
                // logging. The Release that stop queued does the cleanup once the lock is free.
                if (Interlocked.CompareExchange(ref state, Running, Starting) != Starting) return;
                log.Line("[world.audio] started; "
                    + created.PersonSamples + " samples per person, "
                    + "25 voices");
            }
        }
        catch (Exception failure)
        {
            Volatile.Write(ref state, Failed);
            log.Line("[world.audio] failed to start: " + failure.GetType().Name + ": " + failure.Message);
            Release();
        }
        finally
        {
            // Objects that were created but never stored in the fields, such as after the state
            // check returned early, are disposed here; a published output is left to Release.
            if (!ReferenceEquals(output, createdOutput))
            {
                try { createdOutput?.Dispose(); }
                catch (Exception cleanup) { log.Line("[world.audio] output cleanup failed: " + cleanup.Message); }
                try { created?.Dispose(); }
                catch (Exception cleanup) { log.Line("[world.audio] renderer cleanup failed: " + cleanup.Message); }
            }
        }
    }

    private void OnUnexpectedStop(Exception? exception)
    {
        // The exchange lets only the first stop log and release; a later call sees Failed or
        // Disposing already set and returns.
        if (Interlocked.Exchange(ref state, Failed) >= Failed) return;
        log.Line("[world.audio] playback stopped: " + (exception?.Message ?? "no exception supplied"));
        // Release is queued so that Stop and Dispose are not called from inside the output's own
        // UnexpectedStop callback.
        ThreadPool.QueueUserWorkItem(_ => Release());
    }

    private void Release()
    {
        lock (lifecycle)
        {
            // The fields are taken and nulled under the lock, so Start cannot publish into them
            // mid-release and later reads of renderer see null.
            WorldSpatialRenderer? createdRenderer = renderer;
            WasapiBeaconOutput? createdOutput = output;
            renderer = null;
            output = null;
            // Each step is tried even if an earlier one throws, and only the first exception is
            // logged.
            Exception? cleanupFailure = null;
            if (createdOutput is not null)
            {
                // Unsubscribing first keeps the stop below from re-entering OnUnexpectedStop.
                createdOutput.UnexpectedStop -= OnUnexpectedStop;
                try { createdOutput.Stop(); } catch (Exception failure) { cleanupFailure ??= failure; }
                try { createdOutput.Dispose(); } catch (Exception failure) { cleanupFailure ??= failure; }
            }
            try { createdRenderer?.Dispose(); } catch (Exception failure) { cleanupFailure ??= failure; }
            if (cleanupFailure is not null)
                log.Line("[world.audio] cleanup failed: " + cleanupFailure.GetType().Name + ": " + cleanupFailure.Message);
        }
    }

    public void Dispose()
    {
        // Disposing makes OnUpdate return and makes a pending Start give up at its state check.
        // That start is awaited before the final Release.
        Volatile.Write(ref state, Disposing);
        try { starting?.GetAwaiter().GetResult(); }
        finally { Release(); }
    }
}
