using System.Numerics;

namespace XivAccess.World;

internal static class Geometry
{
    // Where a vertical line through (x,z) crosses the plane of the triangle a,b,c.
    //
    // A barycentric test: all three coordinates positive means the crossing is inside.
    //
    // false when the plane is vertical (the line never crosses it), when the triangle is
    // degenerate, and when the crossing is outside it.
    public static bool VerticalLineOnTriangle(
        Vector3 throughXZ, Vector3 a, Vector3 b, Vector3 c, Vector3 planeNormal, out float y)
    {
        y = 0;
        // A zero Y component means a vertical plane, which a vertical line never crosses at a
        // single point.
        if (MathF.Abs(planeNormal.Y) <= 0) return false;

        // Solves n·(x, y, z) = n·a for y, with x and z fixed to the line's position.
        var solved = ((Vector3.Dot(planeNormal, a) - planeNormal.X * throughXZ.X
                      - planeNormal.Z * throughXZ.Z)) / planeNormal.Y;
        if (!float.IsFinite(solved)) return false;

        var hit = new Vector3(throughXZ.X, solved, throughXZ.Z);

        var e0 = b - a;
        var e1 = c - a;
        var ep = hit - a;

        var d00 = Vector3.Dot(e0, e0);
        var d01 = Vector3.Dot(e0, e1);
        var d11 = Vector3.Dot(e1, e1);
        var d20 = Vector3.Dot(ep, e0);
        var d21 = Vector3.Dot(ep, e1);

        var denominator = d00 * d11 - d01 * d01;
        // The denominator is zero when the two edges are parallel, that is, when the triangle is
        // degenerate.
        if (denominator == 0 || !float.IsFinite(denominator)) return false;

        var v = (d11 * d20 - d01 * d21) / denominator;
        var w = (d00 * d21 - d01 * d20) / denominator;
        var u = 1 - v - w;

        if (!float.IsFinite(u) || !float.IsFinite(v) || !float.IsFinite(w)) return false;

        // Strict bounds, so a crossing exactly on an edge or vertex counts as outside for every
        // triangle sharing that edge.
        if (u <= 0 || v <= 0 || w <= 0) return false;

        y = solved;
        return true;
    }
}
