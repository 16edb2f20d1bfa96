using System.Numerics;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Data.Parsing.Layer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XivAccess.Tests.Plugin;

/// <summary>The navigation jobs through the plugin, as the host example runs it.</summary>
public sealed class NavigationTests
{
    /// <summary>
    /// A town with something in every destination category: a quest objective and a quest offer on
    /// the map, a zone line to the field in its planmap, an aetheryte, two NPCs, a drawn crate and a
    /// gathering node; the game's compass words and camera mode labels.
    /// </summary>
    private const string Town = """
        {
          "territory": 1,
          "map": 1,
          "player": { "name": "Player", "position": [0, 0, 0] },
          "objects": [
            { "id": 1001, "baseId": 1001, "name": "Aetheryte Plaza", "kind": "Aetheryte", "position": [0, 0, -40] },
            { "id": 1002, "baseId": 1002, "name": "Guard", "kind": "EventNpc", "position": [10, 0, 0] },
            { "id": 1004, "baseId": 1004, "name": "Crate", "kind": "EventObj", "position": [0, 0, 8], "drawn": true },
            { "id": 1005, "baseId": 1005, "name": "Quest Giver", "kind": "EventNpc", "position": [30, 0, 0] },
            { "id": 1006, "baseId": 1006, "name": "Mineral Deposit", "kind": "GatheringPoint", "position": [-20, 0, 0] }
          ],
          "sheets": {
            "PlaceName": [ { "RowId": 10, "Name": "Old Town" }, { "RowId": 20, "Name": "Green Field" } ],
            "TerritoryType": [
              { "RowId": 1, "Bg": "ffxiv/twn/t1/level/t1", "PlaceName": 10 },
              { "RowId": 2, "Bg": "ffxiv/fld/f1/level/f1", "PlaceName": 20 },
              { "RowId": 901, "Bg": "test/zone/fld/z1/level/z1" }
            ],
            "Map": [ { "RowId": 1, "TerritoryType": 1, "SizeFactor": 100 } ],
            "Level": [ { "RowId": 500, "X": 30, "Y": 0, "Z": 0, "Type": 8, "Object": 1005, "Territory": 1 } ],
            "Addon": [
              { "RowId": 102104, "Text": "North" }, { "RowId": 102105, "Text": "Northeast" }, { "RowId": 102106, "Text": "East" },
              { "RowId": 102107, "Text": "Southeast" }, { "RowId": 102108, "Text": "South" }, { "RowId": 102109, "Text": "Southwest" },
              { "RowId": 102110, "Text": "West" }, { "RowId": 102111, "Text": "Northwest" },
              { "RowId": 7556, "Text": "Third person" }, { "RowId": 7557, "Text": "First person" }
            ]
          },
          "questMarkers": [ { "objective": 7, "label": "Talk to the Quest Giver", "level": 500, "position": [30, 0, 0], "territory": 1 } ],
          "questOffers": [ { "objective": 9, "label": "A New Errand", "level": 500, "position": [30, 0, 0], "territory": 1, "icon": 71221 } ],
          "zoneLines": [ { "territory": 1, "instance": 11, "position": [0, 0, 50], "size": [2, 3, 4], "to": 2, "arrival": 21, "back": 12 } ],
          "collision": [ { "min": [-60, -1, -60], "max": [60, 0, 60] } ]
        }
        """;

    /// <summary>
    /// The made-up zone of the zone-map tests, with the player on its floor and an aetheryte beyond its
    /// door, its active layout with filter key 3 and festival 5 in phase 1; the game starts in no
    /// territory, so the test puts the zone's files in the archive first.
    /// </summary>
    private const string MadeUpZone = """
        {
          "player": { "name": "Player", "position": [5, 0, 10] },
          "objects": [ { "id": 1001, "baseId": 1001, "name": "Far Aetheryte", "kind": "Aetheryte", "position": [35, 0, 10] } ],
          "sheets": { "TerritoryType": [ { "RowId": 901, "Bg": "test/zone/fld/z1/level/z1" } ] },
          "layout": { "filterKey": 3, "festivals": [ [5, 1] ] },
          "collision": [ { "min": [0, -1, 0], "max": [40, 0, 20] } ]
        }
        """;

