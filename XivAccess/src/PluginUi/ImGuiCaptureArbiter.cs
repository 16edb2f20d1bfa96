using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XivAccess.PluginUi;

// Decides which captured control a captured string belongs to, and under what
// certainty. If the decision cannot be defended, it is not made at all.
//
// Inputs, strongest first:
//   - an export that WRITES the control's label. It is trusted only when every
//     export for the control wrote the same label, and only when the drawn text
//     confirms it.
//   - control-lifetime text capture: the string was written during the
//     control's own turn.
//   - eligibility: a string attaches only when it was written during the
//     control's turn, sits inside the control's own rect, is unclipped, is
//     not also inside a DIFFERENT captured control, and is unique.
//
// An unlabelled control already says as much to a screen reader as a wrongly
// labelled one, so a correct absence is never worse than a wrong answer.
internal static class ImGuiCaptureArbiter
{
    /// <summary>
    /// Resolves every captured item. A verdict is produced even when nothing can
    /// be attached, so that the reason for the missing label can be inspected.
    /// </summary>
    public static List<CaptureVerdict> Resolve(
        IReadOnlyList<CapturedItem> items,
        IReadOnlyList<CapturedText> texts,
        IReadOnlyList<CapturedExportLabel> exportLabels,
        Func<CapturedItem, bool>? select = null)
    {
        var verdicts = new List<CaptureVerdict>();

        var exportByItem = new Dictionary<(uint Window, uint Item), (ExportEvidence State, string Label)>();
        foreach (var export in exportLabels)
        {
            // Export labels are cut at `##` before they are compared, so "Save##a" and "Save##b"
            // count as the same label. They also match the drawn "Save".
            var label = VisibleLabel(export.Label);
            var key = (export.WindowId, export.ItemId);
            if (!exportByItem.TryGetValue(key, out var prior))
            {
                exportByItem[key] = (ExportEvidence.Claimed, label);
                continue;
            }

            // The decision depends on WHICH label an export wrote, not on how many
            // times.
            if (prior.State != ExportEvidence.Conflicted &&
                !string.Equals(prior.Label, label, StringComparison.Ordinal))
            {
                // Once conflicted, the entry stays conflicted, because a conflicted entry is never
                // compared again. The label is cleared so no later step can use it.
                exportByItem[key] = (ExportEvidence.Conflicted, string.Empty);
            }
        }

        foreach (var item in items)
        {
            // Items with id 0 or an unusable rect get no verdict at all, not even a silent one.
            if (item.ItemId == 0 || !item.Total.IsUsable)
                continue;
            // `select` names the fraction of items a caller needs verdicts for, so
            // every other item skips its own resolution here while the eligibility
            // checks still see the whole slice.
            if (select is not null && !select(item))
                continue;

            var candidates = EligibleStrings(item, items, texts, out var dropReason);
            // When no export exists, the out value is the default tuple, whose label is null. The
            // empty-label check in Decide then skips the export branch.
            exportByItem.TryGetValue((item.WindowId, item.ItemId), out var evidence);
            verdicts.Add(Decide(item, candidates, evidence, dropReason));
        }

        return verdicts;
    }

    private static List<string> EligibleStrings(
        CapturedItem item,
        IReadOnlyList<CapturedItem> items,
        IReadOnlyList<CapturedText> texts,
        out string dropReason)
    {
        var result = new List<string>();
        var ambiguous = 0;
        var clipped = 0;
        var foreign = 0;
        string? foreignExample = null;
        foreach (var text in texts)
        {
            if (text.WindowId != item.WindowId || text.DrawList != item.DrawList)
                continue;

            if (text.OwnerSerial != item.Serial)
            {
                // Text written outside this control's turn belongs to another
                // control; only word-bearing text inside this control's rect is
                // counted, to explain an empty result.
                if (item.Total.Contains(text.Layout) && ImGuiCaptureArbiter.IsWordBearing(text.Text))
                {
                    foreign++;
                    foreignExample ??= text.Text;
                }
                continue;
            }

            if (String.IsNullOrEmpty(text.Text))
                continue;
            if (!text.Layout.IsUsable || !text.Clip.IsUsable)
                continue;
            // A string only partly inside its clip rect shows a fragment, which is
            // not a name.
            if (!text.Clip.Contains(text.Layout))
            {
                // Clipping is tested before containment in this control's rect. A clipped string
                // outside the control therefore still raises the clipped count and can supply the
                // clipped reason.
                clipped++;
                continue;
            }
            if (!item.Total.Contains(text.Layout))
                continue;

            // Two claims to the same area decide nothing, so neither is ever taken.
            if (ContestedByAnotherItem(item, items, text.Layout))
            {
                ambiguous++;
                continue;
            }

            // The same string drawn twice in one turn counts once, so repeats do not make a
            // control ambiguous.
            if (!result.Contains(text.Text, StringComparer.Ordinal))
                result.Add(text.Text);
        }

        // Attribution is by area: each text belongs to the control whose area it
        // lies within. A control's own captured turn can therefore hold nothing
        // while its area holds words that belong to other controls.
        if (result.Count == 0 && foreign > 0)
        {
            dropReason = $"nothing was drawn during this control's own turn, but {foreign} " +
                $"word(s) sit inside it that belong to other controls — first is \"{Shorten(foreignExample)}\"";
            return result;
        }

        // Ambiguity is reported ahead of clipping when both occurred.
        dropReason = ambiguous > 0
            ? $"{ambiguous} string(s) here are also inside another control, so they belong to neither"
            : clipped > 0
                ? $"{clipped} string(s) here were partly clipped, and a visible fragment is not a name"
                : "nothing eligible was drawn inside this control";
        return result;
    }

