using System;
using DotRecast.Recast;
namespace XivAccess.World;
/// <summary>Recycling allocator for spans: freed spans go onto a free list and are handed out again first.</summary>
internal sealed class SpanPool
{
    private RcSpan[] items = Array.Empty<RcSpan>();
    private int used;
    private RcSpan? free;
    public void Reset()
    {
        used = 0;
        free = null;
    }
    /// <summary>
    /// Reuses freed spans first, then slots from the array; a span is returned as it was left, so
    /// the caller must set every field.
    /// </summary>
    public RcSpan Allocate()
    {
        var span = free;
        if (span != null)
        {
            free = span.next;
            return span;
        }
        // Grows by at least 2048 and otherwise doubles; new slots get fresh objects so already
        // handed-out spans keep their identity.
        if (used == items.Length)
        {
            var old = items.Length;
            Array.Resize(ref items, Math.Max(2048, old * 2));
            for (var index = old; index < items.Length; index++) items[index] = new();
        }
        return items[used++];
    }

    /// <summary>
    /// Pushes onto the free list through next, so a span freed twice would be handed out twice.
    /// </summary>
    public void Free(RcSpan span)
    {
        span.next = free;
        free = span;
    }
}
