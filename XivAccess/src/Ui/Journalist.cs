using XivAccess.Diagnostics;

namespace XivAccess.Ui;

/// <summary>
/// The journal-bound line writer the UI code is handed (<c>new Journalist(log.Line)</c>): every call
/// writes one line to the journal.
/// </summary>
internal delegate void Journalist(string line);

internal static class JournalistLines
{
    /// <summary>A verbose line through a <see cref="Journalist"/>, written only in developer mode.</summary>
    public static void DebugTo(this Journalist log, string text) => Journal.DebugTo(log, text);
}
