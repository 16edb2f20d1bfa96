/*
 * Runs scripted game windows, dialogue, chat and combat through the plugin and checks what is
 * spoken. It covers the focus announcement and its count, prompt and dialogue changes spoken as
 * differences, windows reintroduced after closing, the chat types read aloud, and combat start,
 * end and health changes.
 */
using Xunit;

namespace XivAccess.Tests.Plugin;

/// <summary>The game-UI jobs through the plugin: focus narration, screen handlers, teardown, dialogue, notices and combat.</summary>
public sealed class NarrationTests
{
    /// <summary>
    /// Trims trailing whitespace before comparing, so a spoken line with trailing spaces still
    /// counts.
    /// </summary>
    private static int Count(string output, string line) => output.Split('\n').Count(printed => printed.TrimEnd() == line);

    [Fact]
    public void FocusInAGameWindowSpeaksItsLabelRoleAndPositionOnce()
    {
        var output = PluginRun.Run(PluginRun.SampleGame,
            "open Inventory button:3:Sort button:4:Close", "tick 5", "focus Inventory 4", "tick 5");

        Assert.Contains("Sort, button, 1 of 2", output);
        // Close is spoken exactly once, although ticks follow the focus change.
        Assert.Equal(1, Count(output, "[speech] Close, button, 2 of 2"));
    }

    [Fact]
    public void AStatIsNumberedAmongTheStatsOfItsGroup()
    {
        var output = PluginRun.Run(PluginRun.SampleGame,
            "open CharacterStatus group:10 base:11:Strength base:12:Dexterity base:13:Vitality", "tick 5", "focus CharacterStatus 12", "tick 5");

        // Stats are counted among the three base entries of group 10, with no role word.
        Assert.Contains("[speech] Strength, 1 of 3", output);
        Assert.Contains("[speech] Dexterity, 2 of 3", output);
    }

    [Fact]
    public void TheYesNoHandlerSpeaksOnlyWhatChangedInItsPrompt()
    {
        // Underscores in the scripted text become spaces in speech.
        var output = PluginRun.Run(PluginRun.SampleGame,
            "open SelectYesno text:2:Sell_3_items._Total_300_gil. button:3:Yes button:4:No", "tick 5",
            "text SelectYesno 2 Sell_3_items._Total_450_gil.", "tick 5");

        Assert.Contains("[speech] Sell 3 items. Total 300 gil.", output);
        Assert.Contains("[speech] Total 450 gil.", output);
        // Only the changed sentence is spoken, not the whole new prompt.
        Assert.DoesNotContain("Sell 3 items. Total 450 gil.", output);
    }

    [Fact]
    public void AWindowTornDownIsIntroducedAgainWhenItReturns()
    {
        var output = PluginRun.Run(PluginRun.SampleGame,
            "open Inventory text:2:Your_bags. button:3:Sort", "tick 5", "close Inventory", "tick 5",
            "open Inventory text:2:Your_bags. button:3:Sort", "tick 5");

        // The window's text is spoken again after it closes and reopens.
        Assert.Equal(2, Count(output, "[speech] Your bags."));
    }

    [Fact]
    public void DialogueSpeaksTheSpeakerAndThenOnlyTheContinuation()
    {
        // The second line extends the first, and speaker off drops the name from the third.
        var output = PluginRun.Run(PluginRun.SampleGame,
            "talk Guard Halt!_Who_goes_there?", "tick 3", "talk Guard Halt!_Who_goes_there?_Speak!", "tick 3",
            "/xiva set speaker off", "talk Guard You_may_pass.", "tick 3");

        Assert.Equal(1, Count(output, "[speech] Guard: Halt! Who goes there?"));
        // Only the added words are queued.
        Assert.Contains("[speech queued] Speak!", output);
        Assert.Contains("[speech] You may pass.", output);
    }

    [Fact]
    public void LootAndProgressNoticesAreSpokenAndOtherChatIsNot()
    {
        var output = PluginRun.Run(PluginRun.SampleGame,
            "chat 62 You obtain a potion.", "chat 64 You attain level 5.", "chat 10 hello there", "tick 3");

        Assert.Contains("[speech queued] You obtain a potion.", output);
        Assert.Contains("[speech queued] You attain level 5.", output);
        // Chat of type 10 is not spoken.
        Assert.DoesNotContain("[speech queued] hello there", output);
    }

    [Fact]
    public void CombatSpeaksItsStartHealthThresholdsAndEnd()
    {
        var output = PluginRun.Run(PluginRun.SampleGame,
            "target 2001", "combat on", "tick 2", "hp player 800", "tick 2", "hp player 600", "tick 2",
            "hp 2001 240", "tick 2", "combat off", "tick 2");

        Assert.Contains("[speech queued] In combat", output);
        // Dropping to 800 of 1000 is not announced, while 600 is.
        Assert.DoesNotContain("Health 800 of 1000", output);
        Assert.Contains("[speech] Health 600 of 1000", output);
        // The target's health change is announced as a percentage.
        Assert.Contains("[speech queued] Training Dummy at 50 percent", output);
        Assert.Contains("[speech queued] Out of combat", output);
    }
}
