/*
 * Wires the accessibility plugin together. The constructor builds every reader, watcher,
 * navigation object and diagnostic object in dependency order, then hooks the framework tick, the
 * UI draw pass, addon lifecycle events and the /xiva command. Each framework tick runs the focus
 * watcher, narration, chat and combat readers, navigation and world sound. It then drains
 * diagnostic jobs that the command handler queued as integer flags, so that work runs on the tick
 * rather than inside the command call. Narration, navigation and both plugin windows are switched
 * off after five consecutive errors with a spoken notice, while the rest keeps running; Dispose
 * unhooks everything and closes the journal last.
 */
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Command;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using XivAccess.Audio;
using XivAccess.Diagnostics;
using XivAccess.Input;
using XivAccess.PluginUi;
using XivAccess.Speech;
using XivAccess.Ui;
using XivAccess.World;

namespace XivAccess;

/// <summary>
/// XivAccess entry point: speech plus focus tracking for the game's own UI.
/// </summary>
public sealed class Plugin : IDalamudPlugin
{
    /// <summary>
    /// The command is registered and removed under this one name, and the journal's command lines
    /// are also prefixed with it.
    /// </summary>
    private const string CommandName = "/xiva";

    /// <summary>
    /// The journal lives in a XIVLauncher subfolder of the roaming application data folder, and the
    /// load message written to the plugin log names this path.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "XIVLauncher", "XivAccess.log");

    /// <summary>
    /// These are events after which a window's content may have changed, and each one only
    /// invalidates the focus watcher's selection. Registration and unregistration both loop over
    /// this same array, so the two loops stay matched.
    /// </summary>
    private static readonly AddonEvent[] ContentChangedEvents =
    [
        AddonEvent.PostRefresh, AddonEvent.PostSetup, AddonEvent.PostRequestedUpdate, AddonEvent.PostShow,
    ];

    /// <summary>
    /// These are events for a window closing, hiding or being torn down. OnAddonGone separately
    /// tells the watcher when the event is PreFinalize.
    /// </summary>
    private static readonly AddonEvent[] WindowGoneEvents =
    [
        AddonEvent.PreFinalize, AddonEvent.PostClose, AddonEvent.PostHide,
    ];

    /// <summary>
    /// These services are kept past the constructor for per-tick work, command output and unhooking
    /// in Dispose. The other injected services are only handed to the objects built there.
    /// </summary>
    private readonly IDalamudPluginInterface pluginInterface;
    private readonly IPluginLog pluginLog;
    private readonly ICommandManager commandManager;
    private readonly IChatGui chatGui;
    private readonly IFramework framework;
    private readonly IAddonLifecycle addonLifecycle;
    private readonly IObjectTable objectTable;
    private readonly IClientState clientState;
    private readonly IDataManager dataManager;

    private readonly Configuration config;
    private readonly Journal journal;
    private readonly ScreenReader speech;
    private readonly AtkFocusWatcher watcher;
    private readonly NarrationWatcher narration;
    private readonly ChatNoticeReader chatNotices;
    private readonly CombatFeedbackReader combatFeedback;
    private readonly XivAccess.Audio.AudioProbe audio;
    private readonly XivAccess.Audio.ListenerProbe listener;
    private readonly KeybindDump keybinds;
    private readonly ComboListener combos;
    private readonly TargetWatcher target;
    private readonly ImGuiItemRegistry imguiItems;
    private readonly ImGuiCaptureGate captureGate;
    private readonly ImGuiCapture imguiCapture;
    private readonly IGameInteropProvider gameInterop;
    private readonly CursorSound cursorSound;
    private readonly ImGuiFocusReader imgui;
    private readonly MenuGamepadMode menuGamepad;
    private readonly SettingsWindow settings;
    private readonly DestinationFinder destinations;
    private readonly NavTarget navigation;
    private readonly ZoneTransitionMap zoneTransitions;
    private readonly DestinationWindow destinationWindow;
    private readonly GameDirections compass;
    private readonly Beacon beacon;
    private readonly BeaconDriver beaconDriver;
    private readonly FacingWatcher facingWatcher;
    private readonly WorldSoundDriver worldSound;
    private readonly CollisionQuery collisionQuery;
    private readonly XivAccess.Diagnostics.CollisionProbe collision;
    private readonly XivAccess.Diagnostics.QueryBench queryBench;
    private readonly XivAccess.Diagnostics.SceneSurvey sceneSurvey;
    private readonly ZoneSketch zoneSketch;
    private readonly SupportQuery supportQuery;
    private readonly StepTest stepTest;
    private readonly XivAccess.Diagnostics.RouteProbe routeProbe;
    private readonly XivAccess.Diagnostics.RiseScan riseScan;
    private readonly ChainCertifier chainCertifier;
    private readonly RouteSearch routeSearch;
    private readonly RouteCertifier routeCertifier;
    private readonly XivAccess.Diagnostics.RoutePlanProbe routePlanProbe;
    private readonly RouteGuide routeGuide;
    /// <summary>
    /// This is a second search with the same dependencies as routeSearch, and it belongs to the
    /// diagnostic plan probe. It is advanced only from OnFrameworkUpdate, cancelled by /xiva route
    /// stop and reported by Status.
    /// </summary>
    private readonly RouteSearch probeSearch;
    /// <summary>
    /// These are request flags. Request sets one to 1 from the command handler, and
    /// DrainCollisionRequests swaps it back to 0 on the tick, so several requests made before the
    /// next tick run the job only once.
    /// </summary>
    private int collisionProbeRequested;
    private int benchStartRequested;
    private int benchStopRequested;
    private int sceneSurveyRequested;
    private int routeProbeRequested;
    /// <summary>
    /// This holds a pending /xiva route at request parsed by QueueProbeAt, and is null when none is
    /// waiting. Unlike the integer flags it is a plain field, read and cleared on the tick.
    /// </summary>
    private (float X, float Z, float? NavmeshY)? routeProbeAt;
    private int riseScanRequested;
    private int routePlanRequested;
    private int routeRecheckRequested;
    private int routeStopRequested;
    private int groundedDumpRequested;
    /// <summary>
    /// Counts framework updates since load. It serves as the clock handed to the route search,
    /// route guide, beacon driver and plan probe.
    /// </summary>
    private long tick;
    /// <summary>
    /// Stays false until speech reports ready, so Greet is retried on every tick until then.
    /// </summary>
    private bool greeted;
    /// <summary>
    /// Each disabled flag pairs with a count of consecutive errors. A success resets the count and
    /// five failures in a row set the flag, which nothing in this class clears again.
    /// </summary>
    private bool narrationDisabled;
    private int narrationErrors;
    private bool settingsDisabled;
    private int settingsErrors;
    private bool navigationDisabled;
    private int navigationErrors;

