/*
 * Reflects over every public static property of AccessibilityText and NavigationText and requires
 * non-blank text from each. It then checks a few templates with the UI culture set to invariant,
 * so numbers print with comma grouping and a point for decimals, and the culture is restored in
 * finally.
 */
using System.Globalization;
using System.Reflection;
using XivAccess.PluginUi;
using XivAccess.World;
using Xunit;

namespace XivAccess.Tests.PluginUi;

public sealed class TextResourceTests
{
    [Fact]
    public void EveryLabelAndAnnouncementHasItsText()
    {
        foreach (var type in new[] { typeof(AccessibilityText), typeof(NavigationText) })
        {
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                Assert.False(string.IsNullOrWhiteSpace((string?)property.GetValue(null)), $"{type.Name}.{property.Name} is empty");
            }
        }

        var saved = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            // Templates take their arguments in place, with units and ranges from their own entries.
            Assert.Equal("Guiding to Aetheryte Plaza.", NavigationText.GuidingTo("Aetheryte Plaza"));
            Assert.Equal("2 to 5 minutes", AccessibilityText.DurationRange(120, 300));
            // 90 seconds shows as 1.5 minutes while 45 stays in seconds, so each end of a range
            // picks its own unit.
            Assert.Equal("45 seconds to 1.5 minutes", AccessibilityText.DurationRange(45, 90));
            Assert.Equal("3 of 1,234 zones prepared.", AccessibilityText.MapsPrepared(3, 1234));
            // Size and SizeRange build the fragments that MapsKeepVisitedCost places into its
            // template; 2 × 1024 × 1024 bytes prints as 2 megabytes.
            Assert.Equal("Up to 2 megabytes per zone; all 12 zones would take 10 to 20 megabytes.",
                AccessibilityText.MapsKeepVisitedCost(AccessibilityText.Size(2 * 1024 * 1024), 12,
                    AccessibilityText.SizeRange(10 * 1024 * 1024, 20 * 1024 * 1024)));
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}
