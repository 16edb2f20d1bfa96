/*
 * Lets the mod's world sounds take obstruction from the game's own obstruction query, and in
 * developer mode measures how that query behaves. The first update resolves game code by unique
 * byte signatures and checks each followed call and vtable slot against expected bytes. Any
 * mismatch turns the feature off for the session with every reason joined into one log line;
 * otherwise the native buffers and config block are allocated. Each later update collects up to 25
 * positioned cues as points, runs and applies them, and in developer mode gathers statistics that
 * Report writes about every five seconds, up to a per-session line cap. The inside, off and
 * stopped flags order and latch all of this.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.World;

namespace XivAccess.Audio;

internal sealed unsafe partial class NavObstruction : IDisposable
{
   // The driver's tick, and the offsets of its rip-relative operands: the lock, the
   // EnterCriticalSection import, the listener manager and the engine manager.
   private const string DriverTickSignature = "40 53 48 83 EC 20 8B D9 48 8D 0D ?? ?? ?? ?? FF 15 ?? ?? ?? ?? E8 ?? ?? ?? ?? 8B C8 2B 0D ?? ?? ?? ?? 85 DB 48 89 05 ?? ?? ?? ?? 0F 48 D9 80 3D ?? ?? ?? ?? 00 74 ?? 48 63 C3 48 89 05 ?? ?? ?? ?? 48 8B 0D ?? ?? ?? ?? 48 85 C9 74 ?? 48 83 3D ?? ?? ?? ?? 00 74 ??";
   /// <summary>
   /// Rip adds each End to the 32-bit displacement read at its Operand, so End must be where the
   /// instruction holding that displacement finishes.
   /// </summary>
   private const int DriverLockOperand = 11;
   /// <summary>
   /// For the lock operand at 11, the relative target is counted from byte 15 of the match.
   /// </summary>
   private const int DriverLockEnd = 15;
   private const int DriverEnterOperand = 17;
   private const int DriverEnterEnd = 21;
   private const int DriverListenerOperand = 68;
   private const int DriverListenerEnd = 72;
   private const int DriverEngineOperand = 80;
   /// <summary>
   /// The engine operand ends five bytes past its start, not four like the others, because one more
   /// byte follows the displacement before that instruction ends.
   /// </summary>
   private const int DriverEngineEnd = 85;
   // The engine manager.
   private const string EngineManagerSignature = "0F B6 93 E5 02 00 00 48 8B 0D ?? ?? ?? ?? E8";
   // The query, its call site, and the transcribed region around its gather.
   private const string QueryEntrySignature = "40 55 53 41 57 48 8D AC 24 E0 ED FF FF B8 20 13 00 00 E8 ?? ?? ?? ?? 48 2B E0 48 8B 05 ?? ?? ?? ?? 48 33 C4 48 89 85 40 11 00 00 48 8B 85 60 12 00 00 0F 57 C0 4C 8B BD 68 12 00 00 0F 57 C9 48 89 B4 24 18 13 00 00 48 8B DA 48 89 BC 24 10 13 00 00 48 8B BD 70 12 00 00 4C 89 A4 24 08 13 00 00 4C 8B E1";
   /// <summary>
   /// Signatures with spaces go to the scanner; shapes without spaces are compared in place by
   /// Matches, two hex characters per byte.
   /// </summary>
   private const string QueryCallSignature = "F6 40 0C 04 0F 85 ?? ?? ?? ?? 48 8D 44 24 48 4D 8B CF 48 89 44 24 38 4C 8D 44 24 40 48 8D 44 24 4C 48 8B CF 48 89 44 24 30 48 8D 54 24 50 48 8D 44 24 44 48 89 44 24 28 48 8D 45 A0 48 89 44 24 20 E8 ?? ?? ?? ??";
   /// <summary>
   /// Offset within the call-site match of the relative call that must land on the query's entry.
   /// </summary>
   private const int QueryCallSite = 0x41;
   private const string QueryGatherRegionShape =
      "FF9030010000488D5588488BC84C8B0041FF5060F30F1003F30F104D880F2FC17607F30F114DB8EB0AF30F1145B8F30F104588F30F104D8CF30F1145A8F30F1043040F2FC17607F30F114DBCEB0AF30F1145BCF30F10458CF30F104D90F30F1145ACF30F1043080F2FC17607F30F114DC0EB0AF30F1145C0F30F10459041C6842410050000004180BC244005000000F30F1145B0740E498D8C2418050000FF15????????4180BC24D800000000740E498D8C24B0000000FF15????????33F641397424687E3533FF0F1F840000000000498B8C24A80000004C8D45A8488D55B8488B0C0FE8????????FFC6";
   /// <summary>
   /// The region shape is compared starting 0x110 bytes into the query's entry.
   /// </summary>
   private const int QueryGatherRegion = 0x110;
   /// <summary>
   /// Offset from the query's entry of the call Follow resolves to the gather routine.
   /// </summary>
   private const int QueryGatherCall = 0x1F4;
   private const string GatherShape =
      "4055415441554883EC40807920004D8BE04C8BEA488BE90F84????????807921000F85????????488B412848895C2468488D99780100004889442460488B411048897424384C897424284C897C24204C8B70584C0B7130488BCB48895C2478C6432801FF15????????33D2488D4D68E8????????488BF04885C00F84????????488B5C246048897C2430660F1F440000488B3E488BCFE8????????0FB6C8488BD348D3EAF6C2017438498BC648D3E8A801752E488BCFE8????????84C07422488B074D8BC4498BD5488BCFFF90B80000003C01750C488B4D10488BD7E8????????488BD6488D4D68E8????????488BF04885C0759B488B5C2478488B7C2430807B28004C8B7C24204C8B742428488B7424387409488BCBFF15????????488B5C24684883C440415D415C5DC3";
   /// <summary>
   /// Each Gather offset is counted from the gather's entry and must point at a relative call
   /// opcode.
   /// </summary>
   private const int GatherListHeadCall = 0x6F;
   /// <summary>
   /// Both list-step calls must reach one function; Resolve records a failure if they differ.
   /// </summary>
   private const int GatherListNextCall = 0xE8;
   private const int GatherGroupCall = 0x96;
   private const int GatherEnabledCall = 0xB6;
   private const int GatherPushCall = 0xDC;
   private const string ListStepShape = "4885D2740A488B4118488B441008C3488B01C3";
   private const string GroupShape = "488B41284885C07501C30FB64005C3";
   private const string EnabledShape = "0FB681080100002401C3";
   /// <summary>
   /// Scanned as a unique signature, then compared with the address the gather's push call reaches.
   /// </summary>
   private const string PushSignature = "0F B6 81 10 05 00 00 3C 40 73 0F 48 89 94 C1 10 03 00 00 0F B6 81 10 05 00 00 FE C0 88 81 10 05 00 00 C3";
   // The four classes' constructors each name their vtable.
   private const string BoardConstructorSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B FA 48 8B D9 E8 ?? ?? ?? ?? F3 0F 10 0D ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 8B B0 01 00 00 48 89 03 E8";
   private const string BoxConstructorSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B FA 48 8B D9 E8 ?? ?? ?? ?? F3 0F 10 0D ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 8B A0 01 00 00 48 89 03 E8";
   private const string PolylineConstructorSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B DA 48 8B F9 E8 ?? ?? ?? ?? F3 0F 10 0D ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 8F A0 01 00 00 48 89 07 E8";
   private const string PolygonConstructorSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B FA 48 8B D9 E8 ?? ?? ?? ?? F3 0F 10 0D ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 8B A8 01 00 00 48 89 03 48 C7 83 A0 01 00 00 00 00 00 00 E8";
   /// <summary>
   /// Offset in each constructor match of the call to the base constructor that all four must
   /// share.
   /// </summary>
   private const int ClassBaseCall = 16;
   /// <summary>
   /// The vtable address is read rip-relative from bytes 32..35, counted from byte 36.
   /// </summary>
   private const int ClassVtableOperand = 32;
   private const int ClassVtableEnd = 36;
   // The overlap test every class overrides (vf+0xB8).
   private const string OverlapShape = "F30F1081800100000F2F02724BF3410F10000F2F8170010000723DF30F1081840100000F2F4204722FF3410F1040040F2F81740100007220F30F1081880100000F2F42087212F3410F1040080F2F81780100007203B001C332C0C3";
   /// <summary>
   /// Each resolved vtable's entry at this offset must match OverlapShape.
   /// </summary>
   private const int OverlapSlot = 0xB8;
   // The engine's two slots this samples, and their bodies: its listener (vf+0x130) and
   // its process mode (vf+0x58).
   private const int EngineListenerSlot = 0x130;
   /// <summary>
   /// Checked against the engine manager's live vtable in VerifyEngine, not at resolve time.
   /// </summary>
   private const string EngineListenerShape = "488B4108C3";
   private const int EngineModeSlot = 0x58;
   private const string EngineModeShape = "8B4148C3";
   // The listener manager's two slots: its position (vf+0x60) and its matrix (vf+0xB8).
   private const int ListenerPositionSlot = 0x60;
   /// <summary>
   /// Like the engine slots, the listener slots are checked only once a live listener object
   /// exists.
   /// </summary>
   private const string ListenerPositionShape = "4883797800750332C0C30F108184000000B0010F1102C3";
   private const int ListenerMatrixSlot = 0xB8;
   private const string ListenerMatrixShape = "4883797800750332C0C30F1081A4000000B0010F11020F1081B40000000F1142100F1081C40000000F1142200F1081D40000000F114230C3";

   /// <summary>
   /// Sizes the point and voice arrays; voice 0 belongs to the beacon, so Collect takes at most 25
   /// cues, giving voices 1 to 25.
   /// </summary>
   private const int MaxPoints = 26;
   /// <summary>
   /// Converted to Stopwatch ticks for the config: at a frequency of 10,000,000, 10,000,000 × 2000
   /// / 1,000,000 gives 20,000 ticks.
   /// </summary>
   private const long BudgetMicroseconds = 2000;
   /// <summary>
   /// The class count, also used to size the per-kind arrays, since there are four kinds too.
   /// </summary>
   private const int Classes = 4;
   /// <summary>
   /// Session cap shared by report and census lines, enforced through Line.
   /// </summary>
   private const int MaxLines = 2000;
   /// <summary>
   /// The fifth name labels the census's fifth count; Resolve only uses the first four.
   /// </summary>
   private static readonly string[] ClassNames = { "board", "box", "polyline", "polygon", "other" };
   /// <summary>
   /// Indexed by ObstructionStatus, so the order must follow that enum exactly.
   /// </summary>
   private static readonly string[] StatusNames = {
      "ok", "busy (re-entered)", "arguments", "no engine", "engine of another class",
      "engine mode not 1 or 3", "no listener", "listener of another class",
      "no listener matrix", "engine lock held by another thread", "scene count",
      "null scene", "scene of another engine", "scene lock held by another thread",
      "null object", "object of an unknown class", "walk bound",
      "position not finite", "over 64 candidates", "over the tick's time budget",
   };
   /// <summary>
   /// Indexed by Kind; the order must follow that enum.
   /// </summary>
   private static readonly string[] KindNames = { "beacon", "people", "walls", "tracking" };
   private static readonly int[] RampInTail = { 16, 0, 0, 8 };

   private readonly ISigScanner scanner;
   private readonly Journal log;
   private readonly string pluginDirectory;
   private readonly BeaconDriver beacon;
   private readonly WorldSoundDriver world;
   private readonly IClientState clientState;
   private readonly IObjectTable objects;
   private readonly GameSound gameSound;
   private readonly NavInjection injection;
   /// <summary>
   /// Filled while Resolve runs; if any entry is present, Resolve turns the feature off and writes
   /// them all.
   /// </summary>
   private readonly List<string> failures = new();

   /// <summary>
   /// Parallel arrays indexed by point number: the point's kind, the voice slot it feeds, and the
   /// key of the cue it came from.
   /// </summary>
   private readonly Kind[] kinds = new Kind[MaxPoints];
   private readonly int[] voices = new int[MaxPoints];
   private readonly ulong[] keys = new ulong[MaxPoints];

   /// <summary>
   /// Set at the start of Resolve, so a failed resolve is never retried.
   /// </summary>
   private bool resolved;
   /// <summary>
   /// Once set, Collect returns nothing and Run is never called again in the session.
   /// </summary>
   private bool off;
   private nint moduleStart;
   private nint moduleEnd;
   private nint engineSlot;
   private NativeConfig* config;
   private NativePoint* points;
   private NativeResult* results;
   /// <summary>
   /// Allocated in the constructor rather than in Resolve, so Stop can always write to them even
   /// when resolution failed.
   /// </summary>
   private readonly NativeVoiceIn* voiceIn;
   private readonly NativeVoiceOut* voiceOut;
   private NativeTick* tick;
   /// <summary>
   /// Guards OnUpdate against re-entry; a nested call is counted as a Busy refusal.
   /// </summary>
   private bool inside;
   private bool stopped;
   // Starts paused, so the first developer tick opens the first interval (else the first report
   // would span from the clock's zero).
   private bool paused = true;
   /// <summary>
   /// Milliseconds from the previous Elapsed call; timed is false until the first one.
   /// </summary>
   private long lastMilliseconds;
   private bool timed;
   private long intervalStart;
   private long nextReport;
   private int linesWritten;
   private long lockedTicks;
   private long queries;
   private long hits;
   private long diffracted;
   private long candidateSum;
   private uint candidateMax;
   private long callTicks;
   private long callMax;
   private long waitTicks;
   private long waitMax;
   private long heldTicks;
   private long heldMax;
   private long unpositioned;
   private readonly long[] kindQueries = new long[Classes];
   private readonly long[] kindHits = new long[Classes];
   /// <summary>
   /// Refusal counts indexed by ObstructionStatus, cleared every interval.
   /// </summary>
   private readonly long[] refusals = new long[(int)ObstructionStatus.Count];
   private ulong inventorySignature;
   private bool inventoryLogged;
   /// <summary>
   /// Number of shape records the inventory buffer holds.
   /// </summary>
   private const int InventoryCapacity = 64;
   private const int MaxShapeLines = 1500;
   private const int MaxFirstMetLines = 200;
   private const int MaxEventLines = 400;
   /// <summary>
   /// How many candidates one query result keeps, matching the four-entry fixed arrays in
   /// NativeResult.
   /// </summary>
   private const int Stored = 4;
   /// <summary>
   /// A shape outcome is either -1 for untested or an OR of the three bit flags below.
   /// </summary>
   private const int ShapeUntested = -1;
   private const int ShapeCrosses = 1;
   private const int ShapeOriginInside = 2;
   private const int ShapeEmitterInside = 4;
   private NativeShape* shapes;
   /// <summary>
   /// Maps an object address to its shape number and class from the last inventory; cleared on each
   /// zone change.
   /// </summary>
   private readonly Dictionary<ulong, (int Number, uint Class)> shapeNumbers = new();
   private int shapeLines;
   private int firstMetLines;
   private int eventLines;
   private long candidatePoints;
   private long candidateRecords;
   private long candidatesUnrecorded;
   private long boxEntered;
   private long crossings;
   private long originInside;
   private long emitterInside;
   private long untested;
   private long crossedNoHit;
   private long hitUncrossed;
   /// <summary>
   /// Per-object candidate counts for the current interval, keyed by object address.
   /// </summary>
   private readonly Dictionary<ulong, Tally> tallies = new();
   private long diffractionPoints;
   private long curveTurned;
   private long keyMismatches;
   private long notApplied;
   private readonly long[] kindTicks = new long[Classes];
   private readonly long[] kindMuffled = new long[Classes];
   private readonly float[] kindMinG = new float[Classes];
   private readonly float[] kindMinX = new float[Classes];
   private readonly long[] apparentUses = new long[Classes];
   private long listenerSamples;
   private double listenerOffsetSum;
   private double listenerRiseSum;
   private float listenerOffsetMax;
   private readonly HashSet<ulong> metInZone = new();
   private uint territory;
   private bool territoryKnown;
   private long territorySince;
   /// <summary>
   /// Set by every report and zone change so that a new census is requested.
   /// </summary>
   private bool censusDue = true;
   private int censuses;
   private uint censusScenes;
   private uint censusActive;
   /// <summary>
   /// Five counts each: the four classes and others, named by ClassNames.
   /// </summary>
   private readonly uint[] censusNow = new uint[5];
   private readonly uint[] censusMax = new uint[5];
   private readonly long[] censusRefusals = new long[(int)ObstructionStatus.Count];
   private readonly HashSet<ulong> disagreedThisInterval = new();
   /// <summary>
   /// Per-hit samples for the interval's min/median/max; presized to avoid growth and emptied by
   /// Clear.
   /// </summary>
   private readonly List<float> ga = new(4096);
   private readonly List<float> gb = new(4096);
   private readonly List<float> l = new(4096);
   private readonly List<float> lb = new(4096);
   private readonly List<float> d = new(4096);

   internal unsafe NavObstruction(ISigScanner scanner, Journal log, string pluginDirectory,
      BeaconDriver beacon, WorldSoundDriver world, IClientState clientState,
      IObjectTable objects, GameSound gameSound, NavInjection injection)
   {
      this.scanner = scanner;
      this.log = log;
      this.pluginDirectory = pluginDirectory;
      this.beacon = beacon;
      this.world = world;
      this.clientState = clientState;
      this.objects = objects;
      this.gameSound = gameSound;
      this.injection = injection;
      // Zeroed memory gives every voice slot an Id of zero.
      this.voiceIn = (NativeVoiceIn*)NativeMemory.AllocZeroed((nuint)(sizeof(NativeVoiceIn) * MaxPoints));
      this.voiceOut = (NativeVoiceOut*)NativeMemory.AllocZeroed((nuint)(sizeof(NativeVoiceOut) * MaxPoints));
   }

   internal void OnUpdate()
   {
      // After Stop or Dispose, updates return without counting anything.
      if (stopped)
      {
         return;
      }

      if (inside)
      {
         refusals[(int)ObstructionStatus.Busy]++;
         return;
      }

      inside = true;
      try
      {
         if (!resolved)
         {
            Resolve();
         }

         long now = Environment.TickCount64;
         bool developer = Journal.Developer;
         // Leaving developer mode pauses measuring; coming back starts a fresh interval so the
         // next report spans only the time since then.
         if (!developer)
         {
            paused = true;
         }
         else if (paused)
         {
            paused = false;
            Clear(now);
            // Forces NoteTerritory to take the current zone as new without writing a census for
            // the old one.
            territoryKnown = false;
         }

         if (developer)
         {
            NoteTerritory(now);
         }

         // Taken on every tick, even when off, so each value spans exactly one tick.
         int elapsed = Elapsed();
         int count = Collect();
         // Short-circuit order means Run is attempted only while enabled and with at least one
         // point.
         bool ran = !off && count > 0 && Run(count, developer);
         // Apply is still called when nothing ran, with ran false.
         Apply(count, ran, elapsed, developer);
         if (developer && now >= nextReport)
         {
            Report(now);
         }
      }
      finally
      {
         // Cleared even when a step throws, so later updates are not all refused as Busy.
         inside = false;
      }
   }

   /// <summary>
   /// Turns the query off (logging the reason once), then, only on the first call, resets every
   /// voice slot to Id zero with Direct 1 and passes them to the game sound module with a count of
   /// zero. A failure there is logged, not rethrown.
   /// </summary>
   internal void Stop(string why)
   {
      Off(why);
      if (stopped)
      {
         return;
      }

      stopped = true;
      try
      {
         for (int i = 0; i < MaxPoints; i++)
         {
            voiceIn[i] = new NativeVoiceIn { Direct = 1 };
         }

         gameSound.NavObstruct(voiceIn, 0, voiceOut);
      }
      catch (Exception ex)
      {
         log.Line("[navsound] the obstruction records could not be withdrawn: " + ex.GetType().Name + ": " + ex.Message);
      }
   }

   /// <summary>
   /// Sets off and stopped first so any later update returns at once; NativeMemory.Free does
   /// nothing for a null pointer, so this also works when Resolve never allocated.
   /// </summary>
   public void Dispose()
   {
      off = true;
      stopped = true;
      NativeMemory.Free(config);
      NativeMemory.Free(points);
      NativeMemory.Free(results);
      NativeMemory.Free(tick);
      InventoryDispose();
      NativeMemory.Free(voiceIn);
      NativeMemory.Free(voiceOut);
      // With points null, Add refuses any further writes.
      config = null;
      points = null;
      results = null;
      tick = null;
   }

   /// <summary>
   /// Logs only the first reason; later calls return quietly.
   /// </summary>
   private void Off(string why)
   {
      if (off)
      {
         return;
      }

      off = true;
      log.Line("[navsound] the game's obstruction query is off for this session: " + why
         + "; the mod's sounds take the game's unobstructed values (their distance level, filter amount 1, their true direction)");
   }

   /// <summary>
   /// Converts the Stopwatch timestamp to milliseconds: a raw value of 25,000,000 at a frequency of
   /// 10,000,000 gives 2500. The first call returns 0.
   /// </summary>
   private int Elapsed()
   {
      long raw = Stopwatch.GetTimestamp();
      long now = (long)((ulong)(raw * 1000) / (ulong)Stopwatch.Frequency);
      int elapsed = timed ? (int)(now - lastMilliseconds) : 0;
      lastMilliseconds = now;
      timed = true;
      return elapsed;
   }

   /// <summary>
   /// Runs once. It checks the client build, binds four kernel32 exports, and resolves the driver,
   /// listener and engine anchors, checking that they agree with each other. It then checks the
   /// query, its caller, the gather and its calls, and the four obstruction classes' vtables. Bind
   /// runs only if nothing has failed so far, and memory is allocated only after that still holds.
   /// </summary>
   private void Resolve()
   {
      resolved = true;
      if (!ClientBuildPin.Matches)
      {
         Off(ClientBuildPin.Refusal);
         return;
      }

      // The module range bounds every resolved address; InModule rejects anything outside it.
      moduleStart = scanner.Module.BaseAddress;
      moduleEnd = moduleStart + scanner.Module.ModuleMemorySize;
      nint enter = 0, leave = 0, tryEnter = 0, counter = 0;
      nint kernel;
      if (!NativeLibrary.TryLoad("kernel32.dll", out kernel)
         || !NativeLibrary.TryGetExport(kernel, "EnterCriticalSection", out enter)
         || !NativeLibrary.TryGetExport(kernel, "LeaveCriticalSection", out leave)
         || !NativeLibrary.TryGetExport(kernel, "TryEnterCriticalSection", out tryEnter)
         || !NativeLibrary.TryGetExport(kernel, "QueryPerformanceCounter", out counter))
      {
         failures.Add(
            "kernel32's EnterCriticalSection, LeaveCriticalSection, TryEnterCriticalSection or QueryPerformanceCounter could not be bound");
      }
      nint driverLock = 0;
      // A zero result from any of the three anchors skips all the cross-checks in the block below.
      nint driver = Unique(DriverTickSignature, "the driver tick FUN_141EF83E0");
      nint listenerTick = Unique(
         "48 83 EC 38 48 8B 0D ?? ?? ?? ?? 48 85 C9 74 ?? 48 8B 44 24 60 0F 28 DA 48 8B 11 0F 28 D1 48 89 44 24 28 0F 28 C8 4C 89 4C 24 20 FF 92 80 01 00 00",
         "the listener manager forwarder FUN_141EF9B60");
      nint engineManager = Unique(EngineManagerSignature, "the engine manager set-up");
      if (driver != 0 && listenerTick != 0 && engineManager != 0)
      {
         driverLock = Rip(driver, DriverLockOperand, DriverLockEnd, "the driver lock");
         nint driverEnter = Rip(driver, DriverEnterOperand, DriverEnterEnd, "the driver tick's EnterCriticalSection import");
         // The engine manager's slot comes from bytes 10..13 of its match, counted from byte 14.
         engineSlot = Rip(engineManager, 10, 14, "the engine manager slot");
         nint listenerManager = Rip(listenerTick, 7, 11, "the listener manager slot");
         // The driver tick's import slot must already hold the address kernel32 exports for
         // EnterCriticalSection.
         if (driverEnter != 0 && enter != 0 && *(nint*)driverEnter != enter)
         {
            failures.Add(
               $"the driver tick's EnterCriticalSection import holds 0x{*(nint*)driverEnter:X}, not kernel32's 0x{enter:X}");
         }

         // The driver tick must read the same listener global that the listener forwarder uses.
         if (Rip(driver, DriverListenerOperand, DriverListenerEnd, "the driver tick's listener operand")
             != listenerManager)
         {
            failures.Add("the driver tick's listener manager operand is not the listener anchor's");
         }

         if (Rip(driver, DriverEngineOperand, DriverEngineEnd, "the driver tick's engine operand") != engineSlot)
         {
            failures.Add("the driver tick's engine manager operand is not the engine anchor's");
         }
      }

      nint query = Unique(QueryEntrySignature, "the obstruction query FUN_141ECE690");
      nint callSite = Unique(QueryCallSignature, "the obstruction query's call site in FUN_141EDCF40");
      nint push = Unique(PushSignature, "the candidate push FUN_141ECE660");
      if (query != 0 && callSite != 0)
      {
         // An empty shape always matches, so Follow checks only the call opcode and the module
         // range here.
         nint called = Follow(callSite + QueryCallSite, 0xE8, string.Empty, "the obstruction query's call site");
         if (called != 0 && called != query)
         {
            failures.Add($"the query's call site calls 0x{called:X}, not its entry anchor 0x{query:X}");
         }

         if (!Matches(query + QueryGatherRegion, QueryGatherRegionShape))
         {
            failures.Add("the query's listener position, box, count clear, locks and scene loop are not as transcribed");
         }

         // If the gather does not match its shape, none of its inner calls are followed.
         nint gather = Follow(query + QueryGatherCall, 0xE8, GatherShape, "the gather FUN_141ED5830");
         if (gather != 0)
         {
            nint headStep = Follow(gather + GatherListHeadCall, 0xE8, ListStepShape, "the gather's list step (head)");
            nint nextStep = Follow(gather + GatherListNextCall, 0xE8, ListStepShape, "the gather's list step (next)");
            if (headStep != 0 && nextStep != 0 && headStep != nextStep)
            {
               failures.Add("the gather's two list steps call different functions");
            }

            Follow(gather + GatherGroupCall, 0xE8, GroupShape, "the gather's group read FUN_141EDBD90");
            Follow(gather + GatherEnabledCall, 0xE8, EnabledShape, "the gather's enable test FUN_141EDBB60");
            nint pushCall = Follow(gather + GatherPushCall, 0xE8, string.Empty, "the gather's push");
            if (pushCall != 0 && push != 0 && pushCall != push)
            {
               failures.Add($"the gather pushes through 0x{pushCall:X}, not the 64-slot push 0x{push:X}");
            }
         }
      }

      nint[] constructors = new nint[Classes];
      string[] signatures = { BoardConstructorSignature, BoxConstructorSignature,
         PolylineConstructorSignature, PolygonConstructorSignature };
      // The first base found becomes the reference; later constructors must reach the same one.
      nint sharedBase = 0;
      for (int i = 0; i < Classes; i++)
      {
         nint constructor = Unique(signatures[i], "the " + ClassNames[i] + " obstruction constructor");
         if (constructor == 0)
         {
            continue;
         }

         nint baseSite = Follow(constructor + ClassBaseCall, 0xE8, string.Empty,
            "the " + ClassNames[i] + " constructor's base");
         if (sharedBase == 0)
         {
            sharedBase = baseSite;
         }
         else if (baseSite != 0 && baseSite != sharedBase)
         {
            failures.Add("the " + ClassNames[i] + " constructor's base is not the others'");
         }

         // This stores the vtable address, not the constructor, and that address is what the
         // config's Board to Polygon fields carry.
         constructors[i] = Rip(constructor, ClassVtableOperand, ClassVtableEnd, "the " + ClassNames[i] + " vtable");
         if (constructors[i] != 0 && !Slot(constructors[i], OverlapSlot, OverlapShape))
         {
            failures.Add("the " + ClassNames[i] + " vtable's vf+0xB8 is not the transcribed box overlap");
         }
      }

      // Bind runs only on a clean resolve and can add failures of its own, so the count is checked
      // again below.
      if (failures.Count == 0)
      {
         Bind();
      }

      if (failures.Count > 0)
      {
         Off(string.Join("; ", failures));
         return;
      }

      // Allocated only after every check has passed, so these stay null whenever the feature is
      // off from the start.
      config = (NativeConfig*)NativeMemory.AllocZeroed((nuint)sizeof(NativeConfig));
      points = (NativePoint*)NativeMemory.AllocZeroed((nuint)(sizeof(NativePoint) * MaxPoints));
      results = (NativeResult*)NativeMemory.AllocZeroed((nuint)(sizeof(NativeResult) * MaxPoints));
      tick = (NativeTick*)NativeMemory.AllocZeroed((nuint)sizeof(NativeTick));
      InventoryAllocate();
      *config = new NativeConfig
      {
         Size = (uint)sizeof(NativeConfig),
         Abi = GameSound.NativeAbi,
         EngineSlot = engineSlot,
         DriverLock = driverLock,
         Query = query,
         Enter = enter,
         Leave = leave,
         TryEnter = tryEnter,
         Counter = counter,
         Board = constructors[0],
         Box = constructors[1],
         Polyline = constructors[2],
         Polygon = constructors[3],
         Budget = Stopwatch.Frequency * BudgetMicroseconds / 1000000,
      };
      // Opens the first reporting interval.
      Clear(Environment.TickCount64);
      log.Debug($"[navsound] obstruction measurement ready: driver lock {Relative(driverLock)}, query {Relative(query)}, "
         + $"classes {string.Join(", ", constructors.Select(Relative))}");
   }

   /// <summary>
   /// Returns Ok at once once the vtables are cached. Otherwise it reads the engine manager through
   /// its slot and the listener at manager+8. A null manager or listener just returns a status and
   /// leaves the cache empty, so the check is tried again later. A slot that does not match its
   /// expected bytes turns the feature off for the session.
   /// </summary>
   private ObstructionStatus VerifyEngine()
   {
      if (config->EngineVtable != 0)
      {
         return ObstructionStatus.Ok;
      }

      nint manager = *(nint*)engineSlot;
      if (manager == 0)
      {
         return ObstructionStatus.NoEngine;
      }

      nint listener = *(nint*)(manager + 8);
      if (listener == 0)
      {
         return ObstructionStatus.NoListener;
      }

      nint engineVtable = *(nint*)manager;
      nint listenerVtable = *(nint*)listener;
      if (!InModule(engineVtable) || !Slot(engineVtable, EngineListenerSlot, EngineListenerShape)
         || !Slot(engineVtable, EngineModeSlot, EngineModeShape))
      {
         Off("the engine manager's vf+0x130 or vf+0x58 is not the transcribed code");
         return ObstructionStatus.EngineClass;
      }

      if (!InModule(listenerVtable) || !Slot(listenerVtable, ListenerPositionSlot, ListenerPositionShape)
         || !Slot(listenerVtable, ListenerMatrixSlot, ListenerMatrixShape))
      {
         Off("the listener manager's vf+0x60 or vf+0xB8 is not the transcribed code");
         return ObstructionStatus.ListenerClass;
      }

      // Caching these marks the check as done for every later call.
      config->EngineVtable = engineVtable;
      config->ListenerVtable = listenerVtable;
      log.Debug($"[navsound] obstruction measurement: engine vtable {Relative(engineVtable)}, listener vtable {Relative(listenerVtable)}");
      return ObstructionStatus.Ok;
   }

   /// <summary>
   /// Cues with Id zero are skipped without a point. Point numbers can therefore lag behind voice
   /// numbers: if cue 0 has Id zero and cue 1 has a position, point 0 feeds voice 2.
   /// </summary>
   private int Collect()
   {
      int count = 0;
      if (off)
      {
         return 0;
      }

      WorldCue[] cues = world.LatestCues;
      for (int i = 0; i < cues.Length && i < MaxPoints - 1; i++)
      {
         WorldCue cue = cues[i];
         if (cue.Id == 0)
         {
            continue;
         }

         if (cue.Position is not Vector3 position)
         {
            unpositioned++;
            continue;
         }

         Add(ref count, position, KindOf(cue), 1 + i, NavInjection.Key(cue));
      }

      return count;
   }

   /// <summary>
   /// Anything that is neither a person nor tracking is treated as a wall.
   /// </summary>
   private static Kind KindOf(WorldCue cue) => cue.Sound switch
   {
      WorldSound.Person => Kind.Person,
      WorldSound.Tracking => Kind.Tracking,
      _ => Kind.Wall,
   };

   /// <summary>
   /// Refused when the arrays are full or the point buffer was never allocated or was freed.
   /// </summary>
   private void Add(ref int count, Vector3 position, Kind kind, int voice, ulong key)
   {
      if (count >= MaxPoints || points == null)
      {
         return;
      }

      points[count] = new NativePoint { X = position.X, Y = position.Y, Z = position.Z };
      kinds[count] = kind;
      voices[count] = voice;
      keys[count] = key;
      count++;
   }

   // The beacon driver's direction to the point; zero when it has none.
   private void DirectionOf(float* point, float* direction)
   {
      if (beacon.TryDirection(new Vector3(point[0], point[1], point[2]), out Vector3 u, out _, out _))
      {
         direction[0] = u.X;
         direction[1] = u.Y;
         direction[2] = u.Z;
         direction[3] = 1;
      }
      else
      {
         direction[0] = 0;
         direction[1] = 0;
         direction[2] = 0;
         direction[3] = 0;
      }
   }

   /// <summary>
   /// The first loop visits every voice slot with a nonzero Id. Slot 0 counts as the beacon, slot i
   /// as the kind of cue i-1, and a slot past the cue array as a person. A kind's first tick in an
   /// interval overwrites its minimums, since kindTicks was cleared.
   /// </summary>
   private void NoteApplied(int count, bool ran)
   {
      WorldCue[] cues = world.LatestCues;
      for (int i = 0; i < MaxPoints; i++)
      {
         if (voiceIn[i].Id == 0)
         {
            continue;
         }

         int kind = i == 0 ? (int)Kind.Beacon : i - 1 < cues.Length ? (int)KindOf(cues[i - 1]) : (int)Kind.Person;
         NativeVoiceOut* output = &voiceOut[i];
         if (kindTicks[kind] == 0 || output->G < kindMinG[kind])
         {
            kindMinG[kind] = output->G;
         }

         if (kindTicks[kind] == 0 || output->X < kindMinX[kind])
         {
            kindMinX[kind] = output->X;
         }

         kindTicks[kind]++;
         // A tick counts as muffled when the applied gain is below the unobstructed direct gain or
         // the filter amount is below 1.
         if (output->G < voiceIn[i].Direct || output->X < 1)
         {
            kindMuffled[kind]++;
         }

         // The bound keeps an out-of-range Apparent value from indexing past the four counters.
         if (output->Apparent < (uint)apparentUses.Length)
         {
            apparentUses[output->Apparent]++;
         }
      }

      // Only points whose voice still holds the same key are judged. A point counts as turned when
      // the curve's path disagrees with the raw choice, which favours diffraction when Gb exceeds
      // Ga. For example, Ga 0.3 and Gb 0.5 with a Straight path counts.
      for (int i = 0; ran && i < count; i++)
      {
         int voice = voices[i];
         if (keys[i] == voiceIn[voice].Id && voiceOut[voice].Apparent == (uint)Apparent.Diffracted && Diffracted(&results[i]))
         {
            diffractionPoints++;
         }

         NativeVoiceIn* input = &voiceIn[voice];
         PathChoice path = (PathChoice)voiceOut[voice].Path;
         if (keys[i] == input->Id && input->Curve != 0 && input->Hit != 0 && path != PathChoice.None
            && (path == PathChoice.Straight) != (input->Gb > input->Ga))
         {
            curveTurned++;
         }
      }
   }

   /// <summary>
   /// On a zone change it writes the old zone's census (only if a zone was known), then resets the
   /// census state and the per-zone inventory.
   /// </summary>
   private void NoteTerritory(long now)
   {
      uint current = clientState.TerritoryType;
      if (territoryKnown && current == territory)
      {
         return;
      }

      if (territoryKnown)
      {
         WriteCensus(now);
      }

      territory = current;
      territoryKnown = true;
      territorySince = now;
      censusDue = true;
      censuses = 0;
      InventoryNewZone();
      Array.Clear(censusNow);
      Array.Clear(censusMax);
   }

   /// <summary>
   /// With no census taken it still writes a line that says so; a line is written only while the
   /// session cap allows.
   /// </summary>
   private void WriteCensus(long now)
   {
      if (!Line(out bool last))
      {
         return;
      }

      string text = censuses != 0
         ? string.Create(CultureInfo.InvariantCulture,
            $"[navsound] obstruction census, territory {territory} (left after {(now - territorySince) / 1000d:F1} s): "
            + $"most seen {Classified(censusMax)} over {censuses} censuses; last in {censusScenes} scenes, {censusActive} active")
         : $"[navsound] obstruction census, territory {territory} (left after {(now - territorySince) / 1000d:F1} s): "
            + "none taken (a census is taken only under a query's hold of the driver lock, and no mod sound was asked about there)";
      log.Debug(last ? text + " (last obstruction line this session)" : text);
   }

   /// <summary>
   /// Builds one line for the interval from all the counters and always clears them afterwards,
   /// even when the line cap stops the write.
   /// </summary>
   private void Report(long now)
   {
      censusDue = true;
      double seconds = (now - intervalStart) / 1000d;
      if (Line(out bool last))
      {
         // Microseconds per Stopwatch tick, used to turn tick sums into times.
         double micro = 1e6 / Stopwatch.Frequency;
         var text = new StringBuilder();
         text.Append(CultureInfo.InvariantCulture,
            $"[navsound] obstruction (applied) over {seconds:F1} s: {lockedTicks} ticks under the driver lock; "
            + $"queries {queries}, hits {hits}, first hit diffracted {diffracted}; by sound ");
         for (int i = 0; i < KindNames.Length; i++)
         {
            text.Append(CultureInfo.InvariantCulture, $"{(i > 0 ? ", " : string.Empty)}{KindNames[i]} {kindHits[i]}/{kindQueries[i]}");
         }

         text.Append(" (hits/queries)");
         // Spread indexes the first and last samples, so it is only reached when hits is positive.
         if (hits > 0)
         {
            text.Append("; for hits min/median/max ");
            text.Append(Spread("Ga", ga)).Append(", ").Append(Spread("Gb", gb)).Append(", ").Append(Spread("L", l))
               .Append(", ").Append(Spread("Lb", lb)).Append(", ").Append(Spread("D", d));
         }

         text.Append(CultureInfo.InvariantCulture,
            $"; candidates max {candidateMax}, mean {(queries > 0 ? (double)candidateSum / queries : 0d):F2}; "
            + $"per call mean {(queries > 0 ? callTicks * micro / queries : 0d):F1} us, max {callMax * micro:F1} us; "
            + $"lock wait mean {(lockedTicks > 0 ? waitTicks * micro / lockedTicks : 0d):F1} us, max {waitMax * micro:F1} us; "
            + $"held per tick mean {(lockedTicks > 0 ? heldTicks * micro / lockedTicks : 0d):F1} us, max {heldMax * micro:F1} us");
         text.Append("; applied, by sound (voice-ticks with gain below its unobstructed level, the distance curve's direct gain or 1, or filter amount below 1 / with a sound; least gain, least x)");
         for (int k = 0; k < KindNames.Length; k++)
         {
            text.Append(CultureInfo.InvariantCulture, $"{(k > 0 ? "," : string.Empty)} {KindNames[k]} {kindMuffled[k]}/{kindTicks[k]}");
            if (kindTicks[k] > 0)
            {
               text.Append(CultureInfo.InvariantCulture, $" ({kindMinG[k]:G4}, {kindMinX[k]:G4})");
            }
         }

         text.Append(CultureInfo.InvariantCulture,
            $"; cues and sonar: straight path, true direction kept {apparentUses[(int)Apparent.Straight]}, "
            + $"diffracted path {apparentUses[(int)Apparent.Diffracted]} (of which a real diffraction point {diffractionPoints}), "
            + $"diffracted path with no diffraction point or no direction formed (true direction kept) {apparentUses[(int)Apparent.Unavailable]}");
         if (curveTurned > 0)
         {
            text.Append(CultureInfo.InvariantCulture, $"; hits whose path the distance curve turned from the raw choice {curveTurned}");
         }

         if (keyMismatches > 0)
         {
            text.Append(CultureInfo.InvariantCulture, $"; points whose voice had changed sound {keyMismatches}");
         }

         if (notApplied > 0)
         {
            text.Append(CultureInfo.InvariantCulture, $"; ticks not applied (the game's path not armed, or a record refused) {notApplied}");
         }

         AppendCounts(text, "refused", refusals);
         if (unpositioned > 0)
         {
            text.Append(CultureInfo.InvariantCulture, $"; voices with no world position {unpositioned}");
         }

         AppendCounts(text, "census stopped", censusRefusals);
         AppendCandidates(text);
         text.Append(CultureInfo.InvariantCulture, $"; territory {territory}: ");
         if (censuses == 0)
         {
            text.Append("no census yet");
         }
         else
         {
            text.Append(CultureInfo.InvariantCulture, $"{Classified(censusNow)} in {censusScenes} scenes, {censusActive} active");
         }

         if (last)
         {
            text.Append(" (last obstruction line this session)");
         }

         log.Debug(text.ToString());
      }

      Clear(now);
   }

   /// <summary>
   /// Schedules the next report 5000 ms ahead. The minimum gains need no reset, because a zero
   /// kindTicks makes NoteApplied overwrite them. The session line caps and zone state are left
   /// untouched.
   /// </summary>
   private void Clear(long now)
   {
      nextReport = now + 5000;
      intervalStart = now;
      lockedTicks = queries = hits = diffracted = candidateSum = 0;
      candidateMax = 0;
      callTicks = callMax = waitTicks = waitMax = heldTicks = heldMax = unpositioned = 0;
      Array.Clear(kindQueries);
      Array.Clear(kindHits);
      Array.Clear(refusals);
      Array.Clear(censusRefusals);
      Array.Clear(kindTicks);
      Array.Clear(kindMuffled);
      Array.Clear(apparentUses);
      diffractionPoints = curveTurned = keyMismatches = notApplied = 0;
      ClearCandidates();
      ga.Clear();
      gb.Clear();
      l.Clear();
      lb.Clear();
      d.Clear();
   }

   /// <summary>
   /// last is true on the final permitted line: at 1999 written it returns true with last set,
   /// reaching 2000; every call after that returns false.
   /// </summary>
   private bool Line(out bool last)
   {
      last = linesWritten == MaxLines - 1;
      if (linesWritten >= MaxLines)
      {
         return false;
      }

      linesWritten++;
      return true;
   }

   /// <summary>
   /// One entry per count, so an array may hold at most five, matching ClassNames.
   /// </summary>
   private static string Classified(uint[] counts)
   {
      var text = new StringBuilder();
      for (int i = 0; i < counts.Length; i++)
      {
         text.Append(CultureInfo.InvariantCulture, $"{(i > 0 ? ", " : string.Empty)}{ClassNames[i]} {counts[i]}");
      }

      return text.ToString();
   }

   /// <summary>
   /// Sorts the list in place. The median of an even count averages the middle pair: [1, 2, 3, 4]
   /// gives 2.5.
   /// </summary>
   private static string Spread(string name, List<float> values)
   {
      values.Sort();
      int count = values.Count;
      float median = count % 2 == 1 ? values[count / 2] : (values[count / 2 - 1] + values[count / 2]) / 2;
      return string.Create(CultureInfo.InvariantCulture, $"{name} {values[0]:G4}/{median:G4}/{values[count - 1]:G4}");
   }

   /// <summary>
   /// The label goes only before the first nonzero count; if every count is zero, nothing is
   /// appended.
   /// </summary>
   private static void AppendCounts(StringBuilder text, string label, long[] counts)
   {
      bool any = false;
      for (int i = 0; i < counts.Length; i++)
      {
         if (counts[i] != 0)
         {
            text.Append(any ? ", " : "; " + label + ": ").Append(CultureInfo.InvariantCulture, $"{StatusNames[i]} {counts[i]}");
            any = true;
         }
      }
   }

   /// <summary>
   /// Zero matches and several matches are both failures and return 0.
   /// </summary>
   private nint Unique(string signature, string what)
   {
      nint[] matches = scanner.ScanAllText(signature);
      if (matches.Length == 1)
      {
         return matches[0];
      }

      failures.Add($"{what}: its signature matched {matches.Length} times, not once");
      return 0;
   }

   /// <summary>
   /// Rip-relative resolution: a match at 0x1000 with operand 11, end 15 and displacement 0x200
   /// gives 0x1000 + 15 + 0x200 = 0x120F.
   /// </summary>
   private nint Rip(nint match, int operand, int end, string what)
   {
      nint target = match + end + *(int*)(match + operand);
      if (InModule(target))
      {
         return target;
      }

      failures.Add(what + ": its operand resolves outside the game module");
      return 0;
   }

   /// <summary>
   /// For a relative call the target is the site plus five (opcode and displacement) plus the
   /// signed 32-bit displacement.
   /// </summary>
   private nint Follow(nint site, byte opcode, string shape, string what)
   {
      if (*(byte*)site != opcode)
      {
         failures.Add(what + ": no relative call where expected");
         return 0;
      }

      nint target = site + 5 + *(int*)(site + 1);
      if (!InModule(target))
      {
         failures.Add(what + ": its target is outside the game module");
         return 0;
      }

      if (!Matches(target, shape))
      {
         failures.Add(what + ": its target is not the transcribed code");
         return 0;
      }

      return target;
   }

   private bool Slot(nint vtable, int offset, string shape)
   {
      // Reads the function pointer stored at that byte offset in the vtable.
      nint function = *(nint*)(vtable + offset);
      return InModule(function) && Matches(function, shape);
   }

   /// <summary>
   /// Compares each two-character hex pair with memory, skipping ?? wildcards; an empty shape
   /// matches anything, and a trailing odd character is ignored.
   /// </summary>
   private static bool Matches(nint at, string shape)
   {
      for (int i = 0; i < shape.Length / 2; i++)
      {
         string pair = shape.Substring(i * 2, 2);
         if (pair != "??" && *(byte*)(at + i) != byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
         {
            return false;
         }
      }

      return true;
   }

   /// <summary>
   /// A half-open range: the module's end address itself is outside.
   /// </summary>
   private bool InModule(nint address) => address >= moduleStart && address < moduleEnd;

   /// <summary>
   /// Addresses in the module print as offsets from its base; any other address prints in full.
   /// </summary>
   private string Relative(nint address)
   {
      if (!InModule(address))
      {
         return $"0x{address:X}";
      }

      return $"+0x{address - moduleStart:X}";
   }

   private void InventoryDispose()
   {
      NativeMemory.Free(shapes);
      shapes = null;
   }

   private void InventoryAllocate()
   {
      // Zeroed so every shape record starts empty.
      shapes = (NativeShape*)NativeMemory.AllocZeroed((nuint)(sizeof(NativeShape) * InventoryCapacity));
   }

   /// <summary>
   /// Called on every zone change, so shape numbers and first meetings start over for each zone.
   /// </summary>
   private void InventoryNewZone()
   {
      inventoryLogged = false;
      inventorySignature = 0;
      shapeNumbers.Clear();
      metInZone.Clear();
      tallies.Clear();
   }

   /// <summary>
   /// Capped per session; the line that reaches the cap says it is the last.
   /// </summary>
   private void WriteFirstMet(int point, int kind, Vector3 origin, Vector3? you)
   {
      if (firstMetLines >= MaxFirstMetLines)
      {
         return;
      }

      firstMetLines++;
      log.Debug(firstMetLines == MaxFirstMetLines
         ? EventText("first met", point, kind, origin, you) + " (last first-met line this session)"
         : EventText("first met", point, kind, origin, you));
   }

   private void WriteEvent(string what, int point, int kind, Vector3 origin, Vector3? you)
   {
      if (eventLines >= MaxEventLines)
      {
         return;
      }

      eventLines++;
      log.Debug(eventLines == MaxEventLines
         ? EventText(what, point, kind, origin, you) + " (last disagreement line this session)"
         : EventText(what, point, kind, origin, you));
   }

   /// <summary>
   /// Objects not seen in the last inventory are named by their address instead of a number.
   /// </summary>
   private string ShapeName(ulong id)
   {
      if (!shapeNumbers.TryGetValue(id, out var entry))
      {
         return $"object 0x{id:X} (not in the last inventory)";
      }

      return $"shape #{entry.Number}";
   }

   /// <summary>
   /// The untested value is -1, which has every bit set, so it must be checked before the flags.
   /// Shape 3 with t 0.42 gives "crosses at t 0.42, the listener inside"; a negative t is left out.
   /// </summary>
   private static string ShapeOutcome(int shape, float t)
   {
      if (shape == ShapeUntested)
      {
         return "untested (its geometry could not be formed)";
      }

      var text = new StringBuilder((shape & ShapeCrosses) != 0 ? "crosses" : "does not cross");
      if ((shape & ShapeCrosses) != 0 && t >= 0)
      {
         text.Append(CultureInfo.InvariantCulture, $" at t {t:G4}");
      }

      if ((shape & ShapeOriginInside) != 0)
      {
         text.Append(", the listener inside");
      }

      if ((shape & ShapeEmitterInside) != 0)
      {
         text.Append(", the sound inside");
      }

      return text.ToString();
   }

   private void AppendCandidates(StringBuilder text)
   {
      text.Append(CultureInfo.InvariantCulture,
         $"; XA-067 candidates: queries with any {candidatePoints}, recorded {candidateRecords} (beyond four a query {candidatesUnrecorded}); "
         + $"the segment enters the box {boxEntered}, our geometry crosses {crossings}, "
         + $"listener inside {originInside}, sound inside {emitterInside}, untested {untested}; "
         + $"crossed with no hit {crossedNoHit}, hit with nothing crossed {hitUncrossed}");
      // One entry per object that was a candidate this interval, in dictionary order.
      foreach (var (id, tally) in tallies)
      {
         text.Append(CultureInfo.InvariantCulture,
            $"; {ShapeName(id)} ({(tally.Class < Classes ? ClassNames[(int)tally.Class] : "class not in the inventory")}): "
            + $"candidate {tally.Queries}, box entered {tally.Entered}, "
            + $"crossed {tally.Crossed}, listener inside {tally.OriginInside}, sound inside {tally.EmitterInside}, hits {tally.Hits}");
      }

      // Listener offsets are reported only when at least one sample was taken.
      if (listenerSamples > 0)
      {
         text.Append(CultureInfo.InvariantCulture,
            $"; the game's listener from you: mean {listenerOffsetSum / listenerSamples:F2}, max {listenerOffsetMax:F2} yalms, "
            + $"mean height above you {listenerRiseSum / listenerSamples:F2}");
      }
   }

   private void ClearCandidates()
   {
      candidatePoints = candidateRecords = candidatesUnrecorded = boxEntered = crossings = 0;
      originInside = emitterInside = untested = crossedNoHit = hitUncrossed = 0;
      listenerSamples = 0;
      listenerOffsetSum = listenerRiseSum = 0;
      listenerOffsetMax = 0;
      tallies.Clear();
      // Lets an object's disagreement be written again in the next interval.
      disagreedThisInterval.Clear();
   }

   /// <summary>
   /// Folds the value's eight bytes, lowest first, into the hash with the FNV-1a xor-then-multiply
   /// step.
   /// </summary>
   private static ulong Mix(ulong hash, ulong value)
   {
      for (int i = 0; i < 8; i++)
      {
         hash ^= (value >> (8 * i)) & 0xFF;
         hash *= 1099511628211UL;
      }

      return hash;
   }

   /// <summary>
   /// Reads count points starting 32 bytes into the data, 16 bytes apart, using the first three
   /// floats of each.
   /// </summary>
   private static string Points(byte* data, int count)
   {
      var text = new StringBuilder();
      for (int i = 0; i < count; i++)
      {
         float* point = (float*)(data + 32 + 16 * i);
         text.Append(i > 0 ? " " : string.Empty).Append(Point(new Vector3(point[0], point[1], point[2])));
      }

      return text.ToString();
   }

   private static string Point(Vector3 v) =>
      string.Create(CultureInfo.InvariantCulture, $"({v.X:F2}, {v.Y:F2}, {v.Z:F2})");

   /// <summary>
   /// Uppercase hex of count bytes read from the pointer.
   /// </summary>
   private static string Hex(byte* bytes, int count) => Convert.ToHexString(new ReadOnlySpan<byte>(bytes, count));

   internal static float Cube(float x) => x * x * x;

   /// <summary>
   /// Interval counts for one candidate object; Class is checked against the class count before it
   /// is named.
   /// </summary>
   private sealed class Tally
   {
      public uint Class;
      public long Queries;
      public long Entered;
      public long Crossed;
      public long OriginInside;
      public long EmitterInside;
      public long Hits;
   }

   /// <summary>
   /// NativeVoiceOut.Apparent carries these values, and apparentUses is indexed by them.
   /// </summary>
   private enum Apparent
   {
      True,
      Straight,
      Diffracted,
      Unavailable,
   }

   /// <summary>
   /// Beacon is zero, matching voice slot 0; the order must follow KindNames and the per-kind
   /// arrays.
   /// </summary>
   private enum Kind
   {
      Beacon,
      Person,
      Wall,
      Tracking,
   }

   /// <summary>
   /// A sequential-layout struct whose field order fixes the memory layout the native code reads;
   /// reordering or resizing fields changes that layout.
   /// </summary>
   private struct NativeConfig
   {
      public uint Size;
      public uint Abi;
      public nint EngineSlot;
      public nint DriverLock;
      public nint Query;
      public nint Enter;
      public nint Leave;
      public nint TryEnter;
      public nint Counter;
      public nint EngineVtable;
      public nint ListenerVtable;
      public nint Board;
      public nint Box;
      public nint Polyline;
      public nint Polygon;
      public long Budget;
   }

   /// <summary>
   /// Padded to 16 bytes per point.
   /// </summary>
   private struct NativePoint
   {
      public float X;
      public float Y;
      public float Z;
      public float Reserved;
   }

   /// <summary>
   /// Fixed arrays of four hold the stored candidates; CandShape holds ShapeUntested or an OR of
   /// the shape flags.
   /// </summary>
   private unsafe struct NativeResult
   {
      public uint Status;
      public uint Hit;
      public uint Candidates;
      public uint Queried;
      public float Ga;
      public float L;
      public float Gb;
      public float Lb;
      public float D;
      public fixed float ReservedF[3];
      public fixed float Emitter[4];
      public fixed float Alt[4];
      public long Ticks;
      public long ReservedT;
      public uint Stored;
      public uint ReservedC;
      public fixed ulong Cand[4];
      public fixed float CandEnter[4];
      public fixed int CandShape[4];
      public fixed float CandT[4];
   }

   /// <summary>
   /// One inventory record per obstruction object; up to InventoryCapacity of them live in the
   /// shapes buffer.
   /// </summary>
   private unsafe struct NativeShape
   {
      public ulong Object;
      public uint Scene;
      public uint Class;
      public byte Active;
      public byte Suspended;
      public byte Group;
      public byte Gated;
      public byte Flags;
      public byte Copied;
      public ushort DescriptorBytes;
      public fixed float BoxMin[4];
      public fixed float BoxMax[4];
      public fixed byte Tail[56];
      public fixed byte Descriptor[560];
   }

   /// <summary>
   /// Objects holds five per-class counts, matching the census arrays; Shapes and ShapeCapacity
   /// describe the inventory buffer.
   /// </summary>
   private unsafe struct NativeTick
   {
      public uint Size;
      public uint Census;
      public uint Status;
      public uint CensusStatus;
      public uint Scenes;
      public uint Active;
      public uint Walked;
      public uint Queries;
      public fixed uint Objects[5];
      public uint Measure;
      public ulong Owner;
      public long Wait;
      public long Held;
      public fixed float Origin[4];
      public NativeShape* Shapes;
      public uint ShapeCapacity;
      public uint ShapeCount;
      public uint ShapeTotal;
      public uint ReservedS;
   }

   /// <summary>
   /// Indexed by voice slot, 0 for the beacon and 1 to 25 for cues, and passed to the game sound
   /// module as an array.
   /// </summary>
   internal unsafe struct NativeVoiceIn
   {
      public ulong Id;
      public uint Queried;
      public uint Hit;
      public uint Apparent;
      public uint Curve;
      public float Ga;
      public float L;
      public float Gb;
      public float Lb;
      public float D;
      public float Direct;
      public float Inner;
      public float Max;
      public float Floor;
      public float Distance;
      public fixed float Straight[4];
      public fixed float Diffracted[4];
   }

   /// <summary>
   /// One per voice slot; NoteApplied reads the applied gain, filter amount, path and apparent
   /// direction from it.
   /// </summary>
   internal struct NativeVoiceOut
   {
      public float G;
      public float X;
      public float GTarget;
      public float XTarget;
      public uint Path;
      public uint Apparent;
   }

   /// <summary>
   /// Count is the number of statuses and sizes the refusal arrays; the order must follow
   /// StatusNames.
   /// </summary>
   private enum ObstructionStatus
   {
      Ok,
      Busy,
      Arguments,
      NoEngine,
      EngineClass,
      Mode,
      NoListener,
      ListenerClass,
      NoMatrix,
      EngineLock,
      Scenes,
      SceneNull,
      SceneEngine,
      SceneLock,
      ObjectNull,
      UnknownClass,
      WalkLimit,
      Position,
      Candidates,
      Budget,
      Count,
   }

   /// <summary>
   /// NoteApplied casts NativeVoiceOut.Path to this; None means no path was chosen.
   /// </summary>
   private enum PathChoice
   {
      None,
      Straight,
      Diffracted,
   }
}
