using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.World;

/// <summary>
/// Keeps one sound source at the navigation aim, and decides when that
/// source is allowed to be heard. The direction is handed to the beacon in
/// the listener's coordinate system, built from the active camera.
///
/// <para>The beacon lives for as long as a destination exists, and
/// <i>muted</i> stands in for a decision to stop. Everything that has to
/// stay quiet - a plugin window focused, the game saying you cannot move,
/// a character that is gone - mutes it instead of stopping it.</para>
///
/// <para>Leaving guidance is what stops it: <see cref="StopIfRunning"/>
/// releases the device, and <see cref="AbandonBecauseNavigationStopped"/>
/// applies the same release and keeps the beacon from starting again.</para>
///
/// <para>Starting happens once, on a background task, and the device opens
/// <i>muted</i>, so the first tone the user hears is the first tone decided
/// on. The outcome of that start is reported on the game thread by
/// <see cref="OnUpdate"/>.</para>
/// </summary>
internal sealed class BeaconDriver
{
    /// <summary>
    /// Conditions under which the game will not let the character move.
    /// </summary>
    private static readonly ConditionFlag[] CannotMove =
    {
        ConditionFlag.Jumping,
        ConditionFlag.Casting,
        ConditionFlag.InFlight,
        ConditionFlag.Unconscious,
        ConditionFlag.MeleeCombo,
        ConditionFlag.BeingMoved,
        ConditionFlag.TradeOpen,
        ConditionFlag.Occupied33,
        ConditionFlag.Occupied38,
        ConditionFlag.Occupied39,
        ConditionFlag.Sleeping,
    };

    /// <summary>Lifecycle of the beacon's audio device.</summary>
    private enum StartState
    {
        /// <summary>No background work in flight and no device.</summary>
        Idle,
        /// <summary>The background task is starting the beacon.</summary>
        Starting,
        /// <summary>
        /// Guidance ended while <see cref="Starting"/> was current; the background task
        /// stops the beacon once it has started.
        /// </summary>
        StopRequested,
        /// <summary>Started and device open; muted until guidance gives a reason not to be.</summary>
        Started,
        /// <summary>Dead for this session: start or runtime failure.</summary>
        Failed,
    }

    private const int OutcomeNone = 0;
    private const int OutcomeStarted = 1;
    private const int OutcomeFailed = 2;
    /// <summary>
    /// The beacon was started, but guidance ended while
    /// <see cref="StartState.Starting"/> was current.
    /// The background task releases it and reports here; the tick thread
    /// writes the log line later.
    /// </summary>
    private const int OutcomeStoppedWhileStarting = 3;

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;
    private readonly ICondition conditions;
    private readonly Configuration config;
    private readonly NavTarget navigation;
    private readonly ImGuiFocusReader imgui;
    private readonly Beacon beacon;

    /// <summary>
    /// Shared between the tick thread and the background start task;
    /// published with Volatile.Write and read with Volatile.Read. There is
    /// no lock and no tick-thread wait.
    /// </summary>
    private int lifecycle = (int)StartState.Idle;

    /// <summary>
    /// Consumed by Interlocked.Exchange(ref startOutcome, 0) in
    /// <see cref="DrainStartOutcome"/>.
    /// </summary>
    private int startOutcome = OutcomeNone;

    /// <summary>
    /// Published before the outcome word, so anything that reads the word
    /// reads this value too.
    /// </summary>
    private Exception? startException;
    private double startMilliseconds;

    private Task? startTask;

    private readonly RouteGuide guide;
    private bool failed;
    private bool announcedFailure;
    private bool warnedGamepadUnknown;
    private string? lastSilence;

    /// <summary>Last observation used for the beacon-direction diagnostic.</summary>
    private Vector3? lastSoundSource;
    private Vector3? lastSoundPlayer;
    private long lastSoundTick;
    private bool quietSinceLastSound;
    private (Vector2 Audible, Vector2 World, Vector3 Source, Vector3 Player, long Tick)? lastOrientationSample;

