using System.Diagnostics;
using System.Numerics;
using XivAccess.Diagnostics;
using XivAccess.World;

namespace XivAccess.Audio;

/// <summary>
///     Owns the thread that makes the mod's sounds come out of the game's own mixed audio: keeps
///     the rings of <see cref="GameSound" />'s native side full, and decides — by whether
///     the game's audio delivers its blocks, and by nothing else — whether they do so.
/// </summary>
internal sealed class NavInjection : IDisposable
{
    /// <summary>The mod's sounds are offered to the game as this many voices: the beacon, then the pool's.</summary>
    internal const int Voices = 26;

    /// <summary>One generator frame, frames per block: the unit work is measured in everywhere else too.</summary>
    private const int GeneratorFrame = 1024;

    /// <summary>The feeder keeps every voice's ring filled to at least this many samples.</summary>
    private const uint LowWaterSamples = 2880;

    /// <summary>How often the feeder looks at the rings, in milliseconds.</summary>
    private const int FeedIntervalMilliseconds = 4;

    /// <summary>How many generator snapshots each voice keeps, to read back what the game consumed.</summary>
    private const int Snapshots = 8;

    /// <summary>
    ///     Deliverable blocks, in a row, that move the sounds over to the game's audio. Each time
    ///     the streak has to be rebuilt the requirement doubles, up to
    ///     <see cref="MaxNativeAfterBlocks" />, so a game that moves the mod's blocks in a cycle it
    ///     has not shown yet cannot keep the sounds flickering between its own streams and its
    ///     processing. A session that survives a minute resets it, so a rising route does not stay
    ///     harder.
    /// </summary>
    private const ulong NativeAfterBlocks = 38;

    /// <summary>
    /// With doubling from 38, the required streak runs 38, 76, 152, 304, 608, 1216, 2432, 4864; the
    /// next doubling (9728) is clamped to this.
    /// </summary>
    private const ulong MaxNativeAfterBlocks = 5625UL;
    private const long StableMilliseconds = 60000;

    /// <summary>
    ///     That many blocks the game's mixer read but could not be handed, in a row, hand the sounds
    ///     back to their own streams: about 21 ms, which no working consumer of a mixed block misses
    ///     four times running, while a game that stops mixing will not catch that either.
    /// </summary>
    private const ulong OwnAfterFailedBlocks = 4;

    /// <summary>This long without a new block while the route says "native", and the listener is named as mixing silence.</summary>
    private const long StallMilliseconds = 100;

    /// <summary>Long the game is given to roll the sounds back before the route flips again; after it, the game is hanging and the sounds come back without it.</summary>
    private const long HandbackTimeoutMilliseconds = 200;

    /// <summary>A gap between feeder wake-ups longer than this is counted as a late wake-up.</summary>
    private const long LateWakeMilliseconds = 20;

    private readonly GameSound gameSound;
    private readonly NavRoute route;
    private readonly Beacon beacon;
    private readonly WorldSoundDriver world;
    private readonly Journal log;

    /// <summary>
    /// 0 means no beacon is published; the feeder only feeds the beacon whose instance matches
    /// this.
    /// </summary>
    private long publishedBeacon;

    private Thread? feeder;
    private volatile bool stopping;
    /// <summary>
    /// Set only by the feeder's catch and cleared by the main thread, which turns it into a Fail.
    /// </summary>
    private string? feederFault;

    // What the rolling-back and give-up handling touches from the main thread, where the feeder is
    // the one that fills them — the calls themselves arrive from the plugin's update point.
    private int handback;
    /// <summary>
    /// Handback runs None → Requested (main thread) → Done (feeder) → None (main thread);
    /// HandBackNow can cut it back to None at any step.
    /// </summary>
    private const int HandbackNone = 0;
    private const int HandbackRequested = 1;
    private const int HandbackDone = 2;
    private string handbackReason = string.Empty;
    private long handbackAt;
    private bool broken;

