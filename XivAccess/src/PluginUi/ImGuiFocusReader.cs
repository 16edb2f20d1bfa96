/*
 * Samples ImGui's navigation state once per frame from the draw pass, resolves the focused window
 * and item through the registry, and speaks a composed announcement, adding the window name and
 * section only when they change. Before any reading, Sample steers gamepad navigation in the
 * Settings and Plugin Installer windows: it enters their scrolling children by native activation,
 * crosses between the category selector and the plugin list, and steps rows and row actions.
 * Multi-frame Installer moves are kept in pending fields that later frames either finish or drop.
 * The last-announced fields suppress repeats, Forget and ForgetItemOnly clear them, and five
 * consecutive sampling errors disable reading for good.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using XivAccess.Ui;

namespace XivAccess.PluginUi;

/// <summary>
/// Reads the focused control of ImGui windows the game never focused, such
/// as the Settings and Plugin Installer windows, and steers controller
/// navigation through those two windows.
/// </summary>
internal sealed class ImGuiFocusReader
{
    /// <summary>
    /// Collaborators come from the constructor and are never null-checked here, so each must be
    /// supplied. The capture is the only optional helper, and it is set later through UseCapture.
    /// </summary>
    private readonly Journal journal;
    private readonly ScreenReader speech;
    private readonly ImGuiItemRegistry registry;
    private readonly Configuration config;
    private readonly CursorSound sound;

    /// <summary>
    /// Id of the window the last spoken item counted as belonging to. This is the Settings or
    /// Installer root when focus sat inside one of them, and the nav window otherwise. Comparing it
    /// with this frame's resume window decides whether the window name is spoken again.
    /// </summary>
    private uint lastWindowId;
    /// <summary>
    /// Nav item of the last announcement. Besides suppressing repeats, TryActivateInstallerRow
    /// falls back to it when the focused item is not a plugin row.
    /// </summary>
    private uint lastItemId;
    /// <summary>
    /// The actual nav window of the last announcement, which may be a child. lastWindowId can
    /// instead hold a root, so the two can differ.
    /// </summary>
    private uint lastNavWindowId;
    /// <summary>
    /// Window and item pair that last failed to resolve. The cursor sound is requested only when
    /// this pair changes, so a control that stays unnamed does not click on every frame.
    /// </summary>
    private uint lastUnresolvedWindowId;
    private uint lastUnresolvedItemId;
    /// <summary>
    /// Composed text of the last announcement. An empty string never equals a composed
    /// announcement, so clearing it forces the next one to be spoken.
    /// </summary>
    private string lastSpoken = string.Empty;
    /// <summary>
    /// Section of the last announcement. Null means none was spoken, so any section on the next
    /// item differs from it.
    /// </summary>
    private string lastSection;
    /// <summary>
    /// Used only by Status. It is updated on a window change and is not cleared by Forget.
    /// </summary>
    private string lastWindowName = string.Empty;
    /// <summary>
    /// Reset after every successful Sample, so only unbroken runs of errors count toward
    /// MaxConsecutiveErrors.
    /// </summary>
    private int consecutiveErrors;
    private const int MaxConsecutiveErrors = 5;
    /// <summary>
    /// Set once and never reset, so the navigation-off line is logged at most once per lifetime of
    /// this reader.
    /// </summary>
    private bool navWarned;
    /// <summary>
    /// Last naming failure text that was logged. It stops the same failure from being logged on
    /// every frame and is cleared as soon as an item resolves.
    /// </summary>
    private string lastFailure;
    private ImGuiCapture capture;
    /// <summary>
    /// Count of logged naming failures, capped at MaxFailuresLogged. It is never reset.
    /// </summary>
    private int failuresLogged;
    private bool gamepadPrompted;
    /// <summary>
    /// Item ids of Installer child windows already entered by native activation. An id stays here
    /// while focus is inside that child, so the child is not re-activated every frame.
    /// PruneInstallerEntries drops an id once focus leaves the child, and the set is cleared when
    /// focus leaves the Installer.
    /// </summary>
    private readonly HashSet<uint> enteredInstallerChildren = new();
    /// <summary>
    /// Plugin rows whose first-action hint has been queued, so each row gets it once. Cleared
    /// whenever the Installer was not drawn on the previous frame.
    /// </summary>
    private readonly HashSet<uint> hintedInstallerRows = new();
    /// <summary>
    /// Settings scrolling-child item last entered by activation. Focus resting on that same entry
    /// is not activated again.
    /// </summary>
    private uint enteredSettingsPanel;
    /// <summary>
    /// Last Settings parent item that focus rested on, other than a scrolling-child entry, along
    /// with its nav rect. Pressing Up on the first control of a child panel returns here.
    /// </summary>
    private uint settingsReturnItem;
    private ImRect settingsReturnRect;
    private bool installerCategoryHintQueued;
    private bool installerRowHintQueued;
    /// <summary>
    /// After Confirm activates a row button, these name the plugin list and row entry to restore
    /// focus to. They hold until the deadline frame, five frames on. Zero in
    /// pendingInstallerScrolling means nothing is pending.
    /// </summary>
    private uint pendingInstallerScrolling;
    private uint pendingInstallerEntry;
    private int pendingInstallerThroughFrame;
    /// <summary>
    /// A clipped Installer action being scrolled into view and focused on a later frame. Zero item
    /// means none is pending. The through-frame is the deadline frame (current frame plus six), and
    /// the advance count caps how many following submissions are tried.
    /// </summary>
    private uint pendingInstallerActionWindow;
    private uint pendingInstallerActionItem;
    private int pendingInstallerActionThroughFrame;
    private int pendingInstallerActionAdvances;
    private const int MaxFailuresLogged = 250;
    /// <summary>
    /// Last forget note written, so an unchanged forget is logged once rather than once per frame.
    /// </summary>
    private string lastResetNote;
    /// <summary>
    /// Last logged reason an Installer action move was unavailable, so the same state is logged
    /// once. Cleared when a move succeeds.
    /// </summary>
    private string lastInstallerActionFailure;
    /// <summary>
    /// Stored as an int so it can be written and read with Volatile, which has no bool overload.
    /// </summary>
    private int gamepadNavOn;

    public ImGuiFocusReader(Journal journal, ScreenReader speech, ImGuiItemRegistry registry, Configuration config, CursorSound sound)
    {
        this.journal = journal;
        this.speech = speech;
        this.registry = registry;
        this.config = config;
        this.sound = sound;
    }

    /// <summary>
    /// Set after repeated errors while sampling. Game menus still read.
    /// </summary>
    public bool Disabled { get; private set; }

    /// <summary>
    /// Capture is optional. While it is null, Installer action steps, row buttons and failure
    /// explanations are all unavailable and their moves return false.
    /// </summary>
    public void UseCapture(ImGuiCapture value) => capture = value;

    /// <summary>
    /// The focused window on the current frame whenever ImGui has one,
    /// regardless of which window it is. Zero when navigation has nothing
    /// focused.
    /// </summary>
    public uint CurrentNavWindow { get; private set; }

    /// <summary>
    /// Whether ImGui's gamepad navigation flag was on at the last sampled
    /// frame. Without it a controller is ignored in plugin windows.
    /// </summary>
    public bool GamepadNavOn => Volatile.Read(ref gamepadNavOn) != 0;

    /// <summary>
    /// Whether <see cref="GamepadNavOn"/> means anything: false once reading is
    /// disabled, at which point the flag is no longer sampled.
    /// </summary>
    public bool GamepadNavKnown => !Disabled;

    /// <summary>
    /// Tells the user, once per opened window, that gamepad navigation is off.
    /// </summary>
    public void PromptIfGamepadOff(bool windowOpen)
    {
        // Any state where no prompt applies clears the flag. For example, window open with
        // navigation off prompts once; turning navigation on re-arms it; turning it off again with
        // the window still open prompts again.
        if (Disabled || !windowOpen || GamepadNavOn)
        {
            gamepadPrompted = false;
            return;
        }
        if (gamepadPrompted) return;
        gamepadPrompted = true;

        journal.Debug("[imgui] window open with gamepad navigation off — prompted for L1 plus L3");
        speech.Say("Press L1 plus L3 to control this window with your controller.");
    }

    /// <summary>
    /// Runs once per frame. Must not throw: a throw here would propagate into
    /// ImGui's own draw pass.
    /// </summary>
    public void OnDraw()
    {
        // Nothing in this class sets Disabled back to false, so once tripped every later frame
        // returns here at once.
        if (Disabled)
        {
            return;
        }

        try
        {
            // A success between failures resets the count. For example, four errors, one good
            // frame and four more errors never reach the limit.
            Sample();
            consecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            consecutiveErrors++;
            // Logging sits in its own try so a failing journal cannot escape into ImGui's draw
            // pass; the counter was already raised.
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
                // Journal must never be the thing that takes the plugin down.
            }

            // The fifth consecutive failure stops the registry and announces the shutdown once,
            // since Disabled then short-circuits OnDraw.
            if (consecutiveErrors >= MaxConsecutiveErrors)
            {
                Disabled = true;
                registry.Stop();
                speech.SayImportant("Xiv Access has stopped reading plugin windows after repeated errors. Game menus still read.");
            }
        }
    }

    /// <summary>
    /// Order matters here: pending Installer work is finished first, then Settings and Installer
    /// steering, and only then the focused item is resolved and spoken. Any steering step that
    /// moves focus returns early, and the new focus is read on a later frame.
    /// </summary>
    private unsafe void Sample()
    {
        // With no ImGui context there is nothing to sample, and no remembered state is touched.
        ImGuiContextPtr context = ImGui.GetCurrentContext();
        if ((nint)context.Handle == 0)
        {
            return;
        }

        // Hands the registry this frame's count before any TryResolve or PositionOf call below.
        registry.EnsureFrame(context.Handle->FrameCount);

        ImGuiConfigFlags flags = context.Handle->IO.ConfigFlags;
        // Either navigation flag: with both off nothing can be focused.
        bool enabled = (flags & (ImGuiConfigFlags.NavEnableKeyboard | ImGuiConfigFlags.NavEnableGamepad)) != 0;
        // Written on every sampled frame, so GamepadNavOn reflects the last frame that got this
        // far.
        Volatile.Write(ref gamepadNavOn, (flags & ImGuiConfigFlags.NavEnableGamepad) != 0 ? 1 : 0);

        // Sampling continues even with navigation off; nav then has nothing focused and the forget
        // paths below run.
        if (!enabled && !navWarned)
        {
            navWarned = true;
            journal.Line($"[imgui] navigation is off (ConfigFlags 0x{(int)flags:x}); nothing can be focused, so nothing will be read");
        }

        ImGuiWindow* nav = context.Handle->NavWindow;
        CurrentNavWindow = (nint)nav != 0 ? nav->ID : 0u;

        uint windowId = CurrentNavWindow;
        uint itemId = context.Handle->NavId;

        // Names starting with ### give ids that depend only on the text after the marker, so the
        // windows are found whatever title they show. Either handle may be null when the window
        // was never created.
        ImGuiWindowPtr settings = ImGuiP.FindWindowByName("###XlSettings2"u8);
        ImGuiWindowPtr installer = ImGuiP.FindWindowByName("###XlPluginInstaller"u8);
        // The Installer was neither drawn this frame nor last frame, so it counts as closed. Hints
        // and pending moves are reset so that reopening it starts fresh and hints are spoken
        // again.
        if ((nint)installer.Handle == 0 || installer.Handle->LastFrameActive < context.Handle->FrameCount - 1)
        {
            installerCategoryHintQueued = false;
            installerRowHintQueued = false;
            hintedInstallerRows.Clear();
            pendingInstallerScrolling = 0;
            pendingInstallerActionItem = 0;
        }
        // A pending clipped action, once focused or advanced, ends this frame's sampling. The move
        // is read when focus settles.
        if (TryFocusPendingInstallerAction(context.Handle, installer.Handle, nav, flags))
        {
            return;
        }
        if (TryRestoreInstallerRowAfterExpansion(
            context.Handle, installer.Handle, nav, itemId, flags))
        {
            return;
        }
        // Settings counts only its direct children, while the Installer accepts any descendant, up
        // to the depth limit in IsDescendantOf.
        bool inSettings = (nint)nav != 0
            && (nint)settings.Handle != 0
            && (nint)nav->ParentWindow == (nint)settings.Handle;
        bool inInstaller = IsDescendantOf(nav, installer.Handle);
        // For example, focus in an Installer plugin list gives the Installer root id here, so
        // moving between its children does not count as a window change.
        uint resumeWindow = inSettings ? settings.ID : inInstaller ? installer.ID : windowId;
        // Focus is on the Settings window itself, and the capture reports the focused item as the
        // entry of a scrolling child.
        bool firstSettingsControl = (nint)nav == (nint)settings.Handle
            && ImGuiCapture.IsSettingsScrollingChild(context.Handle, windowId, itemId);
        // Remember the Settings item to come back to, but not a panel entry, which is activated
        // below instead.
        if ((nint)nav == (nint)settings.Handle && itemId != 0 && !firstSettingsControl)
        {
            settingsReturnItem = itemId;
            settingsReturnRect = nav->NavRectRel_0;
        }
        else if ((nint)nav != (nint)settings.Handle && !inSettings)
        {
            settingsReturnItem = 0;
        }
        // Up on the first control of a Settings panel goes back to the remembered parent item,
        // with gamepad navigation on. The rect stored with it lets SetNavID place the nav
        // rectangle where that item was.
        if (inSettings && settingsReturnItem != 0
            && (capture?.IsFirstSettingsItem(windowId, itemId) ?? false)
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp))
        {
            ImGuiP.FocusWindow(settings);
            ImGuiP.SetNavID(settingsReturnItem, 0, 0, settingsReturnRect);
            journal.Debug($"[imgui] returned from first Settings control to parent item 0x{settingsReturnItem:x8} on Up");
            return;
        }
        // The first time focus lands on a panel entry it is activated, which moves focus into the
        // panel. Recording the id stops this from repeating while focus rests there.
        if (firstSettingsControl && enteredSettingsPanel != itemId
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0)
        {
            enteredSettingsPanel = itemId;
            ImGuiP.ActivateItem(itemId);
            journal.Debug($"[imgui] entering Settings scrolling child 0x{itemId:x8} through native activation");
            return;
        }
        // Leaving both the panel entry and the Settings children re-arms activation for the next
        // visit.
        if (!firstSettingsControl && !inSettings)
        {
            enteredSettingsPanel = 0;
        }

        // Runs on each frame that focus is in or on the Installer, before the entry check below
        // relies on the set.
        if (inInstaller || (nint)nav == (nint)installer.Handle)
        {
            PruneInstallerEntries(context.Handle, nav, itemId);
        }
        // Right in the category selector jumps to the plugin list sibling under the same parent.
        // When no sibling is found, a line is logged and the Right press falls through to the
        // action stepping below.
        if (inInstaller && (nint)nav != 0 && itemId != 0
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight)
            && Utf8(nav->Name).Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
        {
            ImGuiWindow* target = FindInstallerScrollingSibling(context.Handle, nav);
            if ((nint)target != 0)
            {
                ImGuiP.FocusWindow(new ImGuiWindowPtr(target));
                // The forced init asks ImGui to pick an initial item inside the target, since the
                // list has no focused item of its own yet.
                ImGuiP.NavInitWindow(new ImGuiWindowPtr(target), true);
                journal.Debug($"[imgui] moved Right from Installer categories to plugin list 0x{target->ID:x8}");
                return;
            }
            journal.Line("[imgui] Installer Right found no active ScrollingPlugins sibling");
        }
        // Left only leaves the plugin list when focus is on a row entry, so Left on a row's own
        // controls is left to the action stepping below.
        if (inInstaller && (nint)nav != 0 && itemId != 0
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft)
            && IsInstallerRowEntry(context.Handle, nav, itemId))
        {
            ImGuiWindow* target = FindInstallerSelectorSibling(context.Handle, nav);
            if ((nint)target != 0)
            {
                ImGuiP.FocusWindow(new ImGuiWindowPtr(target));
                ImGuiP.NavInitWindow(new ImGuiWindowPtr(target), true);
                journal.Debug($"[imgui] moved Left from plugin list to Installer categories 0x{target->ID:x8}");
                return;
            }
            journal.Line("[imgui] Installer Left found no active category selector sibling");
        }
        // Down and Right step forward through verified row actions, Up and Left step back. Key
        // repeat is on, so holding a direction keeps stepping.
        if (inInstaller && (nint)nav != 0 && itemId != 0
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0)
        {
            bool down = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true)
                || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true);
            bool up = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true)
                || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true);
            if ((down || up) && TryMoveInstallerAction(context.Handle, nav, itemId, down))
            {
                return;
            }
        }
        // When no action step applied, Up and Down inside the plugin list move between rows by
        // their screen position.
        if (inInstaller && (nint)nav != 0 && itemId != 0
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && Utf8(nav->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
        {
            bool down = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true);
            bool up = ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true);
            if ((down || up) && TryMoveInstallerRow(context.Handle, nav, itemId, down))
            {
                return;
            }
        }
        // Confirm on a row entry, or on the remembered one, presses the row's verified button.
        if (inInstaller && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown)
            && TryActivateInstallerRow(context.Handle, nav, itemId))
        {
            return;
        }

        // HashSet.Add returns false for an id already entered, so each Installer child is
        // activated once while focus stays on or in it.
        if (IsInstallerChild(context.Handle, installer.Handle, nav, itemId)
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && enteredInstallerChildren.Add(itemId))
        {
            ImGuiP.ActivateItem(itemId);
            journal.Debug($"[imgui] entering Plugin Installer child 0x{itemId:x8} through native activation");
            return;
        }
        // Leaving the Installer entirely lets every child be entered again on the next visit.
        if (!inInstaller && (nint)nav != (nint)installer.Handle)
        {
            enteredInstallerChildren.Clear();
        }

        // No navigable item is a real state to report, not a sampling error:
        // a window mid-construction, or one whose controls are not drawn until
        // expanded, really does have nothing focused.
        if (windowId == 0)
        {
            // No nav window means nothing is focused anywhere, so all remembered state goes and
            // the next control is announced with its window name.
            NoteForget("forget:no-nav-window", windowId, itemId);
            lastUnresolvedWindowId = 0;
            lastUnresolvedItemId = 0;
            Forget();
            return;
        }
        if (itemId == 0)
        {
            NoteForget("forget:no-nav-item", windowId, itemId);
            // Nothing is focused, but the window is still there: keep its
            // marker so the next control in it is an item change rather than
            // a fresh window. Inside the Installer, the same focused child
            // window keeps everything.
            lastUnresolvedWindowId = 0;
            lastUnresolvedItemId = 0;
            // Inside the Installer, the same child window with no item keeps every marker, so
            // returning to the same item is not spoken again.
            if (inInstaller && windowId == lastNavWindowId)
            {
                return;
            }
            ForgetItemOnly(resumeWindow);
            return;
        }

        // On failure the descriptor is unusable, and failure may be null when there is nothing
        // worth logging.
        if (!registry.TryResolve(windowId, itemId, out ImGuiItem descriptor, out string failure))
        {
            // The note distinguishes an unresolved item in the remembered window from a switch to
            // another window.
            NoteForget(resumeWindow == lastWindowId ? "forget-item:unresolved-same-window" : "forget:other-window", windowId, itemId);
            // The window is fine; only the item id resolved to nothing worth
            // speaking, so the window marker stays.
            ForgetItemOnly(resumeWindow);
            // Each distinct failure is logged once in a row. Only the first MaxFailuresLogged
            // distinct failures are logged, and a final line marks the cutoff.
            if (failure is not null && failure != lastFailure)
            {
                lastFailure = failure;
                if (failuresLogged < MaxFailuresLogged)
                {
                    failuresLogged++;
                    // Say what was seen of the control when the capture can
                    // explain it.
                    string reason = capture is not null && capture.TryExplain(windowId, itemId, out string seen)
                        ? $"saw the control and would not name it — {seen}"
                        : failure;
                    journal.Line($"[imgui] cannot name the focused control: {reason}");
                    if (failuresLogged == MaxFailuresLogged)
                    {
                        journal.Line($"[imgui] --- further naming failures not logged (reached {MaxFailuresLogged}) ---");
                    }
                }
            }
            // The cursor sound still signals the move even though nothing is spoken. It sounds
            // once per unresolved window and item pair.
            if (windowId != lastUnresolvedWindowId || itemId != lastUnresolvedItemId)
            {
                lastUnresolvedWindowId = windowId;
                lastUnresolvedItemId = itemId;
                sound.Request();
            }
            return;
        }

        // A resolved item clears the failure markers, so a later failure is logged and sounded
        // again even when its text repeats.
        lastUnresolvedWindowId = 0;
        lastUnresolvedItemId = 0;
        lastFailure = null;

        // In the Discord Bridge Setup window, a gamepad activation of one of
        // its two text fields that did not open text input is queued again as
        // a text-input activation.
        if ((nint)nav != 0 && string.Equals(Utf8(nav->Name), "Discord Bridge Setup", StringComparison.Ordinal)
            && descriptor.Label is "Enter your bot token" or "Enter your Username(e.g. mydiscorduser)"
            && ImGuiP.GetID(new ImGuiWindowPtr(nav), descriptor.Label) == itemId
            && (flags & ImGuiConfigFlags.NavEnableGamepad) != 0
            && context.Handle->NavInputSource == ImGuiInputSource.Gamepad
            && context.Handle->NavActivateId == itemId
            && context.Handle->NavActivatePressedId == itemId
            && context.Handle->NavActivateInputId == 0
            && context.Handle->ActiveId != itemId
            && context.Handle->NavNextActivateId == 0)
        {
            context.Handle->NavNextActivateId = itemId;
            context.Handle->NavNextActivateFlags = ImGuiActivateFlags.PreferInput;
            journal.Debug($"[imgui] queued Discord text input activation for 0x{itemId:x8}");
        }

        // Name the top window the user is looking at, not the focused child.
        ImGuiWindow* heading = inSettings ? settings.Handle
            : inInstaller ? installer.Handle
            : nav;
        // Window names carry ## or ### markers, so VisibleLabel strips them before speaking.
        string windowText = (nint)heading == 0 ? string.Empty : VisibleLabel(Utf8(heading->Name));

        // Window name and section are announcement context: the window name
        // is spoken on a window change, the section when it changes.
        bool windowChanged = resumeWindow != lastWindowId;
        bool needsSection = windowChanged
            || !string.Equals(descriptor.Section, lastSection, StringComparison.Ordinal);

        // Position is chosen in this order. SuppressPosition gives none. Otherwise the
        // descriptor's own position is used. Failing that, the registry is asked only when the
        // scope is the whole window.
        var announcement = new Announcement
        {
            WindowText = windowChanged && windowText.Length > 0 ? windowText : null,
            Label = descriptor.Label,
            Role = config.SpeakRoles ? descriptor.Role : null,
            Value = descriptor.Value,
            Description = config.SpeakDescriptions ? descriptor.Description : null,
            Position = descriptor.SuppressPosition
                ? null
                : descriptor.Position
                    ?? (config.PositionScope == PositionScope.Window
                        ? registry.PositionOf(windowId, itemId)
                        : null),
        };

        // A descriptor with nothing to say is dropped silently, and the remembered state stays as
        // it was.
        if (!announcement.HasAnything)
        {
            return;
        }

        string composed = announcement.ComposeItem();

        // Same window, same item and same text: nothing new to say.
        if (!windowChanged && windowId == lastNavWindowId && itemId == lastItemId && composed == lastSpoken)
        {
            return;
        }

        // Remember what is being spoken before speaking it.
        lastWindowId = resumeWindow;
        lastNavWindowId = windowId;
        lastItemId = itemId;
        lastSpoken = composed;
        lastSection = descriptor.Section;
        if (windowChanged)
        {
            lastWindowName = windowText;
        }

        // Requested once per new announcement, not per frame.
        sound.Request();

        journal.Debug($"[imgui] window \"{windowText}\" (0x{windowId:x8}) item 0x{itemId:x8} -> {composed}  [windowChanged={windowChanged} sectionChanged={needsSection}]");

        // Window name and section ride the same item speech when they
        // changed.
        var parts = new List<string>(3);
        // Parts are joined with a period and space. For example, a window change with section
        // "General" and composed text "X" speaks "Settings. General. X".
        if (announcement.WindowText is not null)
        {
            parts.Add(announcement.WindowText);
        }
        // A section equal to the label would be said twice, so it is left out.
        if (needsSection && !string.IsNullOrWhiteSpace(descriptor.Section)
            && !string.Equals(descriptor.Section, descriptor.Label, StringComparison.Ordinal))
        {
            parts.Add(descriptor.Section);
        }

        parts.Add(composed);
        string text = string.Join(". ", parts);
        journal.Debug($"[imgui] spoke: {text}");
        speech.Say(text);

        // Hints are queued behind the announcement: the category hint once per Installer visit,
        // the row hint once per visit, and the first-action hint once per row.
        if (inInstaller && (nint)nav != 0)
        {
            string windowName = Utf8(nav->Name);
            if (!installerCategoryHintQueued
                && windowName.Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
            {
                installerCategoryHintQueued = true;
                speech.SayQueued(AccessibilityText.InstallerCategoryHint);
            }
            else if (!installerRowHintQueued
                && (windowName.Contains("/plugin_child_", StringComparison.Ordinal)
                    || IsInstallerRowEntry(context.Handle, nav, itemId)))
            {
                installerRowHintQueued = true;
                speech.SayQueued(AccessibilityText.InstallerRowHint);
            }
            // The capture returns the row to hint about and its first action label; adding the row
            // to the set keeps the hint to once per row.
            if (capture is not null
                && capture.TryGetInstallerFirstActionLabel(windowId, itemId, context.Handle->FrameCount,
                    out uint hintedRow, out string actionLabel)
                && hintedInstallerRows.Add(hintedRow))
            {
                speech.SayQueued(AccessibilityText.InstallerActionHint(actionLabel));
            }
        }
    }

    /// <summary>
    /// Walks up at most eight parents. The window itself at depth zero is not its own descendant,
    /// so nav equal to the root returns false. For example, a child of a child of the Installer
    /// matches at depth two.
    /// </summary>
    private static unsafe bool IsDescendantOf(ImGuiWindow* window, ImGuiWindow* root)
    {
        if ((nint)root == 0)
        {
            return false;
        }

        for (int depth = 0; (nint)window != 0 && depth < 8; depth++, window = window->ParentWindow)
        {
            if ((nint)window == (nint)root)
            {
                return depth > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the window whose ChildId, the id the child occupies in its parent, is the focused item
    /// and whose parent is the focused window. Its last name segment then decides. The first such
    /// window settles the answer.
    /// </summary>
    private static unsafe bool IsInstallerChild(
        ImGuiContext* context,
        ImGuiWindow* root,
        ImGuiWindow* parent,
        uint itemId)
    {
        if ((nint)context == 0 || (nint)root == 0 || (nint)parent == 0
            || itemId == 0 || ((nint)parent != (nint)root && !IsDescendantOf(parent, root)))
        {
            return false;
        }

        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window == 0 || window->ChildId != itemId || (nint)window->ParentWindow != (nint)parent)
            {
                continue;
            }

            string name = Marshal.PtrToStringUTF8((nint)window->Name) ?? string.Empty;
            // LastIndexOf returns -1 when there is no slash, so adding one keeps the whole name.
            // For example, "A/B_1" gives "B_1".
            int slash = name.LastIndexOf('/') + 1;
            string suffix = name[slash..];
            return suffix.StartsWith("InstallerCategories_", StringComparison.Ordinal)
                || suffix.StartsWith("InstallerCategoriesSelector_", StringComparison.Ordinal)
                || suffix.StartsWith("ScrollingPlugins_", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Returns the first list sibling, in Windows order, that shares the selector's parent and was
    /// drawn this frame or last frame. A selector with no parent has no siblings.
    /// </summary>
    private static unsafe ImGuiWindow* FindInstallerScrollingSibling(
        ImGuiContext* context,
        ImGuiWindow* selector)
    {
        if ((nint)selector->ParentWindow == 0)
        {
            return null;
        }

        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window != 0
                && (nint)window->ParentWindow == (nint)selector->ParentWindow
                && window->LastFrameActive >= context->FrameCount - 1
                && Utf8(window->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirror of FindInstallerScrollingSibling: returns the first active category selector under
    /// the same parent as the plugin list.
    /// </summary>
    private static unsafe ImGuiWindow* FindInstallerSelectorSibling(
        ImGuiContext* context,
        ImGuiWindow* scrolling)
    {
        if ((nint)scrolling->ParentWindow == 0)
        {
            return null;
        }

        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window != 0
                && (nint)window->ParentWindow == (nint)scrolling->ParentWindow
                && window->LastFrameActive >= context->FrameCount - 1
                && Utf8(window->Name).Contains("/InstallerCategoriesSelector_", StringComparison.Ordinal))
            {
                return window;
            }
        }

        return null;
    }

    /// <summary>
    /// True when the focused item in a plugin list is the entry of one of its plugin_child_ row
    /// windows. The name test matches anywhere in the name, not just the last segment.
    /// </summary>
    private static unsafe bool IsInstallerRowEntry(
        ImGuiContext* context,
        ImGuiWindow* scrolling,
        uint itemId)
    {
        if ((nint)scrolling == 0 || itemId == 0
            || !Utf8(scrolling->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal))
        {
            return false;
        }
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window != 0 && (nint)window->ParentWindow == (nint)scrolling
                && window->ChildId == itemId
                && Utf8(window->Name).Contains("/plugin_child_", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Expects a non-null window. The last name segment must start with plugin_child_, and the
    /// parent's name must contain ScrollingPlugins_.
    /// </summary>
    private static unsafe bool IsPluginRowChild(ImGuiWindow* window)
    {
        string name = Utf8(window->Name);
        int slash = name.LastIndexOf('/') + 1;
        string suffix = name[slash..];
        return suffix.StartsWith("plugin_child_", StringComparison.Ordinal)
            && (nint)window->ParentWindow != 0
            && Utf8(window->ParentWindow->Name).Contains("/ScrollingPlugins_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Picks the nearest active row strictly below or above the current one by top edge. For
    /// example, with the current row at y=100 and rows at 40, 160 and 220, Down picks 160 and Up
    /// picks 40. With no such row it returns false and ImGui's own move goes ahead.
    /// </summary>
    private unsafe bool TryMoveInstallerRow(
        ImGuiContext* context,
        ImGuiWindow* scrolling,
        uint itemId,
        bool down)
    {
        if (!IsInstallerRowEntry(context, scrolling, itemId))
        {
            return false;
        }

        // Find the focused row among every current child window.
        ImGuiWindow* current = null;
        for (int currentIndex = 0; currentIndex < context->Windows.Size; currentIndex++)
        {
            ImGuiWindow* candidate = context->Windows[currentIndex].Handle;
            if ((nint)candidate != 0
                && (nint)candidate->ParentWindow == (nint)scrolling
                && candidate->ChildId == itemId
                && candidate->LastFrameActive >= context->FrameCount - 1
                && IsPluginRowChild(candidate))
            {
                current = candidate;
                break;
            }
        }
        if ((nint)current == 0)
        {
            return false;
        }

        ImGuiWindow* target = null;
        // Starting from infinity lets the first row on the correct side always win, and closer
        // rows then replace it.
        float targetY = down ? float.PositiveInfinity : float.NegativeInfinity;
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* candidate = context->Windows[index].Handle;
            if ((nint)candidate == 0
                || (nint)candidate->ParentWindow != (nint)scrolling
                || candidate->LastFrameActive < context->FrameCount - 1
                || !IsPluginRowChild(candidate))
            {
                continue;
            }
            float y = candidate->Pos.Y;
            bool valid = down ? y > current->Pos.Y && y < targetY : y < current->Pos.Y && y > targetY;
            if (valid)
            {
                target = candidate;
                targetY = y;
            }
        }
        if ((nint)target == 0)
        {
            return false;
        }

        // Cancelling ImGui's pending move stops its own D-pad handling from also moving focus on
        // this frame.
        ImGuiP.NavMoveRequestCancel();
        ImGuiP.FocusWindow(new ImGuiWindowPtr(scrolling));
        ImRect rect = new(target->Pos, target->Pos + target->Size);
        // SetNavID takes the rect relative to the window, with CursorStartPos as the origin,
        // matching how ImGui converts absolute rects.
        ImRect relative = new(rect.Min - scrolling->DC.CursorStartPos, rect.Max - scrolling->DC.CursorStartPos);
        ImGuiP.SetNavID(target->ChildId, 0, 0, relative);
        ImGuiP.ScrollToRect(new ImGuiWindowPtr(scrolling), rect, ImGuiScrollFlags.None);
        journal.Debug($"[imgui] moved {(down ? "Down" : "Up")} to plugin row 0x{target->ChildId:x8} at y={targetY:F1}");
        return true;
    }

    /// <summary>
    /// Asks the capture first for a clipped successor, which is scrolled into view and left
    /// pending. Failing that, it asks for a visible one, which is focused at once. False means
    /// ImGui's own navigation handles the key.
    /// </summary>
    private unsafe bool TryMoveInstallerAction(
        ImGuiContext* context,
        ImGuiWindow* focusedWindow,
        uint focusedItem,
        bool forward)
    {
        if (capture is null)
        {
            return false;
        }

        // A successor that is still clipped is scrolled into view first and
        // focused once it becomes visible.
        if (capture.TryGetInstallerClippedActionStep(
            focusedWindow->ID,
            focusedItem,
            forward,
            context->FrameCount,
            out uint scrollWindowId,
            out uint scrollItemId,
            out CaptureRect clippedRect))
        {
            // The clipped step only counts when its window was drawn this frame or last frame;
            // otherwise the visible step below is tried.
            for (int index = 0; index < context->Windows.Size; index++)
            {
                ImGuiWindow* window = context->Windows[index].Handle;
                if ((nint)window == 0 || window->ID != scrollWindowId
                    || window->LastFrameActive < context->FrameCount - 1)
                {
                    continue;
                }
                ImGuiP.NavMoveRequestCancel();
                ImGuiP.ScrollToRect(
                    new ImGuiWindowPtr(window),
                    new ImRect(new(clippedRect.MinX, clippedRect.MinY), new(clippedRect.MaxX, clippedRect.MaxY)),
                    ImGuiScrollFlags.None);
                pendingInstallerActionWindow = scrollWindowId;
                pendingInstallerActionItem = scrollItemId;
                // The control gets six frames to appear before TryFocusPendingInstallerAction
                // gives up on it or advances.
                pendingInstallerActionThroughFrame = context->FrameCount + 6;
                pendingInstallerActionAdvances = 0;
                // A new action move supersedes any restore pending from a Confirm.
                pendingInstallerScrolling = 0;
                journal.Debug($"[imgui] scrolled clipped Installer control "
                    + $"0x{scrollWindowId:x8}/0x{scrollItemId:x8} into view");
                return true;
            }
        }

        if (!capture.TryGetInstallerActionStep(
            focusedWindow->ID,
            focusedItem,
            forward,
            context->FrameCount,
            out uint targetWindowId,
            out uint targetItemId,
            out CaptureRect rect))
        {
            // Nothing is logged when the capture saw no action submissions at all, as on plain
            // rows. A failure is logged only when a move was possible in principle and the state
            // text changed.
            if (capture.HasInstallerActionSubmissions(
                focusedWindow->ID,
                focusedItem,
                context->FrameCount))
            {
                string state = $"0x{focusedWindow->ID:x8}/0x{focusedItem:x8}, "
                    + capture.DescribeInstallerActionState(
                        focusedWindow->ID,
                        focusedItem,
                        context->FrameCount);
                if (state != lastInstallerActionFailure)
                {
                    lastInstallerActionFailure = state;
                    journal.Line("[imgui] Installer action move unavailable: " + state);
                }
            }
            return false;
        }
        lastInstallerActionFailure = null;

        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window == 0 || window->ID != targetWindowId
                || window->LastFrameActive < context->FrameCount - 1)
            {
                continue;
            }

            ImRect absolute = new(new(rect.MinX, rect.MinY), new(rect.MaxX, rect.MaxY));
            ImRect relative = new(
                absolute.Min - window->DC.CursorStartPos,
                absolute.Max - window->DC.CursorStartPos);
            ImGuiP.NavMoveRequestCancel();
            ImGuiP.FocusWindow(new ImGuiWindowPtr(window));
            ImGuiP.SetNavID(targetItemId, 0, 0, relative);
            ImGuiP.ScrollToRect(new ImGuiWindowPtr(window), absolute, ImGuiScrollFlags.None);
            journal.Debug("[imgui] moved to verified Installer control "
                + $"0x{targetWindowId:x8}/0x{targetItemId:x8}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Called at the start of each sample while a clipped action is pending. Any direction or face
    /// button, losing gamepad navigation, or focus leaving the Installer cancels it, so the user's
    /// own input always wins.
    /// </summary>
    private unsafe bool TryFocusPendingInstallerAction(
        ImGuiContext* context,
        ImGuiWindow* installer,
        ImGuiWindow* focusedWindow,
        ImGuiConfigFlags flags)
    {
        if (pendingInstallerActionItem == 0)
        {
            return false;
        }
        if (!IsDescendantOf(focusedWindow, installer)
            || (flags & ImGuiConfigFlags.NavEnableGamepad) == 0
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight))
        {
            pendingInstallerActionItem = 0;
            return false;
        }
        if (capture is null)
        {
            return false;
        }
        if (!capture.TryGetInstallerVisibleAction(
            pendingInstallerActionWindow,
            pendingInstallerActionItem,
            context->FrameCount,
            out CaptureRect captureRect))
        {
            // Keeps waiting while the deadline has not passed and the control is either unsampled
            // or still not visible. It advances once the deadline passes, or once the control is
            // visible but the capture did not verify it as a readable action.
            bool expired = context->FrameCount > pendingInstallerActionThroughFrame;
            bool sampled = capture.TryGetInstallerSubmittedAction(
                pendingInstallerActionWindow,
                pendingInstallerActionItem,
                context->FrameCount,
                out bool visible);
            if (!expired && (!sampled || !visible))
            {
                return false;
            }
            // The awaited control produced no readable label: advance to the
            // next submitted control, at most twelve times.
            uint submittedWindow = pendingInstallerActionWindow;
            uint submittedItem = pendingInstallerActionItem;
            // For example, with three advances already made, the next call may try a fourth. After
            // twelve, the search stops and logs advances plus one submissions checked.
            if (pendingInstallerActionAdvances < 12
                && capture.TryGetInstallerFollowingSubmission(
                    submittedWindow,
                    submittedItem,
                    context->FrameCount,
                    out uint nextWindow,
                    out uint nextItem,
                    out CaptureRect nextRect,
                    out bool nextVisible))
            {
                pendingInstallerActionWindow = nextWindow;
                pendingInstallerActionItem = nextItem;
                pendingInstallerActionThroughFrame = context->FrameCount + 6;
                pendingInstallerActionAdvances++;
                // A following control that is still clipped is scrolled toward, so it can become
                // visible within its fresh six-frame window.
                if (!nextVisible)
                {
                    for (int index = 0; index < context->Windows.Size; index++)
                    {
                        ImGuiWindow* window = context->Windows[index].Handle;
                        if ((nint)window != 0 && window->ID == nextWindow
                            && window->LastFrameActive >= context->FrameCount - 1)
                        {
                            ImGuiP.ScrollToRect(
                                new ImGuiWindowPtr(window),
                                new ImRect(new(nextRect.MinX, nextRect.MinY),
                                    new(nextRect.MaxX, nextRect.MaxY)),
                                ImGuiScrollFlags.None);
                            break;
                        }
                    }
                }
                journal.Debug($"[imgui] Installer control 0x{submittedItem:x8} had no "
                    + $"verified visible label; checking 0x{nextItem:x8}");
                return true;
            }
            journal.Line(
                $"[imgui] clipped Installer action search stopped after {pendingInstallerActionAdvances + 1} "
                + "submission(s); no further verified control appeared");
            pendingInstallerActionItem = 0;
            return false;
        }
        // The awaited control is visible and verified, so focus moves to it and pending work ends.
        // If its window is no longer active, the pending item is kept for a later frame.
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window == 0 || window->ID != pendingInstallerActionWindow
                || window->LastFrameActive < context->FrameCount - 1)
            {
                continue;
            }

            ImRect absolute = new(new(captureRect.MinX, captureRect.MinY), new(captureRect.MaxX, captureRect.MaxY));
            ImRect relative = new(absolute.Min - window->DC.CursorStartPos, absolute.Max - window->DC.CursorStartPos);
            ImGuiP.FocusWindow(new ImGuiWindowPtr(window));
            ImGuiP.SetNavID(pendingInstallerActionItem, 0, 0, relative);
            ImGuiP.ScrollToRect(new ImGuiWindowPtr(window), absolute, ImGuiScrollFlags.None);
            journal.Debug("[imgui] focused newly visible Installer control "
                + $"0x{pendingInstallerActionWindow:x8}/0x{pendingInstallerActionItem:x8}");
            pendingInstallerActionItem = 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the row entry, from the focus or from the last announced item, then asks the capture
    /// for that row's verified button. That button is focused and activated, and a five-frame
    /// restore of the row is armed.
    /// </summary>
    private unsafe bool TryActivateInstallerRow(
        ImGuiContext* context,
        ImGuiWindow* focusedWindow,
        uint focusedItem)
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
            // Fall back to the remembered navigation window and item when
            // the focused one is not a plugin row.
            for (int index = 0; index < context->Windows.Size; index++)
            {
                ImGuiWindow* candidate = context->Windows[index].Handle;
                if ((nint)candidate != 0 && candidate->ID == lastNavWindowId
                    && candidate->LastFrameActive >= context->FrameCount - 1
                    && IsInstallerRowEntry(context, candidate, lastItemId))
                {
                    scrolling = candidate;
                    entry = lastItemId;
                    break;
                }
            }
        }
        // A missing capture, no row, or a button rect that is not usable all log one line and let
        // the press fall through.
        if ((nint)scrolling == 0 || capture is null
            || !capture.TryGetInstallerRowButton(
                scrolling->ID,
                entry,
                context->FrameCount,
                out uint row,
                out uint button,
                out CaptureRect rect)
            || !rect.IsUsable)
        {
            journal.Line($"[imgui] Installer Confirm has no verified row button; "
                + $"focused 0x{((nint)focusedWindow == 0 ? 0u : focusedWindow->ID):x8}/0x{focusedItem:x8}, "
                + $"remembered 0x{lastNavWindowId:x8}/0x{lastItemId:x8}");
            return false;
        }
        // The row window must still be the entry's plugin child under the same list and drawn
        // recently; otherwise the button is stale.
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window == 0 || window->ID != row
                || (nint)window->ParentWindow != (nint)scrolling
                || window->ChildId != entry
                || window->LastFrameActive < context->FrameCount - 1
                || !IsPluginRowChild(window))
            {
                continue;
            }

            // Keep the row in view while its buttons come into existence.
            ImGuiP.ScrollToRect(
                new ImGuiWindowPtr(scrolling),
                new ImRect(window->Pos, window->Pos + window->Size),
                ImGuiScrollFlags.None);
            journal.Debug("[imgui] Installer Confirm native state: "
                + $"NavActivateId=0x{context->NavActivateId:x8}, "
                + $"row ChildId=0x{entry:x8}, last active frame {window->LastFrameActive}, "
                + $"nav layers {window->DC.NavLayersActiveMask}, scroll {window->DC.NavHasScroll}, "
                + $"row y={window->Pos.Y:F1}, list scroll y={scrolling->Scroll.Y:F1}");
            // Focus moves into the row window first so SetNavID and ActivateItem act on the button
            // inside it.
            ImGuiP.FocusWindow(new ImGuiWindowPtr(window));
            ImRect absolute = new(new(rect.MinX, rect.MinY), new(rect.MaxX, rect.MaxY));
            ImRect relative = new(absolute.Min - window->DC.CursorStartPos,
                absolute.Max - window->DC.CursorStartPos);
            ImGuiP.SetNavID(button, 0, 0, relative);
            ImGuiP.ActivateItem(button);
            // Activation may expand the row and shift focus, so
            // TryRestoreInstallerRowAfterExpansion gets five frames to bring focus back to the row
            // entry.
            pendingInstallerScrolling = scrolling->ID;
            pendingInstallerEntry = entry;
            pendingInstallerThroughFrame = context->FrameCount + 5;
            journal.Debug("[imgui] Installer Confirm targeted verified row button "
                + $"0x{button:x8} in 0x{row:x8}");
            return true;
        }
        journal.Line($"[imgui] Installer Confirm row window 0x{row:x8} is no longer active");
        return false;
    }

    /// <summary>
    /// Runs while a Confirm restore is pending. It only brings focus back when the row shows
    /// forward actions, focus is elsewhere in the Installer, and no user input moved it. Any other
    /// case clears the pending state or waits.
    /// </summary>
    private unsafe bool TryRestoreInstallerRowAfterExpansion(
        ImGuiContext* context,
        ImGuiWindow* installer,
        ImGuiWindow* focusedWindow,
        uint focusedItem,
        ImGuiConfigFlags flags)
    {
        // Past the deadline, or with the Installer gone, the restore is dropped.
        if (pendingInstallerScrolling == 0 || (nint)installer == 0
            || context->FrameCount > pendingInstallerThroughFrame)
        {
            pendingInstallerScrolling = 0;
            return false;
        }
        // Waits while the capture reports no forward action from the row entry; the pending state
        // is kept until the deadline.
        if (capture is null
            || !capture.TryGetInstallerActionStep(
                pendingInstallerScrolling,
                pendingInstallerEntry,
                true,
                context->FrameCount,
                out uint actionWindow,
                out uint actionItem,
                out CaptureRect actionRect))
        {
            return false;
        }

        ImGuiWindow* scrolling = null;
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window != 0 && window->ID == pendingInstallerScrolling
                && window->LastFrameActive >= context->FrameCount - 1
                && IsDescendantOf(window, installer))
            {
                scrolling = window;
                break;
            }
        }
        if ((nint)scrolling == 0 || !IsInstallerRowEntry(context, scrolling, pendingInstallerEntry))
        {
            pendingInstallerScrolling = 0;
            return false;
        }

        // Focus already on the row entry, or inside its row window, needs nothing. The pending
        // state stays, so later frames keep checking until the deadline.
        if ((((nint)focusedWindow == (nint)scrolling && focusedItem == pendingInstallerEntry)
            || ((nint)focusedWindow != 0 && (nint)focusedWindow->ParentWindow == (nint)scrolling
                && focusedWindow->ChildId == pendingInstallerEntry)))
        {
            return false;
        }
        if ((nint)focusedWindow == (nint)scrolling && focusedItem != 0)
        {
            // Focus already sits on another row or on a row action: leave it
            // there.
            if (IsInstallerRowEntry(context, scrolling, focusedItem)
                || capture.TryGetInstallerActionStep(
                    scrolling->ID,
                    focusedItem,
                    false,
                    context->FrameCount,
                    out _,
                    out _,
                    out _))
            {
                pendingInstallerScrolling = 0;
                return false;
            }
        }
        // Respect any completed user, Select, or Confirm movement. Restore
        // only the transient state where native code moved focus away from
        // the expanded row and moved no further.
        if ((flags & ImGuiConfigFlags.NavEnableGamepad) == 0
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadDown, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadUp, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadRight, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadDpadLeft, true)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadFaceDown)
            || ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight)
            || ((nint)focusedWindow != (nint)installer && !IsDescendantOf(focusedWindow, installer)))
        {
            pendingInstallerScrolling = 0;
            return false;
        }

        // The entry's child window under the list must still be active; without it, this frame
        // does nothing and a later frame may retry.
        ImGuiWindow* target = null;
        for (int index = 0; index < context->Windows.Size; index++)
        {
            ImGuiWindow* window = context->Windows[index].Handle;
            if ((nint)window != 0 && (nint)window->ParentWindow == (nint)scrolling
                && window->ChildId == pendingInstallerEntry
                && window->LastFrameActive >= context->FrameCount - 1)
            {
                target = window;
                break;
            }
        }
        if ((nint)target == 0)
        {
            return false;
        }

        ImRect absolute = new(target->Pos, target->Pos + target->Size);
        ImRect relative = new(absolute.Min - scrolling->DC.CursorStartPos, absolute.Max - scrolling->DC.CursorStartPos);
        ImGuiP.NavMoveRequestCancel();
        ImGuiP.FocusWindow(new ImGuiWindowPtr(scrolling));
        ImGuiP.SetNavID(pendingInstallerEntry, 0, 0, relative);
        ImGuiP.ScrollToRect(new ImGuiWindowPtr(scrolling), absolute, ImGuiScrollFlags.None);
        journal.Debug($"[imgui] restored expanded Installer row 0x{pendingInstallerEntry:x8} "
            + "after native focus left its actions");
        pendingInstallerScrolling = 0;
        return true;
    }

    /// <summary>
    /// Keeps an entered child only while focus is on it, inside it, or on its entry in the parent.
    /// Children with no current window are dropped too.
    /// </summary>
    private unsafe void PruneInstallerEntries(
        ImGuiContext* context,
        ImGuiWindow* focusedWindow,
        uint focusedItem)
    {
        // ToArray takes a snapshot, since removing from a HashSet while enumerating it directly
        // would throw.
        foreach (uint itemId in enteredInstallerChildren.ToArray())
        {
            bool containsFocus = false;
            for (int index = 0; index < context->Windows.Size; index++)
            {
                ImGuiWindow* window = context->Windows[index].Handle;
                if ((nint)window == 0 || window->ChildId != itemId)
                {
                    continue;
                }

                // The child's parent window focused on the child's own item
                // counts as containing focus too.
                containsFocus = (nint)focusedWindow == (nint)window
                    || IsDescendantOf(focusedWindow, window)
                    || ((nint)focusedWindow == (nint)window->ParentWindow
                        && focusedItem == itemId);
                if (containsFocus)
                {
                    break;
                }
            }
            if (!containsFocus)
            {
                enteredInstallerChildren.Remove(itemId);
            }
        }
    }

    /// <summary>
    /// Writes only in developer mode, and skips a note identical to the last one. Outside developer
    /// mode the remembered note is cleared, so switching modes logs the next note afresh.
    /// </summary>
    private void NoteForget(string action, uint windowId, uint itemId)
    {
        if (!Journal.Developer)
        {
            lastResetNote = null;
            return;
        }
        string note = $"[imgui] {action}: window 0x{windowId:x8}, item 0x{itemId:x8}, "
            + $"remembered window 0x{lastWindowId:x8}";
        if (note == lastResetNote)
        {
            return;
        }
        lastResetNote = note;
        // Logging errors are swallowed here as in OnDraw; a forget must not fail a frame.
        try
        {
            journal.Line(note);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Forget the last announced item without forgetting which window it was
    /// in. For when the current window is still there but this frame named
    /// nothing: forgetting the window as well would make whatever resolved
    /// next a fresh entry, and restate the window's title in front of it.
    /// </summary>
    private void ForgetItemOnly(uint windowId)
    {
        // A different window (or none) is not the same situation: there,
        // forgetting the window too is what makes its next control count as
        // a fresh window entry. Only the *same* window this frame let go of
        // its item gets to keep its window marker.
        if (windowId == 0 || windowId != lastWindowId)
        {
            Forget();
            return;
        }

        // lastNavWindowId and lastWindowId stay. With the item and text cleared, the next item in
        // this window passes the repeat check and is spoken without the window name.
        lastItemId = 0;
        lastSpoken = string.Empty;
        lastSection = null;
    }

    private void Forget()
    {
        // The unresolved pair, failure markers and lastWindowName are left alone; only the
        // announcement markers reset.
        lastWindowId = 0;
        lastNavWindowId = 0;
        lastItemId = 0;
        lastSpoken = string.Empty;
        lastSection = null;
    }

    /// <summary>
    /// Whether ImGui gamepad navigation is on, for the dev checkbox. The
    /// flag is what ImGui reads, so this is the truth about it rather than a
    /// copy that could drift.
    /// </summary>
    internal static bool GamepadNavigationOn => (ImGui.GetIO().ConfigFlags & ImGuiConfigFlags.NavEnableGamepad) != 0;

    /// <summary>
    /// Strips ImGui suffix markers (<c>##id</c> hides a name, <c>###id</c> sets
    /// it) and turns what is left into text worth speaking.
    /// </summary>
    internal static string VisibleLabel(string label) => ImGuiCaptureArbiter.VisibleLabel(label);

    /// <summary>
    /// Null pointers and failed conversions both become an empty string, so callers can test names
    /// with Contains without null checks.
    /// </summary>
    private static unsafe string Utf8(byte* p)
    {
        if ((nint)p == 0)
        {
            return string.Empty;
        }

        return Marshal.PtrToStringUTF8((nint)p) ?? string.Empty;
    }

    /// <summary>Plain English status, for the developer menu.</summary>
    public string Status()
    {
        if (Disabled)
        {
            return "plugin-window reading disabled after repeated errors";
        }

        string name = lastWindowName.Length > 0 ? lastWindowName : "(none yet)";
        string ambiguous = registry.AmbiguousSeen > 0
            ? $"; {registry.AmbiguousSeen} id(s) abandoned as ambiguous"
            : string.Empty;

        return $"plugin-window reading active; last window {name}; " +
               $"{registry.LastFrameCount} control(s) seen in the last frame{ambiguous}";
    }
}
