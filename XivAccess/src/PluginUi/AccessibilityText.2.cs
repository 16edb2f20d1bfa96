/*
 * Supplies the plugin interface's localized text by looking up named entries in one embedded
 * resource set, resolved for the current UI culture each time a member is read. Plain properties
 * return the entry, or an empty string when the key is absent, so callers never receive null. The
 * formatting methods fill a template with the given values. Most of them format with the UI
 * culture, and two fall back to a bare placeholder template so that the inserted values are still
 * returned when the entry is missing.
 */
namespace XivAccess.PluginUi;

/// <summary>
/// Strings from the AccessibilityText resources.
/// </summary>
internal static class AccessibilityText
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name, and the lookup searches only
    /// this class's own assembly. Culture-specific satellite resources are tried first, then the
    /// neutral resources.
    /// </summary>
    private static readonly System.Resources.ResourceManager Resources = new(
        "XivAccess.PluginUi.AccessibilityText",
        typeof(AccessibilityText).Assembly);

    /// <summary>
    /// Each read makes a fresh GetString call with the thread's current UI culture, so a culture
    /// change takes effect on the next read. A key missing from every resource set gives null,
    /// which becomes an empty string here.
    /// </summary>
    public static string SettingsPanelEntry => Resources.GetString("SettingsPanelEntry") ?? string.Empty;
    public static string ItemSlot => Resources.GetString("ItemSlot") ?? string.Empty;
    public static string ChatNoticesStopped => Resources.GetString("ChatNoticesStopped") ?? string.Empty;
    public static string Checked => Resources.GetString("Checked") ?? string.Empty;
    public static string NotChecked => Resources.GetString("NotChecked") ?? string.Empty;
    public static string InstallerCategoryHint => Resources.GetString("InstallerCategoryHint") ?? string.Empty;
    public static string InstallerRowHint => Resources.GetString("InstallerRowHint") ?? string.Empty;
    /// <summary>
    /// The fallback template "{0}" makes a missing entry return the action text unchanged, so
    /// action "Remove" gives "Remove". No format provider is passed, so the current formatting
    /// culture applies rather than the UI culture used by the value methods below.
    /// </summary>
    public static string InstallerActionHint(string action) => string.Format(Resources.GetString("InstallerActionHint") ?? "{0}", action);
    public static string SoundsSection => Resources.GetString("SoundsSection") ?? string.Empty;
    public static string SpeechTab => Resources.GetString("SpeechTab") ?? string.Empty;
    public static string NavigationTab => Resources.GetString("NavigationTab") ?? string.Empty;
    /// <summary>
    /// From here on most settings come as a name paired with a "...Description" entry of the same
    /// prefix, linked only by key name.
    /// </summary>
    public static string CombatMessagesSection => Resources.GetString("CombatMessagesSection") ?? string.Empty;
    public static string CombatMessagesIntroduction => Resources.GetString("CombatMessagesIntroduction") ?? string.Empty;
    public static string ProgressMessages => Resources.GetString("ProgressMessages") ?? string.Empty;
    public static string ProgressMessagesDescription => Resources.GetString("ProgressMessagesDescription") ?? string.Empty;
    public static string LootNotices => Resources.GetString("LootNotices") ?? string.Empty;
    public static string LootNoticesDescription => Resources.GetString("LootNoticesDescription") ?? string.Empty;
    public static string CombatState => Resources.GetString("CombatState") ?? string.Empty;
    public static string CombatStateDescription => Resources.GetString("CombatStateDescription") ?? string.Empty;
    public static string PlayerHealth => Resources.GetString("PlayerHealth") ?? string.Empty;
    public static string PlayerHealthDescription => Resources.GetString("PlayerHealthDescription") ?? string.Empty;
    public static string TargetHealth => Resources.GetString("TargetHealth") ?? string.Empty;
    public static string TargetHealthDescription => Resources.GetString("TargetHealthDescription") ?? string.Empty;
    public static string EnemyCasts => Resources.GetString("EnemyCasts") ?? string.Empty;
    public static string EnemyCastsDescription => Resources.GetString("EnemyCastsDescription") ?? string.Empty;
    public static string CombatBegan => Resources.GetString("CombatBegan") ?? string.Empty;
    public static string CombatEnded => Resources.GetString("CombatEnded") ?? string.Empty;
    public static string CombatFeedbackStopped => Resources.GetString("CombatFeedbackStopped") ?? string.Empty;
    /// <summary>
    /// Both numbers are formatted with the UI culture. If the entry is missing, the template is
    /// empty and the result is an empty string, not the raw numbers. A template with a placeholder
    /// index above {1} would make string.Format throw a FormatException.
    /// </summary>
    public static string PlayerHealthValue(uint current, uint maximum) => string.Format(System.Globalization.CultureInfo.CurrentUICulture, Resources.GetString("PlayerHealthValue") ?? string.Empty, current, maximum);
    public static string TargetHealthValue(string name, int threshold) => string.Format(System.Globalization.CultureInfo.CurrentUICulture, Resources.GetString("TargetHealthValue") ?? string.Empty, name, threshold);
    /// <summary>
    /// Follows the same pattern as the two methods above, with name inserted as {0} and action as
    /// {1}.
    /// </summary>
    public static string EnemyCastValue(string name, string action) => string.Format(System.Globalization.CultureInfo.CurrentUICulture, Resources.GetString("EnemyCastValue") ?? string.Empty, name, action);
    /// <summary>
    /// The sound settings use the same name-and-description pairing, with separate volume entries
    /// for the pathfinder, NPC, tracking and wall sonar sounds.
    /// </summary>
    public static string SoundsIntroduction => Resources.GetString("SoundsIntroduction") ?? string.Empty;
    public static string PathfinderSound => Resources.GetString("PathfinderSound") ?? string.Empty;
    public static string PathfinderSoundDescription => Resources.GetString("PathfinderSoundDescription") ?? string.Empty;
    public static string PathfinderVolume => Resources.GetString("PathfinderVolume") ?? string.Empty;
    public static string PathfinderVolumeDescription => Resources.GetString("PathfinderVolumeDescription") ?? string.Empty;
    public static string NpcSounds => Resources.GetString("NpcSounds") ?? string.Empty;
    public static string NpcSoundsDescription => Resources.GetString("NpcSoundsDescription") ?? string.Empty;
    public static string NpcVolume => Resources.GetString("NpcVolume") ?? string.Empty;
    public static string NpcVolumeDescription => Resources.GetString("NpcVolumeDescription") ?? string.Empty;
    public static string TrackingSound => Resources.GetString("TrackingSound") ?? string.Empty;
    public static string TrackingSoundDescription => Resources.GetString("TrackingSoundDescription") ?? string.Empty;
    public static string TrackingVolume => Resources.GetString("TrackingVolume") ?? string.Empty;
    public static string TrackingVolumeDescription => Resources.GetString("TrackingVolumeDescription") ?? string.Empty;
    public static string TrackingSoftTargets => Resources.GetString("TrackingSoftTargets") ?? string.Empty;
    public static string TrackingSoftTargetsDescription => Resources.GetString("TrackingSoftTargetsDescription") ?? string.Empty;
    public static string WallSonar => Resources.GetString("WallSonar") ?? string.Empty;
    public static string WallSonarDescription => Resources.GetString("WallSonarDescription") ?? string.Empty;
    public static string WallSonarVolume => Resources.GetString("WallSonarVolume") ?? string.Empty;
    public static string WallSonarVolumeDescription => Resources.GetString("WallSonarVolumeDescription") ?? string.Empty;
    /// <summary>"3 of 24".</summary>
    public static string Position(int index, int count)
        => string.Format(System.Globalization.CultureInfo.CurrentUICulture,
            Resources.GetString("ItemPosition") ?? "{0} of {1}", index, count);
}
