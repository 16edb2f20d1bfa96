// Stand-in for the game's collision module (BGCollision), its math types and the framework
// instance that holds it. The module answers raycasts and sphere sweeps from a plain scene the
// stand-in game holds: boxes and triangles the host adds through CollisionScene, each collider
// with its material, layer mask and collider type. The ray and sweep sums are done for real
// against those triangles; nothing is canned.
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using FFXIVClientStructs.FFXIV.Common.Component.BGCollision.Math;

namespace FFXIVClientStructs.FFXIV.Common.Component.BGCollision.Math
{
    public partial struct AABB
    {
        public Vector3 Min;
        public Vector3 Max;
    }

    /// <summary>A 4x3 transform: three rotation-scale rows and the translation row.</summary>
    public partial struct Matrix4x3
    {
        public float M11, M12, M13;
        public float M21, M22, M23;
        public float M31, M32, M33;
        public float M41, M42, M43;
    }
}

namespace FFXIVClientStructs.FFXIV.Common.Component.BGCollision
{
    public enum ColliderType
    {
        Streamed = 0,
        Mesh = 1,
        Box = 2,
        Cylinder = 3,
        Sphere = 4,
        Plane = 5,
        PlaneTwoSided = 6,
    }

    /// <summary>Selects surfaces by material: see <see cref="Accepts"/>.</summary>
    public partial struct RaycastMaterialFilter
    {
        public ulong Mask;
        public ulong Value;

        /// <summary>
        /// A zero value accepts any material sharing a bit with the mask; otherwise the masked
        /// material must equal the value.
        /// </summary>
        public readonly bool Accepts(ulong material)
        {
            var masked = material & Mask;
            return Value == 0 ? masked != 0 : masked == Value;
        }
    }

    /// <summary>One answer of a raycast or a sweep.</summary>
    public unsafe partial struct RaycastHit
    {
        /// <summary>The point on the surface that was hit (for a sweep, where the sphere touched it).</summary>
        public Vector3 Point;
        /// <summary>The surface normal at the hit, facing the query.</summary>
        public Vector3 Normal;
        /// <summary>The hit triangle's corners.</summary>
        public Vector3 V1;
        public Vector3 V2;
        public Vector3 V3;
        /// <summary>How far the ray, or the sphere's centre, travelled to the hit.</summary>
        public float Distance;
        /// <summary>The hit triangle's own material.</summary>
        public ulong Material;
        /// <summary>The collider the triangle belongs to.</summary>
        public Collider* Object;
    }

    /// <summary>The part every collider starts with.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct Collider
    {
        /// <summary>The collider class's virtual table: its address names the collider type.</summary>
        public nint VirtualTable;
        public ulong LayerMask;
        /// <summary>Material bits the object overrides: under ObjectMaterialMask they come from ObjectMaterialValue.</summary>
        public ulong ObjectMaterialValue;
        public ulong ObjectMaterialMask;
        public ulong LayoutObjectId;
        public byte VisibilityFlags;
    }

    public unsafe partial struct Resource
    {
        public byte* Path;

        public string PathString => Path == null ? string.Empty : Marshal.PtrToStringUTF8((nint)Path) ?? string.Empty;
    }

    public unsafe partial struct FileNode
    {
        public ulong Header;
        public ushort NumPrims;
        public ushort NumVertsRaw;
        public ushort NumVertsCompressed;
        public uint Child1Offset;
        public uint Child2Offset;
        public AABB LocalBounds;
    }

    public unsafe partial struct MeshPCB
    {
        public FileNode* RootNode;
    }

    /// <summary>A mesh collider: its triangles, where they sit in the world and the file they came from.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ColliderMesh
    {
        public Collider Collider;
        public bool Loaded;
        public bool MeshIsSimple;
        public Resource* Resource;
        public MeshPCB* Mesh;
        public int TotalChildren;
        public int TotalPrimitives;
        public Matrix4x3 World;
        public AABB WorldBounds;
        public Vector3 Translation;
        public Vector3 Rotation;
        public Vector3 Scale;
    }

    /// <summary>The streamed terrain collider.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct ColliderStreamed
    {
        public Collider Collider;
        public bool Loaded;
        public int NumMeshesLoading;
        public byte* PathBase;
        public float StreamedMinX;
        public float StreamedMinZ;
        public float StreamedMaxX;
        public float StreamedMaxZ;

        public string PathBaseString => PathBase == null ? string.Empty : Marshal.PtrToStringUTF8((nint)PathBase) ?? string.Empty;
    }

