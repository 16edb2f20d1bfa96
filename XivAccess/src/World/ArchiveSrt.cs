using System.Numerics;

namespace XivAccess.World;

/// <summary>A placement as scale, then rotation, then translation.</summary>
internal readonly record struct ArchiveSrt(Vector3 Translation, Quaternion Rotation, Vector3 Scale)
{
    /// <summary>A layout file's placement: its translation, Euler rotation and scale.</summary>
    public static ArchiveSrt FromFile(Vector3 translation, Vector3 rotation, Vector3 scale) =>
        new(translation, ExitVolume.FileRotation(rotation), scale);

    /// <summary>A world matrix taken apart again; a matrix with shear gives the nearest scale and rotation.</summary>
    public static ArchiveSrt Decompose(Matrix4x4 world) =>
        Matrix4x4.Decompose(world, out var scale, out var rotation, out var translation)
            ? new(translation, rotation, scale)
            : new(world.Translation, Quaternion.Identity,
                new Vector3(new Vector3(world.M11, world.M12, world.M13).Length(), new Vector3(world.M21, world.M22, world.M23).Length(),
                    new Vector3(world.M31, world.M32, world.M33).Length()));
}

/// <summary>The client's transform maths for placed colliders.</summary>
internal static class ClientTransforms
{
    /// <summary>The placement's matrix with its own scale replaced by <paramref name="scale"/>.</summary>
    public static Matrix4x4 World(ArchiveSrt placement, Vector3 scale) =>
        Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(placement.Rotation)
        * Matrix4x4.CreateTranslation(placement.Translation);

    /// <summary>The placement's own matrix.</summary>
    public static Matrix4x4 Rows(ArchiveSrt placement) => World(placement, placement.Scale);

    /// <summary>
    /// A child placed under its owner: the child's translation is scaled and turned by the owner, the
    /// rotations are chained and the scales multiply component by component, so a non-uniform owner
    /// scale never shears the child. Null when the result is not finite; <paramref name="collapsed"/>
    /// says the result had a zero scale, which the client cannot collide with.
    /// </summary>
    public static ArchiveSrt? Compose(ArchiveSrt child, ArchiveSrt owner, out bool collapsed)
    {
        var translation = owner.Translation + Vector3.Transform(child.Translation * owner.Scale, owner.Rotation);
        var rotation = Quaternion.Normalize(Quaternion.Concatenate(child.Rotation, owner.Rotation));
        var scale = child.Scale * owner.Scale;
        collapsed = scale.X == 0 || scale.Y == 0 || scale.Z == 0;
        if (collapsed || !Finite(translation) || !Finite(scale) || !float.IsFinite(rotation.X) || !float.IsFinite(rotation.Y)
            || !float.IsFinite(rotation.Z) || !float.IsFinite(rotation.W))
            return null;
        return new ArchiveSrt(translation, rotation, scale);
    }

    /// <summary>
    /// An analytic collider part: its own placement inside the instance, composed with the instance's.
    /// A part whose bounds or scale have no extent on some axis is collapsed.
    /// </summary>
    public static ArchiveSrt? Analytic(Vector3 translation, Vector3 rotation, Vector3 scale, Vector3 minimum, Vector3 maximum,
        ArchiveSrt placement, out bool collapsed)
    {
        var extent = maximum - minimum;
        if (extent.X == 0 || extent.Y == 0 || extent.Z == 0)
        {
            collapsed = true;
            return null;
        }
        return Compose(ArchiveSrt.FromFile(translation, rotation, scale), placement, out collapsed);
    }

    private static bool Finite(Vector3 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
