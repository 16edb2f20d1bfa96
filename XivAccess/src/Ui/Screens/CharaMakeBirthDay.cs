using System;
using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens;

// The birthday picker. Its text is read as one panel and spoken when it changes.
internal sealed class CharaMakeBirthDay : IAddonHandler
{
    private readonly ScreenPanel panel;

    public CharaMakeBirthDay(Journalist log)
    {
        panel = new ScreenPanel("birthday", log);
    }

    public string AddonName
    {
        get { return "_CharaMakeBirthDay"; }
    }

    // Every text node.
    public bool OwnsTextNode(uint nodeId)
    {
        // The whole window is read as one panel, so every text node is claimed.
        return true;
    }

    public unsafe bool WindowChanged(AtkUnitBase* addon)
    {
        // The addon address keys the panel's record of the text last read.
        return addon != null && panel.Changed((nint)addon, Read(addon));
    }

    public unsafe void Refine(in FocusContext context, Announcement announcement)
    {
        if (context.Addon == null)
        {
            return;
        }
        // The addon is watched before its text is compared, using the same address key.
        panel.Watch((nint)context.Addon);
        announcement.ScreenProse = panel.Fresh((nint)context.Addon, Read(context.Addon), "");
    }

    public void Forget()
    {
        panel.Forget();
    }

    // All of the window's text, or nothing when it cannot be read.
    private static unsafe string Read(AtkUnitBase* addon)
    {
        // A failure while reading the nodes becomes empty text instead of breaking focus handling.
        try
        {
            return NodeText.CollectContext(addon, new List<(uint NodeId, string Text)>(), null);
        }
        catch
        {
            return string.Empty;
        }
    }
}
