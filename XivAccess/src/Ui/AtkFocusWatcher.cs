using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using FFXIVClientStructs.Interop;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using XivAccess.PluginUi;

namespace XivAccess.Ui;

// Watches the focused addon and its cursor, and speaks what is selected there.
internal sealed unsafe partial class AtkFocusWatcher
{
    private const int MaxConsecutiveErrors = 5;
    private const int HeartbeatTicks = 300;
    private const int MaxHeartbeats = 60;
    private const int MaxAddonDumps = 12;
    // How long to wait for confirmation that a window left the load list while no UI manager is available.
    private const int MaxTeardownWaitTicks = 120;
    private const int MaxFailureDumps = 24;

    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly Action<string> logError;
    private readonly AddonHandlers handlers;

    private bool disabled;
    private int consecutiveErrors;
    private int ticks;
    private int heartbeats;
    private readonly HashSet<string> dumpedSilentKinds = new(StringComparer.Ordinal);
    // Text gathered from the nodes being described. Held here rather than passed down the chain, so
    // every handler has one signature.
    private readonly List<(uint Id, string Text)> fragments = new();
    private readonly List<(uint Id, string Text)> contextFragments = new();
    private readonly HashSet<string> dumpedAddons = new(StringComparer.Ordinal);
    private readonly Announcement announcement = new();
    private int failureDumps;
    private int menuProbeReports;
    private bool? menuProbeCrossEdit;

    private readonly Dictionary<string, string> menuProbeFocus = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> menuProbeText = new(StringComparer.Ordinal);
    private readonly HashSet<string> menuProbeVisible = new(StringComparer.Ordinal);

    /// <summary>
    /// Empty when the gate passed; otherwise the reason given each time _MainCross is refused.
    /// </summary>
    private readonly string mainCrossBuildRefusal;
    private nint mainCrossAddress;
    private bool mainCrossActive;
    private bool mainCrossIntroduced;
    private bool mainCrossDisabled;
    private int mainCrossGroup = -1;
    private int mainCrossRow = -1;
    private string mainCrossSection = string.Empty;
    private string mainCrossLabel = string.Empty;
    private string mainCrossDescription = string.Empty;
    private string mainCrossRefusal = string.Empty;

    // ActionCrossEditor is a cross editing mode, not an ordinary row menu. While it is open, _MainCross
    // must remain silent. Its layout is heading in node 3, per-slot instruction in node 4, and
    // selected action in node 6.
    private nint crossEditorAddress;
    private bool crossEditorIntroduced;
    private bool crossEditorDisabled;
    private string crossEditorHeading = string.Empty;
    private string crossEditorInstruction = string.Empty;
    private string crossEditorSelection = string.Empty;
    private string crossEditorRefusal = string.Empty;

    public AtkFocusWatcher(Journal log, ScreenReader speech, Configuration config, Action<string> logError)
    {
        this.log = log;
        this.speech = speech;
        this.config = config;
        this.logError = logError;
        handlers = new AddonHandlers(log, config);
        mainCrossBuildRefusal = MainCrossSelection.BuildRefusal();
        // An empty refusal from the gate means _MainCross may be read. It is decided once here and
        // never rechecked.
        this.log.Line(mainCrossBuildRefusal.Length == 0
            ? "[MainCross] version gate passed"
            : "[MainCross] version gate refused: " + mainCrossBuildRefusal);
    }

    // Forget the remembered focus node, so the next audit describes whatever is actually focused.
    public void InvalidateSelection()
    {
        lastFocusNode = 0;
        lastFocusNodeId = 0;
    }

    // An addon is gone, or being taken down: queue it so that what was said about it can be forgotten.
    // 'definite' means it is being destroyed; otherwise the next audits confirm it really left.
    public void NoteWindowGone(string addonName, nint address, bool definite)
    {
        if (disabled || string.IsNullOrEmpty(addonName))
        {
            return;
        }
        // Only windows we have spoken about are ours to forget.
        if (!Remembers(addonName))
        {
            return;
        }
        // A different instance of the same window going away says nothing about ours.
        if (address != 0 && !IsRememberedAddress(addonName, address))
        {
            log.Debug($"[gone?] a different \"{addonName}\" went away — ours is untouched");
            return;
        }
        // At most one queued entry per addon name. Repeated reports for the same window merge here
        // instead of stacking.
        for (int i = 0; i < pendingGone.Count; i++)
        {
            if (string.Equals(pendingGone[i].Addon, addonName, StringComparison.Ordinal))
            {
                if (definite)
                {
                    // A later definite report upgrades the queued entry but keeps its waited
                    // count. A definite report never downgrades to a tentative one.
                    pendingGone[i] = (addonName, true, pendingGone[i].Ticks);
                }
                return;
            }
        }
        // A new entry starts with no ticks waited.
        pendingGone.Add((addonName, definite, 0));
    }

    // We have said something about this window, so its going is ours to act on.
    private bool Remembers(string addonName) =>
        introducedAddresses.ContainsKey(addonName)
        || string.Equals(addonName, lastContextAddon, StringComparison.Ordinal)
        || string.Equals(addonName, lastSpokenAddon, StringComparison.Ordinal);

    // The instance was introduced, or last spoken about, at the given address.
    private bool IsRememberedAddress(string addonName, nint address)
    {
        if (introducedAddresses.TryGetValue(addonName, out nint introducedAt))
        {
            return introducedAt == address;
        }
        if (string.Equals(addonName, lastContextAddon, StringComparison.Ordinal) && lastContextAddonAddress == address)
        {
            return true;
        }
        return string.Equals(addonName, lastSpokenAddon, StringComparison.Ordinal)
            && lastSpokenAddonAddress == address;
    }

