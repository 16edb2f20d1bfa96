namespace XivAccess.World;

using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

// Drives the navigation beacon once per frame. It points the sound at the route guide's aim in the listener's frame and sets
// volume, height filter and pulse interval. It starts the audio device off the game thread and releases it when guidance
// ends. Whenever it cannot sound, it stays quiet and records why.
internal sealed class BeaconDriver
{
    private static readonly ConditionFlag[] CannotMove = [
        ConditionFlag.LoggingOut,
        ConditionFlag.Unconscious,
    ];

    /// <summary>
    /// These codes carry a finished start's result from the startup thread to the game thread.
    /// </summary>
    private const int OutcomeNone = 0;
    private const int OutcomeStarted = 1;
    private const int OutcomeFailed = 2;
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
    /// StartState is stored as an int so Interlocked and Volatile can work on it across the startup
    /// thread and the game thread.
    /// </summary>
    private int lifecycle;
    private int startOutcome;
    private Exception? startException;
    private double startMilliseconds;
    private Task? startTask;
    private readonly RouteGuide guide;
    private bool failed;
    private bool announcedFailure;
    private bool warnedGamepadUnknown;
    private string? lastSilence;
    private long currentTick;
    /// <summary>
    /// -1 means the beacon is not in a silent stretch.
    /// </summary>
    private long silentFromTick = -1;

