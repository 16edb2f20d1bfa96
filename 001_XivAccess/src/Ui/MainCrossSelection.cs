using Dalamud.Bindings.ImGui;
using XivAccess.World;

namespace XivAccess.Ui;

/// <summary>
/// Every member reads through the client build check, so the layout constants below are only
/// meaningful while ClientBuildPin accepts the build.
/// </summary>
internal static unsafe class MainCrossSelection
{
    private const int GroupCount = 7;

    private const int RowSize = 232;

    private const int RowComponentSize = 24;

    private const int MaxRows = 128;

    /// <summary>Every exit that is not success routes through here, so a refusal can never go unnamed.</summary>
    private static bool Refuse(string reason, out string refusal)
    {
        // Always false, so a caller can refuse and return in one statement.
        refusal = reason;
        return false;
    }

    /// <summary>The refusal reason for the client build when it cannot be trusted, or null when it can be — for the
    /// callers gating through this class's reads.</summary>
    public static string? BuildRefusal()
    {
        return ClientBuildPin.Refusal;
    }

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
