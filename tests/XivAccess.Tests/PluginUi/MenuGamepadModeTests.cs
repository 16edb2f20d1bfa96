/*
 * Drives MenuGamepadMode through real ImGui frames made by ImGuiHost. A closable window stands for
 * a plugin menu, and a GamepadState holds the EnableGamepadNav flag that the mode switches. Each
 * Frame begins an ImGui frame, applies optional input, draws the window while open is true, and
 * calls mode.Update before ending the frame, so the mode sees that frame's windows. The ImGui
 * collection runs these tests one at a time against the one context, and Dispose destroys it.
 */
using Dalamud.Bindings.ImGui;
using Dalamud.Game.ClientState.GamePad;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;
using XivAccess.PluginUi;
using Xunit;

namespace XivAccess.Tests.PluginUi;

[Collection("ImGui")]
public sealed unsafe class MenuGamepadModeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xivaccess-menu-").FullName;

    public void Dispose()
    {
        ImGuiHost.DestroyContext();
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public void SwitchesControllerNavigationForAnOpenMenuAndCancelClosesIt()
    {
        ImGuiHost.CreateContext();
        using var journal = new Journal(Path.Combine(folder, "session.log"));
        var gamepad = new GamepadState { EnableGamepadNav = false };
        var mode = new MenuGamepadMode(gamepad, new CursorSound(journal, new Configuration()), journal);
        var open = true;

        void Frame(Action? input = null)
        {
            ImGuiHost.NewFrame();
            input?.Invoke();
            if (open)
            {
                // Passing open by ref lets ImGui clear it when the window's close button is
                // pressed.
                ImGui.Begin("A plugin menu###menu", ref open);
                ImGui.End();
            }

            mode.Update();
            ImGuiHost.EndFrame();
        }

        Frame();
        Assert.True(mode.MenuOpen);
        Assert.True(gamepad.EnableGamepadNav);

        // Cancel at the menu's top level, with nothing focused in it, presses its close button.
        Frame(() => ImGuiHost.PressKey(ImGuiKey.GamepadFaceRight));
        // The press is given in one frame, and the close shows in open only after the next frame
        // has run.
        Frame();
        Assert.False(open);

        // Gone for a whole frame: navigation is handed back.
        Frame();
        Frame();
        Assert.False(mode.MenuOpen);
        Assert.False(gamepad.EnableGamepadNav);
    }
}
