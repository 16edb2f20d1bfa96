using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using XivAccess.Diagnostics;
using Framework = FFXIVClientStructs.FFXIV.Client.System.Framework.Framework;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision.Math;
using Dalamud.Plugin.Services;

namespace XivAccess.World;

// CollisionQuery wraps two engine calls: the collision module's raycast and its swept-sphere
// cast. Every request is validated first (finite values, no zero direction vector, a non-zero
// material filter). A query runs only on the framework thread inside the IFramework.Update
// callback, never re-entrantly, and only on the pinned client build; a different build disables
// every query.
internal sealed class CollisionQuery
{
    // Layer mask passed to both engine calls.
    private const int MovementLayerMask = 1;

    // The client build, from ffxivgame.ver, that the movement constants and both wrapper calls
    // were established against: the one audited build. Any other build disables collision.
    private const string PinnedGameVersion = ClientBuildPin.AuditedVersion;

    /// <summary>
    /// The framework service is used only to ask whether the current thread is the update thread.
    /// </summary>
    private readonly IFramework framework;
    private readonly Journal log;

    // Limits re-entrancy: a re-entrant call is refused, not raced.
    private int inQuery;

    // Set while the IFramework.Update callback runs; a query outside it is refused.
    private bool inUpdate;

    // The game executable's base address. Zero if the main module cannot be read.
    private readonly nint moduleBase;

    // Refusal counters keyed by reason. Only the first occurrence of a reason is journalled, so a
    // misconfiguration cannot flood the journal.
    private readonly ConcurrentDictionary<string, int> refusals = new(StringComparer.Ordinal);

    // Non-empty when the client is not the pinned build. Every query assumes traced constants, so
    // an unpinned build disables collision rather than risking a crash.
    private readonly string buildRefusal;

    public CollisionQuery(IFramework framework, Journal log)
    {
        this.framework = framework;
        this.log      = log;

        nint baseAddress = 0;
        var  exePath     = string.Empty;
        try
        {
            var module = Process.GetCurrentProcess().MainModule;
            // A null main module leaves the base at zero and the path empty, which CheckBuild
            // reports as an unknown build.
            baseAddress = module?.BaseAddress ?? 0;
            exePath     = module?.FileName ?? string.Empty;
        }
        catch
        {
            // Treated below as "build unknown".
        }
        moduleBase = baseAddress;

        // An empty result means the pinned build. Any other text is the reason every query will
        // refuse.
        buildRefusal = CheckBuild(exePath);
        if (buildRefusal.Length > 0)
        {
            this.log.Line($"[collision] DISABLED — {buildRefusal}");
            this.log.Line(
                "[collision] every movement constant and both permitted wrapper addresses were " +
                $"established against {PinnedGameVersion}. Re-run research/tools/sig_resolve.py --check " +
                "against the new client, re-verify the traced constants, then update PinnedGameVersion.");
        }
    }

    private static string CheckBuild(string exePath)
    {
        if (exePath.Length == 0)
        {
            return "the running executable could not be identified, so the client build is unknown";
        }

        var gameFolder = Path.GetDirectoryName(exePath);
        if (gameFolder == null)
        {
            return "the game folder could not be determined from the executable path";
        }

        var verFile = Path.Combine(gameFolder, "ffxivgame.ver");
        string version;
        try
        {
            // Trim removes surrounding whitespace, such as a trailing newline, before the exact
            // comparison.
            version = File.ReadAllText(verFile).Trim();
        }
        catch (Exception ex)
        {
            return $"the client version file could not be read ({ex.GetType().Name}), so the build is unknown";
        }

        if (version.Length == 0)
        {
            return "the client version file is empty, so the build is unknown";
        }

        // The comparison is exact and ordinal, so any difference in the version text disables
        // collision.
        if (!string.Equals(version, PinnedGameVersion, StringComparison.Ordinal))
        {
            return $"the client is build {version}, but every traced movement constant and both permitted " +
                   $"wrapper addresses were established against {PinnedGameVersion}";
        }

        return string.Empty;
    }

    // The refusal that disables collision on an unpinned build, or empty when it is pinned and the
    // wrapper may be called.
    public string BuildRefusal => buildRefusal;

    /// <summary>
    /// This is incremented without interlocking. Only calls that passed Enter increment it, and
    /// those run on the framework thread.
    /// </summary>
    public long Count { get; private set; }

    public nint ModuleBase => moduleBase;

