/*
 * Runs as the Dalamud plugin entry point. The constructor builds every accessibility service
 * (speech, UI focus and dialogue reading, chat and combat announcements, audio probes, destination
 * navigation and collision-based routing) and wires them to the framework update, the UI draw
 * callback, addon lifecycle events and one chat command. Each framework tick calls the subsystems
 * in a fixed order. Most calls sit in their own try/catch, so a failure stops only that part, and
 * narration, navigation, zone maps and the two plugin windows switch themselves off after repeated
 * consecutive errors. Chat commands that must touch game structures only set Interlocked flags,
 * which DrainCollisionRequests consumes on the next tick and reports to chat. Dispose unhooks
 * every registration the constructor made and releases the services, closing the journal last.
 */
using System;
using System.IO;
using System.Threading;
using Dalamud.Game.Command;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Lumina.Excel;
using XivAccess.Ui;
using XivAccess.Speech;
using XivAccess.Diagnostics;
using XivAccess.Audio;
using XivAccess.Input;
using XivAccess.World;
using XivAccess.PluginUi;

namespace XivAccess;

/// <summary>
/// Dalamud entry point. Bridges Dalamud's lifecycle to our <see cref="ScreenReader"/> and the
/// live UI watcher.
/// </summary>
public sealed class Plugin : IDalamudPlugin
{
    /// <summary>
    /// The one chat command registered in the constructor and removed in Dispose. Every subcommand
    /// reaches OnCommand as its argument string.
    /// </summary>
    private const string CommandName = "/xiva";

    /// <summary>
    /// The journal file lives in the XIVLauncher folder under the roaming application data
    /// directory. It is computed once per load, logged at startup and reported by the status reply.
    /// </summary>
    private static readonly string LogPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XIVLauncher", "XivAccess.log");

    /// <summary>
    /// Addon events after which the focus watcher's cached selection may be stale. The same array
    /// drives both registration and unregistration, so the two stay symmetric.
    /// </summary>
    private static readonly AddonEvent[] ContentChangedEvents =
    {
        AddonEvent.PostFocusChanged, AddonEvent.PostSetup, AddonEvent.PostRefresh, AddonEvent.PostShow,
    };

    /// <summary>
    /// Events meaning a window is going away. OnAddonGone treats PreFinalize as a full teardown and
    /// the other two as a close or hide.
    /// </summary>
    private static readonly AddonEvent[] WindowGoneEvents =
    {
        AddonEvent.PreFinalize, AddonEvent.PostClose, AddonEvent.PostHide,
    };

    /// <summary>
    /// Dalamud services kept past construction because the update, draw, command and dispose paths
    /// still call them.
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
    private readonly AudioProbe audio;
    private readonly ListenerProbe listener;
    private readonly GameAudioProbe gameAudioProbe;
    private readonly GameSound gameSound;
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
    private readonly TerritoryGraph territoryGraph;
    private readonly DestinationWindow destinationWindow;
    private readonly GameDirections compass;
    private readonly Beacon beacon;
    /// <summary>
    /// Built inline because the beacon, the world sound driver and the nav injection all receive
    /// this same instance.
    /// </summary>
    private readonly NavRoute navRoute = new NavRoute();
    private readonly BeaconDriver beaconDriver;
    private readonly FacingWatcher facingWatcher;
    private readonly WorldSoundDriver worldSound;
    private readonly NavInjection navInjection;
    private readonly NavObstruction navObstruction;
    private readonly CollisionQuery collisionQuery;
    private readonly CollisionProbe collision;
    private readonly QueryBench queryBench;
    private readonly SceneSurvey sceneSurvey;
    private readonly ZoneSketch zoneSketch;
    private readonly ArchiveLayoutWatcher layoutWatcher;
    private readonly QuestSessionWatcher sessionWatcher;
    private readonly ArchiveFrameMonitor mapFrames;
    private readonly ArchiveZoneMaps zoneMaps;
    /// <summary>
    /// Consecutive failures of UpdateZoneMaps. A success resets it to zero, and reaching three
    /// stops the map lifecycle for the rest of the session.
    /// </summary>
    private int zoneMapErrors;
    private readonly ArchiveCorridorPlanner archivePlanner;
    private readonly SupportQuery supportQuery;
    private readonly StepTest stepTest;
    private readonly RouteProbe routeProbe;
    private readonly RiseScan riseScan;
    private readonly ChainCertifier chainCertifier;
    private readonly RouteSearch routeSearch;
    private readonly RouteCertifier routeCertifier;
    private readonly RoutePlanProbe routePlanProbe;
    private readonly RouteGuide routeGuide;
    private readonly GuidanceTrace guidanceTrace;
    /// <summary>
    /// A second RouteSearch, separate from the one the route guide owns. Only /xiva route to,
    /// recheck and stop drive it, and the tick loop advances it, so cancelling it leaves the
    /// guide's own search alone.
    /// </summary>
    private readonly RouteSearch probeSearch;
    /// <summary>
    /// Request flags are ints because Interlocked.Exchange needs them. The command handler sets a
    /// flag to 1, and the framework tick swaps it back to 0, so each queued request runs exactly
    /// once.
    /// </summary>
    private int collisionProbeRequested;
    private int benchStartRequested;
    private int benchStopRequested;
    private int sceneSurveyRequested;
    private int routeProbeRequested;
    /// <summary>
    /// A pending /xiva route at coordinate, or null when none is queued. DrainCollisionRequests
    /// reads and clears it on the next tick.
    /// </summary>
    private (float X, float Z, float? Height)? routeProbeAt;
    private int riseScanRequested;
    private int routePlanRequested;
    private int routeRecheckRequested;
    private int routeStopRequested;
    private int groundedDumpRequested;
    private int gameAudioProbeRequested;
    private int gameSoundRequested;
    /// <summary>
    /// Framework tick counter, incremented first in every update. The session watcher, route guide,
    /// beacon driver, guidance trace and route search all take it as their clock.
    /// </summary>
    private long tick;
    /// <summary>
    /// Stays false until the speech engine reports ready. Greet is polled once per tick until then.
    /// </summary>
    private bool greeted;
    /// <summary>
    /// Disable flag and consecutive error counter pairs. Each counter resets on any success, and
    /// the fifth error in a row sets its flag for the rest of the session.
    /// </summary>
    private bool narrationDisabled;
    private int narrationErrors;
    private bool settingsDisabled;
    private int settingsErrors;
    /// <summary>
    /// Shared by UpdateNavigation and the destination window's draw guard. Errors from either path
    /// count toward the same five, and a success in either resets the count.
    /// </summary>
    private bool navigationDisabled;
    private int navigationErrors;

