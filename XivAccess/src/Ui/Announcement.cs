using System.Collections.Generic;

namespace XivAccess.Ui;

/// <summary>
/// Everything known about the current window and control for one speak call.
///
/// Ordering is positional in one place (ComposeItem) rather than in whatever order handlers
/// happen to assemble strings: label, description, role, value, position.
/// </summary>
internal sealed class Announcement
{
    /// <summary>A whole pre-composed announcement for the window.</summary>
    public string? WindowText { get; set; }

    /// <summary>
    /// A screen's multi-line prose block as one string. Never composed into an item's text.
    /// </summary>
    public string? ScreenProse { get; set; }

    public string? Label { get; set; }

    /// <summary>
    /// What the control's type amounts to to a player — "check box", "radio button", "toggle
    /// switch", "link".
    /// </summary>
    public string? Role { get; set; }

    public string? Value { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// "N of M" — translated, and spoken last in the item.
    /// </summary>
    public string? Position { get; set; }

    /// <summary>
    /// Set when this announcement should not be spoken.
    /// </summary>
    public bool Silent { get; set; }

    /// <summary>
    /// Set when the spoken text should queue behind the previous announcement instead of
    /// interrupting it.
    /// </summary>
    public bool QueueBehindPrevious { get; set; }

    /// <summary>
    /// Clears a previous announcement in place. The same instance is reused, so the fields a
    /// handler chooses not to set must read as null on the next announcement rather than
    /// carrying over the last one verbatim. Silentness and queueing reset too.
    /// </summary>
    public void Reset()
    {
        // Silent and QueueBehindPrevious are cleared as well, so a flag set for one announcement
        // does not carry over to the next.
        Silent = false;
        QueueBehindPrevious = false;

        WindowText = null;
        ScreenProse = null;
        Label = null;
        Role = null;
        Value = null;
        Description = null;
        Position = null;
    }

    /// <summary>
    /// The spoken item's own facts, in their positional order — label, description, role, value,
    /// position — each trimmed and joined with commas.
    /// </summary>
    public string ComposeItem()
    {
        // The capacity of 4 is only a hint; the list grows to hold all five parts.
        var parts = new List<string>(4);
        if (!string.IsNullOrWhiteSpace(Label))
        {
            // Whitespace-only fields are skipped, so a field set to " " adds neither text nor an
            // empty comma slot.
            parts.Add(Label.Trim());
        }

        if (!string.IsNullOrWhiteSpace(Description))
        {
            parts.Add(Description.Trim());
        }

        if (!string.IsNullOrWhiteSpace(Role))
        {
            parts.Add(Role.Trim());
        }

        if (!string.IsNullOrWhiteSpace(Value))
        {
            parts.Add(Value.Trim());
        }

        if (!string.IsNullOrWhiteSpace(Position))
        {
            parts.Add(Position.Trim());
        }

        // With nothing set this returns an empty string; HasAnything is the check for whether
        // there is anything to speak.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// WindowText and ScreenProse count here though ComposeItem never joins them, so this can be
    /// true while ComposeItem returns an empty string.
    /// </summary>
    public bool HasAnything =>
        !string.IsNullOrWhiteSpace(Label)
        || !string.IsNullOrWhiteSpace(Role)
        || !string.IsNullOrWhiteSpace(Value)
        || !string.IsNullOrWhiteSpace(Description)
        || !string.IsNullOrWhiteSpace(WindowText)
        || !string.IsNullOrWhiteSpace(ScreenProse)
        || !string.IsNullOrWhiteSpace(Position);
}
