/*
 * Checks that a plain run greets by speech, and that /xiva status reports its speech route and the
 * running UI watcher.
 */
using Xunit;

namespace XivAccess.Tests.Plugin;

public sealed class StartTests
{
    [Fact]
    public void ThePluginGreetsAndReportsItsStatus()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva status");

        Assert.Contains("[speech] Xiv Access ready. Speech through stand-in screen reader.", output);
        Assert.Contains("[chat] [XivAccess] speech via stand-in screen reader; UI watcher running;", output);
    }
}
