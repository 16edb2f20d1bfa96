using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using Dalamud.Hooking;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;

namespace XivAccess.Audio;

/// <summary>
/// The managed side of the native part: loading and checking XivAccessGameSound.dll, handing it the
/// resolved mixer, arming and disarming its modes, Steam Audio for game voices (calibration and the
/// render budget), the once-a-second reports, and the rings the plugin's own voices reach the game's
/// mixer through (the Nav* members NavInjection drives).
/// </summary>
internal sealed unsafe partial class GameSound
{
    private delegate* unmanaged<uint> nativeAbiOf;
    private delegate* unmanaged<long> nativeTicks;
    private delegate* unmanaged<void*, ulong*> nativeStats;
    private delegate* unmanaged<void*, uint, void> nativeSetMode;
    private delegate* unmanaged<void*, uint> nativeModeSeen;
    private delegate* unmanaged<void*, long, void> nativeSetBudget;
    private delegate* unmanaged<void*, NativeRenderer*, int> nativeSetRenderer;
    private delegate* unmanaged<void*, float*, int, int> nativeSetCalibration;
    private delegate* unmanaged<void*, int, void> nativeNavArm;
    private delegate* unmanaged<void*, int, ulong, int> nativeNavBegin;
    private delegate* unmanaged<void*, int, ulong, int> nativeNavMark;
    private delegate* unmanaged<void*, int, float*, uint, uint> nativeNavWrite;
    private delegate* unmanaged<void*, int, uint> nativeNavFill;
    private delegate* unmanaged<void*, int, ulong> nativeNavConsumed;
    private delegate* unmanaged<void*, void> nativeNavFlush;
    private delegate* unmanaged<void*, int> nativeNavFlushed;
    private delegate* unmanaged<void*, int, int, ulong, float, float, float, float, float, float, void> nativeNavPublish;
    private delegate* unmanaged<void*, ulong*, void> nativeNavState;
    private nint nativeNavObstruct;

    /// <summary>Why the pending stop was asked for, for the line that ends it.</summary>
    private string stopReason = string.Empty;

    /// <summary>
    /// Loads the native part from the plugin's folder, checks that it speaks this ABI, and binds
    /// every entry point. Anything missing is a failure, and the library is let go again.
    /// </summary>
    private void LoadNative()
    {
        string path = Path.Combine(pluginDirectory, NativeFileName);
        if (!File.Exists(path))
        {
            failures.Add($"{NativeFileName} is not beside the plugin: {path}");
            return;
        }

        if (!NativeLibrary.TryLoad(path, out library))
        {
            failures.Add($"{NativeFileName} could not be loaded from {path}");
            library = 0;
            return;
        }

        try
        {
            nativeAbiOf = (delegate* unmanaged<uint>)Export("xgs_abi");
            uint abi = nativeAbiOf();
            if (abi != NativeAbi)
            {
                failures.Add($"{NativeFileName} speaks ABI {abi}, not {NativeAbi}");
                NativeLibrary.Free(library);
                library = 0;
                return;
            }

            nativeAllocate = Export("xgs_allocate");
            nativeFree = Export("xgs_free");
            nativeSourceSeam = Export("xgs_source_seam");
            nativePreInsert = Export("xgs_pre_insert");
            nativeBusPre = Export("xgs_bus_pre");
            nativeBusSeam = Export("xgs_bus_seam");
            nativeVoiceAngles = Export("xgs_voice_angles");
            nativeDownmix = Export("xgs_downmix");
            nativeTicks = (delegate* unmanaged<long>)Export("xgs_ticks");
            nativeStats = (delegate* unmanaged<void*, ulong*>)Export("xgs_stats");
            nativeSetMode = (delegate* unmanaged<void*, uint, void>)Export("xgs_set_mode");
            nativeModeSeen = (delegate* unmanaged<void*, uint>)Export("xgs_mode_seen");
            nativeSetBudget = (delegate* unmanaged<void*, long, void>)Export("xgs_set_budget");
            nativeSetRenderer = (delegate* unmanaged<void*, NativeRenderer*, int>)Export("xgs_set_renderer");
            nativeSetCalibration = (delegate* unmanaged<void*, float*, int, int>)Export("xgs_set_calibration");
            nativeNavArm = (delegate* unmanaged<void*, int, void>)Export("xgs_nav_arm");
            nativeNavBegin = (delegate* unmanaged<void*, int, ulong, int>)Export("xgs_nav_begin");
            nativeNavMark = (delegate* unmanaged<void*, int, ulong, int>)Export("xgs_nav_mark");
            nativeNavWrite = (delegate* unmanaged<void*, int, float*, uint, uint>)Export("xgs_nav_write");
            nativeNavFill = (delegate* unmanaged<void*, int, uint>)Export("xgs_nav_fill");
            nativeNavConsumed = (delegate* unmanaged<void*, int, ulong>)Export("xgs_nav_consumed");
            nativeNavFlush = (delegate* unmanaged<void*, void>)Export("xgs_nav_flush");
            nativeNavFlushed = (delegate* unmanaged<void*, int>)Export("xgs_nav_flushed");
            nativeNavPublish = (delegate* unmanaged<void*, int, int, ulong, float, float, float, float, float, float, void>)Export("xgs_nav_publish");
            nativeNavState = (delegate* unmanaged<void*, ulong*, void>)Export("xgs_nav_state");
            nativeNavObstruct = Export("xgs_nav_obstruct");
        }
        catch (Exception exception)
        {
            failures.Add($"{NativeFileName} does not export what this build binds: {exception.GetType().Name}: {exception.Message}");
            NativeLibrary.Free(library);
            library = 0;
        }
    }

