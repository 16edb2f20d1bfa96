/*
 * Performs scalar float math one operation at a time through SSE scalar intrinsics, so each add,
 * subtract, multiply, divide and square root rounds to single precision in a fixed order, and
 * callers that need reproducible lengths get them from here. Length, TryNormalise and
 * ClosestPointOnTriangle are built on these private helpers, while TriangleNormal uses the
 * ordinary System.Numerics operators. ChainCertifier measures horizontal gaps through Length.
 * Calling the helpers where SSE is not supported throws PlatformNotSupportedException.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace XivAccess.World;

internal static class ClientGeometry
{
    private static float Add(float left, float right) => System.Runtime.Intrinsics.Vector128.ToScalar(System.Runtime.Intrinsics.X86.Sse.AddScalar(System.Runtime.Intrinsics.Vector128.CreateScalar(left), System.Runtime.Intrinsics.Vector128.CreateScalar(right)));

    private static float Sub(float left, float right) => System.Runtime.Intrinsics.Vector128.ToScalar(System.Runtime.Intrinsics.X86.Sse.SubtractScalar(System.Runtime.Intrinsics.Vector128.CreateScalar(left), System.Runtime.Intrinsics.Vector128.CreateScalar(right)));

    private static float Mul(float left, float right) => System.Runtime.Intrinsics.Vector128.ToScalar(System.Runtime.Intrinsics.X86.Sse.MultiplyScalar(System.Runtime.Intrinsics.Vector128.CreateScalar(left), System.Runtime.Intrinsics.Vector128.CreateScalar(right)));

    private static float Div(float left, float right) => System.Runtime.Intrinsics.Vector128.ToScalar(System.Runtime.Intrinsics.X86.Sse.DivideScalar(System.Runtime.Intrinsics.Vector128.CreateScalar(left), System.Runtime.Intrinsics.Vector128.CreateScalar(right)));

    private static float Sqrt(float value) => System.Runtime.Intrinsics.Vector128.ToScalar(System.Runtime.Intrinsics.X86.Sse.SqrtScalar(System.Runtime.Intrinsics.Vector128.CreateScalar(value)));

    /// <summary>
    /// Sums x², then y², then z², and takes the root; float addition is not associative, so
    /// changing this order can change the last bit. Example: (3, 0, 4) gives 9 + 0 + 16 = 25, then
    /// 5.
    /// </summary>
    public static float Length(System.Numerics.Vector3 delta) => ClientGeometry.Sqrt(ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(delta.X, delta.X), ClientGeometry.Mul(delta.Y, delta.Y)), ClientGeometry.Mul(delta.Z, delta.Z)));

    /// <summary>
    /// The unit normal of a triangle as the client computes it, Cross(b - a, c - b); a degenerate
    /// triangle gives the zero vector.
    /// </summary>
    public static System.Numerics.Vector3 TriangleNormal(System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c)
    {
        var area = System.Numerics.Vector3.Cross(b - a, c - b);
        var length = area.Length();
        // A NaN length also fails the test, so NaN input yields the zero vector too.
        return length > 0f ? area / length : System.Numerics.Vector3.Zero;
    }

    public static bool TryNormalise(System.Numerics.Vector3 delta, out System.Numerics.Vector3 direction, out float length)
    {
        direction = default;
        // Fails on a zero, NaN or infinite length and leaves direction at default.
        length = ClientGeometry.Length(delta);
        if (!float.IsFinite(length) || length <= 0) {
            return false;
        }

        // One reciprocal multiplied into each component, not three divisions; the rounding depends
        // on this.
        float inverseLength = ClientGeometry.Div(1, length);
        direction = new(ClientGeometry.Mul(delta.X, inverseLength), ClientGeometry.Mul(delta.Y, inverseLength), ClientGeometry.Mul(delta.Z, inverseLength));

        // A tiny but nonzero length can still overflow here: 1e-39 gives a reciprocal of 1e39,
        // beyond float.MaxValue, so it becomes infinity; on this false return direction keeps the
        // non-finite values.
        return float.IsFinite(direction.X) && float.IsFinite(direction.Y) && float.IsFinite(direction.Z);
    }

    /// <summary>
    /// NaN counts as below, so every negated test built on these is false when NaN is involved, and
    /// that region is skipped.
    /// </summary>
    private static bool Below(float left, float right) => float.IsNaN(left) || float.IsNaN(right) || left < right;

    private static bool BelowOrEqual(float left, float right) => float.IsNaN(left) || float.IsNaN(right) || left <= right;

    public static bool TryClosestPointOnTriangle(System.Numerics.Vector3 p, System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c, out System.Numerics.Vector3 closest)
    {
        closest = default;
        // Non-finite inputs are refused up front rather than passed to the region tests.
        if (!ClientGeometry.IsFinite(p) || !ClientGeometry.IsFinite(a) || !ClientGeometry.IsFinite(b) || !ClientGeometry.IsFinite(c)) {
            return false;
        }

        System.Numerics.Vector3 result = ClientGeometry.ClosestPointOnTriangle(p, a, b, c, out _);
        // The divisions below can still yield NaN or infinity, so the result is checked as well.
        if (!ClientGeometry.IsFinite(result)) {
            return false;
        }

        closest = result;
        return true;
    }

    private static bool IsFinite(System.Numerics.Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Tests the regions of vertex a, vertex b, edge ab, vertex c, edge ac and edge bc in turn,
    /// then falls back to the face interior; featureFlag stays 1 for every vertex or edge result
    /// and becomes 0 only for the interior.
    /// </summary>
    public static System.Numerics.Vector3 ClosestPointOnTriangle(System.Numerics.Vector3 p, System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c, out byte featureFlag)
    {
        featureFlag = 1;

        float apx = ClientGeometry.Sub(p.X, a.X), apy = ClientGeometry.Sub(p.Y, a.Y), apz = ClientGeometry.Sub(p.Z, a.Z);
        float abx = ClientGeometry.Sub(b.X, a.X), aby = ClientGeometry.Sub(b.Y, a.Y), abz = ClientGeometry.Sub(b.Z, a.Z);
        float acx = ClientGeometry.Sub(c.X, a.X), acy = ClientGeometry.Sub(c.Y, a.Y), acz = ClientGeometry.Sub(c.Z, a.Z);

        // Each dot product is summed y, then x, then z; d1 = ap·ab and d2 = ap·ac.
        float d1 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(apy, aby), ClientGeometry.Mul(apx, abx)), ClientGeometry.Mul(apz, abz));
        float d2 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(apy, acy), ClientGeometry.Mul(apx, acx)), ClientGeometry.Mul(apz, acz));
        // Vertex a when d1 <= 0 and d2 <= 0.
        if (!ClientGeometry.Below(0, d1) && !ClientGeometry.Below(0, d2)) {
            return a;
        }

        float bpx = ClientGeometry.Sub(p.X, b.X), bpy = ClientGeometry.Sub(p.Y, b.Y), bpz = ClientGeometry.Sub(p.Z, b.Z);
        float d3 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(bpy, aby), ClientGeometry.Mul(bpx, abx)), ClientGeometry.Mul(bpz, abz));
        float d4 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(bpy, acy), ClientGeometry.Mul(bpx, acx)), ClientGeometry.Mul(bpz, acz));
        // Vertex b when d3 > 0 and d3 >= d4.
        if (!ClientGeometry.BelowOrEqual(d3, 0) && !ClientGeometry.Below(d3, d4)) {
            return b;
        }

        float vc = ClientGeometry.Sub(ClientGeometry.Mul(d4, d1), ClientGeometry.Mul(d3, d2));
        // Edge ab when vc <= 0, d1 >= 0 and d3 <= 0. Example: a = (0,0,0), b = (2,0,0), c =
        // (0,0,2), p = (1,0,-1) gives d1 = 2, d2 = -2, d3 = -2, d4 = -2, vc = -8, so t = 2 / 4 =
        // 0.5 and the result is (1,0,0).
        if (!ClientGeometry.Below(0, vc) && !ClientGeometry.Below(d1, 0) && !ClientGeometry.Below(0, d3)) {
            float t = ClientGeometry.Div(d1, ClientGeometry.Sub(d1, d3));
            return new(ClientGeometry.Add(ClientGeometry.Mul(abx, t), a.X), ClientGeometry.Add(ClientGeometry.Mul(aby, t), a.Y), ClientGeometry.Add(ClientGeometry.Mul(abz, t), a.Z));
        }

        float cpx = ClientGeometry.Sub(p.X, c.X), cpy = ClientGeometry.Sub(p.Y, c.Y), cpz = ClientGeometry.Sub(p.Z, c.Z);
        float d5 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(cpy, aby), ClientGeometry.Mul(cpx, abx)), ClientGeometry.Mul(cpz, abz));
        float d6 = ClientGeometry.Add(ClientGeometry.Add(ClientGeometry.Mul(cpy, acy), ClientGeometry.Mul(cpx, acx)), ClientGeometry.Mul(cpz, acz));
        // Vertex c when d6 >= 0 and d6 >= d5.
        if (!ClientGeometry.Below(d6, 0) && !ClientGeometry.Below(d6, d5)) {
            return c;
        }

        float vb = ClientGeometry.Sub(ClientGeometry.Mul(d5, d2), ClientGeometry.Mul(d6, d1));
        // Edge ac when vb <= 0, d2 >= 0 and d6 <= 0, with w = d2 / (d2 - d6) measured from a.
        if (!ClientGeometry.Below(0, vb) && !ClientGeometry.Below(d2, 0) && !ClientGeometry.Below(0, d6)) {
            float w = ClientGeometry.Div(d2, ClientGeometry.Sub(d2, d6));
            return new(ClientGeometry.Add(ClientGeometry.Mul(acx, w), a.X), ClientGeometry.Add(ClientGeometry.Mul(acy, w), a.Y), ClientGeometry.Add(ClientGeometry.Mul(acz, w), a.Z));
        }

        float va = ClientGeometry.Sub(ClientGeometry.Mul(d6, d3), ClientGeometry.Mul(d5, d4));
        // Edge bc when va <= 0, d4 - d3 >= 0 and d5 - d6 >= 0; the weight is measured from b
        // toward c.
        if (!ClientGeometry.Below(0, va)) {
            float towardC = ClientGeometry.Sub(d4, d3);
            if (!ClientGeometry.Below(towardC, 0)) {
                float towardB = ClientGeometry.Sub(d5, d6);
                if (!ClientGeometry.Below(towardB, 0)) {
                    float bcx = ClientGeometry.Sub(c.X, b.X), bcy = ClientGeometry.Sub(c.Y, b.Y), bcz = ClientGeometry.Sub(c.Z, b.Z);
                    float w = ClientGeometry.Div(towardC, ClientGeometry.Add(towardB, towardC));
                    return new(ClientGeometry.Add(ClientGeometry.Mul(bcx, w), b.X), ClientGeometry.Add(ClientGeometry.Mul(bcy, w), b.Y), ClientGeometry.Add(ClientGeometry.Mul(bcz, w), b.Z));
                }
            }
        }

        featureFlag = 0;
        // Interior: va, vb and vc are normalised by their sum into barycentric weights, added c
        // first, then b plus a.
        float inverse = ClientGeometry.Div(1, ClientGeometry.Add(ClientGeometry.Add(va, vb), vc));
        float weightC = ClientGeometry.Mul(inverse, vc), weightB = ClientGeometry.Mul(inverse, vb), weightA = ClientGeometry.Mul(inverse, va);
        float x = ClientGeometry.Add(ClientGeometry.Mul(weightC, c.X), ClientGeometry.Add(ClientGeometry.Mul(weightB, b.X), ClientGeometry.Mul(weightA, a.X)));
        float y = ClientGeometry.Add(ClientGeometry.Mul(weightC, c.Y), ClientGeometry.Add(ClientGeometry.Mul(weightB, b.Y), ClientGeometry.Mul(weightA, a.Y)));
        float z = ClientGeometry.Add(ClientGeometry.Mul(weightC, c.Z), ClientGeometry.Add(ClientGeometry.Mul(weightB, b.Z), ClientGeometry.Mul(weightA, a.Z)));
        return new(x, y, z);
    }
}
