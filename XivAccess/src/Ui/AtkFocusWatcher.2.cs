using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;

namespace XivAccess.Ui;

// Watches keyboard focus moving between addons and widgets, announces what the player is standing on
// through the screen reader, and logs each step to the journal.
//
// Keyboard focus, which is what Tab moves, is the thing watched rather than the mouse.
internal sealed unsafe partial class AtkFocusWatcher
{
    private const int MaxConsecutiveErrors = 5;
    private const int HeartbeatTicks = 300;       // proves the watcher is still running
    private const int MaxHeartbeats = 60;         // then goes quiet rather than logging for an hour
    private const int MaxAddonDumps = 12;         // bounds the deep dumps, so a bad folder cannot flood the log
    private const int MaxTeardownWaitTicks = 120; // for an addon gone while the UI manager is unavailable
    private const int MaxFailureDumps = 24;       // unnamed widgets reported in full at most this often

    private readonly Journal log;
    private readonly Speech.ScreenReader speech;
    private readonly Configuration config;
    private readonly Action<string> logError;
    private bool disabled;
    private int consecutiveErrors;
    private int ticks;
    private int heartbeats;
    private int failureDumps;
    private int menuProbeReports;
    private bool? menuProbeCrossEdit;
    private readonly HashSet<string> dumpedSilentKinds = new(StringComparer.Ordinal);
    private readonly HashSet<string> dumpedAddons = new(StringComparer.Ordinal);
    private readonly Announcement announcement = new();
    private readonly Dictionary<string, string> menuProbeFocus = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> menuProbeText = new(StringComparer.Ordinal);
    private readonly HashSet<string> menuProbeVisible = new(StringComparer.Ordinal);
    private int mainCrossGroup = -1;
    private int mainCrossRow = -1;
    private string mainCrossSection = string.Empty;
    private string mainCrossLabel = string.Empty;
    private string mainCrossDescription = string.Empty;
    private string mainCrossRefusal = string.Empty;
    private readonly string mainCrossBuildRefusal;
    private nint mainCrossAddress;
    private bool mainCrossActive;
    private bool mainCrossIntroduced;
    private bool mainCrossDisabled;
    private nint crossEditorAddress;
    private bool crossEditorIntroduced;
    private bool crossEditorDisabled;
    private string crossEditorHeading = string.Empty;
    private string crossEditorInstruction = string.Empty;
    private string crossEditorSelection = string.Empty;
    private string crossEditorRefusal = string.Empty;
    private nint lastFocusNode;
    private uint lastFocusNodeId;
    private string lastSpoken = string.Empty;
    private nint lastSpokenAddonAddress;
    private string lastContextText = string.Empty;
    private nint lastContextAddonAddress;

    // The addon each prose string went out under. A window's text belongs to its own addon and is
    // said once per visit, so a different addon owning the same string is a new announcement, not a
    // repeat. Keyed by name rather than held in one field because prose is recorded only here, at the
    // moment it is read, which means every path that binds an address to a name has to forget first;
    // leaving a name bound across that gap would let a fresh allocation at an old address match.
    private readonly Dictionary<string, string> proseSpokenFor = new(StringComparer.Ordinal);

    private int lastAddonCount = -1;
    private string lastSpokenAddon = string.Empty;
    private string lastContextAddon = string.Empty;
    private string lastEnteredAddon = string.Empty;
    private readonly HashSet<string> introducedWindows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, nint> introducedAddresses = new(StringComparer.Ordinal);
    private string pendingReadiness = string.Empty;
    private string lastHeading = string.Empty;
    private readonly List<(string AddonName, bool Definite, int Ticks)> pendingGone = new();

    private readonly List<(uint Priority, string Text)> fragments = new();
    private readonly List<(uint Priority, string Text)> contextFragments = new();
    private readonly HashSet<string> focusedUnitsReported = new(StringComparer.Ordinal);
    private nint valueNode;
    private int lastValue;
    private nint textNode;
    private string lastText = string.Empty;
    private string typedEcho;            // non-null only while the field just changed under the player's own hand
    private readonly HashSet<string> dumpedAncestry = new(StringComparer.Ordinal);
    private readonly HashSet<string> dumpedNeighbours = new(StringComparer.Ordinal);
    private readonly HashSet<string> visiblePickers = new(StringComparer.Ordinal);
    private string pendingItem = string.Empty;
    private string pendingAddon = string.Empty;
    private nint pendingNode;
    private uint pendingNodeId;
    private int pendingDueTick;
    private string pendingWindowProse;
    private readonly AddonHandlers handlers;

    public AtkFocusWatcher(Journal log, Speech.ScreenReader speech, Configuration config, Action<string> logError)
    {
        this.log = log;
        this.speech = speech;
        this.config = config;
        this.logError = logError;
        handlers = new AddonHandlers(log, config);
        mainCrossBuildRefusal = MainCrossSelection.BuildRefusal();
    }

    // Forgets the node last observed, so the next observation speaks again.
    public void InvalidateSelection()
    {
        lastFocusNode = 0;
        lastFocusNodeId = 0;
    }

    // Records that an addon went away. Only counts if that addon is one we hold state for; every
    // other addon in the game must not disturb us. Whether it has really gone is observed later, in
    // ProcessPendingTeardowns.
    public void NoteWindowGone(string addonName, nint address, bool definite)
    {
        if (disabled || string.IsNullOrEmpty(addonName))
        {
            return;
        }

        if (!Remembers(addonName))
        {
            return;
        }

        // A different unit under the same name going away leaves ours untouched.
        if (address != 0 && !IsRememberedAddress(addonName, address))
        {
            log.Line("[gone?] a different \"" + addonName + "\" went away — ours is untouched");
            return;
        }

        for (var i = 0; i < pendingGone.Count; i++)
        {
            if (string.Equals(pendingGone[i].AddonName, addonName, StringComparison.Ordinal))
            {
                // A definite report upgrades an uncertain one that is already queued and keeps its
                // tick count; an uncertain report never downgrades a definite one.
                if (definite)
                {
                    pendingGone[i] = (addonName, true, pendingGone[i].Ticks);
                }

                return;
            }
        }

        pendingGone.Add((addonName, definite, 0));
    }

