/*
 * Runs once per ImGui frame to find which plugin-window control holds ImGui's navigation focus,
 * names it through the item registry, speaks it through the screen reader, and journals what
 * happened. OnDraw wraps Sample in a consecutive-fault counter. Sample reads the current context,
 * runs several gamepad navigation overrides for the Settings window and the Plugin Installer, and
 * only then resolves and announces the focused item. Fields that remember the last window, item,
 * section and spoken text carry over between frames, so unchanged focus stays silent and a window
 * title is spoken only on entry. Installer moves that need several frames park their target in
 * pending fields, which later Sample calls consume or let expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;

using Dalamud.Bindings.ImGui;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using XivAccess.Ui;

namespace XivAccess.PluginUi;

/// <summary>
/// Per-tick work item. Reads ImGui focus, resolves it against the registry, speaks.
/// <see cref="OnDraw"/> no-ops once the reader has disabled itself.
/// </summary>
internal sealed class ImGuiFocusReader
{
    // Consecutive exceptions in OnDraw before the scanner disables itself. Catch-and-
    // swallow would otherwise be retried on every frame for the life of the session,
    // spamming the journal.
    private const int MaxConsecutiveErrors = 5;

    // How many failure LINES the journal gets. Not a cap on the failure COUNTER —
    // just a bound on one feature's ability to flush the journal.
    private const int MaxFailuresLogged = 250;

    /// <summary>
    /// Supplied once by the constructor. Journal and speech are the outputs, registry names
    /// controls, config picks which parts are spoken, and sound plays the short cue on every spoken
    /// change and on each unnameable control.
    /// </summary>
    private readonly Journal journal;
    private readonly ScreenReader speech;
    private readonly ImGuiItemRegistry registry;
    private readonly Configuration config;
    private readonly CursorSound sound;

    /// <summary>
    /// Holds the identity window, which is the Settings or Installer root ID whenever focus is
    /// inside one of their children, and otherwise the nav window itself. Comparing against it
    /// decides whether the window title is spoken.
    /// </summary>
    private uint lastWindowId;
    /// <summary>
    /// The raw nav item last spoken. Together with lastNavWindowId and lastSpoken it suppresses
    /// repeats; TryActivateInstallerRow also reads it as a fallback row.
    /// </summary>
    private uint lastItemId;
    /// <summary>
    /// The raw nav window last spoken, unlike lastWindowId which may hold a parent root. An
    /// Installer window keeps its state while its nav id is briefly zero, and this field detects
    /// that case.
    /// </summary>
    private uint lastNavWindowId;
    /// <summary>
    /// The last control that failed to resolve, kept so the failure cue sounds once per control
    /// rather than once per frame. It is zeroed whenever something resolves or focus disappears.
    /// </summary>
    private uint lastUnresolvedWindowId;
    private uint lastUnresolvedItemId;
    /// <summary>
    /// The section of the last spoken item. A different section, or a new window, adds the section
    /// name before the item text.
    /// </summary>
    private string lastSection;
    /// <summary>
    /// Counts only unbroken runs of faults, because every clean Sample sets it back to zero.
    /// </summary>
    private int consecutiveErrors;
    /// <summary>
    /// Ensures the "navigation is off" journal note is written at most once for the life of this
    /// reader.
    /// </summary>
    private bool navWarned;
    /// <summary>
    /// The last registry failure code journaled. It is cleared when an item resolves, so the same
    /// failure is logged again if it comes back later.
    /// </summary>
    private string lastFailure;
    /// <summary>
    /// Stays null until UseCapture is called. Every branch that needs it either checks for null and
    /// declines, or falls back to the plain failure code.
    /// </summary>
    private ImGuiCapture capture;
    /// <summary>
    /// Counts journaled naming failures up to MaxFailuresLogged. Lines stop at the cap, but
    /// lastFailure and the cue keep working.
    /// </summary>
    private int failuresLogged;  // failure logging, not the failure COUNTER

    /// <summary>The last navigation window read, 0 if none.</summary>
    public uint CurrentNavWindow { get; private set; }

    /// <summary>ImGui's own <c>ConfigFlags.NavEnableGamepad</c>, read each frame by
    /// OnDraw.</summary>
    public bool GamepadNavOn { get => Volatile.Read(in gamepadNavOn) != 0; }
    /// <summary>Whether <see cref="OnDraw"/> is still reading gamepad state at all.
    /// False only once the scanner has disabled itself after repeated errors.</summary>
    public bool GamepadNavKnown { get => !Disabled; }

    /// <summary>
    /// True while the controller prompt has already been spoken for the current stretch of an open
    /// window with gamepad navigation off.
    /// </summary>
    private bool gamepadPrompted;

    /// <summary>
    /// Speaks the prompt once per stretch. Any call made while the reader is disabled, the window
    /// is closed or gamepad navigation is on clears the flag, so the prompt comes again the next
    /// time the condition returns. Example: three calls with the window open and navigation off
    /// speak once; one call with navigation on re-arms it.
    /// </summary>
    public void PromptIfGamepadOff(bool windowOpen)
    {
        if (Disabled || !windowOpen || GamepadNavOn)
        {
            gamepadPrompted = false;
            return;
        }

        if (gamepadPrompted) return;
        gamepadPrompted = true;
        journal.Line("[imgui] window open with gamepad navigation off — prompted for L1 plus L3");
        speech.Say("Press L1 plus L3 to control this window with your controller.");
    }

    /// <summary>
    /// Written by Sample as 1 or 0 through Volatile.Write and read through GamepadNavOn, so readers
    /// on other threads see the latest frame's value.
    /// </summary>
    private int gamepadNavOn;

    /// <summary>
    /// Installer container items already entered through native activation. HashSet.Add returning
    /// false stops the same container being activated again every frame. Entries are pruned once
    /// focus leaves them and cleared when focus leaves the Installer.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> enteredInstallerChildren = new();
    /// <summary>
    /// Plugin rows whose first-action hint has been queued. It is emptied whenever the Installer
    /// was not drawn in the previous frame.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> hintedInstallerRows = new();
    /// <summary>
    /// The category and row hints are queued at most once each while the Installer stays open. Both
    /// flags reset when it closes.
    /// </summary>
    private bool installerCategoryHintQueued;
    private bool installerRowHintQueued;
    /// <summary>
    /// A nonzero value means a Confirm on a row was just issued. Together with
    /// pendingInstallerEntry and pendingInstallerThroughFrame it lets
    /// TryRestoreInstallerRowAfterExpansion put focus back on that row for up to five frames.
    /// </summary>
    private uint pendingInstallerScrolling;
    private uint pendingInstallerEntry;
    private int pendingInstallerThroughFrame;
    /// <summary>
    /// A nonzero pendingInstallerActionItem means an offscreen Installer control was scrolled
    /// toward and should be focused once visible. The deadline is six frames past the last step,
    /// and the advance count caps how many following submissions are tried.
    /// </summary>
    private uint pendingInstallerActionWindow;
    private uint pendingInstallerActionItem;
    private int pendingInstallerActionThroughFrame;
    private int pendingInstallerActionAdvances;
    /// <summary>
    /// Keeps the "action move unavailable" journal line to once per distinct state description.
    /// </summary>
    private string lastInstallerActionFailure;
    /// <summary>
    /// Keeps NoteForget from journaling the same reset text on consecutive frames.
    /// </summary>
    private string lastResetNote;
    /// <summary>
    /// The composed item text last spoken. A new value on the same item differs from it and is
    /// therefore spoken.
    /// </summary>
    private string lastSpoken = string.Empty;
    /// <summary>
    /// Updated only on window changes that speak; Status reports it.
    /// </summary>
    private string lastWindowName = string.Empty;
    /// <summary>
    /// The last item focused directly on the Settings window outside its scrolling child, with its
    /// window-relative nav rect. Up from the first control inside a child returns here. It is
    /// cleared once focus is neither on Settings nor in its child.
    /// </summary>
    private uint settingsReturnItem;
    private ImRect settingsReturnRect;
    /// <summary>
    /// The Settings scrolling-child item already entered. Activation happens once per entry instead
    /// of on every frame the item stays focused, and the field is zeroed when focus leaves Settings
    /// and its children.
    /// </summary>
    private uint enteredSettingsPanel;

    /// <summary>
    /// Only stores collaborators; the capture is attached later through UseCapture.
    /// </summary>
    public ImGuiFocusReader(Journal journal, ScreenReader speech, ImGuiItemRegistry registry, Configuration config, CursorSound sound)
    {
        this.journal = journal;
        this.speech = speech;
        this.registry = registry;
        this.config = config;
        this.sound = sound;
    }

    /// <summary>True once the per-tick work item has faulted past its cap. No plugin
    /// window is read from then on.</summary>
    public bool Disabled { get; private set; }

    /// <summary>Wired after construction.</summary>
    public void UseCapture(ImGuiCapture value) => capture = value;

    /// <summary>Per-tick work item — reads ImGui focus, resolves against the registry, speaks.
    /// No-ops once <see cref="Disabled"/> is set.</summary>
    public void OnDraw()
    {
        // Checked before trying, not only after a fault.
        if (Disabled) return;

        // A clean pass resets the counter, so only uninterrupted failures count. Example: four
        // faults, one good frame, then four more never reach the cap of five.
        try
        {
            Sample();
            consecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            // Incremented before journaling, so the disable notice below sees the new count.
            consecutiveErrors++;

            // A journal that itself throws must not escape OnDraw, and the disabling step below
            // still has to run.
            try
            {
                journal.Line($"[imgui] error: {ex.GetType().Name}: {ex.Message}");
                if (consecutiveErrors >= MaxConsecutiveErrors)
                {
                    journal.Line($"--- imgui reading disabled after {MaxConsecutiveErrors} consecutive errors ---");
                }
            }
            catch
            {
                // Journal write failed too; nothing useful to do here.
            }

            // On the fifth consecutive fault the reader disables itself and stops the registry.
            // The spoken notice is said once, because every later OnDraw returns at the top.
            if (consecutiveErrors >= MaxConsecutiveErrors)
            {
                Disabled = true;
                registry.Stop();
                speech.SayImportant("Xiv Access has stopped reading plugin windows after repeated errors. Game menus still read.");
            }
        }
    }

    /// <summary>
    /// Runs in a fixed order: context and frame, config flags, nav window and item, Installer
    /// reset, pending Installer work, Settings handling, Installer gamepad overrides, then
    /// resolution and speech. Each override that moves or activates focus returns at once, so that
    /// frame speaks nothing and the announcement comes on a later frame after focus settles.
    /// </summary>
    private unsafe void Sample()
    {
        ImGuiContext* ctx = ImGui.GetCurrentContext().Handle;
        // With no current ImGui context nothing is read, and all remembered state is kept for the
        // next frame.
        if (ctx == null) return;

        // Gives the registry the current frame number before any lookup below.
        registry.EnsureFrame(ctx->FrameCount);

        ImGuiConfigFlags cfgFlags = ctx->IO.ConfigFlags;
        // Keyboard or gamepad navigation must be enabled for ImGui to set a NavId at all;
        // otherwise nothing can ever be read.
        bool navOn = (cfgFlags & (ImGuiConfigFlags.NavEnableKeyboard | ImGuiConfigFlags.NavEnableGamepad)) != 0;
        // Written every frame; read from other threads through GamepadNavOn.
        Volatile.Write(ref gamepadNavOn, (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 ? 1 : 0);
        if (!navOn && !navWarned)
        {
            navWarned = true;
            // The flags are written in hex so the journal shows exactly which bits were set.
            journal.Line($"[imgui] navigation is off (ConfigFlags 0x{(int)cfgFlags:x}); nothing can be focused, so nothing will be read");
        }

        ImGuiWindow* navWindow = ctx->NavWindow;
        // Zero stands for "no nav window" and sends the frame down the full-forget path further
        // on.
        CurrentNavWindow = navWindow == null ? 0 : (uint)navWindow->ID;
        uint window = CurrentNavWindow;
        uint item = ctx->NavId;

        // Both windows are found by their ### identifiers; a handle is null when that window does
        // not exist.
        var settings = ImGuiP.FindWindowByName("###XlSettings2");
        var installer = ImGuiP.FindWindowByName("###XlPluginInstaller");
        // The Installer counts as gone when it is missing or was not drawn in the previous frame.
        // Example: at FrameCount 100, a LastFrameActive of 98 is below 99 and resets the hints and
        // pending work, while 99 keeps them. This lets a reopened Installer speak its hints again.
        if (installer.Handle == null || installer.Handle->LastFrameActive < ctx->FrameCount - 1)
        {
            installerCategoryHintQueued = false;
            installerRowHintQueued = false;
            hintedInstallerRows.Clear();
            pendingInstallerScrolling = 0;
            pendingInstallerActionItem = 0;
        }

        // Pending multi-frame Installer steps run before anything else, so a focus change they
        // make wins this frame.
        if (TryFocusPendingInstallerAction(ctx, installer.Handle, navWindow, cfgFlags)) return;
        if (TryRestoreInstallerRowAfterExpansion(
                ctx, installer.Handle, navWindow, item, cfgFlags)) return;

        // inSettings holds only for a direct child of Settings. inInstaller holds for any window
        // up to eight levels under the Installer root, but not for the root itself.
        bool inSettings = navWindow != null && settings.Handle != null && navWindow->ParentWindow == settings.Handle;
        bool inInstaller = IsDescendantOf(navWindow, installer.Handle);
        // Children of Settings or the Installer share their root's ID as identity, so moving
        // between child panels is not treated as a new window and the title is not repeated.
        uint identityWindow = inSettings ? settings.ID : inInstaller ? installer.ID : window;
        bool settingsScrolling = navWindow == settings.Handle && ImGuiCapture.IsSettingsScrollingChild(ctx, window, item);
        // Remembers where focus sat on the Settings parent level, skipping the scrolling-child
        // entry itself, together with the rect ImGui stored for it.
        if (navWindow == settings.Handle && item != 0 && !settingsScrolling)
        {
            settingsReturnItem = item;
            settingsReturnRect = navWindow->NavRectRel_0;
        }
        else if (navWindow != settings.Handle && !inSettings)
        {
            settingsReturnItem = 0;
        }

        // Up on the first control inside a Settings child jumps back to the remembered parent
        // item. This needs gamepad navigation and the capture, which decides which control counts
        // as first.
        if (inSettings && settingsReturnItem != 0 && capture != null)
        {
            if (capture.IsFirstSettingsItem(window, item) &&
                (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
                ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp))
            {
                ImGuiP.FocusWindow(settings);
                // Reuses the stored relative nav rect so the restored focus keeps the rectangle it
                // had before entering the child.
                ImGuiP.SetNavID(settingsReturnItem, default, 0,
                    settingsReturnRect);
                journal.Line($"[imgui] returned from first Settings control to parent item 0x{settingsReturnItem:x8} on Up");
                return;
            }
        }
        // Entering the Settings scrolling child is done by activating its item once.
        // enteredSettingsPanel blocks repeats while the same item stays focused and is zeroed once
        // focus leaves Settings.
        if (settingsScrolling && enteredSettingsPanel != item && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0)
        {
            // Enter the scrolling child once per entry through native activation.
            enteredSettingsPanel = item;
            ImGuiP.ActivateItem(item);
            journal.Line($"[imgui] entering Settings scrolling child 0x{item:x8} through native activation");
            return;
        }
        if (!settingsScrolling && !inSettings) enteredSettingsPanel = 0;

        // Drops entered-container IDs that focus has left before deciding below whether to enter
        // one again.
        if (inInstaller || navWindow == installer.Handle)
            PruneInstallerEntries(ctx, navWindow, item);

        // D-pad Right on the category selector moves to the plugin-list sibling under the same
        // parent. NavInitWindow then lets ImGui pick that list's first item.
        if (inInstaller && navWindow != null && item != 0 && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight) &&
            Utf8(navWindow->Name).Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
        {
            ImGuiWindow* scrolling = FindInstallerScrollingSibling(ctx, navWindow);
            if (scrolling != null)
            {
                ImGuiP.FocusWindow(scrolling);
                ImGuiP.NavInitWindow(scrolling, true);
                journal.Line($"[imgui] moved Right from Installer categories to plugin list 0x{scrolling->ID:x8}");
                return;
            }
            journal.Line("[imgui] Installer Right found no active ScrollingPlugins sibling");
        }
        // D-pad Left on a plugin-row entry goes the other way, back to the category selector. If
        // no sibling is active the press is journaled and left to ImGui.
        if (inInstaller && navWindow != null && item != 0 && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft) && IsInstallerRowEntry(ctx, navWindow, item))
        {
            ImGuiWindow* selector = FindInstallerSelectorSibling(ctx, navWindow);
            if (selector != null)
            {
                ImGuiP.FocusWindow(selector);
                ImGuiP.NavInitWindow(selector, true);
                journal.Line($"[imgui] moved Left from plugin list to Installer categories 0x{selector->ID:x8}");
                return;
            }
            journal.Line("[imgui] Installer Left found no active category selector sibling");
        }
        // Repeating presses are accepted here. Down or Right step forward through a row's verified
        // action controls and Up or Left step back; when no verified step applies, the row and
        // native handling below continue.
        if (inInstaller && navWindow != null && item != 0 && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0)
        {
            bool forward = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true) ||
                ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true);
            bool backward = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true) ||
                ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true);
            if ((forward || backward) && TryMoveInstallerAction(
                    ctx, navWindow, item, forward)) return;
        }

        // Inside the plugin list, Up and Down move by row position instead of ImGui's own
        // directional search.
        if (inInstaller && navWindow != null && item != 0 && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
            Utf8(navWindow->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
        {
            bool movingDown = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true);
            bool movingUp = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true);
            if ((movingDown || movingUp) && TryMoveInstallerRow(ctx, navWindow, item, movingDown))
                return;
        }

        // The Confirm face button on a row, or on whatever was last spoken as a row, activates
        // that row's verified button.
        if (inInstaller && (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
            ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown) &&
            TryActivateInstallerRow(ctx, navWindow, item))
            return;

        // Installer container windows are entered once through native activation so the gamepad
        // gets inside them. Later frames on the same item skip this because Add returns false.
        if (IsInstallerChild(ctx, installer.Handle, navWindow, item))
        {
            if ((cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
                enteredInstallerChildren.Add(item))
            {
                ImGuiP.ActivateItem(item);
                journal.Line($"[imgui] entering Plugin Installer child 0x{item:x8} through native activation");
                return;
            }
        }
        else if (!inInstaller && navWindow != installer.Handle)
        {
            // Clearing on leaving the Installer lets each container be entered again on the next
            // visit.
            enteredInstallerChildren.Clear();
        }

        // With no nav window everything is forgotten, so the next focused control is announced
        // with its window title.
        if (window == 0)
        {
            NoteForget("forget:no-nav-window", window, item);
            lastUnresolvedWindowId = 0;
            lastUnresolvedItemId = 0;
            Forget();
            return;
        }

        // With a window but no item, only the item is forgotten. The window title is not repeated
        // when focus lands again in the same identity window.
        if (item == 0)
        {
            NoteForget("forget:no-nav-item", window, item);
            lastUnresolvedWindowId = 0;
            lastUnresolvedItemId = 0;
            // The check uses the raw nav window against the last spoken one, so only the exact
            // Installer panel that was speaking is kept.
            if (inInstaller && window == lastNavWindowId)
            {
                // Keep the already-spoken Installer window while its nav id is momentarily cleared.
                return;
            }
            ForgetItemOnly(identityWindow);
            return;
        }

        string failureCode;
        ImGuiItem hit;
        // Resolution failure does not speak text; it journals, forgets the item and plays the cue.
        if (!registry.TryResolve(window, item, out hit, out failureCode))
        {
            // The note label records whether focus stayed in the remembered identity window or
            // moved to another one.
            NoteForget(identityWindow == lastWindowId
                ? "forget-item:unresolved-same-window"
                : "forget:other-window", window, item);
            // Same window, different field: keep the window so the next field inside it
            // is not announced as the first control of that window. Forget() is still
            // right for a genuinely different window.
            ForgetItemOnly(identityWindow);
            // Once per distinct failure, not per frame — an unnameable control would
            // otherwise journal sixty times a second for as long as it stays focused.
            if (failureCode != null && failureCode != lastFailure)
            {
                lastFailure = failureCode;
                if (failuresLogged < MaxFailuresLogged)
                {
                    failuresLogged++;
                    // When the capture can explain why it saw the control yet refused to name it,
                    // that reason replaces the bare failure code.
                    string detail = capture != null && capture.TryExplain(window, item, out string why)
                        ? $"saw the control and would not name it — {why}"
                        : failureCode;
                    journal.Line($"[imgui] cannot name the focused control: {detail}");
                    // The 250th line is followed by a single marker; from the 251st failure on,
                    // nothing is journaled.
                    if (failuresLogged == MaxFailuresLogged)
                    {
                        journal.Line($"[imgui] --- further naming failures not logged (reached {MaxFailuresLogged}) ---");
                    }
                }
            }
            // A once-per-control cue, so the player hears that the control could not be named.
            if (window != lastUnresolvedWindowId || item != lastUnresolvedItemId)
            {
                lastUnresolvedWindowId = window;
                lastUnresolvedItemId = item;
                sound.Request();
            }
            return;
        }

        // A successful resolve clears the failure memory, so the same control failing again later
        // is journaled and cued anew.
        lastUnresolvedWindowId = 0;
        lastUnresolvedItemId = 0;
        lastFailure = null;

        // Discord Bridge Setup's two text inputs: when a gamepad activation lands on one of
        // them without entering text input, queue a native activation that prefers input.
        if (navWindow != null &&
            string.Equals(Utf8(navWindow->Name), "Discord Bridge Setup", StringComparison.Ordinal) &&
            (hit.Label == "Enter your bot token" || hit.Label == "Enter your Username(e.g. mydiscorduser)") &&
            ImGuiP.GetID(new ImGuiWindowPtr(navWindow), hit.Label) == item &&
            (cfgFlags & ImGuiConfigFlags.NavEnableGamepad) != 0 &&
            ctx->NavInputSource == ImGuiInputSource.Gamepad &&
            ctx->NavActivateId == item &&
            ctx->NavActivatePressedId == item &&
            ctx->NavActivateInputId == 0 &&
            ctx->ActiveId != item &&
            ctx->NavNextActivateId == 0)
        {
            ctx->NavNextActivateId = item;
            ctx->NavNextActivateFlags = ImGuiActivateFlags.PreferInput;
            journal.Line($"[imgui] queued Discord text input activation for 0x{item:x8}");
        }

        // The spoken title comes from the Settings or Installer root when focus is in one of their
        // children, matching identityWindow.
        ImGuiWindow* titleWindow = inSettings ? settings.Handle : inInstaller ? installer.Handle : navWindow;
        string windowName = titleWindow == null ? string.Empty : VisibleLabel(Utf8(titleWindow->Name));
        bool windowChanged = identityWindow != lastWindowId;
        // A new window always counts as a new section as well, so the section is spoken with the
        // title.
        bool sectionChanged = windowChanged || !string.Equals(hit.Section, lastSection, StringComparison.Ordinal);

        // The window title is included only on a window change and only when the visible name is
        // not empty. Role and description obey the configuration switches.
        var announcement = new Announcement
        {
            WindowText = windowChanged && windowName.Length > 0 ? windowName : null,
            Label = hit.Label,
            Role = config.SpeakRoles ? hit.Role : null,
            Value = hit.Value,
            Description = config.SpeakDescriptions ? hit.Description : null,
        };
        // Position comes from the item itself, then from the registry only when PositionScope is
        // its default value, and is omitted entirely when the item suppresses it.
        announcement.Position = hit.SuppressPosition
            ? null
            : hit.Position ?? (config.PositionScope == default ? registry.PositionOf(window, item) : null);

        // When there is nothing to say, remembered state is left untouched, so the next speakable
        // item is still compared against the last one spoken.
        if (!announcement.HasAnything) return;

        string text = announcement.ComposeItem();
        // Stays silent only when identity window, raw nav window, item and composed text all
        // match. A value change on the same control alters the text and is spoken again.
        if (!windowChanged && window == lastNavWindowId && item == lastItemId && text == lastSpoken) return;

        // Remembered state is updated before speaking, so a throw in speech does not make the next
        // frame repeat this announcement.
        lastWindowId = identityWindow;
        lastNavWindowId = window;
        lastItemId = item;
        lastSpoken = text;
        lastSection = hit.Section;
        if (windowChanged) lastWindowName = windowName;

        sound.Request();
        journal.Line($"[imgui] window \"{windowName}\" (0x{window:x8}) item 0x{item:x8} -> {text}  [windowChanged={windowChanged} sectionChanged={sectionChanged}]");

        // Speech joins up to three parts with ". ". Example: title "A", a changed section "B" and
        // item text "C" give "A. B. C". The section is dropped when blank, unchanged or equal to
        // the label.
        var parts = new List<string>(3);
        if (announcement.WindowText != null) parts.Add(announcement.WindowText);
        if (sectionChanged && !string.IsNullOrWhiteSpace(hit.Section) &&
            !string.Equals(hit.Section, hit.Label, StringComparison.Ordinal))
        {
            parts.Add(hit.Section);
        }
        parts.Add(text);

        string spoken = string.Join(". ", parts);
        journal.Line("[imgui] spoke: " + spoken);
        speech.Say(spoken);

        // Hints are queued after the main announcement so they follow it. The category hint and
        // the row hint are each queued once per Installer opening, and the first-action hint once
        // per row.
        if (inInstaller && navWindow != null)
        {
            string navName = Utf8(navWindow->Name);
            if (!installerCategoryHintQueued && navName.Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
            {
                installerCategoryHintQueued = true;
                speech.SayQueued(AccessibilityText.InstallerCategoryHint);
            }
            else if (!installerRowHintQueued &&
                (navName.Contains("/plugin_child_", StringComparison.Ordinal) || IsInstallerRowEntry(ctx, navWindow, item)))
            {
                installerRowHintQueued = true;
                speech.SayQueued(AccessibilityText.InstallerRowHint);
            }

            if (capture != null &&
                capture.TryGetInstallerFirstActionLabel(window, item, ctx->FrameCount, out uint rowId, out string firstAction) &&
                !hintedInstallerRows.Contains(rowId))
            {
                hintedInstallerRows.Add(rowId);
                speech.SayQueued(AccessibilityText.InstallerActionHint(firstAction));
            }
        }
    }

    /// <summary>
    /// Walks parent links at most eight steps. A match at depth zero returns false, so only windows
    /// strictly below root count. Example: a grandchild matches at depth 2 and returns true, while
    /// a null root or a chain longer than eight returns false.
    /// </summary>
    private static unsafe bool IsDescendantOf(ImGuiWindow* window, ImGuiWindow* root)
    {
        if (root == null) return false;

        for (int depth = 0; window != null && depth < 8; depth++, window = window->ParentWindow)
        {
            if (window == root) return depth > 0;
        }
        return false;
    }

    /// <summary>
    /// Checks whether the focused item is the child ID of a child window directly under the focused
    /// window, and whether that child's leaf name marks it as one of the three Installer
    /// containers. The first window with that child ID and parent decides the answer.
    /// </summary>
    private static unsafe bool IsInstallerChild(ImGuiContext* context, ImGuiWindow* root, ImGuiWindow* parent, uint itemId)
    {
        if (context == null || root == null || parent == null || itemId == 0 ||
            (parent != root && !IsDescendantOf(parent, root)))
            return false;

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* child = context->Windows[i].Handle;
            if (child != null && child->ChildId == itemId && child->ParentWindow == parent)
            {
                string name = Utf8(child->Name);
                // The leaf is the text after the last slash; a name without one gives LastIndexOf
                // -1 and keeps the whole name.
                string leaf = name.Substring(name.LastIndexOf('/') + 1);
                return leaf.StartsWith("InstallerCategories_", StringComparison.Ordinal) ||
                    leaf.StartsWith("InstallerCategoriesSelector_", StringComparison.Ordinal) ||
                    leaf.StartsWith("ScrollingPlugins_", StringComparison.Ordinal);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first window in ImGui's window list that shares the selector's parent, was drawn
    /// this or the previous frame, and is a plugin list, or null when none is.
    /// </summary>
    private static unsafe ImGuiWindow* FindInstallerScrollingSibling(ImGuiContext* context, ImGuiWindow* selector)
    {
        if (selector->ParentWindow == null) return null;

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ParentWindow == selector->ParentWindow &&
                candidate->LastFrameActive >= context->FrameCount - 1 &&
                Utf8(candidate->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// The mirror of FindInstallerScrollingSibling: it finds the active category selector beside a
    /// plugin list.
    /// </summary>
    private static unsafe ImGuiWindow* FindInstallerSelectorSibling(ImGuiContext* context, ImGuiWindow* scrolling)
    {
        if (scrolling->ParentWindow == null) return null;

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ParentWindow == scrolling->ParentWindow &&
                candidate->LastFrameActive >= context->FrameCount - 1 &&
                Utf8(candidate->Name).Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// An item is a row entry when it is the child ID of a plugin_child window directly under this
    /// plugin list. It does not check whether that row was drawn recently.
    /// </summary>
    private static unsafe bool IsInstallerRowEntry(ImGuiContext* context, ImGuiWindow* scrolling, uint itemId)
    {
        if (scrolling == null || itemId == 0 ||
            !Utf8(scrolling->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
            return false;

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* child = context->Windows[i].Handle;
            if (child != null && child->ParentWindow == scrolling && child->ChildId == itemId &&
                Utf8(child->Name).Contains("/plugin_child_", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches by leaf prefix and by a parent that is a plugin list; callers add their own activity
    /// and ID checks.
    /// </summary>
    private static unsafe bool IsPluginRowChild(ImGuiWindow* window)
    {
        string name = Utf8(window->Name);
        string leaf = name.Substring(name.LastIndexOf('/') + 1);
        return leaf.StartsWith("plugin_child_", StringComparison.Ordinal) &&
            window->ParentWindow != null &&
            Utf8(window->ParentWindow->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds the active row owning the focused entry, then the nearest active row strictly below or
    /// above it by Pos.Y. Example: with rows at y 100, 180 and 260 and focus on 180, Down picks 260
    /// and Up picks 100. Down from 260 finds nothing and returns false, which leaves the press to
    /// ImGui.
    /// </summary>
    private unsafe bool TryMoveInstallerRow(ImGuiContext* context, ImGuiWindow* scrolling, uint itemId, bool down)
    {
        if (!IsInstallerRowEntry(context, scrolling, itemId)) return false;

        ImGuiWindow* currentRow = null;
        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ParentWindow == scrolling && candidate->ChildId == itemId &&
                candidate->LastFrameActive >= context->FrameCount - 1 && IsPluginRowChild(candidate))
            {
                currentRow = candidate;
                break;
            }
        }
        if (currentRow == null) return false;

        ImGuiWindow* target = null;
        float targetY = down ? float.PositiveInfinity : float.NegativeInfinity;
        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* row = context->Windows[i].Handle;
            if (row != null && row->ParentWindow == scrolling &&
                row->LastFrameActive >= context->FrameCount - 1 && IsPluginRowChild(row))
            {
                float y = row->Pos.Y;
                if ((down && y > currentRow->Pos.Y && y < targetY) ||
                    (!down && y < currentRow->Pos.Y && y > targetY))
                {
                    target = row;
                    targetY = y;
                }
            }
        }
        if (target == null) return false;

        // Cancelling ImGui's own move request first stops this frame's native D-pad move from
        // overriding the row jump. The nav rect is given relative to the list's CursorStartPos, as
        // SetNavID expects.
        ImGuiP.NavMoveRequestCancel();
        ImGuiP.FocusWindow(scrolling);
        var rect = new ImRect(target->Pos, target->Pos + target->Size);
        var relative = new ImRect(rect.Min - scrolling->DC.CursorStartPos, rect.Max - scrolling->DC.CursorStartPos);
        ImGuiP.SetNavID(target->ChildId, ImGuiNavLayer.Main, 0, relative);
        ImGuiP.ScrollToRect(scrolling, rect, ImGuiScrollFlags.None);
        journal.Line($"[imgui] moved {(down ? "Down" : "Up")} to plugin row 0x{target->ChildId:x8} at y={targetY:F1}");
        return true;
    }

    /// <summary>
    /// Tries two capture steps. A clipped step means the next control exists but is offscreen: the
    /// list is scrolled toward it and it is parked as pending for up to six frames. A verified step
    /// focuses the target directly. If neither applies, a failure is journaled only when the
    /// capture saw action submissions and the description changed.
    /// </summary>
    private unsafe bool TryMoveInstallerAction(ImGuiContext* context, ImGuiWindow* focusedWindow, uint focusedItem, bool forward)
    {
        if (capture == null) return false;

        if (capture.TryGetInstallerClippedActionStep(focusedWindow->ID, focusedItem, forward, context->FrameCount,
                out uint clippedWindow, out uint clippedItem, out CaptureRect clippedRect))
        {
            for (int i = 0; i < context->Windows.Size; i++)
            {
                ImGuiWindow* candidate = context->Windows[i].Handle;
                if (candidate != null && candidate->ID == clippedWindow &&
                    candidate->LastFrameActive >= context->FrameCount - 1)
                {
                    ImGuiP.NavMoveRequestCancel();
                    ImGuiP.ScrollToRect(candidate,
                        new ImRect(new Vector2(clippedRect.MinX, clippedRect.MinY), new Vector2(clippedRect.MaxX, clippedRect.MaxY)),
                        ImGuiScrollFlags.None);
                    pendingInstallerActionWindow = clippedWindow;
                    pendingInstallerActionItem = clippedItem;
                    pendingInstallerActionThroughFrame = context->FrameCount + 6;
                    pendingInstallerActionAdvances = 0;
                    // Clearing any pending row restoration keeps it from pulling focus back while
                    // the clipped target scrolls into view.
                    pendingInstallerScrolling = 0;
                    journal.Line($"[imgui] scrolled clipped Installer control 0x{clippedWindow:x8}/0x{clippedItem:x8} into view");
                    return true;
                }
            }
        }

        if (!capture.TryGetInstallerActionStep(focusedWindow->ID, focusedItem, forward, context->FrameCount,
                out uint targetWindow, out uint targetItem, out CaptureRect targetRect))
        {
            if (capture.HasInstallerActionSubmissions(focusedWindow->ID, focusedItem, context->FrameCount))
            {
                string failure = $"0x{focusedWindow->ID:x8}/0x{focusedItem:x8}, " +
                    capture.DescribeInstallerActionState(focusedWindow->ID, focusedItem, context->FrameCount);
                if (failure != lastInstallerActionFailure)
                {
                    lastInstallerActionFailure = failure;
                    journal.Line("[imgui] Installer action move unavailable: " + failure);
                }
            }
            return false;
        }

        lastInstallerActionFailure = null;
        // The target window must still exist and have been drawn this or the previous frame before
        // focus is moved there.
        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ID == targetWindow &&
                candidate->LastFrameActive >= context->FrameCount - 1)
            {
                var rect = new ImRect(new Vector2(targetRect.MinX, targetRect.MinY), new Vector2(targetRect.MaxX, targetRect.MaxY));
                var relative = new ImRect(rect.Min - candidate->DC.CursorStartPos, rect.Max - candidate->DC.CursorStartPos);
                ImGuiP.NavMoveRequestCancel();
                ImGuiP.FocusWindow(candidate);
                ImGuiP.SetNavID(targetItem, ImGuiNavLayer.Main, 0, relative);
                ImGuiP.ScrollToRect(candidate, rect, ImGuiScrollFlags.None);
                journal.Line($"[imgui] moved to verified Installer control 0x{targetWindow:x8}/0x{targetItem:x8}");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Follows up a parked offscreen target. Leaving the Installer subtree, turning gamepad
    /// navigation off, or any D-pad, Confirm or Cancel press abandons it. Otherwise it waits until
    /// the capture reports the control visible and then focuses it. A control that stays invisible
    /// past its deadline, or whose submission finished without becoming visible, hands over to the
    /// next submitted control.
    /// </summary>
    private unsafe bool TryFocusPendingInstallerAction(ImGuiContext* context, ImGuiWindow* installer, ImGuiWindow* focusedWindow, ImGuiConfigFlags flags)
    {
        if (pendingInstallerActionItem == 0) return false;

        // IsDescendantOf excludes the root, so focus resting on the Installer window itself also
        // abandons the pending target.
        if (!IsDescendantOf(focusedWindow, installer) ||
            (flags & ImGuiConfigFlags.NavEnableGamepad) == 0 ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight))
        {
            pendingInstallerActionItem = 0;
            return false;
        }

        if (capture == null) return false;

        if (!capture.TryGetInstallerVisibleAction(pendingInstallerActionWindow, pendingInstallerActionItem,
                context->FrameCount, out CaptureRect visible))
        {
            bool expired = context->FrameCount > pendingInstallerActionThroughFrame;
            bool submitted = capture.TryGetInstallerSubmittedAction(pendingInstallerActionWindow, pendingInstallerActionItem,
                context->FrameCount, out bool finished);
            // The code keeps waiting while the deadline has not passed and the submission is
            // either unseen or unfinished.
            if (!expired && (!submitted || !finished)) return false;

            uint previous = pendingInstallerActionItem;
            // Up to twelve advances are made. Each one moves to the following submission, gives it
            // six more frames and scrolls toward it when it is offscreen.
            if (pendingInstallerActionAdvances < 12 &&
                capture.TryGetInstallerFollowingSubmission(pendingInstallerActionWindow, previous, context->FrameCount,
                    out uint nextWindow, out uint nextItem, out CaptureRect nextRect, out bool nextVisible))
            {
                pendingInstallerActionWindow = nextWindow;
                pendingInstallerActionItem = nextItem;
                pendingInstallerActionThroughFrame = context->FrameCount + 6;
                pendingInstallerActionAdvances++;
                if (!nextVisible)
                {
                    for (int i = 0; i < context->Windows.Size; i++)
                    {
                        ImGuiWindow* candidate = context->Windows[i].Handle;
                        if (candidate != null && candidate->ID == nextWindow &&
                            candidate->LastFrameActive >= context->FrameCount - 1)
                        {
                            ImGuiP.ScrollToRect(candidate,
                                new ImRect(new Vector2(nextRect.MinX, nextRect.MinY), new Vector2(nextRect.MaxX, nextRect.MaxY)),
                                ImGuiScrollFlags.None);
                            break;
                        }
                    }
                }
                journal.Line($"[imgui] Installer control 0x{previous:x8} had no verified visible label; checking 0x{nextItem:x8}");
                return true;
            }

            // The count adds one for the first parked control. Example: after three advances it
            // reports four submissions.
            journal.Line($"[imgui] clipped Installer action search stopped after {pendingInstallerActionAdvances + 1} submission(s); " +
                "no further verified control appeared");
            pendingInstallerActionItem = 0;
            return false;
        }

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ID == pendingInstallerActionWindow &&
                candidate->LastFrameActive >= context->FrameCount - 1)
            {
                var rect = new ImRect(new Vector2(visible.MinX, visible.MinY), new Vector2(visible.MaxX, visible.MaxY));
                var relative = new ImRect(rect.Min - candidate->DC.CursorStartPos, rect.Max - candidate->DC.CursorStartPos);
                ImGuiP.FocusWindow(candidate);
                ImGuiP.SetNavID(pendingInstallerActionItem, ImGuiNavLayer.Main, 0, relative);
                ImGuiP.ScrollToRect(candidate, rect, ImGuiScrollFlags.None);
                journal.Line($"[imgui] focused newly visible Installer control 0x{pendingInstallerActionWindow:x8}/0x{pendingInstallerActionItem:x8}");
                pendingInstallerActionItem = 0;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Uses the focused row entry, or else the last spoken window and item when they still form an
    /// active row entry, which covers focus having drifted off the row. It needs a capture-verified
    /// row button with a usable rect, then focuses the row window, puts nav on that button and
    /// activates it.
    /// </summary>
    private unsafe bool TryActivateInstallerRow(ImGuiContext* context, ImGuiWindow* focusedWindow, uint focusedItem)
    {
        ImGuiWindow* scrolling = null;
        uint entry = 0;
        if (IsInstallerRowEntry(context, focusedWindow, focusedItem))
        {
            scrolling = focusedWindow;
            entry = focusedItem;
        }
        else
        {
            for (int i = 0; i < context->Windows.Size; i++)
            {
                ImGuiWindow* candidate = context->Windows[i].Handle;
                if (candidate != null && candidate->ID == lastNavWindowId &&
                    candidate->LastFrameActive >= context->FrameCount - 1 &&
                    IsInstallerRowEntry(context, candidate, lastItemId))
                {
                    scrolling = candidate;
                    entry = lastItemId;
                    break;
                }
            }
        }

        if (scrolling == null || capture == null ||
            !capture.TryGetInstallerRowButton(scrolling->ID, entry, context->FrameCount,
                out uint rowWindow, out uint button, out CaptureRect buttonRect) ||
            !buttonRect.IsUsable)
        {
            journal.Line("[imgui] Installer Confirm has no verified row button; " +
                $"focused 0x{(focusedWindow == null ? 0u : focusedWindow->ID):x8}/0x{focusedItem:x8}, " +
                $"remembered 0x{lastNavWindowId:x8}/0x{lastItemId:x8}");
            return false;
        }

        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* row = context->Windows[i].Handle;
            if (row != null && row->ID == rowWindow && row->ParentWindow == scrolling && row->ChildId == entry &&
                row->LastFrameActive >= context->FrameCount - 1 && IsPluginRowChild(row))
            {
                // Scrolls the list to the whole row before focusing inside it, and journals
                // ImGui's nav state at that moment for diagnosis.
                ImGuiP.ScrollToRect(scrolling, new ImRect(row->Pos, row->Pos + row->Size), ImGuiScrollFlags.None);
                journal.Line("[imgui] Installer Confirm native state: " +
                    $"NavActivateId=0x{context->NavActivateId:x8}, " +
                    $"row ChildId=0x{entry:x8}, last active frame {row->LastFrameActive}, " +
                    $"nav layers {row->DC.NavLayersActiveMask}, scroll {row->DC.NavHasScroll}, " +
                    $"row y={row->Pos.Y:F1}, list scroll y={scrolling->Scroll.Y:F1}");
                ImGuiP.FocusWindow(row);
                var relative = new ImRect(
                    new Vector2(buttonRect.MinX, buttonRect.MinY) - row->DC.CursorStartPos,
                    new Vector2(buttonRect.MaxX, buttonRect.MaxY) - row->DC.CursorStartPos);
                ImGuiP.SetNavID(button, ImGuiNavLayer.Main, 0, relative);
                ImGuiP.ActivateItem(button);
                // Parks the row for five frames so TryRestoreInstallerRowAfterExpansion can pull
                // focus back to it if activating the button moves native focus elsewhere.
                pendingInstallerScrolling = scrolling->ID;
                pendingInstallerEntry = entry;
                pendingInstallerThroughFrame = context->FrameCount + 5;
                journal.Line($"[imgui] Installer Confirm targeted verified row button 0x{button:x8} in 0x{rowWindow:x8}");
                return true;
            }
        }

        journal.Line($"[imgui] Installer Confirm row window 0x{rowWindow:x8} is no longer active");
        return false;
    }

    /// <summary>
    /// Within five frames of a Confirm, and only once the capture shows an action step forward from
    /// the row, this puts focus back on the row entry if native focus wandered elsewhere in the
    /// Installer. The pending state is dropped on expiry, when the row is gone, when focus moved to
    /// another row or action, on any D-pad or face press, or when focus left the Installer.
    /// </summary>
    private unsafe bool TryRestoreInstallerRowAfterExpansion(ImGuiContext* context, ImGuiWindow* installer, ImGuiWindow* focusedWindow, uint focusedItem, ImGuiConfigFlags flags)
    {
        if (pendingInstallerScrolling == 0 || installer == null || context->FrameCount > pendingInstallerThroughFrame)
        {
            pendingInstallerScrolling = 0;
            return false;
        }

        if (capture == null ||
            !capture.TryGetInstallerActionStep(pendingInstallerScrolling, pendingInstallerEntry, true, context->FrameCount,
                out _, out _, out _))
            return false;

        ImGuiWindow* scrolling = null;
        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ID == pendingInstallerScrolling &&
                candidate->LastFrameActive >= context->FrameCount - 1 && IsDescendantOf(candidate, installer))
            {
                scrolling = candidate;
                break;
            }
        }
        if (scrolling == null || !IsInstallerRowEntry(context, scrolling, pendingInstallerEntry))
        {
            pendingInstallerScrolling = 0;
            return false;
        }

        // Focus already on the row entry, or inside that row's own window, needs no restoring; the
        // pending state is kept until the deadline.
        if ((focusedWindow == scrolling && focusedItem == pendingInstallerEntry) ||
            (focusedWindow != null && focusedWindow->ParentWindow == scrolling && focusedWindow->ChildId == pendingInstallerEntry))
            return false;

        if (focusedWindow == scrolling && focusedItem != 0)
        {
            if (IsInstallerRowEntry(context, scrolling, focusedItem) ||
                capture.TryGetInstallerActionStep(scrolling->ID, focusedItem, false, context->FrameCount,
                    out _, out _, out _))
            {
                pendingInstallerScrolling = 0;
                return false;
            }
        }

        if ((flags & ImGuiConfigFlags.NavEnableGamepad) == 0 ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown) ||
            ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight) ||
            (focusedWindow != installer && !IsDescendantOf(focusedWindow, installer)))
        {
            pendingInstallerScrolling = 0;
            return false;
        }

        ImGuiWindow* row = null;
        for (int i = 0; i < context->Windows.Size; i++)
        {
            ImGuiWindow* candidate = context->Windows[i].Handle;
            if (candidate != null && candidate->ParentWindow == scrolling && candidate->ChildId == pendingInstallerEntry &&
                candidate->LastFrameActive >= context->FrameCount - 1)
            {
                row = candidate;
                break;
            }
        }
        if (row == null) return false;

        // The row rect is converted to the list's content-relative space for SetNavID and kept
        // absolute for ScrollToRect.
        var rect = new ImRect(row->Pos, row->Pos + row->Size);
        var relative = new ImRect(rect.Min - scrolling->DC.CursorStartPos, rect.Max - scrolling->DC.CursorStartPos);
        ImGuiP.NavMoveRequestCancel();
        ImGuiP.FocusWindow(scrolling);
        ImGuiP.SetNavID(pendingInstallerEntry, ImGuiNavLayer.Main, 0, relative);
        ImGuiP.ScrollToRect(scrolling, rect, ImGuiScrollFlags.None);
        journal.Line($"[imgui] restored expanded Installer row 0x{pendingInstallerEntry:x8} " +
            "after native focus left its actions");
        pendingInstallerScrolling = 0;
        return true;
    }

    /// <summary>
    /// Iterates over a copy so IDs can be removed during the loop. An ID is kept while focus is on
    /// that child window, anywhere below it, or on its parent with that child's item focused.
    /// </summary>
    private unsafe void PruneInstallerEntries(ImGuiContext* context, ImGuiWindow* focusedWindow, uint focusedItem)
    {
        foreach (uint childId in enteredInstallerChildren.ToArray())
        {
            bool stillFocused = false;
            for (int i = 0; i < context->Windows.Size; i++)
            {
                ImGuiWindow* child = context->Windows[i].Handle;
                if (child != null && child->ChildId == childId)
                {
                    stillFocused = focusedWindow == child || IsDescendantOf(focusedWindow, child) ||
                        (focusedWindow == child->ParentWindow && focusedItem == childId);
                    if (stillFocused) break;
                }
            }

            if (!stillFocused) enteredInstallerChildren.Remove(childId);
        }
    }

    /// <summary>
    /// Skips a note identical to the previous one. The remembered window is part of the text, so
    /// the same action logs again once that state changes.
    /// </summary>
    private void NoteForget(string action, uint windowId, uint itemId)
    {
        string note = $"[imgui] {action}: window 0x{windowId:x8}, item 0x{itemId:x8}, " +
            $"remembered window 0x{lastWindowId:x8}";
        if (note == lastResetNote) return;
        lastResetNote = note;

        try
        {
            journal.Line(note);
        }
        catch
        {
            // Journal write failed; nothing useful to do here.
        }
    }

    /// <summary>
    /// Keeps the window identity only when it is nonzero and matches the remembered one; any other
    /// window gets a full Forget so its title is spoken.
    /// </summary>
    private void ForgetItemOnly(uint windowId)
    {
        if (windowId == 0 || windowId != lastWindowId)
        {
            Forget();
            return;
        }

        lastItemId = 0;
        lastSpoken = string.Empty;
        lastSection = null;
    }

    /// <summary>
    /// Leaves lastWindowName for Status, and leaves the unresolved-control pair, which callers
    /// manage themselves.
    /// </summary>
    private void Forget()
    {
        lastWindowId = 0;
        lastNavWindowId = 0;
        lastItemId = 0;
        lastSpoken = string.Empty;
        lastSection = null;
    }

    /// <summary>
    /// Reads ImGui's IO flags at the moment of the call instead of the value Sample saved, so it
    /// works even when the reader is disabled.
    /// </summary>
    internal static bool GamepadNavigationOn =>
        (ImGui.GetIO().ConfigFlags & ImGuiConfigFlags.NavEnableGamepad) != 0;

    internal static string VisibleLabel(string label) => ImGuiCaptureArbiter.VisibleLabel(label);

    /// <summary>
    /// A null pointer or a null marshalling result both become an empty string, so callers can run
    /// Contains and Substring on the result without checks.
    /// </summary>
    private static unsafe string Utf8(byte* p)
    {
        if (p == null) return string.Empty;
        return Marshal.PtrToStringUTF8((nint)p) ?? string.Empty;
    }

    /// <summary>
    /// Example before anything has been spoken: "plugin-window reading active; last window (none
    /// yet); 0 control(s) seen in the last frame". The ambiguity clause appears only when the
    /// registry has abandoned at least one ID.
    /// </summary>
    public string Status()
    {
        if (Disabled) return "plugin-window reading disabled after repeated errors";

        string lastWindow = lastWindowName.Length > 0 ? lastWindowName : "(none yet)";
        string ambiguous = registry.AmbiguousSeen > 0
            ? $"; {registry.AmbiguousSeen} id(s) abandoned as ambiguous"
            : string.Empty;
        return $"plugin-window reading active; last window {lastWindow}; {registry.LastFrameCount} control(s) seen in the last frame{ambiguous}";
    }
}
