using System.Numerics;
using Xunit;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using XivAccess.Diagnostics;
using XivAccess.World;

namespace XivAccess.Tests.Routes;

/// <summary>The stand-in game's collision scene is one for the process, so the tests that build it run one at a time.</summary>
[CollectionDefinition("collision scene", DisableParallelization = true)]
public sealed class CollisionSceneCollection
{
}

/// <summary>A collision scene of boxes and the plugin's collision queries over it, run inside a framework update.</summary>
internal sealed class CollisionWorld : IDisposable
{
    private readonly Framework framework = new();

    public CollisionWorld()
    {
        CollisionScene.Clear();
        Log = new Journal(Path.Combine(Path.GetTempPath(), "xivaccess-routes-tests", Guid.NewGuid() + ".log"));
        Collision = new CollisionQuery(framework, Log);
        Support = new SupportQuery(Collision);
        Steps = new StepTest(Collision, Support);
    }

    public Journal Log { get; }

    public CollisionQuery Collision { get; }

    public SupportQuery Support { get; }

    public StepTest Steps { get; }

    /// <summary>A box of ordinary ground from corner (<paramref name="x0"/>, <paramref name="y0"/>, <paramref name="z0"/>) to corner (<paramref name="x1"/>, <paramref name="y1"/>, <paramref name="z1"/>).</summary>
    public CollisionWorld Box(float x0, float y0, float z0, float x1, float y1, float z1)
    {
        CollisionScene.AddBox(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));
        return this;
    }

    /// <summary>A ramp rising along +X from height 0 at <paramref name="x0"/>, at <paramref name="degrees"/>.</summary>
    public CollisionWorld Ramp(float x0, float degrees, float length = 3f)
    {
        var rise = MathF.Tan(degrees * MathF.PI / 180f) * length;
        var a = new Vector3(x0, 0, -5);
        var b = new Vector3(x0, 0, 5);
        var c = new Vector3(x0 + length, rise, 5);
        var d = new Vector3(x0 + length, rise, -5);
        CollisionScene.AddTriangles([(a, b, c), (a, c, d)], path: "bg/test/ramp.pcb");
        return this;
    }

    /// <summary>Runs <paramref name="body"/> in one framework update, where collision may be asked.</summary>
    public T InUpdate<T>(Func<T> body)
    {
        T result = default!;
        void OnUpdate(IFramework _)
        {
            using var scope = Collision.EnterUpdate();
            result = body();
        }

        framework.Update += OnUpdate;
        try
        {
            framework.Tick(TimeSpan.FromMilliseconds(16));
        }
        finally
        {
            framework.Update -= OnUpdate;
        }
        return result;
    }

    public StepResult Step(Vector3 from, Vector3 towards) => InUpdate(() => Steps.Evaluate(from, towards, true));

    public void Dispose()
    {
        CollisionScene.Clear();
        Log.Dispose();
    }
}