    /// <summary>Hands the resolved mixer to the native part and takes its context and statistics.</summary>
    private void Attach()
    {
        NativeConfig settings = new()
        {
            Size = (uint)sizeof(NativeConfig),
            Abi = NativeAbi,
            ImmerseFlag = immerseFlag,
            BusChannels = busChannels,
            WorkerCount = workerCount,
            NoEffect = busPointers[0],
            Reverb = busPointers[1],
            Premaster = busPointers[2],
            ReverbVtable = reverbVtable,
            BusTable = busTable,
            Int16Scale = int16Scale,
            FloatScale = floatScale,
            DownmixMain = downmixMain,
            DownmixCross = downmixCross,
            DownmixCentre = downmixCentre,
            DownmixLow = downmixLow,
            DownmixSurround = downmixSurround,
            OnePoleVtable = onePoleVtable,
            RouteWater = routeBusPointers[0],
            RouteWaterDepth = routeBusPointers[1],
            RoutePlayer = routeBusPointers[2],
            RouteParty = routeBusPointers[3],
            RouteOther = routeBusPointers[4],
            WaterVtable = waterVtable,
            BiquadVtable = biquadVtable,
            EqualiserVtable = equaliserVtable,
            BusVtable = busVtable,
        };
        context = ((delegate* unmanaged<NativeConfig*, void*>)nativeAllocate)(&settings);
        if (context == null)
        {
            failures.Add($"{NativeFileName} refused the mixer's configuration ({sizeof(NativeConfig)} bytes, ABI {NativeAbi})");
            return;
        }

        contextReleased = false;
        snapshot = nativeStats(context);
        // Route notes and the underwater refusal only narrow what can be rendered; they are kept
        // for the journal.
        foreach (string note in routeNotes)
            log.Debug("[gamesound] filtered routes: " + note);
        if (underwaterRefusal is not null)
            log.Debug("[gamesound] underwater: " + underwaterRefusal);
    }

