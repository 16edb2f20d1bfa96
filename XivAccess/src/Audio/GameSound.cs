/*
 * Locates hook sites and engine values inside the game's audio mixer by byte signatures. Each one
 * must match exactly once and have the shape it was traced to. Small assembly stubs are then
 * patched in at those sites, and they call into a native library. Prepare runs once, on the first
 * request to arm. Resolve sorts problems into three lists: failures block every mode,
 * renderFailures block only Steam Audio rendering, and routeNotes only leave a filtered route
 * unproved. Transition checks those lists and engine flags, enables the hooks and, for rendering,
 * adds the voice-angle hook. Counters live in previous and current snapshot arrays, whose
 * differences ReportRender and the Nav helpers turn into journal lines capped by Write.
 */
using System.Runtime.InteropServices;
using Dalamud.Game;
using FFXIVClientStructs.FFXIV.Client.Sound;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using Framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework;
using Dalamud.Hooking;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;

namespace XivAccess.Audio;

internal sealed unsafe partial class GameSound : IDisposable
{
    internal const string NativeFileName = "XivAccessGameSound.dll";
    internal const uint NativeAbi = 16;

    /// <summary>
    /// Write stops logging after this many lines and sets capReached. From then on Toggle refuses
    /// to start the null test until the plugin is reloaded.
    /// </summary>
    private const int MaxSessionLines = 3000;
    private const long ReportIntervalMilliseconds = 1000;
    private const long StopTimeoutMilliseconds = 2000;
    private const ulong DetachSpins = 20000000;

    /// <summary>
    /// Signatures are space-separated hex for ScanAllText, with ?? as a wildcard byte. The Shape,
    /// Tail and SiteBytes strings are the same kind of bytes without spaces, compared by Matches
    /// and Follow, where ?? also matches any byte.
    /// </summary>
    private const string SourceSeamSignature = "83 BF 90 09 00 00 00 7E ?? 44 8B 75 D4 48 8D 9F 48 09 00 00";
    private const string SourceSeamLeadInSignature = "8B 75 98 80 7D 80 00 0F 85 ?? ?? ?? ?? 4C 8D B7 80 00 00 00 49 8B CE 4C 89 75 D8 E8 ?? ?? ?? ?? 83 BF B8 09 00 00 00 8B 45 D4 48 8B 55 28";
    /// <summary>
    /// The lead-in signature has 13 bytes in front of the whole of PreInsertSignature. A lead-in at
    /// L therefore puts the pre-insert match at L + 13 and, through PreInsertOffset and
    /// PreInsertToSeam, the source seam at L + 13 + 19 + 83 = L + 115. That is the distance Resolve
    /// requires.
    /// </summary>
    private const int SourceSeamLeadIn = 115;
    private const string PreInsertSignature = "4C 8D B7 80 00 00 00 49 8B CE 4C 89 75 D8 E8 ?? ?? ?? ?? 83 BF B8 09 00 00 00 8B 45 D4 48 8B 55 28";
    /// <summary>
    /// Bytes 19 to 25 of the pre-insert signature are PreInsertSiteBytes, the instruction that gets
    /// hooked. Bytes 26 to 32 are PreInsertTail, which ActivateHooks checks still follows once the
    /// hook is enabled.
    /// </summary>
    private const int PreInsertOffset = 19;
    private const int PreInsertToSeam = 83;
    private const string PreInsertTail = "8B45D4488B5528";
    private const string OnePoleConstructorSignature = "48 8D 05 ?? ?? ?? ?? 48 89 03 48 8D 4B 18 48 8D 05 ?? ?? ?? ?? 48 89 43 08 E8 ?? ?? ?? ?? 48 8D 4B 50 C7 43 48 00 00 00 00 E8";
    private const string OnePoleBypassShape = "0FB64108C3";
    private const string OnePoleProcessShape = "4883EC384C8B124C8D4148448B4A10488D8198000000";
    private const string BusSeamSignature = "45 84 E4 4C 8B A4 24 B0 00 00 00 0F 84 ?? ?? ?? ?? 8B EF 39 BB E0 00 00 00 7E ?? 48 8D B3 98 00 00 00 48 8B 4E F8";
    /// <summary>
    /// Skipping 27 bytes of the bus seam match reaches the instruction that must equal
    /// BusSiteBytes. BusSeamTail starts with the signature's last four bytes and runs past its end.
    /// </summary>
    private const int BusSeamOffset = 27;
    private const string BusPreSignature = "66 39 BB 24 01 00 00 48 89 AC 24 A8 00 00 00 41 0F 9F C4 40 38 BB 3C 01 00 00 0F 85 ?? ?? ?? ?? 8B EF 48 8B 83 80 00 00 00";
    /// <summary>
    /// Bytes 19 to 25 of the bus pre-effects signature are BusPreSiteBytes and the next bytes are
    /// BusPreTail. The hooked site must lie exactly BusPreToSeamMatch bytes before the bus seam's
    /// match.
    /// </summary>
    private const int BusPreOffset = 19;
    private const int BusPreToSeamMatch = 169;
    private const string BusPreSiteBytes = "4038BB3C010000";
    private const string BusPreTail = "0F85????????8BEF";
    private const string WaterConstructorSignature = "48 8D 05 ?? ?? ?? ?? 48 89 03 48 8D 4B 18 48 8D 05 ?? ?? ?? ?? 48 89 43 08 E8 ?? ?? ?? ?? F3 0F 10 0D ?? ?? ?? ?? 48 8D 4B 48 E8";
    private const string BiquadConstructorSignature = "48 8D 05 ?? ?? ?? ?? 48 89 07 48 8D 4F 38 48 8D 05 ?? ?? ?? ?? 48 C7 47 18 01 00 00 00 48 89 47 08";
    private const string EqualiserConstructorSignature = "48 8D 05 ?? ?? ?? ?? 48 89 07 48 8D 4F 18 48 8D 05 ?? ?? ?? ?? 48 89 47 08 E8 ?? ?? ?? ?? 33 F6 89 5F 40 48 89 77 48";
    private const string FxBypassShape = "0FB64108C3";
    private const string FxNoTailShape = "32C0C3";
    private const string WaterProcessShape = "4883EC384C8B12488D8198010000";
    private const string BiquadProcessShape = "4883EC384C8B12488D81C8000000";
    private const string EqualiserProcessShape = "48895C2410574883EC30488BFA488BD9488D5110";
    private const string BiquadCoreShape = "48895C2408488974241048897C2418554154415541564157488D6C24B04881EC50010000";
    private const string WaterCoreShape = "48895424105357415541564881ECE8000000";
    private const string WaterDryReadShape = "F30F104718";
    private const string WaterCombineShape = "F3410F59F6F3410F59EFF30F58EEF30F112A";
    private const string UnderwaterReaderSignature = "E8 ?? ?? ?? ?? 84 C0 75 ?? 48 8B 06 48 8B CE FF 90 68 03 00 00";
    private const string UnderwaterGetterShape = "0FB605????????C3";
    private const string UnderwaterWriterSignature = "0F B6 CB E8 ?? ?? ?? ?? 41 0F 28 C2 E8";
    private const string UnderwaterSetterShape = "880D????????C3";
    private const string WaterBandLoopShape = "F30F104724E8????????0F28F00F28C7F3410F59F1E8????????F3410F59C3F30F58F0410F28C60F28CEE8????????F3410F59C4410F28D5488BCB0F28C8E8????????F3410F58FF410F2FF87605F3410F58FA4881C3400200004883EE0175A0";
    private const string WaterLaneShape = "F30F103411F30F109880FEFFFF0F28EEF30F59A8C0FDFFFF0F28C3F30F598000FEFFFFF30F109000FFFFFFF30F108840FEFFFFF30F5988C0FEFFFFF30F58E8F30F1198C0FEFFFF0F28C2F30F598040FDFFFFF30F11B080FEFFFFF30F58E9F30F108880FDFFFFF30F598840FFFFFFF30F119040FFFFFFF30F58E80F57C0F30F58E9F30F11A800FFFFFFF30F58E8F30F10A0C00000000F28C6F30F59000F28DCF30F595840F30F108880000000F30F598800010000F30F109040010000F30F58D80F28C2F30F594080F30F58D9F30F1048C0F30F598880010000F30F119080010000F30F58D8F30F58D9F30F119840010000F30F58EBF30F11A0000100000F28DEF30F11B0C0000000F30F599840020000F30F1088C0020000F30F598840030000F30F10A000030000F30F1090800300000F28C4F30F598080020000F30F58D80F28C2F30F5980C0010000F30F58D9F30F108800020000F30F5988C0030000F30F1190C0030000F30F58D8F30F58D9F30F119880030000F30F58EBF30F11A040030000F30F11B0000300004883C004F3410F59F6F3410F59EFF30F58EEF30F112A";
    private const string WaterAdvanceShape = "F30F107C2420F30F587F20F30F100D????????410F2FF8F30F117F207609F30F5CF9F30F117F20F30F10442424F30F584724410F2FC0F30F1147247609F30F5CC1F30F114724";
    private const string WaterBandShape = "48895C2408574883EC600F29742450488BF90F297C24400F28F20F28F9440F29442430F30F593D????????440F294C24200F28C7E8????????F30F5935????????440F28C80F28C7F3440F59CEF30F1035????????440F28C6410F28C9F30F58CEF3440F5EC1E8????????488BCFF30F58C0F3410F59C00F28C8E8????????410F28C9488D4F40F30F5CCEF3410F59C8E8????????F3450F59C1488D8F80000000410F28C8E8????????488D8FC00000000F57C9E8????????F30F108F80000000488D8F000100000F570D????????488B5C24700F287424500F287C2440440F28442430440F284C24204883C4605FE9????????";
    private const string BroadcastShape = "0F28C1488BC10FC6C0000F1141300F1141200F1141100F1101C3";
    private const string LogfShape = "4883EC38833D????????000F85";
    private const string PowfShape = "4883EC68660F7F742420660F7F7C2430833D????????000F85";
    private const string SinCosShape = "4883EC68833D????????000F85";
    /// <summary>
    /// Offsets into Water's core and band functions where UnderwaterRefusal compares the band loop,
    /// lane and advance shapes. WaterBandCall locates the band call, and WaterBandTailJump locates
    /// the band's final jump to the broadcast.
    /// </summary>
    private const int WaterBandLoop = 320;
    private const int WaterBandCall = 382;
    private const int WaterLane = 480;
    private const int WaterAdvance = 928;
    private const int WaterBandTailJump = 239;
    private const string VoiceAnglesSignature = "48 8B 44 24 28 48 89 41 48 F3 0F 11 49 38 F3 0F 11 51 3C F3 0F 11 59 40 E9";
    private const string VoicePannerShape = "4C8BDC5557498DAB78FBFFFF4881EC78050000";
    private const string VoiceAnglesTail = "F30F114938F30F11513C";
    private const string DownmixSignature = "41 83 F8 02 0F 85 ?? ?? ?? ?? 45 0F 57 C0 41 0F 28 F9 F3 0F 59 3D ?? ?? ?? ?? 41 0F 28 F1 F3 0F 59 35 ?? ?? ?? ??";
    private const string DownmixSiteSignature = "83 FF 01 75 06 41 0F 28 F0 EB 03 0F 28 F7 0F 28 DE 48 8D 8D C0 01 00 00 44 8B C0 41 8B D7 E8";
    /// <summary>
    /// Bytes 17 to 23 of the downmix site signature are DownmixSiteBytes, and the seven bytes after
    /// them are DownmixSiteTail.
    /// </summary>
    private const int DownmixSiteOffset = 17;
    private const string DownmixSiteTail = "448BC0418BD7E8";
    /// <summary>
    /// Each SiteBytes string is the original instruction at a hook site: seven bytes here, nine for
    /// the angle setter. ActivateHooks or EnsureAnglesHook requires it before enabling a hook, so a
    /// site that is already patched is refused.
    /// </summary>
    private const string SourceSiteBytes = "83BF9009000000";
    private const string PreInsertSiteBytes = "83BFB809000000";
    private const string BusSiteBytes = "488DB398000000";
    private const string AnglesSiteBytes = "488B44242848894148";
    private const string DownmixSiteBytes = "488D8DC0010000";
    /// <summary>
    /// 72 azimuths by 37 elevations, in 5-degree steps, give the 2664 entries of calibrationTable
    /// and navOwnTable. CalibrateGrid fills at most CalibrationPerTick entries per call and runs
    /// each direction for CalibrationBlocks blocks.
    /// </summary>
    private const int CalibrationAzimuths = 72;
    private const int CalibrationElevations = 37;
    private const int CalibrationBlocks = 4;
    private const int CalibrationPerTick = 64;
    private const string DownmixCentreShape = "F30F5905";
    private const string DownmixSurroundShape = "F3440F590D";
    private const double RenderBudgetMicroseconds = 1000;
    private const long CalibrationMilliseconds = 100;
    /// <summary>
    /// Size of the phononEffects pool. It matches the 64 inline slots of NativeRenderer.Effects.
    /// </summary>
    private const int EffectPool = 64;
    private const string PhononFileName = "phonon.dll";
    private const string Int16ScaleSignature = "83 BF B8 00 00 00 01 75 0A F3 0F 10 0D ?? ?? ?? ?? EB 03 0F 28 CF F3 0F 11 4D D0";
    private const string FloatScaleSignature = "F3 0F 10 3D ?? ?? ?? ?? 89 45 98 3B CB 75 06 44 0F 28 CF EB 15";
    private const string BusLookupSignature = "48 83 EC 28 48 63 D1 48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? 48 8B 00 48 83 C4 28 C3";
    private const string BusIndexShape = "488D04D1C3";
    private const string BusLengthSignature = "48 8D 0D ?? ?? ?? ?? E8 ?? ?? ?? ?? 85 C0 0F 8E ?? ?? ?? ?? 4C 89 7C 24 68";
    private const string BusLengthShape = "B8????????C3";
    private const string ChannelGetterSignature = "48 83 EC 28 83 F9 01 75 0F E8 ?? ?? ?? ?? 83 F8 01 B8 10 00 00 00 74 06 8B 05 ?? ?? ?? ?? 48 83 C4 28 C3";
    private const string ImmerseGetterShape = "8B05????????C3";
    private const string BusVtableSignature = "48 89 5C 24 08 57 48 83 EC 20 48 8B F9 E8 ?? ?? ?? ?? 48 8D 05 ?? ?? ?? ?? 48 8D 4F 08 48 89 07 E8 ?? ?? ?? ?? 48 8D 4F 30 E8 ?? ?? ?? ?? 48 8D 4F 58";
    private const string ReverbVtableSignature = "48 8D 05 ?? ?? ?? ?? 49 89 06 49 8D 4E 18 48 8D 05 ?? ?? ?? ?? 49 89 46 08 E8 ?? ?? ?? ?? 49 8D 8E F0 00 00 00";
    private const string WorkerCountSignature = "83 3D ?? ?? ?? ?? 01 48 8B CB 7F 11 48 8B 15 ?? ?? ?? ?? 48 8B 12 E8";
    internal const string ListenerManagerSignature = "48 83 EC 38 48 8B 0D ?? ?? ?? ?? 48 85 C9 74 ?? 48 8B 44 24 60 0F 28 DA 48 8B 11 0F 28 D1 48 89 44 24 28 0F 28 C8 4C 89 4C 24 20 FF 92 80 01 00 00";
    private const int ListenerConfiguration = 420;
    private const int ListenerSpeakerCounts = 582;
    private const int ListenerSpeakerAngles = 592;
    private const int ListenerSpeakerMap = 552;
    private const int ListenerConfigurations = 5;
    private const int ListenerMaxSpeakers = 6;
    private const string ReverbTailShape = "B001C3";
    /// <summary>
    /// Ascii reads a bus's name starting BusName bytes into the bus object. It gives up with "?"
    /// after BusNameRoom bytes without a terminator.
    /// </summary>
    private const int BusName = 318;
    private const int BusNameRoom = 34;
    /// <summary>
    /// Resolve accepts a bus-table length from 3 (the fixed Buses entries use indexes 0 to 2) up to
    /// this value.
    /// </summary>
    private const int MaxBuses = 32;
    /// <summary>
    /// Index of the eight-byte handler address inside each stub template. Stub checks that
    /// NativePlaceholder starts two bytes earlier. For SourceStub that puts NativePlaceholder at
    /// bytes 72 to 81, and the handler is written over bytes 74 to 81.
    /// </summary>
    private const int SourceStubNative = 74;
    private const int BusStubNative = 65;
    private const int AnglesStubNative = 71;
    private const int DownmixStubNative = 68;

