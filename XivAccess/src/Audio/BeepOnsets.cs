namespace XivAccess.Audio;

/// <summary>Advisory diagnostics for rendered and audible tone onsets.</summary>
internal sealed class BeepOnsets
{
    private long rendered;
    private long audible;

    /// <summary>Tone onsets rendered by the beacon, before zero-volume suppression.</summary>
    public long Rendered => Interlocked.Read(ref rendered);

    /// <summary>Tone onsets rendered while the resolved gain was above zero.</summary>
    public long Audible => Interlocked.Read(ref audible);

    /// <summary>
    /// Audible may briefly trail Rendered for a reader, because the two counters are incremented
    /// separately.
    /// </summary>
    internal void Count(bool heard)
    {
        Interlocked.Increment(ref rendered);
        if (heard) Interlocked.Increment(ref audible);
    }
}
