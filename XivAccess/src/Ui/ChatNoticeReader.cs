using System;
using System.Collections.Concurrent;
using System.Threading;
using Dalamud.Game.Chat;
using Dalamud.Game.Text;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;

namespace XivAccess.Ui;

// Speaks progress and loot notices from the chat log.
//
// Only these two log kinds are read; other chat channels are left alone.
internal sealed class ChatNoticeReader : IDisposable
{
    // The log kinds this reader speaks.
    private const XivChatType LootNotice = (XivChatType)62;
    /// <summary>
    /// Both kinds are checked twice: once when a notice arrives and again when it is spoken.
    /// </summary>
    private const XivChatType ProgressNotice = (XivChatType)64;

    private readonly IChatGui chat;
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly Configuration config;

    // Drained in OnUpdate rather than here, so what is spoken comes out in the
    // order it arrived.
    private readonly ConcurrentQueue<(XivChatType Kind, string Text)> pending = new();

    // Incremented once per enqueue and decremented once per dequeue, so the cap
    // can be checked without counting the queue.
    private int pendingCount;
    /// <summary>
    /// The count can sit one above 64 between the increment and the drop. The queue itself settles
    /// back at 64, losing the oldest notice.
    /// </summary>
    private const int MaximumPending = 64;

    // Set after five failures in a row, at which point notices stop.
    private volatile bool disabled;
    /// <summary>
    /// The two streaks are kept apart, so a clean event does not end an update streak and a clean
    /// tick does not end an event streak.
    /// </summary>
    private int eventErrors;
    private int updateErrors;

    public ChatNoticeReader(IChatGui chat, Journal log, ScreenReader speech, Configuration config)
    {
        this.chat = chat;
        this.log = log;
        this.speech = speech;
        this.config = config;
        // Dispose removes this handler. Until then the chat service holds a reference to this
        // reader.
        this.chat.ChatMessage += OnChatMessage;
    }

    private void OnChatMessage(IHandleableChatMessage message)
    {
        if (disabled)
            return;
        try
        {
            var kind = message.LogKind;
            var wanted = kind switch
            {
                LootNotice => config.AnnounceLoot,
                ProgressNotice => config.AnnounceProgress,
                _ => false,
            };
            if (!wanted)
                return;

            // A null message reads as empty. Text that is empty after cleaning is never queued.
            var text = NodeText.Clean(message.Message?.TextValue ?? string.Empty);
            if (text.Length == 0)
                return;

            pending.Enqueue((kind, text));
            // The oldest notice is dropped once the queue passes its cap.
            if (Interlocked.Increment(ref pendingCount) > MaximumPending && pending.TryDequeue(out _))
                Interlocked.Decrement(ref pendingCount);

            // A clean event ends a failure streak: five have to be five
            // unbroken failures of an event.
            eventErrors = 0;
        }
        catch (Exception ex)
        {
            eventErrors++;
            try { log.Line($"[chat-notice] event failed: {ex.GetType().Name}: {ex.Message}"); }
            catch { } // the log line is best effort

            if (eventErrors >= 5)
            {
                // The flag is shared, so an event streak also stops OnUpdate. Anything still
                // queued is then never spoken.
                disabled = true;
                speech.SayImportant(AccessibilityText.ChatNoticesStopped);
            }
        }
    }

    // Per framework tick. Every dequeued entry counts against the per-tick cap,
    // including one dropped because its announcement was switched off.
    public void OnUpdate()
    {
        if (disabled)
            return;
        try
        {
            var spoken = 0;
            while (spoken < MaximumPerTick && pending.TryDequeue(out var entry))
            {
                // Decremented for every entry taken, spoken or not, so the count stays matched to
                // the queue.
                Interlocked.Decrement(ref pendingCount);
                // This is checked again because a setting may have been switched off while the
                // notice waited in the queue.
                if ((entry.Kind != ProgressNotice || config.AnnounceProgress) &&
                    (entry.Kind != LootNotice || config.AnnounceLoot))
                {
                    log.Debug($"[chat-notice] {entry.Kind}: {entry.Text}");
                    speech.SayQueued(entry.Text);
                }
                spoken++;
            }
            // The streak ends only after a whole tick passes without an exception.
            updateErrors = 0;
        }
        catch (Exception ex)
        {
            updateErrors++;
            try { log.Line($"[chat-notice] reader failed: {ex.GetType().Name}: {ex.Message}"); }
            catch { }

            if (updateErrors >= 5)
            {
                disabled = true;
                speech.SayImportant(AccessibilityText.ChatNoticesStopped);
            }
        }
    }

    // The most notices taken from the queue in one tick.
    private const int MaximumPerTick = 8;

    public void Dispose() => chat.ChatMessage -= OnChatMessage;
}