    /// <summary>
    /// Byte offset into the game's SoundManager that WindowInactive reads.
    /// </summary>
    private const int SoundWindowInactive = 588;
    private const int SoundMuteWhenInactive = 586;
    private const int SoundBusMuteWhenInactive = 501;
    private const int SoundBusMuted = 480;
    private const int SoundEffectBus = 2;

    /// <summary>
    /// WriteUnfocused reads a bus's first send target at BusSendTarget. On that target it reads two
    /// floats, at OutputGain and OutputGainVector, and prints them as a product.
    /// </summary>
    private const int BusSendTarget = 144;
    private const int OutputGain = 180;
    private const int OutputGainVector = 224;
    /// <summary>
    /// Snapshot layout: StatCount unsigned counters indexed by Stat, followed by DoubleCount
    /// doubles stored as raw bits and indexed by Real. 265 + 52 = 317, the length of previous,
    /// current, navPrevious and navCurrent.
    /// </summary>
    private const int StatCount = 265;
    private const int DoubleCount = 52;

    /// <summary>
    /// Counter names in snapshot order: each member's numeric value is its array index, so
    /// inserting or reordering members shifts every later counter. BusRejections also depends on
    /// the twelve BusRejectTarget, BusRejectVtable and BusRejectCount triples staying consecutive
    /// and in that order.
    /// </summary>
    private enum Stat
    {
        Blocks, BlocksWithSources, SourceCalls,
        Eligible, Mono, Stereo, Rank1, EligibleMax,
        Angleless, Inserts,
        RejectFormatBlock, RejectFrames, RejectChannels, RejectSampleFormat,
        RejectNoVoice, RejectNoSends, RejectBus, RejectZeroMatrix,
        RejectCap, RejectDuplicate, RejectRowFloor, RejectNonfinite,
        SubSlotsNe, SubSlotsRv, SubBlocksNe, SubBlocksRv,
        RefuseChannels, RefuseBypass, RefuseEffects, RefuseSends,
        RefusePremaster, RefuseFrames, RefuseReverbBypass, RefuseNeModel,
        PmBlocks, ReaddSlots, ReaddRefused, Unbalanced, UnbalancedBlocks,
        Unsubtracted, ReaddCorrupt,
        ReplayJudged, ReplayExact, ReplayNotJudged, ReplayMismatchSamples,
        NeReplayJudged, NeReplayExact, NeReplayNotJudged, NeReplayMismatchSamples,
        NeCountMismatch, BlocksRefused, ContribMax,
        PmSamples, NeSamples, RvSamples,
        TSourceTotal, TSourceCount, TSourceMax,
        TBusTotal, TBusCount, TBusMax,
        TPmTotal, TPmCount, TPmMax,
        RenderBlocks, RenderedMono, RenderedStereo, RenderedRank1,
        FallbackBudget, FallbackNonfinite, RejectShortBlock, ResidualHigh,
        RejectRecordNone, RejectAngleRange, RejectRecordBusy, RejectRecordMismatch,
        RejectPanlaw, RejectEnvelope, RejectManual, RejectVector, RejectVoiceChannels,
        RejectPool, RejectDevice, RejectCalibration,
        FadeIn, FadeOut, SwitchEnded,
        DeviceChannels, DeviceBusChannels,
        PoolMax, EffectResets, TailFlushes,
        RecordWrites, RecordDropped, RecordAgeMax,
        SaAllocations, SaAllocationsAudio,
        WorstHighSource, WorstHighChannels, WorstHighInsertVtable,
        TRenderTotal, TRenderCount, TRenderMax,
        PreUnpaired,
        RejectInsert, InsertProcessed, InsertBypassed, InsertLateCoeffs, InsertUnverified,
        ESteady, ELouder, SwitchFailed, ERuns, EQuiet,
        RouteNe, RouteRv, RouteWater, RouteWdepth, RoutePlayer, RouteParty, RouteOther,
        RejectHeardSend, RejectRoutePool, RouteEvicted, RouteStatesMax,
        GateJudged, GateExact, GateNotJudged, GateMismatchSamples,
        RvGateJudged, RvGateExact, RvGateNotJudged, RvGateMismatchSamples,
        FbVerified, FbSwitched, FbBypassProved, FbUnexplained, WaterChanged, FbLanesDiffer,
        RefuseRoute,
        SubSlotsFb, SilentSends, BusRejectOther,
        BusRejectTarget0, BusRejectVtable0, BusRejectCount0,
        BusRejectTarget1, BusRejectVtable1, BusRejectCount1,
        BusRejectTarget2, BusRejectVtable2, BusRejectCount2,
        BusRejectTarget3, BusRejectVtable3, BusRejectCount3,
        BusRejectTarget4, BusRejectVtable4, BusRejectCount4,
        BusRejectTarget5, BusRejectVtable5, BusRejectCount5,
        BusRejectTarget6, BusRejectVtable6, BusRejectCount6,
        BusRejectTarget7, BusRejectVtable7, BusRejectCount7,
        BusRejectTarget8, BusRejectVtable8, BusRejectCount8,
        BusRejectTarget9, BusRejectVtable9, BusRejectCount9,
        BusRejectTarget10, BusRejectVtable10, BusRejectCount10,
        BusRejectTarget11, BusRejectVtable11, BusRejectCount11,
        RouteTailSlots, RouteTailDone,
        WorstRunSource, WorstRunMode, WorstRunRoute, WorstRunBlocks, WorstRunSteady,
        WorstRenderBlock, WorstRenderSlots, WorstRenderStereo, WorstRenderTails,
        WorstRenderResets, WorstRenderFades, WorstRenderRouteTails, WorstRenderSaTicks,
        RenderOverHalf, RenderOverThreeQuarters, TSourceMaxBlock, StartInstant, BlockSerial,
        NavBlocks, NavDeliverable, NavInjectedBlocks, NavDryBlocks, NavVoiceBlocks,
        NavInjectedVoices, NavUnderrunBlocks, NavUnderrunSamples,
        NavRefuseDevice, NavRefuseFormat, NavRefusePremaster, NavNotReached,
        NavBusBypass, NavReverbBypass, NavRefuseReverb, NavRefuseSpeakers, NavBypassFlip,
        NavLostWet, NavParamsBusy, NavBadDirection, NavBadSamples, NavNonfinite,
        NavResets, NavFlushes, NavStreak, NavDeadRun, NavVoicesMax,
        TNavTotal, TNavCount, TNavMax,
        NavSpeakersDropped, NavDryVoices, NavFailRun, NavGameMuted, NavShapedSamples,
        NavOnsetBlocks, NavUnderrunBeacon, NavFillUnderFortyFive, NavFillUnderThirty,
        NavObsBusy, NavObsMuffled, NavObsApparent,
        PoleType0, PoleType1, PoleType2, PoleTypeOther,
        PoleBypassed, PoleAtOne,
        NavUnderwaterBlocks, NavRouteMarks, NavRouteSwitches, NavMarksStale,
        NavWaterVoices, NavWaterDry, NavWaterGameLfo, NavWaterOwnLfo, NavWaterShape,
        NavWaterChanged, NavWaterPhaseExact, NavWaterPhaseMismatch,
        NavWaterCoefExact, NavWaterCoefMismatch, NavWaterChainExact, NavWaterChainInexact,
        VoiceBSeen, VoiceBNonzero,
        Count,
    }

    /// <summary>
    /// Accumulated doubles. Each is read at index StatCount plus the member's value and converted
    /// from its 64-bit pattern by ValueD, DeltaD or their Nav equivalents.
    /// </summary>
    private enum Real
    {
        ProjErr2, ProjSig2, ProjWorst, NeBefore2, NeAfter2, RvBefore2, RvAfter2,
        PmBefore2, PmAfter2, ReplayMaxdiff, Resid2, Ref2, ResidMax,
        NeReplayMaxdiff, ResidualWorstHigh, ResidualWorst, EGame, ERender,
        CalMin, CalMax, EGameStereo, ERenderStereo, ERatioSum, ERatioMin, ERatioMax,
        WorstRunRatio, WorstRunHeard, WorstRunCopy, WorstRunPan, WorstRunElev,
        WorstRunH, WorstRunG, WorstRunSteadyRatio, WorstRunFlatRatio,
        NavKSum, NavKMin, NavKMax, NavRender2, NavOwn2, NavInject2, NavGameGain,
        NavVoiceRender2, PoleAMin, PoleAMax, PoleSumErr,
        NavWaterP6, NavWaterP7, NavWaterCoefUlps, NavWaterChainMaxrel,
        NavSpreadMax, VoiceBMin, VoiceBMax,
        Count,
    }

    /// <summary>
    /// Sequential layout makes the order and size of every field part of the struct's binary form.
    /// Each offset depends on all fields declared before it, so fields cannot be reordered or
    /// resized freely.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeConfig
    {
        public uint Size;
        public uint Abi;
        public nint ImmerseFlag;
        public nint BusChannels;
        public nint WorkerCount;
        public nint NoEffect, Reverb, Premaster;
        public nint ReverbVtable;
        public nint BusTable;
        public float Int16Scale;
        public float FloatScale;
        public float DownmixMain;
        public float DownmixCross;
        public float DownmixCentre;
        public float DownmixLow;
        public float DownmixSurround;
        public uint Reserved;
        public nint OnePoleVtable;
        public nint RouteWater, RouteWaterDepth, RoutePlayer, RouteParty, RouteOther;
        public nint WaterVtable, BiquadVtable, EqualiserVtable;
        public nint BusVtable;
    }

    /// <summary>
    /// Effects holds EffectPool (64) handles inline as longs, the same count as phononEffects.
    /// Sequential layout fixes the field order here as well.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRenderer
    {
        public uint Size;
        public uint EffectCount;
        public nint Hrtf;
        public unsafe fixed long Effects[64];
        public nint Apply;
        public nint Reset;
        public nint Tail;
        public int Interpolation;
        public uint Reserved;
    }

    private readonly ISigScanner scanner;
    private readonly Journal log;
    private readonly Configuration config;
    private readonly string pluginDirectory;

    /// <summary>
    /// Set at the start of Prepare, so resolution is attempted once per session even when it fails.
    /// The failures it leaves keep deciding every later Transition.
    /// </summary>
    private bool resolved;
    /// <summary>
    /// The game module's half-open address range. Computed targets are checked against it before
    /// their bytes are read.
    /// </summary>
    private nint moduleStart;
    private nint moduleEnd;
    private nint sourceSite;
    private nint busPreSite;
    /// <summary>
    /// Address of the mixer's float scale. ResolveRoutes requires the equaliser's core to load from
    /// this same address.
    /// </summary>
    private nint floatScaleAt;

    private nint waterVtable, biquadVtable, equaliserVtable, onePoleVtable, busVtable, reverbVtable;
    /// <summary>
    /// The one byte that the underwater getter reads and the setter writes. It is set only when
    /// UnderwaterRefusal returns null.
    /// </summary>
    private nint underwaterFlag;
    private bool underwaterReported;
    private nint preInsertSite;
    private nint busSite;
    private nint anglesSite;
    private float int16Scale, floatScale;
    private float downmixMain, downmixCross, downmixCentre, downmixLow, downmixSurround;