    public BeaconDriver(Journal log,
                        ScreenReader speech,
                        IObjectTable objects,
                        ICondition conditions,
                        Configuration config,
                        NavTarget navigation,
                        ImGuiFocusReader imgui,
                        Beacon beacon,
                        RouteGuide guide)
    {
        this.guide = guide;

        this.log = log;
        this.speech = speech;
        this.objects = objects;
        this.conditions = conditions;
        this.config = config;
        this.navigation = navigation;
        this.imgui = imgui;
        this.beacon = beacon;
    }

    public void OnUpdate(long tick)
    {
        // The outcome is drained first, so a failure published by the background task takes effect
        // before this tick touches the beacon.
        DrainStartOutcome();
        NoteEngineFailure();

        if (failed)
        {
            return;
        }

        var destination = navigation.Current;
        if (destination is null || !config.BeaconEnabled)
        {
            StopIfRunning();
            return;
        }

        // Silence is not destruction. The source's five setters are the only
        // way to move or restyle the tone, so leaving it running is how the
        // aim keeps contact across a camera turn, and Muted is the single
        // thing that decides what the user hears while it is.
        var silence = Silence();
        if (silence is not null)
        {
            Quiet(silence);
            return;
        }

        // Exactly one source. When the guide has no aim it names the reason,
        // and the beacon is started meanwhile if the guide is still working
        // one out. Nothing below gets an invented direction instead.
        if (guide.AimFor(tick) is not { } source)
        {
            // An aim that is still being resolved or built is expected to arrive, so the device is
            // opened now, muted, and the start delay is hidden.
            if (guide.State is GuideState.Resolving or GuideState.Building)
            {
                EnsureStarted();
            }
            Quiet(guide.AimRefusal);
            return;
        }

        // Height difference comes from this call. When it fails, the reason is a user-facing
        // phrase that also goes into the quiet log.
        if (!TryDirection(source, out var listenerLocal, out var heightDifference, out var off))
        {
            Quiet(off);
            return;
        }

        beacon.SetDirection(listenerLocal);
        // Configured volume is clamped to 0..1, so an edited config cannot push the device past
        // full scale.
        beacon.SetVolume(Math.Clamp(config.BeaconVolume, 0f, 1f));
        beacon.SetCutoff(HeightCutoff(heightDifference));
        beacon.SetInterval(IntervalFor(destination.Distance));

        // Starting happens muted and off the game thread, so until the
        // background task has published Started this frame stays silent and
        // the start is checked again on a later one.
        if (!EnsureStarted())
        {
            return;
        }

        // This is reported only once the beacon is started and about to sound, so the diagnostic
        // compares tones the user actually hears.
        ReportSoundDirection(source, listenerLocal, tick);

        beacon.SetMuted(false);
        if (lastSilence is not null)
        {
            log.Line($"[beacon] sounding again ({lastSilence} no longer applies)");
            lastSilence = null;
        }
    }

