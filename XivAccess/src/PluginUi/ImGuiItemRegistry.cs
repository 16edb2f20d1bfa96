using System;
using System.Collections.Generic;

namespace XivAccess.PluginUi;

/// <summary>
/// Double-buffered by frame: items are recorded into the current set while lookups answer only from
/// the previous, completed frame.
/// </summary>
internal sealed class ImGuiItemRegistry
{
    /// <summary>
    /// Caps a frame's recorded items; once reached, the whole frame is marked overflowed and
    /// TryResolve refuses every lookup for it.
    /// </summary>
    private const int MaxItemsPerFrame = 4096;

    private List<ImGuiItem> current = new(256);
    private List<ImGuiItem> previous = new(256);
    private Dictionary<(uint Window, uint Item), int> currentIndex = new(256);
    private Dictionary<(uint Window, uint Item), int> previousIndex = new(256);
    private HashSet<(uint Window, uint Item)> currentAmbiguous = new();
    private HashSet<(uint Window, uint Item)> previousAmbiguous = new();
    private int currentFrame = -1;
    private bool currentOverflowed;
    private bool previousOverflowed;
    private bool stopped;
    /// <summary>
    /// Running total of conflicting repeats across all frames; Stop does not reset it.
    /// </summary>
    private int ambiguousSeen;

    public int LastFrameCount => previous.Count;
    public int AmbiguousSeen => ambiguousSeen;
    public bool LastFrameOverflowed => previousOverflowed;

    // Return to the empty state and ignore any further recording.
    public void Stop()
    {
        // Set before clearing so that later Record calls return early and the emptied buffers stay
        // empty.
        stopped = true;
        current.Clear();
        currentIndex.Clear();
        currentAmbiguous.Clear();
        previous.Clear();
        previousIndex.Clear();
        previousAmbiguous.Clear();
    }

    // Prepare a fresh current-frame map when a new frame number arrives; the finished frame
    // becomes the one that lookups answer from.
    public bool EnsureFrame(int frameCount)
    {
        if (frameCount == currentFrame)
        {
            return false;
        }

        (previous, current) = (current, previous);
        (previousIndex, currentIndex) = (currentIndex, previousIndex);
        (previousAmbiguous, currentAmbiguous) = (currentAmbiguous, previousAmbiguous);
        previousOverflowed = currentOverflowed;
        current.Clear();
        currentIndex.Clear();
        currentAmbiguous.Clear();
        currentOverflowed = false;
        currentFrame = frameCount;
        return true;
    }

    // Record one submitted item after the owner has selected its current window state.
    // Repeats must be the same control in the same frame; a changed repeat is unsafe.
    public void Record(
        int frameCount,
        uint windowId,
        uint itemId,
        string label,
        string? role = null,
        string? value = null,
        string? description = null,
        string? section = null,
        string? position = null,
        bool suppressPosition = false)
    {
        if (stopped)
        {
            return;
        }

        // Id zero and blank labels are never recorded, which is why TryResolve treats a zero id as
        // a plain miss.
        if (itemId == 0 || string.IsNullOrWhiteSpace(label))
        {
            return;
        }

        EnsureFrame(frameCount);

        // Checked before duplicate handling, so repeats of already recorded items arriving after
        // the cap also set the overflow flag.
        if (current.Count >= MaxItemsPerFrame)
        {
            currentOverflowed = true;
            return;
        }

        var item = new ImGuiItem(windowId, itemId, label.Trim(), role, value, description, section,
            position, suppressPosition);
        var key = (windowId, itemId);
        if (currentIndex.TryGetValue(key, out var existing))
        {
            // An identical repeat is ignored; a differing one keeps the first entry but marks the
            // key so lookups refuse it rather than pick one.
            if (!current[existing].Equals(item))
            {
                currentAmbiguous.Add(key);
                ambiguousSeen++;
            }

            return;
        }

        // The index stores the list position, keeping submission order for PositionOf.
        currentIndex[key] = current.Count;
        current.Add(item);
    }

    // Whether the frame being recorded is frameCount and already holds this control.
    internal bool RecordedIn(int frameCount, uint windowId, uint itemId)
        => frameCount == currentFrame && currentIndex.ContainsKey((windowId, itemId));

    // Look up an item recorded in the previous frame. A zero id fails without a reason;
    // otherwise the reason names the first check that stopped resolution.
    public bool TryResolve(uint windowId, uint itemId, out ImGuiItem item,
        out string? failure)
    {
        item = default;
        if (itemId == 0)
        {
            failure = null;
            return false;
        }

        // Overflow wins over every other check because a missing item may simply have been dropped
        // by the cap.
        if (previousOverflowed)
        {
            failure =
                $"the frame held more than {MaxItemsPerFrame} controls";
            return false;
        }

        if (previousAmbiguous.Contains((windowId, itemId)))
        {
            failure = $"id 0x{itemId:x8} was submitted twice with different content";
            return false;
        }

        if (!previousIndex.TryGetValue((windowId, itemId), out var index))
        {
            failure = $"id 0x{itemId:x8} was not submitted in the frame we recorded";
            return false;
        }

        var recorded = previous[index];
        // The key already includes the window, so this can only differ if the stored entry
        // disagrees with its key.
        if (recorded.WindowId != windowId)
        {
            failure = $"id 0x{itemId:x8} belongs to window 0x{recorded.WindowId:x8}, " +
                      $"not 0x{windowId:x8}";
            return false;
        }

        item = recorded;
        failure = null;
        return true;
    }

    // The place of an item among the previous frame's items of the same window.
    public string? PositionOf(uint windowId, uint itemId)
    {
        // Ordinal and count are 1-based: the third of five items in a window gives "3 of 5".
        var ordinal = 0;
        var count = 0;
        var found = false;
        foreach (var item in previous)
        {
            if (item.WindowId != windowId)
            {
                continue;
            }

            count++;
            // Duplicates never reach the list, so at most one match is expected per window.
            if (item.ItemId == itemId)
            {
                ordinal = count;
                found = true;
            }
        }

        if (!found || count <= 0)
        {
            return null;
        }

        return $"{ordinal} of {count}";
    }
}
