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

    /// <summary>Where the character stood at the last snapshot; null before the first.</summary>
    private Vector3? lastPosition;

    public ListenerProbe(Journal log, IObjectTable objects)
    {
        this.log = log;
        this.objects = objects;
    }

    /// <summary>
    ///     Takes the character's position. From the second call on, the way the character walked
    ///     since the previous one is the geometric forward, and each reading of the character's
    ///     rotation as an axis is logged against it. Returns what to tell the user.
    /// </summary>
    public string Snapshot()
    {
        if (this.objects.LocalPlayer is not { } player)
        {
            return "there is no character in the world to measure the listener around";
        }

        var position = player.Position;
        var previous = this.lastPosition;
        var walked = previous is { } from ? new Vector3(position.X - from.X, 0, position.Z - from.Z) : Vector3.Zero;
        // Under half a yalm of walking gives no usable direction, so the position is only noted.
        if (walked.Length() < 0.5f)
        {
            this.lastPosition = position;
            return "listener probe: position noted; walk straight forward a few yalms and run /xiva listener again";
        }

        this.lastPosition = position;
        var forward = Normalise(walked);
        var r = player.Rotation;
        this.log.Debug($"[listener] walked ({walked.X:F2}, {walked.Z:F2}) from ({previous!.Value.X:F2}, {previous.Value.Z:F2}); rotation {r:F3} rad");
        (string Name, Vector3 Axis)[] candidates =
        [
            ("(sin r, 0, cos r)", new Vector3(MathF.Sin(r), 0, MathF.Cos(r))),
            ("(cos r, 0, sin r)", new Vector3(MathF.Cos(r), 0, MathF.Sin(r))),
            ("(cos r, 0, -sin r)", new Vector3(MathF.Cos(r), 0, -MathF.Sin(r))),
            ("(sin r, 0, -cos r)", new Vector3(MathF.Sin(r), 0, -MathF.Cos(r))),
        ];
        var best = candidates[0];
        foreach (var candidate in candidates)
        {
            this.LogCandidate(candidate.Name, candidate.Axis, forward);
            if (MathF.Abs(Dot(Normalise(candidate.Axis), forward)) > MathF.Abs(Dot(Normalise(best.Axis), forward)))
            {
                best = candidate;
            }
        }

        var dot = Dot(Normalise(best.Axis), forward);
        return $"listener probe: the closest axis to the way you walked is {(dot < 0 ? "minus " : string.Empty)}{best.Name}, dot {dot:F3}; the journal has every axis";
    }

    private static Vector3 Normalise(Vector3 v)
    {
        var length = v.Length();
        // A candidate shorter than 1e-6 becomes the zero vector instead of being divided by its
        // tiny length, so its dot is 0 and it is never reported as a match.
        return length < 1e-6f ? Vector3.Zero : v / length;
    }

    private static float Dot(Vector3 a, Vector3 b)
    {
        return Vector3.Dot(a, b);
    }

    private void LogCandidate(string name, Vector3 candidate, Vector3 against)
    {
        var n = Normalise(candidate);
        var dot = Dot(n, against);
        string tag;
        // With a unit-length forward the dot is the cosine, so ±0.97 accepts axes within about 14
        // degrees of it or of its reverse.
        if (dot > 0.97f)
        {
            tag = "  <-- MATCHES the geometric forward";
        }
        else if (dot < -0.97f)
        {
            tag = "  <-- matches it NEGATED (this is backwards)";
        }
        else
        {
            tag = string.Empty;
        }

        this.log.Debug($"[listener]   {name,-22} ({n.X,7:F3}, {n.Y,7:F3}, {n.Z,7:F3})  dot {dot,7:F4}{tag}");
    }
}
