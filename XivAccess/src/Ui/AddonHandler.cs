using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Ui.Screens;

namespace XivAccess.Ui;

/// <summary>
/// A handler understands one addon's window - what it is called and how
/// the focused control is named. The generic registry below is deliberately
/// blind to any addon's identity.
/// </summary>
internal interface IAddonHandler
{
    /// <summary>
    /// This is the registry key and must match the addon's name exactly.
    /// </summary>
    string AddonName { get; }

    /// <summary>
    /// Adjust a freshly described announcement with addon- or
    /// node-specific understanding (name, value, producing the window's
    /// opening sentence). Called only on transitions; must never throw
    /// through to the game.
    /// </summary>
    void Refine(in FocusContext context, Announcement announcement);

    /// <summary>
    /// Whether the addon handed over has changed what its window shows.
    /// False wherever nothing is known.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon) => false;

    /// <summary>
    /// Drop whatever the handler kept about its window - the game has
    /// closed it.
    /// </summary>
    public void Forget()
    {
    }

    /// <summary>
    /// How many ticks to let this window settle before its screen reader
    /// transition is believed. Zero means "unknown, and trust what you see".
    /// </summary>
    public int SettleTicks => 0;

    /// <summary>
    /// Whether this window owns the text node the focus has settled on.
    /// False wherever nothing is known.
    /// </summary>
    public bool OwnsTextNode(uint nodeId) => false;

    /// <summary>
    /// Whether a transition into this window may be described generically.
    /// A window that knows its own text answers false.
    /// </summary>
    public bool HasGenericWindowProse => true;

    /// <summary>
    /// Whether a named widget on this window keeps the generic reading of
    /// its section heading. A handler that knows its window already speaks
    /// that heading answers false. Answers true wherever nothing is known.
    /// </summary>
    public unsafe bool HasGenericSectionHeading(AtkResNode* widget) => true;

    /// <summary>
    /// Whether this addon has finished painting the focused control's own
    /// text. Asked on every tick while a transition is pending, so the check
    /// must be cheap and repeatable. When it answers false nothing is
    /// announced yet, and the addon supplies the reason the Developer log
    /// shows. Answers true wherever nothing is known.
    /// </summary>
    public unsafe bool ReadyForSpeech(AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget,
        out string reason)
    {
        // The default is ready with an empty reason. The registry supplies a reason of its own
        // only when a handler answers false.
        reason = string.Empty;
        return true;
    }
}

/// <summary>
/// Per-addon handler registry. Look-up is a dictionary hit keyed by the
/// addon's name.
/// </summary>
internal sealed class AddonHandlers
{
    private readonly Journal log;
    private readonly Configuration config;
    /// <summary>
    /// Addon names match exactly, case included.
    /// </summary>
    private readonly Dictionary<string, IAddonHandler> handlers = new(StringComparer.Ordinal);

    public AddonHandlers(Journal log, Configuration config)
    {
        this.log = log;
        this.config = config;
        // This copies the setting into Widget's static once, when the registry is built.
        Widget.SpeakUnavailable = config.SpeakUnavailable;
        Register(new TitleDcWorldMap(new Journalist(log.Line)));
        Register(new CharaMakeRaceGender(new Journalist(log.Line)));
        Register(new CharaMakeTribe(new Journalist(log.Line)));
        Register(new CharaMakeProgress());
        Register(new CharaSelectListMenu(new Journalist(log.Line)));
        Register(new CharaMakeSlider(new Journalist(log.Line)));
        // The same handler type is registered under several addon names. Each name gets its own
        // instance, so what one keeps about its window is not shared with another.
        Register(new JournalQuest("JournalAccept", new Journalist(log.Line)));
        Register(new JournalQuest("JournalDetail", new Journalist(log.Line)));
        Register(new CharaMakeColor("CMFColorL", new Journalist(log.Line)));
        Register(new CharaMakeColor("CMFColorHair", new Journalist(log.Line)));
        Register(new CharaMakeColor("CMFColorEye", new Journalist(log.Line)));
        Register(new CharaMakeColor("CMFColorLip", new Journalist(log.Line)));
        Register(new CharaMakeColor("CMFColorFacePaint", new Journalist(log.Line)));
        Register(new CharaMakeBirthDay(new Journalist(log.Line)));
        Register(new CharaMakeGuardian(new Journalist(log.Line)));
        Register(new CharacterMenu(new Journalist(log.Line)));
        Register(new CharacterStatus(new Journalist(log.Line)));
        Register(new ConfigSystem());
        Register(new ConfigCharacterPage("ConfigCharacterHudGeneral"));
        Register(new ConfigCharacterPage("ConfigCharaHotbarDisplay"));
        Register(new ConfigCharacterPage("ConfigCharaChatLogGen"));
        Register(new Macro());
        Register(new ArmouryBoard(log.Line));
        Register(new ActionMenu(log.Line));
        Register(new SelectOk());
        Register(new SelectYesno(new Journalist(log.Line)));
    }