    public Plugin(
        IDalamudPluginInterface pluginInterface,
        IPluginLog pluginLog,
        ICommandManager commandManager,
        IChatGui chatGui,
        IFramework framework,
        IAddonLifecycle addonLifecycle,
        IDataManager dataManager,
        IGameGui gameGui,
        IObjectTable objectTable,
        IGamepadState gamepadState,
        ITargetManager targetManager,
        IClientState clientState,
        ICondition condition,
        IGameInteropProvider gameInterop)
    {
        // Only the services used after construction are stored; gameGui, gamepadState,
        // targetManager and condition go straight to the objects that need them.
        this.pluginInterface = pluginInterface;
        this.pluginLog = pluginLog;
        this.commandManager = commandManager;
        this.chatGui = chatGui;
        this.framework = framework;
        this.addonLifecycle = addonLifecycle;
        this.objectTable = objectTable;
        this.clientState = clientState;
        this.dataManager = dataManager;

        // The journal is opened first because nearly every object below is given it. The header
        // lines record when this load started, which version was loaded and from which folder.
        journal = new Journal(LogPath);
        journal.Line("XivAccess journal");
        journal.Line($"started {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        journal.Line($"plugin version {typeof(Plugin).Assembly.GetName().Version}");
        journal.Line($"plugin folder  {pluginInterface.AssemblyLocation.DirectoryName}");

        // An empty folder string is passed when the assembly location has no directory name, and
        // speech failures are sent to the plugin log as errors.
        speech = new ScreenReader(
            pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            journal,
            message => pluginLog.Error(message));

        // Configuration is loaded before any watcher or reader, since most of them take it in
        // their constructor.
        config = Configuration.Load(pluginInterface);
        // Before any watcher can name anything, so the first frame of a window is not "icon".
        WidgetName.GameNames = GameIconNames.Load(dataManager, journal);
        WidgetName.Pictures = PictureNames.Load(
            pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            pluginInterface.ConfigDirectory.FullName,
            journal);
        // The focus watcher reports its own problems as plugin-log warnings rather than errors.
        watcher = new AtkFocusWatcher(journal, speech, config, message => pluginLog.Warning(message));
        narration = new NarrationWatcher(journal, speech, config, gameGui);
        chatNotices = new ChatNoticeReader(chatGui, journal, speech, config);
        combatFeedback = new CombatFeedbackReader(objectTable, targetManager, gameGui, config, speech, journal);
        audio = new XivAccess.Audio.AudioProbe(journal, speech, objectTable);
        listener = new XivAccess.Audio.ListenerProbe(journal, objectTable);
        keybinds = new KeybindDump(journal);
        combos = new ComboListener(journal, speech, gamepadState);
        // Direction names are loaded once here and shared by the target watcher, destination
        // finder, navigation target, route and rise probes, and facing watcher.
        compass = GameDirections.Load(dataManager, journal);
        target = new TargetWatcher(journal, speech, targetManager, objectTable, clientState, dataManager, compass);
        // Zone exits are built before the destination finder and the navigation target, which both
        // take them.
        zoneTransitions = new ZoneTransitionMap(dataManager, journal);
        destinations = new DestinationFinder(journal, objectTable, clientState, compass, config, zoneTransitions, dataManager);
        navigation = new NavTarget(journal, speech, objectTable, clientState, compass, config, dataManager, zoneTransitions);
        imguiItems = new ImGuiItemRegistry();
        // Before the window draws, so the first frame already has the item's own words.
        captureGate = ImGuiCaptureGate.Evaluate(journal,
            Path.Combine(pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, "imgui-manifest.json"));
        this.gameInterop = gameInterop;
        imguiCapture = new ImGuiCapture(journal, config);
        cursorSound = new CursorSound(journal, config);
        // The plugin-window focus reader plays cursor sounds through the same CursorSound instance
        // that the settings and destination windows and gamepad menu mode use.
        imgui = new ImGuiFocusReader(journal, speech, imguiItems, config, cursorSound);
        menuGamepad = new MenuGamepadMode(gamepadState, cursorSound, journal);
        settings = new SettingsWindow(pluginInterface, config, imguiItems, cursorSound, journal);
        destinationWindow = new DestinationWindow(destinations, imguiItems, cursorSound, journal);
        beacon = new Beacon(pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, journal);
        // One collision query object is shared by the probes, the benchmark, SupportQuery and
        // StepTest, the route guide and world sound. OnFrameworkUpdate opens its update scope on
        // every tick.
        collisionQuery = new CollisionQuery(framework, journal);
        collision = new XivAccess.Diagnostics.CollisionProbe(journal, objectTable, collisionQuery);
        queryBench = new XivAccess.Diagnostics.QueryBench(journal, framework, objectTable, clientState, collisionQuery);
        sceneSurvey = new XivAccess.Diagnostics.SceneSurvey(journal, objectTable, clientState, collisionQuery);
        // The zone sketch is updated on each tick in OnFrameworkUpdate and shared by the route
        // probe, both route searches, the route guide and the plan probe.
        zoneSketch = new ZoneSketch(clientState, dataManager, journal);
        supportQuery = new SupportQuery(collisionQuery);
        stepTest = new StepTest(collisionQuery, supportQuery);
        routeProbe = new XivAccess.Diagnostics.RouteProbe(
            journal, objectTable, clientState, zoneSketch, collisionQuery, stepTest, compass, supportQuery);
        riseScan = new XivAccess.Diagnostics.RiseScan(journal, objectTable, supportQuery, stepTest, compass);
        // Both certifiers are built on the single StepTest instance, which also backs the route
        // and rise probes.
        routeCertifier = new RouteCertifier(stepTest);
        chainCertifier = new ChainCertifier(stepTest);
        routeSearch = new RouteSearch(chainCertifier, supportQuery, config, journal, objectTable, zoneSketch);
        // The route guide is given routeSearch rather than probeSearch. It also gets a corridor
        // planner that reads game archive files through the data manager and writes to the
        // journal.
        routeGuide = new RouteGuide(
            objectTable, clientState, navigation, routeSearch, zoneSketch,
            new ArchiveCorridorPlanner(new DalamudArchiveFileSource(dataManager), journal.Line),
            chainCertifier, collisionQuery, destinationWindow, speech, config, journal);
        // The beacon driver is built after the route guide and the plugin-window reader because it
        // takes both. The facing watcher and world sound are then built because they take the
        // beacon driver.
        beaconDriver = new BeaconDriver(journal, speech, objectTable, condition, config, navigation, imgui, beacon, routeGuide);
        facingWatcher = new FacingWatcher(objectTable, beaconDriver, compass, dataManager, speech, journal);
        worldSound = new WorldSoundDriver(
            pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, journal, speech, objectTable,
            targetManager, beaconDriver, collisionQuery, config);
        // This is a separate instance for the plan probe, so the probe's search is never the route
        // guide's instance.
        probeSearch = new RouteSearch(chainCertifier, supportQuery, config, journal, objectTable, zoneSketch);
        routePlanProbe = new XivAccess.Diagnostics.RoutePlanProbe(
            journal, objectTable, clientState, navigation, probeSearch, routeCertifier, compass, zoneSketch,
            routeGuide, config);
        // The config button and the main button both open the same settings window.
        pluginInterface.UiBuilder.Draw += OnDraw;
        pluginInterface.UiBuilder.OpenConfigUi += settings.Open;
        pluginInterface.UiBuilder.OpenMainUi += settings.Open;

        journal.Section("live trace: addon inventory and focus changes");

        // The help text lists the subcommands. OnCommand is the only handler, and any word it does
        // not recognise prints the status line.
        commandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage = "XivAccess: /xiva status | menu | nav [quests|available|zones|aetherytes|nearby|gathering|where|off] " +
                          "| set <option> <value> | say <text> | repeat | dump | audio [stop] | listener " +
                          "| collision [scene|bench] " +
                          "| route [rises|to|recheck|stop] " +
                          "| grounded | imgui | keys | combo | stop",
        });
        // Callbacks are attached only after every object exists, so no tick, draw or addon event
        // can reach a half-built plugin.
        framework.Update += OnFrameworkUpdate;
        foreach (var ev in ContentChangedEvents)
        {
            addonLifecycle.RegisterListener(ev, OnAddonContentChanged);
        }

