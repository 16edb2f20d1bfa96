/*
 * Holds one published catalogue: the territory it was measured in and a read-only list for each
 * destination category. For maps a category to its list. NonEmptyCategories walks the categories
 * in a fixed order and keeps those with entries, which gives the window its tabs.
 */
using System.Collections.Generic;

namespace XivAccess.World;

internal sealed class DestinationSnapshot(uint territory, IReadOnlyList<Destination> quests,
    IReadOnlyList<Destination> availableQuests, IReadOnlyList<Destination> exits,
    IReadOnlyList<Destination> aetherytes, IReadOnlyList<Destination> nearby,
    IReadOnlyList<Destination> objects, IReadOnlyList<Destination> gathering)
{
    /// <summary>
    /// A shared placeholder with territory 0 and every list empty, so NonEmptyCategories on it
    /// returns an empty list.
    /// </summary>
    public readonly static DestinationSnapshot Empty = new(0, [], [], [], [], [], [], []);

    public uint Territory { get; } = territory;
    public IReadOnlyList<Destination> Quests { get; } = quests;
    public IReadOnlyList<Destination> AvailableQuests { get; } = availableQuests;
    public IReadOnlyList<Destination> Exits { get; } = exits;
    public IReadOnlyList<Destination> Aetherytes { get; } = aetherytes;
    public IReadOnlyList<Destination> Nearby { get; } = nearby;
    public IReadOnlyList<Destination> Objects { get; } = objects;
    public IReadOnlyList<Destination> Gathering { get; } = gathering;

    /// <summary>
    /// The default arm makes Gathering the result for any category not listed, including values
    /// outside the enum's named members.
    /// </summary>
    public IReadOnlyList<Destination> For(DestinationCategory category) => category switch
    {
        DestinationCategory.Quests => Quests,
        DestinationCategory.AvailableQuests => AvailableQuests,
        DestinationCategory.ZoneTransitions => Exits,
        DestinationCategory.Aetherytes => Aetherytes,
        DestinationCategory.Nearby => Nearby,
        DestinationCategory.Objects => Objects,
        _ => Gathering
    };

    /// <summary>The window's tabs: each category with something in it, in the category order.</summary>
    public IReadOnlyList<DestinationCategory> NonEmptyCategories()
    {
        var categories = new List<DestinationCategory>();
        // This array fixes the tab order. A category missing from it never becomes a tab, even if
        // its list has entries.
        foreach (var category in new[]
        {
            DestinationCategory.Quests, DestinationCategory.AvailableQuests, DestinationCategory.ZoneTransitions,
            DestinationCategory.Aetherytes, DestinationCategory.Nearby, DestinationCategory.Objects,
            DestinationCategory.Gathering,
        })
        {
            if (For(category).Count > 0)
                categories.Add(category);
        }
        return categories;
    }
}