    /// <summary>
    /// A later registration under the same name replaces the earlier one. Each addon therefore has
    /// at most one handler.
    /// </summary>
    public void Register(IAddonHandler handler) => handlers[handler.AddonName] = handler;

    public bool HasHandlerFor(string addonName) => handlers.ContainsKey(addonName);

    /// <summary>Ticks to let a window settle, or zero where this registry
    /// knows nothing of the window.</summary>
    public int SettleTicksFor(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out IAddonHandler? h)) return 0;
        // A throwing getter is treated like an unknown window: zero ticks, trust what is seen.
        try { return h.SettleTicks; }
        catch { return 0; }
    }

    /// <summary>
    /// Asks the window's handler whether the addon handed over has changed
    /// what it shows. False for a null addon or an addon with no handler.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon, string addonName)
    {
        // A null addon is answered without consulting the handler, so handlers never receive null
        // here.
        if (addon == null || !handlers.TryGetValue(addonName, out IAddonHandler? h)) return false;
        try { return h.WindowChanged(addon); }
        catch (Exception e)
        {
            log.Line($"[handler] {addonName} threw {e.GetType().Name} checking its own text: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The handler's text-node test, by id - the same predicate as
    /// <see cref="IAddonHandler.OwnsTextNode"/>. Null for an addon the
    /// registry does not own.
    /// </summary>
    public Func<uint, bool>? SpokenByHandler(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out IAddonHandler? handler)) return null;
        // The delegate captures the handler found now. A later Register under the same name does
        // not change a delegate already handed out. A throwing test counts as not owning the node.
        return nodeId =>
        {
            try { return handler.OwnsTextNode(nodeId); }
            catch { return false; }
        };
    }

    /// <summary>Whether a transition into this window may be described
    /// generically. True for an addon the registry does not own.</summary>
    public bool HasGenericWindowProse(string addonName)
        => !handlers.TryGetValue(addonName, out IAddonHandler? h) || h.HasGenericWindowProse;

    /// <summary>
    /// Whether a named widget on this window keeps the generic reading of
    /// its section heading. A window without a handler keeps it.
    /// </summary>
    public unsafe bool HasGenericSectionHeading(string addonName, AtkResNode* widget)
    {
        if (!handlers.TryGetValue(addonName, out IAddonHandler? h)) return true;
        try { return h.HasGenericSectionHeading(widget); }
        catch (Exception e)
        {
            log.Line($"[handler] {addonName} threw {e.GetType().Name} checking its section heading: {e.Message}");
            // If the handler throws, the generic heading is kept rather than losing it.
            return true;
        }
    }

    /// <summary>
    /// Whether the focused control's own text is ready to be spoken.
    /// Ready for an addon the registry does not own.
    /// </summary>
    public unsafe bool ReadyForSpeech(
        string addonName, AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget,
        out string reason)
    {
        // This is assigned before the lookup so the out value is empty, not stale, for an unowned
        // addon.
        reason = string.Empty;
        if (!handlers.TryGetValue(addonName, out IAddonHandler? h)) return true;
        try
        {
            bool ready = h.ReadyForSpeech(addon, focusedNode, widget, out reason);
            // A handler that answers false without a reason gets a default one, so the log never
            // shows a blank reason for a held transition.
            if (!ready && reason.Length == 0) reason = addonName + " has not populated the focused control";
            return ready;
        }
        catch (Exception e)
        {
            // A throwing readiness check counts as not ready. Since this is asked every tick,
            // nothing is announced for as long as the handler keeps throwing.
            reason = $"{addonName} readiness check threw {e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// Tell the window's handler that the game has closed the window it was
    /// describing, so it drops what it kept.
    /// </summary>
    public void Forget(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out IAddonHandler? h)) return;
        try { h.Forget(); }
        catch (Exception e)
        {
            log.Line($"[handler] {addonName} threw {e.GetType().Name} being told its window had gone: {e.Message}");
        }
    }

    /// <summary>
    /// Describe the control on <paramref name="context"/>'s transition -
    /// the layer that must work on ANY addon, known or not. The steps are
    /// independent of each other, so a control that has no name of any kind
    /// still has a position, a role and a value:
    /// <list type="bullet">
    ///   <item><b>name</b> - <see cref="WidgetName.Of"/>;</item>
    ///   <item><b>position</b> - "n of m" among its siblings;</item>
    ///   <item><b>role and value</b> - from <see cref="Widget"/>.</item>
    /// </list>
    /// The description then gets the game's own tooltip, and finally the
    /// handler for the addon.
    /// </summary>
    public unsafe void Describe(in FocusContext context, Announcement announcement,
        List<(uint Id, string Text)> scratch)
    {
        // The Announcement is reused from one transition to the next. Without this reset, a Silent
        // or QueueBehindPrevious flag, or a piece the last handler set, would carry into this
        // description.
        announcement.Reset();

        announcement.Label = WidgetName.Of(context.Widget, context.FocusedNode, scratch, out string how);
        log.Debug($"    name: {(string.IsNullOrEmpty(announcement.Label) ? "(none)" : announcement.Label)}"
            + $" — via {how}");

        // The failures text serves both outcomes. On success it names the route that found the
        // position; otherwise it says why none was found.
        if (AtkMenu.TryGetPosition(
            context.Widget, context.FocusedNode, context.Addon, config.PositionScope,
            new Journalist(log.Line), out int position, out int of, out string failures))
        {
            // For example, the third of seven siblings gives position 3 and of 7.
            announcement.Position = AccessibilityText.Position(position, of);
            log.Debug($"    position: {position} of {of} — via {failures}");
        }
        else
        {
            log.Debug($"    position: none — {failures}");
        }

        Widget.Describe(context.Widget, announcement, new Journalist(log.Line));

        // Description: the game's own tooltip, first as displayed for the
        // focused node, otherwise any tooltip registered for it.
        string description = Tooltip.Displayed(
            context.FocusedNode, context.Widget, out string descriptionMethod);
        // A registered tooltip is consulted only when no displayed tooltip text was found for the
        // node.
        if (description.Length == 0)
        {
            log.Debug($"    [description] displayed panel: {descriptionMethod}");
            description = Tooltip.ForAny(context.FocusedNode, context.Widget, out _);
        }
        // The tooltip is not added where it repeats the name or the
        // description already there.
        if (description.Length > 0 && !string.Equals(description, announcement.Label, StringComparison.Ordinal)
            && !string.Equals(description, announcement.Description, StringComparison.Ordinal))
        {
            // Existing text comes first. A description of "Locked" with the tooltip "Opens the
            // map" becomes "Locked, Opens the map".
            announcement.Description = string.IsNullOrEmpty(announcement.Description)
                ? description
                : announcement.Description + ", " + description;
        }

        // These switches apply after the tooltip merge but before Refine. A handler can therefore
        // still set Description or Role when the user has turned them off.
        if (!config.SpeakDescriptions) announcement.Description = null;
        if (!config.SpeakRoles) announcement.Role = null;

        // A control nothing named is logged rather than announced, together
        // with the pictures beneath it.
        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            log.Debug($"    unnamed by every route (registered tooltips: {Tooltip.RegisteredCount()})");
            List<string> rejections = new();
            List<IconPicture.Found> unnamed = IconPicture.ContentIcons(context.Widget, rejections);
            if (Journal.Developer)
            {
                List<IconPicture.Found> beneath = IconPicture.Under(context.Widget, 12);
                if (beneath.Count == 0)
                {
                    log.Debug("    [pictures] none under this control");
                }
                else
                {
                    foreach (IconPicture.Found found in beneath)
                        log.Debug($"    [pictures] {found}");
                }
                foreach (string rejected in rejections)
                    log.Debug($"    [pictures] rejected — {rejected}");
            }
            foreach (IconPicture.Found found in unnamed)
                log.Line($"    [pictures] UNNAMED content icon {found.IconId} "
                    + $"in {context.AddonName}{(found.Path.Length > 0 ? " at " + found.Path : string.Empty)}");
        }

        // An addon-specific handler goes last, where it wins any contest,
        // because it knows what THIS addon calls itself and what a control
        // inside it means.
        if (!handlers.TryGetValue(context.AddonName, out IAddonHandler? handler)) return;
        try
        {
            handler.Refine(in context, announcement);
        }
        catch (Exception e)
        {
            log.Line($"[handler] {context.AddonName} threw {e.GetType().Name}: {e.Message} — using the generic description");
        }
    }
}

