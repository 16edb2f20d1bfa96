/*
 * Drives the plugin through scripted runs of slash commands and host actions and checks the chat,
 * speech and journal text they produce. It covers speech repeat and stop, settings changes and
 * their saved file, the settings window, refusal of developer commands without developer mode, and
 * the output of several developer probes.
 */
using Dalamud.Plugin;
using Newtonsoft.Json.Linq;
using Xunit;
using XivAccess.Host;

namespace XivAccess.Tests.Plugin;

public sealed class CommandTests
{
    /// <summary>
    /// Suffix of every refusal, appended after the slash command and its verb.
    /// </summary>
    private const string NeedsDeveloperMode = "needs developer mode. Turn it on in the settings, or with slash xiva set developer on.";

    /// <summary>
    /// Counts exact whole-line matches, so a line with extra text around it is not counted.
    /// </summary>
    private static int Count(string output, string line) => output.Split('\n').Count(printed => printed == line);

    [Fact]
    public void SayRepeatsAndStopSilences()
    {
        // An empty game: nothing else speaks between say and repeat.
        var output = PluginRun.Run(null, "/xiva set developer on", "/xiva say hello there", "/xiva repeat", "/xiva stop");

        Assert.Contains("[chat] [XivAccess] said: hello there", output);
        // Once for say and once for repeat.
        Assert.Equal(2, Count(output, "[speech] hello there"));
        Assert.Contains("[speech stopped]", output);
        Assert.Contains("[chat] [XivAccess] speech stopped", output);
    }

    [Fact]
    public void SetSavesOptionsRefusesABadValueAndStatusShowsThem()
    {
        string? saved = null;
        var output = PluginRun.Run(PluginRun.SampleGame, host =>
        {
            // The saved settings file, read after each frame drawn.
            var plugin = host.PluginInterface;
            // The file sits beside the config directory, named after it with .json added.
            var file = plugin.ConfigDirectory.FullName + ".json";
            // Each drawn frame refreshes the copy, so after the run it holds the last saved
            // settings.
            plugin.UiBuilder.Draw += () => saved = File.Exists(file) ? File.ReadAllText(file) : null;
        }, "open SelectYesno button:1:Yes button:2:No", "disable SelectYesno 2", "/xiva set position group", "/xiva set roles off", "/xiva set unavailable off",
            "/xiva set beaconvolume 0.25", "/xiva set beaconvolume 2", "/xiva set", "/xiva", "focus SelectYesno 2");

        Assert.Contains("[chat] [XivAccess] position set to group", output);
        Assert.Contains("[chat] [XivAccess] roles set to off", output);
        // A beacon volume of 2 is refused, while the 0.25 set before it was kept, as the saved
        // file shows.
        Assert.Contains("[chat] [XivAccess] unknown setting 'beaconvolume', or '2' is not a value it accepts", output);
        // A bare /xiva set prints usage starting with the position setting.
        Assert.Contains("[chat] [XivAccess] usage: /xiva set position window|group", output);
        // A bare /xiva is the status.
        Assert.Contains("; position counts the group; developer mode off; journal at ", output);
        // Roles and unavailable controls are no longer spoken.
        Assert.Contains("[speech] No, 2 of 2", output);
        var config = JObject.Parse(saved!);
        // Group is stored as 1.
        Assert.Equal(1, (int)config["PositionScope"]!);
        Assert.False((bool)config["SpeakRoles"]!);
        Assert.False((bool)config["SpeakUnavailable"]!);
        Assert.Equal(0.25f, (float)config["BeaconVolume"]!);
    }

    [Fact]
    public void MenuAndTheFrameworksButtonsOpenTheSettings()
    {
        // The bare settings and main lines are the framework's buttons, not slash commands; the
        // six steps give one opened and three closed messages.
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva menu", "/xiva settings", "settings", "/xiva menu", "main", "/xiva settings");

        Assert.Equal(1, Count(output, "[chat] [XivAccess] settings window opened"));
        Assert.Equal(3, Count(output, "[chat] [XivAccess] settings window closed"));
        Assert.Contains("[speech] XivAccess. What XivAccess says about a control. Speak roles,", output);
    }

