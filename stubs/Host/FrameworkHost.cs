// The framework's part for one plugin: the stand-in services and game, the plugin created from its
// folder as the framework creates it, and the frame loop, commands and game changes it is driven by.
using System.Runtime.Loader;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;

namespace XivAccess.Host;

internal sealed class FrameworkHost : IDisposable
{
    private static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(16);
    private readonly DalamudPluginInterface pluginInterface;
    private readonly CommandManager commands = new();
    private readonly Framework framework = new();
    private readonly IDalamudPlugin plugin;

    public FrameworkHost(string pluginFolder, string? gameDescription, DirectoryInfo configDirectory)
    {
        Game = new StandInGame(gameDescription);
        pluginInterface = new DalamudPluginInterface(new FileInfo(Path.Combine(pluginFolder, "XivAccess.dll")), configDirectory);
        var services = new object[]
        {
            pluginInterface, new PluginLog(), commands, Game.Chat, framework, Game.AddonLifecycle, Game.Data, Game.Gui,
            Game.Objects, Game.Gamepad, Game.Targets, Game.ClientState, Game.Condition, new GameInteropProvider(), new SigScanner(),
        };
        unsafe
        {
            ImGuiHost.CreateContext();
        }
        plugin = Load(pluginFolder, services);
    }

    public StandInGame Game { get; }

    /// <summary>The plugin's handle: its config directory and its UI builder.</summary>
    public DalamudPluginInterface PluginInterface => pluginInterface;

    /// <summary>One frame: the framework tick, then the UI draw.</summary>
    public void Frame()
    {
        framework.Tick(FrameTime);
        ImGuiHost.NewFrame();
        pluginInterface.UiBuilder.RaiseDraw();
        ImGuiHost.EndFrame();
        Game.EndFrame();
    }

    /// <summary>
    /// One typed line: "/xiva ..." goes to the registered command; "tick [n]" runs frames; "settings" and
    /// "main" press the framework's buttons for the plugin; anything else changes the stand-in game.
    /// </summary>
    public void Handle(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#'))
        {
            return;
        }
        if (line.StartsWith('/'))
        {
            if (!commands.Dispatch(line))
            {
                Console.WriteLine("[host] no such command: " + line);
            }
            return;
        }
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        switch (words[0].ToLowerInvariant())
        {
            case "tick":
                for (var i = words.Length > 1 && int.TryParse(words[1], out var count) ? count : 1; i > 0; i--)
                {
                    Frame();
                }
                break;
            case "settings":
                pluginInterface.UiBuilder.RaiseOpenConfigUi();
                break;
            case "main":
                pluginInterface.UiBuilder.RaiseOpenMainUi();
                break;
            default:
                try
                {
                    Console.WriteLine(Game.Apply(words[0].ToLowerInvariant(), words.Length > 1 ? words[1] : string.Empty));
                }
                catch (KeyNotFoundException)
                {
                    Console.WriteLine("[host] no such window, node or object: " + line);
                }
                break;
        }
    }

    public void Dispose()
    {
        plugin.Dispose();
        Game.Leave();
    }

    /// <summary>Loads the plugin assembly from its folder and creates its IDalamudPlugin with the services its constructor asks for.</summary>
    private static IDalamudPlugin Load(string folder, object[] services)
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var path = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
        var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(folder, "XivAccess.dll"));
        var type = assembly.GetTypes().SingleOrDefault(candidate => typeof(IDalamudPlugin).IsAssignableFrom(candidate) && !candidate.IsAbstract)
            ?? throw new InvalidOperationException("XivAccess.dll holds no plugin class");
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters()
            .Select(parameter => services.FirstOrDefault(parameter.ParameterType.IsInstanceOfType)
                ?? throw new InvalidOperationException($"the host has no service {parameter.ParameterType.Name}"))
            .ToArray();
        return (IDalamudPlugin)constructor.Invoke(arguments);
    }
}