/// <summary>
/// What the provider tells a handler about the transition it is describing.
/// </summary>
internal readonly ref struct FocusContext
{
    /// <summary>
    /// As a ref struct it cannot be stored on the heap, so a handler cannot keep the context or its
    /// pointers past the call it was given. It is passed with "in" to avoid a copy.
    /// </summary>
    public unsafe FocusContext(AtkUnitBase* addon, string addonName, AtkResNode* focusedNode,
        AtkResNode* widget, bool focusMoved, bool returningToAddon)
    {
        Addon = addon;
        AddonName = addonName;
        FocusedNode = focusedNode;
        Widget = widget;
        FocusMoved = focusMoved;
        ReturningToAddon = returningToAddon;
    }

    public unsafe AtkUnitBase* Addon { get; }
    public string AddonName { get; }
    public unsafe AtkResNode* FocusedNode { get; }

    /// <summary>
    /// The widget that announcements describe.
    /// </summary>
    public unsafe AtkResNode* Widget { get; }
    public bool FocusMoved { get; }
    public bool ReturningToAddon { get; }
}

/// <summary>
/// Describes what one transition is, piece by piece. A handler adjusts
/// Label / Value / Role / Description / Position / WindowText / ScreenProse,
/// sets Silent to suppress, QueueBehindPrevious to queue behind the
/// previous piece.
/// </summary>
internal sealed class Announcement
{
    /// <summary>
    /// The window's own opening text.
    /// </summary>
    public string? WindowText { get; set; }

