using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

/// <summary>
/// The window every appearance slider is hosted in.
///
/// The slider's name, the meaning of its two ends and its readout are printed by
/// the window's own text nodes, so they are read from this window and never from
/// the component. The value is the one the client reports for the slider.
/// </summary>
internal sealed partial class CharaMakeSlider : IAddonHandler
{
    private const uint NameNodeId = 3;
    private const uint ReadoutNodeId = 8;
    private const uint LowEndNodeId = 6;
    private const uint HighEndNodeId = 7;

    private readonly Journalist log;
    private readonly HashSet<string> reported = new(StringComparer.Ordinal);

    internal CharaMakeSlider(Journalist log)
    {
        this.log = log;
    }

    public string AddonName => "CMFSlider";

    /// <summary>
    /// The text nodes this window prints the slider's name, ends and readout in.
    /// </summary>
    public bool OwnsTextNode(uint nodeId) =>
        nodeId is NameNodeId or LowEndNodeId or HighEndNodeId or ReadoutNodeId;

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (!Widget.TryResolve(context.Widget, out AtkComponentBase* component, out ComponentType type) ||
            type is not ComponentType.Slider)
        {
            return;
        }

        AtkUnitBase* addon = context.Addon;

        if (addon == null)
        {
            return;
        }

        string label = TextOf(addon, NameNodeId);

        if (label.Length == 0)
        {
            // Keyed, so this line is logged once per instance; nothing here clears the key.
            this.Once("name", $"    [slider] node {NameNodeId} of this window holds no name — the layout has moved");

            return;
        }

        announcement.Label = label;

        AtkComponentSlider* slider = (AtkComponentSlider*)component;
        List<string> value = new(3);

        string low = TextOf(addon, LowEndNodeId);
        string high = TextOf(addon, HighEndNodeId);

        // "Value of max" only when the range is not empty, for example "3 of 10".
        if (slider->MaxValue > slider->MinValue)
        {
            value.Add($"{slider->Value} of {slider->MaxValue}");
        }

        // The low end's name is added at or below the minimum, the high end's at or above the
        // maximum, never both.
        if (slider->Value <= slider->MinValue && low.Length > 0)
        {
            value.Add(low);
        }
        else if (slider->Value >= slider->MaxValue && high.Length > 0)
        {
            value.Add(high);
        }

        string readout = TextOf(addon, ReadoutNodeId);

        if (readout.Length > 0)
        {
            value.Add(readout);
        }

        // For example "0 of 10", then the low end's text, then the readout, joined with commas.
        announcement.Value = string.Join(", ", value);

        // What the two ends mean, when both are printed.
        announcement.Description = low.Length > 0 && high.Length > 0
            ? $"{low} to {high}"
            : null;
        // A slider is never given a list position.
        announcement.Position = null;
    }

    // Each of these is said once, so a screen that grows a node this does not yet
    // place correctly is heard about rather than heard past.
    private void Once(string key, string line)
    {
        if (this.reported.Add(key))
        {
            this.log.Invoke(line);
        }
    }

    /// <summary>
    /// The text this window prints in one of its text nodes, while it is shown; empty otherwise.
    /// </summary>
    private static unsafe string TextOf(AtkUnitBase* addon, uint nodeId)
    {
        AtkResNode* node = addon->GetNodeById(nodeId);

        if (node == null || node->Type != NodeType.Text || !NodeText.IsVisibleWithAncestors(node))
        {
            return string.Empty;
        }

        return NodeText.Read((AtkTextNode*)node);
    }
}