    // Each queued teardown either decides (forgotten, or cancelled if its addon is back) or waits
    // another round.
    private void ProcessPendingTeardowns()
    {
        if (pendingGone.Count == 0)
        {
            return;
        }
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        // Walked from the end because entries are removed with RemoveAt inside the loop; walking
        // forward would skip the entry after each removal.
        for (int i = pendingGone.Count - 1; i >= 0; i--)
        {
            (string addon, bool definite, int waited) = pendingGone[i];
            // Some other path already forgot this window, so the entry has nothing left to do.
            if (!Remembers(addon))
            {
                pendingGone.RemoveAt(i); // forgotten by some other route in the meantime
                continue;
            }
            if (!definite)
            {
                if ((nint)manager == 0)
                {
                    // Without the UI manager nothing can be confirmed; after the wait, give up and keep
                    // what was said.
                    if (waited >= MaxTeardownWaitTicks)
                    {
                        log.Line($"[gone?] \"{addon}\" — no UI manager for {waited} ticks, giving up on confirming it left; keeping what was said");
                        pendingGone.RemoveAt(i);
                        continue;
                    }
                    pendingGone[i] = (addon, false, waited + 1);
                    continue;
                }
                AtkUnitBase* current = manager->GetAddonByName(addon);
                // A window of the same name that is loaded but not ready or not visible counts as
                // gone, as does one at another address; both fall through to Forget.
                if ((nint)current != 0 && current->IsReady && current->IsVisible)
                {
                    // Back, or never gone: keep what was said only if it is the same instance.
                    if (IsRememberedAddress(addon, (nint)current))
                    {
                        log.Debug($"[gone?] \"{addon}\" closed or hid but is on screen again — keeping what was said");
                        pendingGone.RemoveAt(i);
                        continue;
                    }
                    log.Debug($"[gone] a different \"{addon}\" is on screen — the one we spoke about has gone");
                }
                else if (Journal.Developer)
                {
                    log.Debug((nint)current == 0 ? $"[gone] \"{addon}\" is no longer loaded" : $"[gone] \"{addon}\" is loaded but not ready or not visible");
                }
            }
            else
            {
                log.Debug($"[gone] \"{addon}\" was destroyed");
            }
            Forget(addon);
            pendingGone.RemoveAt(i);
        }
    }

    // The addon has gone: forget what was last spoken from it, the prose cache for it, and that it
    // was introduced, so returning to it speaks again. The handlers' per-addon memory goes with them.
    private void Forget(string addonName)
    {
        if (string.Equals(addonName, lastContextAddon, StringComparison.Ordinal))
        {
            lastContextText = string.Empty;
            lastContextAddon = string.Empty;
            lastContextAddonAddress = 0;
        }
        if (string.Equals(addonName, lastSpokenAddon, StringComparison.Ordinal))
        {
            lastSpoken = string.Empty;
            lastSpokenAddon = string.Empty;
            lastSpokenAddonAddress = 0;
        }
        if (string.Equals(addonName, lastEnteredAddon, StringComparison.Ordinal))
        {
            lastEnteredAddon = string.Empty;
        }
        introducedWindows.Remove(addonName);
        // The address goes with the name, so a later instance is matched against its own
        // introduction address.
        introducedAddresses.Remove(addonName);
        proseSpokenFor.Remove(addonName);
        handlers.Forget(addonName);
        log.Debug($"    forgot what was said for \"{addonName}\" — returning to it will speak again");
        // The remembered focus node would otherwise suppress the first selection after the addon returns.
        InvalidateSelection();
    }

    // Last sentence sent to the reader, and the addon it came from.
    private string lastSpoken = string.Empty;
    private string lastSpokenAddon = string.Empty;  // which addon 'lastSpoken' came from
    private string lastContextText = string.Empty;
    private string lastContextAddon = string.Empty;
    // Each window's prose exactly as it was last spoken, keyed by addon: the guard against repeating
    // a window's text when reopening it with a different selection.
    private readonly Dictionary<string, string> proseSpokenFor = new(StringComparer.Ordinal);
    // Loaded-addon count at the last inventory report.
    private int lastAddonCount = -1;
    // The window we last introduced as opening.
    private string lastEnteredAddon = string.Empty;
    private nint lastSpokenAddonAddress;
    private nint lastContextAddonAddress;
    // Nodes we have already announced.
    private nint lastFocusNode;
    private uint lastFocusNodeId;

    // Windows already introduced, and the address each was introduced at.
    private readonly HashSet<string> introducedWindows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, nint> introducedAddresses = new(StringComparer.Ordinal);
    private string pendingReadiness = string.Empty;
    private string lastHeading = string.Empty;
    private readonly List<(string Addon, bool Definite, int Ticks)> pendingGone = new();
    private string pendingItem = string.Empty;
    private string pendingAddon = string.Empty;
    private nint pendingNode;
    private uint pendingNodeId;
    private int pendingDueTick;
    // Window text waiting to be committed as spoken once it is sent.
    private string? pendingWindowProse;

    public bool Disabled => disabled;

    // Last sentence sent to the reader, for send-verification.
    public string LastSpoken => lastSpoken;

