/*
 * Drives the developer-mode /xiva probe commands through PluginRun and checks the chat, speech and
 * journal lines each one produces. Every test sends Developer first; PluginRun hands each line to
 * the host and runs a frame after it, so a probe queued for the next tick has answered before the
 * following line arrives. The route-to test hooks the ImGui draw so that a destination gets chosen
 * without a user, and the audio test also reads the journal the plugin wrote, through
 * PluginJournal.
 */
using Dalamud.Bindings.ImGui;
using Xunit;

namespace XivAccess.Tests.Plugin;

/// <summary>The developer probes /xiva queues for the next tick, each answering there.</summary>
public sealed class ProbeTests
{
    /// <summary>
    /// Each test sends this before its probe commands; the lines run in order, so developer mode is
    /// on when the probes arrive.
    /// </summary>
    private const string Developer = "/xiva set developer on";

    [Fact]
    public void RouteProbesAnswerOnTheNextTick()
    {
        // Covers each route subcommand once: the bare probe, a point at its default height, a
        // point with a sweep height, a coordinate that is not a number, the rise scan, and then
        // to, recheck and stop with no destination or route set up.
        var output = PluginRun.Run(PluginRun.SampleGame, Developer, "/xiva route", "/xiva route at 10 5", "/xiva route at 10 5 3", "/xiva route at x",
            "/xiva route rises", "/xiva route to", "/xiva route recheck", "/xiva route stop");

        Assert.Contains("[chat] [XivAccess] route probe written to the journal", output);
        Assert.Contains("[chat] [XivAccess] probed (10.0, 5.0) at height 0.00 - written to the journal", output);
        // With a third number the probe is put off to the next tick and sweeps down from that
        // height, while the two-number form above reports height 0.00.
        Assert.Contains("[chat] [XivAccess] probing (10.0, 5.0) on the next tick, sweeping down from 3.0", output);
        // "x" does not parse as a coordinate, so only the usage line is printed.
        Assert.Contains("[chat] [XivAccess] usage: /xiva route at <x> <z> [height]", output);
        Assert.Contains("[chat] [XivAccess] rise scan written to the journal: 0 rise(s) certified, 0 refused", output);
        // "to" came before any /xiva nav, and "recheck" before any route, so each one says what to
        // run first.
        Assert.Contains("[chat] [XivAccess] choose a destination first with /xiva nav, then run this again", output);
        Assert.Contains("[chat] [XivAccess] there is no route to re-check - run /xiva route to first", output);
        Assert.Contains("[chat] [XivAccess] the route search was stopped", output);
    }

    [Fact]
    public unsafe void RouteToWorksOutARouteToTheChosenDestinationAndRecheckChecksIt()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, host =>
        {
            // The user picks the first entry as soon as the destination menu has focus.
            var chosen = false;
            // The handler runs on every draw. The chosen flag makes it act only once, on the first
            // frame where ImGui has a navigation window and a nonzero focused id.
            host.PluginInterface.UiBuilder.Draw += () =>
            {
                // Handle exposes the raw ImGui context so that NavWindow and NavId can be read
                // directly, which is why the test is unsafe.
                var context = ImGui.GetCurrentContext().Handle;
                if (!chosen && context->NavWindow != null && context->NavId != 0)
                {
                    chosen = true;
                    // Activating the focused id presses that menu entry as a confirm would, and
                    // that picks the destination the route search then works towards.
                    ImGuiP.ActivateItem(context->NavId);
                }
            };
        }, Developer, "/xiva set routems 50", "/xiva nav nearby", "tick 3", "/xiva route to", "tick 60", "/xiva status", "/xiva nav off", "/xiva route recheck");

        // The route to the chosen entry is reported, the status line carries the search outcome,
        // and recheck still checks the stored route after /xiva nav off.
        Assert.Contains("[chat] [XivAccess] working out a route to Guard. /xiva status says how it is going", output);
        Assert.Contains("; search: Arrived: a route to Guard was certified one step at a time against the game's own collision;", output);
        Assert.Contains("[chat] [XivAccess] the next 6.3 yalms of the route still check out", output);
    }

    [Fact]
    public void CollisionProbesAnswerOnTheNextTick()
    {
        // The benchmark is started, stopped, started again and then stopped by the general
        // collision stop, so the start line and the stop line each appear twice.
        var output = PluginRun.Run(PluginRun.SampleGame, Developer, "/xiva collision", "/xiva collision scene",
            "/xiva collision bench", "/xiva collision bench stop", "/xiva collision bench", "/xiva collision stop");

        Assert.Contains("[chat] [XivAccess] collision probe written to the journal: 5 surface(s) around you", output);
        Assert.Contains("[chat] [XivAccess] scene survey written to the journal: 2 collider(s), 0 with readable geometry", output);
        Assert.Equal(2, output.Split('\n').Count(line => line.StartsWith("[chat] [XivAccess] collision benchmark started")));
        Assert.Equal(2, output.Split('\n').Count(line => line == "[chat] [XivAccess] collision benchmark stopped; partial results are in the journal"));
    }

    [Fact]
    public void AudioProbesAndTheGameSoundNullTest()
    {
        // The audio probe runs through the ticks before it is stopped. The null test is asked for
        // twice, with ticks in between, and bare gamesound shows its usage.
        var output = PluginRun.Run(PluginRun.SampleGame, Developer, "/xiva audio", "tick 95", "/xiva audio stop", "/xiva audioprobe",
            "/xiva gamesound null", "tick 3", "/xiva gamesound null", "/xiva gamesound");

        Assert.Contains("[speech] Audio probe. Nine tests. Do not move or turn the camera until it finishes.", output);
        Assert.Contains("[speech] Test one. No position, sound number zero.", output);
        Assert.Contains("[chat] [XivAccess] audio probe stopped", output);
        // The stand-in game's code does not hold the game's signatures: the probe refuses with its reason.
        Assert.Contains("[chat] [XivAccess] the game audio probe is unavailable: the voice angle setter: its signature matched 0 times, not once", output);
        Assert.Contains("[chat] [XivAccess] game sound null test requested: one line a second to the journal", output);
        // The second request gets the refusal, and the journal holds the reason behind it.
        Assert.Contains("[chat] [XivAccess] the game sound null test is unavailable for this session; the journal says why", output);
        Assert.Contains("[chat] [XivAccess] usage: /xiva gamesound null", output);
        // The journal is the log file in the test process's own config folder. It holds detail
        // that the chat lines only summarise.
        var journal = PluginJournal.Read();
        Assert.Contains("[audio] PlaySound acquired a slot at ", journal);
        Assert.Contains("[gamesound] unavailable: ", journal);
    }
}
