using System.Numerics;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class CatalogueTests
{
    private static Destination At(DestinationCategory category, string name) =>
        new(category, name, Vector3.Zero, 0, 0, 0, 1, 1, 0, string.Empty);

    [Fact]
    public void TheWindowShowsOnlyFilledCategoriesInTabOrder()
    {
        var objects = new[] { At(DestinationCategory.Objects, "Crate") };
        var snapshot = new DestinationSnapshot(1, [], [], [At(DestinationCategory.ZoneTransitions, "Gate")], [],
            [At(DestinationCategory.Nearby, "Guard")], objects, [At(DestinationCategory.Gathering, "Ore")]);

        Assert.Equal(
            [DestinationCategory.ZoneTransitions, DestinationCategory.Nearby, DestinationCategory.Objects, DestinationCategory.Gathering],
            snapshot.NonEmptyCategories());
        Assert.Same(objects, snapshot.For(DestinationCategory.Objects));
        Assert.Empty(DestinationSnapshot.Empty.NonEmptyCategories());
    }
}
