namespace XivAccess;

/// <summary>Which prepared route maps are kept.</summary>
public enum MapRetention
{
    /// <summary>
    /// Only the maps for the zone the player is in are kept.
    /// </summary>
    CurrentZoneOnly,
    KeepVisited,
    PrepareAll,
}