    private nint library;
    /// <summary>
    /// Handler entry points inside the native library. Stub embeds them in hook code, which is why
    /// Prepare loads the library before CreateHooks runs.
    /// </summary>
    private nint nativeSourceSeam;
    private nint nativeBusPre;
    private nint nativePreInsert;
    private nint nativeBusSeam;
    private nint nativeVoiceAngles;
    private nint nativeAllocate;
    private nint nativeFree;
    private void* context;
    private ulong* snapshot;
    /// <summary>
    /// CreateHooks creates the seam hooks and EnsureAnglesHook creates anglesHook. If CreateHooks
    /// meets any failure, all six are disposed and nulled together.
    /// </summary>
    private AsmHook sourceHook;
    private AsmHook preInsertHook;
    private AsmHook busPreHook;
    private AsmHook busHook;
    private AsmHook anglesHook;
    private AsmHook downmixHook;
    private nint nativeDownmix;
    private nint downmixSite;

    private nint calibrationEffect;
    private SteamAudioInterop.IPLAudioBuffer calibrationIn, calibrationOut;
    private bool calibrationBuffers;
    private int calibrationNext;
    private double calibrationLastBlockShare;
    private bool calibrated;

    private SteamAudioNative phonon;
    private nint phononContext;
    private nint phononHrtf;
    private readonly nint[] phononEffects = new nint[EffectPool];

    /// <summary>
    /// renderBroken is set by RefuseRender and stops rendering, while broken also stops the null
    /// test. renderRefusal keeps the latest reason.
    /// </summary>
    private bool renderPrepared;
    private bool renderReady;
    private bool renderBroken;
    private string renderRefusal;
    private bool settingWasOn;
    private bool announce;
    /// <summary>
    /// Queried before the angle hook is made. A true answer refuses rendering, because the same
    /// setter would be hooked twice.
    /// </summary>
    private readonly Func<bool> probeOwnsSetter;

    private ulong tscAtCalibration;
    private long stopwatchAtCalibration;

    /// <summary>
    /// Mode the hooks are currently armed in: ModeOff, ModeNull or ModeRender.
    /// </summary>
    private uint armed;
    /// <summary>
    /// Set by Toggle to request the null test. Toggle's stop, Stop and each refusal in Transition
    /// clear it.
    /// </summary>
    private bool nullRequested;
    private bool navTried;
    private bool navBroken;
    private bool navArmed;
    private nint listenerSlot;
    private nint navHrtf;
    private readonly nint[] navEffects = new nint[26];
    private nint navCalibrationEffect;
    private int navRateNext;
    /// <summary>
    /// One ratio per entry of NavRateAzimuths, which also has four entries.
    /// </summary>
    private readonly double[] navRateRatios = new double[4];
    private long navNextSpeakers;
    private uint navSpeakerCount;
    private uint navSpeakerLfe;
    private int navSpeakerConfiguration = -1;
    private readonly float[] navAngles = new float[ListenerMaxSpeakers];
    private readonly byte[] navMap = new byte[6];
    private bool navBaseline;
    private bool busTableEmpty;
    private int navRetries;
    private bool navLeak;
    private bool navSpeakersLogged;
    private nint navOwnHrtf;
    private nint navOwnEffect;
    private SteamAudioInterop.IPLAudioBuffer navOwnIn, navOwnOut;
    private bool navOwnBuffers;
    private bool navOwnCalibrated;
    private int navOwnNext;
    private double navOwnLastBlockShare;
    private readonly ulong[] navPrevious = new ulong[317];
    private readonly ulong[] navCurrent = new ulong[317];
    private readonly float[] navOwnTable = new float[2664];
    private ulong navSerialAtReport;
    /// <summary>
    /// Starts at -1, which is not zero. Until a zero gain is stored, WriteUnfocused therefore logs
    /// only while the window is inactive.
    /// </summary>
    private float navGameGain = -1f;
    private nint busTable;
    private int busCount;
    private nint busChannels;
    private nint immerseFlag;
    private nint workerCount;
    /// <summary>
    /// Set once ActivateHooks has enabled the seam hooks, and cleared again if their tails fail the
    /// check. While it is set, Transition skips activation.
    /// </summary>
    private bool hooksActive;
    private bool stopping;
    private long stopRequestedAt;

    private long startedAt;
    private long nextReport;
    private ulong tscAtStart;
    private long stopwatchAtStart;
    /// <summary>
    /// Counts lines sent through Write against MaxSessionLines.
    /// </summary>
    private int linesWritten;
    private bool capReached;
    private bool broken;

    private const uint ModeOff = 0;
    private const uint ModeNull = 1;
    private const uint ModeRender = 2;
    private const int MaxNavRetries = 60;

    /// <summary>
    /// failures makes game sound handling unavailable in every mode. renderFailures only refuses
    /// rendering. routeNotes records filtered routes that could not be proved and zeroes the
    /// matching vtable or pointer instead of refusing.
    /// </summary>
    private readonly List<string> failures = new();
    private readonly List<string> renderFailures = new();
    /// <summary>
    /// Null once the underwater flag and Water's code are proved, otherwise the reason. It stays
    /// "not resolved" when Resolve returns before reaching ResolveUnderwater.
    /// </summary>
    private string underwaterRefusal = "not resolved";
    private int underwaterLast = -1;
    /// <summary>
    /// One pointer per RouteBuses entry, in the same order. It is zero where the bus was not
    /// proved, and index 0 is the Water bus that UnderwaterRefusal requires.
    /// </summary>
    private readonly nint[] routeBusPointers = new nint[5];
    private readonly List<string> routeNotes = new();
    /// <summary>
    /// Pointers for the three Buses entries, in order. An entry is set only when Resolve's null,
    /// vtable and name checks all pass for it.
    /// </summary>
    private readonly nint[] busPointers = new nint[3];
    private readonly ulong[] previous = new ulong[317];
    private readonly ulong[] current = new ulong[317];
    /// <summary>
    /// One level per calibration direction: 72 azimuths times 37 elevations is 2664.
    /// </summary>
    private readonly float[] calibrationTable = new float[2664];
    private bool contextReleased = true;

    /// <summary>
    /// Each entry names a RIP-relative load in Water's band function (water true) or core (water
    /// false). The instruction sits at offset from that base, its 32-bit displacement at offset +
    /// operand, and it ends at offset + end. The 32-bit value it loads must equal value bit for
    /// bit.
    /// </summary>
    private static readonly (bool water, int offset, int operand, int end, uint value)[] WaterConstants =
    [
        (false, 0x1D, 4, 8, 0x3F800000),
        (false, 0xF1, 5, 9, 0x40490FDB),
        (false, 0x103, 5, 9, 0xC0C90FDBu),
        (false, 0x112, 5, 9, 0x40000000),
        (false, 0x124, 5, 9, 0x40060A92),
        (false, 0x3AB, 4, 8, 0x40C90FDB),
        (true, 0x23, 4, 8, 0x40C90FDB),
        (true, 0x39, 4, 8, 0x3F000000),
        (true, 0x4D, 4, 8, 0x3F800000),
        (true, 0xC8, 3, 7, 0x80000000),
    ];

    /// <summary>
    /// Call sites in the same two functions. Each must be a relative call into code matching shape.
    /// The literal shapes are the same strings as LogfShape, SinCosShape and PowfShape.
    /// </summary>
    private static readonly (bool water, int offset, string shape)[] WaterCalls =
    [
        (false, 0x56, "4883EC38833D????????000F85"),
        (false, 0x145, "4883EC68833D????????000F85"),
        (false, 0x155, "4883EC68833D????????000F85"),
        (false, 0x16A, "4883EC68660F7F742420660F7F7C2430833D????????000F85"),
        (true, 0x34, "4883EC68833D????????000F85"),
        (true, 0x66, "4883EC68833D????????000F85"),
        (true, 0x7A, BroadcastShape),
        (true, 0x90, BroadcastShape),
        (true, 0xA5, BroadcastShape),
        (true, 0xB4, BroadcastShape),
    ];

    /// <summary>
    /// ResolveRoutes compares the last three of these at offsets 221, 338 and 368 into the
    /// equaliser's core. It reaches that core through the call 60 bytes into the process slot,
    /// which must match EqualiserCoreShape.
    /// </summary>
    private const string EqualiserCoreShape = "48895C2418555657415441554156415748";
    private const string EqualiserEightLaneShape = "4183F908";
    private const string EqualiserStage3Shape = "4D8D8580040000";
    private const string EqualiserStage4Shape = "4D8D85C0060000";
    /// <summary>
    /// Table index and expected name of each filtered-route bus. Position i here is position i in
    /// routeBusPointers.
    /// </summary>
    private static readonly (int index, string name)[] RouteBuses =
    [
        (3, "Water"), (4, "Water depth"),
        (11, "Player"), (12, "Party"), (13, "Other"),
    ];

    /// <summary>
    /// Bytes that must still follow the first seven at the source and bus sites once their hooks
    /// are enabled. ActivateHooks checks them.
    /// </summary>
    private const string SourceSeamTail = "7E??448B75D4488D9F48090000";
    private const string BusSeamTail = "488B4EF88B8338010000";

    /// <summary>
    /// Hook code template shared by the source and pre-insert seams. Stub changes only the handler
    /// address at SourceStubNative.
    /// </summary>
    private static readonly byte[] SourceStub =
    [
        0x9C, 0x50, 0x51, 0x52, 0x41, 0x50, 0x41, 0x51, 0x41, 0x52, 0x41, 0x53, 0x53, 0x48, 0x89, 0xF9,
        0x48, 0x8B, 0x55, 0x28, 0x44, 0x8B, 0x45, 0xD4, 0x44, 0x8B, 0x4D, 0x98, 0x48, 0x89, 0xE3,
        0x48, 0x83, 0xE4, 0xF0, 0x48, 0x81, 0xEC, 0x80, 0x00, 0x00, 0x00, 0x0F, 0x29, 0x44, 0x24, 0x20,
        0x0F, 0x29, 0x4C, 0x24, 0x30, 0x0F, 0x29, 0x54, 0x24, 0x40, 0x0F, 0x29, 0x5C, 0x24, 0x50,
        0x0F, 0x29, 0x64, 0x24, 0x60, 0x0F, 0x29, 0x6C, 0x24, 0x70,
        0x48, 0xB8, 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xFF, 0xD0,
        0x0F, 0x28, 0x44, 0x24, 0x20, 0x0F, 0x28, 0x4C, 0x24, 0x30, 0x0F, 0x28, 0x54, 0x24, 0x40,
        0x0F, 0x28, 0x5C, 0x24, 0x50, 0x0F, 0x28, 0x64, 0x24, 0x60, 0x0F, 0x28, 0x6C, 0x24, 0x70,
        0x48, 0x89, 0xDC, 0x5B, 0x41, 0x5B, 0x41, 0x5A, 0x41, 0x59, 0x41, 0x58, 0x5A, 0x59, 0x58, 0x9D,
    ];

    /// <summary>
    /// Template shared by the bus pre-effects and bus seams, patched at BusStubNative.
    /// </summary>
    private static readonly byte[] BusStub =
    [
        0x9C, 0x50, 0x51, 0x52, 0x41, 0x50, 0x41, 0x51, 0x41, 0x52, 0x41, 0x53, 0x53, 0x48, 0x89, 0xD9,
        0x44, 0x89, 0xFA, 0x48, 0x89, 0xE3, 0x48, 0x83, 0xE4, 0xF0, 0x48, 0x81, 0xEC, 0x80, 0x00, 0x00,
        0x00, 0x0F, 0x29, 0x44, 0x24, 0x20, 0x0F, 0x29, 0x4C, 0x24, 0x30, 0x0F, 0x29, 0x54, 0x24, 0x40,
        0x0F, 0x29, 0x5C, 0x24, 0x50, 0x0F, 0x29, 0x64, 0x24, 0x60, 0x0F, 0x29, 0x6C, 0x24, 0x70,
        0x48, 0xB8, 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xFF, 0xD0,
        0x0F, 0x28, 0x44, 0x24, 0x20, 0x0F, 0x28, 0x4C, 0x24, 0x30, 0x0F, 0x28, 0x54, 0x24, 0x40,
        0x0F, 0x28, 0x5C, 0x24, 0x50, 0x0F, 0x28, 0x64, 0x24, 0x60, 0x0F, 0x28, 0x6C, 0x24, 0x70,
        0x48, 0x89, 0xDC, 0x5B, 0x41, 0x5B, 0x41, 0x5A, 0x41, 0x59, 0x41, 0x58, 0x5A, 0x59, 0x58, 0x9D,
    ];

    /// <summary>
    /// Template for the voice angle setter hook, patched at AnglesStubNative.
    /// </summary>
    private static readonly byte[] AnglesStub =
    [
        0x9C, 0x50, 0x51, 0x52, 0x41, 0x50, 0x41, 0x51, 0x41, 0x52, 0x41, 0x53, 0x53, 0x48, 0x89, 0xE3,
        0x48, 0x8B, 0x43, 0x70, 0x48, 0x83, 0xE4, 0xF0, 0x48, 0x81, 0xEC, 0x90, 0x00, 0x00, 0x00,
        0x48, 0x89, 0x44, 0x24, 0x20, 0x0F, 0x29, 0x44, 0x24, 0x30, 0x0F, 0x29, 0x4C, 0x24, 0x40,
        0x0F, 0x29, 0x54, 0x24, 0x50, 0x0F, 0x29, 0x5C, 0x24, 0x60, 0x0F, 0x29, 0x64, 0x24, 0x70,
        0x0F, 0x29, 0xAC, 0x24, 0x80, 0x00, 0x00, 0x00,
        0x48, 0xB8, 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xFF, 0xD0,
        0x0F, 0x28, 0x44, 0x24, 0x30, 0x0F, 0x28, 0x4C, 0x24, 0x40, 0x0F, 0x28, 0x54, 0x24, 0x50,
        0x0F, 0x28, 0x5C, 0x24, 0x60, 0x0F, 0x28, 0x64, 0x24, 0x70, 0x0F, 0x28, 0xAC, 0x24, 0x80, 0x00, 0x00, 0x00,
        0x48, 0x89, 0xDC, 0x5B, 0x41, 0x5B, 0x41, 0x5A, 0x41, 0x59, 0x41, 0x58, 0x5A, 0x59, 0x58, 0x9D,
    ];