    /// <summary>
    /// Whether another captured control's area contains the same layout rectangle.
    /// Such text cannot be attributed to either of them.
    /// </summary>
    private static bool ContestedByAnotherItem(
        CapturedItem owner,
        IReadOnlyList<CapturedItem> items,
        CaptureRect layout)
    {
        foreach (var other in items)
        {
            // Any item sharing the owner's id is treated as the owner itself, even if its serial
            // differs.
            if (other.ItemId == 0 || other.ItemId == owner.ItemId)
                continue;
            if (other.WindowId != owner.WindowId || other.DrawList != owner.DrawList)
                continue;
            if (!other.Total.IsUsable)
                continue;
            // Only full containment contests a string. A rect that merely overlaps the text does
            // not.
            if (other.Total.Contains(layout))
                return true;
        }
        return false;
    }

    private static CaptureVerdict Decide(
        CapturedItem item,
        List<string> candidates,
        (ExportEvidence State, string Label) evidence,
        string dropReason)
    {
        CaptureVerdict Silent(string why) => new(item.WindowId, item.ItemId, null, why);

        if (evidence.State == ExportEvidence.Conflicted)
            return Silent("two exports claim different labels for this control, so neither is trusted");

        // An export whose visible label is empty, such as "##id", is not treated as a claim. The
        // control falls through to drawn-text resolution.
        if (evidence.State == ExportEvidence.Claimed && !String.IsNullOrEmpty(evidence.Label))
        {
            // An export knows the label without anyone having to draw it, but the
            // drawn text is still required as confirmation.
            foreach (var candidate in candidates)
            {
                // The export is matched against every candidate, including symbol-only ones, with
                // an exact ordinal comparison.
                if (String.Equals(candidate, evidence.Label, StringComparison.Ordinal))
                    return new CaptureVerdict(item.WindowId, item.ItemId, candidate, "export label matches drawn text");
            }
            return Silent(candidates.Count == 0
                ? $"an export supplied a label but {dropReason}"
                : "the export label and the drawn text disagree, so neither is trusted");
        }

        // Symbol-only strings are ignored when word-bearing text is present. For example, ["▶",
        // "Save"] resolves to "Save".
        var words = candidates.FindAll(IsWordBearing);
        if (words.Count == 1)
            return new CaptureVerdict(item.WindowId, item.ItemId, words[0], "one word-bearing string, uncontested");

        if (words.Count > 1)
            return Silent($"{words.Count} different word-bearing strings claim this control");

        return Silent(candidates.Count == 0
            ? dropReason
            : "the only text here is symbols, which is not a name");
    }

    /// <summary>
    /// ImGui reads `##` as "everything after this is a unique identifier, not
    /// part of the label", so the label is cut there.
    /// </summary>
    internal static string VisibleLabel(string label)
    {
        var cut = label.IndexOf("##", StringComparison.Ordinal);
        // Trailing spaces before the `##` are dropped. For example, "Save ##x" becomes "Save".
        return cut < 0 ? label : label[..cut].TrimEnd();
    }

    private static string Shorten(string? text)
    {
        if (text is null)
            return string.Empty;
        // A 50-character string becomes its first 40 characters plus "...", 43 in all.
        return text.Length > 40 ? text[..40] + "..." : text;
    }

    /// <summary>
    /// Whether a string is worth speaking on its own. A string of pure symbols
    /// (icon glyphs, separators) is not a usable name even when uniquely placed.
    /// </summary>
    internal static bool IsWordBearing(string text)
    {
        // An empty string has no characters to test, so it is never word-bearing.
        foreach (var c in text)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            if (category is
                UnicodeCategory.UppercaseLetter or
                UnicodeCategory.LowercaseLetter or
                UnicodeCategory.TitlecaseLetter or
                UnicodeCategory.ModifierLetter or
                UnicodeCategory.OtherLetter or
                UnicodeCategory.DecimalDigitNumber or
                UnicodeCategory.LetterNumber or
                UnicodeCategory.OtherNumber)
            {
                return true;
            }
        }
        return false;
    }
}
