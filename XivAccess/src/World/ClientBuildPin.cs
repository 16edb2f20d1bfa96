using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace XivAccess.World;

/// <summary>
/// The one place XivAccess asks whether the running game is the build every fact it drives was verified against.
/// It pairs the surfaces a build change would move with the build they were traced on, and stops before any of
/// them is read.
/// </summary>
internal static class ClientBuildPin
{
    /// <summary>
    /// The game build every memory-backed fact in XivAccess was traced against.
    /// </summary>
    public const string AuditedVersion = "2026.10.16.0000.0000";

    /// <summary>What switches off while the build is not the audited one.</summary>
    public const string GatedFeatures = "collision queries (route guidance, the wall sonar, object line of sight), "
        + "the grounded-movement reads, the warp gate, the quest and session watcher, layer selection, interaction "
        + "ranges (quest-object arrival), the controller Main Menu";

    /// <summary>Empty when the game is on the audited build; otherwise the reason it is not, or why it is unknown.</summary>
    /// <remarks>
    /// Read once and kept: the answer does not change during a session, and a reload of the plugin reads it again.
    /// </remarks>
    public static string Refusal => RefusalText.Value;
    /// <summary>
    /// Any refusal text, whatever its reason, means no match; only the empty string passes.
    /// </summary>
    public static bool Matches => Refusal.Length == 0;

    /// <summary>
    /// ExecutionAndPublication runs Check at most once even when several threads ask first, so
    /// every caller sees the same answer.
    /// </summary>
    private static readonly Lazy<string> RefusalText = new Lazy<string>(Check, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Never throws: an executable that cannot be located, or a version file that cannot be read, becomes a refusal
    /// with its reason rather than an exception.
    /// </summary>
    private static string Check()
    {
        try
        {
            // MainModule can be null, and so can the directory of a root path; both end in the
            // refusal below rather than a guess.
            var executable = Process.GetCurrentProcess().MainModule?.FileName;
            var gameDirectory = executable == null ? null : Path.GetDirectoryName(executable);
            if (gameDirectory == null)
            {
                return "the running executable could not be identified, so the client build is unknown";
            }

            // Trim drops a trailing newline or spaces so the ordinal comparison sees only the
            // build text.
            var built = File.ReadAllText(Path.Combine(gameDirectory!, "ffxivgame.ver")).Trim();
            if (built.Length == 0)
            {
                return "the client version file is empty, so the build is unknown";
            }

            // Ordinal, not culture-aware: any difference in the build string, even one character,
            // refuses.
            return string.Equals(built, AuditedVersion, StringComparison.Ordinal)
                ? string.Empty
                : $"the client is build {built}, but the traced facts were established against {AuditedVersion}";
        }
        catch (Exception e)
        {
            // Only the exception type goes into the text, which keeps the refusal to one short
            // line.
            return $"the client version could not be read ({e.GetType().Name}), so the build is unknown";
        }
    }
}
