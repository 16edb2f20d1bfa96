/*
 * Runs a nine-step listening test by playing the game's countdown sound at set places relative to
 * the character, for checking what the `PlaySound` arguments do. `Start` only arms the test; the
 * work happens in `OnUpdate`, which must be called once per tick. On each tick it moves one step
 * through a fixed timeline using the shared `step`, `waited` and `soundPlayed` fields: it
 * announces the step, waits, plays the sound through `PlayAt`, waits again, then moves on. `Stop`
 * can cut the sequence short at any time by returning `step` to -1.
 */
using System;
using System.Numerics;
using System.Text;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Sound;
using InteropGenerator.Runtime;
using XivAccess.Diagnostics;
using XivAccess.Speech;

namespace XivAccess.Audio;

/// <summary>
/// Plays the game's own countdown sound at nine placements around the character, announcing each
/// one first and logging where the character and the sound were, so that what the
/// <c>PlaySound</c> parameters mean can be heard and checked.
/// </summary>
internal sealed class AudioProbe
{
    private const string ProbeSound = "sound/battle/etc/SE_Bt_Etc_FGS_Countdown_1.scd";

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly IObjectTable objects;

    private static readonly bool ThreadContractConfirmed = true;

    /// <summary>
    /// Each entry holds the spoken announcement, an offset added to the character's position,
    /// whether the sound is played positionally, the sound number and the volume category. Steps
    /// one and two use a zero offset and are not positional; the rest move `Offset` (8) along a
    /// single axis.
    /// </summary>
    private static readonly (string Announce, Vector3 Offset, bool Positional, uint SoundNumber, SoundVolumeCategory Category)[] Steps =
    [
        ("Test one. No position, sound number zero.",                       new Vector3( 0, 0, 0), false, 0, SoundVolumeCategory.PositionalAmbience),
        ("Test two. No position, sound number one.",                        new Vector3( 0, 0, 0), false, 1, SoundVolumeCategory.PositionalAmbience),
        ("Test three. Eight yalms, X plus.",                                new Vector3( Offset, 0, 0), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test four. Eight yalms, X minus.",                                new Vector3(-Offset, 0, 0), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test five. Eight yalms, Z plus.",                                 new Vector3( 0, 0, Offset), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test six. Eight yalms, Z minus.",                                 new Vector3( 0, 0,-Offset), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test seven. Eight yalms, Y plus. This should be above you.",      new Vector3(0,  Offset, 0), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test eight. Eight yalms, Y minus. This should be below you.",     new Vector3(0, -Offset, 0), true,  0, SoundVolumeCategory.PositionalAmbience),
        ("Test nine. Same as test seven, on the bypass category.",          new Vector3(0,  Offset, 0), true,  0, SoundVolumeCategory.Unknown),
    ];

    private const SoundVolumeCategory Ordinary = SoundVolumeCategory.PositionalAmbience;

    private const float Offset = 8f;
    /// <summary>
    /// Both counts are in `OnUpdate` calls. A step announces when `waited` becomes 1, plays when it
    /// reaches 90 and advances when it reaches 150, so nine steps take about 1350 calls.
    /// </summary>
    private const int TicksBeforeSound = 90;
    private const int TicksAfterSound = 60;

    /// <summary>
    /// -1 means idle. Values 0 to Steps.Length-1 index the current step, and Steps.Length means
    /// every step has played and the finish is announced on the next tick.
    /// </summary>
    private int step = -1;
    private int waited;
    private bool soundPlayed;

    public AudioProbe(Journal log, ScreenReader speech, IObjectTable objects)
    {
        this.log = log;
        this.speech = speech;
        this.objects = objects;
    }

    public bool Running => step >= 0;

    public string Start()
    {
        if (!ThreadContractConfirmed)
        {
            log.Line("[audio] refused to run — the audio probe is not armed yet: which thread may call the game's sound engine has not been established, and calling from the wrong one would corrupt the game's own audio state rather than simply failing");
            return "the audio probe is not armed yet: which thread may call the game's sound engine has not been established, and calling from the wrong one would corrupt the game's own audio state rather than simply failing";
        }
        // A second Start is refused so that it cannot reset a step part way through.
        if (Running) return "the audio probe is already running";
        // This is checked again in `PlayAt`, because the character can leave the world between
        // Start and a sound.
        if (objects.LocalPlayer is null) return "there is no character in the world to place a sound around";

        step = 0;
        waited = 0;
        soundPlayed = false;
        log.Line("[audio] probe started");
        speech.Say("Audio probe. Nine tests. Do not move or turn the camera until it finishes.");
        return "audio probe started";
    }

    public void Stop()
    {
        // `step + 1` gives the same one-based numbering the announcements use.
        if (Running) log.Line($"[audio] probe stopped at step {step + 1}");
        step = -1;
    }

    public void OnUpdate()
    {
        if (!Running) return;

        // Because the finish is handled here, one more tick is needed after the last step
        // advances.
        if (step >= Steps.Length)
        {
            step = -1;
            speech.SayQueued("Audio probe finished.");
            log.Line("[audio] probe finished");
            return;
        }

        var (announce, offset, positional, soundNumber, category) = Steps[step];

        // `waited` is zero only on the first tick of a step, so each announcement is spoken once.
        if (waited == 0)
        {
            speech.Say(announce);
            log.Line($"[audio] step {step + 1} of {Steps.Length}: {announce}");
        }

        waited++;

        // `soundPlayed` is set before the call, so a step still advances on schedule even when
        // `PlayAt` plays nothing.
        if (!soundPlayed && waited >= TicksBeforeSound)
        {
            soundPlayed = true;
            PlayAt(offset, positional, soundNumber, category);
            return;
        }

        if (soundPlayed && waited >= TicksBeforeSound + TicksAfterSound)
        {
            step++;
            waited = 0;
            soundPlayed = false;
        }
    }

    private unsafe void PlayAt(Vector3 offset, bool positional, uint soundNumber, SoundVolumeCategory category)
    {
        var playerCharacter = objects.LocalPlayer;
        if (playerCharacter is null)
        {
            log.Line("[audio] the character vanished mid-probe — stopping");
            Stop();
            return;
        }

        // The offset is added along world axes and is not turned by the character's facing. The
        // rotation is logged so that the direction heard can be compared with the direction faced.
        var at = playerCharacter.Position + offset;
        log.Line(
            $"[audio] player at ({playerCharacter.Position.X:F2}, {playerCharacter.Position.Y:F2}, {playerCharacter.Position.Z:F2}) " +
            $"rotation {playerCharacter.Rotation:F3} rad; sound at ({at.X:F2}, {at.Y:F2}, {at.Z:F2}) " +
            $"positional={positional} soundNumber={soundNumber} category={category}");

        var sounds = SoundManager.Instance();
        if (sounds == null)
        {
            log.Line("[audio] no SoundManager — nothing played");
            return;
        }

        // The path goes to native code as NUL-terminated UTF-8 bytes, and `fixed` keeps that array
        // from moving while `PlaySound` reads it.
        fixed (byte* path = Encoding.UTF8.GetBytes(ProbeSound + "\0"))
        {
            // Only the position, `soundNumber`, `category` and `positional` change between steps;
            // every other argument is the same on each call.
            var slot = sounds->PlaySound(
                new CStringPointer(path),
                1f,
                0,
                at.X,
                at.Y,
                at.Z,
                1f,
                0,
                soundNumber,
                true,
                category,
                false,
                0,
                false,
                false,
                positional,
                false);

            log.Line(slot == null
                ? "[audio] PlaySound returned null — no slot was acquired, so nothing will be heard"
                : $"[audio] PlaySound acquired a slot at 0x{(nint)slot:x}");
        }
    }
}
