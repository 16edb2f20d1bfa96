using FFXIVClientStructs.FFXIV.Client.System.Input;
using FFXIVClientStructs.FFXIV.Client.UI;

using XivAccess.Diagnostics;

namespace XivAccess.Input;

/// <summary>
/// Reads the game's own controller binding table and reports which combinations are already spoken for.
///
/// This reports what is bound and what is therefore free. It does NOT rename, unbind, or rebind anything. The free
/// combinations are there to present as options, with the reader choosing.
///
/// READ-ONLY. Nothing here writes to the pointed-at memory even though the struct and its arrays are mutable in
/// the API.
/// </summary>
internal sealed unsafe class KeybindDump
{
    /// <summary>A sanity bound on a pointer we do not own.</summary>
    private const int MaxKeybinds = 4096;

    /// <summary>
    /// The gamepad buttons checked for free combinations. A free combination is only free if no action in the
    /// game's table is bound to it.
    /// </summary>
    private static readonly (string Name, SeVirtualKey Code)[] Candidates =
    {
        ("D-pad up", SeVirtualKey.GAMEPAD_DPAD_UP),
        ("D-pad down", SeVirtualKey.GAMEPAD_DPAD_DOWN),
        ("D-pad left", SeVirtualKey.GAMEPAD_DPAD_LEFT),
        ("D-pad right", SeVirtualKey.GAMEPAD_DPAD_RIGHT),
        ("Y / triangle", SeVirtualKey.GAMEPAD_Y),
        ("A / cross", SeVirtualKey.GAMEPAD_A),
        ("X / square", SeVirtualKey.GAMEPAD_X),
        ("B / circle", SeVirtualKey.GAMEPAD_B),
        ("left stick click", SeVirtualKey.GAMEPAD_L3),
        ("right stick click", SeVirtualKey.GAMEPAD_R3),
        ("start", SeVirtualKey.GAMEPAD_START),
        ("select", SeVirtualKey.GAMEPAD_SELECT),
    };

    /// <summary>
    /// The modifier states, as singles and as two-button combinations. A two-button state only counts as free if
    /// NO action uses it, so every state is checked rather than assumed absent.
    /// </summary>
    private static readonly (string Name, GamepadModifierFlag Mod)[] Modifiers =
    {
        ("no modifier", GamepadModifierFlag.None),
        ("L1", GamepadModifierFlag.L1),
        ("R1", GamepadModifierFlag.R1),
        ("L2", GamepadModifierFlag.L2),
        ("R2", GamepadModifierFlag.R2),
        ("L1+R1", GamepadModifierFlag.L1 | GamepadModifierFlag.R1),
        ("L2+R2", GamepadModifierFlag.L2 | GamepadModifierFlag.R2),
        ("L1+L2", GamepadModifierFlag.L1 | GamepadModifierFlag.L2),
        ("R1+R2", GamepadModifierFlag.R1 | GamepadModifierFlag.R2),
    };

    private readonly Journal log;

    public KeybindDump(Journal log)
    {
        this.log = log;
    }

