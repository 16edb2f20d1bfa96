// Stand-in for DotRecast.Core (navigation meshes): the vector, the build context and the byte order.
namespace DotRecast.Core.Numerics
{
    /// <summary>A point or extent in world space.</summary>
    public partial struct RcVec3f
    {
        public float X;
        public float Y;
        public float Z;

        public RcVec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static float Distance(RcVec3f a, RcVec3f b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override readonly string ToString() => $"({X}, {Y}, {Z})";
    }

    public static partial class RcVec
    {
        public static bool IsFinite(RcVec3f v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}

namespace DotRecast.Core
{
    /// <summary>A build's context: the notes a build leaves.</summary>
    public partial class RcContext
    {
        public List<string> Notes { get; } = new();
    }

    public enum RcByteOrder
    {
        LITTLE_ENDIAN,
        BIG_ENDIAN,
    }
}
