/*
 * Drives NavTarget through the ways guidance stops. The rig is a StandInGame world with a screen
 * reader, a territory graph and zone transitions. After each OnUpdate the test reads IsActive and
 * the reader's last spoken line. Destinations come from the same DestinationFinder the category
 * lists use.
 */
using System.Numerics;
using XivAccess.Speech;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.Destinations;

public class NavTargetTests
{
    private static (StandInGame Game, NavTarget Navigation, ScreenReader Speech) Guide()
    {
        var game = new StandInGame();
        var speech = new ScreenReader(AppContext.BaseDirectory, game.Journal, _ => { }, () => true);
        // The ready result is not checked; the assertions rely on LastSpoken.
        speech.WaitUntilReady(TimeSpan.FromSeconds(5));
        var files = new DalamudArchiveFileSource(game.Data);
        var graph = new TerritoryGraph(files, game.Data.Excel, new WarpPassages(files, game.Data.Excel, null), game.Journal);
        var navigation = new NavTarget(game.Journal, speech, game.Objects, game.Client, GameDirections.Load(game.Data, game.Journal),
            game.Config, game.Data, game.Transitions(), graph, game.Conditions);
        return (game, navigation, speech);
    }

    private static Destination Listed(StandInGame game, Func<DestinationSnapshot, IReadOnlyList<Destination>> list, string name)
    {
        var finder = game.Finder();
        finder.Refresh();
        // Single throws if no destination, or more than one, carries the name.
        return list(finder.Snapshot).Single(destination => destination.Name == name);
    }

    [Fact]
    public void GuidanceEndsWhenItsObjectGoesOrItsZoneIsLeft()
    {
        var (game, navigation, speech) = Guide();
        var guard = Listed(game, s => s.Nearby, "Guard");
        navigation.Choose(new DestinationChoice(guard, StandInGame.Town));
        // One update with the guard still present comes before it is marked absent, so the next
        // update sees it vanish.
        navigation.OnUpdate();
        ((Dalamud.Game.ClientState.Objects.Types.GameObject)game.Objects.SearchById(guard.ObjectId)!).Present = false;
        navigation.OnUpdate();
        Assert.False(navigation.IsActive);
        Assert.Equal(NavigationText.ObjectGone("Guard"), speech.LastSpoken);

        // An exit built by hand, standing in the town and leading to the field through
        // ExitTerritory.
        var exit = new Destination(DestinationCategory.ZoneTransitions, "Green Field", new Vector3(0, 0, 90), 0, 77, 0,
            StandInGame.Town, 90, 0, string.Empty) { ExitTerritory = StandInGame.Field };
        navigation.Choose(new DestinationChoice(exit, StandInGame.Town));
        // Reaching the exit's own territory is expected to end guidance as an arrival, announced
        // with EnteredZone.
        game.Client.TerritoryType = StandInGame.Field;
        navigation.OnUpdate();
        Assert.False(navigation.IsActive);
        Assert.Equal(NavigationText.EnteredZone("Green Field"), speech.LastSpoken);

        // The territory goes back to the town before Choose, so the new choice starts where the
        // exit lies.
        game.Client.TerritoryType = StandInGame.Town;
        navigation.Choose(new DestinationChoice(exit, StandInGame.Town));
        // Territory 3 is neither the town nor the exit's field, so the change is announced with
        // LeftZone.
        game.Client.TerritoryType = 3;
        navigation.OnUpdate();
        Assert.Equal(NavigationText.LeftZone, speech.LastSpoken);
    }
}
