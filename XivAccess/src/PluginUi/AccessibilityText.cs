/*
 * Supplies the localized strings for the plugin's accessibility interface from one embedded
 * resource table, mostly keyed by each member's own name. Plain labels return the looked-up text,
 * or empty when the key is absent. Parameterized entries fill a looked-up composite format string
 * with arguments formatted for the current UI culture. Sizes and durations share one path: each
 * bound is rounded to two significant figures, the largest unit where it still reads as at least
 * one is chosen, and a low and high bound are joined into a range or collapsed to one value when
 * they print alike.
 */
namespace XivAccess.PluginUi;

using System.Globalization;
using System.Resources;

/// <summary>
/// All members are static, and the only state is the shared resource manager field.
/// </summary>
internal static class AccessibilityText
{
    /// <summary>
    /// Reads the embedded resource set with this base name from the plugin's own assembly;
    /// GetString resolves against the current UI culture, falls back through parent cultures to the
    /// neutral resources, and returns null for a key none of them holds.
    /// </summary>
    private static readonly ResourceManager Resources = new("XivAccess.PluginUi.AccessibilityText", typeof(AccessibilityText).Assembly);

    /// <summary>
    /// Each label does a fresh lookup on every read, so a change of UI culture shows on the next
    /// access; a missing key gives an empty string rather than null.
    /// </summary>
    public static string SettingsPanelEntry => Resources.GetString(nameof(SettingsPanelEntry)) ?? string.Empty;
    public static string ItemSlot => Resources.GetString(nameof(ItemSlot)) ?? string.Empty;
    public static string ChatNoticesStopped => Resources.GetString(nameof(ChatNoticesStopped)) ?? string.Empty;
    public static string Checked => Resources.GetString(nameof(Checked)) ?? string.Empty;
    public static string NotChecked => Resources.GetString(nameof(NotChecked)) ?? string.Empty;
    public static string InstallerCategoryHint => Resources.GetString(nameof(InstallerCategoryHint)) ?? string.Empty;
    public static string InstallerRowHint => Resources.GetString(nameof(InstallerRowHint)) ?? string.Empty;

    public static string InstallerActionHint(string action)
    {
        // This one formats with the thread's current culture instead of the UI culture, and when
        // the key is missing the "{0}" fallback returns the action text on its own.
        return string.Format(Resources.GetString(nameof(InstallerActionHint)) ?? "{0}", action);
    }

    public static string SoundsSection => Resources.GetString(nameof(SoundsSection)) ?? string.Empty;
    public static string SpeechTab => Resources.GetString(nameof(SpeechTab)) ?? string.Empty;
    public static string NavigationTab => Resources.GetString(nameof(NavigationTab)) ?? string.Empty;
    public static string CombatMessagesSection => Resources.GetString(nameof(CombatMessagesSection)) ?? string.Empty;
    public static string CombatMessagesIntroduction => Resources.GetString(nameof(CombatMessagesIntroduction)) ?? string.Empty;
    public static string SpeakOutOfFocus => Resources.GetString(nameof(SpeakOutOfFocus)) ?? string.Empty;
    public static string SpeakOutOfFocusDescription => Resources.GetString(nameof(SpeakOutOfFocusDescription)) ?? string.Empty;
    public static string ReadPluginWindows => Resources.GetString(nameof(ReadPluginWindows)) ?? string.Empty;
    public static string ReadPluginWindowsDescription => Resources.GetString(nameof(ReadPluginWindowsDescription)) ?? string.Empty;
    public static string TroubleshootingSection => Resources.GetString(nameof(TroubleshootingSection)) ?? string.Empty;
    public static string TroubleshootingIntroduction => Resources.GetString(nameof(TroubleshootingIntroduction)) ?? string.Empty;
    public static string DeveloperMode => Resources.GetString(nameof(DeveloperMode)) ?? string.Empty;
    public static string DeveloperModeDescription => Resources.GetString(nameof(DeveloperModeDescription)) ?? string.Empty;

