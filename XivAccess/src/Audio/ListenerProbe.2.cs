using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;

namespace XivAccess.Audio;

/// <summary>
/// Logs candidate listener-facing vectors, normalised, together with their dot product against a
/// reference forward, marking those that match it or point the opposite way.
/// </summary>
internal sealed class ListenerProbe
{
    private readonly Journal log;
    private readonly IObjectTable objects;

    public ListenerProbe(Journal log, IObjectTable objects)
    {
        this.log = log;
        this.objects = objects;
    }

    private static Vector3 Normalise(Vector3 v)
    {
        var length = v.Length();
        // Vectors shorter than 1e-6 become zero, so their dot is 0 and they get no tag.
        return length < 1e-6f ? Vector3.Zero : v / length;
    }

    private static float Dot(Vector3 a, Vector3 b) => Vector3.Dot(a, b);

    private void LogCandidate(string name, Vector3 candidate, Vector3 against)
    {
        var n = Normalise(candidate);
        var dot = Dot(n, against);

        // A dot of 0.97 is about 14 degrees, so anything within that angle of forward, or of its
        // reverse, is tagged.
        var tag = dot > 0.97f ? "  <-- MATCHES the geometric forward"
                : dot < -0.97f ? "  <-- matches it NEGATED (this is backwards)"
                : string.Empty;

        log.Line($"[listener]   {name,-22} ({n.X,7:F3}, {n.Y,7:F3}, {n.Z,7:F3})  dot {dot,7:F4}{tag}");
    }
}
