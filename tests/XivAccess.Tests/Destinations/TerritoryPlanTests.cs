/*
 * Checks that a territory plan, built from passage edges, per-edge enable flags, a target
 * territory and a point in it, picks the first hop towards the target and describes the whole
 * chain, and that it changes or gives up when edges are switched off.
 */
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class TerritoryPlanTests
{
    [Fact]
    public void APlanCrossesTwoZonesToTheTarget()
    {
        var warp = new WarpPassage(131073, 0, 3, ObjectKind.EventNpc, 1, 1, new Vector3(50, 0, 0), new Vector3(0, 0, 0));
        var edges = new TerritoryGraph.Edge[]
        {
            new(1, 2, new Vector3(100, 0, 0), new Vector3(0, 0, 0), null),
            new(2, 3, new Vector3(50, 0, 0), new Vector3(0, 0, 0), warp),
            // A longer way round, through zone 4.
            new(1, 4, new Vector3(10, 0, 0), new Vector3(0, 0, 0), null),
            new(4, 5, new Vector3(10, 0, 0), new Vector3(0, 0, 0), null),
            new(5, 3, new Vector3(10, 0, 0), new Vector3(0, 0, 0), null),
        };
        var plan = new TerritoryGraph.Plan(edges, [true, true, true, true, true], 3, new Vector3(0, 0, 20));

        var first = plan.First(1, Vector3.Zero);
        Assert.NotNull(first);
        Assert.Equal(2u, first!.Value.Next);
        // The walk is 100 to the zone line, 50 from its arrival to the warp, then 20 to the target
        // point: 170. The chain through 4 would walk only 50, yet its three passages lose to two.
        Assert.Equal(new TerritoryGraph.Cost(2, 0, 170), first.Value.Cost);
        Assert.Equal("2 by zone line, then 3 by warp 131073", first.Value.Description);

        // Without the warp, the only way left is the longer chain.
        var without = new TerritoryGraph.Plan(edges, [true, false, true, true, true], 3, new Vector3(0, 0, 20));
        Assert.Equal(4u, without.First(1, Vector3.Zero)!.Value.Next);
        // With the first, second and last edges off, nothing reaches zone 3, so First returns
        // null.
        Assert.Null(new TerritoryGraph.Plan(edges, [false, false, true, true, false], 3, Vector3.Zero).First(1, Vector3.Zero));
    }
}
