using System.Collections.Generic;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// _CharaMakeHelp is a child panel opened from a chargen window. It must be
    /// visible to KeyGate as its own canonical addon; the manager's name helpers
    /// only resolve a fixed list of known root menus.
    /// </summary>
    internal static class CharaMakeHelp
    {
        private const string AddonName = "_CharaMakeHelp";

        public static unsafe AtkUnitBase* Window()
        {
            // Returns null whenever the manager, the addon or its readiness is missing.
            var gui = RaptureAtkUnitManager.Instance();
            if (gui == null) return null;
            var addon = gui->GetAddonByName(AddonName);
            // A loaded but hidden or unready panel counts as absent.
            return addon != null && addon->IsReady && addon->IsVisible ? addon : null;
        }

        public static unsafe string Read(AtkUnitBase* panel, List<(uint NodeId, string Key)> scratch)
        {
            if (panel == null) return string.Empty;
            // Any exception while reading counts as no text, matching a null panel.
            try { return NodeText.CollectContext(panel, scratch); }
            catch { return string.Empty; }
        }
    }
}