    /// <summary>The streak length a new (or restarted) attempt has to reach.</summary>
    private ulong requiredStreak = NativeAfterBlocks;

    private bool flushPending;
    private long nativeSince;
    private ulong lastSerial;
    private long lastSerialAt;
    private bool stalled;
    private long nextReport;

    // The timing reported with the route line: how long any one wake-up was ever late, and how many
    // wake-ups were late, read at a one-second rhythm so a late second does not hide.
    private long longestWake;
    private long lateWakes;
    private long reportedLateWakes;
    private TimeSpan reportedPause;
    private int reportedGen2;

    /// <summary>The generator frame each voice is last known to have started playing, by slot (0 beacon, then the pool).</summary>
    private readonly ulong[] publishedSlots = new ulong[Voices - 1];

    /// <summary>The cue each voice's last known sound is, by its slot.</summary>
    private readonly WorldCue[] publishedCues = new WorldCue[Voices - 1];

    internal NavInjection(GameSound gameSound, NavRoute route, Beacon beacon, WorldSoundDriver world, Journal log)
    {
        this.gameSound = gameSound;
        this.route = route;
        this.beacon = beacon;
        this.world = world;
        this.log = log;
    }

    /// <summary>Called from the plugin's own update point, on the game's main thread.</summary>
    internal void OnUpdate()
    {
        var now = Environment.TickCount64;

        // The fault is turned into a Fail here because Fail, the route log and the disarm all
        // belong to the main thread.
        var fault = Volatile.Read(ref feederFault);
        if (fault != null)
        {
            Volatile.Write(ref feederFault, null);
            Fail($"the feeder failed: {fault}");
        }

        // Once broken or disarmed, no feeder is started and nothing is published or routed; only a
        // native route still standing is handed back.
        if (broken || !this.gameSound.NavArmed)
        {
            if (this.route.Native)
            {
                HandBackNow("the native side is no longer armed");
            }

            return;
        }

        if (this.feeder == null)
        {
            // The garbage-collection baselines are taken before the feeder starts, so the first
            // report counts from its start and not from process start.
            this.reportedPause = GC.GetTotalPauseDuration();
            this.reportedGen2 = GC.CollectionCount(2);

            // Above normal, like the engine's own mixing thread: a sleep on 4 ms is woken at the
            // next tick boundary, and on a loaded machine the next boundary can be a whole tick
            // away unless something asks for a finer one.
            this.feeder = new Thread(this.Feed)
            {
                IsBackground = true,
                Name = "XivAccess nav feeder",
                Priority = ThreadPriority.AboveNormal,
            };
            this.feeder.Start();
        }

        // Publish runs before Route so the route decision and the feeder see this update's cues.
        this.Publish();
        this.Route(now);

        if (now >= this.nextReport)
        {
            // One report a second; FeederTiming's deltas are per report, so this interval is what
            // they cover.
            this.nextReport = now + 1000;
            this.gameSound.ReportNav(this.route.Native, this.stalled, this.FeederTiming);
        }
    }

    /// <summary>Called from the plugin's dispose, before the rest of it is taken apart.</summary>
    internal void Stop(string why)
    {
        this.Fail(why);
    }

    public void Dispose()
    {
        // The route is dropped before the stop flag, so the feeder stops filling rings at once
        // even if it takes a while to notice the flag.
        this.route.Set(false);
        this.stopping = true;
        var feeder = this.feeder;
        // A feeder still running after 2 s may still touch the native context, so it is left
        // allocated instead of being freed under it.
        if (feeder != null && !feeder.Join(2000))
        {
            this.log.Line("[navsound] the feeder thread did not stop within 2 s at unload; the native context is left allocated");
            this.gameSound.NavLeakContext();
        }

        this.feeder = null;
    }