    public unsafe QueryOutcome Ray(
        Vector3 origin,
        Vector3 direction,
        float maxDistance,
        RaycastMaterialFilter filter,
        out SurfaceHit surface)
    {
        surface = default;
        // Validation runs before Enter, so a malformed request is refused without taking the
        // re-entrancy flag. Both calls must stay inside the same condition for the finally block
        // to pair with a successful Enter.
        if (!ValidRequest("ray", origin, direction, 0f, maxDistance, filter) || !Enter("ray"))
        {
            return QueryOutcome.Refused;
        }

        try
        {
            var module = Module();
            if (module == null)
            {
                Refuse("ray: the collision module is not available");
                return QueryOutcome.Refused;
            }

            // The engine is handed a pointer to four packed floats. X, Y and Z are the origin and
            // W carries the sphere radius, which is zero for a ray.
            var start    = new Vector4(origin, 0f);
            var dir      = direction;
            var hit      = new RaycastHit();
            // The filter is copied to a local so its address can be taken and passed as an int
            // pointer.
            var filterIn = filter;
            var found    = module->RaycastMaterialFilter(
                &hit, (Vector3*)&start, &dir, maxDistance, MovementLayerMask, (int*)&filterIn);

            // This counts every call that reached the engine: misses, hits, and hits later refused
            // by ValidHit.
            Count++;
            if (!found)
            {
                return QueryOutcome.Miss;
            }

            if (!ValidHit("ray", hit))
            {
                return QueryOutcome.Refused;
            }
            // The module base is passed along so the mapped hit can record offsets relative to the
            // executable.
            surface = SurfaceHit.From(in hit, moduleBase);
            return QueryOutcome.Hit;
        }
        finally
        {
            // This runs only after Enter has taken the flag, because the short-circuit skips the
            // try block when validation or Enter refuses. Clearing it here also releases the flag
            // on a miss, a refused hit or an exception.
            Interlocked.Exchange(ref inQuery, 0);
        }
    }

    public unsafe QueryOutcome Sweep(
        Vector3 origin,
        float radius,
        Vector3 direction,
        float maxDistance,
        RaycastMaterialFilter filter,
        out SurfaceHit surface)
    {
        surface = default;

        if (!ValidRequest("sweep", origin, direction, radius, maxDistance, filter) || !Enter("sweep"))
        {
            return QueryOutcome.Refused;
        }

        try
        {
            var module = Module();
            if (module == null)
            {
                Refuse("sweep: the collision module is not available");
                return QueryOutcome.Refused;
            }

            // W carries the sweep radius. A radius of zero passes validation, since only negative
            // or non-finite values are refused.
            var start    = new Vector4(origin, radius);
            var dir      = direction;
            var hit      = new RaycastHit();
            var filterIn = filter;
            var found    = module->SweepSphereMaterialFilter(
                &hit, (Vector3*)&start, &dir, maxDistance, MovementLayerMask, (int*)&filterIn);

            Count++;
            if (!found)
            {
                return QueryOutcome.Miss;
            }

            if (!ValidHit("sweep", hit))
            {
                return QueryOutcome.Refused;
            }
            surface = SurfaceHit.From(in hit, moduleBase);
            return QueryOutcome.Hit;
        }
        finally
        {
            Interlocked.Exchange(ref inQuery, 0);
        }
    }

    private static unsafe BGCollisionModule* Module()
    {
        var framework = Framework.Instance();
        // A null framework instance yields a null module, which the callers refuse.
        return framework == null ? null : framework->BGCollisionModule;
    }

    // Entered at the start of the IFramework.Update callback, the only place a query may run. The
    // returned scope clears the flag at the end of the callback's work, so a query outside an
    // update refuses regardless of thread.
    public UpdateScope EnterUpdate()
    {
        // This must be disposed at the end of the update callback's work. Otherwise the flag stays
        // set and later calls outside an update are not refused.
        inUpdate = true;
        return new UpdateScope(this);
    }

