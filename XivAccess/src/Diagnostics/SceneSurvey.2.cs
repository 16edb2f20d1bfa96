/*
 * Reaches the client's collision scene through a chain of raw pointers: the framework singleton,
 * its collision module, the scene manager, then each scene wrapper and its scene. Each hop is
 * checked against zero, and a missing link ends the survey through Refuse, which both logs the
 * reason and returns it as the result. For each attached scene, SurveyScene returns collider and
 * mesh counts through out parameters, and Run sums them into the totals. DescribeStreamed and
 * DescribeMesh each log one streamed-terrain collider or one mesh collider using single field
 * reads. The survey's elapsed time is logged at the end.
 */
using System.Diagnostics;
using System.Numerics;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using XivAccess.World;

namespace XivAccess.Diagnostics;

// Learns what the client's collision scene holds around the player.
//
// Read-only: reads of memory the client already holds, nothing written. The terrain
// tile list and its per-tile boxes are never walked, because the tile list's header
// lives in a payload the game's I/O worker may free and replace.
internal sealed partial class SceneSurvey {
    private readonly Journal log;
    private readonly IObjectTable objects;
    private readonly IClientState clientState;
    private readonly CollisionQuery collision;
    private const int DetailLimit = 24;

    public SceneSurvey(Journal log, IObjectTable objects, IClientState clientState,
        CollisionQuery collision) {
        this.log = log;
        this.objects = objects;
        this.clientState = clientState;
        this.collision = collision;
    }

    public unsafe string Run() {
        // The clock starts before the first check, so the logged time covers every pointer hop and
        // journal write of a successful survey.
        var clock = Stopwatch.StartNew();

        log.Section("collision scene survey");
        var player = objects.LocalPlayer;
        // Refuse hands back its reason, so a refusal becomes Run's result text as well as a
        // journal line.
        if (player is null)
            return Refuse("no character in the world, so there is no collision scene to survey");

        // One look at the framework singleton, then the module and scene manager are
        // walked off it.
        var framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework.Instance();
        if ((nint)framework == nint.Zero)
            return Refuse("the client framework is not available, so the collision scene cannot be reached");

        var module = framework->BGCollisionModule;
        if ((nint)module == nint.Zero)
            return Refuse("the collision module is not available (the client may still be loading)");

        var sceneManager = module->SceneManager;
        if ((nint)sceneManager == nint.Zero)
            return Refuse("the collision scene manager is not available");

        var root = player.Position;
        log.Line($"[scene] territory {clientState.TerritoryType}, " +
                 $"player root ({root.X:F2}, {root.Y:F2}, {root.Z:F2})");
        log.Line($"[scene] {sceneManager->NumScenes} scene(s); manager streaming sphere " +
                 $"centre ({sceneManager->StreamingSphere.X:F2}, {sceneManager->StreamingSphere.Y:F2}, " +
                 $"{sceneManager->StreamingSphere.Z:F2}) radius {sceneManager->StreamingSphere.W:F2}");
        log.Line($"[scene] loading colliders outstanding: {module->LoadInProgressCounter}");

        var scenes = 0;
        var colliders = 0;
        var meshes = 0;
        // scenes counts every non-null wrapper, including ones with no scene attached, so each
        // logged scene number matches its place among the present wrappers.
        foreach (var sceneWrapper in sceneManager->Scenes) {
            var wrapper = sceneWrapper.Value;
            if ((nint)wrapper == nint.Zero)
                continue;

            var scene = wrapper->Scene;
            scenes++;
            if ((nint)scene == nint.Zero) {
                log.Line($"[scene] scene {scenes}: wrapper present but no scene attached");
                continue;
            }

            // The out counts from SurveyScene are added to the running totals only for wrappers
            // that carry a scene.
            SurveyScene(scenes, scene, root, out var sceneColliders, out var sceneMeshes);
            colliders += sceneColliders;
            meshes += sceneMeshes;
        }

        log.Line($"[scene] total: {colliders} collider(s) across {scenes} scene(s), {meshes} mesh collider(s) " +
                 "with a readable PCB root node");

        // Only a completed survey reaches here, so refusals above return without any time being
        // logged.
        clock.Stop();
        log.Line($"[scene] read-only survey took {clock.Elapsed.TotalMilliseconds:F2} ms " +
                 "in one framework callback; this is a survey cost, not a coherent layout snapshot cost");
        log.Line("[scene] reach = the streaming sphere radius, corroborated by the furthest collider actually " +
                 "present; the quadtree grid is NOT a reach figure");
        return $"scene survey written to the journal: {colliders} collider(s), {meshes} with readable geometry";
    }

