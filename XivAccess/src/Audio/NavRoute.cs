namespace XivAccess.Audio;

/// Thread-safe route for an already-running navigation source. Enter claims
/// the route for exactly one mix callback: a caller that loses the claim, or
/// observes a route change mid-acquisition, gets false, so no sample is mixed
/// twice or through the wrong path. Exit releases the claim only.
internal sealed class NavRoute
{
    private int native;
    public bool Native => Volatile.Read(in native) != 0;

    internal void Set(bool toNative) => Volatile.Write(ref native, toNative ? 1 : 0);

    /// Claims the route for the given path. A false return -- a race lost or
    /// a route mismatch observed -- means the claim was not taken.
    internal bool TryEnter(ref int token, bool nativePath)
    {
        // Token 0 means free and 1 means held. Only one caller's compare-exchange can win.
        if (Interlocked.CompareExchange(ref token, 1, 0) != 0) return false;
        if (Native == nativePath) return true;
        // The claim was taken for the wrong path, so it is released for a caller on the matching
        // path.
        Volatile.Write(ref token, 0);
        return false;
    }

    internal static void Exit(ref int token) => Volatile.Write(ref token, 0);
}
