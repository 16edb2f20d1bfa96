using System;
using System.Collections.Generic;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;
using XivAccess.Diagnostics;

namespace XivAccess.Ui;

/// <summary>
/// Names game icons after the guardian deities that wear them, read from the
/// game's own sheet.
/// </summary>
internal sealed class GameIconNames
{
    /// <summary>
    /// How far the character-creation variant of a deity icon sits above the
    /// deity's own icon id.
    /// </summary>
    private const uint CharaMakeIconOffset = 20;

    /// <summary>
    /// Both lookups are keyed by the icon id and by the id plus CharaMakeIconOffset, so either icon
    /// gives the same text.
    /// </summary>
    private readonly Dictionary<uint, string> names;
    private readonly Dictionary<uint, string> descriptions;

    private GameIconNames(Dictionary<uint, string> names, Dictionary<uint, string> descriptions)
    {
        this.names = names;
        this.descriptions = descriptions;
    }

    public int Count => names.Count;

    public string? For(uint iconId)
    {
        return iconId == 0 ? null : names.TryGetValue(iconId, out var name) ? name : null;
    }

    /// <summary>
    /// The game's description for the deity an icon stands for, on one line.
    /// </summary>
    public string? DescriptionFor(uint iconId)
    {
        return iconId != 0 && descriptions.TryGetValue(iconId, out var text) ? text : null;
    }

    /// <summary>
    /// Collapses a game description into a single spoken line.
    /// </summary>
    /// <remarks>
    /// Newlines are wrap points inside the game's own tooltip box, not
    /// paragraph breaks, so every run of whitespace becomes one space.
    /// </remarks>
    private static string Flatten(string text)
    {
        // A null separator array splits on any whitespace; empty entries are dropped so doubled
        // spaces and newlines leave no gaps.
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    public static GameIconNames Load(IDataManager data, Journal log)
    {
        // Names and descriptions come from the GuardianDeity sheet, so they
        // follow the client's language.
        var names = new Dictionary<uint, string>();
        var descriptions = new Dictionary<uint, string>();
        try
        {
            var read = 0;
            // The whole sheet is read once; an exception anywhere discards everything read so far
            // and falls back to Empty.
            foreach (var deity in data.GetExcelSheet<GuardianDeity>()!)
            {
                var name = deity.Name.ExtractText();
                // Rows without an icon or a name are skipped, so icon 0 never gets a name; For and
                // DescriptionFor also return null for 0.
                if (deity.Icon == 0 || name.Length == 0)
                    continue;
                // If two deities share an icon id, the later row wins.
                names[deity.Icon] = name;
                names[deity.Icon + CharaMakeIconOffset] = name;
                var description = Flatten(deity.Description.ExtractText());
                if (description.Length > 0)
                {
                    descriptions[deity.Icon] = description;
                    descriptions[deity.Icon + CharaMakeIconOffset] = description;
                }

                read++;
            }

            log.Line($"[game names] {read} guardian deities read from the game's own sheet, {names.Count} icon ids");
        }
        catch (Exception exception)
        {
            log.Line($"[game names] could not read GuardianDeity: {exception.GetType().Name}: {exception.Message}");
            return Empty;
        }

        return new GameIconNames(names, descriptions);
    }

    /// <summary>
    /// Shared by every failed load; it has no entries, so every lookup returns null.
    /// </summary>
    public static GameIconNames Empty { get; } = new(new Dictionary<uint, string>(), new Dictionary<uint, string>());
}
