using Dalamud.Plugin;
using XivAccess.Host;
using Xunit;

namespace XivAccess.Tests.Plugin;

/// <summary>The plugin's own windows through the plugin: settings, the plugin-window reader, and the destination window.</summary>
public sealed class PluginWindowTests
{
    [Fact]
    public void ASettingsControlChangesAndSavesItsSetting()
    {
        // The saved configuration, read after each frame's draw.
        var saved = new List<bool?>();
        var output = PluginRun.Run(PluginRun.SampleGame, host =>
        {
            var plugin = host.PluginInterface;
            plugin.UiBuilder.Draw += () => saved.Add((plugin.GetPluginConfig() as Configuration)?.SpeakRoles);
        }, "/xiva settings", "tick 3", "imgui activate", "tick 3", "open Inventory button:3:Sort", "tick 5");

        Assert.Contains("[chat] [XivAccess] settings window opened", output);
        Assert.Contains("Speak roles, Say what kind of control it is, such as check box or radio button., check box, checked, 1 of 16", output);
        Assert.Contains("Speak roles, Say what kind of control it is, such as check box or radio button., unchecked, 1 of 16", output);
        Assert.False(saved[^1]);
        // Roles are off now in the game's windows too.
        Assert.Contains("[speech] Sort", output);
        Assert.DoesNotContain("Sort, button", output);
    }

    [Fact]
    public void ThePluginWindowReaderSpeaksTheFocusedControlOnce()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "settings", "tick 3", "imgui next", "tick 10");

        var line = "[speech] Speak descriptions, Say the game's own notes beside a setting, such as requires reboot., check box, checked, 2 of 16";
        Assert.Equal(1, output.Split('\n').Count(printed => printed.TrimEnd() == line));
    }

    [Fact]
    public void CancelClosesTheSettingsWindowWhichIsNamedAgainWhenReopened()
    {
        var output = PluginRun.Run(PluginRun.SampleGame, "/xiva settings", "tick 3", "imgui cancel", "tick 3", "/xiva settings", "tick 3");

        // Closed by cancel, so the command opens it again rather than closing it.
        Assert.DoesNotContain("settings window closed", output);
        Assert.Equal(2, output.Split('\n').Count(printed => printed.StartsWith("[speech] XivAccess. What XivAccess says about a control.", StringComparison.Ordinal)));
    }
}
