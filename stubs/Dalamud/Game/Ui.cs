// Stand-in for the framework's game UI services (IGameGui, the chat messages of IChatGui) and its
// reading of game text (SeString.Parse): windows are looked up in the stand-in game's unit manager,
// and the host raises chat messages as the game would post them.
using System.Text;
using Dalamud.Game.Chat;
using Dalamud.Game.NativeWrapper;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace Dalamud.Game.Text
{
    /// <summary>The chat channel of a message (the game's numbering).</summary>
    public enum XivChatType : ushort
    {
        None = 0,
        Say = 10,
    }
}

namespace Dalamud.Game.Chat
{
    /// <summary>A chat message as it reaches the chat log.</summary>
    public partial interface IHandleableChatMessage
    {
        XivChatType LogKind { get; }

        SeString? Message { get; }
    }

    /// <summary>One message the stand-in game posts.</summary>
    public sealed partial class HandleableChatMessage : IHandleableChatMessage
    {
        public HandleableChatMessage(XivChatType logKind, SeString? message)
        {
            LogKind = logKind;
            Message = message;
        }

        public XivChatType LogKind { get; }

        public SeString? Message { get; }
    }
}

namespace Dalamud.Game.Text.SeStringHandling
{
    public sealed partial class SeString
    {
        /// <summary>
        /// Game text as plain text: the payloads (a 0x02 start byte, a type, an encoded length, the
        /// data and a 0x03 end byte) are dropped and the rest is read as UTF-8.
        /// </summary>
        public static SeString Parse(ReadOnlySpan<byte> bytes)
        {
            var text = new List<byte>(bytes.Length);
            var i = 0;
            while (i < bytes.Length)
            {
                if (bytes[i] != 0x02)
                {
                    text.Add(bytes[i++]);
                    continue;
                }
                // Start byte and type, then the length.
                i += 2;
                if (i >= bytes.Length)
                {
                    break;
                }
                var marker = bytes[i++];
                int length;
                if (marker < 0xF0)
                {
                    length = marker - 1;
                }
                else
                {
                    // 0xF0..0xFE: the low bits say which of the next four bytes are present, high byte first.
                    length = 0;
                    var present = (marker + 1) & 0x0F;
                    for (var shift = 3; shift >= 0; shift--)
                    {
                        if ((present & (1 << shift)) != 0 && i < bytes.Length)
                        {
                            length |= bytes[i++] << (8 * shift);
                        }
                    }
                }
                // The payload's data, then its end byte.
                i += Math.Max(0, length) + 1;
            }
            return new SeString(Encoding.UTF8.GetString(text.ToArray()));
        }
    }
}

namespace Dalamud.Plugin.Services
{
    public partial interface IChatGui
    {
        delegate void OnHandleableChatMessageDelegate(IHandleableChatMessage message);

        event OnHandleableChatMessageDelegate ChatMessage;
    }

    public partial interface IGameGui
    {
        /// <summary>The loaded window of that name (address 0 when none).</summary>
        AtkUnitBasePtr GetAddonByName(string name, int index = 1);

        unsafe T* GetAddonByName<T>(string name, int index = 1)
            where T : unmanaged;
    }

    public sealed partial class ChatGui
    {
        public event IChatGui.OnHandleableChatMessageDelegate? ChatMessage;

        /// <summary>Stand-in game: posts a message to the chat log, as the game does.</summary>
        public void Post(XivChatType kind, string message)
        {
            ChatMessage?.Invoke(new HandleableChatMessage(kind, new SeString(message)));
            Console.WriteLine($"[chat {(int)kind}] {message}");
        }
    }

    /// <summary>The game's windows, found in the stand-in game's unit manager.</summary>
    public sealed unsafe partial class GameGui : IGameGui
    {
        public AtkUnitBasePtr GetAddonByName(string name, int index = 1) =>
            new((nint)RaptureAtkUnitManager.Instance()->GetAddonByName(name));

        public T* GetAddonByName<T>(string name, int index = 1)
            where T : unmanaged => (T*)RaptureAtkUnitManager.Instance()->GetAddonByName(name);
    }
}
