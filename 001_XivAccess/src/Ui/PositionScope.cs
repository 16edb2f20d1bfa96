namespace XivAccess.Ui;

/// <summary>Which routes the position lookup may take.</summary>
public enum PositionScope
{
    /// <summary>Every route, down to counting all named controls across the window.</summary>
    List,

    /// <summary>Every route except the whole-window count of named controls.</summary>
    Subtree,

    /// <summary>The setting's name for <see cref="List"/>: positions count the whole window.</summary>
    Window = List,

    /// <summary>The setting's name for <see cref="Subtree"/>: positions count the control's group.</summary>
    Group = Subtree,
}
