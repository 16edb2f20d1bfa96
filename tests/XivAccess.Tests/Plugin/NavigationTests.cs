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
    /// door; the game starts in no territory, so the test puts the zone's files in the archive first.
    /// </summary>
    private const string MadeUpZone = """
        {
          "player": { "name": "Player", "position": [5, 0, 10] },
          "objects": [ { "id": 1001, "baseId": 1001, "name": "Far Aetheryte", "kind": "Aetheryte", "position": [35, 0, 10] } ],
          "sheets": { "TerritoryType": [ { "RowId": 901, "Bg": "test/zone/fld/z1/level/z1" } ] },
          "collision": [ { "min": [0, -1, 0], "max": [40, 0, 20] } ]
        }
        """;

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
    public void TheBeaconAndWorldSoundsRefuseTheUnpinnedRenderer()
    {
        // With the controller driving the game, a chosen destination starts the beacon; people nearby start the
        // world sounds. Both drivers load the Steam Audio renderer, whose stand-in fails its SHA-256 pin here.
        var output = PluginRun.Run(Town, "imgui gamepad off", "/xiva nav nearby", "imgui activate", "tick 30", "wait 500", "tick 5", "/xiva status");

        Assert.Contains("[speech] World sounds have stopped after an error.", output);
        // Said as "could not start" or "has lost", as the start's outcome or the beacon's own failure is seen first.
        Assert.Matches(@"\[speech\] Xiv Access (could not start|has lost) the navigation beacon\. Directions and distances still work\.", output);
        Assert.Contains("; beacon failed this session;", output);
    }

    [Fact]
    public void ZoneMapsAreBuiltForTheMadeUpZone()
    {
        // The maps are built on worker threads while the game runs; the settings window's route-map status line
        // (the navigation tab's last entry) says when the zone's map is ready.
        var output = PluginRun.Run(MadeUpZone, host => ZoneMaps.MadeUpZone.Add(host.Game.Data),
            "territory 901", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "wait 1000", "tick 20", "settings", "tick 2", "imgui down 16", "tick 2", "imgui down 7", "tick 2");

        Assert.Contains("[speech] Route maps. This zone's map is ready., 8 of 8", output);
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
}
