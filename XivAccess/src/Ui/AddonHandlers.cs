using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Ui.Screens;

namespace XivAccess.Ui;

/// <summary>
/// A bespoke description for one game window. The generic route in <see cref="Widget"/> reads
/// every control the same way, which is wrong for a character-creation slider, a login line or a
/// quest journal. The generic description still applies underneath, so a handler only corrects
/// what it knows about, and an addon without a handler is announced unchanged.
/// </summary>
internal interface IAddonHandler
{
    string AddonName { get; }

    /// <summary>
    /// Adjust the announcement in place. Runs after the generic model has been read, so a handler
    /// only changes what is wrong.
    /// </summary>
    void Refine(in FocusContext context, Announcement announcement);

    /// <summary>
    /// Whether the window the handler announced has changed underneath since it was read.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon) { return false; }

    /// <summary>
    /// The window is gone; drop any per-window state kept about it.
    /// </summary>
    public void Forget() { }

    /// <summary>
    /// How many polls the window must hold still before its announcement is made (0 for none).
    /// </summary>
    public int SettleTicks { get { return 0; } }

    /// <summary>
    /// Whether the text node has already been spoken through a route this handler owns. False by
    /// default: the node is left to the generic per-node route.
    /// </summary>
    public bool OwnsTextNode(uint nodeId) { return false; }

    /// <summary>
    /// Whether the generic window prose may be spoken for this window.
    /// </summary>
    public bool HasGenericWindowProse { get { return true; } }

    /// <summary>
    /// Whether the generic section-heading scan may read this widget.
    /// </summary>
    public unsafe bool HasGenericSectionHeading(AtkResNode* widget) { return true; }

    /// <summary>
    /// Whether the focused control is populated enough to be spoken; when not, says why.
    /// </summary>
    public unsafe bool ReadyForSpeech(AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget, out string reason)
    {
        reason = string.Empty;
        return true;
    }
}

/// <summary>
/// The handlers, keyed by addon name — one per screen that needs bespoke behaviour.
///
/// An addon with no handler is announced by the generic widget route in <see cref="Widget"/>;
/// a handler that throws falls back to it for the same node.
/// </summary>
internal sealed class AddonHandlers
{
    private readonly Journal log;
    private readonly Configuration config;
    /// <summary>
    /// Ordinal keys: addon names must match exactly, case included, or the window falls back to the
    /// generic route.
    /// </summary>
    private readonly Dictionary<string, IAddonHandler> handlers = new(System.StringComparer.Ordinal);

    public AddonHandlers(Journal log, Configuration config)
    {
        this.log = log;
        this.config = config;
        // The unavailable-speech toggle is pushed into Widget here, at construction; the plugin
        // pushes it again each tick, so a later change to the configuration is seen at once.
        Widget.SpeakUnavailable = config.SpeakUnavailable;
        Register(new Screens.TitleDcWorldMap(new Journalist(log.Line)));
        Register(new Screens.CharaMakeRaceGender(new Journalist(log.Line)));
        Register(new Screens.CharaMakeTribe(new Journalist(log.Line)));
        Register(new Screens.CharaMakeProgress());
        Register(new Screens.CharaSelectListMenu(new Journalist(log.Line)));
        Register(new Screens.CharaMakeSlider(new Journalist(log.Line)));
        // The same handler type is registered once per window name; each instance keeps its own
        // per-window state and is looked up only by that name.
        Register(new Screens.JournalQuest("JournalAccept", new Journalist(log.Line)));
        Register(new Screens.JournalQuest("JournalDetail", new Journalist(log.Line)));
        Register(new Screens.CharaMakeColor("CMFColorL", new Journalist(log.Line)));
        Register(new Screens.CharaMakeColor("CMFColorHair", new Journalist(log.Line)));
        Register(new Screens.CharaMakeColor("CMFColorEye", new Journalist(log.Line)));
        Register(new Screens.CharaMakeColor("CMFColorLip", new Journalist(log.Line)));
        Register(new Screens.CharaMakeColor("CMFColorFacePaint", new Journalist(log.Line)));
        Register(new Screens.CharaMakeBirthDay(new Journalist(log.Line)));
        Register(new Screens.CharaMakeGuardian(new Journalist(log.Line)));
        Register(new Screens.CharacterMenu(new Journalist(log.Line)));
        Register(new Screens.CharacterStatus(new Journalist(log.Line)));

        // Character Configuration, one handler per pane.
        Register(new Screens.ConfigSystem());

        Register(new Screens.ConfigCharacterPage("ConfigCharacterHudGeneral"));
        Register(new Screens.ConfigCharacterPage("ConfigCharaHotbarDisplay"));
        Register(new Screens.ConfigCharacterPage("ConfigCharaChatLogGen"));

        Register(new Screens.Macro());
        Register(new Screens.ArmouryBoard(log.Line));
        Register(new Screens.ActionMenu(log.Line));

        // Confirmation prompts.
        Register(new Screens.SelectOk());
        Register(new Screens.SelectYesno(new Journalist(log.Line)));
    }

