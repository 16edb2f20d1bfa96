using System;
using System.Linq;

namespace XivAccess.Ui.Screens;

/// <summary>
/// Text a window carries as a whole, such as a quest description or a prompt, spoken when the window arrives
/// and when the text changes, never merely because focus moved.
/// </summary>
internal sealed class ScreenPanel
{
    private readonly Journalist log;
    private readonly string what;
    private nint lastOwner;
    private string lastText = string.Empty;

    public ScreenPanel(string what, Journalist log)
    {
        this.what = what;
        this.log = log;
    }

    /// <summary>
    /// Whether the same window now shows non-empty text that differs from what was last read.
    /// </summary>
    public bool Changed(nint owner, string text) =>
        owner == this.lastOwner && text.Length > 0 && !string.Equals(text, this.lastText, StringComparison.Ordinal);

    /// <summary>
    /// The whole text when the window is new to this panel, otherwise the text without the sentences already
    /// spoken at its start; null when there is nothing new.
    ///
    /// <paramref name="heading"/> leads the text, and only on arrival.
    /// </summary>
    public string? Fresh(nint owner, string text, string heading = "")
    {
        bool arrival = owner != this.lastOwner;
        if (text.Length == 0)
        {
            // Clearing the text keeps the owner, so text that returns in the same window is
            // compared against nothing and is spoken in full.
            this.lastText = string.Empty;
            return null;
        }

        if (!arrival && string.Equals(text, this.lastText, StringComparison.Ordinal))
        {
            return null;
        }

        // On arrival everything is spoken; in the same window only what follows the shared opening
        // sentences.
        string said = arrival ? text : WithoutRepeatedOpening(this.lastText, text);
        this.lastText = text;
        this.lastOwner = owner;
        // The text is stored even when nothing new is said, so the next call compares against it.
        if (said.Length == 0)
        {
            this.log($"    [{this.what}] it changed, but only in ways already spoken");
            return null;
        }

        string spoken = arrival && heading.Length > 0 ? heading + ". " + said : said;
        this.log($"    [{this.what}] {(arrival ? "on arrival" : "it changed")}: {spoken}");
        return spoken;
    }

    /// <summary>
    /// Remembers a window whose text has not been filled in yet, so that its text counts as a change once it
    /// arrives. Does nothing while another window is remembered.
    /// </summary>
    public void Watch(nint owner)
    {
        // An owner of zero means no window is remembered.
        if (this.lastOwner == 0)
        {
            this.lastOwner = owner;
        }
    }

    public void Forget()
    {
        this.lastText = string.Empty;
        this.lastOwner = 0;
    }

    /// <summary>
    /// The sentences of <paramref name="current"/> after those it shares at its start with
    /// <paramref name="spoken"/>; the whole of it when they share none.
    /// </summary>
    public static string WithoutRepeatedOpening(string spoken, string current)
    {
        if (spoken.Length == 0)
        {
            return current;
        }

        string[] heard = spoken.Split(". ");
        string[] now = current.Split(". ");
        int length = 0;
        // Sentences are compared in order from the start, e.g. "A. B" then "A. C" gives "C"; "X.
        // B" shares none and gives the whole of "X. B".
        while (length < heard.Length
               && length < now.Length
               && string.Equals(heard[length], now[length], StringComparison.Ordinal))
        {
            length++;
        }

        // When current is only a shorter start of spoken, e.g. "A" after "A. B", the result is
        // empty and Fresh treats it as already spoken.
        return length == 0 ? current : string.Join(". ", now.Skip(length));
    }
}