    /// <summary>One collision scene: its colliders.</summary>
    public unsafe partial struct Scene
    {
        public Collider** Colliders;
        public int NumColliders;
    }

    public unsafe partial struct SceneWrapper
    {
        public Scene* Scene;
    }

    public unsafe partial struct SceneManager
    {
        public int NumScenes;
        public SceneWrapper** SceneWrappers;
        /// <summary>Where collision is loaded: centre X, Y, Z and radius W.</summary>
        public Vector4 StreamingSphere;

        public readonly SceneList Scenes => new(SceneWrappers, NumScenes);

        /// <summary>The scene wrappers, in order.</summary>
        public readonly unsafe struct SceneList(SceneWrapper** wrappers, int count)
        {
            public List<SceneEntry>.Enumerator GetEnumerator()
            {
                var entries = new List<SceneEntry>(count);
                for (var i = 0; i < count; i++)
                {
                    entries.Add(new SceneEntry(wrappers[i]));
                }
                return entries.GetEnumerator();
            }
        }

        public readonly unsafe struct SceneEntry(SceneWrapper* value)
        {
            public SceneWrapper* Value => value;
        }
    }

    public unsafe partial struct BGCollisionModule
    {
        public SceneManager* SceneManager;
        public int LoadInProgressCounter;

        /// <summary>
        /// Casts a ray from <paramref name="origin"/> (X, Y, Z of four packed floats) along
        /// <paramref name="direction"/>; true with <paramref name="hit"/> filled at the nearest
        /// surface on the layers and with a material the filter accepts.
        /// </summary>
        public bool RaycastMaterialFilter(RaycastHit* hit, Vector3* origin, Vector3* direction, float maxDistance, int layerMask, int* materialFilter)
            => CollisionScene.Cast(hit, *origin, *direction, 0f, maxDistance, layerMask, *(RaycastMaterialFilter*)materialFilter);

        /// <summary>
        /// Sweeps a sphere whose radius is the fourth packed float after <paramref name="origin"/>.
        /// A surface the sphere already overlaps is hit at distance 0 unless the sphere moves away from it.
        /// </summary>
        public bool SweepSphereMaterialFilter(RaycastHit* hit, Vector3* origin, Vector3* direction, float maxDistance, int layerMask, int* materialFilter)
            => CollisionScene.Cast(hit, *origin, *direction, ((float*)origin)[3], maxDistance, layerMask, *(RaycastMaterialFilter*)materialFilter);
    }

    /// <summary>
    /// The stand-in game's collision scene. The host adds colliders (boxes or triangle meshes) and
    /// sets the streaming sphere; the collision module answers from them.
    /// </summary>
    public static unsafe partial class CollisionScene
    {
        /// <summary>The ordinary walkable, blocking material: bit 13.</summary>
        public const ulong Ground = 0x2000;

        /// <summary>A wall: blocking as the ground is, with the wall bit (14) the plugin's sonar listens for.</summary>
        public const ulong Wall = Ground | 0x4000;

        /// <summary>Virtual-table offsets of the collider classes in the audited client build.</summary>
        private static readonly Dictionary<ColliderType, nint> VirtualTables = new()
        {
            [ColliderType.Streamed] = 0x257E6C0,
            [ColliderType.Mesh] = 0x257E988,
            [ColliderType.Box] = 0x257EB88,
            [ColliderType.Cylinder] = 0x257EF40,
            [ColliderType.Sphere] = 0x257F030,
            [ColliderType.Plane] = 0x257F158,
            [ColliderType.PlaneTwoSided] = 0x257F270,
        };

        private sealed record Part(nint Collider, (Vector3 A, Vector3 B, Vector3 C)[] Triangles, ulong Material);

        private static readonly List<Part> Parts = new();
        private static readonly object Gate = new();
        private static Scene* scene;

        /// <summary>How many raycasts and sweeps the module answered.</summary>
        public static long Queries;

        internal static SceneManager* Manager { get; } = CreateManager();