    public void OnUpdate()
    {
        if (disabled)
        {
            return;
        }
        try
        {
            Sample();
            // Only an unbroken run of failures counts; any successful frame resets the run.
            consecutiveErrors = 0;
        }
        // A bad cast, a freed widget, a managed object handed to native code: warn, skip the frame, go on.
        catch (Exception ex)
        {
            consecutiveErrors++;
            try
            {
                log.Line($"[error] {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
                // The log is not the reason we are here.
            }
            // After five failures in a row the watcher stays off. Nothing shown here clears
            // 'disabled' again, and OnUpdate returns at once from then on.
            if (consecutiveErrors >= MaxConsecutiveErrors)
            {
                disabled = true;
                logError($"UI watcher disabled after {MaxConsecutiveErrors} consecutive errors: {ex.Message}");
                log.Line($"--- UI watcher disabled after {MaxConsecutiveErrors} consecutive errors ---");
            }
        }
    }

    // One audit per tick: settle what windows went away, let the two controller editors claim the
    // frame, then find the node the game has focused and speak it when it moved, or when its value,
    // its text or its window changed underneath it.
    private void Sample()
    {
        ticks++;
        ProcessPendingTeardowns();
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        if ((nint)manager == 0)
        {
            HeartbeatLine("no UI manager yet");
            return;
        }
        ReportAddonInventory(manager);
        if (ReadActionCrossEditor(manager) || ReadMainCross(manager))
        {
            return;
        }

        AtkUnitBase* focusedAddon = manager->FocusedAddon;
        AtkResNode* cursorFocusNode = manager->CursorFocusNode;
        AtkResNode* cursorTarget = (nint)focusedAddon == 0 ? null : focusedAddon->CursorTarget;
        AtkResNode* focusNode = (nint)focusedAddon == 0 ? null : focusedAddon->FocusNode;
        // The manager's cursor node first, then the focused window's cursor target, then its focus
        // node; failing all three, the focused-units list.
        AtkResNode* chosen;
        string rule;
        if ((nint)cursorFocusNode != 0)
        {
            chosen = cursorFocusNode;
            rule = "CursorFocusNode";
        }
        else if ((nint)cursorTarget != 0)
        {
            chosen = cursorTarget;
            rule = "CursorTarget";
        }
        else if ((nint)focusNode != 0)
        {
            chosen = focusNode;
            rule = "FocusNode";
        }
        else
        {
            chosen = FromFocusedUnits(manager, out rule);
        }
        if ((nint)chosen == 0)
        {
            SettlePending(null, 0);
            HeartbeatLine(rule + "; " + Describe(manager, focusedAddon, cursorFocusNode, cursorTarget, focusNode));
            return;
        }

        AtkUnitBase* owner = OwnerOf(manager, chosen);
        if ((nint)owner == 0)
        {
            owner = focusedAddon;
        }
        // A node of a window that is not on screen is not where the player is.
        if ((nint)owner == 0 || !owner->IsReady || !owner->IsVisible)
        {
            HeartbeatLine($"node {chosen->NodeId} ({rule}) belongs to no window on screen");
            return;
        }
        string ownerName = NameOf(owner);
        uint chosenId = chosen->NodeId;
        SettlePending(chosen, chosenId);

        bool focusMoved = (nint)chosen != lastFocusNode || chosenId != lastFocusNodeId;
        // Both run on every audit, so a node reached for the first time records its starting
        // value and text.
        bool valueChanged = ValueChanged(chosen, owner);
        bool textChanged = TextChanged(chosen, owner);
        if (!focusMoved && !valueChanged && !textChanged && !handlers.WindowChanged(owner, ownerName))
        {
            HeartbeatLine($"{ownerName} node {chosenId} ({rule}) unchanged");
            return;
        }

        AtkResNode* widget = NodeText.ResolveFocusTarget(chosen, owner);
        if (!handlers.ReadyForSpeech(ownerName, owner, chosen, widget, out string reason))
        {
            // The focus is not taken as spoken, so the next audit asks again. Each reason is
            // logged once while it lasts.
            if (reason != pendingReadiness)
            {
                pendingReadiness = reason;
                log.Line($"    [waiting] {reason}");
            }
            return;
        }
        pendingReadiness = string.Empty;
        lastFocusNode = (nint)chosen;
        lastFocusNodeId = chosenId;
        log.Line($"[focus] {ownerName} node {chosenId} via {rule}" + (focusMoved ? string.Empty : " (changed in place)"));
        Describe(chosen, owner, ownerName, focusMoved);
    }

    // The loaded window whose node tree holds the node: the one whose root the node's parents lead to.
    private static AtkUnitBase* OwnerOf(RaptureAtkUnitManager* manager, AtkResNode* node)
    {
        AtkResNode* top = node;
        for (int depth = 0; depth < 64 && (nint)top->ParentNode != 0; depth++)
        {
            top = top->ParentNode;
        }
        Span<Pointer<AtkUnitBase>> units = manager->AllLoadedUnitsList.Entries;
        int count = Math.Min((int)manager->AllLoadedUnitsList.Count, units.Length);
        for (int i = 0; i < count; i++)
        {
            AtkUnitBase* unit = units[i].Value;
            if ((nint)unit != 0 && (nint)unit->RootNode == (nint)top)
            {
                return unit;
            }
        }
        return null;
    }

    private void Describe(AtkResNode* chosen, AtkUnitBase* owner, string ownerName, bool focusMoved)
    {
        AtkResNode* focusTarget = NodeText.ResolveFocusTarget(chosen, owner);

        // A window introduced before but not the source of the last spoken line.
        bool returningToAddon = introducedWindows.Contains(ownerName) && lastSpokenAddon != ownerName;

        FocusContext context = new(
            owner, ownerName, chosen, focusTarget, focusMoved, returningToAddon);
        DumpAncestry((nuint)focusTarget == 0 ? chosen : focusTarget, ownerName);
        handlers.Describe(context, announcement, fragments);

        // The cursor did not move but a value-bearing widget reports a value: only the value is said.
        if (!focusMoved && Widget.TryValue(focusTarget, out int value) && !string.IsNullOrWhiteSpace(announcement.Value))
        {
            string scrolled = announcement.Value;
            announcement.Reset();
            announcement.Value = scrolled;
            log.Debug($"    [value] the cursor did not move, so only \"{scrolled}\" is said");
        }

        if (announcement.Silent)
        {
            log.Debug($"    [silenced] \"{ownerName}\" says nothing here, by its own handler's decision");
            return;
        }

        // Typing into a field leaves the cursor where it is and only changes what the field holds;
        // TextChanged already decided what, if anything, to echo.
        if (!focusMoved && typedEcho is string echo)
        {
            announcement.Reset();
            announcement.Value = echo;
            // Cleared so that typing the same character twice is not taken for a repeat of the
            // last spoken item and dropped.
            lastSpoken = string.Empty;
            log.Debug($"    [typing] the cursor did not move, so only \"{echo}\" is said");
            Speak(owner, ownerName);
            return;
        }

        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            // A missing label is only reported. Other parts of the announcement may still be
            // spoken below.
            ReportSilentWidget(chosen, owner, ownerName, focusTarget);
        }
        // Nothing to say leaves pendingWindowProse and the introduced set untouched, so the window
        // is still introduced on its first audit that has something to say.
        if (!announcement.HasAnything)
        {
            return;
        }

        // The window's own text, when the handler supplied none.
        if (string.IsNullOrWhiteSpace(announcement.WindowText))
        {
            announcement.WindowText = PendingWindowText(owner, ownerName);
        }
        // Held until Speak actually sends the window text; only then does it become the remembered
        // prose for this window.
        pendingWindowProse = announcement.WindowText;

        // Add runs only when this is not the window last entered. It returns false for a window
        // already introduced, so introduction happens once until Forget removes the name.
        bool windowEntered = !string.Equals(ownerName, lastEnteredAddon, StringComparison.Ordinal)
            && introducedWindows.Add(ownerName);
        if (windowEntered)
        {
            lastHeading = string.Empty;
        }

        // Which section the focused row is in — only where the handler knows its sections.
        string heading = string.Empty;
        // Either the resolved widget or, when there is none, the node the cursor chose.
        if (handlers.HasGenericSectionHeading(ownerName, (nuint)focusTarget == 0 ? chosen : focusTarget))
        {
            try
            {
                heading = AtkMenu.HeadingFor((nuint)focusTarget == 0 ? chosen : focusTarget, owner, new Journalist(log.Line));
            }
            catch
            {
                // A heading that will not resolve is no heading.
            }
        }
        // A heading equal to the control's own label would be said twice.
        if (heading.Length > 0 && string.Equals(heading, announcement.Label, StringComparison.Ordinal))
        {
            log.Line("    [heading] \"" + heading + "\" is also this control's name — it has no name of its own");
            heading = string.Empty;
        }
        // Said once per section: every row in it would otherwise carry the same heading.
        if (heading.Length > 0 && !string.Equals(heading, lastHeading, StringComparison.Ordinal))
        {
            lastHeading = heading;
            announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText)
                ? heading
                : announcement.WindowText + ". " + heading;
        }
        else if (heading.Length == 0)
        {
            // Outside a section restarts the headings.
            lastHeading = string.Empty;
        }

