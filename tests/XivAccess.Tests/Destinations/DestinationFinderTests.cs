/*
 * Checks what DestinationFinder builds from the StandInGame world after Refresh. Objects, NPCs,
 * gathering points and quest markers each land in their own category, nearest first. NavLimit is
 * applied only when Refresh is called again.
 */
using Dalamud.Game.ClientState.Objects.Enums;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class DestinationFinderTests
{
    [Fact]
    public void EachCategoryListsItsPlacesNearestFirst()
    {
        var game = new StandInGame();
        // The shard stands 12 from the player at the origin and the plaza 40, so the shard lists
        // first.
        game.Add(ObjectKind.Aetheryte, 1010, "Aetheryte Shard", new System.Numerics.Vector3(0, 0, 12));
        var finder = game.Finder();
        finder.Refresh();
        var snapshot = finder.Snapshot;

        Assert.Equal(StandInGame.Town, snapshot.Territory);
        Assert.Equal(["Aetheryte Shard", "Aetheryte Plaza"], snapshot.Aetherytes.Select(d => d.Name));
        // The untargetable statue is no one to talk to.
        Assert.Equal(["Guard", "Quest Giver"], snapshot.Nearby.Select(d => d.Name));
        // The hidden switch is not drawn.
        Assert.Equal(["Crate"], snapshot.Objects.Select(d => d.Name));
        Assert.Equal(["Mineral Deposit"], snapshot.Gathering.Select(d => d.Name));
        var objective = Assert.Single(snapshot.Quests);
        // The objective keeps the marker's label and takes object id 1005 from Level row 500,
        // which the marker names.
        Assert.Equal((DestinationCategory.QuestObjectives, "Talk to the Quest Giver", 1005UL), (objective.Category, objective.Name, objective.QuestObjectId));
        var offer = Assert.Single(snapshot.AvailableQuests);
        Assert.Equal((DestinationCategory.QuestOffers, QuestOfferKind.SideQuest), (offer.Category, offer.QuestOffer));

        // The object lists keep only the nearest navlimit entries.
        game.Config.NavLimit = 1;
        // Changing NavLimit alone leaves the old snapshot; the limit of 1 shows only after this
        // Refresh.
        finder.Refresh();
        Assert.Equal(["Aetheryte Shard"], finder.Snapshot.Aetherytes.Select(d => d.Name));
    }
}