    // Whether Forget would change anything. A destruction we have no state for must not enter the
    // queue at all, or this list fills with addons we never spoke about.
    private bool Remembers(string addonName)
    {
        return introducedAddresses.ContainsKey(addonName)
            || string.Equals(addonName, lastContextAddon, StringComparison.Ordinal)
            || string.Equals(addonName, lastSpokenAddon, StringComparison.Ordinal);
    }

    // Whether the address being torn down is the one we are holding state for.
    private bool IsRememberedAddress(string addonName, nint address)
    {
        if (introducedAddresses.TryGetValue(addonName, out var introduced))
        {
            return introduced == address;
        }

        if (string.Equals(addonName, lastContextAddon, StringComparison.Ordinal) && lastContextAddonAddress == address)
        {
            return true;
        }

        return string.Equals(addonName, lastSpokenAddon, StringComparison.Ordinal) && lastSpokenAddonAddress == address;
    }

    // Forgetting is not immediate: a window that closed or hid may be on screen again a moment later,
    // and only a confirmed close, observed on the UI thread, may cause it.
    private void ProcessPendingTeardowns()
    {
        if (pendingGone.Count == 0)
        {
            return;
        }

        var manager = RaptureAtkUnitManager.Instance();

        // Walked backwards because entries are removed by index during the loop.
        for (var i = pendingGone.Count - 1; i >= 0; i--)
        {
            var (addonName, definite, ticks) = pendingGone[i];

            // Something else may already have forgotten this name since it was queued, in which
            // case there is nothing left to confirm.
            if (!Remembers(addonName))
            {
                pendingGone.RemoveAt(i);
                continue;
            }

            if (!definite)
            {
                // The manager is read once per call, so every pending entry in one pass sees the
                // same availability.
                if (manager == null)
                {
                    // Without the manager we cannot observe recovery, so after the wait the state is
                    // kept rather than forgotten.
                    if (ticks >= MaxTeardownWaitTicks)
                    {
                        // After MaxTeardownWaitTicks ticks, 120 by default, the entry is dropped
                        // without forgetting, so a window that never really left is not spoken
                        // from the top again.
                        log.Line($"[gone?] \"{addonName}\" — no UI manager for {ticks} ticks, giving up on confirming it left; keeping what was said");
                        pendingGone.RemoveAt(i);
                        continue;
                    }

                    pendingGone[i] = (addonName, false, ticks + 1);
                    continue;
                }

                var addon = manager->GetAddonByName(addonName, 1);

                if (addon != null && addon->IsReady && addon->IsVisible)
                {
                    // The visible unit is ours only if its address is still the one we remembered;
                    // the same name at a new address is a re-created window.
                    if (IsRememberedAddress(addonName, (nint)addon))
                    {
                        log.Line("[gone?] \"" + addonName + "\" closed or hid but is on screen again — keeping what was said");
                        pendingGone.RemoveAt(i);
                        continue;
                    }

                    // A different unit is ready and visible under the same name; ours has still gone.
                    log.Line("[gone] a different \"" + addonName + "\" is on screen — the one we spoke about has gone");
                }
                else
                {
                    log.Line(addon == null
                        ? "[gone] \"" + addonName + "\" is no longer loaded"
                        : "[gone] \"" + addonName + "\" is loaded but not ready or not visible");
                }
            }
            else
            {
                log.Line("[gone] \"" + addonName + "\" was destroyed");
            }

            // Forget runs before the entry is removed; Remembers turns false for this name
            // afterwards, so later duplicates are simply dropped.
            Forget(addonName);
            pendingGone.RemoveAt(i);
        }
    }