    /// <summary>
    /// The once-a-tick step: notices a changed setting (that is what gets announced), finishes a
    /// pending stop, arms the plugin's own voices once, moves to the wanted mode, and writes the
    /// armed mode's report once a second. Returns the text for the user, if any.
    /// </summary>
    private string? UpdateCore()
    {
        long now = Environment.TickCount64;
        bool settingOn = config.GameSoundSpatial;
        if (settingOn != settingWasOn)
        {
            settingWasOn = settingOn;
            announce = true;
        }

        if (stopping && !FinishStop(now))
            return null;

        if (!navTried)
            ArmNav();

        uint wanted = nullRequested ? ModeNull : settingOn ? ModeRender : ModeOff;
        if (wanted == armed)
        {
            if (armed != ModeOff && now >= nextReport)
                Report(now, false);
            return null;
        }

        // A session already refused is not resolved or logged again; the setting only gets its
        // answer.
        if (wanted != ModeOff && broken)
        {
            nullRequested = false;
            return wanted == ModeRender ? AccessibilityText.GameSoundSpatialUnavailable : null;
        }

        if (wanted == ModeRender && renderBroken)
            return AccessibilityText.GameSoundSpatialUnavailable;

        return Transition(wanted, now);
    }

    private void Arm(uint mode, long now)
    {
        nativeSetMode(context, mode);
        armed = mode;
        stopping = false;
        startedAt = now;
        nextReport = now + ReportIntervalMilliseconds;
        tscAtStart = (ulong)nativeTicks();
        stopwatchAtStart = Stopwatch.GetTimestamp();
        // Both snapshots start equal, so the first report's deltas count from here.
        TakeSnapshot();
        TakeSnapshot();
        Write($"[gamesound] {ModeText(mode)} armed");
    }

    /// <summary>
    /// Asks the native part to leave the armed mode at its next audio block. The mode stays armed
    /// until the audio thread has seen that, or until the stop times out.
    /// </summary>
    private void Disarm(string why)
    {
        if (armed == ModeOff || stopping || context == null)
            return;

        nativeSetMode(context, ModeOff);
        stopping = true;
        stopRequestedAt = Environment.TickCount64;
        stopReason = why;
    }

    /// <summary>True once the pending stop is over: the audio thread saw it, or it timed out.</summary>
    private bool FinishStop(long now)
    {
        bool seen = nativeModeSeen(context) == ModeOff;
        if (!seen && now - stopRequestedAt < StopTimeoutMilliseconds)
            return false;

        Report(now, true);
        Write($"[gamesound] {ModeText(armed)} disarmed ({stopReason}){(seen ? string.Empty : $"; the audio thread did not confirm within {StopTimeoutMilliseconds} ms")}");
        armed = ModeOff;
        stopping = false;
        return true;
    }

    private static string ModeText(uint mode) => mode == ModeNull ? "null test" : "Steam Audio for game sounds";

    /// <summary>Moves the latest native statistics into current, and current into previous.</summary>
    private void TakeSnapshot()
    {
        Array.Copy(current, previous, current.Length);
        if (snapshot != null)
            new ReadOnlySpan<ulong>(snapshot, current.Length).CopyTo(current);
    }

    /// <summary>Native ticks per microsecond since the mode was armed; 1 before any time has passed.</summary>
    private double TicksPerMicrosecond()
    {
        double microseconds = (Stopwatch.GetTimestamp() - stopwatchAtStart) * 1e6 / Stopwatch.Frequency;
        double ticks = (ulong)nativeTicks() - tscAtStart;
        return microseconds > 0 && ticks > 0 ? ticks / microseconds : 1;
    }

    private void Report(long now, bool final)
    {
        TakeSnapshot();
        nextReport = now + ReportIntervalMilliseconds;
        double ticksPerMicrosecond = TicksPerMicrosecond();
        if (armed == ModeRender)
        {
            ReportRender(now, final, ticksPerMicrosecond);
            return;
        }

        Write(string.Create(CultureInfo.InvariantCulture,
            $"[gamesound] null test {(final ? "final " : string.Empty)}at {(now - startedAt) / 1000.0:F1} s: {Delta(Stat.Blocks)} blocks, " +
            $"{Delta(Stat.BlocksWithSources)} with sources, {Delta(Stat.SourceCalls)} source calls, {Delta(Stat.Inserts)} inserts; " +
            $"Premaster replay exact {Delta(Stat.ReplayExact)}/{Delta(Stat.ReplayJudged)}, no-effect bus replay exact {Delta(Stat.NeReplayExact)}/{Delta(Stat.NeReplayJudged)}; " +
            $"microseconds per source call {Micro(Delta(Stat.TSourceTotal), Delta(Stat.TSourceCount), ticksPerMicrosecond):F2}"));
    }