    /// <summary>
    /// Template for the device downmix hook, patched at DownmixStubNative.
    /// </summary>
    private static readonly byte[] DownmixStub =
    [
        0x9C, 0x50, 0x51, 0x52, 0x41, 0x50, 0x41, 0x51, 0x41, 0x52, 0x41, 0x53, 0x53, 0x89, 0xC1, 0x44,
        0x89, 0xFA, 0x4C, 0x8B, 0x45, 0x98, 0x48, 0x89, 0xE3, 0x48, 0x83, 0xE4, 0xF0, 0x48, 0x81, 0xEC, 0x80, 0x00, 0x00, 0x00,
        0x0F, 0x29, 0x44, 0x24, 0x20, 0x0F, 0x29, 0x4C, 0x24, 0x30, 0x0F, 0x29, 0x54, 0x24, 0x40,
        0x0F, 0x29, 0x5C, 0x24, 0x50, 0x0F, 0x29, 0x64, 0x24, 0x60, 0x0F, 0x29, 0x6C, 0x24, 0x70, 0x48, 0xB8,
        0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11, 0xFF, 0xD0,
        0x0F, 0x28, 0x44, 0x24, 0x20, 0x0F, 0x28, 0x4C, 0x24, 0x30, 0x0F, 0x28, 0x54, 0x24, 0x40, 0x0F, 0x28, 0x5C, 0x24, 0x50,
        0x0F, 0x28, 0x64, 0x24, 0x60, 0x0F, 0x28, 0x6C, 0x24, 0x70, 0x48, 0x89, 0xDC, 0x5B, 0x41, 0x5B, 0x41, 0x5A, 0x41, 0x59, 0x41, 0x58, 0x5A, 0x59, 0x58, 0x9D,
    ];

    /// <summary>
    /// Stub requires these ten bytes at index immediate - 2 of a template and throws otherwise. A
    /// template edit that moves them away from its index constant fails when the hooks are built,
    /// instead of producing a broken stub.
    /// </summary>
    private static readonly byte[] NativePlaceholder = [0x48, 0xB8, 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11];

    /// <summary>
    /// Stores its dependencies and records whether the spatial setting was on at start. Nothing is
    /// scanned or hooked until the first Transition that arms.
    /// </summary>
    public GameSound(ISigScanner scanner, Journal log, Configuration config, string pluginDirectory, Func<bool> probeOwnsSetter)
    {
        this.scanner = scanner;
        this.log = log;
        this.config = config;
        this.pluginDirectory = pluginDirectory;
        this.probeOwnsSetter = probeOwnsSetter;
        settingWasOn = config.GameSoundSpatial;
    }

    public bool OwnsAngleSetter => anglesHook is not null;

    /// <summary>
    /// True while the null test is requested, and also while a stop is pending for hooks still
    /// armed in the null mode.
    /// </summary>
    public bool On => nullRequested || (stopping && armed == ModeNull);

    /// <summary>
    /// A stop is handled before the developer check, so a running test can be ended without
    /// developer mode. Starting is refused in a broken session or after the line cap. The request
    /// is only a flag that the update path acts on later.
    /// </summary>
    public string Toggle()
    {
        if (nullRequested)
        {
            nullRequested = false;
            return "game sound null test stopping at the next audio block; the summary goes to the journal";
        }

        if (!Journal.Developer)
            return AccessibilityText.DeveloperModeNeeded("/xiva gamesound null");
        if (broken)
            return "the game sound null test is unavailable for this session; the journal says why";
        if (capReached)
            return $"the game sound null test has used its {MaxSessionLines}-line limit for this session; reload the plugin to run it again";

        nullRequested = true;
        return "game sound null test requested: one line a second to the journal; /xiva gamesound null again stops it";
    }

    /// <summary>
    /// Runs UpdateCore on every call but passes on its message only while announce is set. It
    /// clears announce, so one announcement is returned at most once.
    /// </summary>
    public string? OnUpdate()
    {
        string? message = UpdateCore();
        if (message is null || !announce)
            return null;

        announce = false;
        return message;
    }

    /// <summary>
    /// Logs only the first refusal of the session, but every call leaves rendering broken and
    /// stores the reason. The return value is the text the caller announces.
    /// </summary>
    private string RefuseRender(string reason)
    {
        if (!renderBroken)
            log.Line("[gamesound] Steam Audio for game sounds unavailable: " + reason);

        renderBroken = true;
        renderRefusal = reason;
        return AccessibilityText.GameSoundSpatialUnavailable;
    }

    /// <summary>
    /// Moves the hooks to the wanted mode. Off always disarms. Otherwise the steps run in this
    /// order: one-time resolution, the fatal failures, the Immerse flag and worker count, then (for
    /// rendering) render preparation, calibration and budget, then hook activation and the angle
    /// hook, and finally Arm. Calibrate or SetBudget can return false without a refusal, and then
    /// null comes back and nothing is armed on this call.
    /// </summary>
    private string? Transition(uint wanted, long now)
    {
        uint was = armed;

        if (wanted == ModeOff)
        {
            Disarm(was == ModeNull ? "the null test was stopped" : "the setting was switched off");
            // Only leaving render mode produces an announcement. Stopping the null test is silent.
            return was == ModeRender ? AccessibilityText.GameSoundSpatialOff : null;
        }

        if (!resolved)
            Prepare();

        // failures is filled only once, so the same list decides every later call. broken then
        // keeps Toggle from starting the null test again.
        if (failures.Count > 0)
        {
            broken = true;
            nullRequested = false;
            foreach (string failure in failures)
                log.Line("[gamesound] unavailable: " + failure);
            string refusal = RefuseRender(failures[0]);
            return wanted == ModeRender ? refusal : null;
        }

        // Reached only with failures empty. Each lookup in Resolve that would leave immerseFlag or
        // workerCount at zero also adds a failure, so both addresses are set here.
        if (*(int*)immerseFlag != 0)
        {
            nullRequested = false;
            string reason = $"the engine's Immerse flag is {*(int*)immerseFlag}";
            log.Line("[gamesound] unavailable: " + reason);
            return wanted == ModeRender ? RefuseRender(reason) : null;
        }

        // A worker count of 0 or 1 passes, and 2 or more refuses.
        if (*(int*)workerCount >= 2)
        {
            nullRequested = false;
            string reason = $"the engine has {*(int*)workerCount} render workers";
            log.Line("[gamesound] unavailable: " + reason);
            return wanted == ModeRender ? RefuseRender(reason) : null;
        }

        if (wanted == ModeRender)
        {
            if (!renderPrepared)
                PrepareRender();
            if (renderFailures.Count > 0)
            {
                // The first render failure becomes the refusal. The rest are logged here as extra
                // lines, because RefuseRender logs only once.
                foreach (string failure in renderFailures.Skip(1))
                    log.Line("[gamesound] also: " + failure);
                return RefuseRender(renderFailures[0]);
            }

            if (!calibrated && !Calibrate())
                return renderFailures.Count > 0 ? RefuseRender(renderFailures[0]) : null;
            if (!renderReady && !SetBudget())
                return renderBroken ? AccessibilityText.GameSoundSpatialUnavailable : null;
        }

        // Activation happens once. After it succeeds, later transitions between null and render
        // modes reuse the enabled seam hooks.
        if (!hooksActive && !ActivateHooks())
        {
            nullRequested = false;
            string refusal = RefuseRender("a hook site was not patched as proved; the journal has its bytes");
            return wanted == ModeRender ? refusal : null;
        }

        if (wanted == ModeRender)
        {
            // The angle hook is created only for rendering, so the null test never patches the
            // voice angle setter.
            string refusal = EnsureAnglesHook();
            if (refusal is not null)
                return RefuseRender(refusal);
        }

        Arm(wanted, now);
        return wanted == ModeRender ? AccessibilityText.GameSoundSpatialOn : null;
    }

    /// <summary>
    /// Ends game sound handling for the session: broken blocks the null test, RefuseRender blocks
    /// rendering, and Disarm releases the current mode.
    /// </summary>
    public void Stop(string why)
    {
        nullRequested = false;
        broken = true;
        RefuseRender(why);
        log.Line("[gamesound] game sound handling stopped for this session: " + why);
        Disarm(why);
    }

    /// <summary>
    /// Each stage after Resolve runs only while failures is still empty, so a failed scan never
    /// leads to loading the library or creating hooks.
    /// </summary>
    private void Prepare()
    {
        resolved = true;
        if (!XivAccess.World.ClientBuildPin.Matches)
        {
            failures.Add(XivAccess.World.ClientBuildPin.Refusal);
            return;
        }

        // The module bounds must be set before Resolve, because Rip, InModule and Relative all
        // compare against them.
        moduleStart = scanner.Module.BaseAddress;
        moduleEnd = moduleStart + scanner.Module.ModuleMemorySize;
        Resolve();
        if (failures.Count == 0)
            LoadNative();
        if (failures.Count == 0)
            Attach();
        if (failures.Count == 0)
            CreateHooks();
    }

