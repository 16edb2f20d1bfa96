/*
 * Names the focused colour swatch in a palette window. On the first Refine for a new window
 * pointer it sets the window text to the palette name read from the caption. For list and
 * list-item widgets it then labels the swatch from the strongest non-grey additive tint on the
 * swatch's image nodes. If there is no such tint, it uses the last R, G, B triple found in the
 * window's collected text. The only state between calls is lastAddon, which Forget clears so the
 * next opening names the palette again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FFXIVClientStructs.FFXIV.Component.GUI;
using XivAccess.Diagnostics;

namespace XivAccess.Ui.Screens;

// The colour pickers. A swatch is named from the tint on its own image nodes, and failing
// that from the last colour value printed in the panel's caption.
internal sealed class CharaMakeColor : IAddonHandler
{
    // An "R, G, B" triple as printed in the panel's caption.
    private static readonly Regex Triple = new(@"(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})",
        RegexOptions.Compiled);

    private readonly Journalist log;
    /// <summary>
    /// Pointer of the window whose palette name was last handled. It is zero after Forget, so any
    /// non-null window then counts as a new opening.
    /// </summary>
    private nint lastAddon;

    public CharaMakeColor(string addonName, Journalist log)
    {
        // The addon name comes from the caller, so one handler type can stand for whichever
        // palette addon it is constructed with.
        AddonName = addonName;
        this.log = log;
    }

    public string AddonName { get; }

    public bool OwnsTextNode(uint nodeId)
    {
        return true;
    }

    public void Forget()
    {
        lastAddon = 0;
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Addon == null)
        {
            return;
        }

        // Which palette, named once per opening.
        if ((nint)context.Addon != lastAddon)
        {
            // Recorded before the name is read, so a window with no readable name is tried only
            // once per opening.
            lastAddon = (nint)context.Addon;
            string name = PaletteName(context.Addon);
            if (name.Length > 0)
            {
                announcement.WindowText = name;
            }
            else
            {
                announcement.QueueBehindPrevious = true;
            }
        }

        // Any other widget type keeps the palette announcement and gets no colour label.
        if (!Widget.TryResolve(context.Widget, out _, out ComponentType type)
            || type != ComponentType.List && type != ComponentType.ListItemRenderer)
        {
            return;
        }

        // The tint is preferred, and the caption is read only when no image node carries a usable
        // tint.
        if (TrySwatchTint(context.Widget, out int red, out int green, out int blue))
        {
            string name = ColorName.Of(red, green, blue);
            Journal.DebugTo(log, $"    [color] swatch tint {red},{green},{blue} — \"{name}\"");
            announcement.Label = name;
            return;
        }
        Journal.DebugTo(log, "    [color] no tint on the swatch's own nodes — falling back to the printed caption");

        var scratch = new List<(uint NodeId, string Text)>();
        string title = NodeText.CollectContext(context.Addon, scratch, null);
        // With no text, Label is left as it was.
        if (title.Length == 0)
        {
            log.Invoke("    [color] " + AddonName + " printed nothing to read a colour from");
            return;
        }
        var triples = new List<(int R, int G, int B)>();
        foreach (Match match in Triple.Matches(title))
        {
            // The regex accepts up to three digits, so TryChannel drops a triple such as "300, 10,
            // 10" whole rather than clamping it.
            if (TryChannel(match.Groups[1].Value, out int r) && TryChannel(match.Groups[2].Value, out int g)
                && TryChannel(match.Groups[3].Value, out int b))
            {
                triples.Add((r, g, b));
            }
        }
        // At least one triple is needed; the caption may hold an earlier value as well. For
        // example, "12, 34, 56 … 200, 10, 10" names the swatch from 200,10,10.
        if (triples.Count < 1)
        {
            log.Invoke($"    [color] only {triples.Count} colour value(s) in \"{title}\" — no current swatch to name");
            return;
        }

        // The last colour value printed is the current swatch.
        (red, green, blue) = triples[^1];
        string named = ColorName.Of(red, green, blue);
        Journal.DebugTo(log, $"    [color] printed caption says {red},{green},{blue} — \"{named}\"");
        announcement.Label = named;
    }

    // The strongest non-grey additive tint among the swatch's image nodes.
    private unsafe bool TrySwatchTint(AtkResNode* widget, out int red, out int green, out int blue)
    {
        // The outputs are zeroed so that a false return always leaves 0,0,0.
        red = green = blue = 0;
        if (widget == null)
        {
            return false;
        }

        // For a component node whose component has a ULD root, that root is walked instead of the
        // widget's first child.
        AtkResNode* root = widget->ChildNode;
        AtkComponentNode* component = widget->GetAsAtkComponentNode();
        if (component != null && component->Component != null && component->Component->UldManager.RootNode != null)
        {
            root = component->Component->UldManager.RootNode;
        }
        if (root == null)
        {
            return false;
        }
        // best starts at 0 and the comparison is strict, so a zero tint never wins, and on equal
        // sums the first node in ChildrenInOrder order is kept.
        int best = 0;
        bool found = false;
        foreach (nint pointer in NodeText.ChildrenInOrder(root))
        {
            var node = (AtkResNode*)pointer;
            if (node == null || node->GetAsAtkImageNode() == null)
            {
                continue;
            }
            int nodeRed = node->AddRed, nodeGreen = node->AddGreen, nodeBlue = node->AddBlue;
            // Channels outside 0 to 255 are skipped. For example, with image tints 200,10,10 (sum
            // 220), 128,128,128 (grey, skipped) and 0,0,90 (sum 90), the swatch is 200,10,10.
            if (nodeRed >= 0 && nodeGreen >= 0 && nodeBlue >= 0
                && nodeRed <= 255 && nodeGreen <= 255 && nodeBlue <= 255)
            {
                int magnitude = nodeRed + nodeGreen + nodeBlue;
                bool grayscale = nodeRed == nodeGreen && nodeGreen == nodeBlue;
                if (!grayscale && magnitude > best)
                {
                    best = magnitude;
                    red = nodeRed;
                    green = nodeGreen;
                    blue = nodeBlue;
                    found = true;
                }
            }
        }
        return found;
    }

    // The caption's text before its first full stop, provided it holds no digits.
    private static unsafe string PaletteName(AtkUnitBase* addon)
    {
        string printed;
        try
        {
            printed = NodeText.CollectContext(addon, new List<(uint NodeId, string Text)>(), null);
        }
        catch
        {
            return string.Empty;
        }
        if (printed.Length == 0)
        {
            return string.Empty;
        }

        // A full stop at index 0 is ignored and the whole text is used. For example, "Hair. 12,
        // 34, 56" gives "Hair", while a head that contains digits gives empty, so a colour value
        // is never spoken as a name.
        int stop = printed.IndexOf('.');
        string head = (stop > 0 ? printed.Substring(0, stop) : printed).Trim();
        return head.Length > 0 && !head.Any(char.IsDigit) ? head : string.Empty;
    }

    private static bool TryChannel(string text, out int value)
    {
        // Accepts only 0 to 255, matching one colour channel.
        return int.TryParse(text, out value) && value >= 0 && value <= 255;
    }
}
