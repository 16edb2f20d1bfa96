/*
 * Checks the step evaluator on collision scenes built from boxes and ramps: a 0.3 step up, a
 * 2-yalm drop off a ledge, a wall, a 20° and a 57° ramp, then support probing and headroom under a
 * ceiling. Each case builds a CollisionWorld fluently, disposes it through using, and calls Step
 * between two nearby points before reading the verdict and its measured fields. Support is queried
 * inside InUpdate, and the same query outside it is refused. The class is in the "collision scene"
 * collection, so xUnit does not run it in parallel with that collection's other tests.
 */
using System.Numerics;
using Xunit;
using XivAccess.World;

namespace XivAccess.Tests.Routes;

[Collection("collision scene")]
public sealed class StepTests
{
    [Fact]
    public void StepUpDropWallAndSlopeEachGetTheirVerdict()
    {
        using var world = new CollisionWorld()
            .Box(-50, -1, -50, 5, 0, 50)      // the floor, ending in a ledge at x 5
            .Box(5, -3, -50, 50, -2, 50)      // the ground 2 below the ledge
            .Box(1, 0, -5, 3, 0.3f, 5)        // a step 0.3 high
            .Box(-3, 0, -5, -2.5f, 3, 5);     // a wall

        // From x 0.95 on the floor to 1.1, just past the step's edge at x 1, so the target stands
        // on the 0.3-high box; HeightChange is compared to 3 decimals.
        var up = world.Step(new Vector3(0.95f, 0, 0), new Vector3(1.1f, 0, 0));
        Assert.Equal(StepVerdict.Certified, up.Verdict);
        Assert.True(up.Walkable);
        Assert.True(up.RiseCertified);
        Assert.Equal(0.3f, up.HeightChange, 3);

        // From 5.4 to 5.55, past the floor's end at x 5, so beneath the target is only the lower
        // box, whose top is at y -2.
        var drop = world.Step(new Vector3(5.4f, 0, 20), new Vector3(5.55f, 0, 20));
        Assert.Equal(StepVerdict.DangerousDropRejected, drop.Verdict);
        Assert.Equal(StepVerdict.HeightChange, drop.Verdict);
        // The grounded target is the target brought down onto the surface below it: the lower
        // box's top at -2.
        Assert.Equal(-2f, drop.GroundedTarget.Y, 3);
        Assert.False(drop.Walkable);

        // The test expects Obstructed even though x -2.0 is still 0.5 short of the wall's face at
        // -2.5.
        var wall = world.Step(new Vector3(-1.85f, 0, 0), new Vector3(-2.0f, 0, 0));
        Assert.Equal(StepVerdict.Obstructed, wall.Verdict);
        Assert.Equal(1UL, wall.Blocker.LayerMask);

        using var ramps = new CollisionWorld()
            .Box(-50, -1, -50, 50, 0, 50)
            .Ramp(1, 20);
        // Starts on the ramp 0.35 past its foot at x 1, at height tan 20° × 0.35 ≈ 0.127; the
        // target is given at y 0 and left to the evaluator to ground.
        var gentle = ramps.Step(new Vector3(1.35f, MathF.Tan(20 * MathF.PI / 180f) * 0.35f, 0), new Vector3(1.5f, 0, 0));
        Assert.Equal(StepVerdict.Certified, gentle.Verdict);
        Assert.Equal(20f, gentle.SlopeDegrees, 0);
        // Grounded onto the ramp 0.5 past its foot: tan 20° × 0.5 ≈ 0.182, checked to 2 decimals.
        Assert.Equal(MathF.Tan(20 * MathF.PI / 180f) * 0.5f, gentle.GroundedTarget.Y, 2);

        using var steep = new CollisionWorld()
            .Box(-50, -1, -50, 50, 0, 50)
            .Ramp(1, 57);
        // The target is 0.04 past the foot of the 57° ramp, so the slope under it is measured and
        // rejected.
        var tooSteep = steep.Step(new Vector3(0.89f, 0, 0), new Vector3(1.04f, 0, 0));
        Assert.Equal(StepVerdict.SlopeRejected, tooSteep.Verdict);
        Assert.True(tooSteep.SlopeDegrees > 55);
    }

    [Fact]
    public void SupportAndHeadroom()
    {
        using var world = new CollisionWorld()
            .Box(-50, -1, -50, 50, 0, 50)
            .Box(1, 0, -5, 3, 0.4f, 5)        // a step 0.4 high
            .Box(1, 1.8f, -5, 3, 2.5f, 5);    // under a ceiling 1.4 above it

        // A probe at y 0.2 over the floor finds its top at 0 and uses exactly two queries.
        var floor = world.InUpdate(() => world.Support.Evaluate(new Vector3(0, 0.2f, 0)));
        Assert.True(floor.HasValidSupport);
        Assert.Equal(0f, floor.Height, 3);
        Assert.Equal(2, floor.QueriesUsed);

        // x 80 is past the floor's edge at 50, so nothing is below; the refusal text names the
        // contact filter.
        var nothing = world.InUpdate(() => world.Support.Evaluate(new Vector3(80, 0, 0)));
        Assert.False(nothing.HasSupport);
        Assert.Contains("contact filter", nothing.Refusal);

        // Outside a framework update every query is refused, and the step says so rather than guessing.
        var outside = world.Support.Evaluate(new Vector3(0, 0, 0));
        Assert.False(outside.HasSupport);
        Assert.Contains("refused", outside.Refusal);
        Assert.Equal(StepVerdict.Refused, world.Steps.Evaluate(new Vector3(0, 0, 0), new Vector3(0.1f, 0, 0), true).Verdict);

        // The same move as the first step up, but the ceiling's underside at 1.8 leaves only 1.4
        // above the 0.4 step.
        var underCeiling = world.Step(new Vector3(0.95f, 0, 0), new Vector3(1.1f, 0, 0));
        Assert.Equal(StepVerdict.NoHeadroom, underCeiling.Verdict);

        // At z 8 both the step and the ceiling (z -5 to 5) are out of the way, so the move is over
        // plain floor.
        var clear = world.Step(new Vector3(0.95f, 0, 8), new Vector3(1.1f, 0, 8));
        Assert.Equal(StepVerdict.Certified, clear.Verdict);
    }
}
