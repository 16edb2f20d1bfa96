using System;
using Dalamud.Bindings.ImGui;
using Dalamud.Plugin.Services;
using XivAccess.Diagnostics;

namespace XivAccess.PluginUi;

// Observes ImGui's window state once per frame. It switches Dalamud's gamepad navigation on
// while a plugin menu is open and, when ImGui handles the gamepad itself, maps the cancel
// button to the focused menu's close button.
internal sealed class MenuGamepadMode
{
    /// <summary>
    /// Values named previous* describe the prior frame and are compared in HandleBack, so they must
    /// be written after the cancel check.
    /// </summary>
    private readonly IGamepadState gamepad;
    private readonly CursorSound sound;
    private readonly Journal journal;
    private uint previousNavWindow;
    private bool previousAtTopLevel;
    private bool previousAtModal;
    private bool wasMenuOpen;
    private bool settingsFocusFallbackLogged;
    private bool failed;

    public MenuGamepadMode(IGamepadState gamepad, CursorSound sound, Journal journal)
    {
        this.gamepad = gamepad;
        this.sound = sound;
        this.journal = journal;
    }

    public bool MenuOpen { get; private set; }

    public unsafe bool Update()
    {
        // After any exception the class stops touching ImGui and keeps reporting the last known
        // menu state.
        if (failed)
        {
            return MenuOpen;
        }

        try
        {
            var context = ImGui.GetCurrentContext().Handle;
            if (context == null)
            {
                // Without a context MenuOpen is left unchanged from the previous frame.
                return false;
            }

            var frame = context->FrameCount;
            var open = false;
            // A window drawn in this frame or the one before counts, so a menu does not flicker
            // closed between frames.
            for (var index = 0; index < context->Windows.Size; index++)
            {
                if (IsMenuWindow(context->Windows[index].Handle, frame))
                {
                    open = true;
                    break;
                }
            }

            var settings = ImGuiP.FindWindowByName((ImU8String)"###XlSettings2").Handle;
            var focusedWindow = context->NavWindow;
            var navItemId = context->NavId;
            // Only consulted when no ordinary menu is open; the settings window may be excluded by
            // IsMenuWindow's checks.
            if (!open && IsFocusedSettings(settings, focusedWindow, navItemId, frame))
            {
                // The Dalamud Settings window also counts as an open menu while it, or a direct
                // child of it, holds navigation focus.
                open = true;
                if (!settingsFocusFallbackLogged)
                {
                    settingsFocusFallbackLogged = true;
                    Note($"[imgui] focused Dalamud Settings fallback: frame={frame} " +
                         $"lastActive={settings->LastFrameActive} hidden={settings->Hidden} " +
                         $"close={settings->HasCloseButton} flags=0x{(int)settings->Flags:x}");
                }
            }

            // The fallback log line re-arms once the settings window is gone or inactive, so each
            // new visit is logged once.
            if (settings == null || settings->LastFrameActive < frame - 1)
            {
                settingsFocusFallbackLogged = false;
            }

            MenuOpen = open;

            var desired = open;
            // Navigation is switched off only if this class saw a menu open last frame, so a
            // setting made elsewhere while no menu was open is left alone.
            if (desired != gamepad.EnableGamepadNav &&
                (desired || wasMenuOpen))
            {
                gamepad.EnableGamepadNav = desired;
                Note(desired ? "[imgui] enabled gamepad navigation for an open ImGui window" :
                    "[imgui] disabled gamepad navigation after the last ImGui window closed");
            }

            wasMenuOpen = open;

            var nativeCapture = (context->IO.ConfigFlags &
                                 ImGuiConfigFlags.NavEnableGamepad) != 0;
            // Cancel is mapped only when ImGui reads the gamepad itself; otherwise the caller is
            // told a menu is open through the return value.
            if (open && nativeCapture && ImGui.IsKeyPressed(ImGuiKey.GamepadFaceRight))
            {
                sound.Cancel();
                HandleBack(context, frame);
            }

            // Read again after HandleBack, which may have changed navigation state for this frame.
            var navWindow = context->NavWindow;
            previousNavWindow = navWindow == null ? 0 : navWindow->ID;
            var rootBack = navWindow != null && navWindow == navWindow->RootWindow &&
                           context->NavLayer == ImGuiNavLayer.MainLayer &&
                           context->ActiveId == 0 && IsMenuWindow(navWindow, frame);
            // Recorded for the next frame's HandleBack, which requires the same condition to have
            // held a frame earlier.
            previousAtTopLevel = rootBack && context->OpenPopupStack.Size == 0;
            previousAtModal = rootBack && context->OpenPopupStack.Size > 0 &&
                              (navWindow->Flags & ImGuiWindowFlags.Modal) != 0;
            // Report an open menu only when ImGui's own gamepad navigation is not already
            // handling it.
            return open && !nativeCapture;
        }
        catch (Exception error)
        {
            failed = true;
            Note("[imgui] automatic gamepad mode disabled after " + error.GetType().Name);
            return MenuOpen;
        }
    }

