/*
 * Walks the client's loaded collision scenes through the framework's collision module and writes
 * what it reads to the journal, without casting any queries. Run checks each pointer in the chain
 * from framework to scene manager and stops with a logged reason at the first one that is null. It
 * then visits every scene wrapper and hands each attached scene to SurveyScene, summing the counts
 * that come back. DescribeStreamed and DescribeMesh each log the fields of a single
 * streamed-terrain or mesh collider.
 */
using System.Diagnostics;
using System.Numerics;
using Dalamud.Plugin.Services;
using Framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using XivAccess.World;

namespace XivAccess.Diagnostics;

// The collision scene, read rather than probed.
internal sealed partial class SceneSurvey
{
    private const int DetailLimit = 24;   // per category and per scene, so a thousand colliders are not a thousand lines

    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly CollisionQuery collision;

    public SceneSurvey(Journal log, IObjectTable objects, IClientState clientState, CollisionQuery collision)
    {
        this.log = log;
        this.objects = objects;
        this.clientState = clientState;
        this.collision = collision;
    }

    /// <summary>
    /// The result stays empty until the whole walk completes. If the loop throws, the finally block
    /// still logs the elapsed time before the exception propagates, so neither the summary nor the
    /// reach note is written.
    /// </summary>
    public unsafe string Run()
    {
        var elapsed = Stopwatch.StartNew();
        log.DebugSection("collision scene survey");

        var player = objects.LocalPlayer;
        if (player == null)
            return Refuse("no character in the world, so there is no collision scene to survey");

        var framework = Framework.Instance();
        if (framework == null)
            return Refuse("the client framework is not available, so the collision scene cannot be reached");
        var collisionModule = framework->BGCollisionModule;
        if (collisionModule == null)
            return Refuse("the collision module is not available (the client may still be loading)");
        var sceneManager = collisionModule->SceneManager;
        if (sceneManager == null)
            return Refuse("the collision scene manager is not available");

        var root = player.Position;
        log.Debug($"[scene] territory {clientState.TerritoryType}, player root ({root.X:F2}, {root.Y:F2}, {root.Z:F2})");
        log.Debug($"[scene] {sceneManager->NumScenes} scene(s); manager streaming sphere " +
            $"centre ({sceneManager->StreamingSphere.X:F2}, {sceneManager->StreamingSphere.Y:F2}, {sceneManager->StreamingSphere.Z:F2}) " +
            $"radius {sceneManager->StreamingSphere.W:F2}");
        log.Debug($"[scene] loading colliders outstanding: {collisionModule->LoadInProgressCounter}");

        var scenes = 0;
        var totalColliders = 0;
        var totalReadable = 0;

        var result = string.Empty;
        try
        {
            // The scene counter advances for every non-null wrapper, even one with no scene
            // attached, so log numbers follow wrapper order. Wrappers with no scene and then a
            // real scene log as scene 1 (no scene) and scene 2 (surveyed).
            foreach (var wrapperPointer in sceneManager->Scenes)
            {
                var wrapper = wrapperPointer.Value;
                if (wrapper == null)
                    continue;

                var scene = wrapper->Scene;
                scenes++;
                if (scene == null)
                {
                    log.Debug($"[scene] scene {scenes}: wrapper present but no scene attached");
                    continue;
                }

                // SurveyScene hands back the collider count and the number with a readable PCB
                // root through its out parameters, and those feed the totals.
                SurveyScene(scenes, scene, root, out var colliders, out var readable);
                totalColliders += colliders;
                totalReadable += readable;
            }

            log.Debug($"[scene] total: {totalColliders} collider(s) across {scenes} scene(s), " +
                $"{totalReadable} mesh collider(s) with a readable PCB root node");

            result = $"scene survey written to the journal: {totalColliders} collider(s), {totalReadable} " +
                $"with readable geometry";
        }
        finally
        {
            elapsed.Stop();
            log.Debug($"[scene] read-only survey took {elapsed.Elapsed.TotalMilliseconds:F2} ms " +
                "in one framework callback; this is a survey cost, not a coherent layout snapshot cost");
        }
        log.Debug("[scene] reach = the streaming sphere radius, corroborated by the furthest collider " +
            "actually present; the quadtree grid is NOT a reach figure");
        return result;
    }

