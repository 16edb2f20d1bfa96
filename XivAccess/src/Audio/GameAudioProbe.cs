/*
 * Hooks the client routine that sets a voice's pan, spread and elevation. It copies each call's
 * arguments and a few fields of the voice and its source into a fixed array of slots. Once a
 * second it writes those voices, plus a walk of the client's bus table, bus effects and outputs,
 * to the developer journal. Toggle resolves every address once by signature scan and refuses to
 * run if any failed; Start writes a baseline before enabling the hook, and OnUpdate drives
 * Snapshot on the framework thread. The detour's thread and the framework thread share the slot
 * array through a three-state word per slot, and every journal line counts against one session
 * cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Dalamud.Hooking;
using Dalamud.Plugin.Services;

namespace XivAccess.Audio;

/// <summary>
/// Developer measurement of the client's own audio graph. It hooks the voice angle setter and, once a
/// second, writes the captured voices, the client's bus table, the buses' effects and outputs to the
/// journal, reporting what changed since the probe was enabled. Nothing here writes into game memory.
/// </summary>
internal sealed partial class GameAudioProbe : IDisposable
{
    /// <summary>The hard ceiling on the lines one session writes to the journal.</summary>
    private const int MaxSessionLines = 6000;

    /// <summary>No more than this many voice lines are written per snapshot; the remainder is logged as a
    /// count.</summary>
    private const int MaxVoiceLinesPerSnapshot = 24;

    /// <summary>The snapshot cadence, in milliseconds.</summary>
    private const long SnapshotIntervalMilliseconds = 1000;

    /// <summary>
    /// Resolve requires this pattern to match exactly once and follows the relative jump that ends
    /// it, at offset 24, checking the target against VoicePannerShape.
    /// </summary>
    private const string VoiceAnglesSignature = "48 8B 44 24 28 48 89 41 48 F3 0F 11 49 38 F3 0F 11 51 3C F3 0F 11 59 40 E9";
    /// <summary>The first bytes the angle setter's tail jump must land on.</summary>
    private const string VoicePannerShape = "4C8BDC5557498DAB78FBFFFF4881EC78050000";

    /// <summary>The bus lookup: it loads the bus table and calls its index routine.</summary>
    private const string BusLookupSignature = "48 83 EC 28 48 63 D1 48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? 48 8B 00 48 83 C4 28 C3";

    /// <summary>The shape the index call's target must have.</summary>
    private const string BusIndexShape = "488D04D1C3";

    /// <summary>The bus-table walk's loop head: the table's address and its length.</summary>
    private const string BusLengthSignature = "48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? 85 C0 0F 8E ?? ?? ?? ?? 4C 89 7C 24 68";

    /// <summary>The length routine: a constant loaded and returned.</summary>
    private const string BusLengthShape = "B8????????C3";

    /// <summary>
    /// Resolve reads a RIP-relative dword from this match's operand at offset 26 (ending at 30) as
    /// the bus channel count, and follows the call at offset 9 to the Immerse getter.
    /// </summary>
    private const string ChannelGetterSignature = "48 83 EC 28 83 F9 01 75 0F E8 ?? ?? ?? ?? 83 F8 01 B8 10 00 00 00 74 06 8B 05 ?? ?? ?? ?? 48 83 C4 28 C3";

    /// <summary>The Immerse getter: a dword load returned.</summary>
    private const string ImmerseGetterShape = "8B05????????C3";

    /// <summary>The listener manager: a slot the pan-law forwarder loads, then calls its vtable slot
    /// 48.</summary>
    private const string ListenerManagerSignature = "48 83 EC 38 48 8B 0D ?? ?? ?? ?? 48 85 C9 74 ?? 48 8B 44 24 60 0F 28 DA 48 8B 11 0F 28 D1 48 89 44 24 28 0F 28 C8 4C 89 4C 24 20 FF 92 80 01 00 00";
    /// <summary>
    /// Each of these four patterns holds a RIP-relative load of a vtable. Vtable reads it at the
    /// operand and end offsets passed in Resolve, and the result is later compared with an object's
    /// first pointer to recognise buses, outputs, equalisers and reverbs.
    /// </summary>
    private const string BusVtableSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B F9 E8 ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 4F 08 48 89 07 E8 ?? ?? ?? ?? 48 8D 4F 30 E8 ?? ?? ?? ?? 48 8D 4F 58";
    private const string OutputVtableSignature = "48 89 5C 24 08 48 89 6C 24 10 48 89 74 24 18 57 48 83 EC 20 48 8B D9 E8 ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 4B 08 48 89 03";
    private const string EqualiserVtableSignature = "48 8D 05 ?? ?? ?? ?? 48 89 07 48 8D 4F 18 48 8D 05 ?? ?? ?? ?? 48 89 47 08 E8 ?? ?? ?? ?? 33 F6 89 5F 40 48 89 77 48";
    private const string ReverbVtableSignature = "48 8D 05 ?? ?? ?? ?? 49 89 06 49 8D 4E 18 48 8D 05 ?? ?? ?? ?? 49 89 46 08 E8 ?? ?? ?? ?? 49 8D 8E F0 00 00 00";

    // ------------------------------------------------------------------- layout

    private const int VoiceSource = 0x20;
    /// <summary>
    /// Read as an int from the voice in Capture and reported as the voice's channel count.
    /// </summary>
    private const int VoiceChannels = 0x1D4;
    /// <summary>
    /// A float read from the voice's source and reported as its volume.
    /// </summary>
    private const int SourceVolume = 0x530;
    /// <summary>
    /// The source's send list uses 16-byte pairs: a target pointer, then a float level at +8.
    /// </summary>
    private const int SourceSends = 0x940;
    /// <summary>
    /// The source's send count; it is stored raw even when out of range, so DescribeVoice can
    /// report the bad value.
    /// </summary>
    private const int SourceSendCount = 0x990;
    /// <summary>
    /// Bounds the sends read from a source and sizes the fixed send buffers in VoiceRecord, so
    /// raising it changes the record's size as well.
    /// </summary>
    private const int MaxSourceSends = 5;
    /// <summary>A bus's send list: 16-byte target pointer, level pairs.</summary>
    private const int BusSends = 0x90;
    /// <summary>A bus's send count.</summary>
    private const int BusSendCount = 0xE0;
    /// <summary>The most sends read from one bus.</summary>
    private const int MaxBusSends = 5;
    /// <summary>
    /// The bus's array of 8-byte effect pointers.
    /// </summary>
    private const int BusEffects = 0xE8;

    /// <summary>A bus's effect count.</summary>
    private const int BusEffectCount = 0x108;
    /// <summary>
    /// Effect counts outside 0 to this are treated as unreadable, and neither CheckGraph nor
    /// DescribeBus reads the pointers.
    /// </summary>
    private const int MaxBusEffects = 4;

    /// <summary>A bus's NUL-terminated display name.</summary>
    private const int BusName = 0x13E;
    /// <summary>The bytes read for <see cref="BusName"/>.</summary>
    private const int BusNameRoom = 0x22;
    /// <summary>
    /// Sizes the buses cache and is the largest length Resolve accepts from the bus-table length
    /// routine.
    /// </summary>
    private const int MaxBuses = 32;

    /// <summary>An output's first gain factor.</summary>
    private const int OutputGain = 0x0B4;
    /// <summary>An output's type.</summary>
    private const int OutputType = 0x0D8;
    /// <summary>An output's second gain factor; the probe reports their product.</summary>
    private const int OutputGainVector = 0x0E0;

    /// <summary>An output's NUL-terminated display name.</summary>
    private const int OutputName = 0x0E5;
    /// <summary>
    /// The bytes Ascii scans for the output name's terminating NUL.
    /// </summary>
    private const int OutputNameRoom = 0x23;

    /// <summary>
    /// The equaliser's band count is an int here; band n's stage starts at equaliser + 0x40 + n *
    /// 0x240, so band 2 sits at +0x4C0, and counts above four are refused.
    /// </summary>
    private const int EqualiserBandCount = 0x038;
    private const int EqualiserStages = 0x040;
    private const int EqualiserBandSize = 0x240;
    private const int EqualiserBandsRun = 4;

    /// <summary>
    /// Each equaliser coefficient and the reverb dry gain are read as this many consecutive floats.
    /// </summary>
    private const int Lanes = 8;

    /// <summary>The reverb's dry gain D, eight float lanes.</summary>
    private const int ReverbDryGain = 0x038;

    /// <summary>The listener manager's selected speaker configuration.</summary>
    private const int ListenerConfiguration = 0x1A4;
    /// <summary>The speaker counts, two bytes per configuration.</summary>
    private const int ListenerSpeakerCounts = 0x246;
    /// <summary>The speaker angles in radians, six floats per configuration.</summary>
    private const int ListenerSpeakerAngles = 0x250;
    /// <summary>The client's five configurations.</summary>
    private const int ListenerConfigurations = 5;
    /// <summary>At most six speakers per configuration.</summary>
    private const int MaxSpeakers = 6;
    /// <summary>
    /// WriteListener reads an int at this offset and a 16-float matrix at ListenerMatrix, formatted
    /// as four rows.
    /// </summary>
    private const int ListenerSelected = 0x078;
    private const int ListenerMatrix = 0x0A4;

    // ------------------------------------------------------------------- the caller slot's state word

    private const int SlotBits = 7;
    /// <summary>
    /// The slot count, 128. Capture masks with Slots - 1, so this must stay a power of two.
    /// </summary>
    private const int Slots = 1 << SlotBits;

    /// <summary>
    /// A slot goes from Free to Writing by a compare-exchange in Capture, from Writing to Ready
    /// once every field is stored, and back to Free when WriteVoices has copied it or Start clears
    /// it.
    /// </summary>
    private const int SlotFree = 0;
    private const int SlotWriting = 1;
    private const int SlotReady = 2;

    // ------------------------------------------------------------------- state

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoiceAnglesDelegate(nint voice, float pan, float spread, float elevation, nint vector);

    private readonly ISigScanner scanner;
    private readonly IGameInteropProvider interop;
    private readonly Diagnostics.Journal log;
    private readonly IObjectTable objects;

    /// <summary>
    /// Set on the first Resolve, so resolution never repeats. Failures persist, so a failed
    /// resolution makes every later Toggle report the same reasons.
    /// </summary>
    private bool resolved;
    /// <summary>
    /// The game module's bounds; Rip and Follow reject any target outside them, and Relative prints
    /// addresses inside them as module offsets.
    /// </summary>
    private nint moduleStart, moduleEnd;
    private nint voiceAngles;
    private nint busTable;
    private int busCount;
    /// <summary>
    /// The addresses of two ints read once in Start, not per snapshot.
    /// </summary>
    private nint busChannels;
    private nint immerseFlag;
    /// <summary>
    /// The address of a pointer to the listener manager. It is dereferenced at each use because the
    /// manager may be zero.
    /// </summary>
    private nint listenerSlot;
    private nint busVtable;
    private nint outputVtable;
    private nint equaliserVtable;
    private nint reverbVtable;

    /// <summary>
    /// The hook is created in Resolve but left disabled until Start. Original is set only when the
    /// hook landed on the expected address and was not yet enabled.
    /// </summary>
    private Hook<VoiceAnglesDelegate>? hook;
    private VoiceAnglesDelegate? original;

    // ------------------------------------------------------------------- session state

    private volatile bool capturing;
    /// <summary>
    /// Touched only on the framework thread. Capturing is the flag the detour reads, which is why
    /// that one is volatile.
    /// </summary>
    private bool on;
    /// <summary>
    /// Set by Write on the first refused line. It survives Stop, so Toggle refuses to start again
    /// for the rest of this instance.
    /// </summary>
    private bool capReached;
    private long nextSnapshot;
    private long startedAt;
    private int linesWritten;

    /// <summary>Angle-setter calls since the probe was created.</summary>
    private long calls;
    /// <summary>
    /// Calls already counted at the previous snapshot, so each snapshot reports only the
    /// difference.
    /// </summary>
    private long callsAtLastSnapshot;
    /// <summary>Captures skipped because the slot's previous record had not returned to
    /// <see cref="SlotFree"/>.</summary>
    private long collisions;
    /// <summary>
    /// Counts calls that could not be forwarded and captures that threw. FaultsReported holds the
    /// value last written, so a snapshot mentions faults only when the count moved.
    /// </summary>
    private long detourFaults;
    private long faultsReported;

    /// <summary>Per-slot records the calling thread writes; the framework thread reads them at a
    /// snapshot.</summary>
    private readonly VoiceRecord[] slots = new VoiceRecord[Slots];

    /// <summary>
    /// Failures collect each resolution problem as text. AtEnable and lastSeen hold each graph
    /// entry's report keyed by name, so changes can be told apart from the baseline.
    /// </summary>
    private readonly List<string> failures = new();
    private readonly Dictionary<string, string> atEnable = new();
    private readonly Dictionary<string, string> lastSeen = new();
    /// <summary>
    /// Buses caches the validated bus pointer for each table index, or zero. Outputs lists the
    /// distinct output objects reached through bus sends and is rebuilt by every ReadBuses.
    /// </summary>
    private readonly nint[] buses = new nint[MaxBuses];
    private readonly List<nint> outputs = new();

    /// <summary>The distinct calling threads already reported.</summary>
    private readonly List<int> threadsSeen = new();

    /// <summary>One captured angle-setter call.</summary>
    private struct VoiceRecord
    {
        /// <summary>
        /// The slot's Free, Writing or Ready word. It is the only field read across threads before
        /// the record is copied.
        /// </summary>
        public int State;
        public int Thread;
        public nint Voice, Vector, Source;
        public float Pan, Spread, Elevation;
        /// <summary>
        /// When VectorRead is false the vector fields keep whatever an earlier capture left, and
        /// DescribeVoice does not print them.
        /// </summary>
        public float Vector0, Vector1, Vector2; public byte VectorFlags; public bool VectorRead;
        public int Channels;
        public bool SourceRead;
        public float Volume;
        public int SendCount;
        /// <summary>
        /// Only the first SendCount entries are written per capture; later entries hold stale
        /// values.
        /// </summary>
        public unsafe fixed long SendTarget[MaxSourceSends];
        public unsafe fixed float SendLevel[MaxSourceSends];
    }


    /// <summary>
    /// Only stores the services. Nothing is scanned or hooked until the first Toggle that passes
    /// the developer check.
    /// </summary>
    public GameAudioProbe(ISigScanner scanner, IGameInteropProvider interop, Diagnostics.Journal log, IObjectTable objects)
    {
        this.scanner = scanner;
        this.interop = interop;
        this.log = log;
        this.objects = objects;
    }

    public bool On => on;

    /// <summary>Flips the probe and returns the words to tell the user.</summary>
    public string Toggle()
    {
        // Turning off comes first, so a running probe always stops, even with developer mode off.
        if(on)
        {
            Stop("you stopped it");
            return "game audio probe off";
        }
        if(!Diagnostics.Journal.Developer)
            return PluginUi.AccessibilityText.DeveloperModeNeeded("/xiva audioprobe");
        // Once the cap is hit, resolution and starting are both skipped; only a new instance
        // resets the line count.
        if(capReached)
            return $"the game audio probe has used its {MaxSessionLines}-line limit for this session; reload the plugin to run it again";
        // Resolution happens lazily on the first enable attempt, and never again.
        if(!resolved)
            Resolve();
        if(failures.Count > 0)
        {
            // Each refusal writes every failure again, and those lines count against the session
            // cap.
            foreach(var failure in failures)
                Write($"[gameaudio] disabled: {failure}");
            return $"the game audio probe is unavailable: {failures[0]}"
                + (failures.Count > 1 ? $" (and {failures.Count - 1} more reasons in the journal)" : string.Empty);
        }
        Start();
        return $"game audio probe on: one snapshot a second to the journal, at most {MaxSessionLines} lines this "
            + "session; /xiva audioprobe again stops it";
    }

    /// <summary>
    /// Does nothing while off. Otherwise it stops the probe if developer mode was turned off, and
    /// snapshots once the deadline has passed.
    /// </summary>
    public void OnUpdate()
    {
        if(!on)
            return;
        if(!Diagnostics.Journal.Developer)
        {
            Stop("developer mode was switched off");
            return;
        }
        // TickCount64 is monotonic milliseconds.
        var now = Environment.TickCount64;
        if(now < nextSnapshot)
            return;
        // The next deadline counts from now, not from the missed one, so a late tick gives one
        // snapshot rather than a burst.
        nextSnapshot = now + SnapshotIntervalMilliseconds;
        Snapshot(now);
    }

    /// <summary>
    /// Safe to call when already off. Capturing is cleared before the hook is disabled, so the
    /// detour stops capturing even if disabling throws.
    /// </summary>
    public void Stop(string why)
    {
        if(!on)
            return;
        on = false;
        capturing = false;
        try
        {
            hook?.Disable();
        }
        catch(Exception e) { log.Debug($"[gameaudio] the hook would not disable: {e.GetType().Name}: {e.Message}"); }
        // Uses log.Debug directly rather than Write, so this summary is neither counted against
        // the cap nor blocked by it.
        log.Debug($"[gameaudio] probe off ({why}): {Interlocked.Read(ref calls)} angle-setter calls, "
            + $"{Interlocked.Read(ref collisions)} skipped on a busy slot, {Interlocked.Read(ref detourFaults)} detour fault(s), "
            + $"{linesWritten} lines this session");
    }

    /// <summary>
    /// The hook is taken out of its field before it is released, so a second Dispose finds null and
    /// returns. A failed disable is ignored, while a failed dispose is logged.
    /// </summary>
    public void Dispose()
    {
        capturing = false;
        on = false;
        var dying = hook;
        hook = null;
        if(dying is null)
            return;
        try
        { dying.Disable(); }
        catch { }
        try
        { dying.Dispose(); }
        catch(Exception e) { log.Debug($"[gameaudio] the hook would not dispose: {e.GetType().Name}: {e.Message}"); }
    }
    // ------------------------------------------------------------------- resolution

    private unsafe void Resolve()
    {
        // Set first, so a resolution that fails partway is not retried.
        resolved = true;
        // A client build mismatch refuses everything before any scan or memory read.
        if(!World.ClientBuildPin.Matches)
        {
            failures.Add(World.ClientBuildPin.Refusal);
            return;
        }
        moduleStart = scanner.Module.BaseAddress;
        moduleEnd = moduleStart + scanner.Module.ModuleMemorySize;
        var direct = Unique(VoiceAnglesSignature, "the voice angle setter");
        // The setter is kept only when its tail jump lands on code with the expected prologue.
        if(direct != 0 && Follow(direct + 24, 0xE9, VoicePannerShape, "the voice angle setter's jump") != 0)
            voiceAngles = direct;

        var index = Unique(BusLookupSignature, "the bus lookup");
        if(index != 0 && Follow(index + 14, 0xE8, BusIndexShape, "the bus lookup's index call") != 0)
            busTable = Rip(index, 10, 14, "the bus table");
        var walk = Unique(BusLengthSignature, "the bus-table walk");
        if(walk != 0)
        {
            // The walk's own table operand at offset 3 is cross-checked against the lookup's; a
            // mismatch is refused only when both resolved.
            var tableFromWalk = Rip(walk, 3, 7, "the bus-table walk's table");
            var length = Follow(walk + 7, 0xE8, BusLengthShape, "the bus-table length call");
            if(tableFromWalk != 0 && busTable != 0 && tableFromWalk != busTable)
                failures.Add($"the bus-table walk names table 0x{tableFromWalk:X}, not the lookup's 0x{busTable:X}");
            else if(length != 0)
            {
                // The length routine loads an immediate and returns it, so the count is the int
                // right after the opcode byte: an immediate of 20 gives busCount 20, while 0 or 40
                // is refused.
                var n = *(int*)(length + 1);
                if(n is < 1 or > MaxBuses)
                    failures.Add($"the bus-table length {n} is outside 1 to {MaxBuses}");
                else
                    busCount = n;
            }
        }
        var channelGetter = Unique(ChannelGetterSignature, "the bus-channel getter");
        if(channelGetter != 0)
        {
            busChannels = Rip(channelGetter, 26, 30, "the bus channel count");
            // The Immerse flag's address comes from the getter's own RIP-relative load at offset
            // 2, ending at 6.
            var getter = Follow(channelGetter + 9, 0xE8, ImmerseGetterShape, "the Immerse getter call");
            if(getter != 0)
                immerseFlag = Rip(getter, 2, 6, "the Immerse flag");
        }
        var forwarder = Unique(ListenerManagerSignature, "the pan-law forwarder");
        if(forwarder != 0)
            listenerSlot = Rip(forwarder, 7, 11, "the listener manager");

        busVtable = Vtable(BusVtableSignature, 21, 25, "the bus vtable");

        outputVtable = Vtable(OutputVtableSignature, 31, 35, "the output vtable");
        equaliserVtable = Vtable(EqualiserVtableSignature, 17, 21, "the equaliser vtable");
        reverbVtable = Vtable(ReverbVtableSignature, 17, 21, "the reverb vtable");

        // The hook is created only when every anchor resolved; any failure leaves it null, and
        // Toggle reports the reasons.
        if(failures.Count == 0)
            CreateHook();
    }

    /// <summary>An anchor is usable only when its signature matches exactly once; a match count other
    /// than one is refused with that count named.</summary>
    private nint Unique(string signature, string what)
    {
        // Every match in the text section is returned, so a pattern matching nowhere or more than
        // once is told apart by its count.
        Span<IntPtr> matches = scanner.ScanAllText(signature);
        if(matches.Length == 1)
            return matches[0];
        failures.Add($"{what}: its signature matched {matches.Length} times, not once");
        return 0;
    }

    private nint Vtable(string signature, int operand, int end, string what)
    {
        var match = Unique(signature, what);
        return match == 0 ? 0 : Rip(match, operand, end, what);
    }

    private unsafe nint Rip(nint match, int operand, int end, string what)
    {
        // The displacement is relative to the instruction's end: a match at 0x1000 whose operand
        // at +3 holds 0x200, with end 7, resolves to 0x1207.
        var target = match + end + *(int*)(match + operand);
        if(target >= moduleStart && target < moduleEnd)
            return target;
        failures.Add($"{what}: its operand resolves outside the game module");
        return 0;
    }

    /// <summary>Follows a single jump or call from a matched prologue and confirms the machine-code
    /// shape its target must still have, so a client whose routine has moved or changed is refused on
    /// what is in it rather than called.</summary>
    private unsafe nint Follow(nint site, byte opcode, string shape, string what)
    {
        // Only 5-byte relative forms are followed. The target is the site plus 5 plus the signed
        // 32-bit displacement at site + 1.
        if(*(byte*)site != opcode)
        {
            failures.Add($"{what}: no relative {(opcode == 0xE8 ? "call" : "jump")} where expected");
            return 0;
        }
        var target = site + 5 + *(int*)(site + 1);
        if(target < moduleStart || target >= moduleEnd)
        {
            failures.Add($"{what}: its target is outside the game module");
            return 0;
        }
        // The shape has two hex characters per byte, and "??" skips a byte. "B8????????C3" checks
        // B8 at the target, skips four bytes, and checks C3 at +5.
        for(var i = 0; i < shape.Length / 2; i++)
        {
            var want = shape.Substring(i * 2, 2);
            if(want != "??" && *(byte*)(target + i) != byte.Parse(want, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            {
                failures.Add($"{what}: its target does not have the traced shape");
                return 0;
            }
        }
        return target;
    }

    private void CreateHook()
    {
        try
        {
            hook = interop.HookFromAddress<VoiceAnglesDelegate>(voiceAngles, OnVoiceAngles);
            // A hook at another address, or one already enabled, is refused. Then original stays
            // null and the hook is disposed below.
            if(hook.Address != voiceAngles)
                failures.Add($"the hook landed on 0x{hook.Address:X} rather than 0x{voiceAngles:X}");
            else if(hook.IsEnabled)
                failures.Add("the hook was already enabled before the probe enabled it");
            else
                original = hook.OriginalDisposeSafe;
        }
        catch(Exception e)
        {
            failures.Add($"the hook could not be created: {e.GetType().Name}: {e.Message}");
        }
        if(failures.Count > 0 && hook is not null)
        {
            try
            { hook.Dispose(); }
            catch { }
            hook = null;
        }
    }

    // ------------------------------------------------------------------- session control, game thread only

    private unsafe void Start()
    {
        // Records left Ready by an earlier session are released so they are not reported as this
        // session's voices.
        for(var i = 0; i < Slots; i++)
            if(Volatile.Read(ref slots[i].State) == SlotReady)
                Volatile.Write(ref slots[i].State, SlotFree);
        atEnable.Clear();
        lastSeen.Clear();
        threadsSeen.Clear();
        // Calls made while the probe was off are not counted in the first snapshot.
        callsAtLastSnapshot = Interlocked.Read(ref calls);
        on = true;
        startedAt = Environment.TickCount64;
        nextSnapshot = startedAt + SnapshotIntervalMilliseconds;
        Write($"[gameaudio] probe on, framework thread {Environment.CurrentManagedThreadId}; anchors: angle setter "
            + $"{Relative(voiceAngles)}, bus table {Relative(busTable)} ({busCount} entries), bus channels "
            + $"{Relative(busChannels)}, Immerse flag {Relative(immerseFlag)}, listener manager slot "
            + $"{Relative(listenerSlot)}, vtables bus {Relative(busVtable)} output {Relative(outputVtable)} "
            + $"equaliser {Relative(equaliserVtable)} reverb {Relative(reverbVtable)}; hook backend {hook!.BackendName}");
        // Start only runs with no failures, and every resolved anchor is a nonzero address inside
        // the module.
        Write($"[gameaudio] bus channels {*(int*)busChannels}, Immerse flag {*(int*)immerseFlag}");
        Write("[gameaudio] device mix-format channels: not read. " +
            "FUN_141EB3270 takes the device-table guard (FUN_141EA0990) and reaches the count through a virtual call " +
            "on the device's +0x28 object (FUN_141EB45E0, vtable +0x48); it is neither a plain field nor lock-free");
        // The speaker layout and the baseline graph are written before capturing is set and the
        // hook enabled, so no voice is captured before the baseline exists.
        WriteSpeakers();
        ReadBuses();
        CheckGraph(true);
        capturing = true;
        hook!.Enable();
    }

    private unsafe void WriteSpeakers()
    {
        // A zero manager is reported rather than read through.
        var manager = *(nint*)listenerSlot;
        if(manager == 0)
        {
            Write("[gameaudio] speaker configuration: not read, the listener manager does not exist");
            return;
        }
        var configuration = *(int*)(manager + ListenerConfiguration);
        if(configuration is < 0 or >= ListenerConfigurations)
        {
            Write($"[gameaudio] speaker configuration {configuration}: outside the client's five, speakers not read");
            return;
        }
        // Each configuration owns two bytes: the first is the speaker count, the second is printed
        // as it stands.
        var count = *(byte*)(manager + ListenerSpeakerCounts + configuration * 2);
        var tail = *(byte*)(manager + ListenerSpeakerCounts + configuration * 2 + 1);
        if(count > MaxSpeakers)
        {
            Write($"[gameaudio] speaker configuration {configuration}: speaker count {count} exceeds six, angles not read");
            return;
        }
        var angles = new StringBuilder();
        for(var i = 0; i < count; i++)
        {
            // Angles are six floats per configuration, so configuration 2's speaker 1 is at 0x250
            // + (2 * 6 + 1) * 4 = 0x284.
            var angle = *(float*)(manager + ListenerSpeakerAngles + (configuration * MaxSpeakers + i) * 4);
            angles.Append(CultureInfo.InvariantCulture, $" {angle:F4} rad ({angle * 180f / MathF.PI:F1} deg)");
        }
        Write($"[gameaudio] speaker configuration {configuration}: {count} speakers, second byte {tail}, angles{angles}");
    }

    // ------------------------------------------------------------------- the detour

    private void OnVoiceAngles(nint voice, float pan, float spread, float elevation, nint vector)
    {
        // Counted on every call, including while the probe is off but the hook is still enabled.
        Interlocked.Increment(ref calls);
        var passTo = original;
        // With no original, the call is not forwarded; it is counted as a detour fault and the
        // routine is skipped.
        if(passTo is null)
        {
            Interlocked.Increment(ref detourFaults);
            return;
        }
        // The game's routine runs before any measurement. An exception from it is outside the try
        // below and is not caught here.
        passTo.Invoke(voice, pan, spread, elevation, vector);
        // Everything after the forward is measurement, and it must never become the game's fault.
        try
        {
            if(capturing)
                Capture(voice, pan, spread, elevation, vector);
        }
        catch
        {
            Interlocked.Increment(ref detourFaults);
        }
    }

    // ------------------------------------------------------------------- the per-second snapshot (game thread)

    private void Snapshot(long now)
    {
        // Write only stops writing at the cap; the session itself ends here, at the next snapshot.
        if(capReached)
        {
            Stop($"the session limit of {MaxSessionLines} lines is reached");
            return;
        }
        var calledNow = Interlocked.Read(ref calls);
        var faulted = Interlocked.Read(ref detourFaults);
        Write($"[gameaudio] snapshot at {(now - startedAt) / 1000.0:F1} s: {calledNow - callsAtLastSnapshot} "
            + $"angle-setter calls since the last, {Interlocked.Read(ref collisions)} skipped on a busy slot so far"
            + (faulted != faultsReported ? $", detour faults now {faulted}" : string.Empty));
        callsAtLastSnapshot = calledNow;
        faultsReported = faulted;
        // ReadBuses refreshes the bus and output lists before WriteVoices, because Label names
        // send targets from those lists.
        WriteListener();
        ReadBuses();
        WriteVoices();
        CheckGraph(false);
    }

    private void WriteVoices()
    {
        var written = 0;
        var unwritten = 0;
        for(var i = 0; i < Slots; i++)
        {
            ref var r = ref slots[i];
            if(Volatile.Read(ref r.State) != SlotReady)
                continue;
            // The record is copied before the slot is freed, so the detour can refill the slot
            // while this copy is formatted.
            var record = r;
            Volatile.Write(ref r.State, SlotFree);
            // Counts every drained slot. Slots beyond the per-snapshot limit are still freed, so
            // 30 ready records give 24 voice lines and one line saying 6 more.
            unwritten++;
            // A calling thread is named only the first time it appears in a session, since Start
            // clears threadsSeen.
            if(!threadsSeen.Contains(record.Thread))
            {
                threadsSeen.Add(record.Thread);
                Write($"[gameaudio] the angle setter ran on managed thread {record.Thread} (the framework thread is {Environment.CurrentManagedThreadId})");
            }
            if(written >= MaxVoiceLinesPerSnapshot)
                continue;
            written++;
            Write(DescribeVoice(ref record));
        }
        if(unwritten <= written)
            return;
        Write($"[gameaudio] {unwritten - written} more voices this second, not listed");
    }

    // ------------------------------------------------------------------- the bus inventory

    private unsafe void ReadBuses()
    {
        // A table entry is kept only when its first pointer is the bus vtable; otherwise its cache
        // entry is zero. Outputs are send targets whose first pointer is the output vtable, each
        // listed once.
        outputs.Clear();
        for(var i = 0; i < busCount; i++)
        {
            var candidate = *(nint*)(busTable + i * 8);
            buses[i] = candidate != 0 && *(nint*)candidate == busVtable ? candidate : default;
            if(buses[i] == default) continue;
            var sends = *(int*)(candidate + BusSendCount);
            // A bus with an out-of-range send count contributes no outputs.
            if(sends is < 0 or > MaxBusSends)
                continue;
            for(var s = 0; s < sends; s++)
            {
                var target = *(nint*)(candidate + BusSends + s * 16);
                if(target != 0 && *(nint*)target == outputVtable && !outputs.Contains(target))
                    outputs.Add(target);
            }
        }
    }

    /// <summary>
    /// With baseline true every entry is recorded as its at-enable state; otherwise only entries
    /// whose text changed are written. Reverbs are keyed by address, equalisers by address and
    /// band.
    /// </summary>
    private unsafe void CheckGraph(bool baseline)
    {
        for(var b = 0; b < busCount; b++)
        {
            var bus = buses[b];
            if(bus == 0)
            {
                // The table entry is read again to tell an empty entry from one whose vtable did
                // not match.
                Report(baseline, $"bus{b}", $"bus {b}: {(*(nint*)(busTable + b * 8) == 0 ? "empty" : "not a bus (vtable differs)")}");
                continue;
            }
            Report(baseline, $"bus{b}", DescribeBus(b, bus));
            var effects = *(int*)(bus + BusEffectCount);
            if(effects is < 0 or > MaxBusEffects)
                continue;
            for(var e = 0; e < effects; e++)
            {
                var effect = *(nint*)(bus + BusEffects + e * 8);
                if(effect == 0)
                    continue;
                if(*(nint*)effect == equaliserVtable)
                    CheckEqualiser(baseline, b, effect);
                else if(*(nint*)effect == reverbVtable)
                    Report(baseline, $"reverb{effect:X}", DescribeReverb(b, effect));
            }
        }
        foreach(var output in outputs)
            Report(baseline, $"output{output:X}", DescribeOutput(output));
    }

    /// <summary>
    /// Builds the bus's one-line report: its name and address, each effect's label, and each send's
    /// target and level.
    /// </summary>
    private unsafe string DescribeBus(int id, nint bus)
    {
        var parts = new StringBuilder();
        parts.Append(CultureInfo.InvariantCulture, $"bus {id} \"{Ascii(bus + BusName, BusNameRoom)}\" 0x{bus:X}:");
        var effects = *(int*)(bus + BusEffectCount);
        if(effects is < 0 or > MaxBusEffects)
            parts.Append(CultureInfo.InvariantCulture, $" effect count {effects} out of range, not read;");
        else
        {
            parts.Append(CultureInfo.InvariantCulture, $" effects {effects}");
            for(var e = 0; e < effects; e++)
                parts.Append(CultureInfo.InvariantCulture, $" [{EffectLabel(*(nint*)(bus + BusEffects + e * 8))}]");
            parts.Append(';');
        }
        var sends = *(int*)(bus + BusSendCount);
        if(sends is < 0 or > MaxBusSends)
            parts.Append(CultureInfo.InvariantCulture, $" send count {sends} out of range, not read");
        else
        {
            parts.Append(CultureInfo.InvariantCulture, $" sends {sends}");
            for(var s = 0; s < sends; s++)
            {
                var target = *(nint*)(bus + BusSends + s * 16);
                // Each send's level is the float at +8 of its 16-byte pair.
                var level = *(float*)(bus + BusSends + s * 16 + 8);
                parts.Append(CultureInfo.InvariantCulture, $" [{Label(target)} level {level:G9}]");
            }
        }
        return parts.ToString();
    }

    /// <summary>
    /// Reports the first lane's dry gain and whether all eight lanes hold the same value.
    /// </summary>
    private unsafe string DescribeReverb(int busId, nint reverb)
    {
        // The dry channels and whether the eight lanes carry one value.
        var dry = new ReadOnlySpan<float>((void*)(reverb + ReverbDryGain), Lanes);
        var equal = true;
        for(var i = 1; i < Lanes; i++)
            equal &= BitConverter.SingleToInt32Bits(dry[i]) == BitConverter.SingleToInt32Bits(dry[0]);
        return string.Create(CultureInfo.InvariantCulture,
            $"reverb 0x{reverb:X} on bus {busId}: dry gain D {dry[0]:G9}, lanes 0-7 {(equal ? "equal" : "DIFFER")}");
    }

    /// <summary>
    /// Reports the output's name, type and both gain factors, with G as their product.
    /// </summary>
    private unsafe string DescribeOutput(nint output)
    {
        var gain = *(float*)(output + OutputGain);
        var vector = *(float*)(output + OutputGainVector);
        var type = *(int*)(output + OutputType);
        return string.Create(CultureInfo.InvariantCulture,
            $"output \"{Ascii(output + OutputName, OutputNameRoom)}\" 0x{output:X} type {type}: +0xB4 {gain:G9} x +0xE0 {vector:G9} = G {gain * vector:G9}");
    }

    /// <summary>
    /// A baseline report overwrites both maps. A later report is written only when its text differs
    /// from the last one seen for the key, and it quotes the at-enable text, or "absent" for a key
    /// first seen after enabling.
    /// </summary>
    private void Report(bool baseline, string key, string text)
    {
        if(baseline)
        {
            atEnable[key] = text;
            lastSeen[key] = text;
            Write($"[gameaudio] at enable: {text}");
            return;
        }
        if(lastSeen.TryGetValue(key, out var before) && before == text)
            return;
        lastSeen[key] = text;
        Write($"[gameaudio] CHANGED: {text} | at enable: {(atEnable.TryGetValue(key, out var begun) ? begun : "absent")}");
    }

    /// <summary>
    /// Names a pointer by the current bus cache first, then the output list, and otherwise prints
    /// it raw.
    /// </summary>
    private string Label(nint target)
    {
        if(target == 0)
            return "null";
        for(var i = 0; i < busCount; i++)
            if(buses[i] == target)
                return $"bus {i} \"{Ascii(target + BusName, BusNameRoom)}\"";
        foreach(var output in outputs)
            if(output == target)
                return "output \"" + Ascii(target + OutputName, OutputNameRoom) + "\"";
        return $"0x{target:X} (not a bus or known output)";
    }

    /// <summary>
    /// Tells effects apart only by their first pointer against the two resolved effect vtables;
    /// others print their vtable module-relative.
    /// </summary>
    private unsafe string EffectLabel(nint effect)
    {
        if(effect == 0)
            return "null";
        var vtable = *(nint*)effect;
        if(vtable == equaliserVtable)
            return $"equaliser 0x{effect:X}";
        if(vtable == reverbVtable)
            return $"reverb 0x{effect:X}";
        return $"0x{effect:X} vtable {Relative(vtable)}";
    }

    /// <summary>
    /// Returns the text up to the first NUL. A non-printable byte, or no NUL within room bytes,
    /// gives "?", so "Main" followed by a NUL gives "Main".
    /// </summary>
    private static unsafe string Ascii(nint at, int room)
    {
        Span<char> chars = stackalloc char[room];
        for(var i = 0; i < room; i++)
        {
            var b = *(byte*)(at + i);
            if(b == 0)
                return new string(chars[..i]);
            if(b is < 32 or > 126)
                return "?";
            chars[i] = (char)b;
        }
        return "?";
    }

    /// <summary>
    /// Addresses inside the module print as "+0x" offsets, which do not depend on where the module
    /// loaded.
    /// </summary>
    private string Relative(nint address) =>
        address >= moduleStart && address < moduleEnd ? $"+0x{address - moduleStart:X}" : $"0x{address:X}";

    // ------------------------------------------------------------------- helpers

    private void Write(string text)
    {
        // The first refused line sets capReached; the line count never passes the cap.
        if(linesWritten >= MaxSessionLines)
        {
            capReached = true;
            return;
        }
        linesWritten++;
        log.Debug(text);
    }

    /// <summary>
    /// Offsets within one band's stage; each name is read as eight float lanes and printed in this
    /// order.
    /// </summary>
    private static readonly (string Name, int Offset)[] EqualiserCoefficients =
    {
        ("b0", 0x80), ("b1", 0xC0), ("b2", 0x100), ("a1", 0x000), ("a2", 0x040),
    };

    // ------------------------------------------------------------------- capture (the calling thread)

    /// <summary>
    /// Records one angle-setter call into the voice's slot. A slot still being written or not yet
    /// read by a snapshot is left alone and the call is counted as a collision.
    /// </summary>
    private unsafe void Capture(nint voice, float pan, float spread, float elevation, nint vector)
    {
        // The voice address picks the slot; its low four bits are alignment and carry nothing.
        var index = (int)((voice >> 4) & (Slots - 1));
        // Two voices whose addresses share bits 4 to 10 share a slot: 0x12345670 >> 4 = 0x1234567,
        // masked with 127 gives slot 103.
        ref var r = ref slots[index];
        // Only a Free slot is claimed. A slot still Writing, or Ready but not yet drained, keeps
        // its record, and this call counts as a collision.
        if(Interlocked.CompareExchange(ref r.State, SlotWriting, SlotFree) != SlotFree)
        {
            Interlocked.Increment(ref collisions);
            return;
        }
        r.Thread = Environment.CurrentManagedThreadId;
        r.Voice = voice;
        r.Vector = vector;
        r.Pan = pan;
        r.Spread = spread;
        r.Elevation = elevation;
        r.VectorRead = vector != 0;
        if(r.VectorRead)
        {
            r.Vector0 = *(float*)vector;
            r.Vector1 = *(float*)(vector + 4);
            r.Vector2 = *(float*)(vector + 8);
            r.VectorFlags = *(byte*)(vector + 12);
        }
        // A null voice gives zero channels and no source, and nothing is read through it.
        r.Channels = voice == 0 ? 0 : *(int*)(voice + VoiceChannels);
        r.Source = voice == 0 ? 0 : *(nint*)(voice + VoiceSource);
        r.SourceRead = r.Source != 0;
        r.SendCount = 0;
        if(r.SourceRead)
        {
            r.Volume = *(float*)(r.Source + SourceVolume);
            r.SendCount = *(int*)(r.Source + SourceSendCount);
            // Each send is a 16-byte target, level pair; a count out of range reads none.
            var sends = r.SendCount is < 0 or > MaxSourceSends ? 0 : r.SendCount;
            for(var s = 0; s < sends; s++)
            {
                r.SendTarget[s] = *(long*)(r.Source + SourceSends + s * 16);
                r.SendLevel[s] = *(float*)(r.Source + SourceSends + s * 16 + 8);
            }
        }
        // The volatile write publishes Ready only after every field is stored, so a reader that
        // sees Ready also sees the fields.
        Volatile.Write(ref r.State, SlotReady);
    }

    /// <summary>
    /// Pan is also shown in degrees: 1.5708 prints as 90.0 deg. Send targets are labelled from the
    /// latest ReadBuses, not from capture time.
    /// </summary>
    private unsafe string DescribeVoice(ref VoiceRecord record)
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture,
            $"[gameaudio] voice 0x{record.Voice:X}: pan {record.Pan:G6} ({record.Pan * 180f / MathF.PI:F1} deg), spread {record.Spread:G6}, elevation {record.Elevation:G6}");
        text.Append(record.VectorRead
            ? string.Create(CultureInfo.InvariantCulture, $", vector ({record.Vector0:G6}, {record.Vector1:G6}, {record.Vector2:G6}) flags 0x{record.VectorFlags:X2}")
            : ", no vector");
        text.Append(CultureInfo.InvariantCulture, $", {record.Channels} channels");
        if(!record.SourceRead)
            return text.Append(", no source").ToString();
        text.Append(CultureInfo.InvariantCulture, $", source 0x{record.Source:X} volume {record.Volume:G6}");
        if(record.SendCount is < 0 or > MaxSourceSends)
            return text.Append(CultureInfo.InvariantCulture, $", send count {record.SendCount} out of range").ToString();
        text.Append(CultureInfo.InvariantCulture, $", sends {record.SendCount}");
        for(var s = 0; s < record.SendCount; s++)
            text.Append(CultureInfo.InvariantCulture, $" [{Label((nint)record.SendTarget[s])} level {record.SendLevel[s]:G6}]");
        return text.ToString();
    }

    /// <summary>The listener manager's selected configuration and its matrix, four rows of four.</summary>
    private unsafe void WriteListener()
    {
        // Always reported as non-baseline, so the first snapshot writes the listener as CHANGED
        // with "at enable: absent", and afterwards only when it changes.
        var manager = *(nint*)listenerSlot;
        if(manager == 0)
        {
            Report(false, "listener", "listener: the listener manager does not exist");
            return;
        }
        var matrix = new Span<float>((void*)(manager + ListenerMatrix), 16);
        Report(false, "listener", $"listener 0x{manager:X}: selected {*(int*)(manager + ListenerSelected)}, matrix "
            + $"{FormatRow(matrix, 0)} | {FormatRow(matrix, 4)} | {FormatRow(matrix, 8)} | {FormatRow(matrix, 12)}");
    }

    /// <summary>
    /// Reports the equaliser's bands that run: each coefficient's first lane, and whether all
    /// eight lanes carry the same value.
    /// </summary>
    private unsafe void CheckEqualiser(bool baseline, int bus, nint equaliser)
    {
        // Each running band gets its own report key, so one band can change without the others
        // being rewritten.
        var bands = *(int*)(equaliser + EqualiserBandCount);
        if(bands is < 0 or > EqualiserBandsRun)
        {
            Report(baseline, $"eq{equaliser:X}", $"equaliser 0x{equaliser:X} on bus {bus}: band count {bands} out of range, not read");
            return;
        }
        for(var band = 0; band < bands; band++)
        {
            var stage = equaliser + EqualiserStages + band * EqualiserBandSize;
            var text = new StringBuilder();
            text.Append(CultureInfo.InvariantCulture, $"equaliser 0x{equaliser:X} on bus {bus} band {band}:");
            foreach(var (name, offset) in EqualiserCoefficients)
            {
                var lanes = new ReadOnlySpan<float>((void*)(stage + offset), Lanes);
                var equal = true;
                for(var i = 1; i < Lanes; i++)
                    equal &= BitConverter.SingleToInt32Bits(lanes[i]) == BitConverter.SingleToInt32Bits(lanes[0]);
                text.Append(CultureInfo.InvariantCulture, $" {name} {lanes[0]:G9}{(equal ? string.Empty : " (lanes DIFFER)")}");
            }
            Report(baseline, $"eq{equaliser:X}.{band}", text.ToString());
        }
    }

    /// <summary>
    /// Formats four consecutive values from index at; rows start at 0, 4, 8 and 12 of the 16-float
    /// matrix.
    /// </summary>
    internal static string FormatRow(Span<float> m, int at) =>
        $"{m[at]:F4} {m[at + 1]:F4} {m[at + 2]:F4} {m[at + 3]:F4}";
}
