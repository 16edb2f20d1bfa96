using System.Runtime.InteropServices;
using Dalamud.Plugin;
using XivAccess.Diagnostics;
using XivAccess.Speech;
using XivAccess.Ui;
using Xunit;

namespace XivAccess.Tests.Core;

public sealed class CoreTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-core-").FullName;

    public void Dispose()
    {
        Journal.SetDeveloper(false);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void JournalWritesVerboseLinesOnlyInDeveloperMode()
    {
        var path = Path.Combine(folder, "session.log");
        using (var journal = new Journal(path))
        {
            var log = new Journalist(journal.Line);
            Journal.SetDeveloper(false);
            journal.Line("ordinary");
            journal.Debug($"verbose {1}");
            log.DebugTo("through the journalist");
            journal.DebugSection("hidden section");

            Journal.SetDeveloper(true);
            journal.Debug($"verbose {2}");
            log.DebugTo("journalist in developer mode");
        }

        Assert.Equal(new[] { "ordinary", "verbose 2", "journalist in developer mode" }, File.ReadAllLines(path));

        // A new session keeps the previous one's record beside it.
        using (new Journal(path))
        {
        }
        Assert.Equal("ordinary", File.ReadLines(Path.Combine(folder, "session.previous.log")).First());
    }

    [Fact]
    public void ConfigurationIsSavedAndLoadedThroughThePluginInterface()
    {
        var assembly = new FileInfo(Path.Combine(folder, "XivAccess.dll"));
        var configDirectory = new DirectoryInfo(Path.Combine(folder, "pluginConfigs", "XivAccess"));
        var first = Configuration.Load(new DalamudPluginInterface(assembly, configDirectory));
        Assert.Equal(20, first.NavLimit);

        first.NavLimit = 7;
        first.PositionScope = PositionScope.Group;
        first.MapRetention = MapRetention.KeepVisited;
        first.SpeakOutOfFocus = true;
        first.Save(new DalamudPluginInterface(assembly, configDirectory));

        var loaded = Configuration.Load(new DalamudPluginInterface(assembly, configDirectory));
        Assert.Equal(7, loaded.NavLimit);
        Assert.Equal(PositionScope.Group, loaded.PositionScope);
        Assert.Equal(MapRetention.KeepVisited, loaded.MapRetention);
        Assert.True(loaded.SpeakOutOfFocus);
        Assert.True(File.Exists(Path.Combine(folder, "pluginConfigs", "XivAccess.json")));
    }

    [Fact]
    public void SpeechInterruptsOrQueuesAndRemembersWhatWasSaid()
    {
        using var journal = new Journal(Path.Combine(folder, "speech.log"));
        var errors = new List<string>();
        using var speech = new ScreenReader(AppContext.BaseDirectory, journal, errors.Add, () => false);
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));
        Assert.True(speech.IsAvailable, speech.Failure);
        Assert.Equal("stand-in screen reader", speech.EngineName);
        Assert.Equal(string.Empty, speech.LastSpoken);

        var printed = CaptureNativeOutput(() =>
        {
            speech.Say("first");
            speech.SayQueued("second");
            speech.Say("   ");
            speech.Stop();
        });

        Assert.Equal("[speech] first\n[speech queued] second\n[speech stopped]\n", printed);
        Assert.Equal("second", speech.LastSpoken);
        Assert.Equal(2, speech.Utterances);
        Assert.Empty(errors);
    }

    [Fact]
    public void SpeechOutOfFocusIsDroppedUnlessImportantOrAllowed()
    {
        using var journal = new Journal(Path.Combine(folder, "speech.log"));
        var allowed = false;
        using var speech = new ScreenReader(AppContext.BaseDirectory, journal, _ => { }, () => allowed);
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));
        StandIn_SetForeground(1);
        try
        {
            speech.Say("dropped");
            speech.SayQueued("dropped too");
            Assert.Equal(0, speech.Utterances);

            speech.SayImportant("important");
            Assert.Equal("important", speech.LastSpoken);

            allowed = true;
            speech.Say("allowed");
            Assert.Equal("allowed", speech.LastSpoken);
            Assert.Equal(2, speech.Utterances);
        }
        finally
        {
            StandIn_SetForeground(0);
        }
    }

    [Fact]
    public void SpeechWithoutItsClientFailsWithAReason()
    {
        using var journal = new Journal(Path.Combine(folder, "speech.log"));
        var errors = new List<string>();
        using var speech = new ScreenReader(folder, journal, errors.Add, () => true);
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));

        speech.Say("nobody hears this");

        Assert.False(speech.IsAvailable);
        Assert.StartsWith("the screen-reader client", speech.Failure);
        Assert.Equal(0, speech.Utterances);
        Assert.Single(errors);
    }

    /// <summary>The stand-in desktop's switch: which process's window is in front (0: this one).</summary>
    [DllImport("user32.dll")]
    private static extern void StandIn_SetForeground(uint process);

    [DllImport("libc", SetLastError = true)]
    private static extern int dup(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int dup2(int fd, int target);

    /// <summary>Runs <paramref name="action"/> with the process's standard output sent to a file, and returns what was written.</summary>
    private string CaptureNativeOutput(Action action)
    {
        var path = Path.Combine(folder, "stdout.txt");
        var saved = dup(1);
        using (var file = File.Create(path))
        {
            dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
            try
            {
                action();
            }
            finally
            {
                dup2(saved, 1);
            }
        }
        return File.ReadAllText(path);
    }
}
