using System.Threading;

namespace XivAccess.Audio;

/// <summary>
/// Counts the beeps the beacon rendered, and those of them that were
/// audible. Interlocked, so any thread may count or read.
/// </summary>
internal sealed class BeepOnsets
{
    private long rendered;
    private long audible;

    public long Rendered => Interlocked.Read(ref rendered);

    public long Audible => Interlocked.Read(ref audible);

    /// <summary>
    /// Every beep is counted as rendered; only audible ones also raise the audible count, so
    /// audible never exceeds rendered.
    /// </summary>
    internal void Count(bool heard)
    {
        Interlocked.Increment(ref rendered);
        if (heard) Interlocked.Increment(ref audible);
    }
}