        foreach (var ev in WindowGoneEvents)
        {
            addonLifecycle.RegisterListener(ev, OnAddonGone);
        }

        pluginLog.Information($"XivAccess loaded. Journal at {LogPath}");
    }

    private void OnFrameworkUpdate(IFramework _)
    {
        // The update scope is held for the whole tick, so every collision query made by the steps
        // below falls inside it. It is released when the method returns.
        using var updateScope = collisionQuery.EnterUpdate();

        tick++;
        // Greeting is attempted on each tick until speech is ready, and never again after that.
        if (!greeted)
        {
            Greet();
        }

        // The utterance count is read before and after the focus watcher runs. A change means the
        // watcher spoke this tick, and narration is told so.
        var focusSpokeBefore = speech.Utterances;
        watcher.OnUpdate();
        UpdateNarration(speech.Utterances != focusSpokeBefore);
        chatNotices.OnUpdate();
        // These four calls share one guard. A throw from any of them is handled by stopping the
        // audio probe and logging, the calls after the throwing one are skipped for that tick, and
        // the rest of the tick still runs.
        try
        {
            audio.OnUpdate();
            cursorSound.OnUpdate();
            combos.OnUpdate();
            target.OnUpdate();
        }
        catch (Exception exception)
        {
            audio.Stop();
            pluginLog.Error(exception, "audio probe failed and was stopped");
            // The journal write is guarded too, so a failing journal cannot throw out of the
            // catch.
            try { journal.Line($"[audio] stopped after {exception.GetType().Name}: {exception.Message}"); } catch { }
        }

        // Combat, zone sketch, world sound and facing run without a guard here; navigation carries
        // its own guard inside UpdateNavigation.
        combatFeedback.OnUpdate();
        zoneSketch.OnUpdate();
        UpdateNavigation();
        worldSound.OnUpdate();
        facingWatcher.OnUpdate();
        try
        {
            // Queued diagnostic jobs run here on the framework thread, inside the collision update
            // scope opened at the top.
            DrainCollisionRequests();
        }
        catch (Exception exception)
        {
            // If one probe call fails, log it rather than losing the whole frame.
            pluginLog.Error(exception, "collision probe failed");
            try { journal.Line($"[collision] probe failed with {exception.GetType().Name}: {exception.Message}"); } catch { }
        }

        try
        {
            // The plan probe's search advances one slice per tick, bounded by the configured query
            // count and millisecond budget, so a long search spreads across many frames.
            if (probeSearch.State == RouteSearchState.Running)
            {
                probeSearch.Advance(
                    tick, clientState.TerritoryType, framework.UpdateDelta,
                    config.RouteQueryBudget, config.RouteTickBudgetMs);
            }

            routePlanProbe.OnUpdate();
        }
        catch (Exception exception)
        {
            // On a failure the search is cancelled with the exception as its reason, and the error
            // is logged and written to the journal.
            probeSearch.Cancel($"the search stopped after {exception.GetType().Name}: {exception.Message}");
            pluginLog.Error(exception, "route search failed and was stopped");
            try { journal.Line($"[plan] stopped after {exception.GetType().Name}: {exception.Message}"); } catch { }
        }

        try
        {
            // The benchmark is given its own guard so its failure does not affect the route search
            // above.
            queryBench.OnUpdate();
        }
        catch (Exception exception)
        {
            // A benchmark that throws is stopped rather than failing again every frame.
            queryBench.Stop();
            pluginLog.Error(exception, "collision benchmark failed and was stopped");
            try { journal.Line($"[bench] stopped after {exception.GetType().Name}: {exception.Message}"); } catch { }
        }
    }

    /// <summary>
    /// Parses the arguments of /xiva route at into a pending probe and returns the chat reply.
    /// Numbers are read with the invariant culture, so the decimal separator is a dot, and
    /// non-finite values are refused. For example, "12.5 -40" stores (12.5, -40, null) and replies
    /// "probing (12.5, -40.0) on the next tick, sweeping down from your own height". Adding a third
    /// word of 30 sets the height to 30.
    /// </summary>
    private string QueueProbeAt(string arguments)
    {
        var words = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Two or three words are required. A fourth word, a missing z or an unparseable number
        // gives the usage line.
        if (words.Length is < 2 or > 3
            || !float.TryParse(words[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !float.TryParse(words[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var z)
            || !float.IsFinite(x) || !float.IsFinite(z))
        {
            return "usage: /xiva route at <x> <z> [height] - world coordinates, height optional";
        }

        // Without a third word the height stays null, which the reply describes as sweeping down
        // from the player's own height.
        float? navmeshY = null;
        if (words.Length == 3)
        {
            if (!float.TryParse(words[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var height) || !float.IsFinite(height))
            {
                return "that height is not a number";
            }

            navmeshY = height;
        }

        // This overwrites any earlier pending request, so only the last one given before the tick
        // runs.
        routeProbeAt = (x, z, navmeshY);
        return $"probing ({x:F1}, {z:F1}) on the next tick"
               + (navmeshY.HasValue ? $", sweeping down from {navmeshY:F1}" : ", sweeping down from your own height");
    }

    /// <summary>
    /// Runs the navigation chain once per tick. It verifies directions, looks up exits for the
    /// current territory and applies any destination picked in the window. It then updates the
    /// navigation target and route guide, with the beacon driver running last.
    /// </summary>
    private void UpdateNavigation()
    {
        if (navigationDisabled)
        {
            return;
        }

        try
        {
            compass.Verify(objectTable, clientState, dataManager);
            // The result of this lookup is not used here.
            zoneTransitions.Exits(clientState.TerritoryType);
            // The pattern only matches a non-null choice, so navigation.Choose runs only when the
            // window has handed over a destination.
            if (destinationWindow.TakeChoice() is { } chosen)
            {
                navigation.Choose(chosen);
            }

            navigation.OnUpdate();
            // Whether the player is grounded is worked out here and passed to the route guide
            // along with the tick and the frame delta.
            var grounded = MovementRules.IsGrounded(objectTable.LocalPlayer);
            routeGuide.OnUpdate(tick, grounded, framework.UpdateDelta);
            beaconDriver.OnUpdate(tick);
            // A clean tick resets the count, so only five failures in a row switch navigation off.
            navigationErrors = 0;
        }
        catch (Exception exception)
        {
            // Every failing tick mutes the beacon and abandons its guidance. Each step has its own
            // guard, so one failing cleanup does not skip the next.
            navigationErrors++;
            try { beacon.SetMuted(true); } catch { }
            try { beaconDriver.AbandonBecauseNavigationStopped(); } catch { }
            try { journal.Line($"[nav] error: {exception.GetType().Name}: {exception.Message}"); } catch { }
            if (navigationErrors >= 5)
            {
                // Switching off also disables the destination window, and nothing in this class
                // turns either back on.
                navigationDisabled = true;
                destinationWindow.Disabled = true;
                pluginLog.Error(exception, "navigation disabled after 5 consecutive errors");
                speech.SayImportant("Xiv Access has stopped navigation after repeated errors. Menus still read.");
            }
        }
    }

    /// <summary>
    /// Runs in the UI draw pass. It readies the plugin-window capture and focus reader, draws the
    /// settings and destination windows each behind DrawGuarded, then updates gamepad menu mode.
    /// </summary>
    private void OnDraw()
    {
        // Install is called on every draw, with the gate that the constructor evaluated once.
        imguiCapture.Install(
            gameInterop,
            captureGate,
            imguiItems);
        imgui.UseCapture(imguiCapture);
        // The previous frame's capture is flushed before the reader's OnDraw runs for this frame.
        imguiCapture.FlushPreviousFrame();
        imgui.OnDraw();
        DrawGuarded(settings.Draw, ref settingsDisabled, ref settingsErrors, "settings",
            "Xiv Access has closed its settings window after repeated errors. Use slash xiva set instead.");
        // The destination window shares navigationDisabled and navigationErrors with
        // UpdateNavigation. Failures from drawing and from the tick add to one count, and a
        // success on either path resets it.
        DrawGuarded(destinationWindow.Draw, ref navigationDisabled, ref navigationErrors, "nav window",
            "Xiv Access has closed its destination menu after repeated errors. Menus still read.");
        // DrawGuarded sets only the flag, so the window itself is marked disabled here as well.
        if (navigationDisabled)
        {
            destinationWindow.Disabled = true;
        }

        try
        {
            // The reader's prompt is passed true only when a menu is open and the gamepad is
            // active in the same frame.
            var gamepadActive = menuGamepad.Update();
            imgui.PromptIfGamepadOff(menuGamepad.MenuOpen && gamepadActive);
        }
        catch (Exception exception)
        {
            // This runs in the game's draw pass, and the only thing lost here would be a convenience.
            pluginLog.Error(exception, "gamepad menu mode failed");
        }
    }

    /// <summary>
    /// Guards one draw callback, with the flag and count passed by reference so each caller keeps
    /// its own pair. For example, four failures followed by a clean draw reset the count to 0. Five
    /// failures in a row set the flag, log one error and speak the notice once; after that the
    /// method returns at the top and the callback is never drawn again.
    /// </summary>
    private void DrawGuarded(Action draw, ref bool disabled, ref int errors, string what, string spoken)
    {
        if (disabled)
        {
            return;
        }

        try
        {
            draw();
            errors = 0;
        }
        catch (Exception exception)
        {
            errors++;
            // The journal write is wrapped so a journal failure cannot escape into the draw pass.
            try { journal.Line($"[{what}] error: {exception.GetType().Name}: {exception.Message}"); } catch { }
            if (errors >= 5)
            {
                disabled = true;
                pluginLog.Error(exception, $"{what} disabled after 5 consecutive errors");
                speech.SayImportant(spoken);
            }
        }
    }

    /// <summary>
    /// Applies the same five-in-a-row rule as DrawGuarded, but to dialogue reading. The
    /// focusAlreadySpoke value comes from the utterance-count comparison in OnFrameworkUpdate.
    /// </summary>
    private void UpdateNarration(bool focusAlreadySpoke)
    {
        if (narrationDisabled)
        {
            return;
        }

        try
        {
            // A clean call resets the count, so scattered failures never add up to five.
            narration.OnUpdate(focusAlreadySpoke);
            narrationErrors = 0;
        }
        catch (Exception exception)
        {
            narrationErrors++;
            try
            {
                journal.Line($"[dialogue] error: {exception.GetType().Name}: {exception.Message}");
                // Say when: this is the only line that will explain why the feature stopped.

                if (narrationErrors >= 5)
                {
                    journal.Line("--- dialogue reading disabled after 5 consecutive errors ---");
                }
            }
            catch
            {
            }

            // This is checked again outside the journal guard, so the feature still turns off even
            // if the journal writes above failed.
            if (narrationErrors >= 5)
            {
                narrationDisabled = true;
                pluginLog.Error(exception, "dialogue reading disabled after 5 consecutive errors");
                speech.SayImportant("Xiv Access has stopped reading dialogue after repeated errors. Menus still read.");
            }
        }
    }

    private void Greet()
    {
        // A zero timeout makes this a check rather than a wait, so the tick is never held up. When
        // speech is not ready the method returns and the next tick tries again.
        if (!speech.WaitUntilReady(TimeSpan.Zero))
        {
            return;
        }

        // The flag is set before the outcome is known, so either the spoken greeting or the logged
        // failure happens exactly once.
        greeted = true;
        if (speech.IsAvailable)
        {
            speech.Say($"Xiv Access ready. Speech through {speech.EngineName}.");
            journal.Line($"[greeting] spoken via {speech.EngineName}");
        }
        else
        {
            pluginLog.Error($"XivAccess has no speech: {speech.Failure}");
            journal.Line($"[greeting] not spoken: {speech.Failure}");
        }
    }

    /// <summary>
    /// Called for each of the content-changed events on any window, it only marks the focus
    /// watcher's selection stale. Exceptions are logged and kept inside the handler.
    /// </summary>
    private void OnAddonContentChanged(AddonEvent type, AddonArgs args)
    {
        try
        {
            watcher.InvalidateSelection();
        }
        catch (Exception exception)
        {
            pluginLog.Error(exception, "addon lifecycle handler failed");
        }
    }

    /// <summary>
    /// Passes a closing, hiding or finalizing window's name and address to the focus watcher, with
    /// exceptions logged and kept inside the handler.
    /// </summary>
    private void OnAddonGone(AddonEvent type, AddonArgs args)
    {
        try
        {
            var name = args.AddonName;
            // An event can arrive carrying the NullAddon sentinel where a window's name should be;
            // it names no window, so it is ignored.
            if (string.Equals(name, "NullAddon", StringComparison.Ordinal))
            {
                journal.Line($"[gone?] {type} arrived with the NullAddon sentinel — ignored");
                return;
            }

            // The last argument is true only for PreFinalize, and false for PostClose and
            // PostHide.
            watcher.NoteWindowGone(name, args.Addon.Address, type == AddonEvent.PreFinalize);
        }
        catch (Exception exception)
        {
            pluginLog.Error(exception, "addon teardown handler failed");
        }
    }

    /// <summary>
    /// Runs each queued job once per request, in a fixed order, reporting each result to the log
    /// and chat. Exchange reads and clears a flag in one step, so a request set after the swap
    /// stays set for the next tick.
    /// </summary>
    private void DrainCollisionRequests()
    {
        if (Interlocked.Exchange(ref collisionProbeRequested, 0) != 0)
        {
            Report(collision.Run());
        }

        if (Interlocked.Exchange(ref benchStartRequested, 0) != 0)
        {
            Report(queryBench.Start());
        }

        if (Interlocked.Exchange(ref benchStopRequested, 0) != 0)
        {
            Report(queryBench.Stop());
        }

        if (Interlocked.Exchange(ref sceneSurveyRequested, 0) != 0)
        {
            Report(sceneSurvey.Run());
        }

        if (Interlocked.Exchange(ref routeProbeRequested, 0) != 0)
        {
            Report(routeProbe.Run());
        }

        // The pattern copies the pending tuple out before the field is cleared, so RunAt still
        // gets the coordinates.
        if (routeProbeAt is { } requestedProbe)
        {
            // A single-shot: the request is cleared before it runs, so it runs once rather than
            // every tick.

            routeProbeAt = null;
            Report(routeProbe.RunAt(requestedProbe.X, requestedProbe.Z, requestedProbe.NavmeshY));
        }

        if (Interlocked.Exchange(ref riseScanRequested, 0) != 0)
        {
            Report(riseScan.Run());
        }

        // An empty refusal string means the player is in the ordinary walking state, and any other
        // text is the reason routing is refused. The verdict and a fuller grounded report go to
        // the journal, and a short answer goes to chat.
        if (Interlocked.Exchange(ref groundedDumpRequested, 0) != 0)
        {
            var player = objectTable.LocalPlayer;
            var refusal = MovementRules.GroundedRefusal(player);
            journal.Section("grounded check");
            journal.Line($"[grounded] verdict: {(refusal.Length == 0 ? "ordinary walking state" : refusal)}");
            journal.Line($"[grounded] {MovementRules.GroundedReport(player)}");
            Report(refusal.Length == 0
                ? "you are in the game's ordinary walking state, so routing can run"
                : $"routing cannot run: {refusal}");
        }

        if (Interlocked.Exchange(ref routePlanRequested, 0) != 0)
        {
            Report(routePlanProbe.Start(tick));
        }

        if (Interlocked.Exchange(ref routeRecheckRequested, 0) != 0)
        {
            Report(routePlanProbe.Recheck());
        }

        if (Interlocked.Exchange(ref routeStopRequested, 0) != 0)
        {
            // The stop is applied here on the tick, the same thread that advances probeSearch in
            // OnFrameworkUpdate.
            probeSearch.Cancel("you stopped the search");
            Report("the route search was stopped");
        }
    }

    /// <summary>
    /// Dispatches /xiva. The first word is the subcommand, matched case-insensitively, and the rest
    /// is passed on trimmed; for "/xiva nav Quests", sub is "nav" and rest is "Quests". No
    /// arguments or an unknown word prints the status line. Any exception is logged and reported in
    /// chat rather than thrown back to the command manager.
    /// </summary>
    private void OnCommand(string command, string arguments)
    {
        try
        {
            var trimmed = arguments.Trim();
            var sub = trimmed.Split(' ', 2)[0].ToLowerInvariant();
            // With only one word, rest is empty, which several cases treat as their default form.
            var rest = trimmed.Length > sub.Length ? trimmed[sub.Length..].Trim() : string.Empty;
            // Recording the command in the journal is best effort, and a failing journal does not
            // stop the command.
            try
            {
                journal.Line($"[command] {CommandName} {trimmed}");
            }
            catch
            {
            }

            switch (sub)
            {
                case "say":
                    // The text is spoken as typed after trimming, and echoed to chat.
                    if (rest.Length == 0)
                    {
                        Report("usage: /xiva say <text>");
                    }
                    else
                    {
                        speech.Say(rest);
                        Report($"said: {rest}");
                    }

                    break;
                case "repeat":
                {
                    // Re-reads what was last spoken.
                    var last = speech.LastSpoken;
                    // LastSpoken is empty until something has been said, and that case gets a chat
                    // reply instead of speech.
                    if (last.Length == 0)
                    {
                        Report("nothing has been spoken yet");
                    }
                    else
                    {
                        speech.Say(last);
                    }

                    break;
                }

                case "set":
                    Report(ApplySetting(rest));
                    break;
                case "dump":
                    Report(watcher.DumpFocused());
                    break;
                case "menu":
                case "settings":
                    // The reply reads the window state after toggling, so it says whether the
                    // window is now open or closed.
                    settings.Toggle();
                    Report(settings.IsOpen ? "settings window opened" : "settings window closed");
                    break;
                case "nav":
                    Report(Navigate(rest));
                    break;
                case "combo":
                    Report(combos.Toggle());
                    break;
                case "keys":
                    Report(keybinds.Run());
                    break;
                case "listener":
                    Report(listener.Snapshot());
                    break;
                // The dump is taken by the capture on the next draw, not on the tick.
                case "imgui":
                    imguiCapture.RequestDump();
                    Report("plugin-window dump queued for the next frame drawn");
                    break;
                case "grounded":
                    // The check is queued like the route and collision jobs, so it runs in
                    // DrainCollisionRequests on the next tick.
                    Report(Request(ref groundedDumpRequested, "grounded check queued for the next tick"));
                    break;
                case "route":
                    // The lowercased rest selects the job. "at" is matched against the original
                    // text, and everything after its first three characters is handed to
                    // QueueProbeAt.
                    Report(rest.ToLowerInvariant() switch
                    {
                        "" => Request(ref routeProbeRequested, "route probe queued for the next tick"),
                        "rises" => Request(ref riseScanRequested, "rise scan queued — it goes looking for a step or a kerb nearby, and costs about one frame of work once"),
                        "to" => Request(ref routePlanRequested, "working out a route to the destination you chose — this takes a few seconds and /xiva status says how it is going"),
                        "recheck" => Request(ref routeRecheckRequested, "re-checking the front of the current route against the world as it is now"),
                        "stop" => Request(ref routeStopRequested, "the route search will stop on the next tick"),
                        _ when rest.StartsWith("at ", StringComparison.OrdinalIgnoreCase)
                            => QueueProbeAt(rest[3..]),
                        _ => "usage: /xiva route | route at <x> <z> [height] | route rises | route to | route recheck | route stop",
                    });
                    break;
                case "collision":
                    // "bench stop" and a plain "stop" both stop the benchmark, while an empty rest
                    // runs the single collision probe.
                    Report(rest.ToLowerInvariant() switch
                    {
                        "" => Request(ref collisionProbeRequested, "collision probe queued for the next tick"),
                        "bench" => Request(ref benchStartRequested, "collision benchmark queued for the next tick"),
                        "bench stop" or "stop" => Request(ref benchStopRequested, "collision benchmark will stop on the next tick"),
                        "scene" => Request(ref sceneSurveyRequested, "collision scene survey queued for the next tick"),
                        _ => "usage: /xiva collision | collision scene | collision bench | collision bench stop",
                    });
                    break;
                case "audio":
                    // Anything other than "stop", including no argument, starts the audio probe.
                    Report(rest.Equals("stop", StringComparison.OrdinalIgnoreCase) ? StopAudioProbe() : audio.Start());
                    break;
                case "stop":
                    speech.Stop();
                    Report("speech stopped");
                    break;
                default:
                    Report(Status());
                    break;
            }
        }
        catch (Exception exception)
        {
            pluginLog.Error(exception, "XivAccess command failed");
            Report($"command failed: {exception.Message}");
        }
    }

    private string StopAudioProbe()
    {
        audio.Stop();
        return "audio probe stopped";
    }

    /// <summary>
    /// Handles /xiva nav. "off" or "stop" clears the target and "where" reports it, both even when
    /// navigation is disabled. Other words map to a destination category, several with synonyms. An
    /// unknown word gets the usage line before the disabled check, and a valid one refreshes the
    /// catalogue, opens the window and returns the counts.
    /// </summary>
    private string Navigate(string arguments)
    {
        var what = arguments.Trim().ToLowerInvariant();
        if (what is "off" or "stop")
        {
            return navigation.Clear();
        }

        if (what == "where")
        {
            return navigation.Where();
        }

        DestinationCategory? category = what switch
        {
            "" => null,
            "quests" or "quest" => DestinationCategory.Quests,
            "offers" or "available" => DestinationCategory.AvailableQuests,
            "zones" or "exits" or "zone" or "transitions" => DestinationCategory.ZoneTransitions,
            "aetheryte" or "aetherytes" => DestinationCategory.Aetherytes,
            "nearby" or "npcs" => DestinationCategory.Nearby,
            "gathering" => DestinationCategory.Gathering,
            _ => null,
        };

        // Empty text also maps to null, so this length check tells a bare nav, which toggles the
        // window, apart from an unknown word.
        if (what.Length > 0 && category is null)
        {
            return "usage: /xiva nav [quests|available|zones|aetherytes|nearby|gathering|where|off]";
        }

        // A disabled navigation is both spoken and reported, since the window would not open.
        if (navigationDisabled)
        {
            speech.SayImportant("Navigation is switched off after errors. Restart the plugin to try again.");
            return "navigation is disabled after repeated errors";
        }

        // The catalogue is refreshed before the window opens, so the counts in the reply are
        // current.
        destinations.Refresh();
        if (category is null)
        {
            destinationWindow.RequestToggleWindow();
        }
        else
        {
            destinationWindow.RequestOpenOn(category.Value);
        }

        return DescribeCatalogue();
    }

    /// <summary>
    /// Builds the reply from the catalogue snapshot that Navigate has just refreshed, giving one
    /// count per category.
    /// </summary>
    private string DescribeCatalogue()
    {
        var snapshot = destinations.Snapshot;
        return $"destination menu opened: {snapshot.Quests.Count} objective(s), {snapshot.Exits.Count} zone exit(s), " +
               $"{snapshot.Aetherytes.Count} aetheryte(s), {snapshot.Nearby.Count} nearby, " +
               $"{snapshot.Gathering.Count} gathering point(s)";
    }

    /// <summary>
    /// Handles /xiva set with an option and a value, both lowercased, where on/yes/true and
    /// off/no/false are the accepted booleans. Most valid cases break out to a shared save and a
    /// reply such as "beacon set to on". The three sound-number cases save, preview the sound and
    /// return their own reply. A refused value returns notAccepted and nothing is saved.
    /// </summary>
    private string ApplySetting(string arguments)
    {
        // The split makes at most two parts, so a value containing spaces stays whole; with fewer
        // than two parts the usage line is returned.
        var parts = arguments.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return "usage: /xiva set position window|group, set roles|descriptions|unavailable|speaker|typing|cursorsound on|off, set cursorsound|confirmsound|cancelsound <number>, set beacon on|off, set imguicapture on|off, set beaconvolume|npcvolume 0..1, set npcsound on|off, set beaconfast|beaconslow <seconds>, set beaconfar <yalms>, or set navlimit|navrange|arrival|height <number>";
        }

        var key = parts[0].ToLowerInvariant();
        var value = parts[1].Trim().ToLowerInvariant();
        // This is null when the value is not one of the six boolean words, and the numeric cases
        // ignore it.
        var boolValue = value switch { "on" or "yes" or "true" => true, "off" or "no" or "false" => false, _ => (bool?)null };
        var notAccepted = $"unknown setting '{key}', or '{value}' is not a value it accepts";

        switch (key)
        {
            case "position":
                if (value is not ("window" or "group"))
                {
                    return "position must be window or group";
                }

                config.PositionScope = value == "window" ? PositionScope.Window : PositionScope.Group;
                break;
            case "roles":
                if (boolValue is { } roles)
                {
                    config.SpeakRoles = roles;
                    break;
                }

                return notAccepted;
            case "descriptions":
                if (boolValue is { } descriptions)
                {
                    config.SpeakDescriptions = descriptions;
                    break;
                }

                return notAccepted;
            case "unavailable":
                if (boolValue is { } unavailable)
                {
                    config.SpeakUnavailable = unavailable;
                    break;
                }

                return notAccepted;
            case "speaker":
                if (boolValue is { } speaker)
                {
                    config.SpeakSpeakerName = speaker;
                    break;
                }

                return notAccepted;
            case "typing":
                if (boolValue is { } typing)
                {
                    config.EchoTyping = typing;
                    break;
                }

                return notAccepted;
            case "cursorsound":
                if (boolValue is { } cursorSoundOn)
                {
                    // Off means the window goes silent.

                    config.PluginUiCursorSound = cursorSoundOn;
                    break;
                }

                // A number instead of on/off selects a sound id and also turns the sound on, while
                // negative ids and other text are refused.
                if (int.TryParse(value, out var soundId) && soundId >= 0)
                {
                    config.PluginUiCursorSoundId = soundId;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    // Heard at once, so a number read out is already a number chosen.

                    cursorSound.Preview(soundId);
                    return $"cursor sound set to {soundId} — that is what it sounds like";
                }

                return notAccepted;
            case "confirmsound":
                if (int.TryParse(value, out var confirmId) && confirmId >= 0)
                {
                    config.PluginUiConfirmSoundId = confirmId;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    // Heard at once, so a number read out is already a number chosen.

                    cursorSound.Preview(confirmId);
                    return $"confirm sound set to {confirmId} — that is what it sounds like";
                }

                return notAccepted;
            case "cancelsound":
                if (int.TryParse(value, out var cancelId) && cancelId >= 0)
                {
                    config.PluginUiCancelSoundId = cancelId;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    // Heard at once, so a number read out is already a number chosen.

                    cursorSound.Preview(cancelId);
                    return $"cancel sound set to {cancelId} — that is what it sounds like";
                }

                return notAccepted;
            case "navlimit":
                // The limit must be a whole number above zero.
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var limit) && limit > 0)
                {
                    config.NavLimit = limit;
                    break;
                }

                return notAccepted;
            case "navrange":
                // TryYalms accepts only a number above zero, so "0" or "-3" is refused.
                if (TryYalms(value, out var range))
                {
                    config.NavRange = range;
                    break;
                }

                return notAccepted;
            case "arrival":
                if (TryYalms(value, out var arrival))
                {
                    config.ArrivalRadius = arrival;
                    break;
                }

                return notAccepted;
            case "height":
                if (TryYalms(value, out var height))
                {
                    config.HeightThreshold = height;
                    break;
                }

                return notAccepted;
            case "beacon":
                if (boolValue is { } beaconOn)
                {
                    config.BeaconEnabled = beaconOn;
                    break;
                }

                return notAccepted;
            case "npcsound":
                if (boolValue is { } npcSoundOn)
                {
                    config.NpcSoundEnabled = npcSoundOn;
                    break;
                }

                return notAccepted;
            case "npcvolume":
                // The volume must lie between 0 and 1 inclusive, so 1.5 or -0.1 is refused.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var npcVolume)
                    && npcVolume is >= 0 and <= 1)
                {
                    config.NpcSoundVolume = npcVolume;
                    break;
                }

                return notAccepted;
            case "imguicapture":
                if (boolValue is { } captureOn)
                {
                    config.ImGuiCaptureEnabled = captureOn;
                    // Only on the next launch: the install decision is taken once, on the first
                    // frame drawn.
                    Report(captureOn
                        ? "Plugin window capture will be installed on the next launch."
                        : "Plugin window capture will not be installed on the next launch.");
                    // After this extra chat line, OnCommand also reports the shared reply, so the
                    // user sees two lines.
                    break;
                }

                return notAccepted;
            case "beaconvolume":
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var beaconVolume)
                    && beaconVolume is >= 0 and <= 1)
                {
                    config.BeaconVolume = beaconVolume;
                    break;
                }

                return notAccepted;
            case "beaconfast":
                if (TryYalms(value, out var fast))
                {
                    config.BeaconFastInterval = fast;
                    break;
                }

                return notAccepted;
            case "beaconslow":
                if (TryYalms(value, out var slow))
                {
                    config.BeaconSlowInterval = slow;
                    break;
                }

                return notAccepted;
            case "beaconfar":
                if (TryYalms(value, out var far))
                {
                    config.BeaconFarDistance = far;
                    break;
                }

                return notAccepted;
            case "routelattice":
                if (TryYalms(value, out var lattice))
                {
                    config.RouteLattice = lattice;
                    break;
                }

                return notAccepted;
            case "routemerge":
                // Zero is accepted here, unlike the TryYalms cases, which need a value above zero.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var merge) && merge >= 0f)
                {
                    config.RouteNodeHeightMerge = merge;
                    break;
                }

                return notAccepted;
            case "routebudget":
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var budget) && budget > 0)
                {
                    config.RouteQueryBudget = budget;
                    break;
                }

                return notAccepted;
            case "routems":
                // TryYalms is used here for a millisecond budget too, since it only checks for a
                // positive number.
                if (TryYalms(value, out var routeMs))
                {
                    config.RouteTickBudgetMs = routeMs;
                    break;
                }

                return notAccepted;
            case "routebusy":
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var routeBusy) && routeBusy >= 0f)
                {
                    config.RouteBusyFrameMs = routeBusy;
                    break;
                }

                return notAccepted;
            case "routeseconds":
                if (TryYalms(value, out var routeSeconds))
                {
                    config.RouteMaxSeconds = routeSeconds;
                    break;
                }

                return notAccepted;
            case "routenodes":
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var routeNodes) && routeNodes > 0)
                {
                    config.RouteMaxNodes = routeNodes;
                    break;
                }

                return notAccepted;
            case "routerange":
                if (TryYalms(value, out var routeRange))
                {
                    config.RouteMaxRadius = routeRange;
                    break;
                }

                return notAccepted;
            case "routeaim":
                if (TryYalms(value, out var routeAim))
                {
                    config.RouteAimDistance = routeAim;
                    break;
                }

                return notAccepted;
            case "routewindow":
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var routeWindow) && routeWindow > 0)
                {
                    config.RouteProgressWindow = routeWindow;
                    break;
                }

                return notAccepted;
            case "routegain":
                if (TryYalms(value, out var routeGain))
                {
                    config.RouteMinimumGain = routeGain;
                    break;
                }

                return notAccepted;
            case "routestopbeside":
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var beside) && beside >= 0f)
                {
                    config.RouteStopBeside = beside;
                    break;
                }

                return notAccepted;
            case "routestopahead":
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var ahead) && ahead >= 0f)
                {
                    config.RouteStopAhead = ahead;
                    break;
                }

                return notAccepted;
            case "routedrift":
                if (TryYalms(value, out var drift))
                {
                    config.RouteGoalDrift = drift;
                    break;
                }

                return notAccepted;
            case "routeweight":
                // The weight must be finite and at least 1, so 0.5 is refused.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var weight)
                    && weight >= 1f && float.IsFinite(weight))
                {
                    config.RouteHeuristicWeight = weight;
                    break;
                }

                return notAccepted;
            default:
                return notAccepted;
        }

        // Only cases that break reach this point; every refused value has already returned, so
        // nothing invalid is saved.
        config.Save(pluginInterface);
        return $"{key} set to {value}";
    }

    /// <summary>
    /// Performs a positive float parse with the invariant culture, used alike for distances,
    /// intervals, seconds and millisecond budgets. For example, "2.5" gives 2.5, while 0, negatives
    /// and non-numbers give false.
    /// </summary>
    private static bool TryYalms(string value, out float yalms)
        => float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out yalms) && yalms > 0;

    /// <summary>
    /// Builds the one-line /xiva status reply from each part's own status, in a fixed order ending
    /// with the journal path.
    /// </summary>
    private string Status()
    {
        // A null failure while speech is unavailable reads as "still starting".
        var voice = speech.IsAvailable ? $"speech via {speech.EngineName}" : $"speech unavailable ({speech.Failure ?? "still starting"})";
        var ui = watcher.Disabled ? "UI watcher disabled after repeated errors" : "UI watcher running";
        // Once navigation is disabled its selection is not queried; a fixed message is shown
        // instead.
        var selection = navigationDisabled
            ? "navigation disabled after repeated errors"
            : navigation.SelectionStatus;
        // A non-empty BuildRefusal is shown as the reason collision is disabled, and null or empty
        // reads as available.
        var collisionState = collisionQuery.BuildRefusal is { Length: > 0 } harm
            ? $"COLLISION DISABLED — {harm}"
            : "collision available";
        // Three facts, not two: "permitted but never installed" must not read back as
        // "not permitted".
        var capture = imguiCapture.Installed || imguiCapture.InstallFailure is not null
            ? imguiCapture.Status
            : !captureGate.MayInstall
                ? $"plugin-window capture not permitted: {captureGate.Reason}"
                : config.ImGuiCaptureEnabled
                    ? "plugin-window capture is switched on but was never installed"
                    : "plugin-window capture permitted but not switched on";
        // The route status comes from the route guide and the search status from probeSearch, so
        // the two can differ.
        return $"{voice}; {ui}; {imgui.Status()}; {capture}; {selection}; {beaconDriver.Status()}; {compass.Status()}; {collisionState}; " +
               $"route: {routeGuide.Status}; " +
               $"search: {probeSearch.Status}; " +
               $"position counts the {(config.PositionScope == PositionScope.Window ? "window" : "group")}; " +
               $"journal at {journal.Path}";
    }

    /// <summary>
    /// Every result goes to the plugin log first, then to chat with an [XivAccess] prefix.
    /// </summary>
    private void Report(string message)
    {
        pluginLog.Information(message);
        try
        {
            chatGui.Print($"[XivAccess] {message}");
        }
        catch
        {
            // Chat output is additive; the log line above already records the result.
        }
    }

    /// <summary>
    /// Sets a flag for DrainCollisionRequests and returns the reply. Setting a flag that is already
    /// set changes nothing, so two quick requests make one run.
    /// </summary>
    private static string Request(ref int flag, string acknowledgement)
    {
        Interlocked.Exchange(ref flag, 1);
        return acknowledgement;
    }

    /// <summary>
    /// Unhooks the framework, draw, settings, addon and command callbacks, then disposes the route
    /// guide, zone sketch, world sound, beacon and speech. The journal gets its closing line and is
    /// disposed last, so it is still open while the others are disposed.
    /// </summary>
    public void Dispose()
    {
        chatNotices.Dispose();
        imguiCapture.Dispose();
        framework.Update -= OnFrameworkUpdate;
        pluginInterface.UiBuilder.Draw -= OnDraw;
        pluginInterface.UiBuilder.OpenConfigUi -= settings.Open;
        pluginInterface.UiBuilder.OpenMainUi -= settings.Open;
        foreach (var ev in ContentChangedEvents)
        {
            addonLifecycle.UnregisterListener(ev, OnAddonContentChanged);
        }

        foreach (var ev in WindowGoneEvents)
        {
            addonLifecycle.UnregisterListener(ev, OnAddonGone);
        }

        commandManager.RemoveHandler(CommandName);
        routeGuide.Dispose();
        zoneSketch.Dispose();
        // World sound and the beacon are each guarded, so a failure in either still lets speech
        // and the journal close.
        try { worldSound.Dispose(); } catch (Exception exception) { pluginLog.Error(exception, "NPC audio disposal failed"); }
        try { beacon.Dispose(); } catch (Exception exception) { pluginLog.Error(exception, "beacon disposal failed"); }
        speech.Dispose();
        journal.Line($"stopped {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        journal.Dispose();
    }
}
