/*
 * Checks two services, each against its own temporary folder, which Dispose deletes. For the
 * journal, it checks that debug output is written only in developer mode and that a new session
 * keeps the old log beside it. For the screen reader, it checks how speech is gated by window
 * focus and what happens when its client is absent. Developer mode is switched through a static
 * call, so its state is shared by every journal in the process.
 */
using System.Runtime.InteropServices;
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
        // Developer mode outlives this instance, so it is reset here; otherwise a test that turned
        // it on would make later tests' journals write verbose lines.
        Journal.SetDeveloper(false);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void JournalWritesVerboseLinesOnlyInDeveloperMode()
    {
        var path = Path.Combine(folder, "session.log");
        // The journal is disposed before the file is read, so every line has reached the file when
        // File.ReadAllLines opens it.
        using (var journal = new Journal(path))
        {
            var log = new Journalist(journal.Line);
            // With developer mode off, Debug, the journalist's DebugTo and DebugSection all write
            // nothing; of this block only "ordinary" is expected in the file.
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
        // Opening a second journal on the same path is expected to move the first session's file
        // to session.previous.log, whose first line is "ordinary".
        Assert.Equal("ordinary", File.ReadLines(Path.Combine(folder, "session.previous.log")).First());
    }

    [Fact]
    public void SpeechOutOfFocusIsDroppedUnlessImportantOrAllowed()
    {
        using var journal = new Journal(Path.Combine(folder, "speech.log"));
        var allowed = false;
        using var speech = new ScreenReader(AppContext.BaseDirectory, journal, _ => { }, () => allowed);
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));
        // Another process's window is put in front so this one is out of focus; the finally block
        // switches back so later tests are not left unfocused.
        StandIn_SetForeground(1);
        try
        {
            speech.Say("dropped");
            speech.SayQueued("dropped too");
            Assert.Equal(0, speech.Utterances);

            speech.SayImportant("important");
            Assert.Equal("important", speech.LastSpoken);

            // The reader calls this lambda on each request, so flipping the captured variable lets
            // ordinary speech through without building a new reader; the count of 2 is then
            // "important" plus "allowed".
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
        // The temp folder is given as the base directory, and it holds no client, so the reader is
        // expected to report exactly one failure through errors.Add and stay unavailable.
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
}
