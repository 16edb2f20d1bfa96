using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// The installed designer tints each Color_* swatch's own nodes; the palette
    /// caption in CharaMake repeats the same colour. Prefer measured tint, then
    /// preserve the literal caption as the compatibility fallback.
    /// </summary>
    internal sealed class CharaMakeColor : IAddonHandler
    {
        /// <summary>
        /// Matches "r, g, b" with one to three digits each; range checks come later in TryChannel.
        /// </summary>
        private static readonly Regex Triple = new(@"(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})", RegexOptions.Compiled);
        private readonly Journalist log;
        /// <summary>
        /// Addon pointer that last received the palette name; zero means none yet.
        /// </summary>
        private nint lastAddon;

        public CharaMakeColor(string addonName, Journalist log)
        {
            AddonName = addonName;
            this.log = log;
        }

        public string AddonName { get; }

        public bool OwnsTextNode(uint nodeId) => true;

        public void Forget() => lastAddon = 0;

        public unsafe void Refine(in FocusContext context, Announcement announcement)
        {
            if (context.Addon == null) return;

            // The palette name is announced once per addon instance, not once per swatch.
            if ((nint)context.Addon != lastAddon)
            {
                lastAddon = (nint)context.Addon;
                var name = PaletteName(context.Addon);
                if (name.Length > 0)
                    announcement.WindowText = name;
                else
                    // A live palette change can clear/rebuild the category name
                    // after this call. Let WindowText deliver once its replacement
                    // has settled rather than once per repeated focused swatch.
                    announcement.QueueBehindPrevious = true;
            }

            // Only list and list-item swatches are named; other widgets keep just the palette
            // name.
            if (!Widget.TryResolve(context.Widget, out var component, out var type) ||
                (type != ComponentType.List && type != ComponentType.ListItemRenderer))
                return;

            if (TrySwatchTint(context.Widget, out var red, out var green, out var blue))
            {
                var named = ColorName.Of(red, green, blue);
                log.Invoke($"    [color] swatch tint {red},{green},{blue} — \"{named}\"");
                announcement.Label = named;
                return;
            }

            log.Invoke("    [color] no tint on the swatch's own nodes — falling back to the printed caption");
            // The addon prints "<category>.\n<r>, <g>, <b>" when the focused swatch
            // changes. Read when-focused, never as a live caption: the same string
            // may appear elsewhere, and TextEcho would treat it as an update.
            var bindings = new List<(uint NodeId, string Key)>();
            var printed = NodeText.CollectContext(context.Addon, bindings);
            if (printed.Length == 0)
            {
                log.Invoke("    [color] " + AddonName + " printed nothing to read a colour from");
                return;
            }

            var triples = new List<(int, int, int)>();
            foreach (Match match in Triple.Matches(printed))
            {
                if (TryChannel(match.Groups[1].Value, out var r) && TryChannel(match.Groups[2].Value, out var g) &&
                    TryChannel(match.Groups[3].Value, out var b))
                    triples.Add((r, g, b));
            }

            // The caption may hold an earlier value as well; no triple at all is taken as no
            // current swatch.
            if (triples.Count < 1)
            {
                log.Invoke($"    [color] only {triples.Count} colour value(s) in \"{printed}\" — no current swatch to name");
                return;
            }

            // The last triple is taken as the current swatch.
            var (printedRed, printedGreen, printedBlue) = triples[^1];
            var label = ColorName.Of(printedRed, printedGreen, printedBlue);
            log.Invoke($"    [color] printed caption says {printedRed},{printedGreen},{printedBlue} — \"{label}\"");
            announcement.Label = label;
        }

        /// <summary>The swatch's own tint, roots first because the bloom node sits
        /// in front of — and visibly escapes the edges of — the disk image.</summary>
        private unsafe bool TrySwatchTint(AtkResNode* widget, out int red, out int green, out int blue)
        {
            red = green = blue = 0;
            if (widget == null) return false;

            var root = widget->ChildNode;
            var component = widget->GetAsAtkComponentNode();
            if (component != null && component->Component != null && component->Component->UldManager.RootNode != null)
                root = component->Component->UldManager.RootNode;
            if (root == null) return false;

            var brightest = 0;
            var found = false;
            foreach (var raw in NodeText.ChildrenInOrder(root))
            {
                var child = (AtkResNode*)raw;
                if (child == null || child->GetAsAtkImageNode() == null) continue;
                // Only the additive tint is read; the multiply colour is ignored.
                var r = child->AddRed;
                var gr = child->AddGreen;
                var b = child->AddBlue;
                // Real offsets fit a signed byte. The documented sentinel
                // (0x80808080) would otherwise read as full intensity.
                if (r < 0 || gr < 0 || b < 0 || r > 255 || gr > 255 || b > 255) continue;
                var sum = r + gr + b;
                // Equal channels are grey or untinted, including 0,0,0, so they never name a
                // colour.
                if (r == gr && gr == b) continue;
                // When the bloom and disk share a parent, keep the brighter tint.
                if (sum <= brightest) continue;
                brightest = sum;
                red = r; green = gr; blue = b;
                found = true;
            }
            return found;
        }

        private static unsafe string PaletteName(AtkUnitBase* addon)
        {
            string all;
            try { all = NodeText.CollectContext(addon, new List<(uint, string)>()); }
            catch { return string.Empty; }
            if (all.Length == 0) return string.Empty;
            // The name is the text before the first period. For "Hair. 12, 34, 56" it is "Hair"; a
            // head with any digit is refused.
            var period = all.IndexOf('.');
            var head = (period > 0 ? all[..period] : all).Trim();
            return head.Length == 0 || head.Any(char.IsDigit) ? string.Empty : head;
        }

        private static bool TryChannel(string text, out int value)
        {
            // Three digits can reach 999, so values above 255 are rejected here.
            if (int.TryParse(text, out value)) return value >= 0 && value <= 255;
            return false;
        }
    }
}
