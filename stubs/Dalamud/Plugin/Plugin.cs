// Stand-in for the framework's plugin types (Dalamud.Plugin, Dalamud.Configuration): the members the plugin calls.
using Dalamud.Configuration;
using Newtonsoft.Json;

namespace Dalamud.Configuration
{
    /// <summary>A plugin's saved settings.</summary>
    public partial interface IPluginConfiguration
    {
        int Version { get; set; }
    }
}

namespace Dalamud.Plugin
{
    /// <summary>What the framework creates and disposes.</summary>
    public partial interface IDalamudPlugin : IDisposable
    {
    }

    /// <summary>The framework's handle for one loaded plugin.</summary>
    public partial interface IDalamudPluginInterface
    {
        FileInfo AssemblyLocation { get; }

        DirectoryInfo ConfigDirectory { get; }

        IUiBuilder UiBuilder { get; }

        IPluginConfiguration? GetPluginConfig();

        void SavePluginConfig(IPluginConfiguration? configuration);
    }

    /// <summary>The plugin's drawing and window-button events.</summary>
    public partial interface IUiBuilder
    {
        event Action Draw;

        event Action OpenConfigUi;

        event Action OpenMainUi;
    }

    /// <summary>
    /// The stand-in's plugin handle: the plugin's settings are kept as JSON, with their type named, in
    /// the file beside the plugin's config directory (<c>pluginConfigs/XivAccess.json</c> for
    /// <c>pluginConfigs/XivAccess</c>).
    /// </summary>
    public sealed partial class DalamudPluginInterface : IDalamudPluginInterface
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            TypeNameHandling = TypeNameHandling.Objects,
            Formatting = Formatting.Indented,
        };

        public DalamudPluginInterface(FileInfo assemblyLocation, DirectoryInfo configDirectory)
        {
            AssemblyLocation = assemblyLocation;
            ConfigDirectory = configDirectory;
            configDirectory.Create();
        }

        public FileInfo AssemblyLocation { get; }

        public DirectoryInfo ConfigDirectory { get; }

        public UiBuilder UiBuilder { get; } = new();

        IUiBuilder IDalamudPluginInterface.UiBuilder => UiBuilder;

        private string ConfigFile => ConfigDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + ".json";

        public IPluginConfiguration? GetPluginConfig() =>
            File.Exists(ConfigFile)
                ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(ConfigFile), Settings)
                : null;

        public void SavePluginConfig(IPluginConfiguration? configuration)
        {
            if (configuration != null)
            {
                File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(configuration, typeof(IPluginConfiguration), Settings));
            }
        }
    }

    /// <summary>The stand-in's UI builder: the host raises the events.</summary>
    public sealed partial class UiBuilder : IUiBuilder
    {
        public event Action? Draw;

        public event Action? OpenConfigUi;

        public event Action? OpenMainUi;

        public void RaiseDraw() => Draw?.Invoke();

        public void RaiseOpenConfigUi() => OpenConfigUi?.Invoke();

        public void RaiseOpenMainUi() => OpenMainUi?.Invoke();
    }
}