    /// <summary>
    /// Dalamud injects these services. Construction order matters: the journal comes first so later
    /// steps can log, the configuration comes before anything that reads it, and each service is
    /// built after the services it takes as arguments.
    /// </summary>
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
        IGameInteropProvider gameInterop,
        ISigScanner sigScanner)
    {
        this.pluginInterface = pluginInterface;
        this.pluginLog = pluginLog;
        this.commandManager = commandManager;
        this.chatGui = chatGui;
        this.framework = framework;
        this.addonLifecycle = addonLifecycle;
        this.objectTable = objectTable;
        this.clientState = clientState;
        this.dataManager = dataManager;

        // Opened before anything else, with a header naming the start time, assembly version and
        // plugin folder for every later log line.
        journal = new Journal(LogPath);
        journal.Line("XivAccess journal");
        journal.Line($"started {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        journal.Line($"plugin version {typeof(Plugin).Assembly.GetName().Version}");
        journal.Line($"plugin folder  {this.pluginInterface.AssemblyLocation.DirectoryName}");

        // The developer flag lives in a static on Journal. OnCommand checks it through
        // Journal.Developer, and the settings window changes it through SetDeveloperMode.
        config = Configuration.Load(this.pluginInterface);
        Journal.SetDeveloper(config.DeveloperMode);
        journal.Line($"developer mode {(config.DeveloperMode ? "on" : "off")}");
        // An empty string stands in for the plugin folder when DirectoryName is null. The
        // out-of-focus check is a lambda over config, so /xiva set outoffocus takes effect without
        // rebuilding the reader.
        speech = new ScreenReader(
            this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            journal,
            message => this.pluginLog.Error(message),
            () => config.SpeakOutOfFocus);

        // Static name tables on WidgetName, loaded once from game data and from picture name files
        // in the plugin and config folders.
        WidgetName.GameNames = GameIconNames.Load(dataManager, journal);
        WidgetName.Pictures = PictureNames.Load(
            this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            this.pluginInterface.ConfigDirectory.FullName,
            journal);

        watcher = new AtkFocusWatcher(journal, speech, config, message => this.pluginLog.Warning(message));
        narration = new NarrationWatcher(journal, speech, config, gameGui);
        chatNotices = new ChatNoticeReader(chatGui, journal, speech, config);
        combatFeedback = new CombatFeedbackReader(objectTable, targetManager, gameGui, config, speech, journal);
        audio = new AudioProbe(journal, speech, objectTable);
        listener = new ListenerProbe(journal, objectTable);
        gameAudioProbe = new GameAudioProbe(sigScanner, gameInterop, journal, objectTable);
        // The lambda lets the game sound layer see the game audio probe's current On state at each
        // call rather than its state at construction.
        gameSound = new GameSound(
            sigScanner, journal, config, this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            () => gameAudioProbe.On);
        keybinds = new KeybindDump(journal);
        combos = new ComboListener(journal, speech, gamepadState);
        // Loaded before the target watcher, the destination finder and the navigation target,
        // which all take the directions table.
        compass = GameDirections.Load(dataManager, journal);
        target = new TargetWatcher(journal, speech, targetManager, objectTable, clientState, dataManager, compass);
        // Built before the zone transition map because the warp gate needs it.
        sessionWatcher = new QuestSessionWatcher(sigScanner, journal);

        // Built before the destination finder, which reads them.
        zoneTransitions = new ZoneTransitionMap(
            dataManager, journal,
            new WarpPassages(dataManager, journal),
            new WarpGate(dataManager, sessionWatcher, journal),
            () => layoutWatcher?.Current ?? ArchiveLayoutState.Unverified("the layout watcher is not built yet", 0u));

        // The territory-to-territory network.
        var archiveFiles = new DalamudArchiveFileSource(dataManager);
        // The territory graph gets its own archive file source and its own warp passage table,
        // built from the archive and Excel sheets. It is started here and disposed in Dispose.
        territoryGraph = new TerritoryGraph(
            archiveFiles, dataManager.Excel, new WarpPassages(archiveFiles, dataManager.Excel, null), journal);
        territoryGraph.Start();

        // The destination finder reads the zone transition map built above. The navigation target
        // also takes the territory graph and the condition service.
        destinations = new DestinationFinder(
            journal, objectTable, clientState, compass, config, zoneTransitions, dataManager);
        navigation = new NavTarget(
            journal, speech, objectTable, clientState, compass, config, dataManager,
            zoneTransitions, territoryGraph, condition);

        imguiItems = new ImGuiItemRegistry();
        // Reads imgui-manifest.json from the plugin folder once. The result gates plugin window
        // capture in OnDraw and supplies the reason shown by Status when capture is refused.
        captureGate = ImGuiCaptureGate.Evaluate(
            journal,
            Path.Combine(this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, "imgui-manifest.json"));
        // Kept for OnDraw, which passes it to the capture install on each frame.
        this.gameInterop = gameInterop;
        imguiCapture = new ImGuiCapture(journal, config);
        cursorSound = new CursorSound(journal, config);
        imgui = new ImGuiFocusReader(journal, speech, imguiItems, config, cursorSound);
        menuGamepad = new MenuGamepadMode(gamepadState, cursorSound, journal);
        settings = new SettingsWindow(pluginInterface, config, imguiItems, cursorSound, journal);
        destinationWindow = new DestinationWindow(destinations, imguiItems, cursorSound, journal);

        // Shares navRoute with the world sound driver and the nav injection built below.
        beacon = new Beacon(
            this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, journal, navRoute);
        // One collision query is shared by every probe, the route search and the route guide.
        // OnFrameworkUpdate opens its update scope each tick, and Status reads its build refusal.
        collisionQuery = new CollisionQuery(framework, journal);
        collision = new CollisionProbe(journal, objectTable, collisionQuery);
        queryBench = new QueryBench(journal, framework, objectTable, clientState, collisionQuery);
        sceneSurvey = new SceneSurvey(journal, objectTable, clientState, collisionQuery);
        zoneSketch = new ZoneSketch(clientState, dataManager, journal);
        // A second archive source feeds the layout watcher and the zone maps. It is passed twice
        // to ArchiveZoneMaps, and the frame monitor logs through journal.Line.
        var archiveSource = new DalamudArchiveFileSource(dataManager);
        mapFrames = new ArchiveFrameMonitor(journal.Line);
        layoutWatcher = new ArchiveLayoutWatcher(archiveSource, zoneSketch, journal);
        zoneMaps = new ArchiveZoneMaps(
            archiveSource, archiveSource, journal.Line, config, ArchiveTileStore.DefaultMapsDirectory(),
            mapFrames);
        // The settings window already exists by now, so it receives the zone maps afterwards
        // instead of through its constructor.
        settings.AttachZoneMaps(zoneMaps);
        // The support query and step test form the base layer. Both certifiers, the rise scan, the
        // route probe and the route searches are built on top of them.
        supportQuery = new SupportQuery(collisionQuery);
        stepTest = new StepTest(collisionQuery, supportQuery);
        routeProbe = new RouteProbe(journal, objectTable, clientState, zoneSketch, collisionQuery, stepTest, compass, supportQuery);
        riseScan = new RiseScan(journal, objectTable, supportQuery, stepTest, compass);
        routeCertifier = new RouteCertifier(stepTest);
        chainCertifier = new ChainCertifier(stepTest);
        routeSearch = new RouteSearch(chainCertifier, supportQuery, config, journal, objectTable, zoneSketch);
        guidanceTrace = new GuidanceTrace(journal, objectTable, navigation);
        archivePlanner = new ArchiveCorridorPlanner(journal.Line, config, zoneMaps, mapFrames);
        // The route guide combines navigation, search, the layout watcher, the corridor planner
        // and the destination window. It must exist before the beacon driver, which takes it.
        routeGuide = new RouteGuide(
            objectTable, clientState, navigation, routeSearch, zoneSketch, archivePlanner, layoutWatcher, chainCertifier,
            collisionQuery, destinationWindow, speech, config, journal, guidanceTrace);
        // The beacon driver takes the route guide, and the facing watcher, world sound and
        // obstruction layers then take the beacon driver.
        beaconDriver = new BeaconDriver(
            journal, speech, objectTable, condition, config, navigation, imgui, beacon, routeGuide);
        facingWatcher = new FacingWatcher(objectTable, beaconDriver, compass, dataManager, speech, journal);
        worldSound = new WorldSoundDriver(
            this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty, journal, speech,
            objectTable, targetManager, beaconDriver, collisionQuery, config, navRoute);
        navInjection = new NavInjection(gameSound, navRoute, beacon, worldSound, journal);
        navObstruction = new NavObstruction(
            sigScanner, journal, this.pluginInterface.AssemblyLocation.DirectoryName ?? string.Empty,
            beaconDriver, worldSound, clientState, objectTable, gameSound, navInjection);
        // A separate search instance for the plan probe, so a developer test search never replaces
        // the guide's live route.
        probeSearch = new RouteSearch(chainCertifier, supportQuery, config, journal, objectTable, zoneSketch);
        routePlanProbe = new RoutePlanProbe(
            journal,
            objectTable,
            clientState,
            navigation,
            probeSearch,
            routeCertifier,
            compass,
            zoneSketch,
            routeGuide,
            config);

        // Both the config button and the main UI button open the same settings window.
        this.pluginInterface.UiBuilder.Draw += OnDraw;
        this.pluginInterface.UiBuilder.OpenConfigUi += settings.Open;
        this.pluginInterface.UiBuilder.OpenMainUi += settings.Open;

        journal.DebugSection("live trace: addon inventory and focus changes");

        // Every /xiva invocation goes to OnCommand. The help text is what Dalamud shows for the
        // command and lists the accepted verbs.
        commandManager.AddHandler(CommandName, new CommandInfo(OnCommand)
        {
            HelpMessage =
                "XivAccess: /xiva status | menu | nav [quests|available|zones|aetherytes|nearby|objects|gathering|where|off] " +
                "| set <option> <value> | say <text> | repeat | dump | audio [stop] | audioprobe | gamesound null " +
                "| listener | collision [scene|bench] | route [rises|to|recheck|stop] | grounded | imgui | keys | combo | stop",
        });

        // Drives both speech (focus changes) and dialogue tracking.
        framework.Update += OnFrameworkUpdate;

        // All content-changed events share one handler, and all window-gone events share another.
        // Dispose unregisters them from the same arrays.
        foreach (AddonEvent ev in ContentChangedEvents)
        {
            addonLifecycle.RegisterListener(ev, OnAddonContentChanged);
        }

        // Teardown notifications.
        foreach (AddonEvent ev in WindowGoneEvents)
        {
            addonLifecycle.RegisterListener(ev, OnAddonGone);
        }

        pluginLog.Information($"XivAccess loaded. Journal at {LogPath}");
    }

    /// <summary>
    /// Per-tick work on the framework thread, in order: UI speech and dialogue, chat notices, audio
    /// and probes, world readers, zone maps, navigation, world sound, queued probe requests, the
    /// route search step, and the benchmark. Later steps read state that earlier steps refreshed in
    /// the same tick.
    /// </summary>
    private unsafe void OnFrameworkUpdate(IFramework framework)
    {
        // The scope stays open until the method returns, including when it returns through an
        // exception, so every collision query made this tick happens inside it.
        using var updateScope = collisionQuery.EnterUpdate();
        // Incremented first so every consumer sees the same tick value within one update.
        tick++;
        if (!greeted)
        {
            Greet();
        }

        // The utterance count before and after the focus watcher shows whether it spoke this tick.
        // That result is passed to dialogue narration.
        long utterancesBefore = speech.Utterances;
        // Widget reads its own copy of the unavailable-speech option; refreshed each tick so
        // "/xiva set unavailable" and the settings window apply at once.
        Widget.SpeakUnavailable = config.SpeakUnavailable;
        watcher.OnUpdate();
        UpdateNarration(speech.Utterances != utterancesBefore);
        chatNotices.OnUpdate();

        // Self-disabling: a failure here stops the audio probe, not the whole update loop. The
        // text-reading core above has already run either way.
        try
        {
            // These four calls share one catch. If one throws, the rest of the block is skipped
            // for this tick and the audio probe is stopped. For example, an exception from the
            // cursor sound means the combo listener and target watcher do not run this tick.
            audio.OnUpdate();
            cursorSound.OnUpdate();
            combos.OnUpdate();
            target.OnUpdate();
        }
        catch (Exception ex)
        {
            audio.Stop();
            pluginLog.Error(ex, "audio probe failed and was stopped");
            // Logging inside a catch is wrapped again, so a failing journal write can never escape
            // the update loop.
            try
            {
                journal.Line($"[audio] stopped after {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }
        }

        try
        {
            // Exchange returns the old value and writes 0 in one step, so a queued toggle runs
            // once. It runs before OnUpdate, which lets a probe started now do its first work this
            // same tick.
            if (Interlocked.Exchange(ref gameAudioProbeRequested, 0) != 0)
            {
                Report(gameAudioProbe.Toggle());
            }

            gameAudioProbe.OnUpdate();
        }
        catch (Exception ex)
        {
            gameAudioProbe.Stop($"it failed with {ex.GetType().Name}: {ex.Message}");
            pluginLog.Error(ex, "game audio probe failed and was stopped");
        }

        try
        {
            if (Interlocked.Exchange(ref gameSoundRequested, 0) != 0)
            {
                Report(gameSound.Toggle());
            }

            // Returns null when there is nothing to report. Any text it returns is echoed to chat
            // and the plugin log.
            string? message = gameSound.OnUpdate();
            if (message != null)
            {
                Report(message);
            }
        }
        catch (Exception ex)
        {
            gameSound.Stop($"it failed with {ex.GetType().Name}: {ex.Message}");
            pluginLog.Error(ex, "game sound handling failed and was stopped");
        }

        // The zone sketch and layout watcher update before UpdateZoneMaps, which reads their
        // captured territory, archive root and current layout in the same tick.
        combatFeedback.OnUpdate();
        zoneSketch.OnUpdate();
        layoutWatcher.OnUpdate();
        sessionWatcher.OnUpdate(tick);
        // The frame monitor is fed this frame's delta before the zone maps and corridor planner
        // use it.
        mapFrames.OnFrame(framework.UpdateDelta);
        UpdateZoneMaps();
        UpdateNavigation();
        // World sound updates after navigation, and the nav injection and obstruction layers run
        // after it, each stopping with a reason if it throws.
        worldSound.OnUpdate();
        try
        {
            navInjection.OnUpdate();
        }
        catch (Exception ex)
        {
            navInjection.Stop($"it failed with {ex.GetType().Name}: {ex.Message}");
            pluginLog.Error(ex, "the mod's sounds on the game's path failed and were handed back to their own streams");
        }

        try
        {
            navObstruction.OnUpdate();
        }
        catch (Exception ex)
        {
            navObstruction.Stop($"it failed with {ex.GetType().Name}: {ex.Message}");
            pluginLog.Error(ex, "the game's obstruction on the mod's sounds failed and was stopped");
        }

        facingWatcher.OnUpdate();
        try
        {
            // Runs after navigation, so probes queued from chat see this tick's positions and
            // layout.
            DrainCollisionRequests();
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "collision probe failed");
            try
            {
                journal.Line($"[collision] probe failed with {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }
        }

        // Resume any route search one bounded step.
        try
        {
            // Advance receives the tick, current territory, frame delta, and the per-tick query
            // and time budgets from config. The plan probe updates whether or not the search is
            // still running. Any exception cancels the search with its reason.
            if (probeSearch.State == RouteSearchState.Running)
            {
                probeSearch.Advance(
                    this.tick, clientState.TerritoryType, framework.UpdateDelta, config.RouteQueryBudget, config.RouteTickBudgetMs);
            }

            routePlanProbe.OnUpdate();
        }
        catch (Exception ex)
        {
            probeSearch.Cancel($"the search stopped after {ex.GetType().Name}: {ex.Message}");
            pluginLog.Error(ex, "route search failed and was stopped");
            try
            {
                journal.Line($"[plan] stopped after {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }
        }

        try
        {
            // The benchmark runs last so its timing work never delays the reading and navigation
            // steps above.
            queryBench.OnUpdate();
        }
        catch (Exception ex)
        {
            // The probe must never be able to disable the watcher: stop itself on the first fault.
            queryBench.Stop();
            pluginLog.Error(ex, "collision benchmark failed and was stopped");
            try
            {
                journal.Line($"[bench] stopped after {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Parse /xiva route at and hand the point to the next framework tick.
    /// </summary>
    private string QueueProbeAt(string arguments)
    {
        // Expects two or three space-separated numbers parsed with the invariant culture, so a dot
        // is the decimal point whatever the locale. The IsFinite checks reject "NaN" and
        // "Infinity", which TryParse accepts. Example: "12.5 -40" gives x 12.5, z -40 and no
        // height, and the reply is "probing (12.5, -40.0) on the next tick, sweeping down from
        // your own height".
        var parts = arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 2 or > 3
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)
            || !float.IsFinite(x) || !float.IsFinite(z))
        {
            return "usage: /xiva route at <x> <z> [height] - world coordinates, height optional";
        }

        float? height = null;
        if (parts.Length == 3)
        {
            if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float h) || !float.IsFinite(h))
            {
                return "that height is not a number";
            }

            height = h;
        }

        // A second /xiva route at before the next tick replaces this point, so only the latest
        // request is probed.
        routeProbeAt = (x, z, height);
        return $"probing ({x:F1}, {z:F1}) on the next tick" + (height is null ? ", sweeping down from your own height" : $", sweeping down from {height:F1}");
    }

    private void UpdateZoneMaps()
    {
        // After three consecutive failures the map lifecycle stays off for the session.
        if (zoneMapErrors >= 3)
        {
            return;
        }

        try
        {
            var player = objectTable.LocalPlayer;
            // Combat counts as false when there is no local player. In that case the player
            // position in the frame below is null as well.
            bool inCombat = player is not null
                && player.StatusFlags.HasFlag(Dalamud.Game.ClientState.Objects.Enums.StatusFlags.InCombat);
            // Packs the territory, the sketch's captured territory and archive root, the current
            // layout state and the player state into one frame for the zone maps.
            zoneMaps.OnUpdate(new ZoneMapFrame(
                clientState.TerritoryType,
                zoneSketch.CapturedTerritory,
                zoneSketch.ArchiveRoot,
                layoutWatcher.Current,
                player?.Position,
                inCombat));
            // The corridor planner prepares after the zone maps update, so it works from this
            // tick's maps.
            archivePlanner.PrepareAhead();
            zoneMapErrors = 0;
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "route map lifecycle failed");
            try
            {
                // The counter is incremented inside this message expression, so the count advances
                // even if the journal write then fails. Moving the line means moving the increment
                // too. Example: the third failure in a row makes it 3, appends the stop notice,
                // and the next call returns early.
                journal.Line($"[map zone] update failed with {ex.GetType().Name}: {ex.Message}" +
                    (++zoneMapErrors >= 3 ? "; the background map lifecycle stops for this session" : string.Empty));
            }
            catch
            {
            }
        }
    }

    /// <summary>The destination loop: completed selection, fresh catalogues, low-frequency objective progress.</summary>
    private void UpdateNavigation()
    {
        // This flag may also have been set by the destination window's draw guard.
        if (navigationDisabled)
        {
            return;
        }

        try
        {
            compass.Verify(objectTable, clientState, dataManager);
            zoneTransitions.Exits(clientState.TerritoryType);

            // A destination picked in the window is applied before navigation updates, so the new
            // target drives this tick.
            var choice = destinationWindow.TakeChoice();
            if (choice is not null)
            {
                navigation.Choose(choice);
            }

            navigation.OnUpdate();
            // Computed once and shared with the route guide and the guidance trace so both see the
            // same state.
            bool grounded = MovementRules.IsGrounded(objectTable.LocalPlayer);
            // Collision query count and elapsed time are measured around the route guide alone.
            // Example: 1200 queries before and 1245 after gives 45 guide queries for the trace.
            var queries = collisionQuery.Count;
            long beforeTicks = Stopwatch.GetTimestamp();
            routeGuide.OnUpdate(tick, grounded, framework.UpdateDelta);
            double guideMs = Stopwatch.GetElapsedTime(beforeTicks).TotalMilliseconds;
            long guideQueries = collisionQuery.Count - queries;
            // The beacon driver runs after the route guide so it follows the guide's newest state.
            beaconDriver.OnUpdate(tick);
            guidanceTrace.OnUpdate(
                tick, grounded, guideQueries, guideMs, clientState.TerritoryType, routeGuide, beaconDriver, beacon.Onsets);
            navigationErrors = 0;
        }
        catch (Exception ex)
        {
            // Every error mutes the beacon and abandons the driver's guidance, each in its own
            // try, so one cleanup failing does not skip the other or the log line.
            navigationErrors++;
            try
            {
                beacon.SetMuted(true);
            }
            catch
            {
            }

            try
            {
                beaconDriver.AbandonBecauseNavigationStopped();
            }
            catch
            {
            }

            try
            {
                journal.Line($"[nav] error: {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }

            // Five errors in a row disable navigation and the destination window together, and the
            // user hears that menus still read.
            if (navigationErrors >= 5)
            {
                navigationDisabled = true;
                destinationWindow.Disabled = true;
                pluginLog.Error(ex, "navigation disabled after 5 consecutive errors");
                speech.SayImportant("Xiv Access has stopped navigation after repeated errors. Menus still read.");
            }
        }
    }

    /// <summary>
    /// Per-frame UI work: install plugin window capture if allowed, connect it to the reader, flush
    /// the previous frame's capture, read focus, then draw the two plugin windows under guards.
    /// Gamepad menu mode runs last with its own catch.
    /// </summary>
    private void OnDraw()
    {
        imguiCapture.Install(gameInterop, captureGate, imguiItems);
        imgui.UseCapture(imguiCapture);
        imguiCapture.FlushPreviousFrame();
        imgui.OnDraw();
        // The destination window uses navigation's flag and counter, so its draw failures can
        // disable navigation and navigation failures stop its drawing.
        DrawGuarded(settings.Draw, ref settingsDisabled, ref settingsErrors, "settings",
            "Xiv Access has closed its settings window after repeated errors. Use slash xiva set instead.");
        DrawGuarded(destinationWindow.Draw, ref navigationDisabled, ref navigationErrors, "nav window",
            "Xiv Access has closed its destination menu after repeated errors. Menus still read.");
        // Carries a navigation shutdown from either path into the window itself.
        if (navigationDisabled)
        {
            destinationWindow.Disabled = true;
        }

        try
        {
            bool patched = menuGamepad.Update();
            // The non-short-circuit & evaluates both bools. The prompt gets true only when the
            // menu is open and the update reported patched.
            imgui.PromptIfGamepadOff(menuGamepad.MenuOpen & patched);
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "gamepad menu mode failed");
        }
    }

    /// <summary>
    /// The flag and counter are passed by ref so this one helper can update whichever pair of
    /// fields the caller owns. A success resets the count, and the fifth consecutive failure
    /// disables the draw and speaks the message.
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
        catch (Exception ex)
        {
            errors++;
            try
            {
                journal.Line($"[{what}] error: {ex.GetType().Name}: {ex.Message}");
            }
            catch
            {
            }

            if (errors >= 5)
            {
                disabled = true;
                pluginLog.Error(ex, $"{what} disabled after 5 consecutive errors");
                speech.SayImportant(spoken);
            }
        }
    }

    /// <summary>
    /// Read any active dialogue. Kept separate from the focus watcher so a failure here never blocks
    /// speech on the rest of the UI.
    /// </summary>
    private void UpdateNarration(bool focusAlreadySpoke)
    {
        // The same five-error rule as the other guards. The disabled notice goes into the journal
        // before the flag is set.
        if (narrationDisabled)
        {
            return;
        }

        try
        {
            narration.OnUpdate(focusAlreadySpoke);
            narrationErrors = 0;
        }
        catch (Exception ex)
        {
            narrationErrors++;
            try
            {
                journal.Line($"[dialogue] error: {ex.GetType().Name}: {ex.Message}");
                if (narrationErrors >= 5)
                {
                    journal.Line("--- dialogue reading disabled after 5 consecutive errors ---");
                }
            }
            catch
            {
            }

            if (narrationErrors >= 5)
            {
                narrationDisabled = true;
                pluginLog.Error(ex, "dialogue reading disabled after 5 consecutive errors");
                speech.SayImportant("Xiv Access has stopped reading dialogue after repeated errors. Menus still read.");
            }
        }
    }

    /// <summary>
    /// Runs every tick until speech is ready. A zero timeout makes WaitUntilReady a single check
    /// that returns at once.
    /// </summary>
    private void Greet()
    {
        // Poll without blocking the game's main thread.
        if (!speech.WaitUntilReady(TimeSpan.Zero))
        {
            return; // check again next frame
        }

        // Set before anything else, so the greeting runs at most once even if a later line throws.
        greeted = true;

        // Without a build match, the journal lists every feature that stays off, followed by the
        // pin's refusal text.
        if (!ClientBuildPin.Matches)
        {
            journal.Line(
                "[build pin] off: collision queries (route guidance, the wall sonar, object line of sight), " +
                "the grounded-movement reads, the warp gate and quest entrances, the quest and session watcher, " +
                "layer selection, interaction ranges (quest-object arrival), the controller Main Menu, the mod's " +
                "sounds through the game's mixer and their obstruction query, Steam Audio for game sounds, the " +
                "game-audio probe; " + ClientBuildPin.Refusal);
        }

        // Without speech, the failure goes only to the plugin log and journal, since there is no
        // voice to report it with.
        if (speech.IsAvailable)
        {
            speech.Say($"Xiv Access ready. Speech through {speech.EngineName}.");
            journal.Line($"[greeting] spoken via {speech.EngineName}");
            if (!ClientBuildPin.Matches)
            {
                speech.SayImportant(NavigationText.GameBuildUnchecked);
            }
        }
        else
        {
            pluginLog.Error($"XivAccess has no speech: {speech.Failure}");
            journal.Line($"[greeting] not spoken: {speech.Failure}");
        }
    }

    /// <summary>
    /// An addon's content may have changed: the watcher's selection is stale.
    /// </summary>
    private void OnAddonContentChanged(AddonEvent type, AddonArgs args)
    {
        // Any addon and any of the content-changed events cause the same response: the watcher's
        // selection is dropped.
        try
        {
            watcher.InvalidateSelection();
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "addon lifecycle handler failed");
        }
    }

    /// <summary>A named addon is being closed, hidden or torn down.</summary>
    private void OnAddonGone(AddonEvent type, AddonArgs args)
    {
        try
        {
            string name = args.AddonName;
            // Events that arrive with an empty name are journaled and skipped, because the watcher
            // keys windows by name.
            if (name.Length == 0)
            {
                journal.Line($"[gone?] {type} arrived with no addon name — ignored");
                return;
            }

            // The last argument is true only for PreFinalize, which separates a full teardown from
            // a close or hide.
            watcher.NoteWindowGone(name, args.Addon.Address, type == AddonEvent.PreFinalize);
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "addon teardown handler failed");
        }
    }

    /// <summary>
    /// Start whichever probes /xiva queued from the chat thread, on the framework thread, where the game
    /// structures are safe to read.
    /// </summary>
    private void DrainCollisionRequests()
    {
        // Each flag is consumed once, in a fixed order. Several requests queued before one tick
        // all run in that tick, in the order written here.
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

        // The pattern copies the pending point out, and the field is cleared before the probe
        // runs.
        if (routeProbeAt is { } probe)
        {
            routeProbeAt = null;
            Report(routeProbe.RunAt(probe.X, probe.Z, probe.Height));
        }

        if (Interlocked.Exchange(ref riseScanRequested, 0) != 0)
        {
            Report(riseScan.Run());
        }

        if (Interlocked.Exchange(ref groundedDumpRequested, 0) != 0)
        {
            var local = objectTable.LocalPlayer;
            // An empty refusal means the player is in the ordinary walking state. Any other text
            // is the reason routing cannot run.
            string refusal = MovementRules.GroundedRefusal(local);
            journal.DebugSection("grounded check");
            journal.Debug($"[grounded] verdict: {(refusal.Length == 0 ? "ordinary walking state" : refusal)}");
            journal.Debug($"[grounded] {MovementRules.GroundedReport(local)}");
            Report(refusal.Length == 0
                ? "you are in the game's ordinary walking state, so routing can run"
                : "routing cannot run: " + refusal);
        }

        // The plan probe takes the current tick as its start time. The search itself then advances
        // a bounded step per tick in OnFrameworkUpdate.
        if (Interlocked.Exchange(ref routePlanRequested, 0) != 0)
        {
            Report(routePlanProbe.Start(tick));
        }

        if (Interlocked.Exchange(ref routeRecheckRequested, 0) != 0)
        {
            Report(routePlanProbe.Recheck());
        }

        // Cancels only the probe's search. The route guide's search keeps running.
        if (Interlocked.Exchange(ref routeStopRequested, 0) != 0)
        {
            probeSearch.Cancel("you stopped the search");
            Report("the route search was stopped");
        }
    }

    /// <summary>
    /// Route a /xiva command and echo its reply to chat and the log. /xiva stop clears the speech queue.
    /// </summary>
    private void OnCommand(string command, string arguments)
    {
        try
        {
            // Example: "  Route AT 10 20 " trims to "Route AT 10 20", giving the verb "route" and
            // the rest "AT 10 20". Empty arguments give an empty verb, which falls to the status
            // reply.
            string trimmed = arguments.Trim();
            string verb = trimmed.Split(' ', 2)[0].ToLowerInvariant();
            string rest = trimmed.Length > verb.Length ? trimmed[verb.Length..].Trim() : string.Empty;

            // Every submitted command is visible even when a developer command is refused below.
            try
            {
                journal.Line($"[command] /xiva {trimmed}");
            }
            catch
            {
            }

            // A developer command does nothing without developer mode, and says so out loud.
            if (!Journal.Developer && IsDeveloperCommand(verb, rest))
            {
                string refused = AccessibilityText.DeveloperModeNeeded($"/xiva {verb}");
                try
                {
                    journal.Line($"[command] refused: /xiva {trimmed} needs developer mode");
                }
                catch
                {
                }

                speech.Say(refused);
                Report(refused);
                return;
            }

            switch (verb)
            {
                case "say":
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
                    // Replays the last spoken text. When nothing has been spoken yet, the reply
                    // goes only to chat.
                    string last = speech.LastSpoken;
                    if (last.Length == 0)
                    {
                        Report("nothing has been spoken yet");
                    }
                    else
                    {
                        speech.Say(last);
                    }

                    break;

                case "set":
                    Report(ApplySetting(rest));
                    break;

                case "dump":
                    Report(watcher.DumpFocused());
                    break;

                case "menu":
                case "settings":
                    // The reply reports the window's state after the toggle.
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

                case "imgui":
                    // The dump runs on the next drawn frame through the capture object rather than
                    // through a tick flag.
                    imguiCapture.RequestDump();
                    Report("plugin-window dump queued for the next frame drawn");
                    break;

                case "grounded":
                    Report(Request(ref groundedDumpRequested,
                        "grounded check queued for the next tick"));
                    break;

                case "route":
                    // The cases are matched on a lowercased copy of the rest, but "at " is tested
                    // case-insensitively on the original, and the three characters are cut off
                    // before parsing. Example: "At 1 2" goes to QueueProbeAt("1 2"), while a bare
                    // "at" falls to the usage text.
                    Report(rest.ToLowerInvariant() switch
                    {
                        "" => Request(ref routeProbeRequested,
                            "route probe queued for the next tick"),
                        "rises" => Request(ref riseScanRequested,
                            "rise scan queued — it goes looking for a step or a kerb nearby, and costs about one frame of work once"),
                        "to" => Request(ref routePlanRequested,
                            "working out a route to the destination you chose — this takes a few seconds and /xiva status says how it is going"),
                        "recheck" => Request(ref routeRecheckRequested,
                            "re-checking the front of the current route against the world as it is now"),
                        "stop" => Request(ref routeStopRequested,
                            "the route search will stop on the next tick"),
                        _ when rest.StartsWith("at ", StringComparison.OrdinalIgnoreCase) =>
                            QueueProbeAt(rest[3..]),
                        _ => "usage: /xiva route | route at <x> <z> [height] | route rises | route to | route recheck | route stop",
                    });
                    break;

                case "collision":
                    // "stop" and "bench stop" both queue the benchmark stop.
                    switch (rest.ToLowerInvariant())
                    {
                        case "":
                            Report(Request(ref collisionProbeRequested,
                                "collision probe queued for the next tick"));
                            break;
                        case "bench":
                            Report(Request(ref benchStartRequested,
                                "collision benchmark queued for the next tick"));
                            break;
                        case "bench stop":
                        case "stop":
                            Report(Request(ref benchStopRequested,
                                "collision benchmark will stop on the next tick"));
                            break;
                        case "scene":
                            Report(Request(ref sceneSurveyRequested,
                                "collision scene survey queued for the next tick"));
                            break;
                        default:
                            Report("usage: /xiva collision | collision scene | collision bench | collision bench stop");
                            break;
                    }

                    break;

                case "audio":
                    // The general audio probe is started directly here instead of through a tick
                    // flag.
                    Report(rest.Equals("stop", StringComparison.OrdinalIgnoreCase) ? StopAudioProbe() : audio.Start());
                    break;

                case "audioprobe":
                    // Starting the probe is refused while game sound owns the voice angle setter.
                    // Turning a running probe off is always queued.
                    Report(!gameAudioProbe.On && gameSound.OwnsAngleSetter
                        ? "the game audio probe cannot start: Steam Audio for game sounds owns the voice angle setter this session"
                        : Request(ref gameAudioProbeRequested,
                            "game audio probe toggle queued for the next tick"));
                    break;

                case "gamesound":
                    // Only the argument "null" toggles the null test. Anything else gets the usage
                    // text.
                    Report(rest.Equals("null", StringComparison.OrdinalIgnoreCase)
                        ? Request(ref gameSoundRequested,
                            "game sound null test toggle queued for the next tick")
                        : "usage: /xiva gamesound null");
                    break;

                case "stop":
                    speech.Stop();
                    Report("speech stopped");
                    break;

                // Unknown verbs and an empty command both return the status summary.
                default:
                    Report(Status());
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception from a command becomes a chat reply, so a bad argument cannot break
            // the command handler.
            pluginLog.Error(ex, "XivAccess command failed");
            Report($"command failed: {ex.Message}");
        }
    }

    /// <summary>True when /xiva VERB REST is one of the reads developer mode guards.</summary>
    private bool IsDeveloperCommand(string verb, string rest)
    {
        // Stop directions stay open to everyone so a running probe can always be switched off. For
        // example, while the combo listener is listening, /xiva combo is allowed without developer
        // mode because it stops the listener. Verbs not listed, such as nav, set, menu, repeat and
        // stop, are never guarded.
        string arg = rest.ToLowerInvariant();
        return verb switch
        {
            "say" or "dump" or "keys" or "listener" or "grounded" or "imgui" => true,
            "combo" => !combos.Listening,
            "audio" => arg != "stop",
            "audioprobe" => !gameAudioProbe.On,
            "gamesound" => !gameSound.On,
            "route" => arg != "stop",
            "collision" => arg != "bench stop" && arg != "stop",
            _ => false,
        };
    }

    /// <summary>
    /// Stop only the general audio probe. A developer turning measurement off should not also drop
    /// the beacon or NPC cues the accessibility layer is using for navigation or conversation.
    /// </summary>
    private string StopAudioProbe()
    {
        audio.Stop();
        return "audio probe stopped";
    }

    /// <summary>Open the destination menu with either everything or one selected type.</summary>
    private string Navigate(string arguments)
    {
        // "off" and "where" are handled before the disabled check, so a target can still be
        // cleared or queried after navigation shuts down.
        string choice = arguments.Trim().ToLowerInvariant();
        if (choice is "off" or "stop")
        {
            return navigation.Clear();
        }

        if (choice == "where")
        {
            return navigation.Where();
        }

        // Several spellings map to each category. An empty choice stays null, which toggles the
        // whole menu.
        DestinationCategory? initialCategory = choice switch
        {
            "quests" or "quest" => DestinationCategory.Quests,
            "offers" or "available" => DestinationCategory.AvailableQuests,
            "zones" or "exits" or "zone" or "transitions" => DestinationCategory.ZoneTransitions,
            "aetheryte" or "aetherytes" => DestinationCategory.Aetherytes,
            "nearby" or "npcs" => DestinationCategory.Nearby,
            "object" or "items" or "objects" => DestinationCategory.Objects,
            "gathering" => DestinationCategory.Gathering,
            _ => null,
        };

        // A non-empty word that matches no category gets the usage text instead of opening the
        // menu.
        if (choice.Length > 0 && initialCategory is null)
        {
            return "usage: /xiva nav [quests|available|zones|aetherytes|nearby|objects|gathering|where|off]";
        }

        if (navigationDisabled)
        {
            speech.SayImportant("Navigation is switched off after errors. Restart the plugin to try again.");
            return "navigation is disabled after repeated errors";
        }

        // The catalogue is refreshed before the window opens, so the counts in the reply match
        // what the menu shows.
        destinations.Refresh();
        if (initialCategory is null)
        {
            destinationWindow.RequestToggleWindow();
        }
        else
        {
            destinationWindow.RequestOpenOn(initialCategory.Value);
        }

        return DescribeCatalogue();
    }

    private string DescribeCatalogue()
    {
        // Counts each list in the current snapshot for the chat reply.
        var snapshot = destinations.Snapshot;
        return $"destination menu opened: {snapshot.Quests.Count} objective(s), {snapshot.Exits.Count} zone exit(s), {snapshot.Aetherytes.Count} aetheryte(s), {snapshot.Nearby.Count} nearby, {snapshot.Objects.Count} object(s), {snapshot.Gathering.Count} gathering point(s)";
    }

    /// <summary>
    /// Apply a "name value" setting pair and persist it.
    /// </summary>
    private string ApplySetting(string arguments)
    {
        // Splits into a name and everything after the first space. Example: "beacon on" gives name
        // "beacon" and raw "on". A valid value breaks to the shared save below, and an invalid one
        // jumps to default, which returns an error without saving.
        string[] parts = arguments.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return "usage: /xiva set position window|group, set roles|descriptions|unavailable|speaker|typing|outoffocus|cursorsound on|off, set cursorsound|confirmsound|cancelsound <number>, set beacon on|off, set developer on|off, set imguicapture on|off, set beaconvolume|npcvolume 0..1, set npcsound|gamesound on|off, set beaconfast|beaconslow <seconds>, set beaconfar <yalms>, or set navlimit|navrange|arrival|height <number>";
        }

        string name = parts[0].ToLowerInvariant();
        string raw = parts[1].Trim().ToLowerInvariant();
        // Three spellings each for on and off. Any other value leaves flag null, which sends
        // flag-only settings to default.
        bool? flag = raw switch
        {
            "on" or "yes" or "true" => true,
            "off" or "no" or "false" => false,
            _ => null,
        };

        switch (name)
        {
            case "position":
                if (raw != "window" && raw != "group")
                {
                    return "position must be window or group";
                }

                config.PositionScope = raw == "window" ? PositionScope.Window : PositionScope.Group;
                break;
            case "roles":
                if (flag is { } rolesOn)
                {
                    config.SpeakRoles = rolesOn;
                    break;
                }
                goto default;
            case "descriptions":
                if (flag is { } descriptionsOn)
                {
                    config.SpeakDescriptions = descriptionsOn;
                    break;
                }
                goto default;
            case "unavailable":
                if (flag is { } unavailableOn)
                {
                    config.SpeakUnavailable = unavailableOn;
                    break;
                }
                goto default;
            case "speaker":
                if (flag is { } speakerOn)
                {
                    config.SpeakSpeakerName = speakerOn;
                    break;
                }
                goto default;
            case "typing":
                if (flag is { } echoOn)
                {
                    config.EchoTyping = echoOn;
                    break;
                }
                goto default;
            case "outoffocus":
                if (flag is { } offScreenOn)
                {
                    config.SpeakOutOfFocus = offScreenOn;
                    break;
                }
                goto default;
            case "cursorsound":
                if (flag is { } cursorOn)
                {
                    config.PluginUiCursorSound = cursorOn;
                    break;
                }

                // Accepts on or off, or a non-negative sound number. A number also switches the
                // sound on, saves at once and plays a preview, so it returns here instead of
                // reaching the shared save.
                if (int.TryParse(raw, out int chosenCursor) && chosenCursor >= 0)
                {
                    config.PluginUiCursorSoundId = chosenCursor;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    cursorSound.Preview(chosenCursor);
                    return $"cursor sound set to {chosenCursor} — that is what it sounds like";
                }

                goto default;
            case "confirmsound":
                // Choosing a confirm or cancel sound also switches plugin UI sounds on, then saves
                // and previews like the cursor sound.
                if (int.TryParse(raw, out int chosenConfirm) && chosenConfirm >= 0)
                {
                    config.PluginUiConfirmSoundId = chosenConfirm;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    cursorSound.Preview(chosenConfirm);
                    return $"confirm sound set to {chosenConfirm} — that is what it sounds like";
                }

                goto default;
            case "cancelsound":
                if (int.TryParse(raw, out int chosenCancel) && chosenCancel >= 0)
                {
                    config.PluginUiCancelSoundId = chosenCancel;
                    config.PluginUiCursorSound = true;
                    config.Save(pluginInterface);
                    cursorSound.Preview(chosenCancel);
                    return $"cancel sound set to {chosenCancel} — that is what it sounds like";
                }

                goto default;
            case "navlimit":
                // The nav limit must be a whole number of at least 1.
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int limit) && limit > 0)
                {
                    config.NavLimit = limit;
                    break;
                }
                goto default;
            case "navrange":
                // Range, arrival radius and height threshold must all be positive; TryYalms
                // rejects zero and negatives.
                if (TryYalms(raw, out float range))
                {
                    config.NavRange = range;
                    break;
                }
                goto default;
            case "arrival":
                if (TryYalms(raw, out float arrivalRadius))
                {
                    config.ArrivalRadius = arrivalRadius;
                    break;
                }
                goto default;
            case "height":
                if (TryYalms(raw, out float heightThreshold))
                {
                    config.HeightThreshold = heightThreshold;
                    break;
                }
                goto default;
            case "beacon":
                if (flag is { } beaconOn)
                {
                    config.BeaconEnabled = beaconOn;
                    break;
                }
                goto default;
            case "developer":
                if (flag is { } developerOn)
                {
                    // Through the settings window's own path, so a command and the window never disagree.
                    settings.SetDeveloperMode(developerOn);
                    return $"{name} set to {raw}";
                }
                goto default;
            case "npcsound":
                if (flag is { } npcSoundOn)
                {
                    config.NpcSoundEnabled = npcSoundOn;
                    break;
                }
                goto default;
            case "gamesound":
                if (flag is { } gameSoundOn)
                {
                    config.GameSoundSpatial = gameSoundOn;
                    break;
                }
                goto default;
            case "npcvolume":
                // The volume must lie between 0 and 1 inclusive. Example: "0.5" is stored, "1.2"
                // goes to default.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float npcVolume)
                    && npcVolume >= 0f && npcVolume <= 1f)
                {
                    config.NpcSoundVolume = npcVolume;
                    break;
                }
                goto default;
            case "imguicapture":
                if (flag is { } captureOn)
                {
                    config.ImGuiCaptureEnabled = captureOn;
                    // Only the setting changes now, with installation on the next launch, so this
                    // prints an extra chat line before the shared save and its own confirmation.
                    Report(captureOn
                        ? "Plugin window capture will be installed on the next launch."
                        : "Plugin window capture will not be installed on the next launch.");
                    break;
                }
                goto default;
            case "beaconvolume":
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float volume)
                    && volume >= 0f && volume <= 1f)
                {
                    config.BeaconVolume = volume;
                    break;
                }
                goto default;
            case "beaconfast":
                // Beacon pulse intervals reuse TryYalms as a generic positive-number check, so
                // they must be greater than zero.
                if (TryYalms(raw, out float fastPulse))
                {
                    config.BeaconFastInterval = fastPulse;
                    break;
                }
                goto default;
            case "beaconslow":
                if (TryYalms(raw, out float slowPulse))
                {
                    config.BeaconSlowInterval = slowPulse;
                    break;
                }
                goto default;
            case "beaconfar":
                if (TryYalms(raw, out float farYards))
                {
                    config.BeaconFarDistance = farYards;
                    break;
                }
                goto default;
            case "routelattice":
                if (TryYalms(raw, out float latticeYards))
                {
                    config.RouteLattice = latticeYards;
                    break;
                }
                goto default;
            case "routemerge":
                // The height merge allows zero, unlike the TryYalms settings, which need a value
                // above zero.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float mergeYards)
                    && mergeYards >= 0f)
                {
                    config.RouteNodeHeightMerge = mergeYards;
                    break;
                }
                goto default;
            case "routebudget":
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int routeBudget)
                    && routeBudget > 0)
                {
                    config.RouteQueryBudget = routeBudget;
                    break;
                }
                goto default;
            case "routems":
                // The per-tick time budget in milliseconds goes through the same positive check.
                if (TryYalms(raw, out float routeTickBudgetMs))
                {
                    config.RouteTickBudgetMs = routeTickBudgetMs;
                    break;
                }
                goto default;
            case "routebusy":
                // The busy-frame threshold allows zero, but not negative values.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float busyMs)
                    && busyMs >= 0f)
                {
                    config.RouteBusyFrameMs = busyMs;
                    break;
                }
                goto default;
            case "routeseconds":
                if (TryYalms(raw, out float routeMaxSeconds))
                {
                    config.RouteMaxSeconds = routeMaxSeconds;
                    break;
                }
                goto default;
            case "routenodes":
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int routeMaxNodes)
                    && routeMaxNodes > 0)
                {
                    config.RouteMaxNodes = routeMaxNodes;
                    break;
                }
                goto default;
            case "routerange":
                if (TryYalms(raw, out float routeMaxRadius))
                {
                    config.RouteMaxRadius = routeMaxRadius;
                    break;
                }
                goto default;
            case "routeaim":
                if (TryYalms(raw, out float routeAimDistance))
                {
                    config.RouteAimDistance = routeAimDistance;
                    break;
                }
                goto default;
            case "routeaimmax":
                if (TryYalms(raw, out float routeAimMax))
                {
                    config.RouteAimMaxDistance = routeAimMax;
                    break;
                }
                goto default;
            case "routeguidebudget":
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int routeGuideBudget)
                    && routeGuideBudget > 0)
                {
                    config.RouteGuidanceBudget = routeGuideBudget;
                    break;
                }
                goto default;
            case "routewindow":
                if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int routeWindow)
                    && routeWindow > 0)
                {
                    config.RouteProgressWindow = routeWindow;
                    break;
                }
                goto default;
            case "routegain":
                if (TryYalms(raw, out float routeGain))
                {
                    config.RouteMinimumGain = routeGain;
                    break;
                }
                goto default;
            case "routestopbeside":
                // Both stop distances accept zero or any positive number.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float stopBeside) && stopBeside >= 0f)
                {
                    config.RouteStopBeside = stopBeside;
                    break;
                }
                goto default;
            case "routestopahead":
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float stopAhead) && stopAhead >= 0f)
                {
                    config.RouteStopAhead = stopAhead;
                    break;
                }
                goto default;
            case "routedrift":
                if (TryYalms(raw, out float goalDrift))
                {
                    config.RouteGoalDrift = goalDrift;
                    break;
                }
                goto default;
            case "routeweight":
                // The heuristic weight must be at least 1 and finite. NaN already fails the
                // comparison, and positive infinity fails IsFinite.
                if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float weight)
                    && weight >= 1f && float.IsFinite(weight))
                {
                    config.RouteHeuristicWeight = weight;
                    break;
                }
                goto default;
            default:
                // A single message covers both an unknown name and a value the named setting
                // rejects.
                return $"unknown setting '{name}', or '{raw}' is not a value it accepts";
        }

        // Reached only through a break. Every accepted change is saved at once, and the reply
        // echoes the lowercased value.
        config.Save(pluginInterface);
        return $"{name} set to {raw}";
    }

    /// <summary>Accept a positive yalm value from the command parser.</summary>
    private static bool TryYalms(string value, out float yalms)
    {
        // Zero, negatives, NaN and unparsable text all fail the greater-than-zero test.
        return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out yalms) && yalms > 0;
    }

    /// <summary>
    /// Builds the one-line status reply from each subsystem's own status text, joined with
    /// semicolons, ending with the journal path.
    /// </summary>
    private string Status()
    {
        string speechState = speech.IsAvailable
            ? $"speech via {speech.EngineName}"
            : $"speech unavailable ({speech.Failure ?? "still starting"})";
        string watcherState = watcher.Disabled ? "UI watcher disabled after repeated errors" : "UI watcher running";
        string selectionState = navigationDisabled ? "navigation disabled after repeated errors" : navigation.SelectionStatus;

        string collision = collisionQuery.BuildRefusal is { Length: > 0 }
            ? "COLLISION DISABLED — " + collisionQuery.BuildRefusal
            : "collision available";

        // The capture's own status wins once it is installed or has failed. Otherwise the text
        // names the gate's refusal, or tells whether the option is switched on.
        string capture = imguiCapture.Installed || imguiCapture.InstallFailure != null
            ? imguiCapture.Status
            : !captureGate.MayInstall
                ? "plugin-window capture not permitted: " + captureGate.Reason
                : config.ImGuiCaptureEnabled
                    ? "plugin-window capture is switched on but was never installed"
                    : "plugin-window capture permitted but not switched on";

        return $"{speechState}; {watcherState}; {imgui.Status()}; {capture}; {selectionState}; {beaconDriver.Status()}; {compass.Status()}; {collision}; " +
            $"route: {routeGuide.Status}; " +
            $"search: {probeSearch.Status}; " +
            $"position counts the {(config.PositionScope == PositionScope.Window ? "window" : "group")}; " +
            $"developer mode {(Journal.Developer ? "on" : "off")}; " +
            $"journal at {journal.Path}";
    }

    /// <summary>
    /// Queue a probe for the next framework tick and say so. The probes read game structures that must
    /// only be touched on the framework thread, which the chat thread is not.
    /// </summary>
    private static string Request(ref int flag, string acknowledgement)
    {
        // Setting a flag that is already 1 changes nothing, so repeated commands before the next
        // tick collapse into one run.
        Interlocked.Exchange(ref flag, 1);
        return acknowledgement;
    }

    /// <summary>Log and echo a reply to chat.</summary>
    private void Report(string message)
    {
        // Logged first, so the message is kept even when the chat print fails.
        pluginLog.Information(message);
        try
        {
            chatGui.Print($"[XivAccess] {message}");
        }
        catch
        {
            // Chat unavailable during very early startup; the log is enough.
        }
    }

    /// <summary>
    /// Stops the framework update before disposing the audio, injection and obstruction layers it
    /// drives, then removes the UI, addon and command hooks before disposing navigation and world
    /// data.
    /// </summary>
    public void Dispose()
    {
        chatNotices.Dispose();
        imguiCapture.Dispose();

        framework.Update -= OnFrameworkUpdate;

        gameAudioProbe.Dispose();
        navInjection.Dispose();
        navObstruction.Dispose();
        gameSound.Dispose();
        pluginInterface.UiBuilder.Draw -= OnDraw;
        pluginInterface.UiBuilder.OpenConfigUi -= settings.Open;
        pluginInterface.UiBuilder.OpenMainUi -= settings.Open;
        foreach (AddonEvent ev in ContentChangedEvents)
        {
            addonLifecycle.UnregisterListener(ev, OnAddonContentChanged);
        }

        foreach (AddonEvent ev in WindowGoneEvents)
        {
            addonLifecycle.UnregisterListener(ev, OnAddonGone);
        }

        commandManager.RemoveHandler(CommandName);

        routeGuide.Dispose();
        zoneMaps.Dispose();
        zoneSketch.Dispose();
        territoryGraph.Dispose();

        // World sound and beacon disposal each get their own catch, so a failure there still lets
        // speech and the journal close.
        try
        {
            worldSound.Dispose();
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "NPC audio disposal failed");
        }

        try
        {
            beacon.Dispose();
        }
        catch (Exception ex)
        {
            pluginLog.Error(ex, "beacon disposal failed");
        }

        speech.Dispose();
        // The journal is closed last, so every earlier step can still write to it.
        journal.Line($"stopped {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        journal.Dispose();
    }
}