    /// <summary>
    /// Finds each site or value by a signature that must match once, derives addresses from
    /// relative operands, and records what disagrees. Most misses go to failures, while the voice
    /// angle setter and downmix go to renderFailures. A listener slot that is not unique is simply
    /// left at zero. Routes, underwater and the bus-table entries dereference busTable, so they run
    /// only when nothing has failed.
    /// </summary>
    private void Resolve()
    {
        nint sourceMatch = Unique(SourceSeamSignature, "the source seam (0 matches after a plugin reload means the earlier hook is still installed; restart the game)");
        nint leadIn = Unique(SourceSeamLeadInSignature, "the source seam's lead-in");
        if (sourceMatch != 0 && leadIn != 0)
        {
            // For example, a lead-in at L with the seam at L + 115 passes. Any other distance
            // means the two signatures matched unrelated code, and sourceSite stays zero.
            if (leadIn + SourceSeamLeadIn != sourceMatch)
                failures.Add($"the source seam's lead-in ends at 0x{leadIn + SourceSeamLeadIn:X}, not at the seam 0x{sourceMatch:X}");
            else
                sourceSite = sourceMatch;
        }

        nint preInsert = Unique(PreInsertSignature, "the pre-insert seam (0 matches after a plugin reload means the earlier hook is still installed; restart the game)");
        if (preInsert != 0 && sourceMatch != 0)
        {
            // The hook site is 19 bytes into the match and must sit exactly 83 bytes before the
            // source seam.
            if (preInsert + PreInsertOffset + PreInsertToSeam != sourceMatch)
                failures.Add($"the pre-insert seam 0x{preInsert + PreInsertOffset:X} is not 0x{PreInsertToSeam:X} bytes before the source seam 0x{sourceMatch:X}");
            else
                preInsertSite = preInsert + PreInsertOffset;
        }

        nint onePole = Unique(OnePoleConstructorSignature, "the one-pole insert's constructor");
        if (onePole != 0)
        {
            // The vtable address is a displacement 17 bytes into the constructor match, relative
            // to the instruction's end 21 bytes in.
            nint vtable = Rip(onePole, 17, 21, "the one-pole insert's interface vtable");
            if (vtable != 0)
            {
                // Vtable slots are 8 bytes, so +16 and +40 are the third and sixth entries. Each
                // must lie in the module before its code is compared.
                nint bypass = *(nint*)(vtable + 16);
                nint process = *(nint*)(vtable + 40);
                if (!InModule(bypass) || !Matches(bypass, OnePoleBypassShape))
                    failures.Add("the one-pole insert's bypass test does not have the traced shape");
                else if (!InModule(process) || !Matches(process, OnePoleProcessShape))
                    failures.Add("the one-pole insert's process does not have the traced shape");
                else
                    onePoleVtable = vtable;
            }
        }

        nint busMatch = Unique(BusSeamSignature, "the bus seam (0 matches after a plugin reload means the earlier hook is still installed; restart the game)");
        if (busMatch != 0)
            busSite = busMatch + BusSeamOffset;

        nint busPre = Unique(BusPreSignature, "the bus pre-effects seam (0 matches after a plugin reload means the earlier hook is still installed; restart the game)");
        if (busPre != 0 && busMatch != 0)
        {
            if (busPre + BusPreOffset + BusPreToSeamMatch != busMatch)
                failures.Add($"the bus pre-effects seam 0x{busPre + BusPreOffset:X} is not 0x{BusPreToSeamMatch:X} bytes before the bus seam's signature 0x{busMatch:X}");
            else
                busPreSite = busPre + BusPreOffset;
        }

        nint int16Match = Unique(Int16ScaleSignature, "the mixer's int16 scale");
        if (int16Match != 0)
        {
            // If Rip fails, int16Scale stays 0 and the range check adds a second failure. The
            // negated comparisons also reject NaN. A value of 0.00003 passes, while 0.01, 0 or a
            // negative value fails.
            nint at = Rip(int16Match, 13, 17, "the mixer's int16 scale");
            if (at != 0)
                int16Scale = *(float*)at;
            if (!(int16Scale > 0f) || !(int16Scale < 0.001f))
                failures.Add($"the mixer's int16 scale reads {int16Scale:G9}, not a small positive factor");
        }

        nint floatMatch = Unique(FloatScaleSignature, "the mixer's float scale");
        if (floatMatch != 0)
        {
            nint at = Rip(floatMatch, 4, 8, "the mixer's float scale");
            // The address is kept even though only the value is used in the mixer checks, because
            // ResolveRoutes compares the equaliser's load address against it.
            floatScaleAt = at;
            if (at != 0)
                floatScale = *(float*)at;
            if (!(floatScale > 0f) || !float.IsFinite(floatScale))
                failures.Add($"the mixer's float scale reads {floatScale:G9}, not a positive factor");
        }

        nint lookup = Unique(BusLookupSignature, "the bus lookup");
        // The call 14 bytes into the lookup must reach BusIndexShape before the table operand
        // (displacement at +10, instruction end at +14) is trusted.
        if (lookup != 0 && Follow(lookup + 14, 0xE8, BusIndexShape, "the bus lookup's index call") != 0)
            busTable = Rip(lookup, 10, 14, "the bus table");

        nint walk = Unique(BusLengthSignature, "the bus-table walk");
        if (walk != 0)
        {
            nint walkTable = Rip(walk, 3, 7, "the bus-table walk's table");
            nint length = Follow(walk + 7, 0xE8, BusLengthShape, "the bus-table length call");
            // The walk must name the same table as the lookup. The length comes from the 32-bit
            // value one byte into the length function, so a count of 20 is accepted while 2 or 33
            // is refused.
            if (walkTable != 0 && busTable != 0 && walkTable != busTable)
            {
                failures.Add($"the bus-table walk names table 0x{walkTable:X}, not the lookup's 0x{busTable:X}");
            }
            else if (length != 0)
            {
                int count = *(int*)(length + 1);
                if (count < 3 || count > MaxBuses)
                    failures.Add($"the bus-table length {count} is outside 3 to {MaxBuses}");
                else
                    busCount = count;
            }
        }

        nint channelGetter = Unique(ChannelGetterSignature, "the bus-channel getter");
        if (channelGetter != 0)
        {
            // The channel count's address comes from a displacement at +26 ending at +30. The
            // Immerse flag's address comes from the leaf called 9 bytes into the getter, with a
            // displacement at +2 ending at +6.
            busChannels = Rip(channelGetter, 26, 30, "the bus channel count");
            nint immerseGetter = Follow(channelGetter + 9, 0xE8, ImmerseGetterShape, "the Immerse getter call");
            if (immerseGetter != 0)
                immerseFlag = Rip(immerseGetter, 2, 6, "the Immerse flag");
        }

        nint[] angles = scanner.ScanAllText(VoiceAnglesSignature);
        // Needs exactly one match, and the byte 24 bytes in must be 0xE9, a relative jump. Its
        // target is the address after that five-byte jump plus the 32-bit displacement. Length is
        // tested before angles[0] is read, so no match never indexes an empty array.
        nint panner = angles.Length != 1 || *(byte*)(angles[0] + 24) != 0xE9
            ? 0
            : angles[0] + 24 + 5 + *(int*)(angles[0] + 24 + 1);
        // The jump target must also match VoicePannerShape. Any miss refuses only rendering, so
        // the null test stays available.
        if (panner != 0 && InModule(panner) && Matches(panner, VoicePannerShape))
            anglesSite = angles[0];
        else
            renderFailures.Add($"the voice angle setter: its signature matched {angles.Length} times or does not jump into the " +
                "voice panner (another hook, such as /xiva audioprobe's, may be on it; restart the game)");

        ResolveDownmix();
        // The downmix hook site is optional: when it is not unique, downmixSite stays zero and
        // CreateHooks and ActivateHooks skip it.
        nint[] downmixSites = scanner.ScanAllText(DownmixSiteSignature);
        if (downmixSites.Length == 1)
            downmixSite = downmixSites[0] + DownmixSiteOffset;
        else
            renderFailures.Add($"the device downmix site: its signature matched {downmixSites.Length} times, not once");

        nint workers = Unique(WorkerCountSignature, "the render worker count");
        // The displacement is 2 bytes in, and the instruction ends 7 bytes in, one byte after the
        // displacement.
        if (workers != 0)
            workerCount = Rip(workers, 2, 7, "the render worker count");

        nint busConstructor = Unique(BusVtableSignature, "the bus vtable");
        if (busConstructor != 0)
            busVtable = Rip(busConstructor, 21, 25, "the bus vtable");

        nint reverbConstructor = Unique(ReverbVtableSignature, "the reverb vtable");
        if (reverbConstructor != 0)
            reverbVtable = Rip(reverbConstructor, 17, 21, "the reverb vtable");

        nint[] listener = scanner.ScanAllText(ListenerManagerSignature);
        // The target is the match + 11 plus the displacement at match + 7. A non-unique match
        // leaves listenerSlot at zero without a failure.
        if (listener.Length == 1)
            listenerSlot = listener[0] + 11 + *(int*)(listener[0] + 7);

        // Everything below reads through busTable, which may be zero when a lookup failed.
        if (failures.Count > 0)
            return;

        ResolveRoutes();
        ResolveUnderwater();

        // Each of the three fixed entries must be non-null, carry the bus vtable and hold the
        // expected name. An empty entry also sets busTableEmpty, and busPointers[i] stays zero on
        // any mismatch.
        for (int i = 0; i < Buses.Length; i++)
        {
            (int index, string name) = Buses[i];
            // Table entries are 8-byte pointers, so entry index sits at busTable + index * 8.
            nint bus = *(nint*)(busTable + index * 8);
            if (bus == 0)
            {
                busTableEmpty = true;
                failures.Add($"bus table entry {index} is empty (the audio engine is not initialised yet)");
            }
            else if (*(nint*)bus != busVtable)
            {
                failures.Add($"bus table entry {index} is not a bus");
            }
            else if (Ascii(bus + BusName, BusNameRoom) != name)
            {
                failures.Add($"bus table entry {index} is named \"{Ascii(bus + BusName, BusNameRoom)}\", not \"{name}\"");
            }
            else
            {
                busPointers[i] = bus;
            }
        }
    }

    /// <summary>
    /// Proves the effects and buses used by the filtered routes. A mismatch adds to routeNotes and
    /// leaves the vtable or pointer at zero, never adding to failures.
    /// </summary>
    private void ResolveRoutes()
    {
        waterVtable = EffectVtable(WaterConstructorSignature, null, WaterProcessShape, "Water's first effect");
        if (waterVtable != 0)
        {
            // Water's core is the call 33 bytes into its process slot. Its dry-gain read at +133
            // and combine at +878 must match, or the Water vtable is dropped.
            nint core = FollowQuiet(*(nint*)(waterVtable + 40) + 33, WaterCoreShape);
            if (core == 0 || !Matches(core + 133, WaterDryReadShape) || !Matches(core + 878, WaterCombineShape))
            {
                routeNotes.Add("Water's first effect: its core does not read and apply the dry gain as traced");
                waterVtable = 0;
            }
        }

        biquadVtable = EffectVtable(BiquadConstructorSignature, BiquadCoreShape, BiquadProcessShape, "the biquad filter");
        equaliserVtable = EffectVtable(EqualiserConstructorSignature, null, EqualiserProcessShape, "the equaliser");
        if (equaliserVtable != 0)
        {
            nint core = FollowQuiet(*(nint*)(equaliserVtable + 40) + 60, EqualiserCoreShape);
            // The load at core + 231 has its displacement at +235 and ends at +239. It must reach
            // floatScaleAt, the same constant the mixer scales by, or the equaliser is dropped.
            nint scaleAt = core == 0 ? 0 : core + 231 + 8 + *(int*)(core + 231 + 4);
            if (core == 0 || !Matches(core + 221, EqualiserEightLaneShape) || !Matches(core + 338, EqualiserStage3Shape)
                || !Matches(core + 368, EqualiserStage4Shape) || !Matches(core + 231, "F30F100D") || scaleAt != floatScaleAt)
            {
                routeNotes.Add("the equaliser: its core is not the traced four guarded stages times the mixer's float scale");
                equaliserVtable = 0;
            }
        }

        for (int i = 0; i < RouteBuses.Length; i++)
        {
            (int index, string name) = RouteBuses[i];
            // Indexes at or beyond busCount count as missing rather than being read. A null bus
            // stops the vtable check before it dereferences.
            nint bus = index >= busCount ? 0 : *(nint*)(busTable + index * 8);
            if (bus == 0 || *(nint*)bus != busVtable)
                routeNotes.Add($"bus table entry {index} is not a bus");
            else if (Ascii(bus + BusName, BusNameRoom) != name)
                routeNotes.Add($"bus table entry {index} is named \"{Ascii(bus + BusName, BusNameRoom)}\", not \"{name}\"");
            else
                routeBusPointers[i] = bus;
        }
    }

    private void ResolveUnderwater()
    {
        underwaterRefusal = UnderwaterRefusal();
    }

    /// <summary>
    /// Returns null after proving both the underwater flag and Water's first effect, or else the
    /// first reason it stops at. Checks run in order: unique reader and writer, their
    /// one-instruction leaves, a shared byte, Water resolved by ResolveRoutes, Water's core and
    /// band code, the broadcast tail, each WaterConstants entry, and each WaterCalls site.
    /// </summary>
    private string? UnderwaterRefusal()
    {
        nint[] readers = scanner.ScanAllText(UnderwaterReaderSignature);
        nint[] writers = scanner.ScanAllText(UnderwaterWriterSignature);
        if (readers.Length != 1 || writers.Length != 1)
            return $"the underwater flag's reader matched {readers.Length} times and its writer {writers.Length}, not once each";

        // The getter is the call at the start of the reader match, and the setter is the call 3
        // bytes into the writer match.
        nint getter = FollowQuiet(readers[0], UnderwaterGetterShape);
        nint setter = FollowQuiet(writers[0] + 3, UnderwaterSetterShape);
        if (getter == 0 || setter == 0)
            return "the underwater flag's getter or setter is not the traced one-instruction leaf";

        // The getter's displacement is 3 bytes in, ending at 7, and the setter's is 2 bytes in,
        // ending at 6. Both must name the same byte inside the module.
        nint read = getter + 7 + *(int*)(getter + 3);
        nint written = setter + 6 + *(int*)(setter + 2);
        if (read != written || !InModule(read))
            return $"the underwater flag's getter names {Relative(read)} and its setter {Relative(written)}, not one byte";

        // Depends on ResolveRoutes having run first, and on the Water bus at RouteBuses position
        // 0.
        if (waterVtable == 0 || biquadVtable == 0 || routeBusPointers[0] == 0)
            return "the Water bus or its effects were not resolved (see the filtered routes' notes)";

        nint core = FollowQuiet(*(nint*)(waterVtable + 40) + 33, WaterCoreShape);
        nint band = core != 0 ? FollowQuiet(core + WaterBandCall, WaterBandShape) : 0;
        if (core == 0 || band == 0 || !Matches(core + WaterBandLoop, WaterBandLoopShape)
            || !Matches(core + WaterLane, WaterLaneShape) || !Matches(core + WaterAdvance, WaterAdvanceShape))
            return "Water's first effect is not the code the native side transcribes (its band loop, lanes or phase advance differ)";

        // The band must end in a relative jump (0xE9) at WaterBandTailJump whose target matches
        // BroadcastShape. The target is computed before the opcode is checked, and only compared
        // after both checks pass.
        nint broadcast = band + WaterBandTailJump + 5 + *(int*)(band + WaterBandTailJump + 1);
        if (*(byte*)(band + WaterBandTailJump) != 0xE9 || !InModule(broadcast) || !Matches(broadcast, BroadcastShape))
            return "Water's band coefficients do not end in the traced broadcast";

        foreach ((bool water, int offset, int operand, int end, uint value) in WaterConstants)
        {
            // For example, the entry (false, 0x1D, 4, 8, ...) reads its displacement at core +
            // 0x21, and the constant lies at core + 0x25 plus that displacement.
            nint at = (water ? band : core) + offset;
            nint constant = at + end + *(int*)(at + operand);
            if (!InModule(constant) || *(uint*)constant != value)
                return $"Water's first effect reads 0x{(InModule(constant) ? *(uint*)constant : 0u):X8} at {Relative(at)}, not the transcribed 0x{value:X8}";
        }

        foreach ((bool water, int offset, string shape) in WaterCalls)
        {
            nint site = (water ? band : core) + offset;
            if (FollowQuiet(site, shape) == 0)
                return "Water's first effect calls something other than the traced function at " + Relative(site);
        }

        // Set only after every check passed, so a non-zero underwaterFlag always comes with a null
        // refusal.
        underwaterFlag = read;
        return null;
    }

    /// <summary>
    /// Counts constructors matching the signature whose vtable (displacement at +17, end at +21) is
    /// in the module and whose process slot at +40 matches. When coreShape is given, that slot must
    /// also call code of that shape 33 bytes in. Zero candidates and several candidates are both
    /// refused, so a look-alike effect leaves the route unproved. The winner's bypass (+16) and
    /// tail (+24) slots must match too.
    /// </summary>
    private nint EffectVtable(string signature, string? coreShape, string processShape, string what)
    {
        nint found = 0;
        int count = 0;
        foreach (nint match in scanner.ScanAllText(signature))
        {
            nint vtable = match + 21 + *(int*)(match + 17);
            if (!InModule(vtable))
                continue;
            nint process = *(nint*)(vtable + 40);
            if (!InModule(process) || !Matches(process, processShape))
                continue;
            if (coreShape is not null && FollowQuiet(process + 33, coreShape) == 0)
                continue;
            found = vtable;
            count++;
        }

        if (count != 1)
        {
            routeNotes.Add($"{what}: {count} constructors with the traced process, not 1");
            return 0;
        }

        nint bypass = *(nint*)(found + 16);
        nint tail = *(nint*)(found + 24);
        if (!InModule(bypass) || !Matches(bypass, FxBypassShape) || !InModule(tail) || !Matches(tail, FxNoTailShape))
        {
            routeNotes.Add(what + ": its bypass or tail slot does not have the traced shape");
            return 0;
        }

        return found;
    }