    /// <summary>
    /// A later registration under the same addon name replaces the earlier one, so only the last
    /// handler for a window is ever consulted.
    /// </summary>
    public void Register(IAddonHandler handler) => handlers[handler.AddonName] = handler;

    /// <summary>
    /// Whether a handler owns this window, so the caller can avoid reading its text twice.
    /// </summary>
    public bool HasHandlerFor(string addonName) => handlers.ContainsKey(addonName);

    /// <summary>
    /// How long the window's handler wants it to stop changing before its announcement is made
    /// (0 if it wants none, has no handler, or its handler throws).
    /// </summary>
    public int SettleTicksFor(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out var handler))
        {
            return 0;
        }

        try
        {
            // Even a property getter is guarded, because a handler that throws here must not stop
            // the announcement; it is treated as wanting no settling.
            return handler.SettleTicks;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Whether the window just finished announcing has changed underneath, as its handler sees it.
    /// A handler that throws is logged and read as unchanged.
    /// </summary>
    public unsafe bool WindowChanged(AtkUnitBase* addon, string addonName)
    {
        // A null window has nothing to compare against, so it reads as unchanged rather than
        // reaching the handler.
        if (addon is null || !handlers.TryGetValue(addonName, out var handler))
        {
            return false;
        }

        try
        {
            return handler.WindowChanged(addon);
        }
        catch (System.Exception ex)
        {
            log.Line($"[handler] {addonName} threw {ex.GetType().Name} checking its own text: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Whether the text a sound is playing in this window has been spoken already by a route the
    /// handler runs through — so the sound may fire directly instead of waiting for a node
    /// re-announcement. Null for a window without a handler: there the per-node route is the only
    /// speaker there is. A node the handler leaves to that route, or a handler that throws,
    /// answers false.
    /// </summary>
    public System.Func<uint, bool>? SpokenByHandler(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out var handler)) return null;
        // The lookup happens once, when the delegate is made; each call only asks the captured
        // handler, so a later Register for this name is not seen by a delegate already handed out.
        return nodeId =>
        {
            try { return handler.OwnsTextNode(nodeId); }
            catch { return false; }
        };
    }

    /// <summary>
    /// Whether this window's generic prose may be spoken — always for a window without a handler,
    /// otherwise as its handler says.
    /// </summary>
    public bool HasGenericWindowProse(string addonName) =>
        !handlers.TryGetValue(addonName, out var handler) || handler.HasGenericWindowProse;

    /// <summary>
    /// Whether the generic section-heading scan may read a widget — vouched by the window's
    /// handler when it has one. A handler that throws is logged and the scan goes ahead.
    /// </summary>
    public unsafe bool HasGenericSectionHeading(string addonName, AtkResNode* widget)
    {
        if (!handlers.TryGetValue(addonName, out var handler)) return true;
        try { return handler.HasGenericSectionHeading(widget); }
        catch (System.Exception ex)
        {
            log.Line($"[handler] {addonName} threw {ex.GetType().Name} checking its section heading: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Whether the handler vouches for the focused control being ready to be read; when not,
    /// <paramref name="reason"/> says why.
    /// </summary>
    public unsafe bool ReadyForSpeech(string addonName, AtkUnitBase* addon, AtkResNode* focusedNode, AtkResNode* widget, out string reason)
    {
        // The out parameter must be assigned on every path, including the early return for a
        // window without a handler.
        reason = string.Empty;
        if (!handlers.TryGetValue(addonName, out var handler))
        {
            return true;
        }

        try
        {
            var ready = handler.ReadyForSpeech(addon, focusedNode, widget, out reason);

            // A refusal without a reason is given one, so the log still says why.
            if (!ready && reason.Length == 0)
            {
                // For example, a refusal from the "SelectYesno" handler with an empty reason logs
                // "SelectYesno has not populated the focused control".
                reason = addonName + " has not populated the focused control";
            }

            return ready;
        }
        catch (System.Exception ex)
        {
            reason = $"{addonName} readiness check threw {ex.GetType().Name}: {ex.Message}";
            // A throwing readiness check is read as not ready, the opposite of the other guards,
            // so a broken handler holds the speech back instead of reading a half-filled control.
            return false;
        }
    }

    /// <summary>
    /// The window is gone; any per-window state the handler kept about it is too.
    /// </summary>
    public void Forget(string addonName)
    {
        if (!handlers.TryGetValue(addonName, out var handler))
        {
            return;
        }

        try
        {
            handler.Forget();
        }
        catch (System.Exception ex)
        {
            log.Line($"[handler] {addonName} threw {ex.GetType().Name} being told its window had gone: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the focused control, lets the window's handler refine it, and logs what each route
    /// found.
    /// </summary>
    public unsafe void Describe(
        in FocusContext context,
        Announcement announcement,
        List<(uint Id, string Text)> scratch)
    {
        // The announcement is reused between calls, so it is cleared before anything is read into
        // it.
        announcement.Reset();

        announcement.Label = WidgetName.Of(context.Widget, context.FocusedNode, scratch, out var nameRoute);
        log.Line($"    name: {(string.IsNullOrEmpty(announcement.Label) ? "(none)" : announcement.Label)} — via {nameRoute}");

        if (AtkMenu.TryGetPosition(
                context.Widget,
                context.FocusedNode,
                context.Addon,
                config.PositionScope,
                new Journalist(log.Line),
                out var navigablePosition,
                out var navigableTotal,
                out var positionRoute))
        {
            // The position is set before Widget.Describe runs, so the generic description sees it
            // and may change or clear it.
            announcement.Position = AccessibilityText.Position(navigablePosition, navigableTotal);
            log.Line($"    position: {navigablePosition} of {navigableTotal} — via {positionRoute}");
        }
        else
        {
            log.Line($"    position: none — {positionRoute}");
        }

        Widget.Describe(context.Widget, announcement, new Journalist(log.Line));

        // The displayed tooltip panel first; when it has nothing, any tooltip the control carries.
        string description;
        string descriptionRoute;
        // The first route's reason is logged only when it gives nothing; the fallback's reason is
        // discarded.
        description = Tooltip.Displayed(context.FocusedNode, context.Widget, out descriptionRoute);
        if (description.Length == 0)
        {
            log.Line($"    [description] displayed panel: {descriptionRoute}");
            description = Tooltip.ForAny(context.FocusedNode, context.Widget, out _);
        }

        // A description equal to the label or to what is already kept is the same sentence — some
        // panels put the control's own words in the tooltip, and two identical sentences in one
        // item is a stutter, not information.
        if (description.Length > 0
            && !string.Equals(description, announcement.Label, System.StringComparison.Ordinal)
            && !string.Equals(description, announcement.Description, System.StringComparison.Ordinal))
        {
            // Widget.Describe may already have left a description; the tooltip text is appended
            // after it rather than replacing it, e.g. "Locked" and "Opens the map" become "Locked,
            // Opens the map".
            announcement.Description = string.IsNullOrEmpty(announcement.Description)
                ? description
                : announcement.Description + ", " + description;
        }

        // The descriptions toggle and the role toggle are separate opt-outs.
        if (!config.SpeakDescriptions)
        {
            // The toggles are applied before the handler runs, so a handler may still set a
            // description or role and have it spoken whatever the toggles say.
            announcement.Description = null;
        }

        if (!config.SpeakRoles)
        {
            announcement.Role = null;
        }

        // This block only logs: it looks for pictures under an unnamed control so the log shows
        // what it might be, and changes nothing in the announcement.
        if (string.IsNullOrWhiteSpace(announcement.Label))
        {
            log.Line($"    unnamed by every route (registered tooltips: {Tooltip.RegisteredCount()})");
            var rejections = new List<string>();
            var confirmed = IconPicture.ContentIcons(context.Widget, rejections);
            // At most 12 pictures are listed, so a large control does not flood the log.
            var pictures = IconPicture.Under(context.Widget, 12);
            if (pictures.Count == 0)
            {
                log.Line("    [pictures] none under this control");
            }
            else
            {
                foreach (var picture in pictures)
                {
                    log.Line($"    [pictures] {picture}");
                }
            }

            foreach (var rejection in rejections)
            {
                log.Line($"    [pictures] rejected — {rejection}");
            }

            foreach (var hit in confirmed)
            {
                log.Line($"    [pictures] UNNAMED content icon {hit.IconId} " +
                         $"in {context.AddonName}{(hit.Path.Length > 0 ? " at " + hit.Path : string.Empty)}");
            }
        }

        if (!handlers.TryGetValue(context.AddonName, out var handler))
        {
            return;
        }

        // A handler that throws leaves the generic description in place; the throw is logged so
        // the handler's bug is still visible.
        try
        {
            // Refine runs last, after every generic route and the configuration toggles, so its
            // changes win.
            handler.Refine(in context, announcement);
        }
        catch (System.Exception ex)
        {
            log.Line($"[handler] {context.AddonName} threw {ex.GetType().Name}: {ex.Message} — using the generic description");
        }
    }
}