    /// <summary>
    /// Loads Steam Audio for game voices: a context, an HRTF at the mixer's 48000 Hz in 256-frame
    /// blocks, the effect pool and the calibration effect with its buffers, all handed to the native
    /// part. Anything that fails is a render failure and the objects made so far are released.
    /// </summary>
    private void PrepareRender()
    {
        renderPrepared = true;
        try
        {
            phonon = SteamAudioNative.Load(Path.Combine(pluginDirectory, PhononFileName));
        }
        catch (BeaconAudioException exception)
        {
            renderFailures.Add($"Steam Audio ({exception.Code}): {exception.Message}");
            return;
        }

        try
        {
            SteamAudioInterop.IPLContextSettings contextSettings = new()
            {
                version = SteamAudioInterop.Version,
                simdLevel = SteamAudioInterop.IPLSIMDLevel.AVX2,
                flags = SteamAudioInterop.IPLContextFlags.None,
            };
            Require(phonon.ContextCreate(ref contextSettings, out phononContext), phononContext, "iplContextCreate");
            SteamAudioInterop.IPLAudioSettings audioSettings = new() { samplingRate = 48000, frameSize = 256 };
            SteamAudioInterop.IPLHRTFSettings hrtfSettings = new()
            {
                type = SteamAudioInterop.IPLHRTFType.Default,
                volume = 1f,
                normType = SteamAudioInterop.IPLHRTFNormType.None,
            };
            Require(phonon.HrtfCreate(phononContext, ref audioSettings, ref hrtfSettings, out phononHrtf), phononHrtf, "iplHRTFCreate");
            SteamAudioInterop.IPLBinauralEffectSettings effectSettings = new() { hrtf = phononHrtf };
            for (int i = 0; i < EffectPool; i++)
                Require(phonon.BinauralEffectCreate(phononContext, ref audioSettings, ref effectSettings, out phononEffects[i]), phononEffects[i], "iplBinauralEffectCreate");
            Require(phonon.BinauralEffectCreate(phononContext, ref audioSettings, ref effectSettings, out calibrationEffect), calibrationEffect, "iplBinauralEffectCreate (calibration)");
            var error = phonon.AudioBufferAllocate(phononContext, 1, 256, out calibrationIn);
            if (error != SteamAudioInterop.IPLerror.Success)
                throw new InvalidOperationException($"iplAudioBufferAllocate returned {error}");
            error = phonon.AudioBufferAllocate(phononContext, 2, 256, out calibrationOut);
            if (error != SteamAudioInterop.IPLerror.Success)
            {
                phonon.AudioBufferFree(phononContext, ref calibrationIn);
                throw new InvalidOperationException($"iplAudioBufferAllocate returned {error}");
            }

            calibrationBuffers = true;
            NativeRenderer renderer = new()
            {
                Size = (uint)sizeof(NativeRenderer),
                EffectCount = EffectPool,
                Hrtf = phononHrtf,
                Apply = phonon.Export("iplBinauralEffectApply"),
                Reset = phonon.Export("iplBinauralEffectReset"),
                Tail = phonon.Export("iplBinauralEffectGetTail"),
                Interpolation = (int)SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
            };
            for (int i = 0; i < EffectPool; i++)
                renderer.Effects[i] = phononEffects[i];
            if (nativeSetRenderer(context, &renderer) == 0)
                throw new InvalidOperationException($"{NativeFileName} refused the Steam Audio renderer");
        }
        catch (Exception exception)
        {
            renderFailures.Add($"Steam Audio for game sounds could not be set up: {exception.GetType().Name}: {exception.Message}");
            ReleaseSteamAudio();
        }
    }