        if (windowEntered)
        {
            lastEnteredAddon = ownerName;
            introducedAddresses[ownerName] = (nint)owner;
            DumpNeighbours(ownerName);
            string guide = Entering(owner);
            if (guide.Length > 0)
            {
                string windowText = announcement.WindowText;
                // A guide already contained in the window text is not added a second time.
                if (!string.IsNullOrWhiteSpace(windowText) && windowText.Contains(guide, StringComparison.Ordinal))
                {
                    announcement.WindowText = windowText;
                }
                else
                {
                    // The title and guide go before the window text. For example, guide "Title.
                    // Press X" and text "Prose" become "Title. Press X. Prose".
                    announcement.WindowText = string.IsNullOrWhiteSpace(windowText) ? guide : guide + ". " + windowText;
                }
            }
        }
        log.Debug($"    position: {announcement.Position ?? "none"}" + ((nuint)focusTarget == 0 ? string.Empty : $" (widget type {focusTarget->Type})"));
        Speak(owner, ownerName);
    }

    // A widget with no name: log what kind it is, and in developer mode the structure around it.
    private void ReportSilentWidget(AtkResNode* chosen, AtkUnitBase* owner, string ownerName, AtkResNode* widget)
    {
        string kind = "none";
        if (widget != null)
        {
            string resolved = Widget.TryResolve(widget, out _, out ComponentType widgetKind)
                ? widgetKind.ToString()
                : "unresolved";
            kind = $"{ownerName}:{(ushort)widget->Type}:{resolved}";
        }
        // Outside developer mode, or once 24 dumps are spent, only the one-line summary is
        // written.
        if (!Journal.Developer || failureDumps >= MaxFailureDumps)
        {
            log.Line($"    no name found ({kind})");
            return;
        }
        failureDumps++;
        log.Line($"    no name found — unnamed widget {kind}, row structure follows");
        if (!dumpedSilentKinds.Add(kind))
        {
            log.Debug("        (this kind has already been dumped once)");
            return;
        }
        // From the enclosing node when there is one.
        AtkResNode* subtreeRoot = chosen;
        if (widget != null)
        {
            // The parent is dumped so the widget is seen among its siblings.
            subtreeRoot = widget->ParentNode != null ? widget->ParentNode : widget;
        }
        NodeText.DumpTree(subtreeRoot, log.Line, 70);
    }

    // Fallback when nothing reports a focused node directly: the focused-units list, newest first.
    private AtkResNode* FromFocusedUnits(RaptureAtkUnitManager* manager, out string rule)
    {
        rule = "nothing focused anywhere";
        Span<Pointer<AtkUnitBase>> units = manager->FocusedUnitsList.Entries;
        // The reported count is clamped to the span length, so a larger count cannot index past
        // the entries.
        int count = Math.Min((int)manager->FocusedUnitsList.Count, units.Length);
        if (count == 0)
        {
            return null;
        }
        List<string>? describing = new(count);
        // Count-1 down to 0: the most recently focused unit is at the end.
        for (int i = count - 1; i >= 0; i--)
        {
            AtkUnitBase* unit = units[i].Value;
            if ((nint)unit == 0)
            {
                continue;
            }
            string name = NameOf(unit);
            AtkResNode* candidate;
            try
            {
                // The cursor target is preferred; the focus node is used only when there is no
                // cursor target.
                candidate = (nint)unit->CursorTarget != 0 ? unit->CursorTarget : unit->FocusNode;
            }
            catch
            {
                continue;
            }
            describing.Add((nint)candidate == 0 ? name + "(no node)" : $"{name}(node {candidate->NodeId})");
            if ((nint)candidate != 0)
            {
                AtkUnitBase* visible = manager->FocusedAddon;
                // A visible focused window without a node of its own owns focus: refuse the
                // background window's node.
                if ((nint)visible != 0 && visible != unit && visible->IsReady && visible->IsVisible
                    && (nint)visible->CursorTarget == 0 && (nint)visible->FocusNode == 0)
                {
                    string visibleName = NameOf(visible);
                    // The prefix keeps this key apart from plain addon names in the shared report
                    // set, so each background and visible pair is logged once.
                    string refused = "background:" + visibleName + ":" + name;
                    if (Journal.Developer && focusedUnitsReported.Add(refused))
                    {
                        log.Debug($"[focus] refusing {name}'s node while visible {visibleName} owns focus without one");
                    }
                    rule = "visible " + visibleName + " owns focus without a node";
                    return null;
                }
                rule = $"focusedUnitsList[{i}] {name}";
                if (Journal.Developer && focusedUnitsReported.Add(name))
                {
                    log.Debug($"[focus] nothing was directly focused, but \"{name}\" in the focused-units list had a node — using it");
                }
                return candidate;
            }
        }
        string all = string.Join(", ", describing);
        // Each distinct list of focused units is logged once per session.
        if (all.Length > 0 && focusedUnitsReported.Add(all))
        {
            log.Line("[focus] nothing focused: the client lists " + all + " as focused, none with a node");
        }
        return null;
    }

    private readonly HashSet<string> focusedUnitsReported = new(StringComparer.Ordinal);
    private readonly HashSet<string> dumpedAncestry = new(StringComparer.Ordinal);
    private readonly HashSet<string> dumpedNeighbours = new(StringComparer.Ordinal);

    private void SettlePending(AtkResNode* chosen, uint chosenId)
    {
        if (pendingItem.Length == 0)
        {
            return;
        }
        // Both the address and the node id must match, so a held item is never spoken for a
        // different node. Any move discards it for good.
        if ((nint)chosen != pendingNode || chosenId != pendingNodeId)
        {
            log.Debug($"    [settle] dropped \"{pendingItem}\" — the cursor moved on before it was due");
            pendingItem = string.Empty;
            return;
        }
        // Due once ticks reaches pendingDueTick. For example, held at tick 100 with a settle of 6,
        // it is spoken on the audit where ticks is 106 or later.
        if (ticks < pendingDueTick)
        {
            return;
        }
        string heard = pendingItem;
        pendingItem = string.Empty;
        lastSpoken = heard;
        lastSpokenAddon = pendingAddon;
        speech.Say(heard);
        log.Debug($"    [settle] SPOKEN: {heard}");
    }

    private void Speak(AtkUnitBase* owner, string ownerName)
    {
        // Window context first, then the selection, then any text the handler put on screen.
        string context = announcement.WindowText;
        string item = announcement.ComposeItem();
        string prose = announcement.ScreenProse;
        bool contextSpoken = false;
        if (!string.IsNullOrWhiteSpace(context))
        {
            // The context is only committed as spoken here, once speech is about to leave.
            if (pendingWindowProse is not null)
            {
                lastContextText = pendingWindowProse;
                proseSpokenFor[ownerName] = pendingWindowProse;
            }
            lastContextAddon = ownerName;
            lastContextAddonAddress = (nint)owner;
            speech.Say(context);
            log.Debug($"    WINDOW TEXT ({ownerName}): {context}");
            contextSpoken = true;
        }
        // A repeated item is suppressed only when no window text went out in this call. After
        // fresh window text, the same item is said again so it follows its context.
        bool duplicateItem = item == lastSpoken && !contextSpoken;
        int settle = handlers.SettleTicksFor(ownerName);

        // Holding for settle applies only when no window text was spoken now. Otherwise the item
        // goes out at once, queued behind that text.
        if (settle > 0 && item.Length > 0 && !duplicateItem && !contextSpoken)
        {
            pendingItem = item;
            pendingAddon = ownerName;
            pendingNode = lastFocusNode;
            pendingNodeId = lastFocusNodeId;
            pendingDueTick = ticks + settle;
            log.Debug($"    [settle] holding \"{item}\" for {settle} ticks to see whether the cursor stays");
        }
        else if (item.Length > 0 && !duplicateItem)
        {
            lastSpoken = item;
            lastSpokenAddon = ownerName;
            lastSpokenAddonAddress = (nint)owner;
            // Queued so the item comes after the window text sent just above, or after the
            // previous speech when the handler asks for that.
            if (contextSpoken || announcement.QueueBehindPrevious)
            {
                speech.SayQueued(item);
            }
            else
            {
                speech.Say(item);
            }
            log.Debug($"    SPOKEN: {item}");
        }
        if (string.IsNullOrWhiteSpace(prose))
        {
            return;
        }
        lastContextAddon = ownerName;
        lastContextAddonAddress = (nint)owner;
        // Screen prose leads only when neither window text nor an item went out in this call;
        // otherwise it queues behind them.
        if (item.Length == 0 && !contextSpoken)
        {
            speech.Say(prose);
        }
        else
        {
            speech.SayQueued(prose);
        }
        log.Debug($"    SCREEN TEXT ({ownerName}): {prose}");
    }

    // Whether a value-bearing widget's integer changed while the cursor stayed on the same node.
    private bool ValueChanged(AtkResNode* chosen, AtkUnitBase* owner)
    {
        if ((nuint)chosen == 0)
        {
            return false;
        }
        AtkResNode* node = NodeText.ResolveFocusTarget(chosen, owner);
        if ((nuint)node == 0 || !Widget.TryValue(node, out int value))
        {
            // Forgetting the node here means returning to it later records a fresh starting value
            // instead of comparing against a stale one.
            valueNode = 0;
            return false;
        }
        // A node seen for the first time only records its starting value.
        if ((nint)node != valueNode)
        {
            valueNode = (nint)node;
            lastValue = value;
            return false;
        }
        if (value == lastValue)
        {
            return false;
        }
        lastValue = value;
        return true;
    }

    private nint valueNode;
    private int lastValue;
    private nint textNode;
    private string lastText = string.Empty;

    // Whether the text of the widget under the cursor changed since the last audit; when typing echo
    // is on, the change is kept in typedEcho for Describe to speak.
    private bool TextChanged(AtkResNode* chosen, AtkUnitBase* owner)
    {
        // Cleared on every call, so an echo from an earlier audit can never reach Describe.
        typedEcho = null;
        if ((nuint)chosen == 0)
        {
            return false;
        }
        AtkResNode* node = NodeText.ResolveFocusTarget(chosen, owner);
        if ((nuint)node == 0 || !Widget.TryText(node, out string? text))
        {
            textNode = 0;
            lastText = string.Empty;
            return false;
        }
        // A field seen for the first time only records its text, so landing on a filled field
        // echoes nothing.
        if ((nint)node != textNode)
        {
            textNode = (nint)node;
            lastText = text;
            return false;
        }
        if (string.Equals(text, lastText, StringComparison.Ordinal))
        {
            return false;
        }
        string echo = Widget.EchoBetween(lastText, text);
        // The stored text follows the field even when echo is off, so turning echo on later
        // compares against the current contents.
        lastText = text;
        log.Debug($"    [typing] the field now holds \"{text}\", changed by \"{echo}\"");
        if (!config.EchoTyping)
        {
            return false;
        }
        typedEcho = echo;
        return true;
    }

    private string? typedEcho;

    // Walks the chosen node up its parents and logs each one. Once per window and node kind, in
    // developer mode only.
    private void DumpAncestry(AtkResNode* node, string ownerName)
    {
        if ((nuint)node == 0 || !Journal.Developer)
        {
            return;
        }
        string label;
        try
        {
            label = Widget.TryResolve(node, out _, out ComponentType kind)
                ? $"{ownerName}:{kind}"
                : $"{ownerName}:{(ushort)node->Type}";
        }
        catch
        {
            return;
        }
        // The label is added before the size check, so at most MaxFailureDumps (24) distinct
        // labels are dumped. Later ones are still recorded but return here.
        if (!dumpedAncestry.Add(label) || dumpedAncestry.Count > MaxFailureDumps)
        {
            return;
        }
        log.Debug($"    [ancestry] of {label}:");
        int depth = 0;
        // At most 16 levels are walked, which bounds the loop even if the parent chain does not
        // end.
        for (AtkResNode* n = node; (nuint)n != 0 && depth < 16; n = n->ParentNode, depth++)
        {
            string kind = $"{n->Type}";
            AtkComponentNode* component = n->GetAsAtkComponentNode();
            if ((nint)component != 0 && (nint)component->Component != 0)
            {
                try
                {
                    kind = component->Component->GetComponentType().ToString();
                }
                catch
                {
                    kind = "unreadable component";
                }
            }
            log.Debug($"    [ancestry]   {depth}: {kind} id={n->NodeId} " +
                $"x{(int)n->ScreenX} y{(int)n->ScreenY}");
        }
    }

    // Logs the visible windows and their text while entering a window, once per window.
    private void DumpNeighbours(string ownerName)
    {
        // Same pattern: at most MaxAddonDumps (12) windows have their neighbours logged, once
        // each.
        if (!Journal.Developer || !dumpedNeighbours.Add(ownerName) || dumpedNeighbours.Count > MaxAddonDumps)
        {
            return;
        }
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        if ((nint)manager == 0)
        {
            return;
        }
        log.Debug($"    [neighbours] windows on screen while in \"{ownerName}\":");
        Span<Pointer<AtkUnitBase>> units = manager->AllLoadedUnitsList.Entries;
        int count = Math.Min((int)manager->AllLoadedUnitsList.Count, units.Length);
        for (int i = 0; i < count; i++)
        {
            AtkUnitBase* unit = units[i].Value;
            if ((nint)unit == 0)
            {
                continue;
            }
            bool visible;
            try
            {
                visible = unit->IsVisible;
            }
            catch
            {
                continue;
            }
            if (!visible)
            {
                continue;
            }
            string label;
            try
            {
                label = NodeText.CollectContext(unit, contextFragments, null);
            }
            catch
            {
                label = "(unreadable)";
            }
            if (label.Length != 0)
            {
                log.Debug($"    [neighbours]   {NameOf(unit)}: {label}");
            }
        }
    }

    private string Entering(AtkUnitBase* owner)
    {
        List<string> parts = new(2);
        string title = WindowTitle(owner);
        if (title.Length > 0)
        {
            parts.Add(title);
        }
        // The game's own operation-guide line, when it is showing.
        string guide = OperationGuide();
        if (guide.Length > 0)
        {
            parts.Add(guide);
        }
        // Title and guide joined as "Title. Guide"; either may be missing, and both missing gives
        // an empty string.
        return string.Join(". ", parts);
    }

    // The window's own heading: the text collected from the window component's owner node.
    private string WindowTitle(AtkUnitBase* owner)
    {
        if ((nint)owner == 0 || (nint)owner->WindowNode == 0 || (nint)owner->WindowNode->Component == 0)
        {
            return string.Empty;
        }
        try
        {
            AtkComponentWindow* window = (AtkComponentWindow*)owner->WindowNode->Component;
            // The window component's owner node carries the title text.
            return NodeText.CollectFrom((AtkResNode*)window->OwnerNode, contextFragments);
        }
        catch
        {
            return string.Empty;
        }
    }

    // The text of the operation guide addon, read only while it is ready and visible.
    private string OperationGuide()
    {
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        if ((nint)manager == 0 || (nint)manager->AddonOperationGuide == 0)
        {
            return string.Empty;
        }
        AtkUnitBase* guide = (AtkUnitBase*)manager->AddonOperationGuide;
        try
        {
            // Readiness is checked inside the try, because reading a guide addon that is being
            // torn down may throw.
            if (!guide->IsReady || !guide->IsVisible || (nint)guide->RootNode == 0)
            {
                return string.Empty;
            }
            return NodeText.CollectFrom(guide->RootNode, contextFragments);
        }
        catch
        {
            return string.Empty;
        }
    }

    // Text a window put on screen, for handlers that use generic window prose. Null unless this
    // window's text was read and differs from what it said last.
    private string? PendingWindowText(AtkUnitBase* addon, string addonName)
    {
        if ((nint)addon == 0 || !handlers.HasGenericWindowProse(addonName))
        {
            return null;
        }
        string prose = NodeText.CollectContext(addon, contextFragments, handlers.SpokenByHandler(addonName));
        // Logged only; whatever text was collected before the budget ran out is still used.
        if (NodeText.Truncated)
        {
            log.Line("    [prose] ran out of budget walking \"" + addonName + "\" — some of its text was not reached");
        }
        if (prose.Length == 0)
        {
            return null;
        }
        // The same prose as last spoken for this window yields null, so reopening it with another
        // selection does not repeat it.
        if (proseSpokenFor.TryGetValue(addonName, out string? spoken) && spoken == prose)
        {
            return null;
        }
        return prose;
    }

    private readonly HashSet<string> visiblePickers = new(StringComparer.Ordinal);

    // Logs each CMF addon as it becomes visible, in developer mode only.
    private void NotePickers(RaptureAtkUnitManager* manager)
    {
        if (!Journal.Developer)
        {
            // Nobody is listening: drop the picker set, so the next appearance is logged again.
            visiblePickers.Clear();
            // Outside developer mode the set is emptied each audit, so it cannot hold names of
            // windows that closed meanwhile.
            return;
        }
        Span<Pointer<AtkUnitBase>> units = manager->AllLoadedUnitsList.Entries;
        int count = Math.Min((int)manager->AllLoadedUnitsList.Count, units.Length);
        HashSet<string> nowVisible = new(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            AtkUnitBase* unit = units[i].Value;
            if ((nint)unit == 0)
            {
                continue;
            }
            string name = NameOf(unit);
            if (!name.StartsWith("CMF", StringComparison.Ordinal))
            {
                continue;
            }
            bool visible;
            try
            {
                visible = unit->IsVisible && unit->IsReady;
            }
            catch
            {
                continue;
            }
            if (visible)
            {
                nowVisible.Add(name);
                if (visiblePickers.Add(name))
                {
                    log.Debug($"[opened] {name}");
                }
            }
        }
        // Names no longer visible are dropped, so a picker that hides and comes back is logged as
        // opened again.
        visiblePickers.IntersectWith(nowVisible);
    }

    // A single comparison per audit while the count has not changed.
    private void ReportAddonInventory(RaptureAtkUnitManager* manager)
    {
        NotePickers(manager);
        if (!Journal.Developer)
        {
            // Reset to -1 so that turning developer mode back on always logs the inventory once.
            lastAddonCount = -1;
            return;
        }
        int count = manager->AllLoadedUnitsList.Count;
        // Only a change in the count triggers the listing.
        if (count == lastAddonCount)
        {
            return;
        }
        lastAddonCount = count;
        log.Debug($"[tick {ticks}] loaded addons: {count}");
        Span<Pointer<AtkUnitBase>> units = manager->AllLoadedUnitsList.Entries;
        int shown = Math.Min(count, units.Length);
        for (int i = 0; i < shown; i++)
        {
            AtkUnitBase* unit = units[i].Value;
            if ((nint)unit == 0)
            {
                continue;
            }
            string name = NameOf(unit);
            bool visible = unit->IsVisible;
            log.Debug($"    {name}  visible={visible} id={unit->Id}");
            if (visible)
            {
                DumpOnce(unit, name);
            }
        }
    }

    // ActionCrossEditor has no item-list cursor. When it opens, its heading and selected action are
    // spoken; afterwards changes to the action and the per-slot instruction are.
    private bool ReadActionCrossEditor(RaptureAtkUnitManager* manager)
    {
        // While reading is turned off, the result still reports true whenever the editor is
        // focused, but nothing is read or spoken.
        if (crossEditorDisabled)
        {
            return NameOf(manager->FocusedAddon) == "ActionCrossEditor";
        }

        AtkUnitBase* editor = manager->GetAddonByName("ActionCrossEditor");
        if ((nint)editor == 0 || !editor->IsReady || !editor->IsVisible || (nint)editor->RootNode == 0)
        {
            // The editor's memory is forgotten only when an instance was being tracked; otherwise
            // only the local state is reset.
            if (crossEditorAddress != 0)
            {
                Forget("ActionCrossEditor");
            }
            crossEditorAddress = 0;
            crossEditorIntroduced = false;
            crossEditorHeading = crossEditorInstruction = crossEditorSelection = string.Empty;
            crossEditorRefusal = string.Empty;
            return false;
        }
        // A new instance of the editor replaces the old one, whose memory is forgotten first, so
        // the new one is introduced afresh.
        if ((nint)editor != crossEditorAddress)
        {
            if (crossEditorAddress != 0)
            {
                Forget("ActionCrossEditor");
            }
            crossEditorAddress = (nint)editor;
            crossEditorIntroduced = false;
            crossEditorHeading = crossEditorInstruction = crossEditorSelection = string.Empty;
            crossEditorRefusal = string.Empty;
        }
        // When the editor is merely visible but not focused, its tracked state is kept, so
        // focusing it again only announces changes.
        if ((nint)manager->FocusedAddon != (nint)editor)
        {
            return false;
        }

        // The editor is visible and focused. Cancel any _MainCross row movement before reading this editor.
        mainCrossActive = false;
        lastFocusNode = 0;
        lastFocusNodeId = 0;

        // Heading, instruction, and action are ULD nodes 3, 4, and 6. Verify the native pointers
        // match those nodes before reading.
        AddonActionCrossEditor* cross = (AddonActionCrossEditor*)editor;
        // The null checks follow the equality checks because two nulls compare equal. Any mismatch
        // or missing node refuses to read at all.
        if (cross->HeadingText != (AtkTextNode*)editor->GetNodeById(3) ||
            cross->InstructionText != (AtkTextNode*)editor->GetNodeById(4) ||
            cross->SelectedActionText != (AtkTextNode*)editor->GetNodeById(6) ||
            (nint)cross->HeadingText == 0 || (nint)cross->InstructionText == 0 ||
            (nint)cross->SelectedActionText == 0)
        {
            LogCrossEditorRefusal("native text pointers do not match direct ULD nodes 3, 4, and 6");
            return true;
        }

        string heading = NodeText.CollectFrom((AtkResNode*)cross->HeadingText, contextFragments);
        string instruction = NodeText.CollectFrom((AtkResNode*)cross->InstructionText, contextFragments);
        string action = NodeText.CollectFrom((AtkResNode*)cross->SelectedActionText, contextFragments);
        // An empty action is allowed, but the heading and instruction must both be showing before
        // anything is said.
        if (heading.Length == 0 || instruction.Length == 0)
        {
            LogCrossEditorRefusal("waiting for the displayed heading and assignment instruction");
            return true;
        }
        // Clearing the refusal lets the same refusal be logged again if it recurs after a
        // successful read.
        crossEditorRefusal = string.Empty;
        bool opened = !crossEditorIntroduced;
        bool headingChanged = heading != crossEditorHeading;
        bool instructionChanged = instruction != crossEditorInstruction;
        bool actionChanged = action != crossEditorSelection;
        // Nothing changed: handled, but silent.
        if (!opened && !headingChanged && !instructionChanged && !actionChanged)
        {
            return true;
        }
        crossEditorIntroduced = true;
        crossEditorHeading = heading;
        crossEditorInstruction = instruction;
        crossEditorSelection = action;

        // Opening repeats the editor's heading with the selected action; later moves announce only
        // what changed of instruction and action.
        lastEnteredAddon = "ActionCrossEditor";
        introducedWindows.Add("ActionCrossEditor");
        introducedAddresses["ActionCrossEditor"] = (nint)editor;
        announcement.Reset();
        // The heading is window text only on opening; later changes carry no window text, so Speak
        // sends the action without context.
        if (opened)
        {
            announcement.WindowText = heading;
        }
        pendingWindowProse = announcement.WindowText;
        if (opened || actionChanged)
        {
            announcement.Label = action;
        }
        if (opened || instructionChanged)
        {
            announcement.ScreenProse = instruction;
        }
        log.Debug($"[ActionCrossEditor] heading={heading}; action={action}; instruction={instruction}");
        // Speak decides between saying and queueing, and records what was spoken, exactly as for
        // ordinary windows.
        Speak(editor, "ActionCrossEditor");
        return true;
    }

    private void LogCrossEditorRefusal(string reason)
    {
        // Each refusal is logged once until the reason changes or a read succeeds.
        if (reason == crossEditorRefusal)
        {
            return;
        }
        crossEditorRefusal = reason;
        log.Line("[ActionCrossEditor] no speech: " + reason);
    }

    private bool ReadMainCross(RaptureAtkUnitManager* manager)
    {
        AtkUnitBase* addon = manager->GetAddonByName("_MainCross");
        if ((nint)addon == 0 || !addon->IsReady || !addon->IsVisible)
        {
            if (mainCrossAddress != 0)
            {
                Forget("_MainCross");
            }
            mainCrossAddress = 0;
            mainCrossActive = false;
            mainCrossIntroduced = false;
            mainCrossGroup = mainCrossRow = -1;
            mainCrossSection = mainCrossLabel = mainCrossDescription = mainCrossRefusal = string.Empty;
            // Everything, including the last refusal, is reset when _MainCross disappears, so a
            // refusal is logged again on the next appearance.
            return false;
        }
        if ((nint)addon != mainCrossAddress)
        {
            mainCrossAddress = (nint)addon;
            mainCrossIntroduced = false;
            mainCrossGroup = mainCrossRow = -1;
            // A new instance starts with no remembered row, so its first read counts as an
            // opening; the last refusal is kept.
            mainCrossSection = mainCrossLabel = mainCrossDescription = string.Empty;
        }

        // Only while _MainCross itself is focused and the game reports no cursor node of its own.
        if ((nint)manager->FocusedAddon != (nint)addon || (nint)manager->CursorFocusNode != 0)
        {
            mainCrossActive = false;
            return false;
        }
        // 'activated' is true on the first audit of each focused stretch, so regaining focus
        // re-announces even an unchanged row.
        bool activated = !mainCrossActive;
        mainCrossActive = true;
        lastFocusNode = 0;
        lastFocusNodeId = 0;

        // Checked after activation, so while refused the watcher still claims the frame and stays
        // silent instead of falling back to ordinary audits.
        if (mainCrossBuildRefusal.Length > 0)
        {
            LogMainCrossRefusal(mainCrossBuildRefusal);
            return true;
        }

        if (!MainCrossSelection.TryRead(addon, contextFragments, out MainCrossSelection.Snapshot snapshot, out string refusal))
        {
            LogMainCrossRefusal(refusal);
            return true;
        }
        mainCrossRefusal = string.Empty;

        bool opened = !mainCrossIntroduced;
        bool groupChanged = snapshot.Group != mainCrossGroup;
        bool rowChanged = snapshot.Row != mainCrossRow;
        bool sectionChanged = snapshot.Section != mainCrossSection;
        bool labelChanged = snapshot.Label != mainCrossLabel;
        bool descriptionChanged = snapshot.Description != mainCrossDescription;
        // Unchanged and not newly activated: handled, with nothing said.
        if (!opened && !activated && !groupChanged && !rowChanged && !sectionChanged && !labelChanged && !descriptionChanged)
        {
            return true;
        }

        mainCrossIntroduced = true;
        mainCrossGroup = snapshot.Group;
        mainCrossRow = snapshot.Row;
        mainCrossSection = snapshot.Section;
        mainCrossLabel = snapshot.Label;
        mainCrossDescription = snapshot.Description;

        lastEnteredAddon = "_MainCross";
        introducedWindows.Add("_MainCross");
        introducedAddresses["_MainCross"] = (nint)addon;
        announcement.Reset();
        if (opened)
        {
            // Opening says the title with the section; later, the section alone is said when focus
            // returns or the group or section changes.
            announcement.WindowText = snapshot.Title + ". " + snapshot.Section;
        }
        else if (activated || groupChanged || sectionChanged)
        {
            announcement.WindowText = snapshot.Section;
        }
        pendingWindowProse = announcement.WindowText;
        announcement.Label = snapshot.Label;
        announcement.Description = config.SpeakDescriptions ? snapshot.Description : null;
        // The row is zero-based, so row 0 of 8 is given as position 1 of 8.
        announcement.Position = AccessibilityText.Position(snapshot.Row + 1, snapshot.Count);
        log.Debug($"[MainCross] group {snapshot.Group + 1} of 7, row {snapshot.Row + 1} of {snapshot.Count}: {snapshot.Section}, {snapshot.Label}; {snapshot.Description}");
        Speak(addon, "_MainCross");
        // A once-per-window hint queued behind its first label, kept out of the composed item so it is
        // not repeated on every row.
        if (opened && snapshot.Hint.Length > 0)
        {
            // Queued after Speak so it follows the first label instead of replacing it.
            speech.SayQueued(snapshot.Hint);
        }
        return true;
    }

    private void LogMainCrossRefusal(string reason)
    {
        if (reason == mainCrossRefusal)
        {
            return;
        }
        mainCrossRefusal = reason;
        log.Line("[MainCross] no speech: " + reason);
    }

    // One dump per addon name per session.
    private void DumpOnce(AtkUnitBase* addon, string name)
    {
        if (!Journal.Developer)
        {
            return;
        }
        // The cap keeps the log a log.
        if (dumpedAddons.Count >= MaxAddonDumps || !dumpedAddons.Add(name))
        {
            return;
        }
        log.Debug($"    --- structure of \"{name}\" ---");
        if ((nint)addon->RootNode == 0)
        {
            log.Debug("        (no root node)");
        }
        else
        {
            NodeText.DumpTree(addon->RootNode, log.Line, 160);
        }
        log.Debug($"    --- end \"{name}\" ---");
    }

    // One line every HeartbeatTicks ticks, and only the first MaxHeartbeats of those.
    private bool ShouldHeartbeat() => ticks % HeartbeatTicks == 0 && heartbeats < MaxHeartbeats;

    private void HeartbeatLine(string state)
    {
        if (Journal.Developer && ShouldHeartbeat())
        {
            heartbeats++;
            log.Debug($"[tick {ticks}] steady: {state}");
        }
    }

    // The focus state as one diagnostic line.
    private static string Describe(RaptureAtkUnitManager* manager, AtkUnitBase* focusedAddon, AtkResNode* cursorFocusNode, AtkResNode* cursorTarget, AtkResNode* focusNode) =>
        $"FocusedAddon={NameOf(focusedAddon)} " +
        $"CursorFocusNode=0x{(nint)cursorFocusNode:x} " +
        $"CursorTarget=0x{(nint)cursorTarget:x} " +
        $"FocusNode=0x{(nint)focusNode:x} " +
        $"focusedList={manager->FocusedUnitsList.Count}";

    // An addon's name, for diagnostics.
    private static string NameOf(AtkUnitBase* addon)
    {
        if ((nint)addon == 0)
        {
            return "(none)";
        }
        try
        {
            string fixedName = addon->NameString;
            // An empty name is reported as "(unnamed)", so log lines never show a blank name.
            return string.IsNullOrEmpty(fixedName) ? "(unnamed)" : fixedName;
        }
        catch
        {
            return "(unreadable)";
        }
    }

    // Manual diagnostics, wired to a guarded command.
    public string DumpFocused()
    {
        RaptureAtkUnitManager* manager = RaptureAtkUnitManager.Instance();
        if ((nint)manager == 0)
        {
            return "the UI manager is not available yet";
        }
        AtkUnitBase* addon = manager->FocusedAddon;
        if ((nint)addon == 0)
        {
            return "no addon currently has focus";
        }
        string name = NameOf(addon);
        // Removing the name lets a manual request repeat a dump, but the cap in DumpOnce still
        // applies.
        dumpedAddons.Remove(name); // explicit request — dump it even if it fired before
        log.DebugSection($"manual dump of \"{name}\"");
        DumpOnce(addon, name);
        if (Journal.Developer && !dumpedAddons.Contains(name))
        {
            return $"\"{name}\" was not dumped: the limit of {MaxAddonDumps} addon dumps has been reached";
        }
        return $"dumped \"{name}\" to {log.Path}";
    }
}