    // Cancel reaches a menu's close button only when the same root window held focus in the
    // previous frame, with no active item, no nav item and no pending activation.
    private unsafe void HandleBack(ImGuiContext* context, int frame)
    {
        var navWindow = context->NavWindow;
        if (navWindow == null || !IsMenuWindow(navWindow, frame))
        {
            return;
        }

        if (!previousAtTopLevel && !previousAtModal)
        {
            return;
        }

        if (previousNavWindow != navWindow->ID || navWindow != navWindow->RootWindow ||
            context->NavLayer != ImGuiNavLayer.MainLayer || context->ActiveId != 0)
        {
            return;
        }

        // A modal window needs its popup open; any other menu needs no popup competing for the D-pad.
        if (previousAtTopLevel && context->OpenPopupStack.Size != 0)
        {
            return;
        }

        if (previousAtModal && (context->OpenPopupStack.Size == 0 ||
            (navWindow->Flags & ImGuiWindowFlags.Modal) == 0))
        {
            return;
        }

        // A live nav item means cancel should back out of it, and a pending activation must not be
        // overwritten.
        if (context->NavId != 0 || context->NavNextActivateId != 0)
        {
            return;
        }

        // ImGuiWindow::ID is already salted with the path, so this is the close button's ID_Key.
        var closeButton = ImGuiP.GetIDWithSeed((ImU8String)"#CLOSE", navWindow->ID);
        // Queues activation for ImGui's next navigation update instead of closing the window
        // directly.
        context->NavNextActivateId = closeButton;
        context->NavNextActivateFlags = ImGuiActivateFlags.None;
        Note($"[imgui] queued native close button 0x{closeButton:x8} for window 0x{navWindow->ID:x8}");
    }

    private static unsafe bool IsMenuWindow(ImGuiWindow* window, int frame)
    {
        // Only closable, visible windows active this frame or last qualify.
        if (window == null ||
            window->LastFrameActive < frame - 1 ||
            window->Hidden != 0 ||
            window->HasCloseButton == 0)
        {
            return false;
        }

        // Child windows, tooltips and windows without a title bar, mouse input or navigation
        // are not menus.
        const ImGuiWindowFlags NonMenuFlags =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoMouseInputs |
            ImGuiWindowFlags.NoNavInputs | ImGuiWindowFlags.NoNavFocus |
            ImGuiWindowFlags.ChildWindow | ImGuiWindowFlags.Tooltip;
        return (window->Flags & NonMenuFlags) == 0;
    }

    // The settings window counts only while it is active, visible and not excluded by its flags,
    // a nav item is set, and it or a direct child of it holds focus.
    private static unsafe bool IsFocusedSettings(ImGuiWindow* settings, ImGuiWindow* focused,
        uint itemId, int frame)
    {
        if (settings == null || focused == null || itemId == 0 ||
            settings->LastFrameActive < frame - 1 || settings->Hidden != 0)
        {
            return false;
        }

        const ImGuiWindowFlags BlockedFlags =
            ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoMouseInputs |
            ImGuiWindowFlags.NoNavInputs | ImGuiWindowFlags.NoNavFocus |
            ImGuiWindowFlags.ChildWindow | ImGuiWindowFlags.Tooltip;
        if ((settings->Flags & BlockedFlags) != 0)
        {
            return false;
        }

        // Only one level of nesting is checked; a grandchild holding focus does not count.
        return focused == settings || focused->ParentWindow == settings;
    }

    // Logging must never break the frame, so failures to write are swallowed.
    private void Note(string message)
    {
        try
        {
            journal.Line(message);
        }
        catch
        {
        }
    }
}