    /// <summary>
    /// Four fields, each a scene of a base layout and a planmap: zone lines join 1 and 2, and 2 and 3; in 1 an NPC
    /// holds a warp to 4, landing on a pop range there; quest markers in 3 and 4. No quest has a way in (the
    /// QuestLinkMarkerSet sheet has no rows).
    /// </summary>
    private static string FourFields()
    {
        var game = JObject.Parse("""
            {
              "territory": 1,
              "player": { "name": "Player", "position": [0, 0, 0] },
              "sheets": {
                "PlaceName": [ { "RowId": 10, "Name": "Low Field" }, { "RowId": 20, "Name": "Mid Field" }, { "RowId": 30, "Name": "High Field" }, { "RowId": 40, "Name": "Vault" } ],
                "TerritoryType": [
                  { "RowId": 1, "Bg": "ffxiv/fld/f1/level/f1", "PlaceName": 10 }, { "RowId": 2, "Bg": "ffxiv/fld/f2/level/f2", "PlaceName": 20 },
                  { "RowId": 3, "Bg": "ffxiv/fld/f3/level/f3", "PlaceName": 30 }, { "RowId": 4, "Bg": "ffxiv/fld/f4/level/f4", "PlaceName": 40 }
                ],
                "Warp": [ { "RowId": 131073, "TerritoryType": 4, "PopRange": 41, "WarpCondition": 1, "WarpLogic": 1 } ],
                "WarpCondition": [ { "RowId": 1 } ],
                "ENpcBase": [ { "RowId": 1010, "ENpcData": [ 131073 ] } ]
              },
              "questMarkers": [
                { "objective": 7, "label": "Lost Cat", "position": [10, 0, 0], "territory": 3 },
                { "objective": 8, "label": "Sealed Door", "position": [0, 0, 0], "territory": 4 }
              ],
              "zoneLines": [
                { "territory": 1, "instance": 11, "position": [0, 0, 40], "to": 2, "arrival": 21, "back": 12 },
                { "territory": 2, "instance": 22, "position": [0, 0, -40], "to": 1, "arrival": 12, "back": 21 },
                { "territory": 2, "instance": 23, "position": [0, 0, 40], "to": 3, "arrival": 31, "back": 24 },
                { "territory": 3, "instance": 32, "position": [0, 0, -40], "to": 2, "arrival": 24, "back": 31 }
              ],
              "collision": [ { "min": [-60, -1, -60], "max": [60, 0, 60] } ]
            }
            """);
        var files = new JObject();
        for (var field = 1; field <= 4; field++)
        {
            var level = $"bg/ffxiv/fld/f{field}/level/";
            ZoneMaps.MadeUpZone.Instance[] placed = field switch
            {
                1 => [new(LayerEntryType.EventNPC, 0x71, "warden", new(-10, 0, 0), Vector3.One, (record, _) => BitConverter.TryWriteBytes(record.AsSpan(0x30), 1010))],
                4 => [new(LayerEntryType.PopRange, 41, "landing", new(0, 0, 5), Vector3.One, (_, _) => { })],
                _ => [],
            };
            files[level + $"f{field}.lvb"] = Convert.ToBase64String(ZoneMaps.MadeUpZone.Scene(level + "bg.lgb", level + "planmap.lgb"));
            files[level + "bg.lgb"] = Convert.ToBase64String(ZoneMaps.MadeUpZone.Layout("LGB1", "LGP1", 0, placed));
        }
        game["files"] = files;
        return game.ToString();
    }

    [Fact]
    public void NavOpensTheDestinationMenuOnEachCategoryWithItsEntries()
    {
        // Each category moves the open menu to its tab and first entry.
        var output = PluginRun.Run(Town, "tick 3",
            "/xiva nav quests", "/xiva nav available", "/xiva nav zones", "/xiva nav aetherytes", "/xiva nav nearby",
            "/xiva nav objects", "/xiva nav gathering", "/xiva nav shops");

        Assert.Contains("[chat] [XivAccess] destination menu opened: 1 objective(s), 1 zone exit(s), 1 aetheryte(s), 2 nearby, 1 object(s), 1 gathering point(s)", output);
        Assert.Contains("[speech] Where to?. Quests. Talk to the Quest Giver, 30 yalms East, 1 of 1", output);
        Assert.Contains("[speech] Available quests. A New Errand, 30 yalms East, 1 of 1", output);
        Assert.Contains("[speech] Zone transitions. Green Field, 50 yalms South, 1 of 1", output);
        Assert.Contains("[speech] Aetherytes. Aetheryte Plaza, 40 yalms North, 1 of 1", output);
        Assert.Contains("[speech] NPCs nearby. Guard, 10 yalms East, 1 of 2", output);
        Assert.Contains("[speech] Objects. Crate, 8 yalms South, 1 of 1", output);
        Assert.Contains("[speech] Gathering points. Mineral Deposit, 20 yalms West, 1 of 1", output);
        Assert.Contains("[chat] [XivAccess] usage: /xiva nav [quests|available|zones|aetherytes|nearby|objects|gathering|where|off]", output);
    }

