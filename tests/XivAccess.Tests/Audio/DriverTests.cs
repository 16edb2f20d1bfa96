using System.Numerics;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game;
using FFXIVClientStructs.FFXIV.Client.Game.Control;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Audio;

/// <summary>What the beacon and world-sound drivers hand their renderers.</summary>
public sealed class DriverTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-drivers-").FullName;
    private readonly Journal journal;
    private readonly ScreenReader speech;

    public DriverTests()
    {
        journal = new Journal(Path.Combine(folder, "session.log"));
        speech = new ScreenReader(AppContext.BaseDirectory, journal, _ => { }, () => true);
    }

    public void Dispose()
    {
        speech.Dispose();
        journal.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void BeaconIntervalWidensWithDistanceAndHeightMufflesIt()
    {
        var config = new Configuration { BeaconFastInterval = 0.2f, BeaconSlowInterval = 1f, BeaconFarDistance = 100f };
        Assert.Equal(0.2f, BeaconDriver.IntervalFor(-5f, config));
        Assert.Equal(0.6f, BeaconDriver.IntervalFor(50f, config), 5);
        Assert.Equal(1f, BeaconDriver.IntervalFor(100f, config));
        Assert.Equal(1f, BeaconDriver.IntervalFor(500f, config));

        // Unusable settings fall back: fast 0.15 s, slow never below fast (1.5 s), far 200.
        var broken = new Configuration { BeaconFastInterval = float.NaN, BeaconSlowInterval = 0.1f, BeaconFarDistance = 0f };
        Assert.Equal(0.825f, BeaconDriver.IntervalFor(100f, broken), 5);

        // Level within half a metre is unfiltered; above or below, the cutoff falls to 1500 Hz by 1.8 m.
        Assert.Equal(22050f, BeaconDriver.HeightCutoff(0.5f));
        Assert.Equal(22050f, BeaconDriver.HeightCutoff(-0.5f));
        Assert.Equal(5751f, BeaconDriver.HeightCutoff(-(0.51f + 1.2926666f / 2)), 0);
        Assert.Equal(1500f, BeaconDriver.HeightCutoff(1.81f), 1);
        Assert.Equal(1500f, BeaconDriver.HeightCutoff(-30f), 1);
    }

    [Fact]
    public void WorldSoundSeatsTheNearestPeopleInTwentySlotsAndTheTargetTakesAVoice()
    {
        // Twenty-five people from 1 to 25 yalms, the target at 30, and others that are not people to find.
        var crowd = Cues((objects, targets, _, _) =>
        {
            for (var d = 1; d <= 25; d++) Person(objects, 100u + (uint)d, d);
            targets.Target = Person(objects, 130, 30);
            objects.Objects.Add(new PlayerCharacter { GameObjectId = 2, Position = new Vector3(0.5f, 0, 0) });
            objects.Objects.Add(new GameObject { GameObjectId = 3, ObjectKind = ObjectKind.EventNpc, IsTargetable = false, Position = new Vector3(0.5f, 0, 0) });
            objects.Objects.Add(new GameObject { GameObjectId = 4, ObjectKind = ObjectKind.BattleNpc, Position = new Vector3(0.5f, 0, 0) });
            Person(objects, 141, 41);
        });
        Assert.Equal(Enumerable.Range(101, 19).Select(id => (ulong)id), crowd[..19].Select(cue => cue.Id));
        Assert.All(crowd[..19], cue => Assert.Equal(WorldSound.Person, cue.Sound));
        Assert.Equal(0.5f, crowd[0].Volume);
        Assert.Equal(1f - 10f / 40f, crowd[9].DistanceGain, 5);
        // Every slot is taken, so the farthest person (20 yalms, slot 19) gives its voice to the target.
        Assert.Equal((130UL, WorldSound.Tracking), (crowd[19].Id, crowd[19].Sound));
        Assert.Equal(0.5f * 0.5956621f, crowd[19].Volume, 5);
        Assert.Equal(0.25f, crowd[19].DistanceGain, 5);
        Assert.All(crowd[20..], cue => Assert.Equal(0UL, cue.Id));

        // A target that is one of the people takes over that person's slot rather than a second one.
        var among = Cues((objects, targets, _, _) =>
        {
            Person(objects, 101, 1);
            targets.Target = Person(objects, 102, 2);
            Person(objects, 103, 3);
        });
        Assert.Equal([(101UL, WorldSound.Person), (102UL, WorldSound.Tracking), (103UL, WorldSound.Person)],
            among[..3].Select(cue => (cue.Id, cue.Sound)));
        Assert.All(among[3..], cue => Assert.Equal(0UL, cue.Id));

        // People switched off: only the target sounds, in the first free slot.
        var alone = Cues((objects, targets, config, _) =>
        {
            config.NpcSoundEnabled = false;
            Person(objects, 101, 1);
            targets.Target = Person(objects, 102, 2);
        });
        Assert.Equal([102UL], alone.Where(cue => cue.Id != 0).Select(cue => cue.Id));
        Assert.Equal(WorldSound.Tracking, alone[0].Sound);

        // When the game says you cannot move, nothing sounds.
        var quiet = Cues((objects, targets, _, conditions) =>
        {
            conditions.Set.Add(ConditionFlag.Unconscious);
            targets.Target = Person(objects, 101, 1);
        });
        Assert.All(quiet, cue => Assert.Equal(0UL, cue.Id));
    }

    private static GameObject Person(ObjectTable objects, uint id, float distance)
    {
        var person = new GameObject { GameObjectId = id, ObjectKind = ObjectKind.EventNpc, Position = new Vector3(distance, 0, 0) };
        objects.Objects.Add(person);
        return person;
    }

    /// <summary>The cues of one update, the player at the origin with the camera behind; the wall sonar is off.</summary>
    private WorldCue[] Cues(Action<ObjectTable, TargetManager, Configuration, Condition> setUp)
    {
        var objects = new ObjectTable { LocalPlayer = new PlayerCharacter { GameObjectId = 1 } };
        var targets = new TargetManager();
        var conditions = new Condition();
        var config = new Configuration { WallSonarEnabled = false };
        setUp(objects, targets, config, conditions);
        CameraManager.Aim(new Vector3(0, 2, 5), -Vector3.UnitZ, CameraZoomMode.ThirdPerson);
        var imgui = new ImGuiFocusReader(journal, speech, new ImGuiItemRegistry(), config, new CursorSound(journal, config));
        // The direction and silence checks are all the world sound asks of the beacon's driver.
        var control = new BeaconDriver(journal, speech, objects, conditions, config, null!, imgui, null!, null!);
        // An empty plugin folder: the start the first cue sets off fails at the missing tone, off this update.
        using var driver = new WorldSoundDriver(folder, journal, speech, objects, targets, control, null!, config, new NavRoute());
        driver.OnUpdate();
        return driver.LatestCues;
    }
}
