/*
 * Tests how zone lines are read from a layout file, keeping enabled ones on layers the game
 * creates. It also checks how a zone's lines pair with the lines of the zone they lead to, giving
 * each passage its arrival instance and point.
 */
using Lumina.Data.Files;
using Lumina.Data.Parsing.Common;
using Lumina.Data.Parsing.Layer;
using XivAccess.World;
using Xunit;
using static Lumina.Data.Parsing.Layer.LayerCommon;

namespace XivAccess.Tests.Destinations;

public class ZoneLineTests
{
    /// <summary>
    /// The scale of (2, 3, 4) comes out as the line's half extents, and the instance's territory as
    /// its target.
    /// </summary>
    private static InstanceObject Line(uint instance, float x, ushort territory, uint dest, uint back, byte enabled = 1) => new()
    {
        AssetType = LayerEntryType.ExitRange,
        InstanceId = instance,
        Transform = new Transformation { Translation = new Vector3(x, 0, 0), Scale = new Vector3(2, 3, 4) },
        Object = new ExitRangeInstanceObject
        {
            ExitType = ExitType.ZoneLine, TerritoryType = territory, DestInstanceId = dest, ReturnInstanceId = back,
            ParentData = new TriggerBoxInstanceObject { TriggerBoxShape = TriggerBoxShape.Box, Enabled = enabled },
        },
    };

    [Fact]
    public void EnabledZoneLinesOfCreatedLayersPairWithTheirWayBack()
    {
        var town = new LgbFile
        {
            Layers =
            [
                new Layer { InstanceObjects = [Line(11, 100, 2, 21, 12), Line(13, 50, 2, 22, 14, enabled: 0)] },
                new Layer { FestivalID = 5, InstanceObjects = [Line(15, 70, 2, 23, 16)] },
            ],
        };
        // The field's line back to the town has the town line's return as its destination and its destination as its return.
        var field = new LgbFile { Layers = [new Layer { InstanceObjects = [Line(22, -100, 1, 12, 21)] }] };

        // Instance 13 is disabled and instance 15 sits on a festival layer that the created check
        // leaves out, so only instance 11 survives.
        var lines = ZoneTransitionMap.ZoneLines(town, layer => ZoneTransitionMap.Created(town, layer));
        var line = Assert.Single(lines);
        Assert.Equal((11u, 2u, new System.Numerics.Vector3(2, 3, 4)), (line.Instance, line.Target, line.Volume!.Value.HalfExtents));

        var passage = Assert.Single(ZoneTransitionMap.PairLines(lines, ZoneTransitionMap.ZoneLines(field, _ => true), 1, 2));
        // Instance 22 is matched because it reverses 11's destination and return, so the passage
        // lands at x = -100.
        Assert.Equal((11u, 22u, -100f), (passage.SourceInstance, passage.ArrivalInstance, passage.ArrivalPoint.X));
    }
}
