/*
 * Fills in the announcement for a focused slider in the CMFSlider window. The name node becomes
 * the label, and the value joins three parts: the number against the maximum, the end label the
 * value has reached, and the readout text. When both end labels read, they also form the
 * description. Any list position is cleared, and a missing name is logged once per key rather than
 * on every move.
 */
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// A character-creation slider, which is how the client asks for a number.
///
/// Its name is node 3 and its readout node 8. The two end labels sit at nodes 6 and 7 and
/// are said only when the value is at the end they name.
/// </summary>
internal sealed partial class CharaMakeSlider : IAddonHandler
{
    private const uint NameNodeId = 3;
    private const uint ReadoutNodeId = 8;
    private const uint LowEndNodeId = 6;
    private const uint HighEndNodeId = 7;

    private readonly Journalist log;
    private readonly HashSet<string> reported = new(StringComparer.Ordinal);

    public CharaMakeSlider(Journalist log) => this.log = log;

    public string AddonName => "CMFSlider";

    /// <summary>The text nodes this handler reads itself.</summary>
    public bool OwnsTextNode(uint nodeId) => nodeId == NameNodeId
        || nodeId is LowEndNodeId or ReadoutNodeId or HighEndNodeId;

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (!Widget.TryResolve(context.Widget, out var component, out var kind) || kind != ComponentType.Slider)
        {
            return;
        }

        var addon = context.Addon;
        if ((nint)addon == 0)
        {
            return;
        }

        var name = TextOf(addon, NameNodeId);
        if (name.Length == 0)
        {
            this.Once("name", $"    [slider] node {NameNodeId} of this window holds no name — the layout has moved");
            return;
        }

        announcement.Label = name;

        var slider = (AtkComponentSlider*)component;
        var parts = new List<string>(3);
        var low = TextOf(addon, LowEndNodeId);
        var high = TextOf(addon, HighEndNodeId);
        // A value count is added only when the range has width. For example, min 0, max 100 and
        // value 50 give "50 of 100".
        if (slider->MaxValue > slider->MinValue)
        {
            parts.Add($"{slider->Value} of {slider->MaxValue}");
        }

        // At most one end label is added, and the low end is checked first. So if min equals max,
        // the low label wins when it has text.
        if (slider->Value <= slider->MinValue && low.Length > 0)
        {
            parts.Add(low);
        }
        else if (slider->Value >= slider->MaxValue && high.Length > 0)
        {
            parts.Add(high);
        }

        var readout = TextOf(addon, ReadoutNodeId);
        if (readout.Length > 0)
        {
            parts.Add(readout);
        }

        announcement.Value = string.Join(", ", parts);
        // Both labels are needed, so a slider with one unreadable end has no description.
        announcement.Description = low.Length > 0 && high.Length > 0 ? $"{low} to {high}" : null;

        // Any position set earlier is dropped.
        announcement.Position = null;
    }

    /// <summary>
    /// Writes the line only the first time its key is seen. Nothing in this class clears the set,
    /// so each key logs at most once per handler.
    /// </summary>
    private void Once(string key, string line)
    {
        if (this.reported.Add(key))
        {
            this.log(line);
        }
    }

    void IAddonHandler.Refine(in FocusContext context, Announcement announcement) => this.Refine(in context, announcement);
}
