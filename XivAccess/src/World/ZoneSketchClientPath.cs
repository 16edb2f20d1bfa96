using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;

namespace XivAccess.World;

internal sealed partial class ZoneSketch
{
    /// <summary>
    /// The terrain path the client itself streams from: the base path of the streamed collider in
    /// the collision scenes. Colliders are told apart by their vtable against the offline table, so
    /// this reads nothing on a build the pin has not checked. Several streamed colliders naming
    /// different paths are ambiguous, unless the TerritoryType.Bg path picks out exactly one, when
    /// the others are ignored as not belonging to the territory.
    /// </summary>
    private unsafe ClientPathResult FindClientTerrainPath()
    {
        if (!ClientBuildPin.Matches)
            return new(null, "an unchecked game build: " + ClientBuildPin.Refusal, false);
        var moduleBase = ModuleBase();
        if (moduleBase == 0)
            return new(null, "the game module's base address is unknown, so the streamed collider cannot be told apart", false);
        var framework = Framework.Instance();
        if (framework == null || framework->BGCollisionModule == null || framework->BGCollisionModule->SceneManager == null)
            return new(null, "the collision scene is not available yet", false);

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var wrapperPointer in framework->BGCollisionModule->SceneManager->Scenes)
        {
            var wrapper = wrapperPointer.Value;
            if (wrapper == null || wrapper->Scene == null)
                continue;
            var scene = wrapper->Scene;
            for (var i = 0; i < scene->NumColliders; i++)
            {
                var collider = scene->Colliders[i];
                if (collider == null || ColliderTypes.Of(collider->VirtualTable - moduleBase) != ColliderType.Streamed)
                    continue;
                var path = ((ColliderStreamed*)collider)->PathBaseString.TrimEnd('/');
                if (path.Length > 0)
                    paths.Add(path);
            }
        }

        if (paths.Count == 0)
            return new(null, "no streamed terrain collider names a base path yet", false);
        if (paths.Count == 1)
            return new(paths.First(), string.Empty, false);
        if (derivedTerrainPath is { } derived)
        {
            var own = paths.Where(path => string.Equals(ListPath(path), ListPath(derived), StringComparison.OrdinalIgnoreCase)).ToArray();
            if (own.Length == 1)
                return new(own[0], $"{string.Join(", ", paths.Where(path => path != own[0]))} does not belong to territory {currentTerritory}", false);
        }
        return new(null, $"{paths.Count} streamed terrain colliders name different base paths: {string.Join(", ", paths)}", true);
    }
}
