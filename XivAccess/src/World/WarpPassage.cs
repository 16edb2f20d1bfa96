using System;
using System.Numerics;
using Dalamud.Game.ClientState.Objects.Enums;

namespace XivAccess.World;

// One row of the Warp excel sheet, joined with the condition that gives it
// its meaning.
//
//   - Condition is what the warp requires to work, and DestinationTerritory is
//     where it sends you. Raw data: row, condition, destination.
//   - SourceKind is what kind of thing the passage is, the switch.
//   - The ids are bindings spent once, at query time, to reach into the
//     scene: BaseId is an EObj's base id, Instance an Aetheryte's instance
//     id.
//   - LandingPoint is the search point on the other side.
internal readonly record struct WarpPassage(
    uint WarpRow,
    uint ConditionRow,
    uint DestinationTerritory,
    ObjectKind SourceKind,
    uint SourceBaseId,
    uint SourceInstance,
    Vector3 SourcePoint,
    Vector3? LandingPoint) {
    public uint ArrayHandler { get; init; }
    public uint PopRange { get; init; }
    public uint Quest { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a warp built without quest steps iterates as nothing.
    /// </summary>
    public (int Type, int Value)[] QuestSequences { get; init; } = Array.Empty<(int Type, int Value)>();

    // Binding context for the gate checks: the source territory and duty,
    // the instance-content key and the duty's unlock.
    public uint SourceTerritory { get; init; }
    public uint Duty { get; init; }
    public uint InstanceContent { get; init; }
    public (int Type, int Value) DutyUnlock { get; init; }

    /// <summary>
    /// A duty id wins over a quest id, and the warp row is the fallback; zero counts as unset. With
    /// Duty 5 and Quest 7 the label is "duty 5 entrance".
    /// </summary>
    public string Label => this.Duty != 0
        ? $"duty {this.Duty} entrance"
        : this.Quest != 0
            ? $"quest {this.Quest} entrance"
            : $"warp {this.WarpRow}";
}
