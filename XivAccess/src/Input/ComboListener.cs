using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.Input;

using Dalamud.Game.ClientState.GamePad;
using Dalamud.Plugin.Services;

// An experiment, not a feature, and therefore the safest way to find out whether the game reacts
// to something — it is switched on by /xiva combo and off by saying it again.
//
// One single button cannot mean anything here: the game binds it and we see it too. A TWO-button
// combination is the interesting case: whether the game always wins the combination, or whether
// some pairs are taken outright, and whether the SHOULDER BUTTONS react at all, is exactly what
// the result of this test decides.
internal sealed class ComboListener
{
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IGamepadState pad;
    private bool listening;

    public ComboListener(Journal log, ScreenReader speech, IGamepadState pad) {
        this.log = log;
        this.speech = speech;
        this.pad = pad;
    }

    public bool Listening => listening;

    /// <summary>
    /// Flips the test and returns the chat reply. Only switching on is spoken; switching off is
    /// reported just through the returned text.
    /// </summary>
    public string Toggle() {
        listening = !listening;
        log.Debug($"[combo] listening {(listening ? "on" : "off")}");
        if (!listening) return "combo test off";
        speech.Say("Combo test on. Hold two shoulder buttons and press a face button, "
            + "a d-pad direction, a stick click, start or select. I will say what I saw. "
            + "Tell me if the game did anything as well.");
        return "combo test on; /xiva combo again to stop";
    }

    private static readonly (string, GamepadButtons)[] Buttons =
    [
        ("D-pad up", GamepadButtons.DpadUp),
        ("D-pad down", GamepadButtons.DpadDown),
        ("D-pad left", GamepadButtons.DpadLeft),
        ("D-pad right", GamepadButtons.DpadRight),
        ("Y, triangle", GamepadButtons.North),
        ("A, cross", GamepadButtons.South),
        ("X, square", GamepadButtons.West),
        ("B, circle", GamepadButtons.East),
        ("left stick click", GamepadButtons.L3),
        ("right stick click", GamepadButtons.R3),
        ("start", GamepadButtons.Start),
        ("select", GamepadButtons.Select),
    ];

    private static readonly (string, GamepadButtons, GamepadButtons)[] Pairs =
    [
        ("L1 plus L2", GamepadButtons.L1, GamepadButtons.L2),
        ("R1 plus R2", GamepadButtons.R1, GamepadButtons.R2),
        ("L1 plus R1", GamepadButtons.L1, GamepadButtons.R1),
        ("L2 plus R2", GamepadButtons.L2, GamepadButtons.R2),
    ];

    public void OnUpdate() {
        if (!listening) return;

        foreach (var (pairName, first, second) in Pairs) {
            // Both shoulders of the pair must be held. Pairs share buttons, so holding three
            // shoulders satisfies several pairs, and one press is then spoken once for each of
            // them.
            if (pad.Raw(first) == 0f || pad.Raw(second) == 0f) continue;

            foreach (var (name, button) in Buttons) {
                // This never matches with the current lists, since Buttons holds no shoulder
                // button. It keeps a pair member from counting as its own third press if one is
                // ever added there.
                if (button == first || button == second) continue;
                // Pressed reports the press rather than the held state, so a button kept down is
                // not spoken again on every frame.
                if (pad.Pressed(button) == 0f) continue;

                speech.Say($"{pairName}, {name}");
                log.Debug($"[combo] saw {pairName} + {name}");
            }
        }
    }
}