    private string Refuse(string reason) {
        log.Line($"[scene] nothing surveyed — {reason}");
        return reason;
    }

    // Streamed terrain: single reads only. The tile list itself is never walked.
    private unsafe void DescribeStreamed(int scene, ColliderStreamed* streamed, Vector3 root) {
        // Each field is a single read through the streamed collider pointer, and no list or array
        // behind it is followed.
        log.Line($"[scene] scene {scene}: STREAMED terrain, loaded {streamed->Loaded}, " +
                 $"{streamed->NumMeshesLoading} mesh(es) loading, base path {streamed->PathBaseString}");
        log.Line($"[scene] scene {scene}: streamed region X {streamed->StreamedMinX:F1}..{streamed->StreamedMaxX:F1} " +
                 $"Z {streamed->StreamedMinZ:F1}..{streamed->StreamedMaxZ:F1}");
        log.Line($"[scene] scene {scene}: the terrain tile list is NOT read from memory — its header " +
                 "lives in a payload the game's I/O worker can free and replace. The zone's tile list belongs " +
                 "to the archive route (collision/list.pcb), which is not built yet.");
        log.Line($"[scene] scene {scene}: per-tile boxes NOT read — the entry allocation has no established " +
                 "capacity bound, so walking it could over-read game memory. The count and zone bounds above " +
                 "are single reads behind null checks and are safe.");
    }

    // One mesh collider, and the header of its PCB root node when that block is readable.
    private unsafe void DescribeMesh(int scene, ColliderMesh* mesh, MeshPCB* pcb, float distance,
        bool hasPcb) {
        // A missing resource is shown as a placeholder rather than being dereferenced for its
        // path.
        var resource = mesh->Resource;
        var path = (nint)resource == nint.Zero ? "(no resource)" : resource->PathString;

        log.Line($"[scene] scene {scene}: mesh {distance:F1} yalms away, {mesh->TotalPrimitives} prims, " +
                 $"loaded {mesh->Loaded}, simple {mesh->MeshIsSimple}, children {mesh->TotalChildren}, " +
                 $"layer 0x{mesh->Collider.LayerMask:X}, pcb root {(hasPcb ? "present" : "MISSING")}, {path}");
        // The PCB pointer is dereferenced only when hasPcb is true; otherwise the summary line
        // above is all that is logged.
        if (!hasPcb)
            return;

        var rootNode = pcb->RootNode;
        // The header is printed padded to 16 hex digits, and the remaining node fields come from
        // the same single read of the root node.
        log.Line($"[scene] scene {scene}:   root node header 0x{rootNode->Header:X16}, " +
                 $"prims {rootNode->NumPrims}, verts raw {rootNode->NumVertsRaw} compressed {rootNode->NumVertsCompressed}, " +
                 $"child offsets {rootNode->Child1Offset}/{rootNode->Child2Offset}, " +
                 $"local bounds ({rootNode->LocalBounds.Min.X:F2}, {rootNode->LocalBounds.Min.Y:F2}, {rootNode->LocalBounds.Min.Z:F2}) " +
                 $"to ({rootNode->LocalBounds.Max.X:F2}, {rootNode->LocalBounds.Max.Y:F2}, {rootNode->LocalBounds.Max.Z:F2})");
    }
}