    private void ReportSoundDirection(Vector3 source, Vector3 listenerLocal, long tick)
    {
        var player = objects.LocalPlayer;
        if (player is null)
        {
            return;
        }

        var playerPosition = player.Position;
        // This maps listener space (+x right, -z ahead) to a flat vector with +y ahead. The world
        // vector uses X and Z, so the two can be compared for turn angles.
        var audible = new Vector2(listenerLocal.X, -listenerLocal.Z);
        var world = new Vector2(source.X - playerPosition.X, source.Z - playerPosition.Z);
        // Vectors of length 0.1 or less are skipped: normalizing a near-zero vector gives
        // meaningless or NaN directions.
        if (audible.LengthSquared() > 0.01F && world.LengthSquared() > 0.01F)
        {
            audible = Vector2.Normalize(audible);
            world = Vector2.Normalize(world);
            if (lastOrientationSample is { } older)
            {
                float soundTurn = MathF.Acos(Math.Clamp(
                    Vector2.Dot(older.Audible, audible), -1F, 1F)) * 180F / MathF.PI;
                // The stored sample moves forward only after a turn of 60 degrees or more, so each
                // line covers the whole swing from the last logged orientation.
                if (soundTurn >= 60F)
                {
                    float worldTurn = MathF.Acos(Math.Clamp(
                        Vector2.Dot(older.World, world), -1F, 1F)) * 180F / MathF.PI;
                    log.Line($"[beacon orientation] sound moved {soundTurn:F0} degrees " +
                             $"around you over {tick - older.Tick} ticks; world direction changed {worldTurn:F0} degrees; source " +
                             $"({older.Source.X:F2},{older.Source.Z:F2}) to ({source.X:F2},{source.Z:F2}); player " +
                             $"({older.Player.X:F2},{older.Player.Z:F2}) to " +
                             $"({playerPosition.X:F2},{playerPosition.Z:F2}); {guide.Status}");
                    lastOrientationSample = (audible, world, source, playerPosition, tick);
                }
            }
            else
            {
                lastOrientationSample = (audible, world, source, playerPosition, tick);
            }
        }

        if (lastSoundSource is { } oldSource && lastSoundPlayer is { } oldPlayer)
        {
            var oldWorld = new Vector2(oldSource.X - oldPlayer.X, oldSource.Z - oldPlayer.Z);
            var newWorld = new Vector2(source.X - playerPosition.X, source.Z - playerPosition.Z);
            // The product is zero or non-finite when either offset is empty or overflows. Skipping
            // those keeps the division and Acos defined.
            float denominator = oldWorld.Length() * newWorld.Length();
            if (float.IsFinite(denominator) && denominator > 0)
            {
                float cosine = Math.Clamp(Vector2.Dot(oldWorld, newWorld) / denominator, -1F, 1F);
                // A negative cosine means the flat direction to the source turned more than 90
                // degrees between two sounding ticks. For example, a cosine of -0.5 logs a
                // 120-degree turn.
                if (cosine < 0)
                {
                    float turn = MathF.Acos(cosine) * 180F / MathF.PI;
                    log.Line(
                        $"[beacon direction] {turn:F0}-degree turn over {tick - lastSoundTick} " +
                        $"ticks{(quietSinceLastSound ? " after quiet" : string.Empty)}; " +
                        $"source {(source == oldSource ? "unchanged" : "changed")}: " +
                        $"({oldSource.X:F2},{oldSource.Z:F2}) to ({source.X:F2},{source.Z:F2}); " +
                        $"player ({oldPlayer.X:F2},{oldPlayer.Z:F2}) to " +
                        $"({playerPosition.X:F2},{playerPosition.Z:F2}); {guide.Status}");
                }
            }
        }

        lastSoundSource = source;
        lastSoundPlayer = playerPosition;
        lastSoundTick = tick;
        // Quiet sets this flag again, so the next direction line can say whether silence came
        // between the two sounds.
        quietSinceLastSound = false;
    }

    /// <summary>
    /// The low-pass cutoff for a height difference: full bandwidth
    /// (22,050 Hz) up to about half a yalm, then falling geometrically to
    /// 1,500 Hz at about 1.8 yalms or more.
    /// </summary>
    internal static float HeightCutoff(float difference)
    {
        const float low = 1500;
        const float high = 22050;
        // This is distance above 0.51 as a fraction of the 1.29-yalm falloff band. For example, a
        // difference of 1.16 gives raw 0.5 and a cutoff of 22050 × (1500/22050)^0.5 ≈ 5,751 Hz.
        // Sign is ignored, so above and below muffle alike.
        float raw = Math.Clamp((MathF.Abs(difference) - 0.51F) / 1.2926666F, 0, 1);
        return high * MathF.Pow(low / high, raw);
    }

    /// <summary>
    /// Pulse spacing: linear from the fast interval at the destination to
    /// the slow one at the far distance and beyond.
    /// </summary>
    private float IntervalFor(float distance)
    {
        float fast = config.BeaconFastInterval;
        float slow = config.BeaconSlowInterval;
        float far = config.BeaconFarDistance;

        // Unusable configured values fall back to defaults; a zero far
        // distance would divide by zero below.
        if (!float.IsFinite(fast) || fast <= 0)
        {
            fast = 0.15F;
        }
        if (!float.IsFinite(slow) || slow < fast)
        {
            // A slow interval below the fast one would reverse the pacing. It is raised to at
            // least 1.5 seconds, or to the fast value if that is larger.
            slow = MathF.Max(fast, 1.5F);
        }
        if (!float.IsFinite(far) || far <= 0)
        {
            far = 200;
        }

        // A negative distance clamps to the fast interval. For example, with the defaults 0.15,
        // 1.5 and 200, a distance of 100 gives 0.15 + 0.5 × 1.35 = 0.825.
        float ratio = Math.Clamp(distance / far, 0, 1);
        return fast + ratio * (slow - fast);
    }