    /// <summary>
    /// The text readable from the window that just opened.
    /// </summary>
    public string? ScreenProse { get; set; }

    /// <summary>
    /// The name of the focused item.
    /// </summary>
    public string? Label { get; set; }
    public string? Role { get; set; }
    public string? Value { get; set; }
    public string? Description { get; set; }
    public string? Position { get; set; }

    /// <summary>
    /// When true, the transition is dropped entirely - nothing is queued or
    /// spoken.
    /// </summary>
    public bool Silent { get; set; }

    /// <summary>
    /// When true, these pieces are queued behind what the previous
    /// transition queued, rather than spoken anew.
    /// </summary>
    public bool QueueBehindPrevious { get; set; }

    /// <summary>
    /// Every settable member is cleared here. A new piece added to the class must be cleared too,
    /// or it would leak between transitions.
    /// </summary>
    public void Reset()
    {
        Silent = false;
        QueueBehindPrevious = false;
        WindowText = null;
        ScreenProse = null;
        Label = null;
        Role = null;
        Value = null;
        Description = null;
        Position = null;
    }

    /// <summary>The pieces joined in screen-reader order - label,
    /// description, role, value, position.</summary>
    public string ComposeItem()
    {
        List<string> pieces = new(4);
        // Whitespace-only pieces are skipped and the rest trimmed. Label "Start", Role "button"
        // and Position "1 of 3" give "Start, button, 1 of 3". WindowText and ScreenProse are not
        // part of the item.
        if (!string.IsNullOrWhiteSpace(Label)) pieces.Add(Label.Trim());
        if (!string.IsNullOrWhiteSpace(Description)) pieces.Add(Description.Trim());
        if (!string.IsNullOrWhiteSpace(Role)) pieces.Add(Role.Trim());
        if (!string.IsNullOrWhiteSpace(Value)) pieces.Add(Value.Trim());
        if (!string.IsNullOrWhiteSpace(Position)) pieces.Add(Position.Trim());
        return string.Join(", ", pieces);
    }

    /// <summary>
    /// Unlike ComposeItem, this also counts WindowText and ScreenProse. Silent is not considered.
    /// </summary>
    public bool HasAnything
        => !string.IsNullOrWhiteSpace(Label)
        || !string.IsNullOrWhiteSpace(Role)
        || !string.IsNullOrWhiteSpace(Value)
        || !string.IsNullOrWhiteSpace(Description)
        || !string.IsNullOrWhiteSpace(WindowText)
        || !string.IsNullOrWhiteSpace(ScreenProse)
        || !string.IsNullOrWhiteSpace(Position);
}
