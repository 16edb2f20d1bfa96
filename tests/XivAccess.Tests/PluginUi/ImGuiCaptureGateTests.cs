/*
 * Checks that ImGuiCaptureGate.Evaluate refuses to install, and gives a reason, at three stages: a
 * missing manifest file, a manifest that reads as JSON null, and a well-formed manifest in a
 * process that has no native ImGui loaded. Each test gets its own temporary folder and journal,
 * and Dispose removes both.
 */
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using Xunit;

namespace XivAccess.Tests.PluginUi;

public sealed class ImGuiCaptureGateTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-gate-").FullName;
    private readonly Journal journal;

    public ImGuiCaptureGateTests() => journal = new Journal(Path.Combine(folder, "session.log"));

    public void Dispose()
    {
        journal.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void ClosesWithItsReasonWhenTheManifestOrNativeBuildDoesNotMatch()
    {
        var manifest = Path.Combine(folder, "imgui-manifest.json");

        var missing = ImGuiCaptureGate.Evaluate(journal, manifest);
        Assert.False(missing.MayInstall);
        Assert.Contains("no reviewed manifest", missing.Reason);

        // The file now exists, but the JSON null literal yields no manifest object, so the refusal
        // becomes the read failure.
        File.WriteAllText(manifest, "null");
        var unreadable = ImGuiCaptureGate.Evaluate(journal, manifest);
        Assert.False(unreadable.MayInstall);
        Assert.Equal("the reviewed manifest could not be read", unreadable.Reason);

        // A well-formed manifest still finds no reviewed native ImGui in this process.
        File.WriteAllText(manifest, """
            {"imgui_version": "1.0 stand-in", "cimgui_sha256": "00", "bindings_sha256": "00",
             "hook_impl_sha256": {}, "render_text_rva": "0x1000", "item_add_rva": "0x2000", "widget_shapes": {}}
            """);
        var unmatched = ImGuiCaptureGate.Evaluate(journal, manifest);
        Assert.False(unmatched.MayInstall);
        // Not the default reason, so the gate got past reading the manifest before it refused. The
        // three resolved addresses all stay zero.
        Assert.NotEqual("the gate has not run", unmatched.Reason);
        Assert.Equal((nint)0, unmatched.ItemAdd);
        Assert.Equal((nint)0, unmatched.RenderText);
        Assert.Equal((nint)0, unmatched.Checkbox);
        Assert.Equal("cimgui is not loaded in this process", unmatched.Reason);
    }
}
