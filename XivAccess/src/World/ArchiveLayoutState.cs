/*
 * Describes which layout variant of a territory is in use and turns it into a pipe-separated text
 * key that it can be rebuilt from. SelectionKey writes the key. Parse reads back either the
 * two-part unverified form or the seven-field ready form. FromSelectionKey accepts a parse only
 * when writing it out again gives identical text, so each accepted key maps to exactly one state.
 * Layers and Diagnostics are not part of the key and come back at their defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XivAccess.World;

/// <summary>The layout a zone is shown with, and a text key that identifies it for stored maps.</summary>
internal sealed record ArchiveLayoutState(
    bool Ready,
    string NotReadyReason,
    uint Territory,
    int LayoutType,
    uint TerritoryTypeId,
    uint CfcId,
    uint LayerFilterKey,
    int HousingType,
    byte HousingVariant,
    uint[] ActiveFestivals,
    bool FestivalsSettled)
{
    public long Layers { get; init; } = -1L;

    public string Diagnostics { get; init; } = string.Empty;

    /// <summary>
    /// Not-ready state identified by its territory alone, with every other field zero or empty.
    /// </summary>
    public static ArchiveLayoutState Unverified(string reason, uint territory) =>
        new(false, reason, territory, 0, 0u, 0u, 0u, 0, 0, Array.Empty<uint>(), false);

    public string SelectionKey
    {
        get
        {
            // All unverified states of one territory share one key, for example
            // unverified|territory 128.
            if (!this.Ready)
                return $"unverified|territory {this.Territory}";

            // Festival entries whose low 16 bits are zero are left out. The rest are deduplicated,
            // sorted and written as eight uppercase hex digits, so 0x10002 becomes 00010002. While
            // festivals are not settled, the field reads changing.
            var festivals = this.FestivalsSettled
                ? string.Join(
                    ",",
                    this.ActiveFestivals
                        .Where(entry => (entry & 0xFFFFu) != 0u)
                        .Distinct()
                        .Order()
                        .Select(entry => entry.ToString("X8", CultureInfo.InvariantCulture)))
                : "changing";

            return string.Create(
                CultureInfo.InvariantCulture,
                $"territory {this.Territory}|type {this.LayoutType}|tt {this.TerritoryTypeId}|cfc {this.CfcId}|key {this.LayerFilterKey}|housing {this.HousingType}/{this.HousingVariant}|festivals {festivals}");
        }
    }

    public static ArchiveLayoutState? FromSelectionKey(string key)
    {
        var state = Parse(key);
        // The round trip rejects keys that parse but are not in canonical form. Examples are
        // leading zeros in a number, lowercase hex, festivals that are unsorted or repeated, and
        // festival entries the writer would drop.
        if (state is null || !string.Equals(state.SelectionKey, key, StringComparison.Ordinal))
            return null;

        return state;
    }

    /// <summary>
    /// Ready state with layout type 2 and the territory reused as the territory type id. Its key
    /// ends in "festivals " with nothing after it, which Parse reads back as a settled, empty list.
    /// </summary>
    public static ArchiveLayoutState Predicted(uint territory) =>
        new(true, string.Empty, territory, 2, territory, 0u, 0u, 0, 0, Array.Empty<uint>(), true);

    internal static ArchiveLayoutState? Parse(string key)
    {
        var parts = key.Split('|');

        // An unverified key whose territory does not parse falls through to the seven-part check
        // and fails there.
        if (parts.Length == 2 && parts[0] == "unverified")
        {
            var territoryText = Field(parts[1], "territory");
            if (territoryText != null && uint.TryParse(territoryText, NumberStyles.None, CultureInfo.InvariantCulture, out var unverifiedTerritory))
                return Unverified("re-read from a stored map's selection", unverifiedTerritory);
        }

        if (parts.Length != 7
            || !TryField(parts[0], "territory", out var territory)
            || !TryField(parts[1], "type", out var layoutType)
            || !TryField(parts[2], "tt", out var territoryTypeId)
            || !TryField(parts[3], "cfc", out var cfcId)
            || !TryField(parts[4], "key", out var layerFilterKey))
            return null;

        var housing = Field(parts[5], "housing");
        if (housing == null)
            return null;

        var festivals = Field(parts[6], "festivals");
        if (festivals == null)
            return null;

        var housingParts = housing.Split('/');
        if (housingParts.Length != 2
            || !int.TryParse(housingParts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var housingType)
            || !byte.TryParse(housingParts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var housingVariant)
            || layoutType > int.MaxValue)
            return null;

        // Any value other than changing counts as settled, and an empty field gives a settled,
        // empty list.
        var settled = festivals != "changing";
        var activeFestivals = new List<uint>();
        if (settled && festivals.Length > 0)
        {
            foreach (var entry in festivals.Split(','))
            {
                if (!uint.TryParse(entry, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var festival))
                    return null;

                activeFestivals.Add(festival);
            }
        }

        return new ArchiveLayoutState(
            true,
            string.Empty,
            territory,
            (int)layoutType,
            territoryTypeId,
            cfcId,
            layerFilterKey,
            housingType,
            housingVariant,
            activeFestivals.ToArray(),
            settled);
    }

    /// <summary>
    /// Returns the text after the name and a space, or null if the part does not start with them.
    /// For example, "territory 5" with the name territory gives "5".
    /// </summary>
    internal static string? Field(string part, string name)
    {
        if (!part.StartsWith(name + " ", StringComparison.Ordinal))
            return null;

        return part.Substring(name.Length + 1);
    }

    internal static bool TryField(string part, string name, out uint value)
    {
        value = 0u;
        var text = Field(part, name);
        // NumberStyles.None accepts only digits, with no sign or surrounding whitespace.
        return text != null && uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
