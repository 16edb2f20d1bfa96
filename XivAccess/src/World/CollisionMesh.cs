using System.Numerics;

namespace XivAccess.World;

/// <summary>A parsed PCB collision mesh: its version, how many nodes it held, and its triangles.</summary>
internal sealed record CollisionMesh(uint Version, int Nodes, CollisionTriangle[] Triangles);

/// <summary>One collision triangle and its material word.</summary>
internal readonly record struct CollisionTriangle(Vector3 A, Vector3 B, Vector3 C, ulong Material);