    [Fact]
    public void NavWhereSaysWhereTheChosenDestinationIs()
    {
        var output = PluginRun.Run(Town, "/xiva nav where", "/xiva nav nearby", "imgui activate", "tick 3", "move 4 0 0", "/xiva nav where");

        Assert.Contains("[chat] [XivAccess] no destination is set — open the menu with /xiva nav", output);
        Assert.Contains("[speech] Guiding to Guard, 10 yalms East.", output);
        Assert.Contains("[chat] [XivAccess] Guard, 6 yalms, East, close enough to use", output);
    }

    [Fact]
    public void NavOffStopsGuidance()
    {
        var output = PluginRun.Run(Town, "/xiva nav off", "/xiva nav aetherytes", "imgui activate", "tick 3", "/xiva nav off", "/xiva nav where");

        Assert.Contains("[chat] [XivAccess] nothing to stop — no destination is set", output);
        Assert.Contains("[speech] Guidance off.", output);
        Assert.Contains("[chat] [XivAccess] stopped guiding to Aetheryte Plaza", output);
        Assert.EndsWith("[chat] [XivAccess] no destination is set — open the menu with /xiva nav", output.TrimEnd());
    }

    [Fact]
    public void NavigationSettingsShapeTheCatalogueAndTheArrival()
    {
        // navrange 35 leaves out the aetheryte (40); navlimit 1 keeps the guard, the nearer of the two NPCs;
        // arrival 8 with height 1: standing 7 yalms off but 2 below the guard is not there yet, level with it is.
        var output = PluginRun.Run(Town,
            "/xiva set navrange 35", "/xiva set navlimit 1", "/xiva set arrival 8", "/xiva set height 1", "/xiva set arrival -2",
            "/xiva nav nearby", "imgui activate", "tick 3", "move 3 -2 0", "tick 3", "move 3 0 0", "tick 3");

        Assert.Contains("[chat] [XivAccess] navrange set to 35", output);
        Assert.Contains("[chat] [XivAccess] unknown setting 'arrival', or '-2' is not a value it accepts", output);
        Assert.Contains("destination menu opened: 1 objective(s), 1 zone exit(s), 0 aetheryte(s), 1 nearby, 1 object(s), 1 gathering point(s)", output);
        var moved = output.IndexOf("[game] the player is at <3, -2, 0>", StringComparison.Ordinal);
        var level = output.IndexOf("[game] the player is at <3, 0, 0>", StringComparison.Ordinal);
        var arrived = output.IndexOf("[speech] Arrived at Guard.", StringComparison.Ordinal);
        Assert.True(moved > 0 && level > moved && arrived > level, output);
    }

    [Fact]
    public void AChosenDestinationIsGuidedToArrival()
    {
        var output = PluginRun.Run(Town, "/xiva nav objects", "imgui activate", "tick 3", "move 0 0 4", "tick 3");

        Assert.Contains("[speech] Where to?. Objects. Crate, 8 yalms South, 1 of 1", output);
        Assert.Contains("[speech] Guiding to Crate, 8 yalms South.", output);
        Assert.Contains("[speech] Arrived at Crate.", output);
    }

    [Fact]
    public void ReachingAnAetherytesArrivalAreaSaysSoOnce()
    {
        // No zone maps here: 3 yalms short of the aetheryte is inside its arrival area, and no whole-zone route is sought.
        var output = PluginRun.Run(Town, "/xiva nav aetherytes", "imgui activate", "tick 3", "move 0 0 -37", "tick 3", "wait 10500", "tick 3");

        Assert.Single(output.Split('\n'), line => line == "[speech] Near the aetheryte Aetheryte Plaza.");
        Assert.DoesNotContain("I cannot work out a way", output);
    }

    [Fact]
    public void RouteGuidanceLeadsAroundAWall()
    {
        // Without the wall the route to the guard's arrival area is 6 yalms straight east.
        var output = PluginRun.Run(Town, "wall 5 0 -6 6 3 6", "/xiva nav nearby", "imgui activate", "tick 600", "/xiva status");

        Assert.Contains("route: guiding along a 13 yalm route (sounding);", output);

        // Walled in, the guide says it found no way and reopens the destination menu, named again.
        var walledIn = PluginRun.Run(Town, "wall 2 0 -3 3 3 3", "wall -3 0 -3 -2 3 3", "wall -3 0 2 3 3 3", "wall -3 0 -3 3 3 -2",
            "/xiva nav nearby", "imgui activate", "tick 600");
        var failed = walledIn.IndexOf("[speech] I cannot work out a way to Guard.", StringComparison.Ordinal);
        Assert.True(failed > 0 && walledIn.IndexOf("[speech] Where to?. NPCs nearby. Guard, 10 yalms East, 1 of 2", failed, StringComparison.Ordinal) > failed, walledIn);
    }

