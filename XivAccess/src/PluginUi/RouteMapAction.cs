namespace XivAccess.PluginUi;

/// <summary>An action the route map settings can take.</summary>
internal enum RouteMapAction
{
    None,
    SelectCurrentZone,
    SelectKeepVisited,
    SelectPrepareAll,
    /// <summary>
    /// Confirming a change that deletes stored maps, as distinct from confirming a direct delete.
    /// </summary>
    ConfirmDelete,
    KeepStored,
    Start,
    Pause,
    Resume,
    DeleteStored,
    ConfirmDeleteStored,
    CancelDeleteStored,
}