        private static SceneManager* CreateManager()
        {
            var manager = Alloc<SceneManager>();
            scene = Alloc<Scene>();
            var wrapper = Alloc<SceneWrapper>();
            wrapper->Scene = scene;
            manager->SceneWrappers = (SceneWrapper**)NativeMemory.AllocZeroed((nuint)sizeof(nint));
            manager->SceneWrappers[0] = wrapper;
            manager->NumScenes = 1;
            manager->StreamingSphere = new Vector4(0, 0, 0, 1000f);
            return manager;
        }

        /// <summary>The collision module's loaded region.</summary>
        public static void SetStreamingSphere(Vector3 centre, float radius) => Manager->StreamingSphere = new Vector4(centre, radius);

        /// <summary>Removes every collider.</summary>
        public static void Clear()
        {
            lock (Gate)
            {
                Parts.Clear();
                scene->NumColliders = 0;
            }
        }

        /// <summary>Adds an axis-aligned box (twelve triangles, outward faces) as a Box collider.</summary>
        public static nint AddBox(Vector3 min, Vector3 max, ulong material = Ground, ulong layerMask = 1, ulong layoutId = 0)
        {
            Vector3 P(int x, int y, int z) => new(x == 0 ? min.X : max.X, y == 0 ? min.Y : max.Y, z == 0 ? min.Z : max.Z);
            var faces = new (Vector3, Vector3, Vector3, Vector3)[]
            {
                (P(0, 1, 0), P(0, 1, 1), P(1, 1, 1), P(1, 1, 0)), // top
                (P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1)), // bottom
                (P(0, 0, 0), P(0, 0, 1), P(0, 1, 1), P(0, 1, 0)), // -X
                (P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1)), // +X
                (P(0, 0, 0), P(0, 1, 0), P(1, 1, 0), P(1, 0, 0)), // -Z
                (P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1)), // +Z
            };
            var triangles = new List<(Vector3, Vector3, Vector3)>();
            foreach (var (a, b, c, d) in faces)
            {
                triangles.Add((a, b, c));
                triangles.Add((a, c, d));
            }
            return Add(ColliderType.Box, triangles.ToArray(), material, layerMask, layoutId, null);
        }

        /// <summary>Adds triangles as one collider of the given type (a Mesh carries a file path and a world transform).</summary>
        public static nint AddTriangles(IEnumerable<(Vector3 A, Vector3 B, Vector3 C)> triangles, ColliderType type = ColliderType.Mesh,
            ulong material = Ground, ulong layerMask = 1, ulong layoutId = 0, string? path = null)
            => Add(type, triangles.ToArray(), material, layerMask, layoutId, path);

        private static nint Add(ColliderType type, (Vector3 A, Vector3 B, Vector3 C)[] triangles, ulong material, ulong layerMask, ulong layoutId, string? path)
        {
            Collider* collider;
            if (type == ColliderType.Mesh)
            {
                var mesh = Alloc<ColliderMesh>();
                mesh->Loaded = true;
                mesh->TotalPrimitives = triangles.Length;
                mesh->World = new Matrix4x3 { M11 = 1, M22 = 1, M33 = 1 };
                mesh->Scale = Vector3.One;
                var bounds = new AABB { Min = new Vector3(float.MaxValue), Max = new Vector3(float.MinValue) };
                foreach (var (a, b, c) in triangles)
                {
                    bounds.Min = Vector3.Min(bounds.Min, Vector3.Min(a, Vector3.Min(b, c)));
                    bounds.Max = Vector3.Max(bounds.Max, Vector3.Max(a, Vector3.Max(b, c)));
                }
                mesh->WorldBounds = bounds;
                if (path != null)
                {
                    mesh->Resource = Alloc<Resource>();
                    mesh->Resource->Path = (byte*)Marshal.StringToCoTaskMemUTF8(path);
                    mesh->Mesh = Alloc<MeshPCB>();
                    mesh->Mesh->RootNode = Alloc<FileNode>();
                    mesh->Mesh->RootNode->NumPrims = (ushort)triangles.Length;
                    mesh->Mesh->RootNode->NumVertsRaw = (ushort)(triangles.Length * 3);
                    mesh->Mesh->RootNode->LocalBounds = bounds;
                }
                collider = &mesh->Collider;
            }
            else if (type == ColliderType.Streamed)
            {
                collider = &Alloc<ColliderStreamed>()->Collider;
            }
            else
            {
                collider = Alloc<Collider>();
            }

            collider->VirtualTable = ModuleBase + VirtualTables[type];
            collider->LayerMask = layerMask;
            collider->LayoutObjectId = layoutId;
            lock (Gate)
            {
                Parts.Add(new Part((nint)collider, triangles, material));
                var colliders = (Collider**)NativeMemory.Realloc(scene->Colliders, (nuint)(Parts.Count * sizeof(nint)));
                colliders[Parts.Count - 1] = collider;
                scene->Colliders = colliders;
                scene->NumColliders = Parts.Count;
            }
            return (nint)collider;
        }

        private static nint ModuleBase
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                return process.MainModule?.BaseAddress ?? 0;
            }
        }

        private static T* Alloc<T>()
            where T : unmanaged => (T*)NativeMemory.AllocZeroed((nuint)sizeof(T));

        /// <summary>The nearest accepted surface along the ray or the sweep, or false.</summary>
        internal static bool Cast(RaycastHit* hit, Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, RaycastMaterialFilter filter)
        {
            Interlocked.Increment(ref Queries);
            var length = direction.Length();
            if (!(length > 0) || !(maxDistance > 0))
            {
                return false;
            }
            var dir = direction / length;
            var best = float.PositiveInfinity;
            Part? bestPart = null;
            (Vector3 A, Vector3 B, Vector3 C) bestTriangle = default;
            lock (Gate)
            {
                foreach (var part in Parts)
                {
                    var collider = (Collider*)part.Collider;
                    var material = (part.Material & ~collider->ObjectMaterialMask) | (collider->ObjectMaterialValue & collider->ObjectMaterialMask);
                    if ((collider->LayerMask & (ulong)(uint)layerMask) == 0 || !filter.Accepts(material))
                    {
                        continue;
                    }
                    foreach (var triangle in part.Triangles)
                    {
                        var t = radius > 0
                            ? SweepTriangle(origin, dir, radius, triangle.A, triangle.B, triangle.C)
                            : RayTriangle(origin, dir, triangle.A, triangle.B, triangle.C);
                        if (t <= maxDistance && t < best)
                        {
                            best = t;
                            bestPart = part;
                            bestTriangle = triangle;
                        }
                    }
                }
            }
            if (bestPart == null)
            {
                return false;
            }

            var centre = origin + dir * best;
            var point = ClosestOnTriangle(centre, bestTriangle.A, bestTriangle.B, bestTriangle.C);
            var face = Vector3.Normalize(Vector3.Cross(bestTriangle.B - bestTriangle.A, bestTriangle.C - bestTriangle.B));
            var normal = radius > 0 && (centre - point).Length() > 1e-6f ? Vector3.Normalize(centre - point) : face;
            if (Vector3.Dot(normal, dir) > 0)
            {
                normal = -normal;
            }
            hit->Point = radius > 0 ? point : origin + dir * best;
            hit->Normal = normal;
            hit->V1 = bestTriangle.A;
            hit->V2 = bestTriangle.B;
            hit->V3 = bestTriangle.C;
            hit->Distance = best;
            hit->Material = bestPart.Material;
            hit->Object = (Collider*)bestPart.Collider;
            return true;
        }

        /// <summary>Möller–Trumbore, both faces; infinity on a miss.</summary>
        private static float RayTriangle(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
        {
            var e1 = b - a;
            var e2 = c - a;
            var p = Vector3.Cross(dir, e2);
            var det = Vector3.Dot(e1, p);
            if (MathF.Abs(det) < 1e-12f)
            {
                return float.PositiveInfinity;
            }
            var inv = 1f / det;
            var s = origin - a;
            var u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1)
            {
                return float.PositiveInfinity;
            }
            var q = Vector3.Cross(s, e1);
            var v = Vector3.Dot(dir, q) * inv;
            if (v < 0 || u + v > 1)
            {
                return float.PositiveInfinity;
            }
            var t = Vector3.Dot(e2, q) * inv;
            return t >= 0 ? t : float.PositiveInfinity;
        }

        /// <summary>
        /// The first distance at which a sphere of <paramref name="radius"/> moving along
        /// <paramref name="dir"/> touches the triangle: the face, then each edge (a cylinder), then
        /// each corner (a sphere). Infinity when it never does.
        /// </summary>
        private static float SweepTriangle(Vector3 origin, Vector3 dir, float radius, Vector3 a, Vector3 b, Vector3 c)
        {
            var closest = ClosestOnTriangle(origin, a, b, c);
            var away = origin - closest;
            if (away.LengthSquared() <= radius * radius)
            {
                // Already touching: a hit at once, unless the sphere is leaving the surface.
                return Vector3.Dot(away, dir) >= 0 ? float.PositiveInfinity : 0f;
            }

            var best = float.PositiveInfinity;
            var cross = Vector3.Cross(b - a, c - a);
            if (cross.LengthSquared() > 0)
            {
                var face = Vector3.Normalize(cross);
                var n = face;
                var d0 = Vector3.Dot(n, origin - a);
                var rate = Vector3.Dot(n, dir);
                if (d0 < 0)
                {
                    n = -n;
                    d0 = -d0;
                    rate = -rate;
                }
                if (rate < 0 && d0 > radius)
                {
                    var t = (d0 - radius) / -rate;
                    var touch = origin + dir * t - n * radius;
                    if (InsideTriangle(touch, a, b, c, face))
                    {
                        best = t;
                    }
                }
            }

            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                best = MathF.Min(best, SweepSegment(origin, dir, radius, p, q));
            }
            foreach (var corner in new[] { a, b, c })
            {
                best = MathF.Min(best, SweepPoint(origin, dir, radius, corner));
            }
            return best;
        }

        private static float SweepPoint(Vector3 origin, Vector3 dir, float radius, Vector3 point)
        {
            var m = origin - point;
            var bq = Vector3.Dot(m, dir);
            var cq = m.LengthSquared() - radius * radius;
            var disc = bq * bq - cq;
            if (disc < 0)
            {
                return float.PositiveInfinity;
            }
            var t = -bq - MathF.Sqrt(disc);
            return t >= 0 ? t : float.PositiveInfinity;
        }

        private static float SweepSegment(Vector3 origin, Vector3 dir, float radius, Vector3 p, Vector3 q)
        {
            var e = q - p;
            var ee = e.LengthSquared();
            if (ee <= 0)
            {
                return float.PositiveInfinity;
            }
            var m = origin - p;
            // The motion and the offset with their parts along the edge removed.
            var dPerp = dir - e * (Vector3.Dot(dir, e) / ee);
            var mPerp = m - e * (Vector3.Dot(m, e) / ee);
            var qa = dPerp.LengthSquared();
            if (qa < 1e-12f)
            {
                return float.PositiveInfinity;
            }
            var qb = Vector3.Dot(mPerp, dPerp);
            var qc = mPerp.LengthSquared() - radius * radius;
            var disc = qb * qb - qa * qc;
            if (disc < 0)
            {
                return float.PositiveInfinity;
            }
            var t = (-qb - MathF.Sqrt(disc)) / qa;
            if (t < 0)
            {
                return float.PositiveInfinity;
            }
            var along = Vector3.Dot(origin + dir * t - p, e) / ee;
            return along is >= 0 and <= 1 ? t : float.PositiveInfinity;
        }

        private static bool InsideTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
            => Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= 0
               && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= 0
               && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= 0;

        /// <summary>The point of the triangle nearest to <paramref name="p"/> (by its regions).</summary>
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            var d1 = Vector3.Dot(ab, ap);
            var d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            var d3 = Vector3.Dot(ab, bp);
            var d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            var d5 = Vector3.Dot(ab, cp);
            var d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            var denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.System.Framework
{
    using FFXIVClientStructs.FFXIV.Common.Component.BGCollision;

    /// <summary>The game's framework instance: here, the holder of the collision module.</summary>
    public unsafe partial struct Framework
    {
        public BGCollisionModule* BGCollisionModule;

        private static Framework* instance;

        public static Framework* Instance()
        {
            if (instance == null)
            {
                var framework = (Framework*)NativeMemory.AllocZeroed((nuint)sizeof(Framework));
                framework->BGCollisionModule = (BGCollisionModule*)NativeMemory.AllocZeroed((nuint)sizeof(BGCollisionModule));
                framework->BGCollisionModule->SceneManager = CollisionScene.Manager;
                instance = framework;
            }
            return instance;
        }
    }
}