    public static string DeveloperModeNeeded(string command)
    {
        // When the key is missing, the "{0}" fallback returns just the command, so the caller
        // still gets readable text instead of an empty string.
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString(nameof(DeveloperModeNeeded)) ?? "{0}", command);
    }

    // Combat awareness
    public static string ProgressMessages => Resources.GetString(nameof(ProgressMessages)) ?? string.Empty;
    public static string ProgressMessagesDescription => Resources.GetString(nameof(ProgressMessagesDescription)) ?? string.Empty;
    public static string LootNotices => Resources.GetString(nameof(LootNotices)) ?? string.Empty;
    public static string LootNoticesDescription => Resources.GetString(nameof(LootNoticesDescription)) ?? string.Empty;
    public static string CombatState => Resources.GetString(nameof(CombatState)) ?? string.Empty;
    public static string CombatStateDescription => Resources.GetString(nameof(CombatStateDescription)) ?? string.Empty;
    public static string PlayerHealth => Resources.GetString(nameof(PlayerHealth)) ?? string.Empty;
    public static string PlayerHealthDescription => Resources.GetString(nameof(PlayerHealthDescription)) ?? string.Empty;
    public static string TargetHealth => Resources.GetString(nameof(TargetHealth)) ?? string.Empty;
    public static string TargetHealthDescription => Resources.GetString(nameof(TargetHealthDescription)) ?? string.Empty;
    public static string EnemyCasts => Resources.GetString(nameof(EnemyCasts)) ?? string.Empty;
    public static string EnemyCastsDescription => Resources.GetString(nameof(EnemyCastsDescription)) ?? string.Empty;
    public static string CombatBegan => Resources.GetString(nameof(CombatBegan)) ?? string.Empty;
    public static string CombatEnded => Resources.GetString(nameof(CombatEnded)) ?? string.Empty;
    public static string CombatFeedbackStopped => Resources.GetString(nameof(CombatFeedbackStopped)) ?? string.Empty;

    public static string PlayerHealthValue(uint current, uint maximum)
    {
        // With an empty fallback a missing key gives an empty result; the resource pattern may use
        // {0} and {1}, and a higher placeholder would make string.Format throw FormatException.
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString(nameof(PlayerHealthValue)) ?? string.Empty, current, maximum);
    }

    public static string TargetHealthValue(string name, int threshold)
    {
        // The threshold is inserted exactly as passed, so any wording around it comes from the
        // resource pattern.
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString(nameof(TargetHealthValue)) ?? string.Empty, name, threshold);
    }

    public static string EnemyCastValue(string name, string action)
    {
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString(nameof(EnemyCastValue)) ?? string.Empty, name, action);
    }

    // Sounds
    public static string SoundsIntroduction => Resources.GetString(nameof(SoundsIntroduction)) ?? string.Empty;
    public static string PathfinderSound => Resources.GetString(nameof(PathfinderSound)) ?? string.Empty;
    public static string PathfinderSoundDescription => Resources.GetString(nameof(PathfinderSoundDescription)) ?? string.Empty;
    public static string PathfinderVolume => Resources.GetString(nameof(PathfinderVolume)) ?? string.Empty;
    public static string PathfinderVolumeDescription => Resources.GetString(nameof(PathfinderVolumeDescription)) ?? string.Empty;
    public static string PathfinderFastInterval => Resources.GetString(nameof(PathfinderFastInterval)) ?? string.Empty;
    public static string PathfinderFastIntervalDescription => Resources.GetString(nameof(PathfinderFastIntervalDescription)) ?? string.Empty;
    public static string PathfinderSlowInterval => Resources.GetString(nameof(PathfinderSlowInterval)) ?? string.Empty;
    public static string PathfinderSlowIntervalDescription(float farYalms)
    {
        // F0 rounds the distance to a whole number before it is inserted, e.g. 12.6 becomes "13".
        return Format(nameof(PathfinderSlowIntervalDescription), farYalms.ToString("F0", CultureInfo.CurrentUICulture));
    }

    public static string Seconds(float seconds)
    {
        // F2 keeps two decimals, e.g. 0.5 becomes "0.50" in an English culture, and the result
        // fills the same UnitSeconds pattern that DurationRange uses.
        return Format("UnitSeconds", seconds.ToString("F2", CultureInfo.CurrentUICulture));
    }

    public static string NpcSounds => Resources.GetString(nameof(NpcSounds)) ?? string.Empty;
    public static string NpcSoundsDescription => Resources.GetString(nameof(NpcSoundsDescription)) ?? string.Empty;
    public static string NpcVolume => Resources.GetString(nameof(NpcVolume)) ?? string.Empty;
    public static string NpcVolumeDescription => Resources.GetString(nameof(NpcVolumeDescription)) ?? string.Empty;
    public static string TrackingSound => Resources.GetString(nameof(TrackingSound)) ?? string.Empty;
    public static string TrackingSoundDescription => Resources.GetString(nameof(TrackingSoundDescription)) ?? string.Empty;
    public static string TrackingVolume => Resources.GetString(nameof(TrackingVolume)) ?? string.Empty;
    public static string TrackingVolumeDescription => Resources.GetString(nameof(TrackingVolumeDescription)) ?? string.Empty;
    public static string TrackingSoftTargets => Resources.GetString(nameof(TrackingSoftTargets)) ?? string.Empty;
    public static string TrackingSoftTargetsDescription => Resources.GetString(nameof(TrackingSoftTargetsDescription)) ?? string.Empty;
    public static string GameSoundSpatial => Resources.GetString(nameof(GameSoundSpatial)) ?? string.Empty;
    public static string GameSoundSpatialDescription => Resources.GetString(nameof(GameSoundSpatialDescription)) ?? string.Empty;
    public static string GameSoundSpatialOn => Resources.GetString(nameof(GameSoundSpatialOn)) ?? string.Empty;
    public static string GameSoundSpatialOff => Resources.GetString(nameof(GameSoundSpatialOff)) ?? string.Empty;
    public static string GameSoundSpatialUnavailable => Resources.GetString(nameof(GameSoundSpatialUnavailable)) ?? string.Empty;
    public static string WallSonar => Resources.GetString(nameof(WallSonar)) ?? string.Empty;
    public static string WallSonarDescription => Resources.GetString(nameof(WallSonarDescription)) ?? string.Empty;
    public static string WallSonarVolume => Resources.GetString(nameof(WallSonarVolume)) ?? string.Empty;
    public static string WallSonarVolumeDescription => Resources.GetString(nameof(WallSonarVolumeDescription)) ?? string.Empty;

    // Navigation maps
    public static string RouteMapsSection => Resources.GetString(nameof(RouteMapsSection)) ?? string.Empty;
    public static string RouteMapsIntroduction => Resources.GetString(nameof(RouteMapsIntroduction)) ?? string.Empty;
    public static string MapsCurrentZone => Resources.GetString(nameof(MapsCurrentZone)) ?? string.Empty;
    public static string MapsCurrentZoneDescription => Resources.GetString(nameof(MapsCurrentZoneDescription)) ?? string.Empty;
    public static string MapsKeepVisited => Resources.GetString(nameof(MapsKeepVisited)) ?? string.Empty;
    public static string MapsKeepVisitedDescription => Resources.GetString(nameof(MapsKeepVisitedDescription)) ?? string.Empty;
    public static string MapsPrepareAll => Resources.GetString(nameof(MapsPrepareAll)) ?? string.Empty;
    public static string MapsPrepareAllDescription => Resources.GetString(nameof(MapsPrepareAllDescription)) ?? string.Empty;
    public static string MapsNotInstalledNote => Resources.GetString(nameof(MapsNotInstalledNote)) ?? string.Empty;
    public static string MapsEstimatePending => Resources.GetString(nameof(MapsEstimatePending)) ?? string.Empty;
    public static string MapsStart => Resources.GetString(nameof(MapsStart)) ?? string.Empty;
    public static string MapsStartDescription => Resources.GetString(nameof(MapsStartDescription)) ?? string.Empty;
    public static string MapsPause => Resources.GetString(nameof(MapsPause)) ?? string.Empty;
    public static string MapsPauseDescription => Resources.GetString(nameof(MapsPauseDescription)) ?? string.Empty;
    public static string MapsResume => Resources.GetString(nameof(MapsResume)) ?? string.Empty;
    public static string MapsResumeDescription => Resources.GetString(nameof(MapsResumeDescription)) ?? string.Empty;
    public static string MapsConfirmDelete => Resources.GetString(nameof(MapsConfirmDelete)) ?? string.Empty;
    public static string MapsKeepStored => Resources.GetString(nameof(MapsKeepStored)) ?? string.Empty;
    public static string MapsKeepStoredDescription => Resources.GetString(nameof(MapsKeepStoredDescription)) ?? string.Empty;
    public static string MapsStatusNoStore => Resources.GetString(nameof(MapsStatusNoStore)) ?? string.Empty;
    public static string MapsStatusDeleting => Resources.GetString(nameof(MapsStatusDeleting)) ?? string.Empty;
    public static string MapsZoneNone => Resources.GetString(nameof(MapsZoneNone)) ?? string.Empty;
    public static string MapsZoneReading => Resources.GetString(nameof(MapsZoneReading)) ?? string.Empty;
    public static string MapsZonePausedCombat => Resources.GetString(nameof(MapsZonePausedCombat)) ?? string.Empty;
    public static string MapsZoneSlowMoving => Resources.GetString(nameof(MapsZoneSlowMoving)) ?? string.Empty;
    public static string MapsZoneReady => Resources.GetString(nameof(MapsZoneReady)) ?? string.Empty;
    public static string MapsZoneFailed => Resources.GetString(nameof(MapsZoneFailed)) ?? string.Empty;
    public static string MapsPreparePaused => Resources.GetString(nameof(MapsPreparePaused)) ?? string.Empty;
    public static string MapsPrepareStopped => Resources.GetString(nameof(MapsPrepareStopped)) ?? string.Empty;
    public static string MapsDeleteStored => Resources.GetString(nameof(MapsDeleteStored)) ?? string.Empty;
    public static string MapsDeleteStoredKeepsCurrent => Resources.GetString(nameof(MapsDeleteStoredKeepsCurrent)) ?? string.Empty;
    public static string MapsDeleteStoredStopsPreparing => Resources.GetString(nameof(MapsDeleteStoredStopsPreparing)) ?? string.Empty;
    public static string MapsDeleteStoredConfirm => Resources.GetString(nameof(MapsDeleteStoredConfirm)) ?? string.Empty;
    public static string MapsDeleteStoredCancelDescription => Resources.GetString(nameof(MapsDeleteStoredCancelDescription)) ?? string.Empty;

    public static string MapsCurrentZoneCost(string time, string disk)
    {
        return Format(nameof(MapsCurrentZoneCost), time, disk);
    }

    public static string MapsKeepVisitedCost(string zone, int zones, string total)
    {
        // The zone count goes through Count for culture grouping, so 1234 prints as "1,234" in an
        // English culture, while the zone and total strings are inserted as given.
        return Format(nameof(MapsKeepVisitedCost), zone, Count(zones), total);
    }

    public static string MapsPrepareAllCost(int zones, string disk, string time)
    {
        return Format(nameof(MapsPrepareAllCost), Count(zones), disk, time);
    }

    public static string MapsConfirmDeleteDescription(int zones, string disk)
    {
        // These three share one argument shape, count first and then the disk text, but read
        // different keys, so each can word the same numbers differently.
        return Format(nameof(MapsConfirmDeleteDescription), Count(zones), disk);
    }

    public static string MapsDeleteStoredDescription(int zones, string disk)
    {
        return Format(nameof(MapsDeleteStoredDescription), Count(zones), disk);
    }

    public static string MapsDeleteStoredConfirmDescription(int zones, string disk)
    {
        return Format(nameof(MapsDeleteStoredConfirmDescription), Count(zones), disk);
    }

    public static string MapsZoneBuilding(int percent)
    {
        // The percent is inserted as an int, so any rounding of the progress value happens before
        // this call.
        return Format(nameof(MapsZoneBuilding), percent);
    }

    public static string MapsZonePartial(int percent)
    {
        return Format(nameof(MapsZonePartial), percent);
    }

    public static string MapsPrepared(int prepared, int zones)
    {
        // Both counts are grouped by the UI culture, e.g. 1500 and 2000 become "1,500" and "2,000"
        // in an English culture.
        return Format(nameof(MapsPrepared), Count(prepared), Count(zones));
    }

    public static string MapsPrepareRefused(string needed, string free)
    {
        return Format(nameof(MapsPrepareRefused), needed, free);
    }

    public static string MapsStoredKept(string disk)
    {
        return Format(nameof(MapsStoredKept), disk);
    }

    public static string Size(double bytes)
    {
        // Passing the same value as both bounds makes UnitRange pick one unit and Range collapse
        // the equal numbers, so a single size is printed.
        return SizeRange(bytes, bytes);
    }

    public static string SizeRange(double low, double high)
    {
        // There is no byte unit: anything under a kilobyte stays in kilobytes as a fraction, e.g.
        // 500 bytes is 0.488 KB, printed as 0.49.
        return UnitRange(low, high, new (string Name, double Scale)[] { ("UnitKilobytes", 1024), ("UnitMegabytes", 1024 * 1024), ("UnitGigabytes", 1024.0 * 1024 * 1024) });
    }

    public static string DurationRange(double lowSeconds, double highSeconds)
    {
        // DurationRange(45, 90) puts 90 in minutes as 1.5, but 45 stays in seconds because 0.75
        // minutes is below 1, so the two bounds print in different units.
        return UnitRange(lowSeconds, highSeconds, new (string Name, double Scale)[] { ("UnitSeconds", 1), ("UnitMinutes", 60), ("UnitHours", 3600) });
    }

    private static (string Name, double Scale) UnitFor(double value, (string Name, double Scale)[] units)
    {
        // Walks from the largest unit down but stops before index 0, so units[0] is the floor for
        // small values, zero, negatives and non-finite values (which TwoFigures turns into 0); the
        // array must be non-empty and ordered by rising scale.
        for (var index = units.Length - 1; index > 0; index--)
        {
            // Rounding before comparing lets a value just under a unit move up: 1,045,000 bytes is
            // 0.9966 MB, which rounds to 1.0, so it prints as 1 MB rather than 1000 KB.
            if (TwoFigures(value / units[index].Scale) >= 1)
                return units[index];
        }

        return units[0];
    }

    private static string UnitRange(double low, double high, (string Name, double Scale)[] units)
    {
        // Each bound picks its own unit, so a wide range can span two units.
        var largest = UnitFor(high, units);
        var smallest = UnitFor(low, units);
        // In the same unit both bounds are divided by that scale and Range fills the unit's
        // pattern, e.g. DurationRange(120, 150) gives a 2 to 2.5 range inside UnitMinutes;
        // otherwise each bound is wrapped in its own unit and ValueRange joins the two.
        return smallest.Name == largest.Name
            ? Format(largest.Name, Range(low / largest.Scale, high / largest.Scale))
            : Format("ValueRange", Format(smallest.Name, Number(low / smallest.Scale)), Format(largest.Name, Number(high / largest.Scale)));
    }

    /// <summary>
    /// Rounds to two significant figures with Math.Round's default round-half-to-even, e.g. 3.456
    /// becomes 3.5, 0.04567 becomes 0.046 and 1234 becomes 1200.
    /// </summary>
    public static double TwoFigures(double value)
    {
        // Zero, NaN and infinities return 0, since Log10 of them gives no usable exponent.
        if (!double.IsFinite(value) || value == 0)
            return 0;

        // power is the decimal exponent of the leading digit, e.g. 2 for 125 and -2 for 0.04567.
        var power = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        // Below 10 the value is rounded to 1 - power decimals, which keeps two significant digits;
        // the cap of 15 keeps the digit count within what Math.Round accepts, so values under
        // 1e-14 get 15 decimals instead of throwing.
        if (power < 1)
            return Math.Round(value, Math.Min(15, 1 - power));

        // From 10 upward, dividing by 10^(power-1) leaves a value from 10 to under 100 to round to
        // a whole number; midpoints go to even, so 125 becomes 12.5, rounds to 12, and returns 120
        // rather than 130.
        var scale = Math.Pow(10, power - 1);
        return Math.Round(value / scale) * scale;
    }

    /// <summary>
    /// Compares the printed forms, so bounds that differ only past two significant figures, such as
    /// 1.01 and 1.04, both print as "1" and collapse to that single value.
    /// </summary>
    private static string Range(double low, double high)
    {
        var first = Number(low);
        var second = Number(high);
        return first == second ? second : Format("ValueRange", first, second);
    }

    private static string Number(double value)
    {
        // The custom format shows up to ten decimals with no trailing zeros and no digit grouping,
        // so 1200 prints as "1200" and 1.0 as "1".
        return TwoFigures(value).ToString("0.##########", CultureInfo.CurrentUICulture);
    }

    private static string Count(int value)
    {
        // N0 drops any decimals and adds the UI culture's group separators.
        return value.ToString("N0", CultureInfo.CurrentUICulture);
    }

    private static string Format(string name, params object[] arguments)
    {
        // Shared by the composite helpers: a missing key gives an empty pattern and so an empty
        // result, while a pattern naming more placeholders than there are arguments makes
        // string.Format throw FormatException.
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString(name) ?? string.Empty, arguments);
    }

    public static string Position(int index, int count)
    {
        // The "{0} of {1}" fallback keeps the position readable when the key is missing; index is
        // printed unchanged, with no shift from a zero base.
        return string.Format(CultureInfo.CurrentUICulture, Resources.GetString("ItemPosition") ?? "{0} of {1}", index, count);
    }
}
