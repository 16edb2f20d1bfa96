/*
 * Drives AtkFocusWatcher, ChatNoticeReader and CombatFeedbackReader against windows built with
 * StandInUi, and checks what ScreenReader said (its last utterance and its count) and what Journal
 * wrote to a session log in a temporary folder. Each test builds an addon and its nodes, sets
 * focus or moves the cursor, then calls OnUpdate once per simulated tick, because the readers look
 * at state only when ticked. The constructor and Dispose reset StandInUi, the developer switch and
 * WidgetName's static name tables, which are shared by the whole process; the collection
 * definition keeps these tests from running in parallel for the same reason.
 */
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Objects.Enums;
using Dalamud.Game.Text;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using XivAccess.Ui;
using Xunit;

namespace XivAccess.Tests.Ui;

/// <summary>The stand-in game's windows and the developer switch are shared by the whole process, so these run alone.</summary>
[CollectionDefinition("stand-in game UI", DisableParallelization = true)]
public sealed class StandInGameUi
{
}

[Collection("stand-in game UI")]
public sealed unsafe class UiNarrationTests : IDisposable
{
    /// <summary>
    /// Holds the session log and, in one test, the picture names file; Dispose deletes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-ui-").FullName;
    private readonly Journal journal;
    private readonly ScreenReader speech;
    private readonly Configuration config = new();

