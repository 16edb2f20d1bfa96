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

/// <summary>
/// The grey "[20:36] Crystal of Wind obtained." line and the "Retainer
/// Ventures completed on N ventures." line: written into the Loot and
/// Progress channels, visible, and spoken by no other part of this plugin.
/// The screen reader has no idea they exist.
/// </summary>
/// <remarks>
/// Chat arrives on the game thread while the speech engine is owned by the
/// plugin's own thread, so the message only queues here and the Framework
/// update thread does the speaking.
/// </remarks>
internal sealed class ChatNoticeReader : IDisposable
{
    /// <summary>
    /// Chat log kinds 62 and 64 are compared against each message's LogKind; only these two
    /// channels are ever queued.
    /// </summary>
    private const XivChatType LootChannel = (XivChatType)62;
    private const XivChatType ProgressChannel = (XivChatType)64;
    /// <summary>
    /// At most this many notices are spoken per update, so a backlog drains over several frames
    /// instead of flooding speech in one.
    /// </summary>
    private const int Burst = 8;
    private readonly IChatGui chat;
    private readonly Journal log;
    private readonly ScreenReader speech;
    private readonly Configuration config;
    private readonly ConcurrentQueue<(XivChatType Kind, string Text)> pending = new();
    /// <summary>
    /// Tracks the queue length separately because counting a ConcurrentQueue on every enqueue is
    /// costly; it can briefly differ from the true count between the enqueue and the increment.
    /// </summary>
    private int pendingCount;
    /// <summary>
    /// Volatile because the chat event and the update loop both read it and either may set it.
    /// </summary>
    private volatile bool disabled;
    private int eventErrors;
    private int updateErrors;

    public ChatNoticeReader(IChatGui chat, Journal log, ScreenReader speech, Configuration config)
    {
        this.chat = chat;
        this.log = log;
        this.speech = speech;
        this.config = config;
        this.chat.ChatMessage += OnChatMessage;
    }

    private void OnChatMessage(IHandleableChatMessage message)
    {
        if (disabled)
            return;
        try
        {
            var kind = message.LogKind;
            // With loot off, a loot notice is dropped without checking the progress option; any
            // other channel is never wanted.
            var wanted = kind == LootChannel ? config.AnnounceLoot
                : kind == ProgressChannel && config.AnnounceProgress;
            if (!wanted)
                return;
            // Dalamud hands the text already decoded: no markup left.
            var text = NodeText.Clean(message.Message?.TextValue ?? string.Empty);
            if (text.Length == 0)
                return;
            pending.Enqueue((kind, text));
            // A burst of notices faster than the update thread reads them
            // would be an unbounded queue: keep the newest 64.
            if (Interlocked.Increment(ref pendingCount) > 64 && pending.TryDequeue(out _))
                Interlocked.Decrement(ref pendingCount);
            // A success resets the count, so only five failures in a row, not five in total, stop
            // the reader.
            eventErrors = 0;
        }
        catch (Exception exception)
        {
            eventErrors++;
            // Logging failure is swallowed so it cannot escape the chat event and hide the
            // original error.
            try
            {
                log.Line($"[chat-notice] event failed: {exception.GetType().Name}: {exception.Message}");
            }
            catch
            {
            }

            if (eventErrors < 5)
                return;
            // After five consecutive failures both the event and the update stop doing work;
            // nothing turns them back on.
            disabled = true;
            speech.SayImportant(AccessibilityText.ChatNoticesStopped);
        }
    }

    public void OnUpdate()
    {
        if (disabled)
            return;
        try
        {
            for (var spoken = 0; spoken < Burst && pending.TryDequeue(out var message); spoken++)
            {
                // Decremented for every dequeued entry, even one skipped below, so the count stays
                // matched to the queue.
                Interlocked.Decrement(ref pendingCount);
                // Read again here: the options may have left while it queued.
                var wanted = message.Kind == LootChannel ? config.AnnounceLoot
                    : message.Kind == ProgressChannel && config.AnnounceProgress;
                if (!wanted)
                    continue;
                log.Line($"[chat-notice] {message.Kind}: {message.Text}");
                speech.SayQueued(message.Text);
            }

            updateErrors = 0;
        }
        catch (Exception exception)
        {
            updateErrors++;
            try
            {
                log.Line($"[chat-notice] reader failed: {exception.GetType().Name}: {exception.Message}");
            }
            catch
            {
            }

            if (updateErrors < 5)
                return;
            disabled = true;
            speech.SayImportant(AccessibilityText.ChatNoticesStopped);
        }
    }

    public void Dispose()
    {
        // Unsubscribing is the only cleanup; notices still queued are never spoken.
        chat.ChatMessage -= OnChatMessage;
    }
}
