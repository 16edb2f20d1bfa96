/*
 * Reads the game's own keybind table through UIInputData and writes a report to the journal,
 * returning a one-line summary for the caller. Run first checks the table pointer and count, then
 * groups every gamepad binding by its (button, modifier) input. From those groups it tallies how
 * many bindings use each modifier state, lists each taken input, and finally checks the fixed
 * Candidates buttons against each entry in Modifiers to count the free combinations. The two
 * static tables only shape this final free-space check.
 */
using System.Runtime.CompilerServices;
using XivAccess.Diagnostics;

namespace XivAccess.Input;

using FFXIVClientStructs.FFXIV.Client.System.Input;
using FFXIVClientStructs.FFXIV.Client.UI;

// Asks the GAME, which already knows the answer: what every single action is bound to, with the
// controller combination. Reading its own table is exact where inferring from key events is weak —
// it tells what the game actually claims, what it chooses between, and which combinations nobody
// has taken.
internal sealed class KeybindDump
{
    private readonly Journal log;

    public KeybindDump(Journal log) => this.log = log;

    /// <summary>
    /// Upper bound on the count the table reports; a larger or non-positive count is treated as a
    /// bad read, so the loop never walks past a misread table.
    /// </summary>
    private const int MaxKeybinds = 4096;

    public unsafe string Run() {
        UIInputData* data = UIInputData.Instance();
        if (data == null) return "no UIInputData, so the keybind table cannot be read";

        int count = data->InputData.NumKeybinds;
        Keybind* table = data->InputData.Keybinds;
        // All three checks run before any entry is read, because the loop below indexes the table
        // directly by count.
        if (table == null || count <= 0 || count > MaxKeybinds) {
            log.Debug($"[keybinds] table looks wrong: pointer 0x{(nint)table:x}, count {count} — not read");
            return "the keybind table did not look plausible; see the journal";
        }

        log.Debug($"[keybinds] ---- {count} actions in the game's own table ----");

        // Group by controller input. Several modifier states per input: that is what makes the same
        // button able to mean three things at once, which is the whole shortage here.
        var byInput = new Dictionary<(SeVirtualKey, GamepadModifierFlag), List<int>>();
        for (int i = 0; i < count; i++) {
            Keybind keybind = table[i];
            // Each action has two gamepad slots; if both hold the same input, that action's index
            // is added to the list twice.
            for (int g = 0; g < 2; g++) {
                KeySetting setting = keybind.GamepadSettings[g];
                if (setting.Key == SeVirtualKey.NO_KEY) continue;
                (SeVirtualKey, GamepadModifierFlag) input = (setting.Key, setting.GamepadModifier);
                list(input).Add(i);
            }
        }

        log.Debug($"[keybinds] {byInput.Count} distinct controller inputs are claimed by the game");

        var modifierUse = new Dictionary<GamepadModifierFlag, int>();
        foreach (var pair in byInput) {
            var (_, modifier) = pair.Key;
            var actions = pair.Value;
            // A missing modifier leaves already at 0, so the first input sets its count; the total
            // counts bindings, not distinct inputs.
            modifierUse.TryGetValue(modifier, out int already);
            modifierUse[modifier] = already + actions.Count;
        }
        log.Debug("[keybinds] modifier states the game itself uses:");
        int multiStates = 0;
        foreach (var (modifier, uses) in modifierUse.OrderBy(e => (int)e.Key)) {
            // Width is the number of set bits, so a state built like L1+R1 from LB | RB gives 2
            // and counts as multi-modifier.
            int width = System.Numerics.BitOperations.PopCount((uint)modifier);
            if (width > 1) multiStates++;
            log.Debug($"[keybinds]   {modifier,-12} {width} modifier button(s), used by {uses} binding(s)");
        }
        log.Debug(multiStates == 0
            ? "[keybinds] the game NEVER uses two gamepad modifiers at once — so its own binding interface "
              + "probably cannot produce one, which makes the two-shoulder space ours by construction"
            : $"[keybinds] the game DOES use {multiStates} multi-modifier state(s), so its interface can reach them "
              + "and a macro could collide with ours");

        foreach (var pair in byInput) {
            var (key, modifier) = pair.Key;
            var actions = pair.Value;
            // Up to four actions are listed by table index; with six, the text reads "6 actions,
            // first is N", where N is the lowest index because indices are added in ascending
            // order.
            string who = actions.Count <= 4
                ? string.Join(", ", actions.Select(a => $"action {a}"))
                : $"{actions.Count} actions, first is {actions[0]}";
            log.Debug($"[keybinds]   TAKEN  {Describe(modifier, key)}  by {who}");
        }

        // Settled by the same table rather than by guessing: which single buttons are entirely
        // unclaimed, in every modifier state at once.
        log.Debug("[keybinds] ---- what is free ----");
        int totalFree = 0;
        foreach (var state in Modifiers) {
            var free = new List<string>();
            foreach (var (name, key) in Candidates) {
                // The match is exact on button and modifier, so a button bound under L1 alone
                // still counts as free under L1+R1.
                if (!byInput.ContainsKey((key, state.Modifier))) free.Add(name);
            }
            totalFree += free.Count;
            log.Debug(free.Count == 0
                ? $"[keybinds]   {state.Name,-12} nothing free"
                : $"[keybinds]   {state.Name,-12} {free.Count} free: {string.Join(", ", free)}");
        }
        // At most 12 candidates times 9 states, so 108 if nothing is claimed.
        log.Debug($"[keybinds] ---- {totalFree} free combinations "
            + $"across {Modifiers.Length} modifier states ----");

        return $"keybind dump written to the journal: {byInput.Count} inputs taken, {totalFree} combinations free";

        // Local function sharing byInput with Run; it creates and stores an empty list on first
        // sight of an input.
        List<int> list((SeVirtualKey, GamepadModifierFlag) input)
        {
            if (!byInput.TryGetValue(input, out var found)) byInput[input] = found = new List<int>();
            return found;
        }
    }

