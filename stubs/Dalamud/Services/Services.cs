// Stand-in for the framework's services (Dalamud.Plugin.Services, Dalamud.Game.Command): the
// interfaces with the members the plugin calls, and a plain working implementation of each.
using System.Diagnostics;
using Dalamud.Game.Command;

namespace Dalamud.Game.Command
{
    /// <summary>A chat command's handler and help text.</summary>
    public sealed partial class CommandInfo
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public CommandInfo(HandlerDelegate handler)
        {
            Handler = handler;
        }

        public HandlerDelegate Handler { get; }

        public string HelpMessage { get; set; } = string.Empty;
    }
}

namespace Dalamud.Plugin.Services
{
    public partial interface IPluginLog
    {
        void Error(string message);

        void Error(Exception exception, string message);

        void Information(string message);

        void Warning(string message);
    }

    public partial interface ICommandManager
    {
        bool AddHandler(string command, CommandInfo info);

        bool RemoveHandler(string command);
    }

    public partial interface IChatGui
    {
        void Print(string message);
    }

    public partial interface IFramework
    {
        delegate void OnUpdateDelegate(IFramework framework);

        event OnUpdateDelegate Update;

        TimeSpan UpdateDelta { get; }

        bool IsInFrameworkUpdateThread { get; }
    }

    public partial interface ISigScanner
    {
        nint[] ScanAllText(string signature);
    }

    /// <summary>The log: each line goes to standard error with its level.</summary>
    public sealed partial class PluginLog : IPluginLog
    {
        public void Error(string message) => Console.Error.WriteLine("[log error] " + message);

        public void Error(Exception exception, string message) => Console.Error.WriteLine($"[log error] {message}: {exception}");

        public void Information(string message) => Console.Error.WriteLine("[log] " + message);

        public void Warning(string message) => Console.Error.WriteLine("[log warning] " + message);
    }

    /// <summary>Keeps the registered commands and hands a typed line to its handler.</summary>
    public sealed partial class CommandManager : ICommandManager
    {
        private readonly Dictionary<string, CommandInfo> commands = new(StringComparer.OrdinalIgnoreCase);

        public bool AddHandler(string command, CommandInfo info) => commands.TryAdd(command, info);

        public bool RemoveHandler(string command) => commands.Remove(command);

        /// <summary>Runs a typed line such as "/xiva status"; false when no command of that name is registered.</summary>
        public bool Dispatch(string line)
        {
            var text = line.Trim();
            var space = text.IndexOf(' ');
            var command = space < 0 ? text : text[..space];
            if (!commands.TryGetValue(command, out var info))
            {
                return false;
            }
            info.Handler(command, space < 0 ? string.Empty : text[(space + 1)..].Trim());
            return true;
        }
    }

    /// <summary>The chat log: printed lines go to standard output.</summary>
    public sealed partial class ChatGui : IChatGui
    {
        public void Print(string message) => Console.WriteLine("[chat] " + message);
    }

    /// <summary>The game's frame loop: the host calls <see cref="Tick"/> for each frame.</summary>
    public sealed partial class Framework : IFramework
    {
        private int updateThread;

        public event IFramework.OnUpdateDelegate? Update;

        public TimeSpan UpdateDelta { get; private set; }

        public bool IsInFrameworkUpdateThread => updateThread == Environment.CurrentManagedThreadId;

        public void Tick(TimeSpan delta)
        {
            UpdateDelta = delta;
            updateThread = Environment.CurrentManagedThreadId;
            try
            {
                Update?.Invoke(this);
            }
            finally
            {
                updateThread = 0;
            }
        }
    }

    /// <summary>
    /// The signature scanner. The game's code is not in this process, so no search finds a match.
    /// </summary>
    public sealed partial class SigScanner : ISigScanner
    {
        public nint[] ScanAllText(string signature) => [];
    }
}