    /// <summary>
    /// Builds the taken and free report in the journal and returns a one-line summary. A missing or
    /// implausible table ends the run early with nothing tallied.
    /// </summary>
    public string Run()
    {
        UIInputData* ui = UIInputData.Instance();
        if (ui == null)
        {
            return "no UIInputData, so the keybind table cannot be read";
        }

        int count = ui->InputData.NumKeybinds;
        Keybind* binds = ui->InputData.Keybinds;
        // The table pointer belongs to the game and is only trusted as far as this check. A null
        // pointer, a non-positive count, or a count above MaxKeybinds stops the read before any
        // row is indexed.
        if (binds == null || count <= 0 || count > MaxKeybinds)
        {
            log.Line($"[keybinds] table looks wrong: pointer 0x{(nint)binds:x}, count {count} — not read");
            return "the keybind table did not look plausible; see the journal";
        }

        log.Line($"[keybinds] ---- {count} actions in the game's own table ----");

        // Every (key, modifier) the game itself binds, and to how many actions.
        var taken = new Dictionary<(SeVirtualKey Key, GamepadModifierFlag Mod), List<int>>();
        for (int a = 0; a < count; a++)
        {
            Keybind bind = binds[a];
            // Each row has two gamepad binding slots, read as indices 0 and 1. Both count, so an
            // input bound in either slot is taken.
            for (int slot = 0; slot < 2; slot++)
            {
                KeySetting setting = bind.GamepadSettings[slot];
                // A key of zero marks an empty slot. Skipping it keeps unbound slots from all
                // piling up under one fake "taken" entry.
                if (setting.Key == 0)
                {
                    continue;
                }

                // The modifier is part of the key, so A with no modifier and A with L1 are
                // separate entries. One action can add an index twice if both slots hold the same
                // combination.
                var key = (setting.Key, setting.GamepadModifier);
                if (!taken.TryGetValue(key, out List<int>? actions))
                {
                    taken[key] = actions = new List<int>();
                }

                actions.Add(a);
            }
        }

        log.Line($"[keybinds] {taken.Count} distinct controller inputs are claimed by the game");

        // Which modifier states the game itself uses at all.
        var statesUsed = new Dictionary<GamepadModifierFlag, int>();
        // This sums binding slots, not distinct actions. An action bound twice under one modifier
        // state adds 2 here.
        foreach (((_, GamepadModifierFlag mod), List<int> actions) in taken)
        {
            statesUsed.TryGetValue(mod, out int n);
            statesUsed[mod] = n + actions.Count;
        }

        log.Line("[keybinds] modifier states the game itself uses:");
        int twoButtonStatesUsed = 0;
        foreach ((GamepadModifierFlag mod, int actions) in statesUsed.OrderBy(e => (int)e.Key))
        {
            // The flag counts as a two-button state when more than one bit is set. For example, L1
            // | R1 has a PopCount of 2.
            int buttons = System.Numerics.BitOperations.PopCount((uint)mod);
            if (buttons > 1)
            {
                twoButtonStatesUsed++;
            }

            log.Line($"[keybinds]   {mod,-12} {buttons} modifier button(s), used by {actions} binding(s)");
        }

        log.Line(twoButtonStatesUsed == 0
            ? "[keybinds] the game NEVER uses two gamepad modifiers at once — so its own binding interface probably cannot produce one, which makes the two-shoulder space ours by construction"
            : $"[keybinds] the game DOES use {twoButtonStatesUsed} multi-modifier state(s), so its interface can reach them " +
              "and a macro could collide with ours");

        foreach (((SeVirtualKey key, GamepadModifierFlag mod), List<int> actions) in taken)
        {
            // Long action lists are cut down to the count and the first index, so one heavily
            // shared input cannot flood the journal.
            string what = actions.Count <= 4
                ? string.Join(", ", actions.Select(a => $"action {a}"))
                : $"{actions.Count} actions, first is {actions[0]}";
            log.Line($"[keybinds]   TAKEN  {Describe(mod, key)}  by {what}");
        }

        log.Line("[keybinds] ---- what is free ----");

        // Every combination no action uses. This does not claim the game has none of these buttons — it says only
        // that no row of its table points at them.
        int freeTotal = 0;
        foreach ((string modName, GamepadModifierFlag mod) in Modifiers)
        {
            var free = new List<string>();
            foreach ((string keyName, SeVirtualKey key) in Candidates)
            {
                // The match is on the exact modifier value. An L1 binding does not make L1+R1
                // taken, and the reverse holds too.
                if (!taken.ContainsKey((key, mod)))
                {
                    free.Add(keyName);
                }
            }

            // Each of the 9 modifier states is checked against the 12 candidate buttons, so
            // freeTotal can be at most 108.
            freeTotal += free.Count;
            log.Line(free.Count == 0
                ? $"[keybinds]   {modName,-12} nothing free"
                : $"[keybinds]   {modName,-12} {free.Count} free: {string.Join(", ", free)}");
        }

        log.Line($"[keybinds] ---- {freeTotal} free combinations across {Modifiers.Length} modifier states ----");
        return $"keybind dump written to the journal: {taken.Count} inputs taken, {freeTotal} combinations free";
    }

    private static string Describe(GamepadModifierFlag mod, SeVirtualKey key)
    {
        return mod == GamepadModifierFlag.None ? key.ToString() : $"{mod} + {key}";
    }
}
