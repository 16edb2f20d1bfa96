/*
 * Registers or removes the XivAccess dev plugin in a XIVLauncher Dalamud config, and copies its
 * files into the launcher's devPlugins folder. Run parses the arguments into an Options record and
 * calls Install or Uninstall. It then reports the outcome on standard output or, when there is no
 * output handle, in a message box, and returns 0 or 1. Both actions read dalamudConfig.json into
 * one JObject, take live references to its dev-plugin and profile sections, and validate and edit
 * them in memory. They then back up the config and plugin folder under a timestamp before moving
 * folders and writing the config. A failure while moving folders or writing the config restores
 * the config file and moves the folders back.
 */
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace XivAccess.Setup;

internal enum SetupAction
{
    Install,
    Uninstall
}

internal static class SetupRunner
{
    private const string PluginName = "XivAccess";
    /// <summary>
    /// Plugin ID written into new registrations; an existing registration must carry this same
    /// value for install to proceed over it or for uninstall to remove it.
    /// </summary>
    private const string WorkingPluginId = "507b48de-3362-4471-86f4-baa7e56d9387";
    /// <summary>
    /// ParseArguments makes both paths absolute; LauncherDataPath is the folder that holds
    /// dalamudConfig.json and devPlugins.
    /// </summary>
    private sealed record Options(string LauncherDataPath, string PayloadPath);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetStdHandle(int handle);

    /// <summary>
    /// Returns the process exit code: 0 after the action's summary message, or 1 after any
    /// exception, whose message is prefixed with the title. The message box appears only when there
    /// is no standard output handle, so console runs get text only and windowless runs get a
    /// dialog.
    /// </summary>
    public static int Run(SetupAction action, string[] args)
    {
        var title = action == SetupAction.Install ? "Install XivAccess" : "Uninstall XivAccess";
        try
        {
            var options = ParseArguments(args);
            var result = action == SetupAction.Install ? Install(options) : Uninstall(options);
            Report(result, error: false);
            if (!HasOutputHandle())
            {
                _ = MessageBoxW(IntPtr.Zero, result, title, 0x40);
            }
            return 0;
        }
        catch (Exception error)
        {
            var message = title + " failed: " + error.Message;
            Report(message, error: true);
            if (!HasOutputHandle())
            {
                _ = MessageBoxW(IntPtr.Zero, message, title, 0x10);
            }
            return 1;
        }
    }

    /// <summary>
    /// Writes nothing when there is no standard output handle; the error flag only chooses stderr
    /// over stdout.
    /// </summary>
    private static void Report(string message, bool error)
    {
        if (!HasOutputHandle())
        {
            return;
        }

        if (error)
        {
            Console.Error.WriteLine(message);
        }
        else
        {
            Console.Out.WriteLine(message);
        }
    }

    private static bool HasOutputHandle()
    {
        // -11 requests the standard output handle; both zero and -1 mean there is no usable
        // handle.
        var handle = GetStdHandle(-11);
        return handle != IntPtr.Zero && handle != new IntPtr(-1);
    }

    /// <summary>
    /// Arguments come strictly in switch/value pairs, matched case-insensitively; a repeated switch
    /// keeps its last value, and --gamefolder is accepted but its value is ignored. The launcher
    /// folder defaults to XIVLauncher under the roaming application data folder.
    /// </summary>
    private static Options ParseArguments(string[] args)
    {
        var launcherData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XIVLauncher");
        string? modFolder = null;
        string? payloadOverride = null;

        for (var i = 0; i < args.Length; i++)
        {
            // Every switch needs a following value, so an odd count fails: for [--modfolder], i is
            // 0, 0 + 1 >= 1, and the message is "Missing value for --modfolder."
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException("Missing value for " + args[i] + ".");
            }

            // The pre-increment consumes the value, so the switch sits at i - 1 and the loop's own
            // increment moves on to the next pair. For [--modfolder, D:\m], value is D:\m and i
            // ends at 1. A value that looks like a switch is still taken as a value.
            var value = args[++i];
            switch (args[i - 1].ToLowerInvariant())
            {
                case "--gamefolder": break;
                case "--modfolder": modFolder = value; break;
                case "--launcherdatapath": launcherData = value; break;
                case "--payloadpath": payloadOverride = value; break;
                default: throw new ArgumentException("Unknown argument " + args[i - 1] + ".");
            }
        }