    /// <summary>
    /// Like Follow, but it also checks that the site lies in the module, accepts only a relative
    /// call, and returns 0 without adding to failures. Each caller turns that 0 into its own note
    /// or refusal.
    /// </summary>
    private nint FollowQuiet(nint site, string shape)
    {
        if (!InModule(site) || *(byte*)site != 0xE8)
            return 0;

        nint target = site + 5 + *(int*)(site + 1);
        if (!InModule(target) || !Matches(target, shape))
            return 0;
        return target;
    }

    /// <summary>
    /// Finds the 8 to 2 downmix and reads its five mixing constants. Any problem goes to
    /// renderFailures only.
    /// </summary>
    private void ResolveDownmix()
    {
        nint[] matches = scanner.ScanAllText(DownmixSignature);
        if (matches.Length != 1)
        {
            renderFailures.Add($"the 8 to 2 downmix: its signature matched {matches.Length} times, not once");
            return;
        }

        nint at = matches[0];
        // Resolves a RIP-relative float load from the match. An address outside the module yields
        // NaN, which the checks below reject.
        float Read(int operand, int end)
        {
            nint constant = at + end + *(int*)(at + operand);
            if (constant < moduleStart || constant >= moduleEnd)
                return float.NaN;
            return *(float*)constant;
        }

        // These shapes guard the offsets Read uses: 148 and 211 are 4 bytes into the instructions
        // at 144 and 207, and 267 is 5 bytes into the one at 262.
        if (!Matches(at + 144, DownmixCentreShape) || !Matches(at + 207, DownmixCentreShape) || !Matches(at + 262, DownmixSurroundShape))
        {
            renderFailures.Add("the 8 to 2 downmix does not have the traced shape");
            return;
        }

        downmixMain = Read(22, 26);
        downmixCross = Read(34, 38);
        downmixCentre = Read(148, 152);
        downmixLow = Read(211, 215);
        downmixSurround = Read(267, 271);
        // main must exceed cross, cross must not be negative, and main must be at most 1. For
        // example, main 0.7 with cross 0.3 passes, while equal values or a NaN fail. The other
        // three constants only need to be finite.
        if (!(downmixMain > downmixCross) || !(downmixCross >= 0f) || !(downmixMain <= 1f)
            || !float.IsFinite(downmixCentre) || !float.IsFinite(downmixLow) || !float.IsFinite(downmixSurround))
            renderFailures.Add($"the 8 to 2 downmix reads main {downmixMain:G9} cross {downmixCross:G9}, not invertible as expected");
    }

    /// <summary>
    /// NativeLibrary.GetExport throws when the name is absent, so a missing export surfaces as an
    /// exception at the caller.
    /// </summary>
    private nint Export(string name) => NativeLibrary.GetExport(library, name);

    /// <summary>
    /// Half-open: moduleEnd itself counts as outside.
    /// </summary>
    private bool InModule(nint address) => address >= moduleStart && address < moduleEnd;

    /// <summary>
    /// Builds the four seam hooks, plus the downmix hook when its site was found, each running its
    /// stub before the original code. Every hook must land exactly on its site. Enabling waits for
    /// ActivateHooks. If anything failed or threw, every hook field is disposed, with errors
    /// ignored, and nulled, so no partial set stays behind.
    /// </summary>
    private void CreateHooks()
    {
        try
        {
            sourceHook = new AsmHook(sourceSite, Stub(SourceStub, SourceStubNative, nativeSourceSeam), "XivAccess game sound source seam", AsmHookBehaviour.ExecuteFirst);
            preInsertHook = new AsmHook(preInsertSite, Stub(SourceStub, SourceStubNative, nativePreInsert), "XivAccess game sound pre-insert seam", AsmHookBehaviour.ExecuteFirst);
            busPreHook = new AsmHook(busPreSite, Stub(BusStub, BusStubNative, nativeBusPre), "XivAccess game sound bus pre-effects seam", AsmHookBehaviour.ExecuteFirst);
            busHook = new AsmHook(busSite, Stub(BusStub, BusStubNative, nativeBusSeam), "XivAccess game sound bus seam", AsmHookBehaviour.ExecuteFirst);
            if (downmixSite != 0)
            {
                downmixHook = new AsmHook(downmixSite, Stub(DownmixStub, DownmixStubNative, nativeDownmix), "XivAccess game sound device downmix", AsmHookBehaviour.ExecuteFirst);
                if (downmixHook.Address != downmixSite)
                    failures.Add($"the downmix hook landed on 0x{downmixHook.Address:X} rather than 0x{downmixSite:X}");
            }

            if (sourceHook.Address != sourceSite)
                failures.Add($"the source hook landed on 0x{sourceHook.Address:X} rather than 0x{sourceSite:X}");
            if (preInsertHook.Address != preInsertSite)
                failures.Add($"the pre-insert hook landed on 0x{preInsertHook.Address:X} rather than 0x{preInsertSite:X}");
            if (busPreHook.Address != busPreSite)
                failures.Add($"the bus pre-effects hook landed on 0x{busPreHook.Address:X} rather than 0x{busPreSite:X}");
            if (busHook.Address != busSite)
                failures.Add($"the bus hook landed on 0x{busHook.Address:X} rather than 0x{busSite:X}");
        }
        catch (Exception exception)
        {
            failures.Add("the hooks could not be created: " + exception.GetType().Name + ": " + exception.Message);
        }

        if (failures.Count == 0)
            return;

        foreach (AsmHook? hook in new[] { sourceHook, preInsertHook, busPreHook, busHook, anglesHook, downmixHook })
        {
            try
            {
                hook?.Dispose();
            }
            catch
            {
            }
        }

        sourceHook = null;
        preInsertHook = null;
        busPreHook = null;
        busHook = null;
        anglesHook = null;
        downmixHook = null;
    }

    /// <summary>
    /// Returns a copy of the template with handler written as eight bytes at immediate, so the
    /// shared static templates are never changed. BitConverter writes in the machine's byte order,
    /// little-endian on x64.
    /// </summary>
    private static byte[] Stub(byte[] template, int immediate, nint handler)
    {
        if (!template.AsSpan(immediate - 2, NativePlaceholder.Length).SequenceEqual(NativePlaceholder))
            throw new InvalidOperationException("the stub template does not hold the handler placeholder where expected");

        byte[] stub = (byte[])template.Clone();
        BitConverter.TryWriteBytes(stub.AsSpan(immediate, 8), (long)handler);
        return stub;
    }

    /// <summary>
    /// First confirms that every known site still holds its original seven bytes, then enables the
    /// hooks, pre-insert first, and logs the patched bytes. Each patch must leave the bytes from
    /// offset 7 unchanged, which means it stayed within the instruction it replaced. Either failure
    /// marks the session broken, and a failed tail check also disables every hook again.
    /// </summary>
    private bool ActivateHooks()
    {
        (nint site, string original, string name)[] sites =
        [
            (sourceSite, SourceSiteBytes, "source seam"),
            (preInsertSite, PreInsertSiteBytes, "pre-insert seam"),
            (busSite, BusSiteBytes, "bus seam"),
            (busPreSite, BusPreSiteBytes, "bus pre-effects seam"),
            (downmixSite, DownmixSiteBytes, "device downmix"),
        ];
        foreach ((nint site, string original, string name) in sites)
        {
            if (site != 0 && !Matches(site, original))
            {
                broken = true;
                log.Line($"[gamesound] the {name} site no longer holds its original bytes ({Bytes(site, 16)}); game sound hooks are not enabled this session");
                return false;
            }
        }

        preInsertHook.Enable();
        sourceHook.Enable();
        busPreHook.Enable();
        busHook.Enable();
        downmixHook?.Enable();
        hooksActive = true;
        Write($"[gamesound] hook sites after activation: pre-insert {Bytes(preInsertSite, 16)}, source {Bytes(sourceSite, 16)}, " +
            $"bus pre-effects {Bytes(busPreSite, 16)}, bus {Bytes(busSite, 16)}, " +
            $"downmix {(downmixSite != 0 ? Bytes(downmixSite, 16) : "not hooked")}");

        // A downmixSite of zero means there is no downmix hook, so its tail is not checked.
        if (Matches(preInsertSite + 7, PreInsertTail) && Matches(sourceSite + 7, SourceSeamTail)
            && Matches(busSite + 7, BusSeamTail) && Matches(busPreSite + 7, BusPreTail)
            && (downmixSite == 0 || Matches(downmixSite + 7, DownmixSiteTail)))
            return true;

        preInsertHook.Disable();
        sourceHook.Disable();
        busPreHook.Disable();
        busHook.Disable();
        downmixHook?.Disable();
        hooksActive = false;
        broken = true;
        log.Line("[gamesound] a hook overwrote more than the instructions it was proved safe to relocate; game sound hooks stay disarmed for this session");
        return false;
    }

    /// <summary>
    /// Creates and enables the voice-angle hook on first use in render mode. Returns null when the
    /// hook is in place, otherwise a reason. Refusals before the hook is enabled leave no hook
    /// behind. A failed tail check disposes the hook and marks rendering broken.
    /// </summary>
    private string? EnsureAnglesHook()
    {
        if (anglesHook is not null)
            return null;
        if (anglesSite == 0)
            return "the voice angle setter was not resolved";
        if (probeOwnsSetter())
            return "/xiva audioprobe owns the voice angle setter 0x141EB02C0; stop it and restart the game to use Steam Audio for game sounds";
        if (!Matches(anglesSite, AnglesSiteBytes))
            return "the voice angle setter no longer holds its original bytes (" + Bytes(anglesSite, 16) + ")";

        try
        {
            anglesHook = new AsmHook(anglesSite, Stub(AnglesStub, AnglesStubNative, nativeVoiceAngles), "XivAccess game sound voice angles", AsmHookBehaviour.ExecuteFirst);
        }
        catch (Exception exception)
        {
            return "the angle hook could not be created: " + exception.GetType().Name + ": " + exception.Message;
        }

        if (anglesHook.Address != anglesSite)
        {
            try
            {
                anglesHook.Dispose();
            }
            catch
            {
            }

            anglesHook = null;
            return $"the angle hook would land on another address than 0x{anglesSite:X}";
        }

        anglesHook.Enable();
        Write("[gamesound] angle hook after activation: " + Bytes(anglesSite, 16));
        // The angle site's original instruction is nine bytes, so the unchanged part starts at
        // offset 9.
        if (Matches(anglesSite + 9, VoiceAnglesTail))
            return null;

        try
        {
            anglesHook.Dispose();
        }
        catch
        {
        }

        anglesHook = null;
        renderBroken = true;
        return "the angle hook overwrote more than the instructions it was proved safe to relocate";
    }

    internal bool NavArmed => navArmed && !navBroken;

    /// <summary>
    /// Runs the same 1 kHz sine through navHrtf at 48000 Hz in 256-frame blocks and through
    /// navOwnHrtf at 44100 Hz in 1024-frame blocks. It returns the ratio of the two levels, or 0
    /// when the second level is zero.
    /// </summary>
    private double MeasureRateLevel(double azimuthDegrees)
    {
        double game = SineLevel(navHrtf, navCalibrationEffect, ref calibrationIn, ref calibrationOut, 48000, 256, azimuthDegrees);
        double own = SineLevel(navOwnHrtf, navOwnEffect, ref navOwnIn, ref navOwnOut, 44100, 1024, azimuthDegrees);
        return own > 0 ? game / own : 0;
    }

    /// <summary>
    /// Measures the RMS of a binaural render of a continuous sine from the given horizontal
    /// direction. The effect is reset first, so earlier input cannot leak into the measurement.
    /// </summary>
    private double SineLevel(nint hrtf, nint effect, ref SteamAudioInterop.IPLAudioBuffer input, ref SteamAudioInterop.IPLAudioBuffer output, int rate, int frames, double azimuthDegrees)
    {
        SteamAudioNative steamAudio = phonon!;
        double azimuth = azimuthDegrees * Math.PI / 180;
        var parameters = new SteamAudioInterop.IPLBinauralEffectParams
        {
            direction = new SteamAudioInterop.IPLVector3((float)Math.Sin(azimuth), 0, (float)(-Math.Cos(azimuth))),
            interpolation = SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
            spatialBlend = 1.0f,
            hrtf = hrtf,
            peakDelays = null,
        };

        // 100 periods of the tone: at 48000 Hz that is 100 * 48000 / 1000 = 4800 samples, and at
        // 44100 Hz it is 4410.
        int span = 100 * rate / NavRateFrequency;
        // Samples before this point are generated but not measured, which keeps the effect's onset
        // out of the level.
        const int startAt = 2048;
        steamAudio.BinauralEffectReset(effect);
        double energy = 0;
        // Whole blocks run until the window is covered. At 48000 Hz with 256 frames, 2048 + 4800 =
        // 6848 samples takes 27 blocks. At 44100 Hz with 1024 frames, 2048 + 4410 = 6458 samples
        // takes 7 blocks.
        for (int done = 0; done < startAt + span; done += frames)
        {
            // data points to an array of channel pointers, and the mono input uses the first one.
            float* samples = (float*)*(nint*)input.data;
            for (int sample = 0; sample < frames; sample++)
                samples[sample] = (float)Math.Sin(2 * Math.PI * NavRateFrequency * (done + sample) / rate);
            steamAudio.BinauralEffectApply(effect, ref parameters, ref input, ref output);

            for (int sample = 0; sample < frames; sample++)
            {
                int at = done + sample;
                if (at < startAt || at >= startAt + span)
                    continue;
                double l = *((float*)*(nint*)output.data + sample);
                // The second channel pointer holds the right output channel.
                double r = *((float*)*((nint*)output.data + 1) + sample);
                energy += l * l + r * r;
            }
        }

        // Energy from both channels over the span samples, so the result is the combined RMS of
        // one sample pair.
        return Math.Sqrt(energy / span);
    }

