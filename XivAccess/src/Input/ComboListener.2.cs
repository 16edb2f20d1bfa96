/*
 * Speaks and journals which extra button is pressed while a pair of shoulder buttons is held, as a
 * diagnostic switched by Toggle. Toggle flips the shared listening flag and returns a status line.
 * OnUpdate does nothing while the flag is off; otherwise it polls the pad, checks each pair in
 * Pairs, and announces every button from Buttons that is pressed on that poll.
 */
using Dalamud.Game.ClientState.GamePad;
using Dalamud.Plugin.Services;

namespace XivAccess.Input;

/// <summary>
/// Reports button combinations read directly from the pad while /xiva combo is on:
/// while a pair of buttons is held, it says which other button was pressed.
/// </summary>
internal sealed class ComboListener
{
    // Raw bits: Up 1, Down 2, Left 4, Right 8, Y 16, A 32, X 64, B 128, then
    // stick press 1024 / 8192, L2 512, R2 4096, Select 16384, Start 32768.
    private static readonly (string Name, GamepadButtons Bit)[] Buttons =
    {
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
    };

    /// <summary>
    /// Each pair names two buttons that must both be held. If more than two shoulder buttons are
    /// down, several pairs match and one press is spoken once for each: with L1, L2 and R1 held,
    /// pressing A gives both "L1 plus L2, A, cross" and "L1 plus R1, A, cross".
    /// </summary>
    private static readonly (string Name, GamepadButtons L, GamepadButtons R)[] Pairs =
    {
        ("L1 plus L2", GamepadButtons.L1, GamepadButtons.L2),
        ("R1 plus R2", GamepadButtons.R1, GamepadButtons.R2),
        ("L1 plus R1", GamepadButtons.L1, GamepadButtons.R1),
        ("L2 plus R2", GamepadButtons.L2, GamepadButtons.R2),
    };

    private readonly Diagnostics.Journal log;
    private readonly Speech.ScreenReader speech;
    private readonly IGamepadState pad;
    /// <summary>
    /// False at construction. Only Toggle changes it.
    /// </summary>
    private bool listening;

    public ComboListener(Diagnostics.Journal log, Speech.ScreenReader speech, IGamepadState pad)
    {
        this.log = log;
        this.speech = speech;
        this.pad = pad;
    }

    public string Toggle()
    {
        this.listening = !this.listening;
        this.log.Line($"[combo] listening {(this.listening ? "on" : "off")}");
        if (!this.listening)
        {
            return "combo test off";
        }

        // Instructions are spoken only when turning on; turning off just returns the short status
        // text.
        this.speech.Say("Combo test on. Hold two shoulder buttons and press a face button, a d-pad direction, a stick click, start or select. I will say what I saw. Tell me if the game did anything as well.");
        return "combo test on; /xiva combo again to stop";
    }

    public void OnUpdate()
    {
        if (!this.listening)
        {
            return;
        }

        foreach (var (pair, held, next) in Pairs)
        {
            // Raw gives the held state, so a pair counts only while both buttons stay down.
            // Pressed, below, fires on the poll where the other button goes down, so keeping it
            // held does not repeat the announcement.
            if (this.pad.Raw(held) == 0 || this.pad.Raw(next) == 0)
            {
                continue;
            }

            foreach (var (name, bit) in Buttons)
            {
                if (bit != held && bit != next && this.pad.Pressed(bit) != 0)
                {
                    this.speech.Say($"{pair}, {name}");
                    this.log.Line($"[combo] saw {pair} + {name}");
                }
            }
        }
    }
}
