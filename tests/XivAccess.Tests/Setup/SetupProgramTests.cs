/*
 * Runs the built XivAccess.Install and XivAccess.Uninstall programs as child dotnet processes
 * against a launcher folder in a temporary directory, then checks exit codes, console text, the
 * launcher's dalamudConfig.json and the files left behind. The constructor seeds a payload of two
 * plugin files and a config with DevMode off, no load locations and one other plugin in the
 * default profile; Dispose deletes the whole temporary tree. Registration is checked by reading
 * the config back as a JObject, and refusals by comparing the config text before and after a run.
 * Run captures both output streams, and ProgramPath finds the program DLLs from the test's own
 * output folder.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace XivAccess.Tests.Setup;

/// <summary>Starts the built install and uninstall programs as a user does, against a launcher data folder in a temporary directory.</summary>
public sealed class SetupProgramTests : IDisposable
{
    /// <summary>
    /// The id the installer must write as WorkingPluginId under the DLL path's DevPluginSettings
    /// entry.
    /// </summary>
    private const string PluginId = "507b48de-3362-4471-86f4-baa7e56d9387";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("xivaccess-setup-").FullName;
    private string Launcher => Path.Combine(root, "launcher");
    private string Payload => Path.Combine(root, "payload");
    private string ConfigPath => Path.Combine(Launcher, "dalamudConfig.json");
    /// <summary>
    /// Where install puts the plugin DLL; this full path is also the key of the plugin's
    /// DevPluginSettings entry.
    /// </summary>
    private string Dll => Path.Combine(Launcher, "devPlugins", "XivAccess", "XivAccess.dll");

    public SetupProgramTests()
    {
        Directory.CreateDirectory(Launcher);
        Directory.CreateDirectory(Payload);
        // The DLL's text is a marker: reading it back at the destination shows which payload was
        // copied.
        File.WriteAllText(Path.Combine(Payload, "XivAccess.dll"), "plugin");
        File.WriteAllText(Path.Combine(Payload, "XivAccess.json"), "{}");
        // The "Other" plugin must survive both programs: install puts XivAccess after it at index
        // 1, and uninstall leaves it as the only entry.
        File.WriteAllText(ConfigPath, """
            { "DevMode": false,
              "DevPluginLoadLocations": { "$values": [] },
              "DevPluginSettings": {},
              "DefaultProfile": { "Plugins": { "$values": [ { "InternalName": "Other" } ] } } }
            """);
    }

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void InstallRegistersPluginAndMovesPayloadIn()
    {
        // --gamefolder is passed but its value is unused, and the second install below leaves it
        // out and still succeeds.
        var (code, output, _) = Run("XivAccess.Install", "--launcherdatapath", Launcher, "--payloadpath", Payload, "--gamefolder", "unused");

        Assert.Equal(0, code);
        Assert.Contains("Installation complete.", output);
        var config = JObject.Parse(File.ReadAllText(ConfigPath));
        Assert.True((bool)config["DevMode"]!);
        Assert.Equal(Dll, (string?)config["DevPluginLoadLocations"]!["$values"]![0]!["Path"]);
        Assert.Equal(PluginId, (string?)config["DevPluginSettings"]![Dll]!["WorkingPluginId"]);
        Assert.Equal("XivAccess", (string?)config["DefaultProfile"]!["Plugins"]!["$values"]![1]!["InternalName"]);
        Assert.Equal("plugin", File.ReadAllText(Dll));
        // Install saves a dalamudConfig-*.json copy of the config before editing it, and this run
        // makes exactly one.
        Assert.Single(Directory.GetFiles(Path.Combine(Launcher, "XivAccess-install-backups"), "dalamudConfig-*.json"));

        // A second install keeps the registration and saves the previous plugin folder.
        File.WriteAllText(Path.Combine(Payload, "XivAccess.dll"), "newer");
        (code, output, _) = Run("XivAccess.Install", "--launcherdatapath", Launcher, "--payloadpath", Payload);
        Assert.Equal(0, code);
        Assert.Contains("Previous plugin saved to", output);
        Assert.Equal("newer", File.ReadAllText(Dll));
        // The second install keeps one XivAccess-* folder backup of the plugin folder it replaced.
        Assert.Single(Directory.GetDirectories(Path.Combine(Launcher, "XivAccess-install-backups"), "XivAccess-*"));
    }

    [Fact]
    public void UninstallRemovesRegistrationAndSavesPluginFolder()
    {
        // Installs first so that uninstall has a full registration to remove.
        Assert.Equal(0, Run("XivAccess.Install", "--launcherdatapath", Launcher, "--payloadpath", Payload).Code);

        var (code, output, _) = Run("XivAccess.Uninstall", "--launcherdatapath", Launcher);

        Assert.Equal(0, code);
        Assert.Contains("Uninstallation complete.", output);
        var config = JObject.Parse(File.ReadAllText(ConfigPath));
        Assert.Empty((JArray)config["DevPluginLoadLocations"]!["$values"]!);
        Assert.Empty(((JObject)config["DevPluginSettings"]!).Properties());
        Assert.Equal("Other", (string?)((JArray)config["DefaultProfile"]!["Plugins"]!["$values"]!).Single()["InternalName"]);
        // The plugin's folder under devPlugins is removed, but its DLL is kept in a
        // XivAccess-before-uninstall-* backup.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Dll)));
        var saved = Directory.GetDirectories(Path.Combine(Launcher, "XivAccess-install-backups"), "XivAccess-before-uninstall-*");
        Assert.True(File.Exists(Path.Combine(Assert.Single(saved), "XivAccess.dll")));
    }

    [Fact]
    public void IncompleteOrDuplicateRegistrationIsRefusedWithNoFileChanged()
    {
        var config = JObject.Parse(File.ReadAllText(ConfigPath));
        // A load location for the DLL, with no settings or profile entry to match it, makes an
        // incomplete registration.
        var location = new JObject { ["Path"] = Dll };
        ((JArray)config["DevPluginLoadLocations"]!["$values"]!).Add(location);
        File.WriteAllText(ConfigPath, config.ToString());
        var before = File.ReadAllText(ConfigPath);

        foreach (var program in new[] { "XivAccess.Install", "XivAccess.Uninstall" })
        {
            // Each program must exit with 1 and say on stderr that nothing was changed.
            var (code, _, error) = Run(program, "--launcherdatapath", Launcher, "--payloadpath", Payload);
            Assert.Equal(1, code);
            Assert.Contains("No files were changed.", error);
        }
        // Identical text shows that neither refused run rewrote the config.
        Assert.Equal(before, File.ReadAllText(ConfigPath));

        // Two location entries for the same plugin count as a duplicate registration.
        ((JArray)config["DevPluginLoadLocations"]!["$values"]!).Add(location.DeepClone());
        File.WriteAllText(ConfigPath, config.ToString());
        before = File.ReadAllText(ConfigPath);
        Assert.Contains("incomplete or duplicate", Run("XivAccess.Install", "--launcherdatapath", Launcher, "--payloadpath", Payload).Error);
        Assert.Equal(before, File.ReadAllText(ConfigPath));
        // The launcher folder still holds only the config, so the refused runs created neither a
        // backups folder nor devPlugins.
        Assert.Equal(new[] { "dalamudConfig.json" }, Directory.GetFileSystemEntries(Launcher).Select(Path.GetFileName));
    }

    [Fact]
    public void PayloadWithoutPluginFilesIsRefused()
    {
        // Without XivAccess.json the payload is incomplete, so install must stop before it edits
        // the config or creates devPlugins.
        File.Delete(Path.Combine(Payload, "XivAccess.json"));
        var before = File.ReadAllText(ConfigPath);

        var (code, _, error) = Run("XivAccess.Install", "--launcherdatapath", Launcher, "--payloadpath", Payload);

        Assert.Equal(1, code);
        Assert.Contains("XivAccess plugin files are missing from " + Payload, error);
        Assert.Equal(before, File.ReadAllText(ConfigPath));
        Assert.False(Directory.Exists(Path.Combine(Launcher, "devPlugins")));
    }

    [Fact]
    public void UnknownArgumentsAndFlagsWithoutValuesAreRefused()
    {
        // The error line starts with the program's action and names the first unknown flag.
        var unknown = Run("XivAccess.Install", "--launcherdatapath", Launcher, "--colour", "blue");
        Assert.Equal(1, unknown.Code);
        Assert.Equal("Install XivAccess failed: Unknown argument --colour.", unknown.Error.Trim());

        // A flag given as the last argument has no value to pair with.
        var trailing = Run("XivAccess.Uninstall", "--launcherdatapath");
        Assert.Equal(1, trailing.Code);
        Assert.Equal("Uninstall XivAccess failed: Missing value for --launcherdatapath.", trailing.Error.Trim());
    }

    [Fact]
    public void UninstallWhenRegistrationIsAbsentChangesNothing()
    {
        var before = File.ReadAllText(ConfigPath);

        var (code, output, _) = Run("XivAccess.Uninstall", "--launcherdatapath", Launcher);

        Assert.Equal(0, code);
        Assert.Contains("XivAccess registration is already absent; no files were changed.", output);
        Assert.Equal(before, File.ReadAllText(ConfigPath));
        // The single entry is the config: no backup folder was made.
        Assert.Single(Directory.GetFileSystemEntries(Launcher));
    }

    /// <summary>
    /// Starts "dotnet &lt;program&gt;.dll" with ArgumentList, so each argument reaches the child as
    /// one token even if it holds spaces. Stderr is read asynchronously while stdout is read to the
    /// end; reading both synchronously one after the other could deadlock if the child filled the
    /// other pipe's buffer. Returns the exit code after WaitForExit.
    /// </summary>
    private static (int Code, string Output, string Error) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(ProgramPath(program));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private static string ProgramPath(string program)
    {
        // The test runs from tests/XivAccess.Tests/bin/<configuration>/net10.0; the programs build to Setup[/Install]/bin/<configuration>/net10.0.
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = here.Parent!.Name;
        // Five levels up: net10.0, configuration, bin, XivAccess.Tests, tests, then the
        // repository.
        var repository = here.Parent.Parent!.Parent!.Parent!.Parent!.FullName;
        // Install builds under Setup/Install, Uninstall under Setup itself.
        var folder = program == "XivAccess.Install" ? Path.Combine("Setup", "Install") : "Setup";
        return Path.Combine(repository, folder, "bin", configuration, "net10.0", program + ".dll");
    }
}