    /// <summary>
    /// False when the framework or its sound manager does not exist yet.
    /// </summary>
    private static bool WindowInactive()
    {
        SoundManager* soundManager = Framework.Instance() is null ? null : Framework.Instance()->SoundManager;
        return soundManager is not null && *((byte*)soundManager + SoundWindowInactive) != 0;
    }

    /// <summary>
    /// Throws on any error code and also on a zero handle, so a success code with no object still
    /// counts as a failure.
    /// </summary>
    private static void Require(SteamAudioInterop.IPLerror error, nint handle, string what)
    {
        if (error != SteamAudioInterop.IPLerror.Success || handle == 0)
            throw new InvalidOperationException($"{what} returned {error}");
    }

    /// <summary>
    /// Fills the table a slice at a time: at most CalibrationPerTick directions per call, resuming
    /// at next. Each direction gets an impulse in the first sample, then CalibrationBlocks blocks
    /// are rendered, and the square root of the total output energy is stored. Returns true once
    /// every entry is filled, which takes 42 calls for 2664 entries.
    /// </summary>
    private unsafe bool CalibrateGrid(nint hrtf, nint effect, float[] table, ref int next,
        ref double lastBlockShare, ref SteamAudioInterop.IPLAudioBuffer input,
        ref SteamAudioInterop.IPLAudioBuffer output, int frames)
    {
        SteamAudioNative steamAudio = phonon!;
        int end = Math.Min(table.Length, next + CalibrationPerTick);
        while (next < end)
        {
            // Entries run azimuth-fastest. For example, next = 100 gives row 1, so elevation is
            // -85 degrees, and azimuth is 100 % 72 = 28 steps, or 140 degrees.
            int row = next / CalibrationAzimuths;
            double azimuth = next % CalibrationAzimuths * 5.0 * Math.PI / 180;
            // Row 0 is straight down (-90 degrees) and row 36 is straight up (+90 degrees).
            double elevation = (row * 5.0 - 90) * Math.PI / 180;
            var parameters = new SteamAudioInterop.IPLBinauralEffectParams
            {
                direction = new SteamAudioInterop.IPLVector3(
                    (float)(Math.Sin(azimuth) * Math.Cos(elevation)),
                    (float)Math.Sin(elevation),
                    (float)(-Math.Cos(azimuth) * Math.Cos(elevation))),
                interpolation = SteamAudioInterop.IPLHRTFInterpolation.Bilinear,
                spatialBlend = 1.0f,
                hrtf = hrtf,
                peakDelays = null,
            };

            steamAudio.BinauralEffectReset(effect);
            double energy = 0;
            double last = 0;
            for (int block = 0; block < CalibrationBlocks; block++)
            {
                float* samples = (float*)*(nint*)input.data;
                for (int sample = 0; sample < frames; sample++)
                    samples[sample] = block == 0 && sample == 0 ? 1 : 0;
                steamAudio.BinauralEffectApply(effect, ref parameters, ref input, ref output);
                double blockEnergy = 0;
                for (int sample = 0; sample < frames; sample++)
                {
                    double l = *((float*)*(nint*)output.data + sample);
                    double r = *((float*)*((nint*)output.data + 1) + sample);
                    blockEnergy += l * l + r * r;
                }
                energy += blockEnergy;
                last = blockEnergy;
            }

            table[next] = (float)Math.Sqrt(energy);
            // Records the largest share of energy that any direction still had in its last block.
            // A high share means the response had not died out within CalibrationBlocks blocks.
            if (energy > 0)
                lastBlockShare = Math.Max(lastBlockShare, last / energy);
            next++;
        }

        return next >= table.Length;
    }