    /// <summary>
    /// Logs and returns the same reason, so the caller's message and the journal line always match.
    /// </summary>
    private string Refuse(string reason)
    {
        log.Debug($"[scene] nothing surveyed — {reason}");
        return reason;
    }

    /// <summary>
    /// Reads only scalar fields of the streamed collider: its loaded flag, loading count, base path
    /// and the X and Z extent of the streamed region.
    /// </summary>
    private unsafe void DescribeStreamed(int scene, ColliderStreamed* streamed, Vector3 root)
    {
        // The event-streamed terrain half. Its payload header lives in a shared terrain buffer the
        // game's I/O worker can free and replace, so the tile list is not read from here.
        log.Debug($"[scene] scene {scene}: STREAMED terrain, loaded {streamed->Loaded}, " +
            $"{streamed->NumMeshesLoading} mesh(es) loading, base path {streamed->PathBaseString}");
        log.Debug($"[scene] scene {scene}: streamed region X {streamed->StreamedMinX:F1}..{streamed->StreamedMaxX:F1} " +
            $"Z {streamed->StreamedMinZ:F1}..{streamed->StreamedMaxZ:F1}");
        log.Debug($"[scene] scene {scene}: the terrain tile list is NOT read from memory — its header " +
            "lives in a payload the game's I/O worker can free and replace. The zone's tile list belongs " +
            "to the archive route (collision/list.pcb), which is not built yet.");
        // The per-tile boxes are not read either: their allocation has no established capacity bound.
        log.Debug($"[scene] scene {scene}: per-tile boxes NOT read — the entry allocation has no " +
            "established capacity bound, so walking it could over-read game memory. The count and zone " +
            "bounds above are single reads behind null checks and are safe.");
    }

    /// <summary>
    /// Writes one summary line per mesh collider. When hasPcb is true, it adds a second line with
    /// the PCB root node's header, counts, child offsets and local bounds. pcb is dereferenced only
    /// in that case, so callers must pass a readable PCB whenever hasPcb is true. The distance is
    /// logged as given and is not computed here.
    /// </summary>
    private unsafe void DescribeMesh(int scene, ColliderMesh* mesh, MeshPCB* pcb, float distance, bool hasPcb)
    {
        var resource = mesh->Resource;
        // A mesh without a resource still gets its line, with a placeholder in place of the path.
        var path = resource == null ? "(no resource)" : resource->PathString;
        log.Debug($"[scene] scene {scene}: mesh {distance:F1} yalms away, {mesh->TotalPrimitives} prims, " +
            $"loaded {mesh->Loaded}, simple {mesh->MeshIsSimple}, children {mesh->TotalChildren}, " +
            $"layer 0x{mesh->Collider.LayerMask:X}, pcb root {(hasPcb ? "present" : "MISSING")}, {path}");

        if (!hasPcb)
            return;

        var node = pcb->RootNode;
        log.Debug($"[scene] scene {scene}:   root node header 0x{node->Header:X16}, " +
            $"prims {node->NumPrims}, verts raw {node->NumVertsRaw} compressed {node->NumVertsCompressed}, " +
            $"child offsets {node->Child1Offset}/{node->Child2Offset}, local bounds " +
            $"({node->LocalBounds.Min.X:F2}, {node->LocalBounds.Min.Y:F2}, {node->LocalBounds.Min.Z:F2}) " +
            $"to ({node->LocalBounds.Max.X:F2}, {node->LocalBounds.Max.Y:F2}, {node->LocalBounds.Max.Z:F2})");
    }
}