    public UiNarrationTests()
    {
        StandInUi.Reset();
        // Developer mode starts off, so the journal gets only ordinary lines; tests that need
        // developer lines turn it on.
        Journal.SetDeveloper(false);
        journal = new Journal(Path.Combine(folder, "session.log"));
        speech = new ScreenReader(AppContext.BaseDirectory, journal, _ => { }, () => true);
        // Tests count utterances, so speech must be ready first; the test fails if it is not ready
        // within ten seconds.
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));
    }

    public void Dispose()
    {
        StandInUi.Reset();
        // ColoursAndPicturesAreNamed sets these static tables, and restoring them to Empty stops
        // later tests from inheriting those names.
        WidgetName.GameNames = GameIconNames.Empty;
        WidgetName.Pictures = PictureNames.Empty;
        Journal.SetDeveloper(false);
        // Speech is disposed before the journal it was given.
        speech.Dispose();
        journal.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Each call makes a fresh watcher sharing this test's journal, speech and config; its callback
    /// does nothing.
    /// </summary>
    private AtkFocusWatcher Watcher() => new(journal, speech, config, _ => { });

    private string JournalText()
    {
        // FileShare.ReadWrite lets the log be read while Journal still has it open for writing.
        using var stream = new FileStream(journal.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    private static AtkComponentNode* Button(AtkUnitBase* addon, AtkResNode* parent, uint id, string text, float y = 0)
    {
        // The button's text node, id 2, is a child of the button, so the button is named from that
        // text.
        var button = StandInUi.AddComponent(addon, parent, id, ComponentType.Button, 0, y);
        ((AtkComponentButton*)button->Component)->ButtonTextNode = StandInUi.AddText(addon, (AtkResNode*)button, 2, text);
        return button;
    }

    [Fact]
    public void AHeldItemIsSpokenOnlyOnceTheCursorHasStayed()
    {
        // Character creation's progress window asks for 20 still ticks before its item is said.
        var addon = StandInUi.Open("_CharaMakeProgress");
        var next = Button(addon, null, 10, "Next");
        var back = Button(addon, null, 11, "Back", 40);
        var watcher = Watcher();

        StandInUi.Focus(addon, (AtkResNode*)next);
        // The first tick sees Next under the cursor and starts its wait.
        watcher.OnUpdate();
        // The cursor moves on before the item is due: it is dropped, and the new one waits afresh.
        StandInUi.MoveCursor(addon, (AtkResNode*)back);
        // Back is seen on the first of these ticks and stays for the rest; after 20 it is still
        // unsaid, and the 21st tick says it.
        for (var tick = 0; tick < 20; tick++)
        {
            watcher.OnUpdate();
        }
        Assert.Equal(0, speech.Utterances);

        watcher.OnUpdate();
        // "2 of 2" is Back's place among the window's two buttons.
        Assert.Equal("Back, button, 2 of 2", speech.LastSpoken);
        Assert.Equal(1, speech.Utterances);

        // A cursor that stays says nothing more.
        for (var tick = 0; tick < 30; tick++)
        {
            watcher.OnUpdate();
        }
        Assert.Equal(1, speech.Utterances);
        // The watcher stayed enabled through every tick.
        Assert.False(watcher.Disabled);
    }

    [Fact]
    public void AListRowIsPlacedAmongTheListsRows()
    {
        var addon = StandInUi.Open("ContentsFinder");
        var listNode = StandInUi.AddComponent(addon, null, 20, ComponentType.List);
        var list = (AtkComponentList*)listNode->Component;
        // Two unmanaged arrays: rows becomes the list's ItemRenderers, and hit keeps each row's
        // collision node for focusing.
        var rows = StandInUi.Alloc<nint>(3);
        var hit = StandInUi.Alloc<nint>(3);
        var names = new[] { "Sastasha", "Tam-Tara", "Copperbell" };
        for (var i = 0; i < 3; i++)
        {
            var row = StandInUi.AddComponent(addon, (AtkResNode*)listNode, (uint)(30 + i), ComponentType.ListItemRenderer, 0, i * 20);
            StandInUi.AddText(addon, (AtkResNode*)row, 2, names[i]);
            // The game's cursor lands on a row's collision node, which hands focus to the row.
            hit[i] = (nint)StandInUi.AddCollision(addon, (AtkResNode*)row, 3, row);
            rows[i] = (nint)row->Component;
        }
        list->ListLength = 3;
        list->ItemRenderers = (AtkComponentListItemRenderer**)rows;
        list->SelectedItemIndex = 1;

        // Focus lands on the second row's collision node; the watcher finds its row and counts it
        // 2 of 3 among the list's rows.
        StandInUi.Focus(addon, (AtkResNode*)hit[1]);
        var watcher = Watcher();
        watcher.OnUpdate();
        Assert.Equal("Tam-Tara, 2 of 3", speech.LastSpoken);

        // The list itself focused counts from its selected row.
        var listed = AtkMenu.TryGetPosition((AtkResNode*)listNode, (AtkResNode*)listNode, addon, PositionScope.Group, _ => { }, out var index, out var count, out _);
        Assert.True(listed);
        Assert.Equal((2, 3), (index, count));
    }

    [Fact]
    public void ColoursAndPicturesAreNamed()
    {
        // A hair colour swatch is named from its tint.
        var palette = StandInUi.Open("CMFColorHair");
        var swatch = StandInUi.AddComponent(palette, null, 4, ComponentType.ListItemRenderer);
        var tint = StandInUi.AddImage(palette, (AtkResNode*)swatch, 3, 0, string.Empty);
        // Red 255, green 128 and no added blue are expected to be named "orange".
        tint->AtkResNode.AddRed = 255;
        tint->AtkResNode.AddGreen = 128;
        StandInUi.Focus(palette, (AtkResNode*)swatch);
        var watcher = Watcher();
        watcher.OnUpdate();
        Assert.Equal("orange", speech.LastSpoken);
        StandInUi.Close(palette);

        // A deity is a picture: the game's own sheet names it and gives its description.
        var data = new DataManager();
        data.Excel.Add(new GuardianDeity { RowId = 1, Name = "Halone, the Fury", Description = "Patron of\n  war.", Icon = 62601 });
        WidgetName.GameNames = GameIconNames.Load(data, journal);
        var guardian = StandInUi.Open("_CharaMakeGuardian");
        var deity = StandInUi.AddComponent(guardian, null, 7, ComponentType.Button);
        StandInUi.AddImage(guardian, (AtkResNode*)deity, 3, 62621, "ui/icon/062000/062621.tex");
        StandInUi.Focus(guardian, (AtkResNode*)deity);
        watcher.OnUpdate();
        // Name, then the description with its line break and indent collapsed to one space, then
        // the role.
        Assert.Equal("Halone, the Fury, Patron of war., button", speech.LastSpoken);

        // Our own names cover a picture the game does not name; a picture outside ui/icon/ stays unnamed.
        File.WriteAllText(Path.Combine(folder, PictureNames.FileName), "icon_id,name\n60001,\"Map, world\"\n60002,Pin\n");
        WidgetName.Pictures = PictureNames.Load(folder, Path.Combine(folder, "none"), journal);
        var bar = StandInUi.Open("_ActionBar");
        var slot = StandInUi.AddComponent(bar, null, 8, ComponentType.DragDrop);
        StandInUi.AddImage(bar, (AtkResNode*)slot, 3, 60001, "ui/icon/060000/060001.tex");
        var other = StandInUi.AddComponent(bar, null, 9, ComponentType.DragDrop, 40);
        // This picture's path is outside ui/icon/, so the test expects it to stay unnamed.
        StandInUi.AddImage(bar, (AtkResNode*)other, 3, 60002, "ui/uld/pin.tex");
        StandInUi.Focus(bar, (AtkResNode*)slot);
        watcher.OnUpdate();
        Assert.Equal("Map, world", speech.LastSpoken);
        var before = speech.Utterances;
        StandInUi.MoveCursor(bar, (AtkResNode*)other);
        watcher.OnUpdate();
        // Moving to the unnamed picture adds no utterance.
        Assert.Equal(before, speech.Utterances);
    }

    [Fact]
    public void TheSliderHandlerSpeaksItsWindowsOwnTexts()
    {
        var addon = StandInUi.Open("CMFSlider");
        StandInUi.AddText(addon, null, 3, "Height");
        StandInUi.AddText(addon, null, 6, "Short");
        StandInUi.AddText(addon, null, 7, "Tall");
        // The readout text is kept so the test can change it later and hear the new value.
        var readout = StandInUi.AddText(addon, null, 8, "52");
        var sliderNode = StandInUi.AddComponent(addon, null, 5, ComponentType.Slider);
        var slider = (AtkComponentSlider*)sliderNode->Component;
        slider->MaxValue = 10;
        slider->Value = 3;
        StandInUi.Focus(addon, (AtkResNode*)sliderNode);
        var watcher = Watcher();

        watcher.OnUpdate();
        // Label (id 3), range from text 6 to text 7, role, value out of MaxValue, then the
        // readout.
        Assert.Equal("Height, Short to Tall, slider, 3 of 10, 52", speech.LastSpoken);

        // The value moves while the cursor stays: only the value is said.
        slider->Value = 10;
        StandInUi.SetText(readout, "80");
        watcher.OnUpdate();
        // At the maximum the range end "Tall" is added between the value and the readout.
        Assert.Equal("10 of 10, Tall, 80", speech.LastSpoken);
    }

    [Fact]
    public void AnOccupiedGearSlotWaitsForItsTooltipAndIsNamedByIt()
    {
        var board = StandInUi.Open<AddonArmouryBoard>("ArmouryBoard");
        var window = (AtkUnitBase*)board;
        board->CategoryLabelNode = StandInUi.AddText(window, null, 3, "Main Hand");
        var grid = StandInUi.AddRes(window, null, 9);
        var slot = StandInUi.AddComponent(window, grid, 10, ComponentType.DragDrop);
        StandInUi.AddImage(window, (AtkResNode*)slot, 3, 30001, "ui/icon/030000/030001.tex");
        var empty = StandInUi.AddComponent(window, grid, 11, ComponentType.DragDrop, 40);
        StandInUi.Focus(window, (AtkResNode*)slot);
        var watcher = Watcher();

        watcher.OnUpdate();
        watcher.OnUpdate();
        // Two ticks on an occupied slot with no tooltip say nothing: the slot waits.
        Assert.Equal(0, speech.Utterances);

        // The game shows the slot's tooltip: the category, then the item it names.
        var tooltip = StandInUi.Open("Tooltip");
        StandInUi.AddText(tooltip, null, 2, "Bronze Sword");
        StandInUi.ShowTooltipFor((AtkResNode*)slot);
        watcher.OnUpdate();
        // Both the category and the item are spoken in one tick, so the count rises to 2 and the
        // item is last.
        Assert.Equal(2, speech.Utterances);
        Assert.Equal("Bronze Sword", speech.LastSpoken);

        // An empty slot has no tooltip to wait for, and says so.
        StandInUi.ShowTooltipFor(null);
        StandInUi.MoveCursor(window, (AtkResNode*)empty);
        watcher.OnUpdate();
        Assert.Equal("Empty item slot", speech.LastSpoken);
    }

    [Fact]
    public void NoticesAndCombatKeepToTheirThresholds()
    {
        var chat = new ChatGui();
        using var notices = new ChatNoticeReader(chat, journal, speech, config);
        // Progress announcements are turned off before the notices are posted.
        config.AnnounceProgress = false;
        chat.Post((XivChatType)64, "You complete the leve.");
        chat.Post(XivChatType.Say, "Hello there.");
        for (var i = 1; i <= 70; i++)
        {
            chat.Post((XivChatType)62, $"You obtain {i} \ue049 gil.");
        }

        // Eight a tick, and only the newest 64 are kept.
        notices.OnUpdate();
        // The 64 cap drops gil 1 to 6, so the first tick speaks gil 7 to 14.
        Assert.Equal(8, speech.Utterances);
        Assert.Equal("You obtain 14 gil.", speech.LastSpoken);
        for (var tick = 0; tick < 10; tick++)
        {
            notices.OnUpdate();
        }
        // Eight ticks of eight use up the 64 kept notices; the three ticks after them add nothing.
        Assert.Equal(64, speech.Utterances);
        Assert.Equal("You obtain 70 gil.", speech.LastSpoken);

        // Health is reported only where it crosses 75, 50, 25 or 10 per cent in combat.
        Journal.SetDeveloper(true);
        var player = new PlayerCharacter { GameObjectId = 1, MaxHp = 1000, CurrentHp = 1000 };
        var objects = new ObjectTable { LocalPlayer = player };
        var combat = new CombatFeedbackReader(objects, new TargetManager(), new GameGui(), config, speech, journal);
        // A first tick out of combat at full health gives no report.
        combat.OnUpdate();
        player.StatusFlags = StatusFlags.InCombat;
        // 900 and 760 stay above 75%; 750 reaches 75%; 749 and 600 cross nothing new; 90 passes
        // 50, 25 and 10 at once but is reported once.
        foreach (var hp in new uint[] { 900, 760, 750, 749, 600, 90 })
        {
            player.CurrentHp = hp;
            combat.OnUpdate();
        }
        var reports = JournalText().Split('\n').Where(line => line.StartsWith("[combat] player health", StringComparison.Ordinal)).ToArray();
        Assert.Equal(new[] { "[combat] player health 750/1000", "[combat] player health 90/1000" }, reports);
    }

    [Fact]
    public void TheCrossEditorIsReadAndAMainMenuWithoutItsGroupTabsIsRefused()
    {
        // The controller main menu is read on the audited build only as the game lays it out, with its seven group
        // tabs; a window holding one button passes the build's gate and is refused, silently.
        var menu = StandInUi.Open("_MainCross");
        Button(menu, null, 2, "Character");
        // Focus is on the window with no node, so the watcher reads the window itself.
        StandInUi.Focus(menu, null);
        var watcher = Watcher();
        watcher.OnUpdate();
        Assert.Equal(0, speech.Utterances);
        Assert.Contains("[MainCross] version gate passed", JournalText());
        // The refusal is written only to the journal, while speech stays at zero utterances.
        Assert.Contains("[MainCross] no speech: the main menu has 0 group tabs, not 7", JournalText());

        // The cross-hotbar editor: heading and action on opening, then only what changes.
        var editor = StandInUi.Open<AddonActionCrossEditor>("ActionCrossEditor");
        var window = (AtkUnitBase*)editor;
        editor->HeadingText = StandInUi.AddText(window, null, 3, "Set 1, left cross");
        editor->InstructionText = StandInUi.AddText(window, null, 4, "Choose a slot.");
        editor->SelectedActionText = StandInUi.AddText(window, null, 6, "Sprint");
        StandInUi.Focus(window, null);
        watcher.OnUpdate();
        // Opening the editor gives three utterances, and the instruction text is the last.
        Assert.Equal(3, speech.Utterances);
        Assert.Equal("Choose a slot.", speech.LastSpoken);

        StandInUi.SetText(editor->SelectedActionText, "Return");
        watcher.OnUpdate();
        watcher.OnUpdate();
        // The changed action adds one utterance over two ticks, so the second tick repeats
        // nothing.
        Assert.Equal(4, speech.Utterances);
        Assert.Equal("Return", speech.LastSpoken);
    }

    [Fact]
    public void TheStructureDumpIsWrittenOnlyInDeveloperMode()
    {
        var addon = StandInUi.Open("Character");
        var close = Button(addon, null, 3, "Close");
        StandInUi.Focus(addon, (AtkResNode*)close);
        var watcher = Watcher();

        // Without developer mode the dump returns its summary but writes no structure to the
        // journal.
        Assert.StartsWith("dumped \"Character\"", watcher.DumpFocused());
        Assert.DoesNotContain("structure of \"Character\"", JournalText());

        Journal.SetDeveloper(true);
        watcher.DumpFocused();
        var dumped = JournalText();
        Assert.Contains("structure of \"Character\"", dumped);
        // The dump in developer mode records the button's text.
        Assert.Contains("buttonText=\"Close\"", dumped);

        // Reset closes every window, so nothing has focus to dump.
        StandInUi.Reset();
        Assert.Equal("no addon currently has focus", watcher.DumpFocused());
    }
}