    /// <summary>
    /// Releases every Steam Audio object in dependency order and then unloads the wrapper. Errors
    /// are logged at debug level and not rethrown.
    /// </summary>
    private void ReleaseSteamAudio()
    {
        SteamAudioNative? steamAudio = phonon;
        if (steamAudio is null)
            return;

        // Nulled before any release, so a second call returns at once.
        phonon = null;
        try
        {
            for (int i = 0; i < EffectPool; i++)
            {
                if (phononEffects[i] != 0)
                    steamAudio.BinauralEffectRelease(ref phononEffects[i]);
            }

            for (int i = 0; i < navEffects.Length; i++)
            {
                if (navEffects[i] != 0)
                    steamAudio.BinauralEffectRelease(ref navEffects[i]);
            }

            if (navCalibrationEffect != 0)
                steamAudio.BinauralEffectRelease(ref navCalibrationEffect);
            if (navHrtf != 0)
                steamAudio.HrtfRelease(ref navHrtf);
            if (navOwnEffect != 0)
                steamAudio.BinauralEffectRelease(ref navOwnEffect);
            if (navOwnBuffers)
            {
                steamAudio.AudioBufferFree(phononContext, ref navOwnIn);
                steamAudio.AudioBufferFree(phononContext, ref navOwnOut);
                navOwnBuffers = false;
            }
            if (navOwnHrtf != 0)
                steamAudio.HrtfRelease(ref navOwnHrtf);
            if (calibrationEffect != 0)
                steamAudio.BinauralEffectRelease(ref calibrationEffect);
            if (calibrationBuffers)
            {
                steamAudio.AudioBufferFree(phononContext, ref calibrationIn);
                steamAudio.AudioBufferFree(phononContext, ref calibrationOut);
                calibrationBuffers = false;
            }
            if (phononHrtf != 0)
                steamAudio.HrtfRelease(ref phononHrtf);
            // Effects, buffers and HRTFs are released before the context they were created from.
            if (phononContext != 0)
                steamAudio.ContextRelease(ref phononContext);
            steamAudio.Dispose();
        }
        catch (Exception exception)
        {
            log.Debug($"[gamesound] releasing Steam Audio failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Builds one journal line. Delta gives the change since the previous snapshot, while Value and
    /// ValueD give since-start values such as maxima and worst cases. Timings are counter ticks
    /// converted with ticksPerMicrosecond, and the line goes through Write, so it counts against
    /// the session cap.
    /// </summary>
    private void ReportRender(long now, bool final, double ticksPerMicrosecond)
    {
        var text = new System.Text.StringBuilder();
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"[gamesound] Steam Audio {(final ? "final " : string.Empty)}at {(now - startedAt) / 1000.0:F1} s: ");
        ulong blocks = Delta(Stat.Blocks);
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{blocks} blocks, {Delta(Stat.RenderBlocks)} rendered; rendered mono {Delta(Stat.RenderedMono)}, stereo {Delta(Stat.RenderedStereo)}, " +
            $"rank-1 {Delta(Stat.RenderedRank1)} (eligible {Delta(Stat.Eligible)}, {Ratio(Delta(Stat.Eligible), blocks):F2} a block); ");
        AppendNonZero(text, "crossings", ("to render", Stat.FadeIn), ("rendered from the first block heard", Stat.StartInstant), ("to game copy", Stat.FadeOut), ("source ended", Stat.SwitchEnded),
            ("failed without a crossfade", Stat.SwitchFailed),
            ("held back by the budget", Stat.FallbackBudget), ("render not finite", Stat.FallbackNonfinite));
        AppendNonZero(text, "refused", ("format", Stat.RejectFormatBlock), ("frames", Stat.RejectFrames), ("short block", Stat.RejectShortBlock),
            ("channels", Stat.RejectChannels), ("sample format", Stat.RejectSampleFormat), ("no voice", Stat.RejectNoVoice),
            ("no sends", Stat.RejectNoSends), ("bus", Stat.RejectBus), ("zero matrix", Stat.RejectZeroMatrix),
            ("slot cap", Stat.RejectCap), ("duplicate", Stat.RejectDuplicate), ("row below the floor", Stat.RejectRowFloor), ("non-finite", Stat.RejectNonfinite),
            ("insert not the one-pole", Stat.RejectInsert),
            ("no angle record", Stat.RejectRecordNone), ("angle out of range", Stat.RejectAngleRange), ("record busy", Stat.RejectRecordBusy),
            ("record unlike the voice", Stat.RejectRecordMismatch), ("pan law off the angles", Stat.RejectPanlaw), ("pan envelope", Stat.RejectEnvelope),
            ("manual matrix", Stat.RejectManual), ("vector pointer", Stat.RejectVector), ("voice channels", Stat.RejectVoiceChannels),
            ("pool full", Stat.RejectPool), ("device not 8 to 2", Stat.RejectDevice), ("no calibration", Stat.RejectCalibration),
            ("a send after send 0 that can be heard", Stat.RejectHeardSend), ("no route state free", Stat.RejectRoutePool),
            ("route coefficients differ between lanes", Stat.FbLanesDiffer));
        AppendNonZero(text, "bus refusals", ("channels", Stat.RefuseChannels), ("bus bypass", Stat.RefuseBypass), ("effects", Stat.RefuseEffects),
            ("sends", Stat.RefuseSends), ("Premaster", Stat.RefusePremaster), ("frames", Stat.RefuseFrames),
            ("reverb bypass", Stat.RefuseReverbBypass), ("No effect replay not exact", Stat.RefuseNeModel),
            ("route not proved", Stat.RefuseRoute));
        AppendNonZero(text, "rendered by route", ("No effect", Stat.RouteNe), ("Reverb", Stat.RouteRv), ("Water", Stat.RouteWater), ("Water depth", Stat.RouteWdepth),
            ("Player", Stat.RoutePlayer), ("Party", Stat.RouteParty), ("Other", Stat.RouteOther));
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"filtered routes: input replays exact {Delta(Stat.GateExact)}/{Delta(Stat.GateJudged)}, Reverb's {Delta(Stat.RvGateExact)}/{Delta(Stat.RvGateJudged)}, " +
            $"filters reproduced {Delta(Stat.FbVerified)} ({Delta(Stat.FbSwitched)} changed inside the block), bypass proved {Delta(Stat.FbBypassProved)}, " +
            $"unexplained {Delta(Stat.FbUnexplained)}, Water changed while running {Delta(Stat.WaterChanged)}, most states {Value(Stat.RouteStatesMax)}, " +
            $"evicted {Delta(Stat.RouteEvicted)}; ");
        text.Append(BusRejections());
        ulong runs = Delta(Stat.ERuns);
        // The range exists only once at least one steady run has been measured since start.
        string meanSteady = Value(Stat.ERuns) == 0
            ? "no run measured since start"
            : FormattableString.Invariant($"range {ValueD(Real.ERatioMin):G4} to {ValueD(Real.ERatioMax):G4} since start");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"device {Value(Stat.DeviceChannels)} channels from {Value(Stat.DeviceBusChannels)}; " +
            $"one-pole insert processed {Delta(Stat.InsertProcessed)} ({Delta(Stat.InsertLateCoeffs)} with the coefficients read after it), " +
            $"bypassed {Delta(Stat.InsertBypassed)}, unexplained {Delta(Stat.InsertUnverified)}, unpaired captures {Delta(Stat.PreUnpaired)}; " +
            $"level, steady rendered sources only: energy render/game mono and rank-1 {Ratio(DeltaD(Real.ERender), DeltaD(Real.EGame)):F4}, " +
            $"stereo {Ratio(DeltaD(Real.ERenderStereo), DeltaD(Real.EGameStereo)):F4} over {Delta(Stat.ESteady)} source blocks; " +
            $"per steady run (a source's steady blocks, at most a second) mean {Ratio(DeltaD(Real.ERatioSum), runs):F4} over {runs}, " +
            $"louder than the game copy in {Delta(Stat.ELouder)}, below one 16-bit step and left out {Delta(Stat.EQuiet)}, {meanSteady}; " +
            $"worst run heard/copy {ValueD(Real.WorstRunRatio):G4} (source 0x{Value(Stat.WorstRunSource):X}, {ModeName(Value(Stat.WorstRunMode))}, route {RouteName(Value(Stat.WorstRunRoute))}, {Value(Stat.WorstRunBlocks)} blocks of which {Value(Stat.WorstRunSteady)} steady, " +
            $"heard {ValueD(Real.WorstRunHeard):G4} copy {ValueD(Real.WorstRunCopy):G4}, pan {ValueD(Real.WorstRunPan):G4} elevation {ValueD(Real.WorstRunElev):G4}, h {ValueD(Real.WorstRunH):G4} G {ValueD(Real.WorstRunG):G4}, " +
            $"steady blocks render/copy {ValueD(Real.WorstRunSteadyRatio):G4}, a flat HRTF would give {ValueD(Real.WorstRunFlatRatio):G4}) " +
            $"(calibration h {ValueD(Real.CalMin):G4} to {ValueD(Real.CalMax):G4}); " +
            $"pool {Value(Stat.PoolMax)} of {EffectPool} at most, {Delta(Stat.EffectResets)} resets, {Delta(Stat.TailFlushes)} tail frames; " +
            $"angle records {Delta(Stat.RecordWrites)} written, {Delta(Stat.RecordDropped)} dropped, oldest used {Value(Stat.RecordAgeMax)} blocks; ");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"no-effect bus replay exact {Delta(Stat.NeReplayExact)}/{Delta(Stat.NeReplayJudged)}, Premaster replay exact {Delta(Stat.ReplayExact)}/{Delta(Stat.ReplayJudged)}, unbalanced {Delta(Stat.Unbalanced)} in {Delta(Stat.UnbalancedBlocks)} blocks; ");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"pre-insert residual above the rounding bound {Delta(Stat.ResidualHigh)} (a diagnostic, never a refusal), " +
            $"worst {ValueD(Real.ResidualWorst):G3}, worst above the bound {ValueD(Real.ResidualWorstHigh):G3} " +
            $"(source 0x{Value(Stat.WorstHighSource):X}, {Value(Stat.WorstHighChannels)} channels, first insert vtable {Relative((nint)Value(Stat.WorstHighInsertVtable))}) " +
            $"since start; ");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"Steam Audio allocations {Value(Stat.SaAllocations)}, on the audio thread {Value(Stat.SaAllocationsAudio)}; ");
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"microseconds (mean, worst since start): render per block {Micro(Delta(Stat.TRenderTotal), Delta(Stat.TRenderCount), ticksPerMicrosecond):F1} {Value(Stat.TRenderMax) / ticksPerMicrosecond:F1} of a {RenderBudgetMicroseconds:F0} budget, " +
            $"source {Micro(Delta(Stat.TSourceTotal), Delta(Stat.TSourceCount), ticksPerMicrosecond):F2} {Value(Stat.TSourceMax) / ticksPerMicrosecond:F1}, " +
            $"Premaster {Micro(Delta(Stat.TPmTotal), Delta(Stat.TPmCount), ticksPerMicrosecond):F1} {Value(Stat.TPmMax) / ticksPerMicrosecond:F1}; " +
            $"render blocks over half the budget {Delta(Stat.RenderOverHalf)}, over three quarters {Delta(Stat.RenderOverThreeQuarters)}; " +
            $"slowest render at block {Value(Stat.WorstRenderBlock)} of {Value(Stat.BlockSerial)}: {Value(Stat.WorstRenderSlots)} sources " +
            $"({Value(Stat.WorstRenderStereo)} stereo, {Value(Stat.WorstRenderFades)} crossing, {Value(Stat.WorstRenderRouteTails)} route tails), " +
            $"{Value(Stat.WorstRenderTails)} HRTF tails, {Value(Stat.WorstRenderResets)} effect resets, {Value(Stat.WorstRenderSaTicks) / ticksPerMicrosecond:F1} of it inside Steam Audio; " +
            $"slowest source call at block {Value(Stat.TSourceMaxBlock)}; " +
            $"route tails rendered {Delta(Stat.RouteTailSlots)} (ran to zero {Delta(Stat.RouteTailDone)})");
        Write(text.ToString());
    }

    /// <summary>
    /// Decodes the mode number stored in WorstRunMode. Unknown values are printed as a number.
    /// </summary>
    private static string ModeName(ulong mode) => mode switch
    {
        1 => "mono",
        2 => "stereo",
        3 => "rank-1",
        _ => $"mode {mode}",
    };

    /// <summary>
    /// Decodes the route number stored in WorstRunRoute. Unknown values are printed as a number.
    /// </summary>
    private static string RouteName(ulong route) => route switch
    {
        0 => "No effect",
        1 => "Reverb",
        2 => "Water",
        3 => "Water depth",
        4 => "Player",
        5 => "Party",
        6 => "Other",
        _ => $"{route}",
    };

    /// <summary>
    /// Lists the twelve tracked send-0 targets that have a non-zero count, each named as a bus from
    /// the table when its vtable is the bus vtable. It then adds the untracked remainder, or "none"
    /// when nothing was counted.
    /// </summary>
    private string BusRejections()
    {
        var text = new System.Text.StringBuilder("bus rejections by send-0 target since start: ");
        bool any = false;
        for (int i = 0; i < 12; i++)
        {
            // Each target has three consecutive counters. For i = 2 these are BusRejectTarget2,
            // BusRejectVtable2 and BusRejectCount2, at BusRejectTarget0 + 6, + 7 and + 8.
            ulong count = Value(Stat.BusRejectTarget0 + 3 * i + 2);
            if (count == 0)
                continue;

            nint target = (nint)Value(Stat.BusRejectTarget0 + 3 * i);
            nint vtable = (nint)Value(Stat.BusRejectTarget0 + 3 * i + 1);
            string name = $"0x{target:X} (not a bus, vtable {Relative(vtable)})";
            // A bus object that is not in the table keeps the "not in the table" name.
            if (vtable == busVtable)
            {
                name = $"0x{target:X} (a bus not in the table)";
                for (int bus = 0; bus < busCount; bus++)
                {
                    if (*(nint*)(busTable + bus * 8) == target)
                    {
                        name = $"bus {bus} \"{Ascii(target + BusName, BusNameRoom)}\"";
                        break;
                    }
                }
            }

            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{(any ? ", " : string.Empty)}{name} {count}");
            any = true;
        }

        ulong others = Value(Stat.BusRejectOther);
        if (others > 0)
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{(any ? ", " : string.Empty)}others {others}");
        else if (!any)
            text.Append("none");
        return text.Append("; ").ToString();
    }

    /// <summary>
    /// Writes the label once, before the first non-zero item, and nothing at all when every delta
    /// is zero.
    /// </summary>
    private void AppendNonZero(System.Text.StringBuilder text, string label, params (string name, Stat stat)[] items)
    {
        bool any = false;
        foreach ((string name, Stat stat) in items)
        {
            ulong count = Delta(stat);
            if (count == 0)
                continue;
            text.Append(any ? ", " : label + ": ");
            text.Append(System.Globalization.CultureInfo.InvariantCulture, $"{name} {count}");
            any = true;
        }

        if (any)
            text.Append("; ");
    }

    private ulong Value(Stat index) => current[(int)index];

    /// <summary>
    /// Change since the previous snapshot, as an unsigned difference of the two arrays.
    /// </summary>
    private ulong Delta(Stat index) => current[(int)index] - previous[(int)index];

    /// <summary>
    /// Doubles are stored after the StatCount counters as raw 64-bit patterns.
    /// </summary>
    private double ValueD(Real index) => BitConverter.UInt64BitsToDouble(current[StatCount + (int)index]);

    private double DeltaD(Real index) =>
        BitConverter.UInt64BitsToDouble(current[StatCount + (int)index]) - BitConverter.UInt64BitsToDouble(previous[StatCount + (int)index]);

    /// <summary>
    /// Square root of energy per sample over the interval. It is 0 when no samples were counted,
    /// because Ratio returns 0 then.
    /// </summary>
    private double Rms(Real energy, Stat samples) => Math.Sqrt(Ratio(DeltaD(energy), Delta(samples)));

    private static double RelativeRms(double error, double signal) => signal > 0 ? Math.Sqrt(error / signal) : 0;

    /// <summary>
    /// Returns 0 for a zero, negative or NaN denominator, so report lines never show an infinity
    /// from an empty interval.
    /// </summary>
    private static double Ratio(double a, double b) => b > 0 ? a / b : 0;

    /// <summary>
    /// Mean microseconds per call. For example, 5000 ticks over 10 calls at 10 ticks per
    /// microsecond gives 50.
    /// </summary>
    private static double Micro(ulong ticks, ulong calls, double ticksPerMicrosecond) =>
        calls == 0 ? 0 : (double)ticks / calls / ticksPerMicrosecond;

    /// <summary>
    /// Returns the single match or 0, and records how many matches there were.
    /// </summary>
    private nint Unique(string signature, string what)
    {
        nint[] matches = scanner.ScanAllText(signature);
        if (matches.Length == 1)
            return matches[0];

        failures.Add($"{what}: its signature matched {matches.Length} times, not once");
        return 0;
    }

    /// <summary>
    /// Resolves a RIP-relative operand. The target is the match + end plus the 32-bit displacement
    /// at match + operand. For Rip(x, 17, 21) with a displacement of 0x100, that is x + 0x115.
    /// Targets outside the module are refused.
    /// </summary>
    private nint Rip(nint match, int operand, int end, string what)
    {
        nint target = match + end + *(int*)(match + operand);
        if (target >= moduleStart && target < moduleEnd)
            return target;

        failures.Add(what + ": its operand resolves outside the game module");
        return 0;
    }

    /// <summary>
    /// Requires the given relative call or jump opcode at site, a target inside the module, and the
    /// shape at that target. Each failure adds its own line to failures.
    /// </summary>
    private nint Follow(nint site, byte opcode, string shape, string what)
    {
        if (*(byte*)site != opcode)
        {
            failures.Add(what + ": no relative " + (opcode == 0xE8 ? "call" : "jump") + " where expected");
            return 0;
        }

        nint target = site + 5 + *(int*)(site + 1);
        if (target < moduleStart || target >= moduleEnd)
        {
            failures.Add(what + ": its target is outside the game module");
            return 0;
        }

        // The shape is compared two hex digits per byte. A ?? pair skips that byte.
        for (int i = 0; i < shape.Length / 2; i++)
        {
            string pair = shape.Substring(i * 2, 2);
            if (pair != "??" && *(byte*)(target + i) != byte.Parse(pair, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture))
            {
                failures.Add(what + ": its target does not have the traced shape");
                return 0;
            }
        }

        return target;
    }

    /// <summary>
    /// Compares shape.Length / 2 bytes at at, with ?? matching any byte. The caller must ensure
    /// those bytes are readable.
    /// </summary>
    private static bool Matches(nint at, string shape)
    {
        for (int i = 0; i < shape.Length / 2; i++)
        {
            string pair = shape.Substring(i * 2, 2);
            if (pair != "??" && *(byte*)(at + i) != byte.Parse(pair, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Hex dump of count bytes at the address, used to log site contents.
    /// </summary>
    private static string Bytes(nint at, int count) => Convert.ToHexString(new ReadOnlySpan<byte>((void*)at, count));

    /// <summary>
    /// Returns the text up to a zero terminator within room bytes. It returns "?" for an
    /// unprintable byte or for room bytes without a terminator, so names compared in Resolve never
    /// match on garbage.
    /// </summary>
    private static string Ascii(nint at, int room)
    {
        Span<char> text = stackalloc char[room];
        for (int i = 0; i < room; i++)
        {
            byte b = *(byte*)(at + i);
            if (b == 0)
                return new string(text[..i]);
            if (b < 0x20 || b > 0x7E)
                return "?";
            text[i] = (char)b;
        }

        return "?";
    }

    /// <summary>
    /// Module-relative form (+0x...) for addresses inside the game module, and the absolute form
    /// otherwise.
    /// </summary>
    private string Relative(nint address)
    {
        if (address < moduleStart || address >= moduleEnd)
            return $"0x{address:X}";
        return $"+0x{address - moduleStart:X}";
    }

    /// <summary>
    /// Debug-level logging capped at MaxSessionLines for the session. Past the cap, lines are
    /// dropped and capReached is set.
    /// </summary>
    private void Write(string text)
    {
        if (linesWritten >= MaxSessionLines)
        {
            capReached = true;
            return;
        }

        linesWritten++;
        log.Debug(text);
    }

    /// <summary>
    /// The same helpers as Delta, Value, ValueD and DeltaD, over the nav snapshot arrays.
    /// </summary>
    private ulong NavDelta(Stat s) {
        return navCurrent[(int)s] - navPrevious[(int)s]; }

    private ulong NavValue(Stat s) {
        return navCurrent[(int)s]; }

    private double NavValueD(Real r) {
        return BitConverter.UInt64BitsToDouble(navCurrent[StatCount + (int)r]); }

    private double NavDeltaD(Real r) {
        return NavValueD(r) - BitConverter.UInt64BitsToDouble(navPrevious[StatCount + (int)r]); }

    internal void NavLeakContext() {
        navLeak = true; }

    /// <summary>
    /// Updates navSerialAtReport on every call, so the next span starts here even when nothing is
    /// logged. It logs only in developer mode, and only when the stored game gain is zero or the
    /// window is inactive. The log line gives the block count since the last call and the Premaster
    /// bus's first send gain.
    /// </summary>
    private void WriteUnfocused(bool native, bool stalled) {
        ulong serial = NavState().Item3;
        ulong serialSpan = serial - navSerialAtReport;
        navSerialAtReport = serial;
        if (!Journal.Developer || (navGameGain != 0 && !WindowInactive()))
            return;
        // busPointers[2] is Premaster, the third Buses entry.
        nint send0 = *(nint*)(busPointers[2] + BusSendTarget);
        string gain = send0 == 0 ? "no output"
            : FormattableString.Invariant($"{*(float*)(send0 + OutputGain):G6} x {*(float*)(send0 + OutputGainVector):G6}");
        log.Debug($"[navsound] window inactive: {serialSpan} blocks mixed in the last second{(stalled ? " (stalled)" : string.Empty)}, " +
            $"output gain {gain}, sound-effect volume {navGameGain:G3}, the mod's sounds {(native ? "on the game's path" : "on their own streams")}");
    }

    internal const long NavReportMilliseconds = 5000;

    /// <summary>
    /// Logs only the first reason and leaves navBroken set for the rest of the session.
    /// </summary>
    private void NavRefuse(string reason)
    {
        if (navBroken)
            return;

        navBroken = true;
        log.Line("[navsound] the mod's sounds stay on their own streams for this session: " + reason);
    }

    /// <summary>
    /// The four horizontal directions, in degrees, at which the rate level is measured. Each one
    /// fills a slot of navRateRatios.
    /// </summary>
    private static readonly double[] NavRateAzimuths = [0, 90, 180, 270];
    /// <summary>
    /// Tone frequency in Hz used by SineLevel. It also sets the measured span at 100 periods.
    /// </summary>
    private const int NavRateFrequency = 1000;

    private const int MaxNavLines = 2000;

    private long navNextReport;
    private int navLinesWritten;

    /// <summary>
    /// The three bus-table entries Resolve requires, with their expected names. Position i is
    /// stored in busPointers[i].
    /// </summary>
    private static readonly (int busIndex, string name)[] Buses = { (0, "No effect"), (1, "Reverb"), (2, "Premaster") };
}
