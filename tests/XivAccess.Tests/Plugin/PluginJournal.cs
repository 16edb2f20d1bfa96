using System.Runtime.CompilerServices;

namespace XivAccess.Tests.Plugin;

/// <summary>
/// The journal the plugin writes under the user's application data. The test process points that
/// folder (XDG_CONFIG_HOME) at one of its own before anything runs, so no other run writes there.
/// </summary>
internal static class PluginJournal
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("xivaccess-config-").FullName;

    [ModuleInitializer]
    internal static void UseOwnFolder()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Folder, recursive: true);
    }

    /// <summary>The journal of the last plugin run.</summary>
    public static string Read() => File.ReadAllText(Path.Combine(Folder, "XIVLauncher", "XivAccess.log"));
}
