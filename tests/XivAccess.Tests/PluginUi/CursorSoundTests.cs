using FFXIVClientStructs.FFXIV.Client.UI;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using Xunit;

namespace XivAccess.Tests.PluginUi;

public sealed class CursorSoundTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-sound-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public void PlaysTheLatestRequestOnUpdateAndPreviewsWhileSwitchedOff()
    {
        using var journal = new Journal(Path.Combine(folder, "session.log"));
        var config = new Configuration { PluginUiCursorSoundId = 11, PluginUiConfirmSoundId = 12, PluginUiCancelSoundId = 13 };
        var sound = new CursorSound(journal, config);
        var before = UIGlobals.PlayedSoundEffects.Count;

        // Requests wait for the update, and only the latest of them plays.
        sound.Request();
        sound.Cancel();
        Assert.Equal(before, UIGlobals.PlayedSoundEffects.Count);
        sound.OnUpdate();
        sound.OnUpdate();
        Assert.Equal(new uint[] { 13 }, UIGlobals.PlayedSoundEffects.Skip(before));

        // Switched off, the window sounds are silent but a preview of a chosen sound still plays.
        config.PluginUiCursorSound = false;
        sound.Confirm();
        sound.OnUpdate();
        sound.Preview(42);
        sound.OnUpdate();
        Assert.Equal(new uint[] { 13, 42 }, UIGlobals.PlayedSoundEffects.Skip(before));
    }
}