    [Fact]
    public void DeveloperCommandsAreRefusedAloudWithoutDeveloperModeButTheirStopsAreNot()
    {
        string[] refused = ["say hi", "dump", "keys", "listener", "imgui", "grounded", "route", "route at 1 2", "collision", "collision scene", "collision bench", "audio", "audioprobe", "gamesound null", "combo"];
        // The four stop commands follow the refused ones and are expected to run without developer
        // mode.
        var output = PluginRun.Run(PluginRun.SampleGame, [.. refused.Select(command => "/xiva " + command), "/xiva route stop", "/xiva collision bench stop", "/xiva collision stop", "/xiva audio stop"]);

        // Each verb is checked once, since route and collision appear with several arguments.
        foreach (var verb in refused.Select(command => command.Split(' ')[0]).Distinct())
        {
            Assert.Contains($"[speech] /xiva {verb} {NeedsDeveloperMode}", output);
            Assert.Contains($"[chat] [XivAccess] /xiva {verb} {NeedsDeveloperMode}", output);
        }
        // No refused command queued any work or spoke its text.
        Assert.DoesNotContain(" queued for the next ", output);
        Assert.DoesNotContain("said: hi", output);
        Assert.Contains("[chat] [XivAccess] the route search was stopped", output);
        // Both collision stops answer that the benchmark is not running.
        Assert.Equal(2, Count(output, "[chat] [XivAccess] the collision benchmark is not running"));
        Assert.Contains("[chat] [XivAccess] audio probe stopped", output);
    }

    [Fact]
    public void ComboListensWithDeveloperModeAndStopsWithout()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva set developer on", "/xiva combo", "press L1 R1", "press South", "release South",
            "/xiva set developer off", "/xiva combo");

        Assert.Contains("[speech] Combo test on. Hold two shoulder buttons and press a face button", output);
        Assert.Contains("[chat] [XivAccess] combo test on; /xiva combo again to stop", output);
        // The pressed face button is named in both controller layouts.
        Assert.Contains("[speech] L1 plus R1, A, cross", output);
        // The second combo command, after developer mode is off, turns the test off rather than
        // being refused.
        Assert.Contains("[chat] [XivAccess] combo test off", output);
    }

    [Fact]
    public void KeysReadsTheGamesKeybindTable()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva set developer on", "/xiva keys");

        Assert.Contains("[chat] [XivAccess] keybind dump written to the journal: 4 inputs taken, 104 combinations free", output);
        Assert.Contains("[keybinds] the game DOES use 1 multi-modifier state(s)", PluginJournal.Read());
    }

    [Fact]
    public void ListenerFindsTheAxisTheCharacterWalkedAlong()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva set developer on", "/xiva listener", "move 0 0 5", "/xiva listener");

        Assert.Contains("[chat] [XivAccess] listener probe: position noted; walk straight forward a few yalms and run /xiva listener again", output);
        // The walk of 5 along z between the two probe runs gives the direction compared against
        // candidate axes.
        Assert.Contains("[chat] [XivAccess] listener probe: the closest axis to the way you walked is (sin r, 0, cos r), dot 1.000", output);
    }

    [Fact]
    public void ImguiDumpsTheNextFrameDrawnToTheJournal()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva set developer on", "/xiva imgui");

        Assert.Contains("[chat] [XivAccess] plugin-window dump queued for the next frame drawn", output);
        // Without an installed capture, the queued dump writes only why nothing was captured.
        Assert.Contains("[imgui dump] nothing captured: capture is not installed (no reviewed manifest at ", PluginJournal.Read());
    }

    [Fact]
    public void GroundedSaysWhetherRoutingCanRun()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva set developer on", "/xiva grounded");

        Assert.Contains("[chat] [XivAccess] you are in the game's ordinary walking state, so routing can run", output);
        Assert.Contains("[grounded] verdict: ordinary walking state", PluginJournal.Read());
    }
}