    /// <summary>
    /// Measures the HRTF's level on the 72 x 37 direction grid, 64 directions a tick, and hands the
    /// table to the native part once it is whole. False while the grid is still being measured.
    /// </summary>
    private bool Calibrate()
    {
        if (!CalibrateGrid(phononHrtf, calibrationEffect, calibrationTable, ref calibrationNext, ref calibrationLastBlockShare,
            ref calibrationIn, ref calibrationOut, 256))
            return false;

        fixed (float* table = calibrationTable)
        {
            if (nativeSetCalibration(context, table, calibrationTable.Length) == 0)
            {
                renderFailures.Add($"{NativeFileName} refused the calibration table");
                return false;
            }
        }

        calibrated = true;
        tscAtCalibration = (ulong)nativeTicks();
        stopwatchAtCalibration = Stopwatch.GetTimestamp();
        Write(string.Create(CultureInfo.InvariantCulture,
            $"[gamesound] calibration: {calibrationTable.Length} directions over {CalibrationBlocks} blocks, h {calibrationTable.Min():G4} to {calibrationTable.Max():G4}, " +
            $"at most {calibrationLastBlockShare:P2} of a direction's energy in its last block"));
        return true;
    }

    /// <summary>
    /// Sets the native render budget in the native part's own ticks, measured against the stopwatch
    /// over at least <see cref="CalibrationMilliseconds"/> since calibration. False until then, or
    /// when the clock cannot be measured (which refuses render for the session).
    /// </summary>
    private bool SetBudget()
    {
        long elapsed = Stopwatch.GetTimestamp() - stopwatchAtCalibration;
        if (elapsed * 1000 / Stopwatch.Frequency < CalibrationMilliseconds)
            return false;

        double microseconds = elapsed * 1e6 / Stopwatch.Frequency;
        double ticksPerMicrosecond = ((ulong)nativeTicks() - tscAtCalibration) / microseconds;
        if (!(ticksPerMicrosecond > 0) || !double.IsFinite(ticksPerMicrosecond))
        {
            RefuseRender($"the native clock did not advance against the stopwatch ({ticksPerMicrosecond:G4} ticks a microsecond)");
            return false;
        }

        nativeSetBudget(context, (long)(RenderBudgetMicroseconds * ticksPerMicrosecond));
        renderReady = true;
        Write(string.Create(CultureInfo.InvariantCulture, $"[gamesound] render budget {RenderBudgetMicroseconds:F0} microseconds = {(long)(RenderBudgetMicroseconds * ticksPerMicrosecond)} native ticks"));
        return true;
    }

    /// <summary>
    /// Arms the rings the plugin's own voices go through, once a session: it needs the mixer
    /// resolved, the native part attached and the hooks live. Any refusal keeps the voices on their
    /// own streams for the session.
    /// </summary>
    private void ArmNav()
    {
        navTried = true;
        if (!resolved)
            Prepare();
        if (failures.Count > 0)
        {
            NavRefuse(failures[0]);
            return;
        }

        if (!hooksActive && !ActivateHooks())
        {
            NavRefuse("a hook site was not patched as proved; the journal has its bytes");
            return;
        }

        nativeNavArm(context, 1);
        navArmed = true;
        log.Line("[navsound] the native side is armed; the mod's sounds move to the game's audio once it delivers its blocks");
    }

    internal bool NavBegin(int voice, ulong key) => context != null && nativeNavBegin(context, voice, key) != 0;

    internal bool NavMark(int voice, ulong position) => context != null && nativeNavMark(context, voice, position) != 0;

    internal uint NavWrite(int voice, float* samples, uint count) => context == null ? 0 : nativeNavWrite(context, voice, samples, count);

    internal uint NavFill(int voice) => context == null ? 0 : nativeNavFill(context, voice);

    internal ulong NavConsumed(int voice) => context == null ? 0 : nativeNavConsumed(context, voice);

    internal void NavFlush()
    {
        if (context != null)
            nativeNavFlush(context);
    }

    internal bool NavFlushed() => context != null && nativeNavFlushed(context) != 0;

