namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// The chargen progress strip. Tab activation is not a refocus on this addon,
    /// and its alert text arrives just after the handler runs, so the same manager
    /// pass must start a short settlement window.
    /// </summary>
    internal sealed class CharaMakeProgress : IAddonHandler
    {
        /// <summary>
        /// Refine does nothing here; the handler exists to report this addon name and its settle
        /// time.
        /// </summary>
        public string AddonName => "_CharaMakeProgress";

        // The activation event precedes the hover state by a few ticks and the sheet's
        // sequence node updates one tick after that.
        public int SettleTicks => 20;

        public void Refine(in FocusContext context, Announcement announcement)
        {
        }
    }
}