    public BeaconDriver(
        Journal log,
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

    private enum StartState
    {
        Idle = 0,
        Starting = 1,
        StopRequested = 2,
        Started = 3,
        Failed = 4,
    }

    public TickOutcome LastTick { get; private set; }

    public void OnUpdate(long tick)
    {
        this.currentTick = tick;
        // Start results are drained before the failed check, so a start that failed stops this
        // tick from going further.
        this.DrainStartOutcome();
        this.NoteEngineFailure();
        if (this.failed)
        {
            // Once failed is set, nothing below runs and the beacon is not touched again this
            // session.
            this.LastTick = new TickOutcome(tick, null, "the beacon failed this session");
            return;
        }

        var destination = this.navigation.Current;
        this.WatchHeldPassage();
        if (destination is null || !this.config.BeaconEnabled)
        {
            this.StopIfRunning();
            this.LastTick = new TickOutcome(tick, null, destination is null ? "there is no destination" : "the beacon is switched off");
            return;
        }

        var silence = this.Silence();
        if (silence is not null)
        {
            this.Quiet(silence);
            return;
        }

        // AimFor gives a source only for a tick it accepts; otherwise the beacon stays quiet with the guide's own reason.
        if (this.guide.AimFor(tick) is not { } source)
        {
            // While the guide is preparing or searching for a route, the device is warmed up, so it
            // may already be running when the guide first gives a source.
            if (this.guide.State is GuideState.Preparing or GuideState.Searching)
            {
                this.EnsureStarted();
            }

            this.Quiet(this.guide.AimRefusal);
            return;
        }

        if (!this.TryDirection(source, out var listenerLocal, out var heightDifference, out var directionRefusal))
        {
            this.Quiet(directionRefusal);
            return;
        }

        this.beacon.SetDirection(listenerLocal);
        this.beacon.SetVolume(Math.Clamp(this.config.BeaconVolume, 0f, 1f));
        this.beacon.SetCutoff(HeightCutoff(heightDifference));
        this.beacon.SetInterval(IntervalFor(this.navigation.RateDistance, this.config));
        // Parameters are set every tick even while starting, so the device sounds with current
        // values from its first unmuted tick.
        if (!this.EnsureStarted())
        {
            // Still arming: say nothing and leave the source unsounded, so a quiet tick is not mistaken for a started one.
            this.NoteSilentTick(tick, "the beacon device is still starting");
            return;
        }

        this.ReportSoundDirection(source, listenerLocal, tick);
        this.beacon.SetMuted(false);
        if (this.lastSilence is not null)
        {
            // silentFromTick is -1 when no silent tick was recorded, and then the pause length is
            // left out.
            var pause = this.silentFromTick >= 0 ? $" after {tick - this.silentFromTick} ticks" : string.Empty;
            this.log.Debug($"[beacon] sounding again{pause} ({this.lastSilence} no longer applies)");
            this.lastSilence = null;
        }

        this.silentFromTick = -1;
        this.LastTick = new TickOutcome(tick, source, string.Empty);
    }

    // Developer trace of the game's event and area-change flags while a passage is held, logged only when they change.
    private ((string Label, bool QuestEvent, bool Event, bool BetweenAreas, bool BetweenAreas51) Flags, long Tick) heldWatch;
    private void WatchHeldPassage()
    {
        if (!Journal.Developer || this.navigation.HeldPassage is not { } passage)
        {
            // Resetting means the first change after a new hold is logged without an age, since
            // Tick is 0.
            this.heldWatch = default;
            return;
        }

        var now = (passage.Label,
            this.conditions[ConditionFlag.OccupiedInQuestEvent],
            this.conditions[ConditionFlag.OccupiedInEvent],
            this.conditions[ConditionFlag.BetweenAreas],
            this.conditions[ConditionFlag.BetweenAreas51]);
        if (now == this.heldWatch.Flags)
        {
            return;
        }

        // This age is in milliseconds of wall time, not game ticks.
        var tick = Environment.TickCount64;
        var age = this.heldWatch.Tick == 0 ? string.Empty : $", {tick - this.heldWatch.Tick} ms after the last change";
        this.log.Debug($"[held passage] {now.Label}: quest event {now.Item2}, event {now.Item3}, between areas {now.Item4}/{now.Item5}" + age);
        this.heldWatch = (now, tick);
    }

    // Records a tick on which the beacon deliberately stayed silent, and the tick that silence began.
    private void NoteSilentTick(long tick, string reason)
    {
        // Only the first tick of a silent stretch is kept; OnUpdate resets it to -1 when sound
        // resumes.
        if (this.silentFromTick < 0)
        {
            this.silentFromTick = tick;
        }

        this.LastTick = new TickOutcome(tick, null, reason);
    }

    // Developer trace of what the sound did. It logs when the heard direction swings sixty degrees or more from the last
    // sample, with the world direction's change beside it. It also logs when the direction from player to source reverses
    // between soundings.
    private Vector3? lastSoundSource;
    private Vector3? lastSoundPlayer;
    private long lastSoundTick;
    private bool quietSinceLastSound;
    private (Vector2 Audible, Vector2 Bearing, Vector3 Source, Vector3 Player, long Tick)? lastOrientationSample;

    private void ReportSoundDirection(Vector3 source, Vector3 listenerLocal, long tick)
    {
        // Samples are dropped while the trace is off, so turning it back on never compares against
        // a stale sound.
        if (!Journal.Developer)
        {
            this.lastSoundSource = null;
            this.lastSoundPlayer = null;
            this.lastOrientationSample = null;
            return;
        }

        if (this.objects.LocalPlayer is not { } player)
        {
            return;
        }

        var reference = player.Position;
        // Listener-local front is -z, so flipping z makes straight ahead +y in this 2D heading.
        var audible = new Vector2(listenerLocal.X, -listenerLocal.Z);
        var bearing = new Vector2(source.X - reference.X, source.Z - reference.Z);
        // Near-zero vectors (length under 0.1) are skipped, because normalizing them gives
        // meaningless or non-finite directions.
        if (audible.LengthSquared() > 0.01f && bearing.LengthSquared() > 0.01f)
        {
            audible = Vector2.Normalize(audible);
            bearing = Vector2.Normalize(bearing);
            if (this.lastOrientationSample is { } sample)
            {
                // The clamp keeps rounding from pushing the dot product of unit vectors past ±1,
                // where Acos returns NaN.
                var soundTurn = MathF.Acos(Math.Clamp(Vector2.Dot(sample.Audible, audible), -1f, 1f)) * 180f / MathF.PI;
                if (soundTurn >= 60f)
                {
                    var worldTurn = MathF.Acos(Math.Clamp(Vector2.Dot(sample.Bearing, bearing), -1f, 1f)) * 180f / MathF.PI;
                    this.log.Debug(
                        $"[beacon orientation] sound moved {soundTurn:F0} degrees " +
                        $"around you over {tick - sample.Tick} ticks; world direction changed {worldTurn:F0} degrees; source ({sample.Source.X:F2},{sample.Source.Z:F2}) " +
                        $"to ({source.X:F2},{source.Z:F2}); player ({sample.Player.X:F2},{sample.Player.Z:F2}) to " +
                        $"({reference.X:F2},{reference.Z:F2}); {this.guide.Status}");
                    // The sample is replaced only when a swing is logged. Slow drift therefore
                    // adds up against the last logged orientation until it reaches 60 degrees.
                    this.lastOrientationSample = (audible, bearing, source, reference, tick);
                }
            }
            else
            {
                this.lastOrientationSample = (audible, bearing, source, reference, tick);
            }
        }

        if (this.lastSoundSource is { } previous)
        {
            if (this.lastSoundPlayer is { } before)
            {
                var oldOffset = new Vector2(previous.X - before.X, previous.Z - before.Z);
                var newOffset = new Vector2(source.X - reference.X, source.Z - reference.Z);
                var lengths = oldOffset.Length() * newOffset.Length();
                // This skips zero-length offsets and products that overflowed, where the cosine
                // below would be undefined.
                if (float.IsFinite(lengths) && lengths > 0)
                {
                    var agreement = Math.Clamp(Vector2.Dot(oldOffset, newOffset) / lengths, -1f, 1f);
                    // A negative cosine means the player-to-source direction turned more than 90
                    // degrees between soundings.
                    if (agreement < 0)
                    {
                        var turned = MathF.Acos(agreement) * 180f / MathF.PI;
                        this.log.Debug(
                            $"[beacon direction] {turned:F0}-degree turn over {tick - this.lastSoundTick} " +
                            $"ticks{(this.quietSinceLastSound ? " after quiet" : string.Empty)}; " +
                            $"source {(source == previous ? "unchanged" : "changed")}: " +
                            $"({previous.X:F2},{previous.Z:F2}) to ({source.X:F2},{source.Z:F2}); " +
                            $"player ({before.X:F2},{before.Z:F2}) to " +
                            $"({reference.X:F2},{reference.Z:F2}); {this.guide.Status}");
                    }
                }
            }
        }

        this.lastSoundSource = source;
        this.lastSoundPlayer = reference;
        this.lastSoundTick = tick;
        this.quietSinceLastSound = false;
    }

    // What a tick did: the source it sounded, or the reason it stayed quiet.
    internal readonly record struct TickOutcome(long Tick, Vector3? Source, string QuietReason);

    // The cutoff falls from 22050 Hz toward 1500 Hz once the height difference passes about half a metre. It reaches 1500 Hz
    // about 1.8 metres out.
    internal static float HeightCutoff(float difference)
    {
        var normal = 22050f;
        // Below 0.51 m the weight is 0 and the cutoff is 22050 Hz. At 0.51 + 1.29 ≈ 1.80 m the
        // weight is 1 and the cutoff is 1500 Hz. The fall is geometric: at about 1.16 m (weight
        // 0.5) the cutoff is about sqrt(22050 × 1500) ≈ 5751 Hz.
        var weight = Math.Clamp((MathF.Abs(difference) - 0.51f) / 1.2926666f, 0f, 1f);
        return normal * MathF.Pow(1500f / normal, weight);
    }

    // The pulse interval widens from the fast setting to the slow one with distance. Unusable settings fall back to defaults.
    internal static float IntervalFor(float distance, Configuration config)
    {
        var fast = config.BeaconFastInterval;
        var slow = config.BeaconSlowInterval;
        var far = config.BeaconFarDistance;
        if (!float.IsFinite(fast) || fast <= 0)
        {
            fast = 0.15f;
        }

        if (!float.IsFinite(slow) || slow < fast)
        {
            // Slow is never allowed below fast, so the interval never shrinks as distance grows.
            slow = MathF.Max(fast, 1.5f);
        }

        if (!float.IsFinite(far) || far <= 0)
        {
            far = 200f;
        }

        // Example with the fallbacks (0.15 s, 1.5 s, 200 m): at 100 m the weight is 0.5, giving
        // 0.825 s. Past the far distance the interval stays at slow, and a negative distance gives
        // fast.
        var weight = Math.Clamp(distance / far, 0f, 1f);
        return fast + weight * (slow - fast);
    }

    // The engine faulted and muted itself; say so once, and leave navigation running.
    private void NoteEngineFailure()
    {
        if (this.failed || !this.beacon.HasFailed)
        {
            return;
        }

        this.failed = true;
        // Writing Failed keeps EnsureStarted from starting again and makes Status report the
        // failure.
        Volatile.Write(ref this.lifecycle, (int)StartState.Failed);
        this.beacon.SetMuted(true);
        this.Announce("Xiv Access has lost the navigation beacon. Directions and distances still work.");
    }

    private void Announce(string spoken)
    {
        // Only one failure announcement is spoken per session, whichever failure comes first.
        if (this.announcedFailure)
        {
            return;
        }

        this.announcedFailure = true;
        this.speech.SayImportant(spoken);
    }

    internal string? Silence()
    {
        if (this.objects.LocalPlayer is null)
        {
            return "there is no character in the world";
        }

        // When the gamepad state cannot be read, the beacon keeps sounding; the warning is logged
        // once.
        if (this.imgui.GamepadNavKnown)
        {
            if (this.imgui.GamepadNavOn)
            {
                return "your controller is driving plugins, not the game (L1 plus L3)";
            }
        }
        else if (!this.warnedGamepadUnknown)
        {
            this.warnedGamepadUnknown = true;
            this.log.Line("[beacon] the plugin-window check is unavailable (the ImGui reader stopped), so the beacon may keep sounding while a plugin window is open");
        }

        return this.conditions.Any(CannotMove) ? "the game says you cannot move" : null;
    }

    // The target's world position turned into a listener-local direction: (0,0,-1) is in front, (0,0,1) behind, and x is to the right.
    internal unsafe bool TryDirection(Vector3 source, out Vector3 listenerLocal, out float heightDifference, out string? reason)
    {
        listenerLocal = default;
        heightDifference = 0f;
        reason = null;
        var player = this.objects.LocalPlayer;
        var camera = CameraManager.Instance();
        if (player is null || camera is null)
        {
            reason = "the camera could not be read";
            return false;
        }

        var active = camera->GetActiveCamera();
        if (active is null)
        {
            reason = "the camera could not be read";
            return false;
        }

        // Another camera than the player's own would place the sound from somewhere else, so refuse rather than mislead.
        if (active != camera->Camera)
        {
            reason = "the camera is not yours";
            return false;
        }

        // The view matrix's first three columns are the camera's right, up and backward axes in world space.
        var view = active->CameraBase.SceneCamera.ViewMatrix;
        var right = new Vector3(view.M11, view.M21, view.M31);
        var up = new Vector3(view.M12, view.M22, view.M32);
        // The third column is negated to get forward. The z component below negates it again, so a
        // source dead ahead comes out as (0,0,-1).
        var forward = -new Vector3(view.M13, view.M23, view.M33);
        var delta = source - player.Position;
        heightDifference = delta.Y;
        var lengthSquared = delta.LengthSquared();
        if (!float.IsFinite(lengthSquared))
        {
            reason = "the world position is not a number";
            return false;
        }

        // A squared length of 0.0001 is a distance of 1 cm; anything closer has no usable
        // direction.
        if (lengthSquared <= 0.0001f)
        {
            reason = "you are standing on it";
            return false;
        }

        // Normalizing makes listenerLocal a unit direction, so distance does not leak into it.
        delta /= MathF.Sqrt(lengthSquared);
        listenerLocal = new Vector3(Vector3.Dot(delta, right), Vector3.Dot(delta, up), -Vector3.Dot(delta, forward));
        // A camera matrix holding NaN or zeros would give a direction that cannot be used, so it
        // is refused.
        if (!float.IsFinite(listenerLocal.X) || !float.IsFinite(listenerLocal.Y) || !float.IsFinite(listenerLocal.Z) ||
            listenerLocal.LengthSquared() <= 0f)
        {
            reason = "the camera basis could not be read";
            return false;
        }

        return true;
    }

    private void Quiet(string? reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            // A call without a reason is a fault in the caller, so the reason says so.
            reason = "no reason was given, which is itself a fault worth reporting";
        }

        this.quietSinceLastSound = true;
        // Every path that sets failed has already muted the beacon.
        if (!this.failed)
        {
            this.beacon.SetMuted(true);
        }

        // Only the part up to " is still being worked out" is kept. A reason of the form "X is
        // still being worked out - detail" counts as the same silence while its detail changes, so
        // it is not logged again each tick. The full reason is still logged when it first appears.
        var corrective = reason.IndexOf(" is still being worked out - ", StringComparison.Ordinal);
        var stable = corrective < 0 ? reason : reason[..(corrective + " is still being worked out".Length)];
        this.NoteSilentTick(this.currentTick, stable);
        // A steady silence is logged once; only a change of stable reason logs again.
        if (this.lastSilence == stable)
        {
            return;
        }

        this.lastSilence = stable;
        this.log.Debug($"[beacon] quiet: {reason}");
    }

