namespace XivAccess.PluginUi;

/// <summary>
/// One control as its window described it for speech, keyed by window and item id. Two entries are
/// the same control only when every field agrees.
/// </summary>
internal readonly record struct ImGuiItem(
    uint WindowId,
    uint ItemId,
    string Label,
    string? Role,
    string? Value,
    string? Description,
    string? Section,
    string? Position,
    bool SuppressPosition);
