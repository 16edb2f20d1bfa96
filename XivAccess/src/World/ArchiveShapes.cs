using System.Numerics;

namespace XivAccess.World;

/// <summary>
/// Unit collider shapes as triangles, each wound so its normal, Cross(B - A, C - B), faces out: the box
/// and the cylinder span -1 to 1, the plane lies at height 0 facing up, and the sphere encloses the unit
/// sphere.
/// </summary>
internal static class ArchiveShapes
{
    private const int CylinderSides = 16;

    public static readonly (Vector3, Vector3, Vector3)[] Box = MakeBox();

    public static readonly (Vector3, Vector3, Vector3)[] Cylinder = MakeCylinder();

    public static readonly (Vector3, Vector3, Vector3)[] Plane = Quad(Vector3.UnitY, Vector3.Zero, Vector3.UnitX, Vector3.UnitZ);

    public static readonly (Vector3, Vector3, Vector3)[] TwoSidedPlane =
        [.. Plane, .. Quad(-Vector3.UnitY, Vector3.Zero, Vector3.UnitX, Vector3.UnitZ)];

    /// <summary>An octahedron whose faces touch the unit sphere: its corners stand √3 from the centre.</summary>
    public static readonly (Vector3, Vector3, Vector3)[] CircumscribedSphere = MakeSphere();

    private static (Vector3, Vector3, Vector3)[] MakeBox()
    {
        var faces = new List<(Vector3, Vector3, Vector3)>();
        foreach (var normal in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ })
        {
            var u = normal.X != 0 ? Vector3.UnitY : Vector3.UnitX;
            var v = Vector3.Cross(normal, u);
            faces.AddRange(Quad(normal, normal, u, v));
        }
        return [.. faces];
    }

    private static (Vector3, Vector3, Vector3)[] MakeCylinder()
    {
        var faces = new List<(Vector3, Vector3, Vector3)>();
        for (var side = 0; side < CylinderSides; side++)
        {
            var a0 = side * 2 * MathF.PI / CylinderSides;
            var a1 = (side + 1) * 2 * MathF.PI / CylinderSides;
            var p0 = new Vector3(MathF.Cos(a0), 0, MathF.Sin(a0));
            var p1 = new Vector3(MathF.Cos(a1), 0, MathF.Sin(a1));
            var outward = Vector3.Normalize(p0 + p1);
            faces.Add(Facing(outward, p0 - Vector3.UnitY, p1 - Vector3.UnitY, p1 + Vector3.UnitY));
            faces.Add(Facing(outward, p0 - Vector3.UnitY, p1 + Vector3.UnitY, p0 + Vector3.UnitY));
            faces.Add(Facing(Vector3.UnitY, Vector3.UnitY, p0 + Vector3.UnitY, p1 + Vector3.UnitY));
            faces.Add(Facing(-Vector3.UnitY, -Vector3.UnitY, p0 - Vector3.UnitY, p1 - Vector3.UnitY));
        }
        return [.. faces];
    }

    private static (Vector3, Vector3, Vector3)[] MakeSphere()
    {
        var r = MathF.Sqrt(3);
        var faces = new List<(Vector3, Vector3, Vector3)>();
        foreach (var x in new[] { r, -r })
            foreach (var y in new[] { r, -r })
                foreach (var z in new[] { r, -r })
                    faces.Add(Facing(new Vector3(x, y, z), new Vector3(x, 0, 0), new Vector3(0, y, 0), new Vector3(0, 0, z)));
        return [.. faces];
    }

    // A square of half-width 1 around centre, spanned by u and v, as two triangles facing normal.
    private static (Vector3, Vector3, Vector3)[] Quad(Vector3 normal, Vector3 centre, Vector3 u, Vector3 v)
    {
        var a = centre - u - v;
        var b = centre + u - v;
        var c = centre + u + v;
        var d = centre - u + v;
        return [Facing(normal, a, b, c), Facing(normal, a, c, d)];
    }

    private static (Vector3, Vector3, Vector3) Facing(Vector3 normal, Vector3 a, Vector3 b, Vector3 c) =>
        Vector3.Dot(Vector3.Cross(b - a, c - b), normal) >= 0 ? (a, b, c) : (a, c, b);
}
