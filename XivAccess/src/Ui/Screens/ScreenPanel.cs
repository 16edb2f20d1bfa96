namespace XivAccess.Ui.Screens;

using XivAccess.Diagnostics;

/// <summary>
/// A window's panel of text, tracked so only what is new is spoken: all of it when the window
/// arrives, and after that only what changed while the window stayed open.
/// </summary>
internal sealed unsafe class ScreenPanel(string what, Journalist log) {
    readonly string what = what;
    readonly Journalist log = log;
    nint lastOwner;
    string lastText = string.Empty;

    /// <summary>True when the panel's own text changes while its window is open.</summary>
    public bool Changed(nint owner, string text)
        => owner == this.lastOwner && text.Length > 0 && !string.Equals(text, this.lastText, StringComparison.Ordinal);

    /// <summary>
    /// The text to announce for <paramref name="text"/> now, or null when there is nothing new to
    /// say. <paramref name="heading"/> goes before it when the window has only just arrived.
    /// </summary>
    public string? Fresh(nint owner, string text, string heading = "") {
        // After Forget the owner is 0, so the first window seen always counts as arrived.
        var arrived = owner != this.lastOwner;
        if (text.Length == 0) {
            // The owner is kept. Text that appears later in the same window is then compared
            // against nothing already spoken, and all of it is said.
            this.lastText = string.Empty;
            return null;
        }
        if (!arrived && string.Equals(text, this.lastText, StringComparison.Ordinal)) return null;
        // Within the same window, the opening sentences already spoken are dropped from what follows.
        var fresh = arrived ? text : WithoutRepeatedOpening(this.lastText, text);
        // The new text is stored even when nothing of it is spoken, so the next comparison starts
        // from what is on screen.
        this.lastText = text;
        this.lastOwner = owner;
        if (fresh.Length == 0) {
            this.log.DebugTo($"    [{this.what}] it changed, but only in ways already spoken");
            return null;
        }
        var announcement = arrived && heading.Length > 0 ? $"{heading}. {fresh}" : fresh;
        this.log.DebugTo($"    [{this.what}] {(arrived ? "on arrival" : "it changed")}: {announcement}");
        return announcement;
    }

    /// <summary>
    /// Takes <paramref name="owner"/> as the window while its panel is still empty, so text that
    /// shows up later counts as a change rather than an arrival.
    /// </summary>
    public void Watch(nint owner) {
        if (this.lastOwner == 0) this.lastOwner = owner;
    }

    public void Forget() {
        this.lastText = string.Empty;
        this.lastOwner = 0;
    }

    /// <summary>
    /// The sentences of <paramref name="current"/> without the opening ones it shares with
    /// <paramref name="spoken"/>.
    /// </summary>
    public static string WithoutRepeatedOpening(string spoken, string current) {
        if (spoken.Length == 0) return current;
        // Sentences are split on ". ". For example, if "A. B" was spoken and "A. B. C" is current,
        // "C" is returned; if "A. X" is current, "X" is returned.
        var done = spoken.Split(". ");
        var next = current.Split(". ");
        var n = 0;
        while (n < done.Length && n < next.Length && string.Equals(done[n], next[n], StringComparison.Ordinal)) n++;
        // When even the first sentence differs, the whole current text is returned unchanged.
        return n == 0 ? current : string.Join(". ", next.Skip(n));
    }
}