    internal void NavPublish(int voice, bool active, ulong key, Vector3 direction, float gain, float curveDistance, float curveMax)
    {
        if (context != null)
            nativeNavPublish(context, voice, active ? 1 : 0, key, direction.X, direction.Y, direction.Z, gain, curveDistance, curveMax);
    }

    /// <summary>Deliverable blocks in a row, samples held in the rings, the block serial, and undeliverable blocks in a row.</summary>
    internal (ulong Deliverable, ulong Held, ulong Serial, ulong Bad) NavState()
    {
        if (context == null)
            return default;
        ulong* state = stackalloc ulong[4];
        nativeNavState(context, state);
        return (state[0], state[1], state[2], state[3]);
    }

    /// <summary>Takes the native side's rings out of use for the rest of the session.</summary>
    internal void NavDisarm(string why)
    {
        if (context != null && navArmed)
            nativeNavArm(context, 0);
        navArmed = false;
        NavRefuse(why);
    }

    /// <summary>
    /// Called once a second by NavInjection: the focus line while the window is inactive, and every
    /// <see cref="NavReportMilliseconds"/> a summary of the rings with the feeder's timing.
    /// </summary>
    internal void ReportNav(bool native, bool stalled, Func<string> timing)
    {
        if (!NavArmed)
            return;
        if (snapshot != null)
            new ReadOnlySpan<ulong>(snapshot, navCurrent.Length).CopyTo(navCurrent);
        WriteUnfocused(native, stalled);
        long now = Environment.TickCount64;
        if (now < navNextReport)
            return;
        navNextReport = now + NavReportMilliseconds;
        if (navLinesWritten >= MaxNavLines)
            return;
        navLinesWritten++;
        log.Debug(string.Create(CultureInfo.InvariantCulture,
            $"[navsound] {(native ? "on the game's path" : "on their own streams")}{(stalled ? " (stalled)" : string.Empty)}: " +
            $"{NavDelta(Stat.NavBlocks)} blocks, deliverable {NavDelta(Stat.NavDeliverable)}, injected {NavDelta(Stat.NavInjectedBlocks)} " +
            $"({NavDelta(Stat.NavInjectedVoices)} voices), underruns {NavDelta(Stat.NavUnderrunBlocks)} ({NavDelta(Stat.NavUnderrunSamples)} samples), " +
            $"most voices {NavValue(Stat.NavVoicesMax)}; {timing()}"));
        Array.Copy(navCurrent, navPrevious, navCurrent.Length);
    }

    public void Dispose()
    {
        nullRequested = false;
        if (context != null)
        {
            nativeSetMode(context, ModeOff);
            nativeNavArm(context, 0);
        }

        foreach (AsmHook? hook in new[] { sourceHook, preInsertHook, busPreHook, busHook, anglesHook, downmixHook })
        {
            try
            {
                hook?.Disable();
                hook?.Dispose();
            }
            catch (Exception exception)
            {
                log.Debug($"[gamesound] a hook would not come off: {exception.GetType().Name}: {exception.Message}");
            }
        }

        sourceHook = null;
        preInsertHook = null;
        busPreHook = null;
        busHook = null;
        anglesHook = null;
        downmixHook = null;
        hooksActive = false;

        // An audio thread that was inside a seam when the hooks came off is let finish its block
        // before the context goes.
        if (context != null && armed != ModeOff)
        {
            for (ulong spin = 0; spin < DetachSpins && nativeModeSeen(context) != ModeOff; spin++)
                Thread.SpinWait(1);
        }

        armed = ModeOff;
        stopping = false;
        // A feeder that did not stop may still write into the rings, so the context and the
        // library stay allocated then.
        if (context != null && !navLeak)
        {
            ((delegate* unmanaged<void*, void>)nativeFree)(context);
            context = null;
            snapshot = null;
            contextReleased = true;
        }

        ReleaseSteamAudio();
        if (library != 0 && !navLeak)
        {
            NativeLibrary.Free(library);
            library = 0;
        }
    }
}