    private StartState State => (StartState)Volatile.Read(ref this.lifecycle);

    private void DrainStartOutcome()
    {
        // Exchanging back to OutcomeNone means each start result is logged and announced exactly
        // once.
        var outcome = Interlocked.Exchange(ref this.startOutcome, OutcomeNone);
        switch (outcome)
        {
        case OutcomeStarted:
            this.log.Debug($"[beacon] started in {this.startMilliseconds:F1} ms off the game thread");
            break;
        case OutcomeStoppedWhileStarting:
            this.log.Debug(
                $"[beacon] guidance ended during the {this.startMilliseconds:F1} ms start; " +
                "the device was released, and it was muted throughout");
            break;
        case OutcomeFailed:
            this.failed = true;
            var exception = this.startException;
            this.startException = null;
            this.log.Line(
                $"[beacon] will not start after {this.startMilliseconds:F1} ms " +
                $"({exception?.GetType().Name}: {exception?.Message}); navigation stays silent this session");
            this.Announce("Xiv Access could not start the navigation beacon. Directions and distances still work.");
            break;
        default:
            break;
        }
    }

    private void BackgroundStart()
    {
        var timer = Stopwatch.StartNew();
        try
        {
            this.beacon.Start();
            timer.Stop();
            // The timing and any exception are written before the outcome is published by
            // Interlocked.Exchange, so the game thread reads them only after DrainStartOutcome has
            // taken that outcome.
            this.startMilliseconds = timer.Elapsed.TotalMilliseconds;
            // Starting becomes Started only if no stop arrived. If the old value is StopRequested,
            // guidance ended mid-start, so this thread releases the device it just acquired and
            // returns to Idle.
            if (Interlocked.CompareExchange(ref this.lifecycle, (int)StartState.Started, (int)StartState.Starting) ==
                (int)StartState.StopRequested)
            {
                this.beacon.Stop();
                Volatile.Write(ref this.lifecycle, (int)StartState.Idle);
                Interlocked.Exchange(ref this.startOutcome, OutcomeStoppedWhileStarting);
            }
            else
            {
                Interlocked.Exchange(ref this.startOutcome, OutcomeStarted);
            }
        }
        catch (Exception exception)
        {
            timer.Stop();
            this.startMilliseconds = timer.Elapsed.TotalMilliseconds;
            this.startException = exception;
            Volatile.Write(ref this.lifecycle, (int)StartState.Failed);
            Interlocked.Exchange(ref this.startOutcome, OutcomeFailed);
        }
    }