    public readonly struct UpdateScope : IDisposable
    {
        private readonly CollisionQuery owner;

        internal UpdateScope(CollisionQuery owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Clearing the flag refuses any later query until the next EnterUpdate.
        /// </summary>
        public void Dispose() => owner.inUpdate = false;
    }

    public string Describe()
    {
        if (refusals.IsEmpty)
        {
            return $"{Count} collision queries, no refusals";
        }

        // Enumeration is allowed while other calls add reasons, so the order and counts reflect
        // one moment and can vary between calls.
        var summary = string.Join(", ", refusals.Select(pair => $"{pair.Key} x{pair.Value}"));
        return $"{Count} collision queries, refused: {summary}";
    }

    private bool ValidRequest(
        string kind,
        Vector3 origin,
        Vector3 direction,
        float radius,
        float maxDistance,
        RaycastMaterialFilter filter)
    {
        if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(origin.Z))
        {
            return Refuse($"{kind}: the origin is not finite");
        }
        if (!float.IsFinite(direction.X) || !float.IsFinite(direction.Y) || !float.IsFinite(direction.Z))
        {
            return Refuse($"{kind}: the direction is not finite");
        }
        // This is checked after the finiteness checks, so a zero vector is reported as zero rather
        // than as not finite.
        if (direction == Vector3.Zero)
        {
            return Refuse($"{kind}: the direction is the zero vector, which names no ray");
        }
        if (!float.IsFinite(radius) || radius < 0f)
        {
            return Refuse($"{kind}: the radius {radius} is negative or not finite");
        }
        // The distance must be strictly positive; zero is refused.
        if (!float.IsFinite(maxDistance) || maxDistance <= 0f)
        {
            return Refuse($"{kind}: the distance {maxDistance} is not a positive finite number");
        }
        // A zero mask is refused here so the engine is never asked for a query that can hit
        // nothing.
        if (filter.Mask == 0)
        {
            return Refuse($"{kind}: the material filter has a zero mask, which rejects every surface");
        }
        return true;
    }

    // A returned hit whose distance or point is not finite cannot be trusted and is refused rather
    // than mapped as though it were valid.
    private bool ValidHit(string kind, in RaycastHit hit)
    {
        if (!float.IsFinite(hit.Distance))
        {
            return Refuse($"{kind}: the returned hit distance is not finite");
        }

        if (!float.IsFinite(hit.Point.X) || !float.IsFinite(hit.Point.Y) || !float.IsFinite(hit.Point.Z))
        {
            return Refuse($"{kind}: the returned hit point is not finite");
        }
        return true;
    }

    private bool Enter(string kind)
    {
        // The build check comes first, so on an unpinned build every query reports the build
        // reason rather than a thread or timing reason.
        if (buildRefusal.Length > 0)
        {
            return Refuse($"{kind}: {buildRefusal}");
        }

        if (!framework.IsInFrameworkUpdateThread)
        {
            return Refuse($"{kind}: not on the framework thread");
        }
        // Being on the framework thread is not enough. The flag is set only between EnterUpdate
        // and the scope's Dispose.
        if (!inUpdate)
        {
            return Refuse($"{kind}: on the framework thread but outside the IFramework.Update callback");
        }
        // The compare-exchange comes last, so a call refused for any earlier reason never holds
        // the flag.
        if (Interlocked.CompareExchange(ref inQuery, 1, 0) != 0)
        {
            return Refuse($"{kind}: re-entered while a query was already running");
        }
        return true;
    }

    private bool Refuse(string reason)
    {
        // AddOrUpdate runs the update delegate only when the reason already exists. So first stays
        // true only for the call that inserted the key, and each reason is journalled once.
        var first = true;
        refusals.AddOrUpdate(reason, 1, (_, seen) =>
        {
            first = false;
            return seen + 1;
        });
        if (first)
        {
            try
            {
                log.Line($"[collision] refused — {reason}");
            }
            catch
            {
                // The journal may be disposing under a late call; the call still refuses.
            }
        }
        return false;
    }
}

/// <summary>The result of one collision sweep or raycast.</summary>
internal enum QueryOutcome
{
    /// <summary>The query met a surface its material filter accepts.</summary>
    Hit,
    Miss,
    /// <summary>The query was not put to the engine, or its answer could not be trusted.</summary>
    Refused,
    /// <summary>A contact the filter accepted: the same outcome as Hit.</summary>
    Accepted = Hit,
}