    [Fact]
    public void TheBeaconAndWorldSoundsStopWithoutTheRenderer()
    {
        // With the controller driving the game, a chosen destination starts the beacon; people nearby start the
        // world sounds. Both drivers load the Steam Audio renderer, which is not beside the plugin here.
        var output = PluginRun.Run(Town, "imgui gamepad off", "/xiva nav nearby", "imgui activate", "tick 30", "wait 500", "tick 5", "/xiva status");

        Assert.Contains("[speech] World sounds have stopped after an error.", output);
        // Said as "could not start" or "has lost", as the start's outcome or the beacon's own failure is seen first.
        Assert.Matches(@"\[speech\] Xiv Access (could not start|has lost) the navigation beacon\. Directions and distances still work\.", output);
        Assert.Contains("; beacon failed this session;", output);
        var journal = PluginJournal.Read();
        Assert.Contains("[beacon.failure:phonon.missing] BeaconAudioException: phonon.dll is not beside the plugin", journal);
        Assert.Contains("[world.audio] failed to start: BeaconAudioException: phonon.dll is not beside the plugin", journal);
    }

    [Fact]
    public void ZoneMapsAreBuiltForTheMadeUpZone()
    {
        // The maps are built on worker threads while the game runs; the settings window's route-map status line
        // (the navigation tab's last entry) says when the zone's map is ready.
        var output = PluginRun.Run(MadeUpZone, host => ZoneMaps.MadeUpZone.Add(host.Game.Data),
            "/xiva set developer on", "territory 901", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "settings", "tick 2", "imgui down 16", "tick 2", "imgui down 7", "tick 2");

        Assert.Contains("[speech] Route maps. This zone's map is ready., 8 of 8", output);
        // The layer-selection watcher reads the game's territory and active layout, as the description gives them.
        Assert.Contains("[map state] ready: territory 901, layout type 2, territory field 901, content 0, filter key 3, housing 0 variant 0, festivals [5/1,", PluginJournal.Read());
    }

    [Fact]
    public void TurningTheCameraSaysTheNewFacing()
    {
        // The first facing after a reset is only noted; each turn after it is said.
        var output = PluginRun.Run(Town, "imgui gamepad off", "camera 1.5708", "camera 3.1416");

        Assert.Contains("[speech queued] North", output);
        Assert.DoesNotContain("[speech queued] East", output);
    }

    [Fact]
    public void TargetingSaysTheTargetWithItsDistanceAndDirection()
    {
        var output = PluginRun.Run(Town, "target 1002", "target 1006");

        Assert.Contains("[speech queued] Guard, 10 yalms, East", output);
        Assert.Contains("[speech queued] Mineral Deposit, 20 yalms, West", output);
    }

    [Fact]
    public void GuidanceTwoZonesAwayGoesThroughTheZoneLinesAndArrives()
    {
        // The plan waits for the live layout of each field and for the warp's verdict, which needs the player's state.
        var output = PluginRun.Run(FourFields(), "/xiva set developer on", "/xiva nav quests", "imgui activate", "tick 30", "wait 1000", "tick 30",
            "move 0 0 40", "territory 2", "move 0 0 -38", "tick 30", "wait 500", "tick 30", "move 0 0 40", "territory 3", "move 0 0 -38", "tick 10",
            "move 10 0 0", "tick 10");

        var journal = PluginJournal.Read();
        Assert.Contains("[nav] from 1 towards 3: 2 by zone line, then 3 by zone line", journal);
        Assert.Contains("[nav] 1 passages from 2 to 3;", journal);
        Assert.Contains("[speech] Arrived at Lost Cat.", output);
    }

    [Fact]
    public unsafe void AWarpWithItsHolderIsIndexedThoughNoQuestHasAWayIn()
    {
        // The warp's gate stops at the quest-list anchors the stand-in's code signatures cannot give, so no way leads to 4.
        PluginRun.Run(FourFields(), "/xiva nav quests", "tick 2", "imgui down", "imgui activate", "tick 30", "wait 1000", "tick 30");

        Assert.Contains("no chain of passages from 1 to 4 (territory graph: 4 zone-line and 1 warp passages between territories, from 3 territories; 4 scenes read, 0 unreadable, warps unreadable in 0;", PluginJournal.Read());

        // The player's state loads only after guidance asked for the warp's verdict: the plan goes on once it has.
        PluginRun.Run(FourFields(), host =>
        {
            PlayerState.Instance()->IsLoaded = false;
            foreach (var line in new[] { "/xiva nav quests", "tick 2", "imgui down", "imgui activate", "tick 30", "wait 1000", "tick 30" })
            {
                host.Handle(line);
                host.Frame();
            }
            PlayerState.Instance()->IsLoaded = true;
        }, "tick 30");

        Assert.Contains("no chain of passages from 1 to 4", PluginJournal.Read());
    }
}
