using System;
using Dalamud.Configuration;
using Dalamud.Plugin;

namespace XivAccess;

public sealed class Configuration : IPluginConfiguration
{
    /// <summary>
    /// Which scope position announcements cover.
    /// </summary>
    public PositionScope PositionScope { get; set; }
    public bool ImGuiCaptureEnabled { get; set; }
    /// <summary>
    /// When set, tracking also follows soft targets, not only hard ones.
    /// </summary>
    public bool TrackingFollowSoftTargets { get; set; }
    /// <summary>
    /// The schema version stored with the settings; raise it when a stored meaning changes so older
    /// files can be told apart.
    /// </summary>
    public int Version { get; set; } = 1;
    /// <summary>
    ///     Whether the role part of a combined line is spoken.
    /// </summary>
    public bool SpeakRoles { get; set; } = true;
    public bool SpeakDescriptions { get; set; } = true;
    /// <summary>
    ///     Whether the <c>Unavailable.</c> part of a combined line is spoken.
    /// </summary>
    public bool SpeakUnavailable { get; set; } = true;
    public bool SpeakSpeakerName { get; set; } = true;
    public bool EchoTyping { get; set; } = true;
    /// <summary>
    ///     Whether progress indicators such as queue position or cast bars are announced.
    /// </summary>
    public bool AnnounceProgress { get; set; } = true;
    /// <summary>
    ///     Whether loot heard in chat is announced. On by default.
    /// </summary>
    public bool AnnounceLoot { get; set; } = true;
    /// <summary>
    ///     Whether combat transitions are announced as they start and end.
    /// </summary>
    public bool AnnounceCombatState { get; set; } = true;
    /// <summary>
    ///   Whether your own health is reported while it changes.
    ///   <para>On by default.</para>
    /// </summary>
    public bool AnnouncePlayerHealth { get; set; } = true;
    /// <summary>
    ///   Whether the current target's health is reported while it changes.
    ///   <para>On by default.</para>
    /// </summary>
    public bool AnnounceTargetHealth { get; set; } = true;
    /// <summary>
    ///   Whether an NPC starting a cast is announced.
    ///   <para>On by default.</para>
    /// </summary>
    public bool AnnounceEnemyCasts { get; set; } = true;
    public bool PluginUiCursorSound { get; set; } = true;
    /// <summary>
    /// Sound ids for the add-on's own UI cursor, confirm and cancel cues; each is a distinct id so
    /// the three cues differ.
    /// </summary>
    public int PluginUiCursorSoundId { get; set; } = 0;
    public int PluginUiConfirmSoundId { get; set; } = 1;
    public int PluginUiCancelSoundId { get; set; } = 2;
    /// <summary>
    /// The most entries a navigation list holds; NavRange bounds how far away they may be.
    /// </summary>
    public int NavLimit { get; set; } = 20;
    public float NavRange { get; set; } = 100.0f;
    /// <summary>
    /// Within this distance the goal counts as reached; HeightThreshold separately limits the
    /// vertical gap.
    /// </summary>
    public float ArrivalRadius { get; set; } = 5.0f;
    public float HeightThreshold { get; set; } = 3.0f;
    public bool BeaconEnabled { get; set; } = true;
    /// <summary>
    /// Volumes here read as a 0 to 1 fraction, so 0.5 is half volume.
    /// </summary>
    public float BeaconVolume { get; set; } = 0.5f;
    public bool NpcSoundEnabled { get; set; } = true;
    public float NpcSoundVolume { get; set; } = 0.5f;
    public bool TrackingSoundEnabled { get; set; } = true;
    public float TrackingSoundVolume { get; set; } = 0.5f;
    public bool WallSonarEnabled { get; set; } = true;
    public float WallSonarVolume { get; set; } = 0.5f;
    /// <summary>
    /// Beacon tick spacing in seconds when the target is near; BeaconSlowInterval is used far away,
    /// so keep this one smaller.
    /// </summary>
    public float BeaconFastInterval { get; set; } = 0.15f;
    public float BeaconSlowInterval { get; set; } = 1.5f;
    /// <summary>
    /// Distance at which the beacon reaches its slow interval, matching RouteMaxRadius at 200 by
    /// default.
    /// </summary>
    public float BeaconFarDistance { get; set; } = 200.0f;
    /// <summary>
    ///     The row limit of one navmesh query.
    /// </summary>
    public int RouteQueryBudget { get; set; } = 1024;

    /// <summary>
    ///     The time that may be spent on route work in a single frame, in milliseconds.
    /// </summary>
    public float RouteTickBudgetMs { get; set; } = 4f;

    /// <summary>
    ///     A frame longer than this, in milliseconds, counts as busy.
    /// </summary>
    public float RouteBusyFrameMs { get; set; } = 50f;

    /// <summary>
    ///     How long a search may run before it gives up.
    /// </summary>
    public float RouteMaxSeconds { get; set; } = 60f;

    /// <summary>
    ///     The most nodes a search may expand before it gives up.
    /// </summary>
    public int RouteMaxNodes { get; set; } = 20000;

    /// <summary>
    ///     How far ahead along the route the beam is aimed.
    /// </summary>
    public float RouteAimDistance { get; set; } = 1.5f;

    /// <summary>
    ///     How far back along the route progress may be counted.
    /// </summary>
    public int RouteProgressWindow { get; set; } = 25;

    /// <summary>
    ///     How much progress must grow by before a change counts.
    /// </summary>
    public float RouteMinimumGain { get; set; } = 5f;

    /// <summary>
    ///     The furthest distance a route may be laid to.
    /// </summary>
    public float RouteMaxRadius { get; set; } = 200f;

    /// <summary>
    ///     How far short of a transparent object's own spot the walk stops.
    /// </summary>
    public float RouteStopBeside { get; set; } = 4f;

    /// <summary>
    ///     How far short of a solid object's own spot the walk stops.
    /// </summary>
    public float RouteStopAhead { get; set; } = 3f;

    /// <summary>
    ///     How far an object's own spot may stand off the point it was resolved from.
    /// </summary>
    public float RouteGoalDrift { get; set; } = 5f;

    /// <summary>
    ///     The weight on the straight-line distance to the goal in the search's score.
    /// </summary>
    public float RouteHeuristicWeight { get; set; } = 1f;

    /// <summary>
    ///     The spacing of the grid positions are snapped to.
    /// </summary>
    public float RouteLattice { get; set; } = 0.5f;

    /// <summary>
    ///     How far apart the floors of one column may be and still count as one node.
    /// </summary>
    public float RouteNodeHeightMerge { get; set; } = 0.05f;

    public static Configuration Load(IDalamudPluginInterface pluginInterface)
    {
        // A stored config of another type, or none at all, yields a fresh instance with every
        // default below, so a first run never fails.
        return pluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
    }

    public void Save(IDalamudPluginInterface pluginInterface)
    {
        // Writes the whole object through the host, so every public property with a setter is
        // persisted; renaming one loses its saved value.
        pluginInterface.SavePluginConfig(this);
    }
}
