/*
 * Runs RouteSearch over box scenes built with CollisionWorld. The tests sit in the collision scene
 * collection, so only one of them builds the shared scene at a time. Search sets up a search with
 * an arrival radius of 1, no stopping ahead and a radius limit of 20. Run begins the search from
 * the origin towards (8, 0, 0) inside one framework update, advances it one update per tick until
 * it leaves Running or the tick cap is hit, and returns its result. Both Begin and Advance run
 * inside InUpdate, where collision may be asked.
 */
using System.Numerics;
using Dalamud.Plugin.Services;
using Xunit;
using XivAccess.World;

namespace XivAccess.Tests.Routes;

[Collection("collision scene")]
public sealed class RouteSearchTests
{
    private static readonly Vector3 Start = new(0, 0, 0);
    private static readonly Vector3 Goal = new(8, 0, 0);

    private static (RouteSearch Search, Configuration Config) Search(CollisionWorld world)
    {
        // No terrain sketch: nothing asks it when stopping ahead is off.
        var config = new Configuration { ArrivalRadius = 1f, RouteStopAhead = 0f, RouteMaxRadius = 20f };
        return (new RouteSearch(new ChainCertifier(world.Steps), world.Support, config, world.Log, new ObjectTable(), null!), config);
    }

    private static Route? Run(CollisionWorld world, RouteSearch search)
    {
        var begun = world.InUpdate(() => search.Begin(Start, Goal, "the goal", "goal", 1, 1, 1));
        // Any non-empty text from Begin fails the test before any advancing.
        Assert.Equal(string.Empty, begun);
        // Ticks count from 2 because Begin used the first update. The 5000 cap ends the loop even
        // if the search never leaves Running.
        for (var tick = 2; search.State == RouteSearchState.Running && tick < 5000; tick++)
        {
            world.InUpdate(() =>
            {
                search.Advance(tick, 1, TimeSpan.FromMilliseconds(16), 1024, 50);
                return 0;
            });
        }
        return search.Result;
    }

    [Fact]
    public void RouteIsFoundAroundAWallAndRefusedWhenWalledIn()
    {
        // A 60 by 60 floor whose top is at height 0, plus a wall 1 thick and 3 high from z -3 to
        // 3, standing at x 3.5 to 4.5 between Start and Goal.
        using var world = new CollisionWorld()
            .Box(-30, -1, -30, 30, 0, 30)
            .Box(3.5f, 0, -3, 4.5f, 3, 3);    // a wall across the straight way
        var (search, _) = Search(world);

        var route = Run(world, search);
        Assert.NotNull(route);
        Assert.Equal(RouteOutcome.Arrived, route!.Outcome);
        Assert.True(route.ReachesGoal);
        // Every step is a certified walk, and the way goes round the wall's end, never through it.
        Assert.All(route.Steps, step => Assert.Equal(RouteEdgeKind.Walk, step.Kind));
        // At least one step lands beyond z ±3, past the wall's end.
        Assert.Contains(route.Steps, step => MathF.Abs(step.To.Z) > 3);
        Assert.DoesNotContain(route.Steps, step => step.To.X is > 3 and < 5 && MathF.Abs(step.To.Z) < 3.5f);
        // The route's end lies within the arrival radius of 1 of Goal, measured on the horizontal
        // plane.
        Assert.True(Vector2.Distance(new(route.End.X, route.End.Z), new(Goal.X, Goal.Z)) <= 1f);

        // Four walls 3 high close off the square from -1.5 to 1.5 around Start, leaving no
        // opening.
        using var closed = new CollisionWorld()
            .Box(-30, -1, -30, 30, 0, 30)
            .Box(-2, 0, -2, 2, 3, -1.5f)
            .Box(-2, 0, 1.5f, 2, 3, 2)
            .Box(-2, 0, -2, -1.5f, 3, 2)
            .Box(1.5f, 0, -2, 2, 3, 2);
        var (walledIn, _) = Search(closed);
        var none = Run(closed, walledIn);
        Assert.NotNull(none);
        Assert.Equal(RouteOutcome.NoCertifiedRoute, none!.Outcome);
        Assert.False(none.ReachesGoal);
        // Whatever it walked stays inside the walls.
        Assert.All(none.Steps, step => Assert.True(MathF.Abs(step.To.X) < 1.5f && MathF.Abs(step.To.Z) < 1.5f));
    }

    [Fact]
    public void StopCancelsARunningSearch()
    {
        using var world = new CollisionWorld()
            .Box(-30, -1, -30, 30, 0, 30)
            .Box(3.5f, 0, -3, 4.5f, 3, 3);
        var (search, _) = Search(world);
        Assert.Equal(string.Empty, world.InUpdate(() => search.Begin(Start, Goal, "the goal", "goal", 1, 1, 1)));
        // One small slice leaves it working.
        world.InUpdate(() =>
        {
            // Passing 100 where Run passes 1024 gives a smaller slice, which leaves the search
            // still Running after this one update.
            search.Advance(2, 1, TimeSpan.FromMilliseconds(16), 100, 50);
            return 0;
        });
        Assert.Equal(RouteSearchState.Running, search.State);

        search.Cancel("you asked the route to stop");
        Assert.Equal(RouteSearchState.Finished, search.State);
        // A cancelled search finishes with LimitReached, carrying the reason it was given, and
        // does not reach the goal.
        Assert.Equal(RouteOutcome.LimitReached, search.Result!.Outcome);
        Assert.Contains("you asked the route to stop", search.Result.Reason);
        Assert.False(search.Result.ReachesGoal);

        // A stopped search does no more work.
        var queries = search.QueriesSpent;
        world.InUpdate(() =>
        {
            search.Advance(3, 1, TimeSpan.FromMilliseconds(16), 1024, 50);
            return 0;
        });
        Assert.Equal(queries, search.QueriesSpent);
    }
}