    // The prose is forgotten deliberately. A UI reload destroys and re-creates a window, so addon
    // NAMES are reused and the same name means a different thing afterwards. Remembering the text
    // would silence the window the second time the player opened it.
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
        introducedAddresses.Remove(addonName);
        proseSpokenFor.Remove(addonName);
        handlers.Forget(addonName);
        log.Line("    forgot what was said for \"" + addonName + "\" — returning to it will speak again");
        // Also clears the remembered focus node, so whatever is focused next is described in full
        // and not treated as a repeat.
        InvalidateSelection();
    }

    // Exposed so Status can say the watcher has stopped, rather than going silent with no reason.
    public bool Disabled => disabled;

    // The item last spoken; empty when nothing was spoken or it was forgotten.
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
            // Only a sample that completes resets the count, so five failures in a row are needed
            // to disable the watcher, not five in total.
            consecutiveErrors = 0;
        }
        catch (Exception ex)
        {
            consecutiveErrors++;
            // Logging is wrapped as well, so a failing journal cannot raise a second exception out
            // of the update.
            try { log.Line($"[error] {ex.GetType().Name}: {ex.Message}"); } catch { }

            if (consecutiveErrors >= MaxConsecutiveErrors)
            {
                // Disabling is permanent for this instance; OnUpdate and NoteWindowGone return
                // early from then on.
                disabled = true;
                logError($"UI watcher disabled after {MaxConsecutiveErrors} consecutive errors: {ex.Message}");
                log.Line($"--- UI watcher disabled after {MaxConsecutiveErrors} consecutive errors ---");
            }
        }
    }

    private void Describe(
        AtkResNode* chosen,
        AtkUnitBase* owner,
        string ownerName,
        bool focusMoved
    )
    {
        // What the player is actually standing on. A container and its first button had the same
        // rectangle, and reading the container meant hearing the same thing twice.
        var widget = NodeText.ResolveFocusTarget(chosen, owner);

        // A window already introduced, but not the one last spoken, is given its context only.
        var contextOnly = introducedWindows.Contains(ownerName)
            && lastSpokenAddon != ownerName;

        var focusContext = new FocusContext(owner, ownerName, chosen, widget, focusMoved, contextOnly);

        DumpAncestry(widget == null ? chosen : widget, ownerName);

        handlers.Describe(focusContext, announcement, fragments);

        // A value changed under a cursor that did not move is still news: a slider's position is a
        // number rather than a label.
        if (!focusMoved && Widget.TryValue(widget, out var changedValue) && !string.IsNullOrWhiteSpace(announcement.Value))
        {
            var value = announcement.Value;
            announcement.Reset();
            announcement.Value = value;
            log.Line($"    [value] the cursor did not move, so only \"{value}\" is said");
        }

        // Checked after the value path on purpose: a handler's silence still wins over a value
        // change.
        if (announcement.Silent)
        {
            log.Line($"    [silenced] \"{ownerName}\" says nothing here, by its own handler's decision");
            return;
        }

        // Typing into a field the cursor is resting in: only what was typed is said.
        if (!focusMoved && typedEcho != null)
        {
            var echo = typedEcho;
            announcement.Reset();
            announcement.Value = echo;
            lastSpoken = string.Empty;
            log.Line($"    [typing] the cursor did not move, so only \"{echo}\" is said");
            Speak(owner, ownerName);
            return;
        }

        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            ReportSilentWidget(chosen, owner, ownerName, widget);
        }

        if (!announcement.HasAnything)
        {
            return;
        }

        // A handler that gathered no window text of its own gets the window's generic prose.
        if (string.IsNullOrWhiteSpace(announcement.WindowText))
        {
            announcement.WindowText = PendingWindowText(owner, ownerName);
        }

        // Kept aside so Speak can record the prose that was actually voiced, before a heading or
        // opening is appended to the window text.
        pendingWindowProse = announcement.WindowText;

        // Entered means gained keyboard focus. The window's introduction is spoken once per visit,
        // not once per Tab press. Without this, pressing Tab became a tour of the window's heading
        // rather than a guide through it.
        var entered = !string.Equals(ownerName, lastEnteredAddon, StringComparison.Ordinal) && introducedWindows.Add(ownerName);
        if (entered)
        {
            // A new window clears the last heading, so its first section heading is spoken even if
            // an earlier window used the same words.
            lastHeading = string.Empty;
        }

        var sectionHeading = string.Empty;
        if (handlers.HasGenericSectionHeading(ownerName, widget == null ? chosen : widget))
        {
            try
            {
                sectionHeading = AtkMenu.HeadingFor(widget == null ? chosen : widget, owner, log.Line);
            }
            catch
            {
            }
        }

        // A heading that is also the control's own name is not a new piece of context.
        if (sectionHeading.Length > 0 && string.Equals(sectionHeading, announcement.Label, StringComparison.Ordinal))
        {
            log.Line($"    [heading] \"{sectionHeading}\" is also this control's name — it has no name of its own");
            sectionHeading = string.Empty;
        }

        if (sectionHeading.Length > 0 && !string.Equals(sectionHeading, lastHeading, StringComparison.Ordinal))
        {
            lastHeading = sectionHeading;
            announcement.WindowText = string.IsNullOrWhiteSpace(announcement.WindowText) ? sectionHeading : announcement.WindowText + ". " + sectionHeading;
        }
        else if (sectionHeading.Length == 0)
        {
            // Leaving every section clears the heading, so entering the same section again speaks
            // it.
            lastHeading = string.Empty;
        }

        if (entered)
        {
            lastEnteredAddon = ownerName;
            // The address is bound at the same moment as the name, so a later teardown can tell
            // this unit apart from a re-created one.
            introducedAddresses[ownerName] = (nint)owner;
            DumpNeighbours(ownerName);

            // The contextual beat when a window opens: what it is, and what the player needs. Added to
            // the window's reading so the two are spoken as one piece, and only ever on this first one.
            var opening = Entering(owner);
            if (opening.Length > 0)
            {
                // A reading that already holds the opening is not prefixed with it a second time.
                var objectWindow = announcement.WindowText;
                // A window whose prose already contains its title and guide would otherwise hear
                // them twice.
                if (!string.IsNullOrWhiteSpace(objectWindow) && objectWindow.Contains(opening, StringComparison.Ordinal))
                {
                    announcement.WindowText = objectWindow;
                }
                else
                {
                    announcement.WindowText = string.IsNullOrWhiteSpace(objectWindow) ? opening : opening + ". " + objectWindow;
                }
            }
        }

        log.Line($"    position: {announcement.Position ?? "none"}{(widget == null ? string.Empty : $" (widget type {widget->Type})")}");

        Speak(owner, ownerName);
    }

    // A widget that is traversable but has no text. NodeText.DumpTree writes the structure around it
    // to the plugin's log. Dumped once per container type, and capped, so a busy window cannot flood
    // the log; when the cap is hit the existing dumps still say what the structure looks like.
    private void ReportSilentWidget(
        AtkResNode* chosen,
        AtkUnitBase* owner,
        string ownerName,
        AtkResNode* widget
    )
    {
        var kind = "none";
        if (widget != null)
        {
            kind = Widget.TryResolve(widget, out _, out var type) ? type.ToString() : "unresolved";
            kind = $"{ownerName}:{(ushort)widget->Type}:{kind}";
        }

        if (failureDumps >= MaxFailureDumps)
        {
            log.Line($"    no name found ({kind})");
            return;
        }

        // The budget counts every unnamed widget, including repeats of a kind already dumped, so
        // 24 silent widgets end all dumping.
        failureDumps++;
        log.Line($"    no name found — unnamed widget {kind}, row structure follows");

        if (!dumpedSilentKinds.Add(kind))
        {
            log.Line("        (this kind has already been dumped once)");
            return;
        }

        var root = chosen;
        if (widget != null)
        {
            // The parent is dumped instead of the widget, so its row siblings appear and the
            // structure of the row can be seen.
            root = widget->ParentNode != null ? widget->ParentNode : widget;
        }

        NodeText.DumpTree(root, log.Line, 70);
    }

    // The node the player is standing on, from the units the client lists as focused. Walked
    // backwards on purpose, so the most recently added - the most recently focused - wins a tie.
    private AtkResNode* FromFocusedUnits(RaptureAtkUnitManager* manager, out string rule)
    {
        rule = "nothing focused anywhere";

        var focusedUnitsEntries = manager->FocusedUnitsList.Entries;
        // Clamped to the backing array, so a count larger than the entries cannot index past the
        // end.
        var count = Math.Min(manager->FocusedUnitsList.Count, focusedUnitsEntries.Length);
        if (count == 0)
        {
            return null;
        }

        var names = new List<string>(count);

        for (var i = count - 1; i >= 0; i--)
        {
            var unit = focusedUnitsEntries[i].Value;
            if (unit == null)
            {
                continue;
            }

            var name = NameOf(unit);
            AtkResNode* nodeHere;
            try
            {
                // CursorTarget is preferred over FocusNode when a unit has both.
                nodeHere = unit->CursorTarget != null ? unit->CursorTarget : unit->FocusNode;
            }
            catch
            {
                continue;
            }

            names.Add(nodeHere == null ? name + "(no node)" : $"{name}(node {nodeHere->NodeId})");

            if (nodeHere == null)
            {
                continue;
            }

            var focusedAddon = manager->FocusedAddon;

            // A background unit is not one the player is working in. A visible window in front that
            // owns focus without a node of its own disowns the claim.
            if (focusedAddon != null && focusedAddon != unit && focusedAddon->IsReady && focusedAddon->IsVisible && focusedAddon->CursorTarget == null && focusedAddon->FocusNode == null)
            {
                var focusedName = NameOf(focusedAddon);
                var declaration = "background:" + focusedName + ":" + name;
                // Each distinct refusal or fallback is logged once, keyed by its text, so a held
                // focus does not repeat it every tick.
                if (focusedUnitsReported.Add(declaration))
                {
                    log.Line($"[focus] refusing {name}'s node while visible {focusedName} owns focus without one");
                }

                rule = "visible " + focusedName + " owns focus without a node";
                return null;
            }

            rule = $"focusedUnitsList[{i}] {name}";
            if (focusedUnitsReported.Add(name))
            {
                log.Line($"[focus] nothing was directly focused, but \"{name}\" in the focused-units list had a node — using it");
            }

            return nodeHere;
        }

        var joined = string.Join(", ", names);
        if (joined.Length > 0 && focusedUnitsReported.Add(joined))
        {
            log.Line($"[focus] nothing focused: the client lists {joined} as focused, none with a node");
        }

        return null;
    }

    // A cursor that moved off the pending node cancels what was pending, whatever else happened.
    private void SettlePending(AtkResNode* chosen, uint chosenId)
    {
        if (pendingItem.Length == 0)
        {
            return;
        }

        // Node address and node id are both compared, so a node freed and re-allocated at the same
        // address with a new id still cancels.
        if ((nint)chosen != pendingNode || chosenId != pendingNodeId)
        {
            log.Line($"    [settle] dropped \"{pendingItem}\" — the cursor moved on before it was due");
            pendingItem = string.Empty;
            return;
        }

        if (ticks < pendingDueTick)
        {
            return;
        }

        // The cursor has rested, so this is what was settled on and not one the player passed over.
        var afterSettle = pendingItem;
        pendingItem = string.Empty;
        // Only the text and addon are recorded; lastSpokenAddonAddress keeps its earlier value.
        lastSpoken = afterSettle;
        lastSpokenAddon = pendingAddon;
        speech.Say(afterSettle);
        log.Line($"    [settle] SPOKEN: {afterSettle}");
    }

    // Speaks an addon's own description and/or label. A later announcement interrupts an earlier one,
    // but this is one announcement: both pieces come from one window, so the item is queued behind
    // the window text rather than cutting it off.
    private unsafe void Speak(AtkUnitBase* owner, string ownerName)
    {
        var description = announcement.WindowText;
        var item = announcement.ComposeItem();
        var screenProse = announcement.ScreenProse;
        var queuedScreenProse = false;

        if (!string.IsNullOrWhiteSpace(description))
        {
            // Prose is recorded against this addon only when a description is actually spoken, so
            // text that was never voiced is not later suppressed as already said.
            if (pendingWindowProse != null)
            {
                lastContextText = pendingWindowProse;
                proseSpokenFor[ownerName] = pendingWindowProse;
            }

            lastContextAddon = ownerName;
            lastContextAddonAddress = (nint)owner;
            speech.Say(description);
            log.Line("    WINDOW TEXT (" + ownerName + "): " + description);

            queuedScreenProse = true;
        }

        // Window text being spoken forces the item through even when it matches the last one, so a
        // re-entered window still names the control it lands on.
        var unchanged = item == lastSpoken && !queuedScreenProse;

        // Some windows hold an item until the cursor has rested on it.
        var settleTicks = handlers.SettleTicksFor(ownerName);
        // A settled item is held only when no window text went out ahead of it; an item that
        // follows window text is never delayed.
        var settling = settleTicks > 0 && item.Length > 0 && !unchanged && !queuedScreenProse;

        if (settling)
        {
            pendingItem = item;
            pendingAddon = ownerName;
            pendingNode = lastFocusNode;
            pendingNodeId = lastFocusNodeId;
            pendingDueTick = ticks + settleTicks;
            log.Line($"    [settle] holding \"{item}\" for {settleTicks} ticks to see whether the cursor stays");
        }

        if (item.Length > 0 && !unchanged && !settling)
        {
            lastSpoken = item;
            lastSpokenAddon = ownerName;
            lastSpokenAddonAddress = (nint)owner;

            // Queued behind the window text, so the first Say is not interrupted by the item.
            if (queuedScreenProse || announcement.QueueBehindPrevious)
            {
                speech.SayQueued(item);
            }
            else
            {
                speech.Say(item);
            }

            log.Line("    SPOKEN: " + item);
        }

        if (string.IsNullOrWhiteSpace(screenProse))
        {
            return;
        }

        lastContextAddon = ownerName;
        lastContextAddonAddress = (nint)owner;

        // Screen text waits behind anything said above it, and interrupts only when it is alone.
        if (item.Length == 0 && !queuedScreenProse)
        {
            speech.Say(screenProse);
        }
        else
        {
            speech.SayQueued(screenProse);
        }

        log.Line("    SCREEN TEXT (" + ownerName + "): " + screenProse);
    }

    // Whether the focused node's own value changed since the last sample.
    private bool ValueChanged(AtkResNode* chosen, AtkUnitBase* owner)
    {
        if (chosen == null)
        {
            return false;
        }

        var node = NodeText.ResolveFocusTarget(chosen, owner);
        if (node == null || !Widget.TryValue(node, out var value))
        {
            valueNode = 0;
            return false;
        }

        // A different node than before starts a value of its own rather than reading as a change.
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

    // Whether the focused field's text changed since the last sample, and what was typed.
    private bool TextChanged(AtkResNode* chosen, AtkUnitBase* owner)
    {
        // Cleared on every call, so a stale echo never carries into a later sample.
        typedEcho = null;
        if (chosen == null)
        {
            return false;
        }

        var node = NodeText.ResolveFocusTarget(chosen, owner);
        if (node == null || !Widget.TryText(node, out var text))
        {
            textNode = 0;
            lastText = string.Empty;
            return false;
        }

        // A different node starts a reading of its own rather than counting as a change.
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

        // Computed from the old text before lastText is overwritten.
        var echo = Widget.EchoBetween(lastText, text);

        lastText = text;

        log.Line($"    [typing] the field now holds \"{text}\", changed by \"{echo}\"");

        // With typing echo turned off the change is still logged and the baseline advanced, but it
        // reports no change.
        if (!config.EchoTyping)
        {
            return false;
        }

        typedEcho = echo;
        return true;
    }

    // The cursor's node and the nodes above it, once per kind of node. Type, id, and position.
    private void DumpAncestry(AtkResNode* node, string ownerName)
    {
        if (node == null)
        {
            return;
        }

        string kind;
        try
        {
            kind = Widget.TryResolve(node, out _, out var type) ? $"{ownerName}:{type}" : $"{ownerName}:{(ushort)node->Type}";
        }
        catch
        {
            return;
        }

        // The set can grow past the cap, but once it holds more than MaxFailureDumps entries, no
        // further ancestry is logged.
        if (!dumpedAncestry.Add(kind) || dumpedAncestry.Count > MaxFailureDumps)
        {
            return;
        }

        log.Line($"    [ancestry] of {kind}:");

        var depth = 0;
        // At most 16 levels are walked, so a cyclic or very deep parent chain cannot loop for
        // ever.
        for (var walk = node; walk != null && depth < 16; walk = walk->ParentNode, depth++)
        {
            var type = $"{walk->Type}";

            // A component node is named by the component it holds.
            var container = walk->GetAsAtkComponentNode();
            if (container != null && container->Component != null)
            {
                try { type = container->Component->GetComponentType().ToString(); }
                catch { type = "unreadable component"; }
            }

            log.Line($"    [ancestry]   {depth}: {type} id={walk->NodeId} " +
                $"x{(int)walk->ScreenX} y{(int)walk->ScreenY}");
        }
    }

    // What was already on screen around the window being opened, once per window, and bounded the
    // same way the per-addon dumps are.
    private void DumpNeighbours(string ownerName)
    {
        // The name is added before the cap test, so windows past the cap are marked as dumped and
        // are not tried again.
        if (!dumpedNeighbours.Add(ownerName) || dumpedNeighbours.Count > MaxAddonDumps)
        {
            return;
        }

        var manager = RaptureAtkUnitManager.Instance();
        if (manager == null)
        {
            return;
        }

        log.Line($"    [neighbours] windows on screen while in \"{ownerName}\":");

        var allLoadedUnitsEntries = manager->AllLoadedUnitsList.Entries;
        var count = Math.Min(manager->AllLoadedUnitsList.Count, allLoadedUnitsEntries.Length);
        for (var i = 0; i < count; i++)
        {
            var unit = allLoadedUnitsEntries[i].Value;
            if (unit == null)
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

            string text;
            try
            {
                text = NodeText.CollectContext(unit, contextFragments, null);
            }
            catch
            {
                text = "(unreadable)";
            }

            if (text.Length == 0)
            {
                continue;
            }

            log.Line($"    [neighbours]   {NameOf(unit)}: {text}");
        }
    }

    // The context spoken the first time the window takes keyboard focus: its title, then the
    // operation guide's instruction.
    private string Entering(AtkUnitBase* owner)
    {
        var parts = new List<string>(2);

        var title = WindowTitle(owner);
        if (title.Length > 0)
        {
            parts.Add(title);
        }

        var guide = OperationGuide();
        if (guide.Length > 0)
        {
            parts.Add(guide);
        }

        // Title first, then guide, joined by ". "; either may be missing, and with neither the
        // result is empty.
        return string.Join(". ", parts);
    }

    private string WindowTitle(AtkUnitBase* owner)
    {
        if (owner == null || owner->WindowNode == null || owner->WindowNode->Component == null)
        {
            return string.Empty;
        }

        try
        {
            var window = (AtkComponentWindow*)owner->WindowNode->Component;
            return NodeText.CollectFrom((AtkResNode*)window->OwnerNode, contextFragments);
        }
        catch
        {
            return string.Empty;
        }
    }

    private string OperationGuide()
    {
        var manager = RaptureAtkUnitManager.Instance();
        if (manager == null || manager->AddonOperationGuide == null)
        {
            return string.Empty;
        }

        var guide = (AtkUnitBase*)manager->AddonOperationGuide;

        try
        {
            if (!guide->IsReady || !guide->IsVisible || guide->RootNode == null)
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

    // The window's own reading: the readable text the addon drew, for an addon whose handler allows
    // generic prose. It is spoken the first time a window is entered and whenever its text has
    // actually changed.
    private string PendingWindowText(AtkUnitBase* addon, string addonName)
    {
        if (addon == null)
        {
            return null;
        }

        if (!handlers.HasGenericWindowProse(addonName))
        {
            return null;
        }

        var text = NodeText.CollectContext(addon, contextFragments, handlers.SpokenByHandler(addonName));
        if (NodeText.Truncated)
        {
            log.Line($"    [prose] ran out of budget walking \"{addonName}\" — some of its text was not reached");
        }

        if (text.Length == 0)
        {
            return null;
        }

        // Returns null when this addon's last recorded prose is identical, so unchanged text is
        // not spoken on every move; Forget clears that record.
        if (proseSpokenFor.TryGetValue(addonName, out var already) && string.Equals(already, text, StringComparison.Ordinal))
        {
            return null;
        }

        return text;
    }

    // Logs a picker addon the moment it becomes visible.
    private void NotePickers(RaptureAtkUnitManager* manager)
    {
        var entries = manager->AllLoadedUnitsList.Entries;
        var count = Math.Min(manager->AllLoadedUnitsList.Count, entries.Length);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < count; i++)
        {
            var unit = entries[i].Value;
            if (unit == null)
            {
                continue;
            }

            var name = NameOf(unit);

            // Only units whose names begin with "CMF" are treated as pickers.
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

            if (!visible)
            {
                continue;
            }

            seen.Add(name);

            if (visiblePickers.Add(name))
            {
                log.Line($"[opened] {name}");
            }
        }

        // Pickers no longer visible are dropped, so one that reopens is logged as opened again.
        visiblePickers.IntersectWith(seen);
    }

    private void ReportAddonInventory(RaptureAtkUnitManager* manager)
    {
        NotePickers(manager);

        var count = manager->AllLoadedUnitsList.Count;

        // Only on change, because this runs every sample tick.
        if (count == lastAddonCount)
        {
            return;
        }

        lastAddonCount = count;
        log.Line($"[tick {ticks}] loaded addons: {count}");

        var allLoadedUnitsEntries = manager->AllLoadedUnitsList.Entries;
        var available = Math.Min(count, allLoadedUnitsEntries.Length);
        for (var i = 0; i < available; i++)
        {
            var unit = allLoadedUnitsEntries[i].Value;
            if (unit == null)
            {
                continue;
            }

            var name = NameOf(unit);
            var visible = unit->IsVisible;
            log.Line($"    {name}  visible={visible} id={unit->Id}");

            // Deep-dump every visible addon once, bounded by MaxAddonDumps.
            if (visible)
            {
                DumpOnce(unit, name);
            }
        }
    }

    // The action cross editor. Its heading, instruction and selected action are read from the native
    // text pointers, accepted only while they are the addon's own nodes 3, 4 and 6. A true return
    // means the editor is the client's focused consumer; false leaves the ordinary addon walk in charge.
    private bool ReadActionCrossEditor(RaptureAtkUnitManager* manager)
    {
        if (crossEditorDisabled)
        {
            // Once disabled, the editor is never read, but it still claims the cycle while focused
            // so no other path speaks over it.
            return NameOf(manager->FocusedAddon) == "ActionCrossEditor";
        }

        var addon = manager->GetAddonByName("ActionCrossEditor", 1);
        if (addon == null || !addon->IsReady || !addon->IsVisible || addon->RootNode == null)
        {
            // Forget runs only when an editor was being tracked, so an editor that was never seen
            // does not log a forget on every tick.
            if (crossEditorAddress != 0)
            {
                Forget("ActionCrossEditor");
            }

            crossEditorAddress = 0;
            crossEditorIntroduced = false;
            crossEditorHeading = string.Empty;
            crossEditorInstruction = string.Empty;
            crossEditorSelection = string.Empty;
            crossEditorRefusal = string.Empty;
            return false;
        }

        if ((nint)addon != crossEditorAddress)
        {
            // A new address under the same name is a new allocation; the old unit's state is
            // forgotten before the new address is bound to the name.
            if (crossEditorAddress != 0)
            {
                Forget("ActionCrossEditor");
            }

            crossEditorAddress = (nint)addon;
            crossEditorIntroduced = false;
            crossEditorHeading = string.Empty;
            crossEditorInstruction = string.Empty;
            crossEditorSelection = string.Empty;
            crossEditorRefusal = string.Empty;
        }

        // Only while the editor is the focused addon; otherwise it would speak over another window.
        if ((nint)manager->FocusedAddon != (nint)addon)
        {
            return false;
        }

        // While the editor owns focus, the main cross is marked inactive so that returning to it
        // counts as an activation and re-reads its section.
        mainCrossActive = false;

        // Clearing the remembered node means that once the editor lets go, the ordinary walk sees
        // its node as new and speaks it.
        lastFocusNode = 0;
        lastFocusNodeId = 0;

        var editor = (AddonActionCrossEditor*)addon;
        // Each native text pointer must equal the addon's own node with that id, and none may be
        // null, before any of them is read; a mismatch returns true so the ordinary addon walk
        // does not speak this window instead.
        if ((nint)editor->HeadingText != (nint)addon->GetNodeById(3)
            || (nint)editor->InstructionText != (nint)addon->GetNodeById(4)
            || (nint)editor->SelectedActionText != (nint)addon->GetNodeById(6)
            || editor->HeadingText == null
            || editor->InstructionText == null
            || editor->SelectedActionText == null)
        {
            LogCrossEditorRefusal("native text pointers do not match direct ULD nodes 3, 4, and 6");
            return true;
        }

        var heading = NodeText.CollectFrom((AtkResNode*)editor->HeadingText, contextFragments);
        var instruction = NodeText.CollectFrom((AtkResNode*)editor->InstructionText, contextFragments);
        var selection = NodeText.CollectFrom((AtkResNode*)editor->SelectedActionText, contextFragments);

        if (heading.Length == 0 || instruction.Length == 0)
        {
            const string reason = "waiting for the displayed heading and assignment instruction";
            if (crossEditorRefusal != reason)
            {
                crossEditorRefusal = reason;
                log.Line("[ActionCrossEditor] no speech: " + reason);
            }

            return true;
        }

        crossEditorRefusal = string.Empty;
        // The first reading after a new address or a reappearance speaks heading, action and
        // instruction together; after that, only the pieces that differ are spoken.
        var changed = !crossEditorIntroduced;
        var headingChanged = heading != crossEditorHeading;
        var instructionChanged = instruction != crossEditorInstruction;
        var selectionChanged = selection != crossEditorSelection;
        if (!changed && !headingChanged && !instructionChanged && !selectionChanged)
        {
            return true;
        }

        crossEditorIntroduced = true;
        crossEditorHeading = heading;
        crossEditorInstruction = instruction;
        crossEditorSelection = selection;
        // Binding the editor's name and address here lets NoteWindowGone recognise this exact unit
        // going away, and stops Describe from introducing it a second time.
        lastEnteredAddon = "ActionCrossEditor";
        introducedWindows.Add("ActionCrossEditor");
        introducedAddresses["ActionCrossEditor"] = (nint)addon;
        announcement.Reset();
        if (changed)
        {
            announcement.WindowText = heading;
        }

        // Recorded before Speak, so the heading is kept as this window's prose only when it was
        // actually spoken.
        pendingWindowProse = announcement.WindowText;
        if (changed || selectionChanged)
        {
            announcement.Label = selection;
        }

        if (changed || instructionChanged)
        {
            announcement.ScreenProse = instruction;
        }

        log.Line($"[ActionCrossEditor] heading={heading}; action={selection}; instruction={instruction}");
        Speak(addon, "ActionCrossEditor");
        return true;
    }

    private void LogCrossEditorRefusal(string reason)
    {
        if (reason == crossEditorRefusal)
        {
            return;
        }

        crossEditorRefusal = reason;
        log.Line("[ActionCrossEditor] no speech: " + reason);
    }

    // The _MainCross window, read through MainCrossSelection while it is the focused addon and no
    // cursor node is set.
    private bool ReadMainCross(RaptureAtkUnitManager* manager)
    {
        var addon = manager->GetAddonByName("_MainCross", 1);
        if (addon == null || !addon->IsReady || !addon->IsVisible)
        {
            if (mainCrossAddress != 0)
            {
                Forget("_MainCross");
            }

            mainCrossAddress = 0;
            mainCrossActive = false;
            mainCrossIntroduced = false;
            mainCrossGroup = -1;
            mainCrossRow = -1;
            mainCrossSection = string.Empty;
            mainCrossLabel = string.Empty;
            mainCrossDescription = string.Empty;
            mainCrossRefusal = string.Empty;
            return false;
        }

        // A destroyed and recreated addon must speak again.
        if ((nint)addon != mainCrossAddress)
        {
            // Unlike the editor, a new address here resets the row state without calling Forget;
            // the binding is overwritten when this cross is next introduced.
            mainCrossAddress = (nint)addon;
            mainCrossIntroduced = false;
            mainCrossGroup = -1;
            mainCrossRow = -1;
            mainCrossSection = string.Empty;
            mainCrossLabel = string.Empty;
            mainCrossDescription = string.Empty;
        }

        // A cursor node on the manager means the ordinary node walk can describe the focus, so
        // this reader steps aside and returns false.
        if ((nint)manager->FocusedAddon != (nint)addon || manager->CursorFocusNode != null)
        {
            mainCrossActive = false;
            return false;
        }

        // Becoming active again re-reads the section even when nothing else changed.
        var activated = !mainCrossActive;
        mainCrossActive = true;

        lastFocusNode = 0;
        lastFocusNodeId = 0;

        // A refusal found when the instance was built stops every read; it is logged once, and
        // true keeps the generic walk from reading this window.
        if (mainCrossBuildRefusal.Length > 0)
        {
            LogMainCrossRefusal(mainCrossBuildRefusal);
            return true;
        }

        if (!MainCrossSelection.TryRead(addon, contextFragments, out var cross, out var refusal))
        {
            LogMainCrossRefusal(refusal);
            return true;
        }

        mainCrossRefusal = string.Empty;
        var titleChanged = !mainCrossIntroduced;
        var groupChanged = cross.Group != mainCrossGroup;
        var rowChanged = cross.Row != mainCrossRow;
        var sectionChanged = cross.Section != mainCrossSection;
        var labelChanged = cross.Label != mainCrossLabel;
        var descriptionChanged = cross.Description != mainCrossDescription;

        // Nothing differs from what was last spoken, so the cycle is claimed without saying
        // anything.
        if (!titleChanged && !activated && !groupChanged && !rowChanged && !sectionChanged && !labelChanged && !descriptionChanged)
        {
            return true;
        }

        mainCrossIntroduced = true;
        mainCrossGroup = cross.Group;
        mainCrossRow = cross.Row;
        mainCrossSection = cross.Section;
        mainCrossLabel = cross.Label;
        mainCrossDescription = cross.Description;
        lastEnteredAddon = "_MainCross";
        introducedWindows.Add("_MainCross");
        introducedAddresses["_MainCross"] = (nint)addon;

        announcement.Reset();

        if (titleChanged)
        {
            // The title is spoken only on the first introduction; later group or section changes
            // speak the section alone.
            announcement.WindowText = cross.Title + ". " + cross.Section;
        }
        else if (activated || groupChanged || sectionChanged)
        {
            announcement.WindowText = cross.Section;
        }

        pendingWindowProse = announcement.WindowText;
        announcement.Label = cross.Label;

        // The row description; the setting turns it off.
        announcement.Description = config.SpeakDescriptions ? cross.Description : null;
        // Row is zero-based and the spoken position is one-based, so row 0 of 12 is said as
        // position 1 of 12.
        announcement.Position = AccessibilityText.Position(cross.Row + 1, cross.Count);

        log.Line($"[MainCross] group {cross.Group + 1} of 7, row {cross.Row + 1} of {cross.Count}: {cross.Section}, {cross.Label}; {cross.Description}");
        Speak(addon, "_MainCross");

        // The hint is spoken after the row, queued rather than flushed, and only on the first entry.
        if (titleChanged && cross.Hint.Length > 0)
        {
            speech.SayQueued(cross.Hint);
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

    private void DumpOnce(AtkUnitBase* addon, string name)
    {
        // The cap is checked before adding, so a name refused by the cap is not recorded and can
        // still be dumped later through DumpFocused.
        if (dumpedAddons.Count >= MaxAddonDumps || !dumpedAddons.Add(name))
        {
            return;
        }

        log.Line($"    --- structure of \"{name}\" ---");

        var rootNode = addon->RootNode;
        if (rootNode == null)
        {
            log.Line("        (no root node)");
        }
        else
        {
            NodeText.DumpTree(rootNode, log.Line, 160);
        }

        log.Line($"    --- end \"{name}\" ---");
    }

    // True on the sample ticks that carry a heartbeat, until the heartbeat limit is reached.
    private bool ShouldHeartbeat()
    {
        // With HeartbeatTicks at 300 and MaxHeartbeats at 60, at most 60 steady lines go out, one
        // every 300 ticks; tick 0 counts as one of them.
        return ticks % HeartbeatTicks == 0 && heartbeats < MaxHeartbeats;
    }

    private void HeartbeatLine(string state)
    {
        if (!ShouldHeartbeat())
        {
            return;
        }

        heartbeats++;
        log.Line($"[tick {ticks}] steady: {state}");
    }

    private static string Describe(
        RaptureAtkUnitManager* manager,
        AtkUnitBase* focusedAddon,
        AtkResNode* cursorFocusNode,
        AtkResNode* cursorTarget,
        AtkResNode* focusNode
    )
    {
        return $"FocusedAddon={NameOf(focusedAddon)} " +
            $"CursorFocusNode=0x{(nint)cursorFocusNode:x} " +
            $"CursorTarget=0x{(nint)cursorTarget:x} " +
            $"FocusNode=0x{(nint)focusNode:x} " +
            $"focusedList={manager->FocusedUnitsList.Count}";
    }

    private static string NameOf(AtkUnitBase* addon)
    {
        if (addon == null)
        {
            return "(none)";
        }

        try
        {
            var name = addon->NameString;
            // An empty name is reported as "(unnamed)", and a read that throws as "(unreadable)",
            // so log lines always hold some name.
            return string.IsNullOrEmpty(name) ? "(unnamed)" : name;
        }
        catch
        {
            return "(unreadable)";
        }
    }

    // Manual trigger from the UI: dumps the currently focused addon, even one dumped before.
    public string DumpFocused()
    {
        var manager = RaptureAtkUnitManager.Instance();
        if (manager == null)
        {
            return "the UI manager is not available yet";
        }

        var addon = manager->FocusedAddon;
        if (addon == null)
        {
            return "no addon currently has focus";
        }

        var name = NameOf(addon);
        // Removing the name first bypasses the once-per-name rule, but not the MaxAddonDumps cap
        // inside DumpOnce.
        dumpedAddons.Remove(name);
        log.Section($"manual dump of \"{name}\"");
        DumpOnce(addon, name);
        if (!dumpedAddons.Contains(name))
        {
            return $"\"{name}\" was not dumped: the limit of {MaxAddonDumps} addon dumps has been reached";
        }

        return $"dumped \"{name}\" to {log.Path}";
    }
}
