using System;
using System.Collections.Generic;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.Ui;

// icon id -> guardian deity name and description, read once from the game's
// own GuardianDeity sheet rather than from a table held here.
//
// Each entry is filed under the sheet's icon id and under that id plus 20.
internal sealed class GameIconNames
{
    /// <summary>
    /// If one row's icon id plus 20 equals another row's id, whichever row is read later owns that
    /// key.
    /// </summary>
    private const uint CharaMakeIconOffset = 20;

    private readonly Dictionary<uint, string> names;

    private readonly Dictionary<uint, string> descriptions;

    private GameIconNames(Dictionary<uint, string> names, Dictionary<uint, string> descriptions)
    {
        this.names = names;
        this.descriptions = descriptions;
    }

    public int Count => this.names.Count;

    // The deity's description, when the sheet has one.
    public string? DescriptionFor(uint iconId)
        => iconId == 0 ? null : (this.descriptions.TryGetValue(iconId, out var text) ? text : null);

    /// <summary>
    /// Icon id 0 always gives null, as does any id that no row filed.
    /// </summary>
    public string?
    For(uint iconId)
        => iconId == 0 ? null : (this.names.TryGetValue(iconId, out var name) ? name : null);

    // The sheet text carries forced line breaks and padding, which no screen
    // reader wants.
    private static string Flatten(string text)
        => string.Join(' ', text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    public static GameIconNames Load(IDataManager data, Journal log)
    {
        var names = new Dictionary<uint, string>();
        var descriptions = new Dictionary<uint, string>();
        try
        {
            // Rows without an icon or a name are skipped.
            var count = 0;
            // Reading starts only on the first call. Later calls read the sheet again.
            foreach (var deity in data.GetExcelSheet<GuardianDeity>())
            {
                var name = deity.Name.ExtractText();
                if (deity.Icon == 0 || name.Length == 0)
                    continue;
                names[deity.Icon] = name;
                names[deity.Icon + CharaMakeIconOffset] = name;
                // This counts rows, while names.Count counts keys, which is at most twice this.
                count++;

                // A null separator array splits on any whitespace, so a line break followed by
                // spaces becomes one space.
                var description = Flatten(deity.Description.ExtractText());
                if (description.Length > 0)
                {
                    descriptions[deity.Icon] = description;
                    descriptions[deity.Icon + CharaMakeIconOffset] = description;
                }
            }
            log.Line($"[game names] {count} guardian deities read from the game's own sheet, {names.Count} icon ids");
        }
        catch (Exception exception)
        {
            log.Line($"[game names] could not read GuardianDeity: {exception.GetType().Name}: {exception.Message}");
            // Names read before the failure are discarded along with everything else.
            return Empty;
        }
        return new GameIconNames(names, descriptions);
    }

    // Names nothing; used when the sheet could not be read.
    public static GameIconNames Empty { get; } = new(new(), new());
}
