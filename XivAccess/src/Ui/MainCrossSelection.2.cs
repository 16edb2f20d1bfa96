using System.Diagnostics;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.System.Framework;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;

namespace XivAccess.Ui;

/// <summary>
/// Reads which item of the main command cross is selected.
/// </summary>
internal static class MainCrossSelection
{
    /// <summary>The client version this file's layout was traced against, compared against the running client.</summary>
    private const string ClientVersion = "2026.09.15.0000.0000";

    /// <summary>Number of groups in the column.</summary>
    private const int GroupCount = 7;

    /// <summary>Bytes each row occupies.</summary>
    private const int RowSize = 232;

    /// <summary>Bytes each row component occupies.</summary>
    private const int RowComponentSize = 24;

    /// <summary>The largest row count this probe traverses.</summary>
    private const int MaxRows = 128;

    /// <summary>
    /// Compares the running client against the client this file was traced against, returning the reason to refuse
    /// and an empty string only when they agree.
    /// </summary>
    public static string BuildRefusal()
    {
        try
        {
            // Any failure reading the module path or the version file lands in the catch, so the
            // caller always receives a reason rather than an exception.
            string? executable = Process.GetCurrentProcess().MainModule?.FileName;
            string? directory = executable is null ? null : Path.GetDirectoryName(executable);

            if (directory is null)
            {
                return "the running executable path is unavailable";
            }

            // Trimmed so a trailing newline in the file does not break the exact ordinal
            // comparison below.
            string running = File.ReadAllText(Path.Combine(directory, "ffxivgame.ver")).Trim();

            // Only an exact match returns empty; any other version, newer or older, is refused.
            return running == ClientVersion
                ? string.Empty
                : $"client version {running} does not match traced version {ClientVersion}";
        }
        catch (Exception error)
        {
            // Only the exception type is reported, keeping the refusal short.
            return $"the client version could not be verified ({error.GetType().Name})";
        }
    }

    /// <summary>
    /// Sets the refusal and returns false in one step, so a failing check can be written as a
    /// single return.
    /// </summary>
    private static bool Refuse(string reason, out string refusal)
    {
        refusal = reason;
        return false;
    }

    /// <summary>One reading of the selected command.</summary>
    internal readonly record struct Snapshot(
        int Group,
        int Row,
        int Count,
        string Title,
        string Section,
        string Label,
        string Description,
        string Hint);
}
