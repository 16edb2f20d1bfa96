using System.Numerics;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using XivAccess.World;

namespace XivAccess.Diagnostics;

// One scene of the survey: its colliders by type, the streamed terrain and the nearest meshes.
internal sealed partial class SceneSurvey
{
    /// <summary>
    /// Counts the scene's colliders by the type their virtual table names and describes the
    /// streamed ones and, nearest first, up to <see cref="DetailLimit"/> meshes. A mesh counts as
    /// readable when its PCB root node is present.
    /// </summary>
    private unsafe void SurveyScene(int number, Scene* scene, Vector3 root, out int colliders, out int readable)
    {
        colliders = 0;
        readable = 0;
        var byType = new Dictionary<string, int>(StringComparer.Ordinal);
        var meshes = new List<(nint Mesh, float Distance)>();
        var streamed = 0;
        for (var i = 0; i < scene->NumColliders; i++)
        {
            var collider = scene->Colliders[i];
            if (collider == null)
                continue;
            colliders++;
            var offset = collision.ModuleBase == 0 ? 0 : collider->VirtualTable - collision.ModuleBase;
            var type = ColliderTypes.Of(offset);
            var name = type?.ToString() ?? "unknown";
            byType[name] = byType.GetValueOrDefault(name) + 1;
            if (type == ColliderType.Streamed && streamed++ < DetailLimit)
            {
                DescribeStreamed(number, (ColliderStreamed*)collider, root);
            }
            else if (type == ColliderType.Mesh)
            {
                var mesh = (ColliderMesh*)collider;
                // The distance to the nearest point of the mesh's world bounds, 0 inside them.
                var nearest = Vector3.Clamp(root, mesh->WorldBounds.Min, mesh->WorldBounds.Max);
                meshes.Add(((nint)mesh, Vector3.Distance(root, nearest)));
                if (mesh->Mesh != null && mesh->Mesh->RootNode != null)
                    readable++;
            }
            else if (type == null && byType[name] <= DetailLimit)
            {
                log.Debug($"[scene] scene {number}: {ColliderTypes.Describe(offset)}");
            }
        }

        log.Debug($"[scene] scene {number}: {colliders} collider(s): " +
            string.Join(", ", byType.OrderByDescending(pair => pair.Value).Select(pair => $"{pair.Key} {pair.Value}")));
        foreach (var (mesh, distance) in meshes.OrderBy(entry => entry.Distance).Take(DetailLimit))
        {
            var pcb = ((ColliderMesh*)mesh)->Mesh;
            DescribeMesh(number, (ColliderMesh*)mesh, pcb, distance, pcb != null && pcb->RootNode != null);
        }
    }
}
