/*
 * Looks up announcement strings by member name from a resource set embedded in this assembly. For
 * the methods that take a name, it inserts that name into the looked-up template, formatting with
 * the current culture. A missing resource gives an empty string rather than null. A formatted
 * method given a missing template therefore also returns empty, because formatting an empty
 * template yields empty.
 */
using System.Resources;
using System.Globalization;

namespace XivAccess.World;

// Announcement strings, kept in resources so they can be translated.
internal static class NavigationText
{
    /// <summary>
    /// The base name must match the embedded resource's name. Each key comes from nameof on the
    /// member that reads it, so renaming a member changes the key it looks up. GetString without a
    /// culture argument picks the translation from the current UI culture, while the Format calls
    /// below use the current culture.
    /// </summary>
    private static readonly ResourceManager Resources = new("XivAccess.World.NavigationText", typeof(NavigationText).Assembly);

    /// <summary>
    /// Each access looks the string up again. The null-coalescing fallback means callers never
    /// receive null, even when a key is absent from every resource file.
    /// </summary>
    public static string MainScenarioQuest => Resources.GetString(nameof(MainScenarioQuest)) ?? string.Empty;
    public static string ContentUnlockQuest => Resources.GetString(nameof(ContentUnlockQuest)) ?? string.Empty;
    public static string SideQuest => Resources.GetString(nameof(SideQuest)) ?? string.Empty;
    public static string UnknownDestinationArea => Resources.GetString(nameof(UnknownDestinationArea)) ?? string.Empty;
    public static string NoVerifiedPassage => Resources.GetString(nameof(NoVerifiedPassage)) ?? string.Empty;
    public static string LeftZone => Resources.GetString(nameof(LeftZone)) ?? string.Empty;
    public static string ChosenElsewhere => Resources.GetString(nameof(ChosenElsewhere)) ?? string.Empty;
    public static string GuidanceOff => Resources.GetString(nameof(GuidanceOff)) ?? string.Empty;
    public static string LeftObjectArea => Resources.GetString(nameof(LeftObjectArea)) ?? string.Empty;
    public static string GameBuildUnchecked => Resources.GetString(nameof(GameBuildUnchecked)) ?? string.Empty;
    public static string WorldSoundFailed => Resources.GetString(nameof(WorldSoundFailed)) ?? string.Empty;

    /// <summary>
    /// The resource text is used as a composite format with name as argument 0. A template that
    /// refers to any higher index throws FormatException, and braces meant literally must be
    /// doubled in the resource.
    /// </summary>
    public static string NearAetheryte(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearAetheryte)) ?? string.Empty, name);
    public static string EnteredQuestArea(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(EnteredQuestArea)) ?? string.Empty, name);
    public static string ReachedQuestAreaCentre(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(ReachedQuestAreaCentre)) ?? string.Empty, name);
    public static string GuidingTo(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(GuidingTo)) ?? string.Empty, name);
    public static string ObjectGone(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(ObjectGone)) ?? string.Empty, name);
    public static string ArrivedAt(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(ArrivedAt)) ?? string.Empty, name);
    public static string NearQuestNpc(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearQuestNpc)) ?? string.Empty, name);
    public static string NearQuestGiver(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearQuestGiver)) ?? string.Empty, name);
    public static string NearQuestStart(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearQuestStart)) ?? string.Empty, name);
    public static string NearQuestAetheryte(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearQuestAetheryte)) ?? string.Empty, name);
    public static string NearQuestObject(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearQuestObject)) ?? string.Empty, name);
    public static string NearZoneExit(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(NearZoneExit)) ?? string.Empty, name);
    public static string EnteredZone(string name) => string.Format(CultureInfo.CurrentCulture, Resources.GetString(nameof(EnteredZone)) ?? string.Empty, name);
}