    private static string Describe(GamepadModifierFlag modifier, SeVirtualKey key)
        => modifier == GamepadModifierFlag.NoModifier ? $"{key}" : $"{modifier} + {key}";

    private static readonly (string Name, SeVirtualKey Key)[] Candidates =
    [
        ("D-pad up", SeVirtualKey.PAD_DPAD_UP),
        ("D-pad down", SeVirtualKey.PAD_DPAD_DOWN),
        ("D-pad left", SeVirtualKey.PAD_DPAD_LEFT),
        ("D-pad right", SeVirtualKey.PAD_DPAD_RIGHT),
        ("Y / triangle", SeVirtualKey.PAD_BUTTON_Y),
        ("A / cross", SeVirtualKey.PAD_BUTTON_A),
        ("X / square", SeVirtualKey.PAD_BUTTON_X),
        ("B / circle", SeVirtualKey.PAD_BUTTON_B),
        ("left stick click", SeVirtualKey.PAD_STICK_L),
        ("right stick click", SeVirtualKey.PAD_STICK_R),
        ("start", SeVirtualKey.PAD_START),
        ("select", SeVirtualKey.PAD_BACK),
    ];

    private static readonly (string Name, GamepadModifierFlag Modifier)[] Modifiers =
    [
        ("no modifier", GamepadModifierFlag.NoModifier),
        ("L1", GamepadModifierFlag.LB),
        ("R1", GamepadModifierFlag.RB),
        ("L2", GamepadModifierFlag.LT),
        ("R2", GamepadModifierFlag.RT),
        ("L1+R1", GamepadModifierFlag.LB | GamepadModifierFlag.RB),
        ("L2+R2", GamepadModifierFlag.LT | GamepadModifierFlag.RT),
        ("L1+L2", GamepadModifierFlag.LB | GamepadModifierFlag.LT),
        ("R1+R2", GamepadModifierFlag.RB | GamepadModifierFlag.RT),
    ];
}
