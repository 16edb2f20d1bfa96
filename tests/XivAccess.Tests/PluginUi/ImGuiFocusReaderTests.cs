using Dalamud.Bindings.ImGui;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using XivAccess.Speech;
using XivAccess.Ui;
using Xunit;

namespace XivAccess.Tests.PluginUi;

/// <summary>The ImGui stand-in keeps one current context, so these run one at a time.</summary>
[CollectionDefinition("ImGui", DisableParallelization = true)]
public sealed class ImGuiCollection
{
}

[Collection("ImGui")]
public sealed unsafe class ImGuiFocusReaderTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-reader-").FullName;
    private readonly Journal journal;
    private readonly ScreenReader speech;

    public ImGuiFocusReaderTests()
    {
        journal = new Journal(Path.Combine(folder, "session.log"));
        speech = new ScreenReader(AppContext.BaseDirectory, journal, _ => { }, () => true);
        Assert.True(speech.WaitUntilReady(TimeSpan.FromSeconds(10)));
        Assert.True(speech.IsAvailable, speech.Failure);
        ImGuiHost.CreateContext();
    }

    public void Dispose()
    {
        ImGuiHost.DestroyContext();
        speech.Dispose();
        journal.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void SpeaksTheFocusedControlOnceWithRoleValueAndPosition()
    {
        var config = new Configuration { PositionScope = PositionScope.Window };
        var registry = new ImGuiItemRegistry();
        var reader = new ImGuiFocusReader(journal, speech, registry, config, new CursorSound(journal, config));
        var window = ImGuiHost.AddWindow("Example Plugin###example");
        uint volume = 0, mute = 0;

        // Each frame the window describes its controls; the reader answers from the frame before.
        void Frame(Action? input = null)
        {
            ImGuiHost.NewFrame();
            ImGuiHost.ShowWindow(window);
            var frame = ImGui.GetCurrentContext().Handle->FrameCount;
            volume = ImGuiHost.SubmitItem(window, "Volume");
            mute = ImGuiHost.SubmitItem(window, "Mute");
            registry.Record(frame, window->ID, volume, "Volume", "slider", "50 percent");
            registry.Record(frame, window->ID, mute, "Mute", "check box", "not checked");
            input?.Invoke();
            reader.OnDraw();
            ImGuiHost.EndFrame();
        }

        Frame();
        Frame(() => ImGuiHost.Focus(window, volume, ImGuiInputSource.Keyboard));
        // Recorded this frame, so not known until the next.
        Frame();
        Assert.Equal("Example Plugin. Volume, slider, 50 percent, 1 of 2", speech.LastSpoken);
        var spoken = speech.Utterances;

        // Still focused on the same control with the same text: nothing new is said.
        Frame();
        Frame();
        Assert.Equal(spoken, speech.Utterances);

        // A move within the window names the control without the window.
        Frame(() => ImGuiHost.MoveFocus(1, ImGuiInputSource.Gamepad));
        Frame();
        Assert.Equal("Mute, check box, not checked, 2 of 2", speech.LastSpoken);
        Assert.Equal(spoken + 1, speech.Utterances);
    }
}
