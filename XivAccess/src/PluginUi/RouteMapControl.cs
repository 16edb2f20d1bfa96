/*
 * Holds one control's text fields and action as an immutable value, with two derived checks.
 */
namespace XivAccess.PluginUi;

internal readonly record struct RouteMapControl(
    string Id,
    string Label,
    string Role,
    string Value,
    string Description,
    RouteMapAction Action,
    bool Focus = false)
{
    /// <summary>
    /// Exact case-sensitive match, so "Radio Button" is not a radio.
    /// </summary>
    public bool IsRadio
        => Role == "radio button";

    public bool IsStatus
        => Action == RouteMapAction.None;
}