    /// <summary>The wake-up timing of the feeder thread, read and cleared by the one-second report.</summary>
    private string FeederTiming()
    {
        // The maximum is reset by each report, while the late count is cumulative and reported as
        // the difference from the last report.
        var longest = Interlocked.Exchange(ref longestWake, 0);
        var late = Interlocked.Read(ref lateWakes);
        var pause = GC.GetTotalPauseDuration();
        var gen2 = GC.CollectionCount(2);
        // Stopwatch ticks to milliseconds: with a frequency of 10,000,000, a gap of 250,000 ticks
        // reads 25.0 ms.
        var line = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"feeder: longest wake-up gap {longest * 1000.0 / Stopwatch.Frequency:F1} ms, later than {LateWakeMilliseconds} ms {late - this.reportedLateWakes}; " +
            $"garbage-collection pauses {(pause - this.reportedPause).TotalMilliseconds:F1} ms, " +
            $"full collections {gen2 - this.reportedGen2}");
        this.reportedLateWakes = late;
        this.reportedPause = pause;
        this.reportedGen2 = gen2;
        return line;
    }

    /// <summary>
    ///     Gives up for good: the mod's sounds come back on their own streams and stay there, and
    ///     the listener is named as not receiving the mod's sounds — never as silent on the game's
    ///     sound.
    /// </summary>
    private void Fail(string why)
    {
        // Fail runs at most once a session; later calls neither log nor disarm again.
        if (this.broken)
        {
            return;
        }

        this.broken = true;
        this.log.Line($"[navsound] the mod's sounds stay on their own streams for this session: {why}");
        // The route is handed back before the native side is disarmed.
        this.HandBackNow(why);
        this.gameSound.NavDisarm(why);
    }

    /// <summary>
    ///     Publishes the listener's latest geometry to the generator: replaces the beacon's
    ///     direction when the game learnt one, clears it when it did not, and does the same for
    ///     every pool voice.
    /// </summary>
    private void Publish()
    {
        var native = this.route.Native;

        var tone = this.beacon.Tone;
        if (tone != null && this.beacon.TryReadDirection(out var dir))
        {
            this.gameSound.NavPublish(0, native, (ulong)tone.Instance, dir, 1f, 0f, 0f);
            // Written only after the command is published, so the feeder never feeds a beacon
            // instance the game has not been given.
            Volatile.Write(ref this.publishedBeacon, tone.Instance);
        }
        else
        {
            // A cleared slot is always published as not native with key 0, whatever the route.
            this.gameSound.NavPublish(0, false, 0, -Vector3.UnitZ, 1f, 0f, 0f);
            Volatile.Write(ref this.publishedBeacon, 0);
        }

        var sources = this.world.LatestCues;
        for (var voice = 0; voice < Voices - 1; voice++)
        {
            // With fewer cues than voices, the rest get a default cue, whose Id 0 gives key 0 and
            // clears the slot.
            var cue = voice < sources.Length ? sources[voice] : default;
            var key = Key(cue);
            if (key != 0)
            {
                // Distance and the curve's maximum are only sent for a cue with a curve; otherwise
                // both go as 0.
                this.gameSound.NavPublish(
                    1 + voice,
                    native,
                    key,
                    cue.Direction,
                    cue.DistanceGain,
                    cue.Curve is { } c ? cue.Distance : 0,
                    cue.Curve is { } curve ? curve.Max : 0);
            }
            else
            {
                // Holding a cue the listener no longer names would let the game follow a sound it
                // can no longer hear.
                this.gameSound.NavPublish(1 + voice, false, 0, -Vector3.UnitZ, 1f, 0f, 0f);
            }

            this.publishedCues[voice] = key != 0 ? cue : default;
            // The feeder compares a renderer's key against this slot and feeds only on a match.
            Volatile.Write(ref this.publishedSlots[voice], key);
        }
    }

    /// <summary>The generator's identity of a sound — the same pair the published commands carry.</summary>
    internal static ulong Key(WorldCue cue)
    {
        // Id 0 always gives key 0, which means no sound. Only the sound's low eight bits survive
        // the shift: Id 5 with sound 3 gives 0x0300000000000005.
        return cue.Id == 0 ? 0 : cue.Id ^ ((ulong)(int)cue.Sound << 56);
    }

    /// <summary>Which sound a controller slot last started playing: slot 0 is the beacon, the rest are the pool's.</summary>
    internal ulong PublishedKey(int voice)
    {
        return voice == 0 ? (ulong)Volatile.Read(ref this.publishedBeacon) : Volatile.Read(ref this.publishedSlots[voice - 1]);
    }

    /// <summary>The last sound this voice started playing; empty for the beacon (its direction is the only thing it has).</summary>
    internal WorldCue PublishedCue(int voice)
    {
        // The beacon (voice 0) and out-of-range voices get the default cue.
        return voice >= 1 && voice <= this.publishedCues.Length ? this.publishedCues[voice - 1] : default;
    }

    /// <summary>
    ///     Decides, on the main thread, which route the mod's sounds are on: moves over when the
    ///     game's audio has delivered its blocks steadily for a while now, falls back the moment it
    ///     has not.
    /// </summary>
    private void Route(long now)
    {
        var (deliverable, held, serial, bad) = this.gameSound.NavState();

        // A new serial means the game's audio mixed a block; the timestamp marks the last time it
        // did.
        if (serial != this.lastSerial)
        {
            this.lastSerial = serial;
            this.lastSerialAt = now;
        }

        // Without a new block for 100 ms the game's audio counts as not progressing.
        var progressing = now - this.lastSerialAt < StallMilliseconds;

        // While a handback is pending, or has just been completed by the feeder, this update
        // decides nothing else.
        switch (Volatile.Read(ref this.handback))
        {
            case HandbackDone:
                // The feeder only marks it done; the line is logged here because handbackReason is
                // written and read on this thread.
                Volatile.Write(ref this.handback, HandbackNone);
                this.log.Line($"[navsound] the mod's sounds are back on their own streams: {this.handbackReason}");
                return;
            case HandbackRequested:
                if (now - this.handbackAt > HandbackTimeoutMilliseconds)
                {
                    // The game is hanging while the sounds wait to come back: flipping again would
                    // only make the silence shorter, so they come back without the game's say-so.
                    this.HandBackNow($"{this.handbackReason} (the feeder did not roll the sounds back within {HandbackTimeoutMilliseconds} ms)");
                }

                return;
        }

        if (this.route.Native)
        {
            // Logged once when the stall starts; stalled stays set until blocks arrive again.
            if (!progressing && !this.stalled)
            {
                this.log.Debug($"[navsound] the game's audio mixed no block for {now - this.lastSerialAt} ms; the mod's sounds stay with it, silent as its own");
            }

            this.stalled = !progressing;

            // Blocks the game read without being able to take from the rings: the game stopped
            // mixing at all, and the sounds would fall silent with it.  Hand back at once.
            if (bad >= OwnAfterFailedBlocks)
            {
                this.RequestHandback(now, $"{bad} blocks in a row could not be delivered");
                return;
            }

            // A session that survives a minute without being handed back is past proving anything:
            // the requirement for the next attempt falls back to where it started.
            if (now - this.nativeSince > StableMilliseconds)
            {
                this.requiredStreak = NavInjection.NativeAfterBlocks;
            }

            return;
        }

        this.stalled = false;
        // Both a progressing mix and a long enough streak are needed, every update, until the
        // switch.
        if (!progressing || deliverable < this.requiredStreak)
        {
            // The streak broke before its block was handed: the attempt starts over.
            this.flushPending = false;
            return;
        }

        // The native side is flushed first, and the route only moves once the flush is done.
        if (!this.flushPending)
        {
            // A two-update handshake: this update asks for the flush, later updates wait for it,
            // and only then does the route move.
            this.gameSound.NavFlush();
            this.flushPending = true;
            return;
        }

        if (!this.gameSound.NavFlushed())
        {
            return;
        }

        this.flushPending = false;
        // nativeSince starts at the switch, which is what the one-minute reset is measured from.
        this.nativeSince = now;
        this.route.Set(true);
        this.log.Line($"[navsound] the mod's sounds now go through the game's audio processing (after {deliverable} deliverable blocks)");
    }

    /// <summary>
    ///     Asks the feeder to give the sounds back, after this many blocks in a row on which the
    ///     game's mixer was read but no sound could be handed to it. The attempt that ended this
    ///     way asked too little, and the next one asks more.
    /// </summary>
    private void RequestHandback(long now, string why)
    {
        this.handbackReason = why;
        this.handbackAt = now;
        // Doubled here once; HandBackNow skips its own doubling for a pending request, so a
        // timed-out request does not double twice.
        this.requiredStreak = Math.Min(MaxNativeAfterBlocks, this.requiredStreak * 2);
        Volatile.Write(ref this.handback, HandbackRequested);
    }

    /// <summary>
    ///     Switches the route back to the mod's own streams right now, for the few callers that
    ///     stand in the feeder's place and must not wait for it.
    /// </summary>
    private void HandBackNow(string why)
    {
        // Clearing the request keeps the feeder from also rolling back, and the result tells
        // whether it already doubled the requirement.
        var requested = Interlocked.Exchange(ref this.handback, HandbackNone) == HandbackRequested;
        // Already on the own streams: nothing to flush and no doubling.
        if (!this.route.Native)
        {
            return;
        }

        this.route.Set(false);

        if (!requested)
        {
            this.requiredStreak = Math.Min(MaxNativeAfterBlocks, this.requiredStreak * 2);
        }

        this.gameSound.NavFlush();
        this.log.Line($"[navsound] the mod's sounds are back on their own streams: {why}");
    }

    /// <summary>The feeder thread's body: keeps every voice's ring full while the route is native.</summary>
    private void Feed()
    {
        // Buffers are made once for the thread's life and reused for every frame of every voice.
        var mono = new float[GeneratorFrame];
        var resampled = new float[NavResampler.MaxOutput(GeneratorFrame)];
        var onsets = new List<int>(4);
        var marked = new List<int>(4);
        // Index 0 is the beacon, 1 + n is pool voice n.
        var feeds = new VoiceFeed[Voices];
        for (var v = 0; v < Voices; v++)
        {
            feeds[v] = new VoiceFeed();
        }

        var states = new BeaconTone.State[Snapshots];
        var worldStates = new WorldVoiceTone.State[Voices - 1, Snapshots];
        var instance = 0L;
        WorldSpatialRenderer? renderer = null;
        var wasNative = false;
        var lastWake = 0L;

        try
        {
            while (!this.stopping)
            {
                var wokeAt = Stopwatch.GetTimestamp();
                if (lastWake != 0)
                {
                    this.NoteWake(wokeAt - lastWake);
                }

                lastWake = wokeAt;

                var native = this.route.Native;
                // Only on the rising edge: the route turning native again after any gap is a new
                // session.
                if (native && !wasNative)
                {
                    // A new session: nothing of an earlier one may tell the new rings apart.
                    foreach (var f in feeds)
                    {
                        f.Forget();
                    }
                }

                wasNative = native;

                if (native && Volatile.Read(ref this.handback) == HandbackRequested)
                {
                    // The giving-up of the session, and a route change of this thread: the rings
                    // are emptied, the sounds' states rolled back to what the game consumed, and
                    // the sounds handed back to their own streams.  The main thread waits for the
                    // route before it lets the sounds start again.
                    this.gameSound.NavFlush();
                    // The flush comes before the rollback and the route change; the rollback reads
                    // the game's consumed counters, not the rings.
                    this.RollBack(feeds, states, instance, worldStates, renderer);
                    this.route.Set(false);
                    // Compare-exchange so a HandBackNow that already reset the request to None is
                    // not overwritten with Done.
                    Interlocked.CompareExchange(ref this.handback, HandbackDone, HandbackRequested);
                    // The next native route is seen as a new session and every feed is forgotten.
                    wasNative = false;
                    continue;
                }

                if (native)
                {
                    // A new playback of the beacon: its voice's record starts over.
                    var tone = this.beacon.Tone;
                    // instance starts at 0, so the first beacon seen always starts a fresh record.
                    if (tone != null && tone.Instance != instance)
                    {
                        instance = tone.Instance;
                        feeds[0].Forget();
                    }

                    // Only fed while the published beacon is the one currently playing.
                    if (tone != null && Volatile.Read(ref this.publishedBeacon) == tone.Instance)
                    {
                        this.FeedBeacon(tone, mono, resampled, feeds[0], states, onsets, marked);
                    }

                    // Same for the pool, against its own renderer and rings: a new renderer
                    // forgets every pool voice's record.
                    var current = this.world.Renderer;
                    // The reference only changes when the world swaps renderers; the first one
                    // seen also forgets the pool voices.
                    if (!ReferenceEquals(current, renderer))
                    {
                        renderer = current;
                        for (var v = 1; v < Voices; v++)
                        {
                            feeds[v].Forget();
                        }
                    }

                    if (renderer != null)
                    {
                        this.FeedWorld(renderer, mono, resampled, feeds, worldStates, onsets, marked);
                    }
                }

                Thread.Sleep(FeedIntervalMilliseconds);
            }
        }
        catch (Exception e)
        {
            // The route is dropped from this thread at once; the main thread does the rest when it
            // sees the fault, and this thread ends.
            this.route.Set(false);
            Volatile.Write(ref this.feederFault, $"{e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>Keeps the maximum wake-up gap and the late count for the route line's timing.</summary>
    private void NoteWake(long gap)
    {
        long longest;
        // Lock-free raise of the maximum: retried when another write, or the report's reset,
        // changes it between read and swap.
        while (gap > (longest = Volatile.Read(ref this.longestWake)))
        {
            if (Interlocked.CompareExchange(ref this.longestWake, gap, longest) == longest)
            {
                break;
            }
        }

        // 20 ms in ticks: with a frequency of 10,000,000 that is 200,000 ticks.
        if (gap > LateWakeMilliseconds * Stopwatch.Frequency / 1000)
        {
            Interlocked.Increment(ref this.lateWakes);
        }
    }

    private unsafe void FeedBeacon(BeaconTone tone, float[] mono, float[] resampled, VoiceFeed feed, BeaconTone.State[] states, List<int> onsets, List<int> marked)
    {
        // Frames are written until the ring holds 2880 samples, and stop as soon as the route
        // leaves native or a handback is asked for.
        while (this.route.Native && Volatile.Read(ref this.handback) == HandbackNone && this.gameSound.NavFill(0) < LowWaterSamples)
        {
            if (!tone.TryEnter(this.route, true))
            {
                return;
            }

            float startGain, targetGain;
            try
            {
                // The snapshot is stored at Next before Remember advances it, so snapshot and
                // start position share an index and describe the same block.
                states[feed.Next] = tone.Capture();
                feed.Remember(feed.Written);
                fixed (float* dst = mono)
                {
                    tone.Frame(dst, out startGain, out targetGain, onsets);
                }
            }
            finally
            {
                tone.Exit();
            }

            // The ring write happens outside the tone's ownership, only the generation holds it.
            this.Write(0, (ulong)tone.Instance, mono, startGain, targetGain, resampled, feed, onsets, marked);
        }
    }

    private unsafe void FeedWorld(
        WorldSpatialRenderer renderer,
        float[] mono,
        float[] resampled,
        VoiceFeed[] feeds,
        WorldVoiceTone.State[,] states,
        List<int> onsets,
        List<int> marked)
    {
        var sources = renderer.Sources;
        var tones = renderer.Tones;
        for (var voice = 0; voice < tones.Count; voice++)
        {
            // Voices past the renderer's sources get key 0, so they match only a slot that is
            // cleared.
            var key = voice < sources.Length ? Key(sources[voice]) : 0UL;

            // Only a voice currently holding that cue, and that the listener says is playing it.
            if (key != Volatile.Read(ref this.publishedSlots[voice]))
            {
                continue;
            }

            var tone = tones[voice];
            var feed = feeds[1 + voice];
            while (this.route.Native && Volatile.Read(ref this.handback) == HandbackNone && this.gameSound.NavFill(1 + voice) < LowWaterSamples)
            {
                if (!tone.TryEnter(this.route, true))
                {
                    // A tone that cannot be entered skips only this voice; the other voices are
                    // still fed.
                    break;
                }

                bool produced, reset;
                float startGain, targetGain;
                try
                {
                    states[voice, feed.Next] = tone.Capture();
                    feed.Remember(feed.Written);
                    fixed (float* dst = mono)
                    {
                        produced = tone.Frame(sources, voice, dst, false, out startGain, out targetGain, out reset, onsets);
                    }
                }
                finally
                {
                    tone.Exit();
                }

                if (reset)
                {
                    // The resampler is reset even when the tone produced no frame.
                    feed.Resampler.Reset();
                }

                if (!produced)
                {
                    break;
                }

                this.Write(1 + voice, key, mono, startGain, targetGain, resampled, feed, onsets, marked);
            }
        }
    }

    /// <summary>
    ///     Rolls every sound's state back to what the game consumed, before the route goes back to
    ///     the mod's own streams. A session that ends without this keeps walking its states from
    ///     blocks the game never mixed.
    /// </summary>
    private void RollBack(VoiceFeed[] feeds, BeaconTone.State[] beaconStates, long beaconInstance, WorldVoiceTone.State[,] worldStates, WorldSpatialRenderer? renderer)
    {
        var tone = this.beacon.Tone;
        var consumed = feeds[0].Find(this.gameSound.NavConsumed(0));
        // The beacon is only restored when the same instance was fed; a newer playback keeps its
        // own state.
        if (tone != null && tone.Instance == beaconInstance && consumed >= 0 &&
            EnterSpinning(() => tone.TryEnter(this.route, true)))
        {
            tone.Restore(in beaconStates[consumed]);
            tone.Exit();
        }

        if (renderer == null)
        {
            return;
        }

        var tones = renderer.Tones;
        for (var v = 0; v < tones.Count; v++)
        {
            var voiceConsumed = feeds[1 + v].Find(this.gameSound.NavConsumed(1 + v));
            var voiceTone = tones[v];
            // When the tone cannot be entered within the spin, its state is left as it is.
            if (voiceConsumed >= 0 && EnterSpinning(() => voiceTone.TryEnter(this.route, true)))
            {
                voiceTone.Restore(in worldStates[v, voiceConsumed]);
                voiceTone.Exit();
            }
        }
    }

    /// <summary>Spins a bounded number of times for the side's ownership; <c>false</c> means another thread kept it.</summary>
    private static bool EnterSpinning(Func<bool> enter)
    {
        // At most 1000 tries with a SpinWait(20) each, so a tone kept by another thread cannot
        // hold the handback.
        for (var i = 0; i < 1000; i++)
        {
            if (enter())
            {
                return true;
            }

            Thread.SpinWait(20);
        }

        return false;
    }

    /// <summary>
    ///     Writes one generator frame, ramped and resampled, into a voice's ring: first marks the
    ///     sound with its voice and how long it has lasted, then its frames.
    /// </summary>
    private unsafe void Write(int voice, ulong key, float[] mono, float startGain, float targetGain, float[] resampled, VoiceFeed feed, List<int> onsets, List<int> marked)
    {
        // After Forget, Begun is false, so even the same key is marked as a new sound.
        if (!feed.Begun || feed.Key != key)
        {
            if (!this.gameSound.NavBegin(voice, key))
            {
                // The exception ends the feeder; its catch drops the route and hands the message
                // to the main thread.
                throw new InvalidOperationException($"voice {voice}'s ring had no room to mark a new sound");
            }

            feed.Key = key;
            feed.Begun = true;
        }

        var step = (targetGain - startGain) / GeneratorFrame;
        var gain = startGain;
        for (var i = 0; i < GeneratorFrame; i++)
        {
            // The gain is stepped before the multiply, so from 0 to 1 the first sample gets 1/1024
            // and the last exactly 1.
            gain += step;
            mono[i] *= gain;
        }

        // The onsets are found here, on the faded signal.
        var produced = feed.Resampler.Process(mono, resampled, onsets, marked);

        // A repetition is marked before its frames, the same rule the beginning obeys.
        foreach (var offset in marked)
        {
            // Offsets are relative to the resampled frames, so they are placed from the current
            // write position.
            if (!this.gameSound.NavMark(voice, feed.Written + (ulong)offset))
            {
                throw new InvalidOperationException($"voice {voice}'s ring had no room to mark a repetition");
            }
        }

        fixed (float* p = resampled)
        {
            var wrote = this.gameSound.NavWrite(voice, p, (uint)produced);
            // Written moves by what the ring took, even when the throw follows, so it keeps
            // matching the ring.
            feed.Written += wrote;

            if (wrote != produced)
            {
                throw new InvalidOperationException($"voice {voice}'s ring took {wrote} of {produced} samples");
            }
        }
    }

    /// <summary>One voice's feeder-side record: how much has been written, and where each remembered block began.</summary>
    private sealed class VoiceFeed
    {
        internal ulong Written;

        /// <summary>The sound whose frames are being written: a new key is a new sound, marked as one.</summary>
        internal ulong Key;

        internal bool Begun;

        /// <summary>How many snapshots are meaningful (at most <see cref="Snapshots" />).</summary>
        internal int Count;

        /// <summary>Where the next snapshot is stored.</summary>
        internal int Next;

        /// <summary>The first frame written in each remembered block.</summary>
        internal readonly ulong[] Starts = new ulong[Snapshots];

        /// <summary>The resampler this voice's frames pass through.</summary>
        internal readonly NavResampler Resampler = new(GeneratorFrame);

        internal void Remember(ulong start)
        {
            this.Starts[this.Next] = start;
            // Eight slots in a ring; Count stops at 8 once the oldest start is overwritten.
            this.Next = (this.Next + 1) % Snapshots;
            this.Count = Math.Min(Snapshots, this.Count + 1);
        }

        /// <summary>
        ///     The remembered block the game read last: the latest block begun no later than the
        ///     game's own counter. <c>-1</c> means the game has consumed everything written, or no
        ///     remembered block begins before its counter.
        /// </summary>
        internal int Find(ulong consumed)
        {
            // Everything written was consumed, so there is no block left to roll back to.
            if (consumed >= this.Written)
            {
                return -1;
            }

            var best = -1;
            var bestStart = 0UL;
            for (var s = 0; s < this.Count; s++)
            {
                // The latest start at or before the counter: with starts 0, 1000, 2000 and a
                // counter of 1500, the block at 1000 is chosen.
                if (this.Starts[s] <= consumed && (best < 0 || this.Starts[s] >= bestStart))
                {
                    best = s;
                    bestStart = this.Starts[s];
                }
            }

            return best;
        }

        internal void Forget()
        {
            // Written and Key are kept; only the snapshots, the begin mark and the resampler start
            // over.
            this.Count = 0;
            this.Next = 0;
            this.Begun = false;
            this.Resampler.Reset();
        }
    }
}