    /// <summary>
    /// Notices an engine failure once, marks the beacon failed for the
    /// session, mutes it and tells the user.
    /// </summary>
    private void NoteEngineFailure()
    {
        if (failed || !beacon.HasFailed)
        {
            return;
        }

        failed = true;
        // Failed is published so that EnsureStarted and Status treat the beacon as dead even if a
        // start is later drained.
        System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Failed);
        beacon.SetMuted(true);
        Announce("Xiv Access has lost the navigation beacon. Directions and distances still work.");
    }

    /// <summary>
    /// The start failure and the engine failure share one flag, so the user
    /// hears whichever is noticed first, once.
    /// </summary>
    private void Announce(string spoken)
    {
        if (announcedFailure)
        {
            return;
        }

        announcedFailure = true;
        speech.SayImportant(spoken);
    }

    /// <summary>
    /// Why the beacon must be quiet right now, or null if it may sound.
    /// </summary>
    internal string? Silence()
    {
        if (objects.LocalPlayer is null)
        {
            return "there is no character in the world";
        }
        // When the reader cannot tell, the beacon is allowed to sound rather than be silenced for
        // good. The gap is logged once per driver.
        if (imgui.GamepadNavKnown)
        {
            if (imgui.GamepadNavOn)
            {
                return "your controller is driving plugins, not the game (L1 plus L3)";
            }
        }
        else if (!warnedGamepadUnknown)
        {
            warnedGamepadUnknown = true;
            log.Line("[beacon] the plugin-window check is unavailable (the ImGui reader stopped), so the beacon may keep sounding while a plugin window is open");
        }
        if (conditions.Any(CannotMove))
        {
            return "the game says you cannot move";
        }
        return null;
    }

    /// <summary>
    /// The direction to the source relative to the active gameplay camera,
    /// and the height difference between the source and the player.
    /// </summary>
    internal unsafe bool TryDirection(Vector3 source, out Vector3 listenerLocal, out float heightDifference, out string? reason)
    {
        listenerLocal = default;
        heightDifference = 0;
        reason = null;

        var player = objects.LocalPlayer;
        var manager = CameraManager.Instance();
        if (player is null || manager == null)
        {
            reason = "the camera could not be read";
            return false;
        }
        var camera = manager->GetActiveCamera();
        if (camera == null)
        {
            reason = "the camera could not be read";
            return false;
        }
        // A camera other than the gameplay camera, such as a cutscene camera, would point the tone
        // along someone else's view, so the beacon is muted instead.
        if (camera != manager->Camera)
        {
            reason = "the camera is not yours";
            return false;
        }

        // row-primary: columns are right, up and back
        Matrix4x4 view = camera->CameraBase.SceneCamera.ViewMatrix;
        var right = new Vector3(view.M11, view.M21, view.M31);
        var up = new Vector3(view.M12, view.M22, view.M32);
        var forward = -new Vector3(view.M13, view.M23, view.M33);
        var toSource = source - player.Position;
        heightDifference = toSource.Y;

        float lengthSquared = toSource.LengthSquared();
        if (!float.IsFinite(lengthSquared))
        {
            reason = "the world position is not a number";
            return false;
        }
        // Within 0.01 yalm of the source, normalizing would amplify noise into random directions.
        if (lengthSquared <= 1e-4F)
        {
            reason = "you are standing on it";
            return false;
        }
        toSource /= MathF.Sqrt(lengthSquared);

        // Listener coordinates: +x is right, +y is up and -z is ahead.
        listenerLocal = new Vector3(Vector3.Dot(toSource, right),
                                    Vector3.Dot(toSource, up),
                                    -Vector3.Dot(toSource, forward));
        // A degenerate or NaN view matrix would hand the audio engine an unusable direction.
        if (!float.IsFinite(listenerLocal.X) ||
            !float.IsFinite(listenerLocal.Y) ||
            !float.IsFinite(listenerLocal.Z) ||
            listenerLocal.LengthSquared() <= 0)
        {
            reason = "the camera basis could not be read";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Mutes the beacon without stopping it, and logs each new reason once.
    /// </summary>
    private void Quiet(string reason)
    {
        // A null reason here comes from the guide's AimRefusal. It is logged in place of a reason
        // rather than thrown.
        reason ??= "no reason was given, which is itself a fault worth reporting";

        quietSinceLastSound = true;
        // After a failure the device may be unusable, so mute calls stop.
        if (!failed)
        {
            beacon.SetMuted(true);
        }

        // Reasons that carry a changing account after " is still being
        // worked out - " are compared only up to that point, so the log gets
        // one line per reason rather than one per tick.
        var clock = reason.IndexOf(" is still being worked out - ", StringComparison.Ordinal);
        // For example, "route is still being worked out - 3 of 9" and "... - 4 of 9" share the key
        // "route is still being worked out".
        var key = clock < 0 ? reason : reason[..(clock + " is still being worked out".Length)];
        if (lastSilence == key)
        {
            return;
        }
        lastSilence = key;
        log.Line($"[beacon] quiet: {reason}");
    }

    // ----------------------------------------------------------- Start state

    private StartState State => (StartState)System.Threading.Volatile.Read(in lifecycle);

    /// <summary>
    /// The one place the background start's outcome is reported, on the
    /// game thread.
    /// </summary>
    private void DrainStartOutcome()
    {
        // The exchange consumes each outcome at most once, even when the background task publishes
        // it between two ticks.
        var outcome = Interlocked.Exchange(ref startOutcome, OutcomeNone);
        if (outcome == OutcomeNone)
        {
            return;
        }

        switch (outcome)
        {
            case OutcomeStarted:
                log.Line($"[beacon] started in {startMilliseconds:F1} ms off the game thread");
                break;

            case OutcomeStoppedWhileStarting:
                // Guidance ended while the background task was still
                // starting the beacon; the task released it.
                log.Line($"[beacon] guidance ended during the {startMilliseconds:F1} ms start; " +
                         "the device was released, and it was muted throughout");
                break;

            case OutcomeFailed:
            {
                // Setting the failed flag here, on the game thread, is what makes OnUpdate stop
                // for the rest of the session.
                failed = true;
                var ex = startException;
                startException = null;
                log.Line($"[beacon] will not start after {startMilliseconds:F1} ms " +
                         $"({ex?.GetType().Name}: {ex?.Message}); navigation stays silent this session");
                Announce("Xiv Access could not start the navigation beacon. Directions and distances still work.");
                break;
            }
        }
    }

    /// <summary>
    /// Starts the beacon off the game thread and publishes the outcome for
    /// <see cref="DrainStartOutcome"/>. A stop requested meanwhile releases
    /// the device here.
    /// </summary>
    private void BackgroundStart()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            beacon.Start();
            sw.Stop();
            startMilliseconds = sw.Elapsed.TotalMilliseconds;
            // Only Starting becomes Started. If StopIfRunning has already swapped in
            // StopRequested, the exchange fails and returns StopRequested, so this task owns the
            // release. The tick thread does not wait for it.
            if (Interlocked.CompareExchange(
                    ref lifecycle,
                    (int)StartState.Started,
                    (int)StartState.Starting) == (int)StartState.StopRequested)
            {
                // Guidance ended mid-start. The device is open, so it is
                // released here rather than left running. Muted throughout,
                // like every source with nothing to say.
                beacon.Stop();
                // Idle is written before the outcome, so by the time the tick thread drains
                // OutcomeStoppedWhileStarting, a later EnsureStarted can begin a fresh start.
                System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Idle);
                Interlocked.Exchange(ref startOutcome, OutcomeStoppedWhileStarting);
            }
            else
            {
                Interlocked.Exchange(ref startOutcome, OutcomeStarted);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            startMilliseconds = sw.Elapsed.TotalMilliseconds;
            // The exception and the elapsed time are stored before the outcome word is exchanged.
            // A drain that sees OutcomeFailed therefore also sees these values.
            startException = ex;
            // Failed is written before the outcome, so EnsureStarted answers false even on ticks
            // before DrainStartOutcome sets the failed flag.
            System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Failed);
            Interlocked.Exchange(ref startOutcome, OutcomeFailed);
        }
    }

    /// <summary>
    /// True once the beacon is started. From idle it starts the beacon in
    /// the background, muted, and answers false; a pending start, a
    /// requested stop or a failure also answer false.
    /// </summary>
    private bool EnsureStarted()
    {
        switch (State)
        {
            case StartState.Started:
                return true;

            case StartState.Starting:
            case StartState.StopRequested:
                // Failed is final for the session.
            case StartState.Failed:
                return false;

            default:
                // Starting is published before the task is queued, so StopIfRunning can turn it
                // into StopRequested at any point in the start.
                System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Starting);
                // Cleared so an outcome left over from an earlier cycle can
                // never be consumed as this one's.
                Interlocked.Exchange(ref startOutcome, OutcomeNone);
                // The device opens muted.
                beacon.SetMuted(true);
                log.Line("[beacon] acquiring Steam Audio and the output device off the game thread, muted");
                startTask = Task.Run(BackgroundStart);
                return false;
        }
    }

    /// <summary>
    /// Ends the beacon for this destination: clears the direction
    /// diagnostics, mutes, and stops the device if it is started. A start
    /// still in flight is asked to release the device itself. Muting first
    /// means nothing here can put a tone back on the device.
    /// </summary>
    public void StopIfRunning()
    {
        lastSilence = null;
        lastSoundSource = null;
        lastSoundPlayer = null;
        quietSinceLastSound = false;
        lastOrientationSample = null;
        // Muting comes first, so no tone can play in the gap before the device stops or the
        // in-flight start sees StopRequested.
        beacon.SetMuted(true);

        // A start still in flight must not hand back a started beacon for a
        // session that has ended. The background task reads this flag,
        // releases whatever it started, and reports the outcome, so there is
        // nothing for this thread to wait for.
        switch (Interlocked.CompareExchange(
                ref lifecycle, (int)StartState.StopRequested, (int)StartState.Starting))
        {
            case (int)StartState.Starting:
                // The start is still in flight, so the background task owns the device and will
                // stop it. Returning here keeps this thread from stopping a device that has not
                // finished opening.
                return;

            case (int)StartState.Started:
            {
                // Idle is published before the device is stopped, so no tick treats the beacon as
                // started while it is closing.
                System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Idle);

                // The device closes, silently, on the game thread.
                var sw = Stopwatch.StartNew();
                try
                {
                    beacon.Stop();
                    sw.Stop();
                    log.Line($"[beacon] stopped in {sw.Elapsed.TotalMilliseconds:F1} ms on the game thread");
                }
                catch (Exception heldBack)
                {
                    sw.Stop();
                    // A device that will not stop cleanly ends the beacon for the session. Unlike
                    // a start or engine failure, it is logged but not announced.
                    failed = true;
                    System.Threading.Volatile.Write(ref lifecycle, (int)StartState.Failed);
                    log.Line($"[beacon] could not be stopped cleanly ({heldBack.GetType().Name}: {heldBack.Message})");
                }
                return;
            }

            default:
                // Idle, StopRequested and Failed need nothing more. A stop already requested is
                // still owned by the background task.
                return;
        }
    }

    /// <summary>
    /// Teardown-only terminal state: releases the beacon and marks it failed,
    /// so nothing starts it again.
    /// </summary>
    public void AbandonBecauseNavigationStopped()
    {
        // The state is read twice. Once failed is set, only a start still in flight can change it,
        // and that leaves it Idle or Failed. Repeated teardown calls therefore return quietly.
        if (failed && (State == StartState.Idle || State == StartState.Failed))
        {
            return;
        }

        log.Line("[beacon] navigation stopped, so the beacon is being released");
        StopIfRunning();
        // This is set after StopIfRunning so that the stop runs in full. From then on OnUpdate
        // returns early, and nothing starts the beacon again.
        failed = true;
    }

    /// <summary>
    /// A short description of the beacon's state.
    /// </summary>
    public string Status()
    {
        if (failed)
        {
            return "beacon failed this session";
        }
        if (!config.BeaconEnabled)
        {
            return "beacon switched off";
        }

        var state = State;
        if (state == StartState.Failed)
        {
            return "beacon failed this session";
        }
        if (state == StartState.Starting || state == StartState.StopRequested)
        {
            return "beacon starting";
        }
        if (state != StartState.Started)
        {
            return "beacon idle";
        }

        return lastSilence is null
            ? "beacon sounding"
            : $"beacon quiet ({lastSilence})";
    }
}
