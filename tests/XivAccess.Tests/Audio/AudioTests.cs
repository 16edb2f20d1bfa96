using System.Numerics;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using Xunit;

namespace XivAccess.Tests.Audio;

public sealed class AudioTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-audio-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private static string PluginFolder => Path.GetDirectoryName(typeof(Beacon).Assembly.Location)!;

    /// <summary>A 44.1 kHz mono 16-bit tone of constant level 0.5.</summary>
    private static float[] Tone(int samples) => Enumerable.Repeat(0.5f, samples).ToArray();

    private static unsafe List<int> RenderOnsets(BeaconTone tone, int frames, out float lastTarget)
    {
        var at = new List<int>();
        var frame = new float[1024];
        var onsets = new List<int>();
        lastTarget = 0;
        for (var f = 0; f < frames; f++)
        {
            fixed (float* mono = frame)
            {
                tone.Frame(mono, out _, out lastTarget, onsets);
            }
            at.AddRange(onsets.Select(offset => f * 1024 + offset));
        }
        return at;
    }

    [Fact]
    public void BeaconToneRepeatsAtTheIntervalAndCountsOnlyHeardOnsets()
    {
        var onsets = new BeepOnsets();
        var gain = new FloatMailbox(0.8f);
        var interval = new FloatMailbox(0.5f);
        var tone = new BeaconTone(Tone(4410), gain, interval, new FloatMailbox(22050f), onsets);

        // Muted (as a new beacon starts): onsets are rendered but none is audible.
        RenderOnsets(tone, 40, out var mutedTarget);
        Assert.Equal(0f, mutedTarget);
        Assert.True(onsets.Rendered > 0);
        Assert.Equal(0, onsets.Audible);

        // Unmuted after a long silence the cadence restarts: one beep every 0.5 s (22050 samples).
        tone.SetMuted(false);
        var heardBefore = onsets.Audible;
        var at = RenderOnsets(tone, 100, out var target);
        Assert.Equal(0.8f, target);
        Assert.Equal(0, at[0]);
        Assert.All(at.Zip(at.Skip(1)), pair => Assert.Equal(22050, pair.Second - pair.First));
        Assert.Equal(at.Count, onsets.Audible - heardBefore);

        // A shorter interval never brings beeps closer than the 60 ms floor after the tone.
        interval.Publish(0.01f);
        var fast = RenderOnsets(tone, 30, out _);
        Assert.All(fast.Zip(fast.Skip(1)), pair => Assert.Equal(4410 + 2646, pair.Second - pair.First));

        // A negative gain is refused rather than played.
        gain.Publish(-1f);
        Assert.Equal("volume.invalid", Assert.Throws<BeaconAudioException>(() => RenderOnsets(tone, 1, out _)).Code);
    }

    [Fact]
    public void DistanceCurveGainFallsLinearlyToSilenceAtItsReach()
    {
        var curve = PointSoundCurve.Linear(40f);
        Assert.Equal(1f, curve.DirectGain(0f));
        Assert.Equal(0.75f, curve.DirectGain(10f));
        Assert.Equal(0f, curve.DirectGain(40f));
        Assert.Equal(0f, curve.DirectGain(float.NaN));
        Assert.Equal(0f, new PointSoundCurve(0f, 0f, 1f).DirectGain(1f));
    }

    private string Wave(string name, ushort channels, int rate, byte[] data, bool riff = true)
    {
        var path = Path.Combine(folder, name);
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(riff ? "RIFF"u8 : "RIFX"u8);
        writer.Write(36 + data.Length);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((ushort)1);
        writer.Write(channels);
        writer.Write(rate);
        writer.Write(rate * 2 * channels);
        writer.Write((ushort)(2 * channels));
        writer.Write((ushort)16);
        writer.Write("data"u8);
        writer.Write(data.Length);
        writer.Write(data);
        return path;
    }

    [Fact]
    public void ToneFileChecksRefuseAnythingButMonoPcm16AtTheRate()
    {
        string Refusal(string path) => Assert.Throws<BeaconAudioException>(() => Pcm16MonoWave.Read(path, 44100)).Code;

        Assert.Equal("tone.missing", Refusal(Path.Combine(folder, "absent.wav")));
        Assert.Equal("tone.riff", Refusal(Wave("rifx.wav", 1, 44100, new byte[4], riff: false)));
        Assert.Equal("tone.format", Refusal(Wave("stereo.wav", 2, 44100, new byte[8])));
        Assert.Equal("tone.format", Refusal(Wave("rate.wav", 1, 48000, new byte[4])));
        Assert.Equal("tone.data_alignment", Refusal(Wave("odd.wav", 1, 44100, new byte[3])));
        Assert.Equal("tone.data_missing", Refusal(Wave("empty.wav", 1, 44100, [])));

        var samples = Pcm16MonoWave.Read(Wave("good.wav", 1, 44100, [0x00, 0x80, 0xFF, 0x3F]), 44100);
        Assert.Equal([-1f, 0x3FFF / 32768f], samples);

        // The placeholder shipped beside the plugin passes the same checks.
        Assert.NotEmpty(Pcm16MonoWave.Read(Path.Combine(PluginFolder, "pathfinder.wav"), 44100));
    }

    [Fact]
    public void RenderersRefuseARendererThatIsNotThePinnedSteamAudio()
    {
        // A renderer that is not the pinned Steam Audio build is refused by its SHA-256 before
        // anything is loaded, for the beacon and for world sound alike.
        var unpinned = Directory.CreateDirectory(Path.Combine(folder, "unpinned")).FullName;
        File.Copy(Path.Combine(PluginFolder, "pathfinder.wav"), Path.Combine(unpinned, "pathfinder.wav"));
        File.WriteAllBytes(Path.Combine(unpinned, "phonon.dll"), [0x4D, 0x5A]);
        var journalPath = Path.Combine(folder, "journal.log");
        using (var journal = new Journal(journalPath))
        {
            var beacon = new Beacon(unpinned, journal, new NavRoute());
            Assert.Equal("phonon.hash", Assert.Throws<BeaconAudioException>(beacon.Start).Code);
            Assert.True(beacon.HasFailed);
            Assert.Null(beacon.Tone);
            Assert.Throws<InvalidOperationException>(beacon.Start);
            beacon.Dispose();
        }
        Assert.Contains("[beacon.failure:phonon.hash]", File.ReadAllText(journalPath));

        Assert.Equal("phonon.hash", Assert.Throws<BeaconAudioException>(() => new WorldSpatialRenderer(unpinned, new NavRoute())).Code);
        // A bad tone is refused before the renderer is even looked at.
        Assert.Equal("tone.missing", Assert.Throws<BeaconAudioException>(() => new WorldSpatialRenderer(folder, new NavRoute())).Code);
    }

    private static unsafe (bool Produced, float Start, float Target, bool Reset) Frame(WorldVoiceTone tone, WorldCue[] cues, bool withDistance)
    {
        var frame = new float[1024];
        fixed (float* mono = frame)
        {
            var produced = tone.Frame(cues, 0, mono, withDistance, out var start, out var target, out var reset, null);
            return (produced, start, target, reset);
        }
    }

    [Fact]
    public void WorldVoiceFadesInANewCueAndOutAnEmptiedSlot()
    {
        var tone = new WorldVoiceTone(Tone(4410));
        var person = new WorldCue(7, WorldSound.Person, -Vector3.UnitZ, 0.5f, 22050f, 0f, Vector3.Zero, PointSoundCurve.Linear(40f), directGain: 0.5f, distance: 20f);

        Assert.Equal((false, 0f, 0f, false), Frame(tone, [default], true));
        // The first frame of a cue ramps from silence to volume times distance gain.
        Assert.Equal((true, 0f, 0.25f, false), Frame(tone, [person], true));
        // Without the distance gain (the game's mixer applies it) only the volume is used.
        Assert.Equal((true, 0.25f, 0.5f, false), Frame(tone, [person], false));
        // Another sound in the slot is a new sound: its history is reset and it starts silent.
        var tracking = new WorldCue(7, WorldSound.Tracking, Vector3.UnitX, 0.6f, 22050f, 0f);
        Assert.Equal((true, 0f, 0.6f, true), Frame(tone, [tracking], true));
        // An emptied slot fades out over one frame, then stays silent.
        Assert.Equal((true, 0.6f, 0f, false), Frame(tone, [], true));
        Assert.Equal((false, 0f, 0f, true), Frame(tone, [], true));
        Assert.Equal((false, 0f, 0f, false), Frame(tone, [], true));
    }
}

public sealed class GameSoundTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-gamesound-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void GameSoundRefusesWithItsOwnReasonWhenASignatureIsMissing()
    {
        var journalPath = Path.Combine(folder, "journal.log");
        using (var journal = new Journal(journalPath))
        {
            // The stand-in game stands for the audited build, so the pin lets it through to the
            // signatures, which the stand-in scanner never finds.
            var sound = new GameSound(new Dalamud.Plugin.Services.SigScanner(), journal, new XivAccess.Configuration(),
                Path.GetDirectoryName(typeof(GameSound).Assembly.Location)!, () => false);

            // The first tick tries the plugin's own voices once and is refused; nothing is said,
            // and later ticks do not try again.
            Assert.Null(sound.OnUpdate());
            Assert.Null(sound.OnUpdate());
            Assert.False(sound.NavArmed);
            Assert.False(sound.On);
            Assert.False(sound.OwnsAngleSetter);
            sound.Dispose();
        }

        Assert.Empty(XivAccess.World.ClientBuildPin.Refusal);
        var lines = File.ReadAllLines(journalPath);
        Assert.Single(lines, line => line.Contains("[navsound] the mod's sounds stay on their own streams for this session: ") && line.Contains("matched 0 times, not once"));
    }
}
