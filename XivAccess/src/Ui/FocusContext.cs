using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui;

/// <summary>
/// One resolved reading of the player's position — the focused node, its widget, and how the
/// focus got there. Every query at this position reads it rather than re-walking the tree.
/// </summary>
internal readonly unsafe ref struct FocusContext(
    AtkUnitBase* addon,
    string addonName,
    AtkResNode* focusedNode,
    AtkResNode* widget,
    bool focusMoved,
    bool returningToAddon)
{
    public AtkUnitBase* Addon { get; } = addon;

    public string AddonName { get; } = addonName;

    /// <summary>
    /// The node the game focuses.
    /// </summary>
    public AtkResNode* FocusedNode { get; } = focusedNode;

    /// <summary>
    /// The control the player actually moves between — the focused node itself, or the control
    /// it belongs to.
    /// </summary>
    public AtkResNode* Widget { get; } = widget;

    /// <summary>
    /// The focus genuinely moved since the last poll.
    /// </summary>
    public bool FocusMoved { get; } = focusMoved;

    /// <summary>
    /// The focus came back to this addon without moving within it.
    /// </summary>
    public bool ReturningToAddon { get; } = returningToAddon;
}
