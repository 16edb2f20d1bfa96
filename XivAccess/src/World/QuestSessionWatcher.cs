using System;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;

namespace XivAccess.World;

/// <summary>
/// Watches the accepted-quest and completed-quest flags and the New Game+ replay manager, and writes each change to
/// the journal. It reads only and writes nothing; the resolved addresses are kept so other readers can take them
/// from here instead of finding them again.
/// </summary>
internal sealed class QuestSessionWatcher
{
    /// <summary>A run of bytes from the code that tests the accepted-quest flag, with the operand's own bytes as a wildcard.</summary>
    private const string AcceptedFlagSignature = "44 38 2D ?? ?? ?? ?? 75 14 C6 05 ?? ?? ?? ?? 01 E8";

    /// <summary>A run of bytes from the code that tests the completed-quest flag, with the operand's own bytes as a wildcard.</summary>
    private const string CompletedFlagSignature = "80 3D ?? ?? ?? ?? 00 41 0F 10 00 0F 11 00";

    /// <summary>A run from the code that checks the replay manager pointer, wildcarded over its operand.</summary>
    private const string ReplaySignature = "48 83 3D ?? ?? ?? ?? 00 0F 85 ?? ?? ?? ?? 48 89 5C 24 30 45 33 C0 33 D2 48 89 7C 24 20 B9 A0 00 00 00";

    private readonly Journal log;
    /// <summary>
    /// These point into game memory and stay null when the build does not match or any signature
    /// fails, and null is what every later read checks.
    /// </summary>
    private readonly unsafe byte* acceptedFlag;
    private readonly unsafe byte* completedFlag;
    private readonly unsafe nint* replayManager;
    private Sample last;
    private bool started;
    private int faults;

    public unsafe QuestSessionWatcher(ISigScanner scanner, Journal log)
    {
        this.log = log;

        if (!ClientBuildPin.Matches)
        {
            // The operands these signatures wildcard are what a build change moves, so on an unchecked build
            // nothing is watched and the line below says so.
            log.Line($"[session] not watched on an unchecked game build: {ClientBuildPin.Refusal}");
            // With an early return the pointers stay null, so OnUpdate returns at once and
            // TryAnchors reports false.
            return;
        }

        var module = scanner.Module.BaseAddress;
        var end = module + scanner.Module.ModuleMemorySize;

        var accepted = Resolve(scanner, AcceptedFlagSignature, operandOffset: 3, instructionLength: 7, module, end, "accepted-quest flag");
        var completed = Resolve(scanner, CompletedFlagSignature, operandOffset: 2, instructionLength: 7, module, end, "completed-quest flag");
        var replay = Resolve(scanner, ReplaySignature, operandOffset: 3, instructionLength: 8, module, end, "New Game+ replay pointer");

        // All three resolve or none are kept, so Read never reaches a missing pointer.
        if (accepted == 0 || completed == 0 || replay == 0)
        {
            return;
        }

        acceptedFlag = (byte*)accepted;
        completedFlag = (byte*)completed;
        replayManager = (nint*)replay;
        log.Debug($"[session] watching: accepted-quest flag +0x{accepted - module:X}, completed-quest flag " +
                  $"+0x{completed - module:X}, replay pointer +0x{replay - module:X}");
    }

    /// <summary>
    /// The three resolved addresses, taken once and stored rather than found again; false when none was resolved.
    /// </summary>
    public unsafe bool TryAnchors(out byte* acceptedLoaded, out byte* completedLoaded, out nint* replaySlot)
    {
        acceptedLoaded = acceptedFlag;
        completedLoaded = completedFlag;
        replaySlot = replayManager;
        // Only the accepted flag is tested; the constructor sets all three together or none.
        return acceptedFlag != null;
    }

    /// <summary>
    /// Runs on the game framework thread. Journals the flags whenever they change, and stops reading after three
    /// faults in a row.
    /// </summary>
    public unsafe void OnUpdate(long tick)
    {
        // Three faults in a row stop reading for the rest of the session; nothing resets the count
        // once it is reached.
        if (acceptedFlag == null || faults >= 3)
        {
            return;
        }

        Sample now;
        try
        {
            now = Read();
            // Any successful read clears the run, so only consecutive faults count.
            faults = 0;
        }
        catch (Exception e)
        {
            if (++faults >= 3)
            {
                log.Line($"[session] stopped reading after repeated faults: {e}");
            }
            return;
        }

        // The started flag makes sure the first sample is always journalled, even when it equals
        // the default.
        if (started && now.Equals(last))
        {
            return;
        }

        started = true;
        last = now;
        log.Debug($"[session] tick {tick}: player state loaded {now.PlayerLoaded}, accepted quests loaded {now.AcceptedLoaded}, " +
                  $"completed quests loaded {now.CompletedLoaded}, replay manager " +
                  (now.Replay == 0 ? "absent" : $"present, chapter {now.ReplayChapter}"));
    }

    private unsafe Sample Read()
    {
        var ps = FFXIVClientStructs.FFXIV.Client.Game.UI.PlayerState.Instance();
        // The slot holds a pointer that is zero while no replay manager exists; the chapter is
        // read 8 bytes past it only when it is nonzero.
        var replay = *replayManager;
        return new Sample(
            ps != null && (*ps).IsLoaded,
            *acceptedFlag,
            *completedFlag,
            replay,
            replay == 0 ? (ushort)0 : *(ushort*)(replay + 8));
    }

    /// <summary>
    /// An instruction that tests the address leaves its 32-bit operand at a fixed offset from the matched bytes, and
    /// a unique match is what makes the operand an address inside the module rather than a coincidence elsewhere.
    /// </summary>
    private unsafe nint Resolve(ISigScanner scanner, string signature, int operandOffset, int instructionLength,
        nint moduleStart, nint moduleEnd, string what)
    {
        var matches = scanner.ScanAllText(signature);
        // Zero matches and several matches are refused alike, because either way the operand
        // cannot be trusted to be this instruction's.
        if (matches.Length != 1)
        {
            log.Line($"[session] {what} not watched: its signature matched {matches.Length} times, not once");
            return 0;
        }

        var displacement = *(int*)(matches[0] + operandOffset);
        // The displacement is relative to the end of the instruction, so the address is the match
        // plus the instruction length plus the displacement.
        var address = matches[0] + instructionLength + displacement;
        // A resolved address outside the module's image is taken as a false match and refused.
        if (address < moduleStart || address >= moduleEnd)
        {
            log.Line($"[session] {what} not watched: its operand resolves outside the game module");
            return 0;
        }

        return address;
    }

    private readonly record struct Sample(bool PlayerLoaded, byte AcceptedLoaded, byte CompletedLoaded, nint Replay, ushort ReplayChapter);
}
