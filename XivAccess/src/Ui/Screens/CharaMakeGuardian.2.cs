using FFXIVClientStructs.FFXIV.Component.GUI;

namespace XivAccess.Ui.Screens
{
    /// <summary>
    /// CharaMakeGuardian's live addon page has three controls — category,
    /// deity, and a Help button. The detailed description belongs to the
    /// selected deity's Sect icon node, not the Help button or the page prose.
    /// Only the deity widget carries that icon, so refining fresh focus keeps
    /// the Help path clean.
    /// </summary>
    internal sealed class CharaMakeGuardian : IAddonHandler
    {
        private readonly Journalist log;
        /// <summary>
        /// Never null after construction; every diagnostic line from this handler goes through it.
        /// </summary>
        public CharaMakeGuardian(Journalist log) { this.log = log; }
        public string AddonName => "_CharaMakeGuardian";

        public unsafe void Refine(in FocusContext context, Announcement announcement)
        {
            // Only a focus that already has a label can get a description added.
            if (string.IsNullOrWhiteSpace(announcement.Label)) return;
            // Every descendant of the focused deity petal resolves through its
            // component owner. The one icon that has a game-owned description
            // is the Sect deity icon.
            foreach (var found in IconPicture.ContentIcons(context.Widget))
            {
                // Icons without a game description are skipped; the first icon that has one ends
                // the search.
                var description = WidgetName.GameNames.DescriptionFor(found.IconId);
                if (description == null) continue;

                // A description that is already set is kept.
                if (string.IsNullOrWhiteSpace(announcement.Description))
                    announcement.Description = description;
                // Logged even when an existing description is kept.
                log.Invoke($"    [deity] icon {found.IconId} has the game's own description, {description.Length} characters");
                return;
            }
        }
    }
}
