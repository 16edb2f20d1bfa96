using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// The birth-day chooser's nodes are anonymous; its operative prose is the
    /// TurnDescription caption and the speech-bubble text already routed through
    /// Freetext. This structural panel catches an installed caption swap whose
    /// duplicate copy is not the focused fragment.
    /// </summary>
    internal sealed class CharaMakeBirthDay : IAddonHandler
    {
        private readonly ScreenPanel panel;

        public CharaMakeBirthDay(Journalist log)
        {
            // The panel remembers the last prose per addon pointer so unchanged text is not
            // repeated.
            panel = new ScreenPanel("birthday", log);
        }

        public string AddonName => "_CharaMakeBirthDay";

        /// <summary>
        /// Claims every text node, since the nodes are anonymous and cannot be picked out by id.
        /// </summary>
        public bool OwnsTextNode(uint nodeId) => true;

        public unsafe bool WindowChanged(AtkUnitBase* addon) => addon != null && panel.Changed((nint)addon, Read(addon));

        public unsafe void Refine(in FocusContext context, Announcement announcement)
        {
            if (context.Addon == null) return;
            panel.Watch((nint)context.Addon);
            // Fresh is expected to yield prose only when it differs from what was last delivered
            // for this addon.
            announcement.ScreenProse = panel.Fresh((nint)context.Addon, Read(context.Addon));
        }

        public void Forget() => panel.Forget();

        private static unsafe string Read(AtkUnitBase* addon)
        {
            // Any exception while reading nodes counts as no text rather than stopping the focus
            // pass.
            try { return NodeText.CollectContext(addon, new List<(uint, string)>()); }
            catch { return string.Empty; }
        }
    }
}
