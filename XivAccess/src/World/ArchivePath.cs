/*
 * Defines immutable record types for path points, tagged boxes and loaded layout files, plus a
 * mutable holder for state shared by entries under one root instance; none of these types has
 * logic of its own.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace XivAccess.World;

internal readonly record struct ArchivePathPoint(Vector3 Position, float Along, int Checkpoint);
internal readonly record struct ArchiveTag(string Kind, uint RootInstanceId, Vector3 Min, Vector3 Max);
internal sealed record ArchiveLayoutFile(string Path, Lumina.Data.Files.LgbFile Layout, int[][] Instances, ArchiveLayer[] Layers, LayerLoad[] Loads, string[] Reasons);
internal sealed record ArchiveLayouts(string Failure, ArchiveLayoutFile[] Files, string[] Unknown, string Summary, int LoadedLayers);

/// State shared by the layout entries under one root instance.
internal sealed class SharedRoot(
    uint instanceId,
    bool layerVisible,
    Dictionary<uint, ArchiveBgOverride> overrides)
{
    public uint InstanceId { get; } = instanceId;
    public bool LayerVisible { get; } = layerVisible;
    public Dictionary<uint, ArchiveBgOverride> Overrides { get; } = overrides;
    public bool Door { get; set; }
    /// <summary>
    /// Kinds compares strings ordinally, so two kinds that differ only in case are kept as separate
    /// entries.
    /// </summary>
    public HashSet<string> Kinds { get; } = new(StringComparer.Ordinal);
    public int Applied { get; set; }
    public int Unaddressable { get; set; }
}
