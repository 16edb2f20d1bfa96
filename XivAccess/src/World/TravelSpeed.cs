using System.Collections.Generic;
using System.Numerics;

namespace XivAccess.World;

// The speed of the last quarter second of travel, noted on each frame, from which the time a leg still to come takes
// is read. At least two samples are kept, and the oldest is dropped once the window spans more than a quarter second.
// A move of more than TeleportYalms in plan between two frames, or a frame time that is not a finite nonnegative
// number, is a jump rather than a speed, so it starts the window afresh with the speed at nothing.
internal sealed class TravelSpeed
{
    private const double WindowSeconds = 0.25;
    internal const float TeleportYalms = 5;
    private readonly Queue<(Vector3 Position, double At)> samples = new();
    private Vector3 last;
    private double span;
    public float Speed { get; private set; }
    public void Note(Vector3 position, double seconds)
    {
        // Presence of a sample is tested rather than the last position, because zero is a valid position.
        if (samples.Count > 0 && (new Vector2(position.X - last.X, position.Z - last.Z).Length() > TeleportYalms || !double.IsFinite(seconds) || seconds < 0))
        {
            Reset();
        }

        if (samples.Count > 0)
        {
            // The first sample after a reset sits at time 0 whatever seconds says, because no
            // earlier frame exists to measure from.
            span += seconds;
        }

        samples.Enqueue((position, span));
        last = position;
        // Trimming stops at two samples, so a slow frame longer than the window still gives a
        // speed. Example: samples at 0 and 0.3 s, 1.5 yalms apart, give 5 yalms per second.
        while (samples.Count > 2 && span - samples.Peek().At > WindowSeconds)
        {
            samples.Dequeue();
        }

        var (origin, at) = samples.Peek();
        var duration = span - at;
        // With a single sample, or no time elapsed, the speed is 0 rather than a division by zero.
        Speed = duration > 0 ? (float) (new Vector2(position.X - origin.X, position.Z - origin.Z).Length() / duration) : 0;
    }

    public void Reset()
    {
        samples.Clear();
        span = 0;
        Speed = 0;
    }
}
