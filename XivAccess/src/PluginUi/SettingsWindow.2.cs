/*
 * Draws the plugin's settings window with ImGui and records each control it draws into an
 * ImGuiItemRegistry: label, role, value, description, section and position. This lets the focus
 * reading used for the game's windows speak these controls too. Draw runs each frame while open;
 * it captures the window's ImGui ID and frame count, then DrawTabs picks the tab from the shoulder
 * buttons or from navigation focus on a tab header. DrawTab draws one of three pages through
 * wrapper methods that call the ImGui widget and then Record. Every change is written to
 * Configuration and saved at once, and check box changes are also logged to the journal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace XivAccess.PluginUi;

/// <summary>
/// The plugin's own settings, drawn with the same registry the game's windows are read from.
/// </summary>
internal sealed class SettingsWindow
{
    /// <summary>
    /// Only the part after ### is the ImGui ID, so the window keeps its stored position and size
    /// under that ID while the text before it is what is shown.
    /// </summary>
    private const string WindowTitle = "XivAccess###XivAccessSettings";

    private readonly Dalamud.Plugin.IDalamudPluginInterface pluginInterface;
    private readonly Configuration config;
    private readonly ImGuiItemRegistry registry;
    private readonly CursorSound sound;
    private readonly XivAccess.Diagnostics.Journal journal;

    private bool open;
    /// <summary>
    /// Set by Escape or the Close button during a frame and cleared near the start of the next
    /// Draw; Draw folds it into open after End.
    /// </summary>
    private bool closeRequested;
    /// <summary>
    /// ImGui window ID and frame count of the current Draw. Record passes both to the registry and
    /// does nothing while the ID is 0.
    /// </summary>
    private uint windowId;
    private int frameCount;

    /// <summary>
    /// Running state for Record: the heading that groups the controls that follow, the tab last
    /// drawn open, and the counter and total that give each control its "k of n" position.
    /// </summary>
    private string? section;
    private int openTab;
    private int itemIndex;
    private int itemTotal;

    /// <summary>
    /// -1 means no request. pendingTab forces SetSelected on that header for one tab bar pass.
    /// pendingFocusTab asks that tab to focus its first control, and it stays set until that tab is
    /// drawn open.
    /// </summary>
    private int pendingTab = -1;
    private int pendingFocusTab = -1;

    /// <summary>
    /// Maps each tab header's ImGui item ID to its tab index, filled while drawing, so DrawTabs can
    /// tell when navigation focus rests on a header.
    /// </summary>
    private readonly Dictionary<uint, int> tabIds = new();

    public SettingsWindow(
        Dalamud.Plugin.IDalamudPluginInterface pluginInterface,
        Configuration config,
        ImGuiItemRegistry registry,
        CursorSound sound,
        XivAccess.Diagnostics.Journal journal)
    {
        this.pluginInterface = pluginInterface;
        this.config = config;
        this.registry = registry;
        this.sound = sound;
        this.journal = journal;
    }

    public bool IsOpen => this.open;

    public void Toggle() => this.open = !this.open;

    public void Open() => this.open = true;

    public void Draw()
    {
        if (!this.open)
        {
            return;
        }

        ImGui.SetNextWindowSize(new Vector2(460f, 400f), ImGuiCond.FirstUseEver);

        // ImGui clears isOpen when the title bar close button is used; open itself is updated only
        // after End.
        var isOpen = this.open;
        var expanded = ImGui.Begin(WindowTitle, ref isOpen);
        this.closeRequested = false;

        try
        {
            // Collapsed: nothing is drawn, but the finally block still calls End, which ImGui
            // needs after every Begin.
            if (!expanded)
            {
                return;
            }

            unsafe
            {
                var context = ImGui.GetCurrentContext().Handle;
                // Read from ImGui's internal context. A missing context or window leaves the ID at
                // 0, which makes Record do nothing for this frame.
                this.windowId = context != null && context->CurrentWindow != null
                    ? context->CurrentWindow->ID
                    : 0;
                this.frameCount = context != null ? context->FrameCount : 0;
            }

            var appearing = ImGui.IsWindowAppearing();
            // Escape closes the window only when it or one of its children has focus, and the
            // cancel sound plays straight away.
            if (ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows)
                && ImGui.IsKeyPressed(ImGuiKey.Escape))
            {
                this.closeRequested = true;
                this.sound.Cancel();
            }

            this.DrawTabs(appearing);
            this.DrawFooter();
        }
        finally
        {
            ImGui.End();
            // Closing by any route clears both pending requests, so reopening does not jump to or
            // refocus a tab chosen before the close.
            this.open = isOpen && !this.closeRequested;
            if (!this.open)
            {
                this.pendingTab = -1;
                this.pendingFocusTab = -1;
            }
        }
    }

    private unsafe void DrawTabs(bool appearing)
    {
        // The shoulders move between the tabs even while focus stays inside the list.
        if (ImGuiFocusReader.GamepadNavigationOn
            && ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows))
        {
            // Exactly one of L1 or R1 must be pressed; pressing both together, or neither, leaves
            // the tab alone.
            var previous = ImGui.IsKeyPressed(ImGuiKey.GamepadL1);
            var next = ImGui.IsKeyPressed(ImGuiKey.GamepadR1);
            if (previous != next)
            {
                // Adding 2 modulo 3 steps back one tab. From tab 0, L1 gives (0+2)%3 = 2 and R1
                // gives 1; from tab 2, R1 wraps to 0.
                this.SelectTab((this.openTab + (next ? 1 : 2)) % 3);
                this.sound.Request();
            }
        }

        var context = ImGui.GetCurrentContext().Handle;
        // If navigation focus sits on a tab header that tabIds maps to a tab other than the open
        // one, that tab is selected, so moving focus across the headers opens each page. The IDs
        // come from earlier frames, because this runs before the headers are drawn again.
        if (context != null && this.tabIds.TryGetValue(context->NavId, out var activeTab) && activeTab != this.openTab)
        {
            this.SelectTab(activeTab);
            this.sound.Request();
        }

        if (!ImGui.BeginTabBar("##xivaccess-settings-tabs"))
        {
            return;
        }

        try
        {
            // The counts are the number of recorded controls on each page and become the n in "k
            // of n". The first page has 11 check boxes plus 2 radio buttons, the second has 4
            // sliders, and the third has 5 check boxes and 4 volume sliders. Adding or removing a
            // control needs the matching count changed.
            this.DrawTab(0, AccessibilityText.SpeechTab, 13, appearing);
            this.DrawTab(1, AccessibilityText.NavigationTab, 4, appearing);
            this.DrawTab(2, AccessibilityText.SoundsSection, 9, appearing);
        }
        finally
        {
            ImGui.EndTabBar();
            // Cleared after every pass so SetSelected is applied only once; pendingFocusTab is
            // left for DrawTab to clear.
            this.pendingTab = -1;
        }
    }

    private void SelectTab(int tab)
    {
        // Both selection and focus are requested, so the new page opens with focus on its first
        // control.
        this.pendingTab = tab;
        this.pendingFocusTab = tab;
    }

    private void DrawTab(int tab, string name, int count, bool appearing)
    {
        var flags = this.pendingTab == tab ? ImGuiTabItemFlags.SetSelected : ImGuiTabItemFlags.None;
        var open = ImGui.BeginTabItem($"{name}###xivaccess-settings-tab-{tab}", flags);
        try
        {
            // The header is recorded before the open check, so closed tabs still reach the
            // registry and tabIds. Its explicit position, such as "2 of 3", keeps it out of the
            // item counter, which is reset here for the page.
            this.section = null;
            this.itemIndex = 0;
            this.itemTotal = 0;
            this.Record(name, null, null, null, AccessibilityText.Position(tab + 1, 3));
            // ImGuiP.GetItemID returns the last item drawn, which here is this tab's header.
            this.tabIds[ImGuiP.GetItemID()] = tab;

            if (!open)
            {
                return;
            }

            this.openTab = tab;
            this.itemTotal = count;

            // Focus moves to the first control when the window first appears or when SelectTab
            // just chose this tab. The request is dropped only after a drawn page has taken it.
            var focus = appearing || this.pendingFocusTab == tab;
            switch (tab)
            {
                case 0:
                    this.DrawSpeechSettings(focus);
                    this.DrawPositionSetting();
                    break;
                case 1:
                    this.DrawNavigationSettings(focus);
                    break;
                case 2:
                    this.DrawSoundSettings(focus);
                    break;
            }

            if (focus)
            {
                this.pendingFocusTab = -1;
            }
        }
        finally
        {
            // EndTabItem is paired only with a BeginTabItem that returned true.
            if (open)
            {
                ImGui.EndTabItem();
            }
        }
    }

    private void DrawSpeechSettings(bool focusFirst)
    {
        // The section applies to every control recorded after it until the next assignment.
        this.section = "What XivAccess says about a control";
        ImGui.TextWrapped("What XivAccess says about a control when you land on it.");
        ImGui.Separator();

        if (focusFirst)
        {
            // SetKeyboardFocusHere focuses the next widget, so it must come directly before the
            // first check box.
            ImGui.SetKeyboardFocusHere();
        }

        // Each setting is copied to a local, passed by ref to the check box, and written back and
        // saved only on the frame the box reports a change.
        var roles = this.config.SpeakRoles;
        if (this.Checkbox("Speak roles", ref roles, "Say what kind of control it is, such as check box or radio button."))
        {
            this.config.SpeakRoles = roles;
            this.Commit("Speak roles", roles);
        }

        var descriptions = this.config.SpeakDescriptions;
        if (this.Checkbox("Speak descriptions", ref descriptions, "Say the game's own notes beside a setting, such as requires reboot."))
        {
            this.config.SpeakDescriptions = descriptions;
            this.Commit("Speak descriptions", descriptions);
        }

        var unavailable = this.config.SpeakUnavailable;
        if (this.Checkbox("Speak unavailable controls", ref unavailable, "Say when a control is greyed out and cannot be used."))
        {
            this.config.SpeakUnavailable = unavailable;
            this.Commit("Speak unavailable controls", unavailable);
        }

        var speakerName = this.config.SpeakSpeakerName;
        if (this.Checkbox("Speak the speaker's name", ref speakerName, "Put the character's name in front of their line of dialogue."))
        {
            this.config.SpeakSpeakerName = speakerName;
            this.Commit("Speak the speaker's name", speakerName);
        }

        var echoTyping = this.config.EchoTyping;
        if (this.Checkbox("Echo typing", ref echoTyping, "Say each character as you type it into a text field."))
        {
            this.config.EchoTyping = echoTyping;
            this.Commit("Echo typing", echoTyping);
        }

        this.section = AccessibilityText.CombatMessagesSection;
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped(AccessibilityText.CombatMessagesIntroduction);

        var progress = this.config.AnnounceProgress;
        if (this.Checkbox(AccessibilityText.ProgressMessages, ref progress, AccessibilityText.ProgressMessagesDescription))
        {
            this.config.AnnounceProgress = progress;
            this.Commit(AccessibilityText.ProgressMessages, progress);
        }

        var loot = this.config.AnnounceLoot;
        if (this.Checkbox(AccessibilityText.LootNotices, ref loot, AccessibilityText.LootNoticesDescription))
        {
            this.config.AnnounceLoot = loot;
            this.Commit(AccessibilityText.LootNotices, loot);
        }

        var combatState = this.config.AnnounceCombatState;
        if (this.Checkbox(AccessibilityText.CombatState, ref combatState, AccessibilityText.CombatStateDescription))
        {
            this.config.AnnounceCombatState = combatState;
            this.Commit(AccessibilityText.CombatState, combatState);
        }

        var playerHealth = this.config.AnnouncePlayerHealth;
        if (this.Checkbox(AccessibilityText.PlayerHealth, ref playerHealth, AccessibilityText.PlayerHealthDescription))
        {
            this.config.AnnouncePlayerHealth = playerHealth;
            this.Commit(AccessibilityText.PlayerHealth, playerHealth);
        }

        var targetHealth = this.config.AnnounceTargetHealth;
        if (this.Checkbox(AccessibilityText.TargetHealth, ref targetHealth, AccessibilityText.TargetHealthDescription))
        {
            this.config.AnnounceTargetHealth = targetHealth;
            this.Commit(AccessibilityText.TargetHealth, targetHealth);
        }

        var enemyCasts = this.config.AnnounceEnemyCasts;
        if (this.Checkbox(AccessibilityText.EnemyCasts, ref enemyCasts, AccessibilityText.EnemyCastsDescription))
        {
            this.config.AnnounceEnemyCasts = enemyCasts;
            this.Commit(AccessibilityText.EnemyCasts, enemyCasts);
        }
    }

    /// <summary>
    /// Saves the whole configuration and logs the label with its new state. Sliders and radio
    /// buttons call Save directly and leave no journal line.
    /// </summary>
    private void Commit(string label, bool value)
    {
        this.Save();
        this.journal.Line($"[settings] {label} -> {(value ? "checked" : "unchecked")}");
    }

    private void DrawPositionSetting()
    {
        this.section = "What the position counts";
        ImGui.Spacing();
        ImGui.Separator();
        ImGui.TextWrapped("What \"3 of 8\" counts.");

        // Both buttons come from one comparison, so any scope other than Window shows the second
        // as selected. Clicking either button writes its scope and saves.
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
        // The slider ranges bound what can be picked: 1 to 100 entries, 10 to 500 for the range,
        // and 1 to 30 for the two radii below.
        if (this.SliderInt("Entries per list", ref limit, 1, 100, "How many nearby things each tab may list. Quest objectives are never cut."))
        {
            this.config.NavLimit = limit;
            this.Save();
        }

        var range = this.config.NavRange;
        if (this.SliderFloat("How far to look", ref range, 10f, 500f, "Yalms. Anything further away is left out of the list."))
        {
            this.config.NavRange = range;
            this.Save();
        }

        var arrival = this.config.ArrivalRadius;
        if (this.SliderFloat("Arrived within", ref arrival, 1f, 30f, "Yalms. Counts height as well, so a floor above does not count as arriving."))
        {
            this.config.ArrivalRadius = arrival;
            this.Save();
        }

        var height = this.config.HeightThreshold;
        if (this.SliderFloat("Mention height above", ref height, 1f, 30f, "Yalms. Below this a destination is treated as being on your level."))
        {
            this.config.HeightThreshold = height;
            this.Save();
        }
    }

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

        var beacon = this.config.BeaconEnabled;
        if (this.Checkbox(AccessibilityText.PathfinderSound, ref beacon, AccessibilityText.PathfinderSoundDescription))
        {
            this.config.BeaconEnabled = beacon;
            this.Commit(AccessibilityText.PathfinderSound, beacon);
        }

        // Stored as 0 to 1 but shown as a whole percent. A stored 0.456 becomes 46, 1.3 is clamped
        // to 100, and NaN or infinity shows as 0. Nothing is written back unless the slider moves;
        // then 46 is saved as 0.46. The three volumes below follow the same steps.
        var volume = float.IsFinite(this.config.BeaconVolume)
            ? (int)MathF.Round(Math.Clamp(this.config.BeaconVolume, 0f, 1f) * 100f)
            : 0;
        if (this.SliderInt(AccessibilityText.PathfinderVolume, ref volume, 0, 100, AccessibilityText.PathfinderVolumeDescription))
        {
            this.config.BeaconVolume = volume / 100f;
            this.Save();
        }

        var npcSound = this.config.NpcSoundEnabled;
        if (this.Checkbox(AccessibilityText.NpcSounds, ref npcSound, AccessibilityText.NpcSoundsDescription))
        {
            this.config.NpcSoundEnabled = npcSound;
            this.Commit(AccessibilityText.NpcSounds, npcSound);
        }

        var npcVolume = float.IsFinite(this.config.NpcSoundVolume)
            ? (int)MathF.Round(Math.Clamp(this.config.NpcSoundVolume, 0f, 1f) * 100f)
            : 0;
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

        var trackingVolume = float.IsFinite(this.config.TrackingSoundVolume)
            ? (int)MathF.Round(Math.Clamp(this.config.TrackingSoundVolume, 0f, 1f) * 100f)
            : 0;
        if (this.SliderInt(AccessibilityText.TrackingVolume, ref trackingVolume, 0, 100, AccessibilityText.TrackingVolumeDescription))
        {
            this.config.TrackingSoundVolume = trackingVolume / 100f;
            this.Save();
        }

        var softTracking = this.config.TrackingFollowSoftTargets;
        if (this.Checkbox(AccessibilityText.TrackingSoftTargets, ref softTracking, AccessibilityText.TrackingSoftTargetsDescription))
        {
            this.config.TrackingFollowSoftTargets = softTracking;
            this.Commit(AccessibilityText.TrackingSoftTargets, softTracking);
        }

        var sonar = this.config.WallSonarEnabled;
        if (this.Checkbox(AccessibilityText.WallSonar, ref sonar, AccessibilityText.WallSonarDescription))
        {
            this.config.WallSonarEnabled = sonar;
            this.Commit(AccessibilityText.WallSonar, sonar);
        }

        var sonarVolume = float.IsFinite(this.config.WallSonarVolume)
            ? (int)MathF.Round(Math.Clamp(this.config.WallSonarVolume, 0f, 1f) * 100f)
            : 0;
        if (this.SliderInt(AccessibilityText.WallSonarVolume, ref sonarVolume, 0, 100, AccessibilityText.WallSonarVolumeDescription))
        {
            this.config.WallSonarVolume = sonarVolume / 100f;
            this.Save();
        }
    }

    private bool SliderInt(string label, ref int value, int min, int max, string description)
    {
        var changed = ImGui.SliderInt(label, ref value, min, max);
        // Record runs after the widget so ImGuiP.GetItemID returns the slider's ID, and the
        // invariant culture gives the same digits whatever the locale.
        this.Record(label, null, value.ToString(CultureInfo.InvariantCulture), description);
        return changed;
    }

    private bool SliderFloat(string label, ref float value, float min, float max, string description)
    {
        // "%.0f" shows the value without decimals, and "F0" formats the recorded text the same
        // way, so what is spoken matches what is shown: 12.6 reads as 13.
        var changed = ImGui.SliderFloat(label, ref value, min, max, "%.0f");
        this.Record(label, null, value.ToString("F0", CultureInfo.InvariantCulture), description);
        return changed;
    }

    private void DrawFooter()
    {
        this.section = null;
        // With no section and a total of 0, the Close button gets no "k of n" position, and Record
        // flags it through its final argument.
        this.itemTotal = 0;
        ImGui.Spacing();
        ImGui.Separator();

        if (this.Button("Close"))
        {
            // Applied in Draw's finally block like Escape, but here without the cancel sound.
            this.closeRequested = true;
        }
    }

    private bool Checkbox(string label, ref bool value, string description)
    {
        var changed = ImGui.Checkbox(label, ref value);
        // The value is recorded after the click, so a change is spoken with its new state; the
        // confirm sound plays only on a change.
        this.Record(label, "check box", value ? "checked" : "unchecked", description);
        if (changed)
        {
            this.sound.Confirm();
        }

        return changed;
    }

    private bool RadioButton(string label, bool selected)
    {
        // ImGui.RadioButton returns true on a click even on the option already selected, so the
        // confirm sound plays then too.
        var changed = ImGui.RadioButton(label, selected);
        this.Record(label, "radio button", selected ? "selected" : "not selected");
        if (changed)
        {
            this.sound.Confirm();
        }

        return changed;
    }

    private bool Button(string label)
    {
        var pressed = ImGui.Button(label);
        this.Record(label);
        if (pressed)
        {
            this.sound.Confirm();
        }

        return pressed;
    }

    private void Record(
        string label,
        string? role = null,
        string? value = null,
        string? description = null,
        string? position = null)
    {
        // Nothing is recorded for a frame where Draw could not read the window ID.
        if (this.windowId == 0)
        {
            return;
        }

        // ImGuiP.GetItemID gives the last item drawn, so callers must call Record straight after
        // their widget. An explicit position wins; otherwise, when the page has a total, the
        // counter is advanced, so the third control on the navigation page is "3 of 4". The final
        // flag is true only for controls with neither, such as the Close button.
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
    /// Writes the whole Configuration through the plugin interface each time a setting changes.
    /// </summary>
    private void Save() => this.config.Save(this.pluginInterface);
}
