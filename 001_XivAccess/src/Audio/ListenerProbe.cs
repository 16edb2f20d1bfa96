using System.Numerics;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;

namespace XivAccess.Audio;

/// <summary>
///     Logs candidate axes against the geometric forward, so the log shows which axis actually
///     means forward. This is a diagnostic, not a settings switch.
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
        var l = v.Length();
        // A candidate shorter than 1e-6 becomes the zero vector instead of being divided by its
        // tiny length, so its dot is 0 and it is never reported as a match.
        return l < 1e-6f ? Vector3.Zero : v / l;
    }

    private static float Dot(Vector3 a, Vector3 b)
    {
        return Vector3.Dot(a, b);
    }

    private void Along(string name, Vector3 candidate, Vector3 against)
    {
        var n = Normalise(candidate);
        var d = Dot(n, against);
        string kind;
        // With a unit-length forward the dot is the cosine, so ±0.97 accepts axes within about 14
        // degrees of it or of its reverse.
        if (d > 0.97f)
        {
            kind = "  <-- MATCHES the geometric forward";
        }
        else if (d < -0.97f)
        {
            kind = "  <-- matches it NEGATED (this is backwards)";
        }
        else
        {
            kind = string.Empty;
        }

        this.log.Debug($"[listener]   {name,-22} ({n.X,7:F3}, {n.Y,7:F3}, {n.Z,7:F3})  dot {d,7:F4}{kind}");
    }
}