// A collision hit as returned by the wrapper, together with the collider and mesh details of the
// surface that was hit.
internal readonly struct SurfaceHit
{
    // Wrapper-returned hit values: the hit point and the hit triangle's vertices.
    public readonly Vector3 Point;
    public readonly Vector3 V1;
    public readonly Vector3 V2;
    public readonly Vector3 V3;
    // The normal as reported by the engine.
    public readonly Vector3 ReportedNormal;
    // Unit normal of the hit triangle, (V2 − V1) × (V3 − V2); zero for a degenerate triangle.
    public readonly Vector3 TriangleNormal;
    public readonly float Distance;

    public readonly ulong Material;
    public readonly ulong EffectiveMaterial;
    public readonly ulong LayerMask;
    public readonly ulong ObjectMaterialValue;
    public readonly ulong ObjectMaterialMask;
    public readonly ulong LayoutObjectId;
    public readonly byte VisibilityFlags;
    public readonly nint VirtualTableOffset;
    public readonly bool HasCollider;
    public readonly ColliderType? Type;

    public readonly Matrix4x3 MeshWorld;
    public readonly AABB MeshWorldBounds;
    public readonly Vector3 MeshTranslation;
    public readonly Vector3 MeshRotation;
    public readonly Vector3 MeshScale;
    public readonly string? MeshPath;

    // Supporting-plane normal: the reported normal for cylinder colliders and for hits without a
    // collider, the triangle's own normal for mesh, box, sphere and plane colliders, and the zero
    // vector for every other case.
    public Vector3 SupportNormal => Type switch
    {
        ColliderType.Cylinder => ReportedNormal,
        ColliderType.Mesh or
        ColliderType.Box or
        ColliderType.Sphere or
        ColliderType.Plane or
        ColliderType.PlaneTwoSided => TriangleNormal,
        null when !HasCollider => ReportedNormal,                  // no-object default
        _ => Vector3.Zero,                                         // matched, no supporting plane
    };

    /// <summary>
    /// Maps a wrapper hit. The collider, when the hit names one, supplies the layer, object
    /// material, layout id and, by its virtual table taken relative to <paramref name="moduleBase"/>,
    /// its type; only a Mesh collider's type-specific fields (transform, bounds, file) are read.
    /// The effective material is the triangle's, with the bits under the object's mask taken from
    /// the object's value.
    /// </summary>
    public static unsafe SurfaceHit From(in RaycastHit hit, nint moduleBase)
    {
        var collider = hit.Object;
        if (collider == null)
        {
            return new SurfaceHit(hit.Point, hit.V1, hit.V2, hit.V3, hit.Normal, hit.Distance,
                hit.Material, hit.Material, 0, 0, 0, 0, 0, 0, false);
        }

        var offset = moduleBase == 0 ? 0 : collider->VirtualTable - moduleBase;
        var type = ColliderTypes.Of(offset);
        var effective = (hit.Material & ~collider->ObjectMaterialMask) | (collider->ObjectMaterialValue & collider->ObjectMaterialMask);
        if (type != ColliderType.Mesh)
        {
            return new SurfaceHit(hit.Point, hit.V1, hit.V2, hit.V3, hit.Normal, hit.Distance,
                hit.Material, effective, collider->LayerMask, collider->ObjectMaterialValue, collider->ObjectMaterialMask,
                collider->LayoutObjectId, collider->VisibilityFlags, offset, true, type);
        }

        var mesh = (ColliderMesh*)collider;
        var path = mesh->Resource == null ? null : mesh->Resource->PathString;
        return new SurfaceHit(hit.Point, hit.V1, hit.V2, hit.V3, hit.Normal, hit.Distance,
            hit.Material, effective, collider->LayerMask, collider->ObjectMaterialValue, collider->ObjectMaterialMask,
            collider->LayoutObjectId, collider->VisibilityFlags, offset, true, type, mesh->World, mesh->WorldBounds,
            mesh->Translation, mesh->Rotation, mesh->Scale, path);
    }

    private SurfaceHit(
        Vector3 point, Vector3 v1, Vector3 v2, Vector3 v3,
        Vector3 reportedNormal, float distance,
        ulong material, ulong effectiveMaterial, ulong layerMask, ulong objectValue, ulong objectMask,
        ulong layoutObjectId, byte visibility, nint vtableOffset, bool hasCollider,
        ColliderType? type = null, Matrix4x3 meshWorld = default, AABB meshBounds = default,
        Vector3 meshTranslation = default, Vector3 meshRotation = default, Vector3 meshScale = default, string? meshPath = null)
    {
        Type                          = type;
        MeshWorld                     = meshWorld;
        MeshWorldBounds               = meshBounds;
        MeshTranslation               = meshTranslation;
        MeshRotation                  = meshRotation;
        MeshScale                     = meshScale;
        MeshPath                      = meshPath;
        Point                         = point;
        V1                            = v1;
        V2                            = v2;
        V3                            = v3;
        ReportedNormal                = reportedNormal;
        Distance                      = distance;
        Material                      = material;
        EffectiveMaterial             = effectiveMaterial;
        LayerMask                     = layerMask;
        ObjectMaterialValue           = objectValue;
        ObjectMaterialMask            = objectMask;
        LayoutObjectId                = layoutObjectId;
        VisibilityFlags               = visibility;
        VirtualTableOffset            = vtableOffset;
        HasCollider                   = hasCollider;
        // The normal is the cross product of two edges, normalised. For example, v1 (0,0,0), v2
        // (1,0,0) and v3 (1,1,0) give (1,0,0) × (0,1,0) = (0,0,1), which has length 1. Collinear
        // or repeated vertices give length 0 and a zero normal.
        var area = Vector3.Cross(v2 - v1, v3 - v2);
        var areaLength = area.Length();
        TriangleNormal = areaLength > 0f ? area / areaLength : Vector3.Zero;
    }
}
