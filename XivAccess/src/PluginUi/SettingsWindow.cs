/*
 * Draws an ImGui settings window with three tabs (speech, finding the way, sounds) and a Close
 * button, and writes each change straight into the Configuration and saves it. Every control goes
 * through a small wrapper that draws the ImGui widget and then records its label, role, value,
 * description, section and "n of m" position in the ImGuiItemRegistry, keyed by the frame count
 * and window id read at the start of Draw. Tab changes take two steps: SelectTab sets a pending
 * selection and a pending focus, the tab bar applies the selection, and the tab's first control
 * takes keyboard focus once that tab is drawn open. The route map section is rebuilt each frame
 * from the map store's status by a static function. Its buttons go through Apply, which changes
 * the configuration, confirmation flags and focus requests that the following draws read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin;
using XivAccess;
using XivAccess.Diagnostics;
using XivAccess.Ui;

namespace XivAccess.PluginUi;

// The plugin's settings window: what to say, how, finding the way, and the
// sounds, in three tabs.
internal sealed class SettingsWindow
{
    // The title, with an id that stays the same if the wording changes.
    private const string WindowTitle = "XivAccess###XivAccessSettings";

    /// <summary>
    /// Used only by Save, which hands it to Configuration.Save.
    /// </summary>
    private readonly IDalamudPluginInterface pluginInterface;
    private readonly Configuration config;
    /// <summary>
    /// Receives a record of every control drawn, each frame, so the control that has focus can be
    /// spoken.
    /// </summary>
    private readonly ImGuiItemRegistry registry;
    /// <summary>
    /// Plays Cancel on Escape, Request when the tab changes, and Confirm when a control changes or
    /// a button is pressed.
    /// </summary>
    private readonly CursorSound sound;
    /// <summary>
    /// Receives a line for each toggle that changes and for each route map action.
    /// </summary>
    private readonly Journal journal;
    // The map store, so the window can show where things stand and offer what to do.
    private World.ArchiveZoneMaps? zoneMaps;

    /// <summary>
    /// Draw does nothing while this is false. Toggle and Open set it, and each Draw works it out
    /// again from the close box, Escape and the Close button.
    /// </summary>
    private bool open;
    /// <summary>
    /// Set during a frame by Escape or the Close button, cleared after Begin on each Draw, and
    /// applied in Draw's finally block.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// Id of this ImGui window as drawn this frame. While it is 0, Record skips every control.
    /// </summary>
    private uint windowId;
    private int frameCount;
    /// <summary>
    /// Heading sent with each recorded control. Each group sets it before its controls, and DrawTab
    /// and DrawFooter clear it.
    /// </summary>
    private string? section;
    /// <summary>
    /// Index 0 to 2 of the tab last drawn open. The shoulder buttons step from it.
    /// </summary>
    private int openTab;
    /// <summary>
    /// Running count of numbered controls in the open tab. Record increments it before each use, so
    /// the first control gets 1.
    /// </summary>
    private int itemIndex;
    /// <summary>
    /// How many controls the open tab holds. While it is 0, controls get no position.
    /// </summary>
    private int itemTotal;
    /// <summary>
    /// Set when switching to current-zone-only would delete stored maps. While it is set, the
    /// confirm and keep buttons are listed.
    /// </summary>
    private bool confirmingDelete;
    // Asks before deleting the stored maps.
    private bool confirmingDeleteStored;
    /// <summary>
    /// Asks that the next drawn route control flagged Focus take keyboard focus. It is cleared once
    /// that happens.
    /// </summary>
    private bool focusConfirm;
    /// <summary>
    /// Id of a route control to focus on the next draw, cleared once it is focused.
    /// </summary>
    private string? focusControl;
    /// <summary>
    /// Whether the route status line had focus on the previous frame. While it did,
    /// BuildRouteControls keeps the old status text.
    /// </summary>
    private bool routeStatusFocused;

    /// <summary>
    /// Stores its dependencies. The map store comes later through AttachZoneMaps, and until then
    /// the route map section is left out and Apply does nothing.
    /// </summary>
    public SettingsWindow(
        IDalamudPluginInterface pluginInterface,
        Configuration config,
        ImGuiItemRegistry registry,
        CursorSound sound,
        Journal journal)
    {
        this.pluginInterface = pluginInterface;
        this.config = config;
        this.registry = registry;
        this.sound = sound;
        this.journal = journal;
    }

    public bool IsOpen => this.open;

    // The route map store, handed in after the window is made.
    public void AttachZoneMaps(World.ArchiveZoneMaps maps) => this.zoneMaps = maps;

    /// <summary>
    /// Only flips the flag. The window appears or goes on the next Draw.
    /// </summary>
    public void Toggle() => this.open = !this.open;

    public void Open() => this.open = true;

    /// <summary>
    /// Called each frame. It copies open into a local so the title bar's close box can clear it.
    /// The finally block always calls End, which ImGui needs after every Begin even when nothing
    /// was drawn. It then combines the close box with closeRequested. A closed window drops any
    /// pending tab requests, so reopening it does not act on a stale selection.
    /// </summary>
    public unsafe void Draw()
    {
        if (!this.open)
        {
            return;
        }

        // FirstUseEver applies the size only the first time, and after that ImGui keeps whatever
        // size the player left.
        ImGui.SetNextWindowSize(new Vector2(460, 400), ImGuiCond.FirstUseEver);
        var windowOpen = this.open;
        // Begin returns false while the window is collapsed or hidden. The body is then skipped,
        // but End still runs in finally.
        var visible = ImGui.Begin(WindowTitle, ref windowOpen);
        this.closeRequested = false;
        try
        {
            if (!visible)
            {
                return;
            }

            // Reads ImGui's context directly to get the current window's id and the frame count,
            // which key each registry record. A null context or window leaves both at 0, so
            // nothing is recorded.
            var context = ImGui.GetCurrentContext().Handle;
            this.windowId = context != null && context->CurrentWindow != null ? context->CurrentWindow->ID : 0;
            this.frameCount = context != null ? context->FrameCount : 0;

            // True on the frame the window becomes visible. It is passed down so the open tab's
            // first control takes focus.
            var appearing = ImGui.IsWindowAppearing();
            // Escape counts only while this window or one of its children has focus, so pressing
            // Escape in another window does not close this one.
            if (ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows) && ImGui.IsKeyPressed(ImGuiKey.Escape))
            {
                this.closeRequested = true;
                this.sound.Cancel();
            }

            // The footer is drawn after the tabs and clears the section and count, so Close is
            // recorded without a position.
            this.DrawTabs(appearing);
            this.DrawFooter();
        }
        finally
        {
            ImGui.End();
            // Closing by either route, the title bar box or Escape and the Close button, ends up
            // here.
            this.open = windowOpen && !this.closeRequested;
            if (!this.open)
            {
                // Drops pending requests, so the next opening starts from whatever tab ImGui
                // shows.
                this.pendingTab = -1;
                this.pendingFocusTab = -1;
            }
        }
    }

    // The tabs, so a blind player moves between what to settle rather than
    // stepping through one long list. With gamepad navigation on, the shoulder
    // buttons move from tab to tab.
    private unsafe void DrawTabs(bool appearing)
    {
        // The shoulder buttons work only when gamepad navigation is on and this window has focus.
        if (ImGuiFocusReader.GamepadNavigationOn && ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows))
        {
            var previous = ImGui.IsKeyPressed(ImGuiKey.GamepadL1);
            var next = ImGui.IsKeyPressed(ImGuiKey.GamepadR1);
            // Both at once is nothing to move with.
            if (next != previous)
            {
                // Adding 1 steps forward, and adding 2 steps back one place without a negative
                // index, both modulo 3. For example, openTab 0 with L1 gives (0+2)%3 = 2, the last
                // tab, and openTab 2 with R1 gives 0.
                this.SelectTab((this.openTab + (next ? 1 : 2)) % 3);
                this.sound.Request();
            }
        }

        // Landing on a tab with navigation opens it.
        var tabContext = ImGui.GetCurrentContext().Handle;
        // NavId is the item that ImGui navigation is on. tabIds maps tab item ids, filled by
        // DrawTab on earlier frames, to tab indexes. Landing on a tab other than the open one
        // selects it.
        if (tabContext != null && this.tabIds.TryGetValue(tabContext->NavId, out var focused) && focused != this.openTab)
        {
            this.SelectTab(focused);
            this.sound.Request();
        }

        // When the tab bar is not drawn, EndTabBar must not be called, so this returns before the
        // try block.
        if (!ImGui.BeginTabBar("##xivaccess-settings-tabs"))
        {
            return;
        }

        // Built before the tabs so the Finding your way tab knows its count: its four sliders plus
        // one for each route control. Building also refreshes the status text and may withdraw the
        // delete-stored question.
        this.routeControls = this.BuildRouteControls();
        try
        {
            // The counts must match the numbered controls each tab draws: 16 across speech,
            // position and troubleshooting, and 12 under sounds. If a control is added and the
            // count is left as it is, every "n of m" is wrong.
            this.DrawTab(0, AccessibilityText.SpeechTab, 16, appearing);
            this.DrawTab(1, AccessibilityText.NavigationTab, 4 + this.routeControls.Count, appearing);
            this.DrawTab(2, AccessibilityText.SoundsSection, 12, appearing);
        }
        finally
        {
            // pendingTab is cleared after all three tabs are drawn, so SetSelected applies for
            // exactly one pass. pendingFocusTab stays until its tab is drawn open.
            ImGui.EndTabBar();
            this.pendingTab = -1;
        }
    }

    /// <summary>
    /// Sets both requests. The tab bar drawn next selects this tab, and its first control takes
    /// focus once the tab is drawn open.
    /// </summary>
    private void SelectTab(int tab)
    {
        this.pendingTab = tab;
        this.pendingFocusTab = tab;
    }

    // The tab to select on the next frame.
    private int pendingTab = -1;

    /// <summary>
    /// Tab whose first control should take focus when it is drawn open, or -1 for none.
    /// </summary>
    private int pendingFocusTab = -1;

    // The item id of each tab, so landing on one with navigation can open it.
    private readonly Dictionary<uint, int> tabIds = [];

    /// <summary>
    /// Each tab item is recorded with its own position out of 3 before the closed-tab return, so a
    /// closed tab can still be spoken and found by navigation. The ### id keeps the item id the
    /// same if the tab's wording changes. EndTabItem runs only when BeginTabItem returned true.
    /// </summary>
    private void DrawTab(int tab, string name, int count, bool appearing)
    {
        var flags = this.pendingTab == tab ? ImGuiTabItemFlags.SetSelected : ImGuiTabItemFlags.None;
        var open = ImGui.BeginTabItem($"{name}###xivaccess-settings-tab-{tab}", flags);

        try
        {
            // The section and count are reset for every tab, so a closed tab does not carry
            // numbering from the one before it.
            this.section = null;
            this.itemIndex = 0;
            this.itemTotal = 0;
            this.Record(name, null, null, null, AccessibilityText.Position(tab + 1, 3));
            // GetItemID returns the id of the item just submitted, which is this tab item.
            this.tabIds[ImGuiP.GetItemID()] = tab;

            if (!open)
            {
                return;
            }

            this.openTab = tab;
            // The count is set only for the open tab, so its controls are numbered from 1 up to
            // count.
            this.itemTotal = count;
            // The first tab is already in front when the window opens, so focusing
            // the first item has to follow it as well as a tab being switched to.
            var focusFirst = appearing || this.pendingFocusTab == tab;

            // The speech tab draws three groups in a row, and itemIndex is not reset between them.
            // Numbering runs on from speech through position to troubleshooting.
            switch (tab)
            {
                case 0:
                    this.DrawSpeechSettings(focusFirst);
                    this.DrawPositionSetting();
                    this.DrawTroubleshooting();
                    break;
                case 1:
                    this.DrawNavigationSettings(focusFirst);
                    break;
                case 2:
                    this.DrawSoundSettings(focusFirst);
                    break;
            }

            // Consumed once the tab has been drawn, so switching away and back
            // does not put the player's place back where they happened to be.
            if (focusFirst)
            {
                this.pendingFocusTab = -1;
            }
        }
        finally
        {
            if (open)
            {
                ImGui.EndTabItem();
            }
        }
    }

    /// <summary>
    /// Each switch follows one pattern: copy the setting into a local, let Checkbox draw and record
    /// it, and on a change write it back and Commit it. The section changes halfway through, so the
    /// later switches are recorded under the combat messages heading.
    /// </summary>
    private void DrawSpeechSettings(bool focusFirst)
    {
        this.section = "What XivAccess says about a control";
        ImGui.TextWrapped("What XivAccess says about a control when you land on it.");
        ImGui.Separator();

        if (focusFirst)
        {
            // Focuses the next widget submitted, the Speak roles check box. The text and separator
            // above it are not focus targets.
            ImGui.SetKeyboardFocusHere();
        }

        var speakRoles = this.config.SpeakRoles;
        if (this.Checkbox("Speak roles", ref speakRoles, "Say what kind of control it is, such as check box or radio button."))
        {
            this.config.SpeakRoles = speakRoles;
            this.Commit("Speak roles", speakRoles);
        }

        var speakDescriptions = this.config.SpeakDescriptions;
        if (this.Checkbox("Speak descriptions", ref speakDescriptions, "Say the game's own notes beside a setting, such as requires reboot."))
        {
            this.config.SpeakDescriptions = speakDescriptions;
            this.Commit("Speak descriptions", speakDescriptions);
        }

        var speakUnavailable = this.config.SpeakUnavailable;
        if (this.Checkbox("Speak unavailable controls", ref speakUnavailable, "Say when a control is greyed out and cannot be used."))
        {
            this.config.SpeakUnavailable = speakUnavailable;
            this.Commit("Speak unavailable controls", speakUnavailable);
        }

        // Puts the speaker's name in front of a line of dialogue.
        var speakSpeakerName = this.config.SpeakSpeakerName;
        if (this.Checkbox("Speak the speaker's name", ref speakSpeakerName, "Put the character's name in front of their line of dialogue."))
        {
            this.config.SpeakSpeakerName = speakSpeakerName;
            this.Commit("Speak the speaker's name", speakSpeakerName);
        }

        var echoTyping = this.config.EchoTyping;
        if (this.Checkbox("Echo typing", ref echoTyping, "Say each character as you type it into a text field."))
        {
            this.config.EchoTyping = echoTyping;
            this.Commit("Echo typing", echoTyping);
        }

        var speakOutOfFocus = this.config.SpeakOutOfFocus;
        if (this.Checkbox(AccessibilityText.SpeakOutOfFocus, ref speakOutOfFocus, AccessibilityText.SpeakOutOfFocusDescription))
        {
            this.config.SpeakOutOfFocus = speakOutOfFocus;
            this.Commit(AccessibilityText.SpeakOutOfFocus, speakOutOfFocus);
        }

        // Belongs beside the other speech switches: it decides what can be spoken
        // at all, and where.
        var readPluginWindows = this.config.ImGuiCaptureEnabled;
        if (this.Checkbox(AccessibilityText.ReadPluginWindows, ref readPluginWindows, AccessibilityText.ReadPluginWindowsDescription))
        {
            this.config.ImGuiCaptureEnabled = readPluginWindows;
            this.Commit(AccessibilityText.ReadPluginWindows, readPluginWindows);
        }

        this.section = AccessibilityText.CombatMessagesSection;
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped(AccessibilityText.CombatMessagesIntroduction);

        var announceProgress = this.config.AnnounceProgress;
        if (this.Checkbox(AccessibilityText.ProgressMessages, ref announceProgress, AccessibilityText.ProgressMessagesDescription))
        {
            this.config.AnnounceProgress = announceProgress;
            this.Commit(AccessibilityText.ProgressMessages, announceProgress);
        }

        var announceLoot = this.config.AnnounceLoot;
        if (this.Checkbox(AccessibilityText.LootNotices, ref announceLoot, AccessibilityText.LootNoticesDescription))
        {
            this.config.AnnounceLoot = announceLoot;
            this.Commit(AccessibilityText.LootNotices, announceLoot);
        }

        var announceCombatState = this.config.AnnounceCombatState;
        if (this.Checkbox(AccessibilityText.CombatState, ref announceCombatState, AccessibilityText.CombatStateDescription))
        {
            this.config.AnnounceCombatState = announceCombatState;
            this.Commit(AccessibilityText.CombatState, announceCombatState);
        }

        var announcePlayerHealth = this.config.AnnouncePlayerHealth;
        if (this.Checkbox(AccessibilityText.PlayerHealth, ref announcePlayerHealth, AccessibilityText.PlayerHealthDescription))
        {
            this.config.AnnouncePlayerHealth = announcePlayerHealth;
            this.Commit(AccessibilityText.PlayerHealth, announcePlayerHealth);
        }

        var announceTargetHealth = this.config.AnnounceTargetHealth;
        if (this.Checkbox(AccessibilityText.TargetHealth, ref announceTargetHealth, AccessibilityText.TargetHealthDescription))
        {
            this.config.AnnounceTargetHealth = announceTargetHealth;
            this.Commit(AccessibilityText.TargetHealth, announceTargetHealth);
        }

        var announceEnemyCasts = this.config.AnnounceEnemyCasts;
        if (this.Checkbox(AccessibilityText.EnemyCasts, ref announceEnemyCasts, AccessibilityText.EnemyCastsDescription))
        {
            this.config.AnnounceEnemyCasts = announceEnemyCasts;
            this.Commit(AccessibilityText.EnemyCasts, announceEnemyCasts);
        }
    }

    // A setting changed by hand is recorded with what it is set to now. Logging
    // every change would fill the file with drags of a slider.
    private void Commit(string label, bool value)
    {
        // Save runs first, then the log line. Only the toggles come through here, and sliders and
        // radio buttons only save.
        this.Save();
        this.journal.Line($"[settings] {label} -> {(value ? "checked" : "unchecked")}");
    }

    /// <summary>
    /// The selection is read from the configuration each frame. Any scope other than Window shows
    /// the second option as chosen.
    /// </summary>
    private void DrawPositionSetting()
    {
        this.section = "What the position counts";
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped("What \"3 of 8\" counts.");

        var everything = this.config.PositionScope == PositionScope.Window;
        if (this.RadioButton("Everything in the window", everything))
        {
            this.config.PositionScope = PositionScope.Window;
            this.Save();
        }

        if (this.RadioButton("Only the group you are in", !everything))
        {
            this.config.PositionScope = PositionScope.Group;
            this.Save();
        }
    }

    private void DrawTroubleshooting()
    {
        this.section = AccessibilityText.TroubleshootingSection;
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped(AccessibilityText.TroubleshootingIntroduction);

        var developerMode = this.config.DeveloperMode;
        if (this.Checkbox(AccessibilityText.DeveloperMode, ref developerMode, AccessibilityText.DeveloperModeDescription))
        {
            // The change goes through the public method below, so the window and any other caller
            // take the same steps.
            this.SetDeveloperMode(developerMode);
        }
    }

    // Saves the setting, switches the journal over and logs the change.
    public void SetDeveloperMode(bool on)
    {
        // The configuration is saved, and the journal's mode is switched, before the line is
        // written. The log line itself therefore goes out under the new mode.
        this.config.DeveloperMode = on;
        this.Save();
        Journal.SetDeveloper(on);
        this.journal.Line($"[settings] Developer mode -> {(on ? "on" : "off")}");
    }

    /// <summary>
    /// Four sliders followed by the route map section. Each slider saves on every change, so a drag
    /// saves once per frame that it moves.
    /// </summary>
    private void DrawNavigationSettings(bool focusFirst)
    {
        this.section = "Finding your way";
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped("The destination menu, opened with /xiva nav.");

        if (focusFirst)
        {
            ImGui.SetKeyboardFocusHere();
        }

        var limit = this.config.NavLimit;
        // Between 1 and 100 entries per list.
        if (this.SliderInt("Entries per list", ref limit, 1, 100, "How many nearby things each tab may list. Quest objectives are never cut."))
        {
            this.config.NavLimit = limit;
            this.Save();
        }

        // Between 10 and 500 yalms.
        var range = this.config.NavRange;
        if (this.SliderFloat("How far to look", ref range, 10, 500, "Yalms. Anything further away is left out of the list."))
        {
            this.config.NavRange = range;
            this.Save();
        }

        var arrival = this.config.ArrivalRadius;
        if (this.SliderFloat("Arrived within", ref arrival, 1, 30, "Yalms. Counts height as well, so a floor above does not count as arriving."))
        {
            this.config.ArrivalRadius = arrival;
            this.Save();
        }

        var heightThreshold = this.config.HeightThreshold;
        if (this.SliderFloat("Mention height above", ref heightThreshold, 1, 30, "Yalms. Below this a destination is treated as being on your level."))
        {
            this.config.HeightThreshold = heightThreshold;
            this.Save();
        }

        this.DrawRouteMaps();
    }

    // The route map choices, with the status line last.
    private void DrawRouteMaps()
    {
        if (this.zoneMaps == null)
        {
            return;
        }

        this.section = AccessibilityText.RouteMapsSection;
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped(AccessibilityText.RouteMapsIntroduction);

        // The radio buttons come in the order current zone, keep visited, prepare all. Apply sets
        // focusRadio to the integer value of a retention, which is then matched against this
        // running index.
        var radioIndex = 0;
        foreach (var control in this.routeControls)
        {
            if (control.IsRadio)
            {
                if (this.focusRadio == radioIndex)
                {
                    ImGui.SetKeyboardFocusHere();
                    this.focusRadio = -1;
                }

                radioIndex++;

                // Selected is read from the string value the Radio helper stored. The ### id keeps
                // focus steady when the label text changes.
                if (this.RadioButton($"{control.Label}###{control.Id}", control.Value == "selected", control.Description))
                {
                    this.Apply(control.Action);
                }
            }
            else if (control.IsStatus)
            {
                // A status line rather than a button: it takes focus to be read,
                // and while it has focus its text is held still.
                ImGui.Selectable($"{control.Label}###{control.Id}", false);
                // Recorded with no role or value, so only its text is spoken, with its place in
                // the count.
                this.Record(control.Label, null, null, null, null);
                // Read each frame, so the status text is frozen from the frame after it takes
                // focus until the frame after it loses focus.
                this.routeStatusFocused = ImGui.IsItemFocused();
            }
            else
            {
                // Focus goes either to a control flagged Focus while focusConfirm is set, or to
                // the control whose id was asked for. Both requests are cleared as soon as one is
                // met.
                if ((control.Focus && this.focusConfirm) || control.Id == this.focusControl)
                {
                    ImGui.SetKeyboardFocusHere();
                    this.focusConfirm = false;
                    this.focusControl = null;
                }

                if (this.Button($"{control.Label}###{control.Id}", control.Description))
                {
                    this.Apply(control.Action);
                }
            }
        }
    }

    /// <summary>
    /// The status text last shown, kept unchanged while the status line has focus.
    /// </summary>
    private string routeStatus = string.Empty;

    /// <summary>
    /// Index of a route radio button to focus on the next draw, or -1 for none.
    /// </summary>
    private int focusRadio = -1;

    /// <summary>
    /// Rebuilt on every frame in DrawTabs, whatever tab is open.
    /// </summary>
    private List<RouteMapControl> routeControls = [];

    /// <summary>
    /// Without a map store the list is empty, and the navigation tab then counts only its four
    /// sliders.
    /// </summary>
    internal List<RouteMapControl> BuildRouteControls()
    {
        if (this.zoneMaps == null)
        {
            return [];
        }

        var status = this.zoneMaps.Status;
        // Held still while the status line has focus, so a screen reader does not
        // re-read a counter that keeps changing.
        if (!this.routeStatusFocused)
        {
            // Refreshed only while the status line lacks focus.
            this.routeStatus = RouteMapStatusText(status);
        }

        // The offer to delete rests on there being something stored, so it is
        // withdrawn with the answer to it once there is not.
        if (status.DeletableZones == 0)
        {
            this.confirmingDeleteStored = false;
        }

        // Hands all state, both the window's and the configuration's, to the static function, so
        // the list depends on nothing else.
        return RouteMapControls(this.config.MapRetention, this.config.MapsPrepareStarted, this.config.MapsPreparePaused, status, this.zoneMaps.Estimate, this.confirmingDelete, this.confirmingDeleteStored, this.routeStatus);
    }

    // What the route map section lists, in order, worked out from the state alone
    // rather than held by the window.
    internal static List<RouteMapControl> RouteMapControls(MapRetention mode, bool started, bool paused, World.ZoneMapStatus status, World.MapEstimate? estimate, bool confirming, bool confirmingDeleteStored, string statusText)
    {
        // An option, spoken as a radio button with whether it is chosen.
        RouteMapControl Radio(string id, string label, bool selected, string description, RouteMapAction action)
            => new(id, label, "radio button", selected ? "selected" : "not selected", description, action);

        // Until the estimate arrives, each option says that it is still pending
        // rather than what it will take.
        string? currentEstimate = null, keepEstimate = null, allEstimate = null;
        // The current-zone option gives the largest zone's time range and its upper size. Keeping
        // visited zones gives the largest zone's upper size, the number of roots and the total
        // size range. Preparing everything gives the roots, the total size range and the total
        // time range.
        if (estimate is { } plan)
        {
            currentEstimate = AccessibilityText.MapsCurrentZoneCost(
                AccessibilityText.DurationRange(plan.LargestSeconds.Low, plan.LargestSeconds.High),
                AccessibilityText.Size(plan.LargestBytes.High));
            keepEstimate = AccessibilityText.MapsKeepVisitedCost(
                AccessibilityText.Size(plan.LargestBytes.High), plan.Roots.Length,
                AccessibilityText.SizeRange(plan.TotalBytes.Low, plan.TotalBytes.High))
                + " " + AccessibilityText.MapsNotInstalledNote;
            allEstimate = AccessibilityText.MapsPrepareAllCost(
                plan.Roots.Length, AccessibilityText.SizeRange(plan.TotalBytes.Low, plan.TotalBytes.High),
                AccessibilityText.DurationRange(plan.TotalSeconds.Low, plan.TotalSeconds.High))
                + " " + AccessibilityText.MapsNotInstalledNote;
        }
        var pending = AccessibilityText.MapsEstimatePending;

        var controls = new List<RouteMapControl>
        {
            Radio("xivaccess-maps-current", AccessibilityText.MapsCurrentZone, mode == MapRetention.CurrentZoneOnly,
                AccessibilityText.MapsCurrentZoneDescription + " " + (currentEstimate ?? pending), RouteMapAction.SelectCurrentZone),
            Radio("xivaccess-maps-keep", AccessibilityText.MapsKeepVisited, mode == MapRetention.KeepVisited,
                AccessibilityText.MapsKeepVisitedDescription + " " + (keepEstimate ?? pending), RouteMapAction.SelectKeepVisited),
            Radio("xivaccess-maps-all", AccessibilityText.MapsPrepareAll, mode == MapRetention.PrepareAll,
                AccessibilityText.MapsPrepareAllDescription + " " + (allEstimate ?? pending), RouteMapAction.SelectPrepareAll),
        };

        // Listed only when a switch away from current zone needs an answer. The confirm
        // description names how many zones are stored and their size.
        if (confirming && mode != MapRetention.CurrentZoneOnly)
        {
            controls.Add(new RouteMapControl("xivaccess-maps-confirm", AccessibilityText.MapsConfirmDelete, null, null,
                AccessibilityText.MapsConfirmDeleteDescription(status.StoredZones, AccessibilityText.Size(status.StoredBytes)),
                RouteMapAction.ConfirmDelete, true));
            controls.Add(new RouteMapControl("xivaccess-maps-keepstored", AccessibilityText.MapsKeepStored, null, null,
                AccessibilityText.MapsKeepStoredDescription, RouteMapAction.KeepStored));
        }

        // All three states share one id. When the label flips from Pause to Resume, ImGui keeps
        // focus on the same button.
        if (mode == MapRetention.PrepareAll && status.StoreAvailable)
        {
            // Not started gives Start. Started and either paused by the player or stopped by the
            // store gives Resume. Otherwise it gives Pause.
            controls.Add(!started
                ? new RouteMapControl("xivaccess-maps-prepare", AccessibilityText.MapsStart, null, null, AccessibilityText.MapsStartDescription, RouteMapAction.Start)
                : paused || status.PrepareStopped
                    ? new RouteMapControl("xivaccess-maps-prepare", AccessibilityText.MapsResume, null, null, AccessibilityText.MapsResumeDescription, RouteMapAction.Resume)
                    : new RouteMapControl("xivaccess-maps-prepare", AccessibilityText.MapsPause, null, null, AccessibilityText.MapsPauseDescription, RouteMapAction.Pause));
        }

        // While the question about deleting is open, the offer to delete stored
        // maps is held back.
        var asking = confirming && mode != MapRetention.CurrentZoneOnly;

        // Offered whenever there is something stored that can be deleted and
        // nothing is being deleted already.
        if (status.StoreAvailable && !status.Deleting && !asking && status.DeletableZones > 0)
        {
            var deletableSize = AccessibilityText.Size(status.DeletableBytes);
            // The sentence that comes with what is being confirmed, rather than
            // making the player work the consequences out for themselves.
            var keptSentence = (status.KeepsCurrent ? " " + AccessibilityText.MapsDeleteStoredKeepsCurrent : string.Empty)
                + (mode == MapRetention.PrepareAll && started ? " " + AccessibilityText.MapsDeleteStoredStopsPreparing : string.Empty);

            if (confirmingDeleteStored)
            {
                // The pair takes the place of the Delete stored button while the question is open.
                controls.Add(new RouteMapControl("xivaccess-maps-delete-confirm", AccessibilityText.MapsDeleteStoredConfirm, null, null,
                    AccessibilityText.MapsDeleteStoredConfirmDescription(status.DeletableZones, deletableSize) + keptSentence, RouteMapAction.ConfirmDeleteStored, true));
                controls.Add(new RouteMapControl("xivaccess-maps-delete-cancel", AccessibilityText.MapsKeepStored, null, null,
                    AccessibilityText.MapsDeleteStoredCancelDescription, RouteMapAction.CancelDeleteStored));
            }
            else
            {
                controls.Add(new RouteMapControl("xivaccess-maps-delete", AccessibilityText.MapsDeleteStored, null, null,
                    AccessibilityText.MapsDeleteStoredDescription(status.DeletableZones, deletableSize) + keptSentence, RouteMapAction.DeleteStored));
            }
        }

        // Always last, with no role, value or description, and no action for Apply.
        controls.Add(new RouteMapControl("xivaccess-maps-status", statusText, null, null, null, RouteMapAction.None));
        return controls;
    }

    // Where things stand with the store, in plain language.
    internal static string RouteMapStatusText(World.ZoneMapStatus status)
    {
        if (!status.StoreAvailable)
        {
            return AccessibilityText.MapsStatusNoStore;
        }

        if (status.Deleting)
        {
            return AccessibilityText.MapsStatusDeleting;
        }

        // Multiplying by 100L first avoids int overflow, and the division truncates: 7 of 9 tiles
        // gives 700/9 = 77. A zone with no tiles shows 0 rather than dividing by zero.
        var percent = status.ZoneTiles > 0 ? (int)(100L * status.ZoneStored / status.ZoneTiles) : 0;
        var parts = new List<string>
        {
            status.Zone switch
            {
                // Nothing has been built from the zone yet.
                World.ZoneMapState.Waiting or World.ZoneMapState.Extracting => AccessibilityText.MapsZoneReading,
                // Says when combat or moving is holding the building back.
                World.ZoneMapState.Building => AccessibilityText.MapsZoneBuilding(percent)
                    + (status.InCombat ? " " + AccessibilityText.MapsZonePausedCombat : status.Moving ? " " + AccessibilityText.MapsZoneSlowMoving : string.Empty),
                World.ZoneMapState.Complete => AccessibilityText.MapsZoneReady,
                World.ZoneMapState.Partial => AccessibilityText.MapsZonePartial(percent),
                World.ZoneMapState.Failed => AccessibilityText.MapsZoneFailed,
                _ => AccessibilityText.MapsZoneNone,
            },
        };

        // Shown only under PrepareAll when there is something to prepare. A stop reported by the
        // store is mentioned ahead of a pause.
        if (status.Mode == MapRetention.PrepareAll && status.Preparable > 0)
        {
            // Says why the count has stopped, or paused, since each leaves it looking
            // like it should be climbing when it is not.
            var prepared = AccessibilityText.MapsPrepared(status.Prepared, status.Preparable);
            if (status.PrepareStopped)
            {
                prepared += " " + AccessibilityText.MapsPrepareStopped;
            }
            else if (status.PreparePaused)
            {
                prepared += " " + AccessibilityText.MapsPreparePaused;
            }

            parts.Add(prepared);
        }

        if (status.RefusalNeeded > 0)
        {
            // Shown when the store needed more space than it had. A negative free figure is spoken
            // as "?".
            parts.Add(AccessibilityText.MapsPrepareRefused(
                AccessibilityText.Size(status.RefusalNeeded),
                status.RefusalFree >= 0 ? AccessibilityText.Size(status.RefusalFree) : "?"));
        }

        // Mentioned only under current-zone-only, when maps are still stored.
        if (status.StoredMapsKept && status.Mode == MapRetention.CurrentZoneOnly && status.StoredBytes > 0)
        {
            parts.Add(AccessibilityText.MapsStoredKept(AccessibilityText.Size(status.StoredBytes)));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Called while drawing, on a press. The guards on the three Select cases make choosing the
    /// option already chosen fall through with no change. Every case returns at once, so one press
    /// takes one step.
    /// </summary>
    private void Apply(RouteMapAction action)
    {
        if (this.zoneMaps == null)
        {
            return;
        }

        var current = this.config.MapRetention;
        switch (action)
        {
            case RouteMapAction.SelectCurrentZone when current != MapRetention.CurrentZoneOnly:
                // Switching from another mode with zones stored opens the question rather than
                // switching. For example, from KeepVisited with 2 zones stored it asks, and with 0
                // stored it switches at once.
                if (ConfirmBeforeSwitch(current, MapRetention.CurrentZoneOnly, this.zoneMaps.Status.StoredZones))
                {
                    this.confirmingDelete = true;
                    // Clears the other question, so only one is open at a time.
                    this.confirmingDeleteStored = false;
                    this.focusConfirm = true;
                    return;
                }

                this.SetRetention(MapRetention.CurrentZoneOnly);
                return;

            case RouteMapAction.SelectKeepVisited when current != MapRetention.KeepVisited:
                this.SetRetention(MapRetention.KeepVisited);
                return;

            case RouteMapAction.SelectPrepareAll when current != MapRetention.PrepareAll:
                this.SetRetention(MapRetention.PrepareAll);
                return;

            case RouteMapAction.ConfirmDelete:
                // SetRetention also clears the question.
                this.SetRetention(MapRetention.CurrentZoneOnly);
                this.journal.Line("[settings] route maps: deleting stored maps was confirmed");
                return;

            case RouteMapAction.KeepStored:
                // Nothing changes: the question goes away and focus returns to the
                // option already chosen.
                this.confirmingDelete = false;
                // Points focus back at the radio button for the current retention on the next
                // draw.
                this.focusRadio = (int)current;
                return;

            case RouteMapAction.Start:
                // Starts only when the store allows it.
                if (this.zoneMaps.MayStartPreparing(out _, out _))
                {
                    this.config.MapsPrepareStarted = true;
                    this.config.MapsPreparePaused = false;
                    this.Save();
                    this.journal.Line("[settings] route maps: preparing every map started");
                }
                return;

            case RouteMapAction.Pause:
                this.config.MapsPreparePaused = true;
                this.Save();
                this.journal.Line("[settings] route maps: preparing every map paused");
                return;

            case RouteMapAction.Resume:
                this.config.MapsPreparePaused = false;
                // Resume is also offered when the store reports PrepareStopped, so the store is
                // told as well as the flag being cleared.
                this.zoneMaps.ResumeAfterStop();
                this.Save();
                this.journal.Line("[settings] route maps: preparing every map resumed");
                return;

            case RouteMapAction.DeleteStored:
                // Asks first; focus goes to the question once it is drawn.
                this.confirmingDeleteStored = true;
                this.focusConfirm = true;
                return;

            case RouteMapAction.ConfirmDeleteStored:
                this.confirmingDeleteStored = false;
                // Preparing every map is stopped along with the deletion.
                if (current == MapRetention.PrepareAll && this.config.MapsPrepareStarted)
                {
                    this.config.MapsPrepareStarted = false;
                    this.config.MapsPreparePaused = false;
                    this.Save();
                    this.journal.Line("[settings] route maps: preparing every map stopped, as the stored maps are deleted");
                }

                this.zoneMaps.DeleteStoredMaps();
                // Only the stored maps, so the setting is unchanged.
                this.journal.Line($"[settings] route maps: deleting stored maps was confirmed; the setting stays {current}");
                // Focus returns to the option already chosen.
                this.focusRadio = (int)current;
                return;

            case RouteMapAction.CancelDeleteStored:
                this.confirmingDeleteStored = false;
                // Back to the button that was asked about, rather than the start of
                // the screen.
                this.focusControl = "xivaccess-maps-delete";
                return;
        }
    }

    // Switching to keeping only the current zone deletes what is stored, so it
    // asks first whenever anything is.
    internal static bool ConfirmBeforeSwitch(MapRetention from, MapRetention to, int storedZones)
        => to == MapRetention.CurrentZoneOnly && from != MapRetention.CurrentZoneOnly && storedZones > 0;

    /// <summary>
    /// Clears both questions and the store's refusal before setting the mode. Leaving PrepareAll
    /// resets started and paused, so returning to PrepareAll offers Start again.
    /// </summary>
    private void SetRetention(MapRetention retention)
    {
        this.confirmingDelete = false;
        this.confirmingDeleteStored = false;
        this.zoneMaps?.ClearRefusal();
        this.config.MapRetention = retention;
        // Preparing every map only runs under its own setting.
        if (retention != MapRetention.PrepareAll)
        {
            this.config.MapsPrepareStarted = false;
            this.config.MapsPreparePaused = false;
        }

        this.Save();
        this.journal.Line($"[settings] route maps -> {retention}");
    }

    /// <summary>
    /// Each volume is stored from 0 to 1 and shown from 0 to 100. A non-finite stored value shows
    /// as 0, and one out of range is clamped for display: 1.3 shows as 100.
    /// </summary>
    private void DrawSoundSettings(bool focusFirst)
    {
        this.section = AccessibilityText.SoundsSection;
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped(AccessibilityText.SoundsIntroduction);

        if (focusFirst)
        {
            ImGui.SetKeyboardFocusHere();
        }

        var enabled = this.config.BeaconEnabled;
        if (this.Checkbox(AccessibilityText.PathfinderSound, ref enabled, AccessibilityText.PathfinderSoundDescription))
        {
            this.config.BeaconEnabled = enabled;
            this.Commit(AccessibilityText.PathfinderSound, enabled);
        }

        var volume = float.IsFinite(this.config.BeaconVolume) ? (int)MathF.Round(Math.Clamp(this.config.BeaconVolume, 0f, 1f) * 100f) : 0;
        if (this.SliderInt(AccessibilityText.PathfinderVolume, ref volume, 0, 100, AccessibilityText.PathfinderVolumeDescription))
        {
            // Stored as a fraction and shown as a percentage, so 80 means 0.8.
            this.config.BeaconVolume = volume / 100f;
            this.Save();
        }

        // Drawn between the pathfinder volume and the NPC sounds. Both intervals count toward the
        // tab's 12.
        this.DrawBeepIntervals();

        var npcSound = this.config.NpcSoundEnabled;
        if (this.Checkbox(AccessibilityText.NpcSounds, ref npcSound, AccessibilityText.NpcSoundsDescription))
        {
            this.config.NpcSoundEnabled = npcSound;
            this.Commit(AccessibilityText.NpcSounds, npcSound);
        }

        var npcVolume = float.IsFinite(this.config.NpcSoundVolume) ? (int)MathF.Round(Math.Clamp(this.config.NpcSoundVolume, 0f, 1f) * 100f) : 0;
        if (this.SliderInt(AccessibilityText.NpcVolume, ref npcVolume, 0, 100, AccessibilityText.NpcVolumeDescription))
        {
            this.config.NpcSoundVolume = npcVolume / 100f;
            this.Save();
        }

        var trackingSound = this.config.TrackingSoundEnabled;
        if (this.Checkbox(AccessibilityText.TrackingSound, ref trackingSound, AccessibilityText.TrackingSoundDescription))
        {
            this.config.TrackingSoundEnabled = trackingSound;
            this.Commit(AccessibilityText.TrackingSound, trackingSound);
        }

        var trackingVolume = float.IsFinite(this.config.TrackingSoundVolume) ? (int)MathF.Round(Math.Clamp(this.config.TrackingSoundVolume, 0f, 1f) * 100f) : 0;
        if (this.SliderInt(AccessibilityText.TrackingVolume, ref trackingVolume, 0, 100, AccessibilityText.TrackingVolumeDescription))
        {
            this.config.TrackingSoundVolume = trackingVolume / 100f;
            this.Save();
        }

        var softTargets = this.config.TrackingFollowSoftTargets;
        if (this.Checkbox(AccessibilityText.TrackingSoftTargets, ref softTargets, AccessibilityText.TrackingSoftTargetsDescription))
        {
            this.config.TrackingFollowSoftTargets = softTargets;
            this.Commit(AccessibilityText.TrackingSoftTargets, softTargets);
        }

        var spatial = this.config.GameSoundSpatial;
        if (this.Checkbox(AccessibilityText.GameSoundSpatial, ref spatial, AccessibilityText.GameSoundSpatialDescription))
        {
            this.config.GameSoundSpatial = spatial;
            this.Commit(AccessibilityText.GameSoundSpatial, spatial);
        }

        var wallSonar = this.config.WallSonarEnabled;
        if (this.Checkbox(AccessibilityText.WallSonar, ref wallSonar, AccessibilityText.WallSonarDescription))
        {
            this.config.WallSonarEnabled = wallSonar;
            this.Commit(AccessibilityText.WallSonar, wallSonar);
        }

        var wallVolume = float.IsFinite(this.config.WallSonarVolume) ? (int)MathF.Round(Math.Clamp(this.config.WallSonarVolume, 0f, 1f) * 100f) : 0;
        if (this.SliderInt(AccessibilityText.WallSonarVolume, ref wallVolume, 0, 100, AccessibilityText.WallSonarVolumeDescription))
        {
            this.config.WallSonarVolume = wallVolume / 100f;
            this.Save();
        }
    }

    // The two intervals between beeps, with the fast one always below the slow one.
    private void DrawBeepIntervals()
    {
        // Clamped on every draw, not only when a slider changes.
        var fast = float.IsFinite(this.config.BeaconFastInterval) ? this.config.BeaconFastInterval : 0.15f;
        // Non-finite values fall back to 0.15 and 1.5 seconds. For example, a stored fast of 2.0
        // and slow of 1.0 keeps slow at 1.0 and clamps fast to 0.99.
        var slow = float.IsFinite(this.config.BeaconSlowInterval) ? this.config.BeaconSlowInterval : 1.5f;
        slow = Math.Clamp(slow, 0.15f + 0.01f, 5f);
        fast = Math.Clamp(fast, 0.15f, slow - 0.01f);

        // Each slider's range depends on the other's value, so neither can be dragged past the
        // other.
        if (this.SliderSeconds(AccessibilityText.PathfinderFastInterval, ref fast, 0.15f, slow - 0.01f, AccessibilityText.PathfinderFastIntervalDescription))
        {
            this.config.BeaconFastInterval = Math.Clamp(fast, 0.15f, slow - 0.01f);
            this.Save();
        }

        // Uses the fast value as changed this frame. Its description also gets the far distance
        // setting.
        if (this.SliderSeconds(AccessibilityText.PathfinderSlowInterval, ref slow, fast + 0.01f, 5f, AccessibilityText.PathfinderSlowIntervalDescription(this.config.BeaconFarDistance)))
        {
            this.config.BeaconSlowInterval = Math.Clamp(slow, fast + 0.01f, 5f);
            this.Save();
        }
    }

    /// <summary>
    /// Shows two decimals and records the value as spoken seconds.
    /// </summary>
    private bool SliderSeconds(string label, ref float value, float min, float max, string description)
    {
        var changed = ImGui.SliderFloat(label, ref value, min, max, "%.2f");
        this.Record(label, null, AccessibilityText.Seconds(value), description);
        return changed;
    }

    private bool SliderInt(string label, ref int value, int min, int max, string description)
    {
        // Recorded as a whole number in invariant culture, after any change this frame.
        var changed = ImGui.SliderInt(label, ref value, min, max);
        this.Record(label, null, value.ToString(CultureInfo.InvariantCulture), description);
        return changed;
    }

    private bool SliderFloat(string label, ref float value, float min, float max, string description)
    {
        // Shows and speaks whole numbers, but the stored value keeps its fraction.
        var changed = ImGui.SliderFloat(label, ref value, min, max, "%.0f");
        this.Record(label, null, value.ToString("F0", CultureInfo.InvariantCulture), description);
        return changed;
    }

    /// <summary>
    /// Clearing the section and count makes Close unnumbered, and the registry is told that it has
    /// no position.
    /// </summary>
    private void DrawFooter()
    {
        this.section = null;
        this.itemTotal = 0;
        ImGui.Spacing();
        ImGui.Separator();
        if (this.Button("Close"))
        {
            this.closeRequested = true;
        }
    }

    private bool Checkbox(string label, ref bool value, string description)
    {
        // Recorded after drawing, because Record reads the id of the item just submitted. The
        // value is recorded after any click this frame, and recording happens on every frame, not
        // only on a change.
        var changed = ImGui.Checkbox(label, ref value);
        this.Record(label, "check box", value ? "checked" : "unchecked", description);
        if (changed)
        {
            this.sound.Confirm();
        }

        return changed;
    }

    private bool RadioButton(string label, bool selected, string? description = null)
    {
        var changed = ImGui.RadioButton(label, selected);
        // Speaks the selection passed in, which is the state from before any click this frame.
        this.Record(label, "radio button", selected ? "selected" : "not selected", description);
        if (changed)
        {
            this.sound.Confirm();
        }

        return changed;
    }

    private bool Button(string label, string? description = null)
    {
        var pressed = ImGui.Button(label);
        this.Record(label, null, null, description);
        if (pressed)
        {
            this.sound.Confirm();
        }

        return pressed;
    }

    private void Record(string label, string? role, string? value, string? description, string? position = null)
    {
        // Nothing is recorded for a frame where the window's id could not be read.
        if (this.windowId == 0)
        {
            return;
        }

        // A position of its own, or else the next one in the tab's count when
        // there is one.
        this.registry.Record(
            this.frameCount,
            this.windowId,
            ImGuiP.GetItemID(),
            ImGuiFocusReader.VisibleLabel(label),
            role,
            value,
            description,
            this.section,
            position ?? (this.itemTotal > 0 ? AccessibilityText.Position(++this.itemIndex, this.itemTotal) : null),
            this.itemTotal == 0 && position == null);
    }

    /// <summary>
    /// Each save writes the whole configuration.
    /// </summary>
    private void Save() => this.config.Save(this.pluginInterface);
}
