using System.Numerics;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class ArrivalAreaTests
{
    private static readonly Vector3 Goal = new(100, 10, 100);

    [Fact]
    public void ACylinderCountsItsRadiusAndItsHeightBand()
    {
        // Radius 3, the goal may stand up to 5 above the player and 2 below.
        var area = new ArrivalArea(3, 5, 2);
        Assert.True(area.Contains(new Vector3(103, 10, 100), Goal));
        Assert.False(area.Contains(new Vector3(103.1f, 10, 100), Goal));
        Assert.True(area.Contains(new Vector3(100, 5, 100), Goal));
        Assert.False(area.Contains(new Vector3(100, 4.5f, 100), Goal));
        Assert.True(area.Contains(new Vector3(100, 12, 100), Goal));
        Assert.False(area.Contains(new Vector3(100, 12.5f, 100), Goal));
        Assert.Equal(0.5f, area.VerticalGap(new Vector3(100, 12.5f, 100), Goal), 3);

        // A circle counted horizontally ignores height altogether.
        var circle = new ArrivalArea(3, 5, 2, HorizontalOnly: true);
        Assert.True(circle.Contains(new Vector3(101, 40, 101), Goal));
        Assert.Equal(0, circle.VerticalGap(new Vector3(101, 40, 101), Goal));
    }

    [Fact]
    public void AnExitBoxCountsItsOwnTurnedAxes()
    {
        // A box 1 wide (X) and 6 long (Z), turned a quarter about the vertical: its length now lies along X.
        var box = new ExitVolume(new Vector3(1, 2, 6), ExitVolume.FileRotation(new Vector3(0, MathF.PI / 2, 0)));
        var area = new ArrivalArea(6, 2, 2, false, true, box);
        Assert.True(area.Contains(new Vector3(105, 10, 100), Goal));
        Assert.False(area.Contains(new Vector3(100, 10, 105), Goal));
        Assert.False(area.Contains(new Vector3(105, 13, 100), Goal));
        Assert.Equal(new Vector3(106, 10, 100), box.World(new Vector3(0, 0, 6), Goal), new Vector3Comparer());
    }

    private sealed class Vector3Comparer : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) < 1e-3f;

        public int GetHashCode(Vector3 v) => 0;
    }
}
