/*
 * Holds the plugin's user settings as plain auto-properties, grouped into speech, announcement,
 * tracking, sound, map and route sections, with their initializers supplying the defaults. Load
 * gets an instance from Dalamud's plugin config store and falls back to a freshly built default
 * object. Save writes the current instance back through the same interface. Nothing here checks
 * ranges or saves on its own, so a changed property only reaches storage when Save is called.
 */
using Dalamud.Configuration;
using Dalamud.Plugin;
using XivAccess.Ui;

namespace XivAccess;

public sealed class Configuration : IPluginConfiguration
{
    /// <summary>
    /// Version number required by IPluginConfiguration; every new instance starts at 1.
    /// </summary>
    public int Version { get; set; } = 1;

    // Screen reader settings
    public bool ImGuiCaptureEnabled { get; set; } = true;
    public bool SpeakRoles { get; set; } = true;
    public bool SpeakDescriptions { get; set; } = true;
    public bool SpeakUnavailable { get; set; } = true;
    public bool SpeakSpeakerName { get; set; } = true;
    /// <summary>
    /// Properties without an initializer take their type's default, so this one starts false.
    /// </summary>
    public bool SpeakOutOfFocus { get; set; }
    public bool EchoTyping { get; set; } = true;

    // Event announcement settings
    public bool AnnounceProgress { get; set; } = true;
    public bool AnnounceLoot { get; set; } = true;
    public bool AnnounceCombatState { get; set; } = true;
    public bool AnnouncePlayerHealth { get; set; } = true;
    public bool AnnounceTargetHealth { get; set; } = true;
    public bool AnnounceEnemyCasts { get; set; } = true;
    /// <summary>
    /// Enum-typed settings with no initializer start at the enum's zero value.
    /// </summary>
    public PositionScope PositionScope { get; set; }
    public bool PluginUiCursorSound { get; set; } = true;
    /// <summary>
    /// Starts at 0, while the confirm and cancel ids start at 1 and 2, so the three cues differ by
    /// default.
    /// </summary>
    public int PluginUiCursorSoundId { get; set; }
    public int PluginUiConfirmSoundId { get; set; } = 1;
    public int PluginUiCancelSoundId { get; set; } = 2;

    // Tracking — navigation
    public int NavLimit { get; set; } = 20;
    public float NavRange { get; set; } = 100f;

    // Tracking — arrival / beeline
    public float ArrivalRadius { get; set; } = 5f;
    public float HeightThreshold { get; set; } = 3f;
    public bool TrackingFollowSoftTargets { get; set; }

    // Tracking — 3D beacon sound
    public bool BeaconEnabled { get; set; } = true;
    public float BeaconVolume { get; set; } = 0.5f;
    public float BeaconFastInterval { get; set; } = 0.15f;
    public float BeaconSlowInterval { get; set; } = 1.5f;
    public float BeaconFarDistance { get; set; } = 200f;

    // Tracking — proximity sonar for NPC and gathering-node actors
    public bool NpcSoundEnabled { get; set; } = true;
    public float NpcSoundVolume { get; set; } = 0.5f;

    // Tracking — tracked-destination entity sound and live position label
    public bool TrackingSoundEnabled { get; set; } = true;
    public float TrackingSoundVolume { get; set; } = 0.5f;

    // Tracking — directional proximity cue for nearby walls and ledges
    public bool WallSonarEnabled { get; set; } = true;
    public float WallSonarVolume { get; set; } = 0.5f;

    // Game sound spatialization
    public bool GameSoundSpatial { get; set; }

    // Map index preparation
    public int MapBuildWorkers { get; set; }

    // Tracking — map memory
    public MapRetention MapRetention { get; set; }
    public int MapMemoryBudgetMb { get; set; } = 1280;

    /// <summary>
    /// Both preparation flags start false and are stored with everything else, so their state
    /// carries over to the next Load once saved.
    /// </summary>
    public bool MapsPrepareStarted { get; set; }

    public bool MapsPreparePaused { get; set; }

    // Tracking — diagnostics
    public bool DeveloperMode { get; set; }

    // Tracking — navmesh route geometry
    public float RouteLattice { get; set; } = 0.5f;
    public float RouteNodeHeightMerge { get; set; } = 0.05f;

    // Tracking — route generation budgets
    public int RouteQueryBudget { get; set; } = 1024;
    public float RouteTickBudgetMs { get; set; } = 4f;
    public float RouteBusyFrameMs { get; set; } = 50f;
    public float RouteMaxSeconds { get; set; } = 60f;
    public int RouteMaxNodes { get; set; } = 20000;

    // Tracking — guidance coordination
    public float RouteAimDistance { get; set; } = 1.5f;
    public float RouteAimMaxDistance { get; set; } = 6f;
    public int RouteGuidanceBudget { get; set; } = 256;
    public int RouteProgressWindow { get; set; } = 25;
    public float RouteMinimumGain { get; set; } = 5f;
    public float RouteMaxRadius { get; set; } = 200f;
    public float RouteStopBeside { get; set; } = 4f;
    public float RouteStopAhead { get; set; } = 3f;
    public float RouteGoalDrift { get; set; } = 5f;
    public float RouteHeuristicWeight { get; set; } = 1f;

    /// <summary>
    /// The 'as' cast with '??' means a missing stored config, or one that is not a Configuration,
    /// gives a new instance with every default above; no exception is raised here.
    /// </summary>
    public static Configuration Load(IDalamudPluginInterface pluginInterface)
    {
        return pluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
    }

    /// <summary>
    /// Saves the whole object, every property at once; edits made since the last call exist only in
    /// memory until then.
    /// </summary>
    public void Save(IDalamudPluginInterface pluginInterface)
    {
        pluginInterface.SavePluginConfig(this);
    }
}