        return new Options(Path.GetFullPath(launcherData), ResolvePayloadPath(modFolder, payloadOverride));
    }

    /// <summary>
    /// Picks the payload folder by priority: an explicit --payloadpath first. Next, under
    /// --modfolder, the files/XivAccess subfolder if it exists, otherwise XivAccess directly. Last,
    /// XivAccess beside the running executable. Install checks later that the result exists; this
    /// method does not.
    /// </summary>
    private static string ResolvePayloadPath(string? modFolder, string? payloadOverride)
    {
        if (payloadOverride is not null)
        {
            return Path.GetFullPath(payloadOverride);
        }
        if (modFolder is not null)
        {
            var root = Path.GetFullPath(modFolder);
            var files = Path.Combine(root, "files", PluginName);
            return Directory.Exists(files) ? files : Path.Combine(root, PluginName);
        }

        return Path.Combine(AppContext.BaseDirectory, PluginName);
    }

    /// <summary>
    /// Looks for running game or launcher processes only when the launcher data path, after
    /// normalisation, equals the default one, compared case-insensitively; any other path returns
    /// without checking.
    /// </summary>
    private static void EnsureGameClosed(string launcherDataPath)
    {
        var defaultLauncher = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XIVLauncher"));
        if (!Path.GetFullPath(launcherDataPath).Equals(defaultLauncher, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Any process with one of these names aborts the action before the config is read.
        foreach (var processName in new[] { "ffxiv_dx11", "ffxiv", "XIVLauncher" })
        {
            if (System.Diagnostics.Process.GetProcessesByName(processName).Length > 0)
            {
                throw new InvalidOperationException("Close FINAL FANTASY XIV and XIVLauncher first. Dalamud rewrites its config when the game exits.");
            }
        }
    }

    private static string ConfigPath(string launcherData) => Path.Combine(launcherData, "dalamudConfig.json");
    private static string TargetPath(string launcherData) => Path.Combine(launcherData, "devPlugins", PluginName);
    private static string BackupPath(string launcherData) => Path.Combine(launcherData, "XivAccess-install-backups");
    private static string DllPath(string launcherData) => Path.Combine(TargetPath(launcherData), "XivAccess.dll");
    /// <summary>
    /// Local time down to ten-millionths of a second names the backup and staging paths; collisions
    /// are still checked before use.
    /// </summary>
    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff");

    /// <summary>
    /// Decoding uses strict UTF-8, so invalid byte sequences throw instead of being replaced; a
    /// missing file throws with the path attached.
    /// </summary>
    private static JObject ReadConfig(string configPath)
    {
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException("Dalamud config was not found. Install and run XIVLauncher with Dalamud first.", configPath);
        }
        return JObject.Parse(File.ReadAllText(configPath, new UTF8Encoding(false, true)));
    }

    /// <summary>
    /// Returns live references into root, so adding or removing entries through them edits the
    /// document that WriteConfig later saves. All four conditions must hold, including DevMode
    /// being a JSON boolean, or the config is rejected before anything changes.
    /// </summary>
    private static (JArray Locations, JObject Settings, JArray Plugins) Sections(JObject root)
    {
        if (root["DevPluginLoadLocations"]?["$values"] is JArray locations &&
            root["DevPluginSettings"] is JObject settings &&
            root["DefaultProfile"]?["Plugins"]?["$values"] is JArray plugins &&
            root["DevMode"]?.Type == JTokenType.Boolean)
        {
            return (locations, settings, plugins);
        }
        throw new InvalidDataException("Dalamud config lacks the expected dev-plugin and profile sections.");
    }

    /// <summary>
    /// Compares a string field case-insensitively; entries that lack the field cast to null and
    /// never match.
    /// </summary>
    private static JToken[] Matching(JArray array, string field, string expected) =>
        array.Where(x => string.Equals((string?)x[field], expected, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Dev-plugin settings are keyed by DLL path, so the match is on property name,
    /// case-insensitively.
    /// </summary>
    private static JProperty[] MatchingSettings(JObject settings, string dllPath) =>
        settings.Properties().Where(x => x.Name.Equals(dllPath, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// Accepts two states. If XivAccess appears in none of the three sections, a registration is
    /// added. If there is exactly one entry in each with matching IDs, the config is kept as it is
    /// and only the files are replaced. Mixed counts, such as one location but no profile entry,
    /// throw before any file is touched.
    /// </summary>
    private static string Install(Options options)
    {
        EnsureGameClosed(options.LauncherDataPath);
        var configPath = ConfigPath(options.LauncherDataPath);
        var target = TargetPath(options.LauncherDataPath);
        var dll = DllPath(options.LauncherDataPath);
        var backupRoot = BackupPath(options.LauncherDataPath);
        var root = ReadConfig(configPath);
        var (locations, settings, plugins) = Sections(root);
        var matchingLocations = Matching(locations, "Path", dll);
        var matchingPlugins = Matching(plugins, "InternalName", PluginName);
        var matchingSettings = MatchingSettings(settings, dll);
        var needsRegistration = matchingLocations.Length == 0 && matchingPlugins.Length == 0 && matchingSettings.Length == 0;
        var alreadyCurrent = matchingLocations.Length == 1 && matchingSettings.Length == 1 && matchingPlugins.Length == 1;
        if (!needsRegistration && !alreadyCurrent)
        {
            throw new InvalidDataException("XivAccess has an incomplete or duplicate Dalamud registration. No files were changed.");
        }
        if (!needsRegistration)
        {
            // For an existing registration the settings ID must equal both the profile entry's ID
            // and the constant; the location entry carries no ID and is not compared.
            if ((string?)matchingSettings[0].Value["WorkingPluginId"] != (string?)matchingPlugins[0]["WorkingPluginId"] ||
                (string?)matchingSettings[0].Value["WorkingPluginId"] != WorkingPluginId)
            {
                throw new InvalidDataException("XivAccess profile and dev-plugin IDs disagree. No files were changed.");
            }
        }

        // Both XivAccess.dll and XivAccess.json must be in the payload before anything is written.
        if (!Directory.Exists(options.PayloadPath) ||
            !File.Exists(Path.Combine(options.PayloadPath, "XivAccess.dll")) ||
            !File.Exists(Path.Combine(options.PayloadPath, "XivAccess.json")))
        {
            throw new FileNotFoundException("XivAccess plugin files are missing from " + options.PayloadPath + ".");
        }

        Report("Installing XivAccess from " + options.PayloadPath, error: false);
        if (needsRegistration)
        {
            // These edits happen only in memory; the file is written after the folder swap
            // succeeds. The location entry points at the DLL inside TargetPath.
            root["DevMode"] = true;
            locations.Add(new JObject { ["$type"] = "Dalamud.Configuration.DevPluginLocationSettings, Dalamud", ["Path"] = dll, ["IsEnabled"] = true, ["Nickname"] = PluginName });
            settings[dll] = new JObject { ["$type"] = "Dalamud.Configuration.Internal.DevPluginSettings, Dalamud", ["StartOnBoot"] = true, ["NotifyForErrors"] = true, ["AutomaticReloading"] = false, ["WorkingPluginId"] = WorkingPluginId, ["DismissedValidationProblems"] = new JObject { ["$type"] = "System.Collections.Generic.List`1[[System.String, System.Private.CoreLib]], System.Private.CoreLib", ["$values"] = new JArray() } };
            plugins.Add(new JObject { ["$type"] = "Dalamud.Plugin.Internal.Profiles.ProfileModelV1+ProfileModelV1Plugin, Dalamud", ["InternalName"] = PluginName, ["WorkingPluginId"] = WorkingPluginId, ["IsEnabled"] = true });
            // Re-reading the sections checks that the edited tree still has the expected shape and
            // exactly one of each new entry.
            var proposed = Sections(root);
            if (root["DevMode"]?.Value<bool>() != true ||
                Matching(proposed.Locations, "Path", dll).Length != 1 ||
                MatchingSettings(proposed.Settings, dll).Length != 1 ||
                Matching(proposed.Plugins, "InternalName", PluginName).Length != 1)
            {
                throw new InvalidDataException("The proposed registration did not validate. No files were changed.");
            }
        }

        // One stamp ties together this run's config backup, previous-plugin backup and staging
        // folder.
        var stamp = Stamp();
        Directory.CreateDirectory(backupRoot);
        var configBackup = Path.Combine(backupRoot, "dalamudConfig-" + stamp + ".json");
        var pluginBackup = Path.Combine(backupRoot, "XivAccess-" + stamp);
        // Staging sits beside the target in devPlugins, so installing becomes a folder rename once
        // the copy is complete.
        var staging = Path.Combine(options.LauncherDataPath, "devPlugins", "XivAccess-stage-" + stamp);
        if (File.Exists(configBackup) || Directory.Exists(pluginBackup) || Directory.Exists(staging))
        {
            throw new IOException("An install backup or staging name already exists. No files were changed.");
        }

        // The config is backed up before any folder moves, so the rollback below always has a copy
        // to restore.
        File.Copy(configPath, configBackup);
        Report("Backed up Dalamud config to " + configBackup, error: false);
        Directory.CreateDirectory(staging);
        // Copies every file recursively, recreating subfolders so that relative paths are kept.
        foreach (var sourcePath in Directory.EnumerateFiles(options.PayloadPath, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(options.PayloadPath, sourcePath);
            var destinationPath = Path.Combine(staging, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(sourcePath, destinationPath);
        }

        // These flags record which moves completed, so the rollback undoes only those.
        var movedOldPlugin = false;
        var movedNewPlugin = false;
        try
        {
            if (Directory.Exists(target))
            {
                Directory.Move(target, pluginBackup);
                movedOldPlugin = true;
            }
            Directory.Move(staging, target);
            movedNewPlugin = true;
            // An already-current registration leaves the config file untouched; only the plugin
            // files are replaced.
            if (needsRegistration)
            {
                WriteConfig(configPath, root);
            }
        }
        catch
        {
            // Order matters here: the new folder is moved aside first so the old one can return to
            // the same target name. The config is then restored from the backup even if it was
            // never rewritten.
            if (movedNewPlugin && Directory.Exists(target))
            {
                Directory.Move(target, Path.Combine(backupRoot, "XivAccess-failed-" + stamp));
            }
            if (movedOldPlugin && Directory.Exists(pluginBackup))
            {
                Directory.Move(pluginBackup, target);
            }
            File.Copy(configBackup, configPath, overwrite: true);
            throw;
        }

        Report("Installed XivAccess in " + target, error: false);
        if (movedOldPlugin)
        {
            Report("Previous plugin saved to " + pluginBackup, error: false);
        }
        // Indexing [0] cannot fail, because both accepted paths leave exactly one entry of each
        // kind. The first message is used only when DevMode, both IsEnabled flags and StartOnBoot
        // are all true; otherwise a registration the user had disabled stays as it was.
        return root["DevMode"]?.Value<bool>() == true &&
            Matching(plugins, "InternalName", PluginName)[0]["IsEnabled"]?.Value<bool>() == true &&
            Matching(locations, "Path", dll)[0]["IsEnabled"]?.Value<bool>() == true &&
            MatchingSettings(settings, dll)[0].Value["StartOnBoot"]?.Value<bool>() == true
            ? "Installation complete. Start FINAL FANTASY XIV through XIVLauncher to use XivAccess."
            : "Installation complete. The existing Dalamud registration is disabled; your choice was preserved.";
    }

    /// <summary>
    /// Accepts either no XivAccess entries at all, returning early without touching the config or
    /// the folder, or exactly one of each with both IDs equal to the constant. The plugin folder is
    /// moved into the backup folder rather than deleted.
    /// </summary>
    private static string Uninstall(Options options)
    {
        EnsureGameClosed(options.LauncherDataPath);
        var configPath = ConfigPath(options.LauncherDataPath);
        var target = TargetPath(options.LauncherDataPath);
        var dll = DllPath(options.LauncherDataPath);
        var root = ReadConfig(configPath);
        var (locations, settings, plugins) = Sections(root);
        var matchingLocations = Matching(locations, "Path", dll);
        var matchingPlugins = Matching(plugins, "InternalName", PluginName);
        var matchingSettings = MatchingSettings(settings, dll);
        if (matchingLocations.Length == 0 && matchingPlugins.Length == 0 && matchingSettings.Length == 0)
        {
            return "XivAccess registration is already absent; no files were changed.";
        }
        if (matchingLocations.Length != 1 || matchingPlugins.Length != 1 || matchingSettings.Length != 1 ||
            (string?)matchingPlugins[0]["WorkingPluginId"] != WorkingPluginId ||
            (string?)matchingSettings[0].Value["WorkingPluginId"] != WorkingPluginId)
        {
            throw new InvalidDataException("XivAccess registration is incomplete, duplicated, or belongs to another plugin ID. No files were changed.");
        }

        // Remove detaches each entry from its parent, and because the sections are live references
        // this edits root; the settings match is a property, so the whole key and value are
        // removed.
        matchingLocations[0].Remove();
        matchingPlugins[0].Remove();
        matchingSettings[0].Remove();
        // Re-matching confirms that no other entry with the same path or name remains before
        // anything on disk changes.
        if (Matching(locations, "Path", dll).Length != 0 ||
            Matching(plugins, "InternalName", PluginName).Length != 0 ||
            MatchingSettings(settings, dll).Length != 0)
        {
            throw new InvalidDataException("The proposed config cleanup did not validate. No files were changed.");
        }

        var backupRoot = BackupPath(options.LauncherDataPath);
        Directory.CreateDirectory(backupRoot);
        var stamp = Stamp();
        var configBackup = Path.Combine(backupRoot, "dalamudConfig-before-uninstall-" + stamp + ".json");
        var pluginBackup = Path.Combine(backupRoot, "XivAccess-before-uninstall-" + stamp);
        if (File.Exists(configBackup) || Directory.Exists(pluginBackup))
        {
            throw new IOException("An uninstall backup name already exists. No files were changed.");
        }

        File.Copy(configPath, configBackup);
        Report("Backed up Dalamud config to " + configBackup, error: false);
        var movedPlugin = false;
        try
        {
            if (Directory.Exists(target))
            {
                Directory.Move(target, pluginBackup);
                movedPlugin = true;
            }
            // The config is written only after the folder move, so a failed write can still move
            // the folder back and restore the config.
            WriteConfig(configPath, root);
        }
        catch
        {
            if (movedPlugin && Directory.Exists(pluginBackup))
            {
                Directory.Move(pluginBackup, target);
            }
            File.Copy(configBackup, configPath, overwrite: true);
            throw;
        }

        Report("Removed XivAccess registration from " + configPath, error: false);
        if (movedPlugin)
        {
            Report("Previous plugin saved to " + pluginBackup, error: false);
        }
        return "Uninstallation complete.";
    }

    /// <summary>
    /// Writes strict UTF-8 without a byte order mark to a sibling temporary file and parses it back
    /// to confirm valid JSON. It then replaces the config by moving the temporary file over it,
    /// instead of rewriting the config in place.
    /// </summary>
    private static void WriteConfig(string path, JObject root)
    {
        var temporary = path + ".XivAccess-new";
        // This throw comes before the try, so the finally block does not delete the stale file.
        if (File.Exists(temporary))
        {
            throw new IOException("Stale temporary Dalamud config exists: " + temporary);
        }
        try
        {
            File.WriteAllText(temporary, root.ToString(Formatting.Indented), new UTF8Encoding(false, true));
            _ = JObject.Parse(File.ReadAllText(temporary, new UTF8Encoding(false, true)));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After success the move has already consumed the temporary file; after a failed
            // write, parse or move, the file is deleted here.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