    private bool EnsureStarted()
    {
        switch (this.State)
        {
        case StartState.Started:
            return true;
        case StartState.Starting or StartState.StopRequested or StartState.Failed:
            // A release during Starting makes the completion authoritative: it stops whatever succeeded and returns to
            // Idle.
            return false;
        default:
            // Starting is written before the task launches, so a call on the next tick returns
            // false instead of launching a second start.
            Volatile.Write(ref this.lifecycle, (int)StartState.Starting);
            Interlocked.Exchange(ref this.startOutcome, OutcomeNone);
            // The device comes up muted. It is unmuted only once OnUpdate sees Started and has a
            // direction to give.
            this.beacon.SetMuted(true);
            this.log.Debug("[beacon] acquiring Steam Audio and the output device off the game thread, muted");
            this.startTask = Task.Run(this.BackgroundStart);
            return false;
        }
    }

    // Mutes the beacon and releases the device when guidance stops. A start still in progress is asked to release the
    // device itself when it finishes.
    public void StopIfRunning()
    {
        // Silence and trace state are cleared so the next guidance starts fresh: no stale
        // "sounding again" line and no turn measured across sessions.
        this.lastSilence = null;
        this.silentFromTick = -1;
        this.lastSoundSource = null;
        this.lastSoundPlayer = null;
        this.quietSinceLastSound = false;
        this.lastOrientationSample = null;
        this.beacon.SetMuted(true);
        // The value returned is the state before the call. Only Starting is changed here, to
        // StopRequested. Idle, StopRequested and Failed need nothing released.
        switch (Interlocked.CompareExchange(ref this.lifecycle, (int)StartState.StopRequested, (int)StartState.Starting))
        {
        case (int)StartState.Starting:
            // The startup thread sees the request when it finishes and releases the device itself.
            return;
        case (int)StartState.Started:
            // Idle is written before Stop. If Stop throws, Failed overwrites it and the failed
            // flag keeps the beacon off for the session.
            Volatile.Write(ref this.lifecycle, (int)StartState.Idle);
            var timer = Stopwatch.StartNew();
            try
            {
                this.beacon.Stop();
                timer.Stop();
                this.log.Debug($"[beacon] stopped in {timer.Elapsed.TotalMilliseconds:F1} ms on the game thread");
            }
            catch (Exception exception)
            {
                timer.Stop();
                this.failed = true;
                Volatile.Write(ref this.lifecycle, (int)StartState.Failed);
                this.log.Line($"[beacon] could not be stopped cleanly ({exception.GetType().Name}: {exception.Message})");
            }
            break;
        }
    }

    // Guidance ended for good: release the device and keep the beacon off for the rest of the session.
    public void AbandonBecauseNavigationStopped()
    {
        // Nothing is left to release when already failed and idle or failed.
        if (this.failed && this.State is StartState.Idle or StartState.Failed)
        {
            return;
        }

        this.log.Line("[beacon] navigation stopped, so the beacon is being released");
        this.StopIfRunning();
        // failed is set after the stop, so every later OnUpdate returns at once.
        this.failed = true;
    }

    // OSD summary. One line, no wrapping problem, every token there to say whether the beacon decisions produce sound.
    public string Status()
    {
        if (this.failed)
        {
            return "beacon failed this session";
        }

        if (!this.config.BeaconEnabled)
        {
            return "beacon switched off";
        }

        var state = this.State;
        if (state == StartState.Failed)
        {
            return "beacon failed this session";
        }

        if (state is StartState.Starting or StartState.StopRequested)
        {
            return "beacon starting";
        }

        if (state != StartState.Started)
        {
            return "beacon idle";
        }

        return this.lastSilence is null ? "beacon sounding" : $"beacon quiet ({this.lastSilence})";
    }
}
