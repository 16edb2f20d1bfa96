/*
 * Loads a map from icon ids to names out of up to two comma-separated files. The shipped file is
 * read first and the player's file second, so a player line replaces a shipped entry with the same
 * id. Merge reads one file line by line, skips blank lines and any header starting with "icon_id",
 * and hands each line to TrySplit, which parses the id and a plain or quoted name. For returns
 * null for id zero and for an unknown id.
 */
using System.Text;

using XivAccess.Diagnostics;

namespace XivAccess.Ui;

/// <summary>
/// Names for item icons, read from a shipped <c>icon_id,name</c> file and an optional one of the player's own.
/// </summary>
internal sealed class PictureNames
{
    public const string FileName = "picture-names.csv";

    /// <summary>
    /// Holds no names, so For returns null for every id.
    /// </summary>
    public static PictureNames Empty { get; } = new(new());

    /// <summary>Names loaded from the player's own file.</summary>
    public int OverrideCount { get; private init; }

    private readonly Dictionary<uint, string> names;

    private PictureNames(Dictionary<uint, string> names) => this.names = names;

    public int Count => names.Count;

    public string For(uint iconId)
    {
        return iconId == 0 || !names.TryGetValue(iconId, out var name) ? null : name;
    }

    /// <summary>Shipped first, yours after, so your own file can add an icon or correct one.</summary>
    public static PictureNames Load(string shippedDirectory, string userDirectory, Journal log)
    {
        var names = new Dictionary<uint, string>();
        var shipped = Merge(Path.Combine(shippedDirectory, FileName), names, log, "shipped");
        var yours = Merge(Path.Combine(userDirectory, FileName), names, log, "yours");
        log.Line($"[names] {names.Count} picture names loaded ({shipped} shipped, {yours} from your own file)");
        // OverrideCount counts accepted lines from the player's file, repeats of an id included,
        // so it can exceed the number of distinct ids changed.
        return new PictureNames(names) { OverrideCount = yours };
    }

    private static int Merge(string path, Dictionary<uint, string> names, Journal log, string which)
    {
        if (!File.Exists(path))
        {
            // A missing player file is expected and not logged; a missing shipped file is.
            if (which != "yours")
            {
                log.Line($"[names] no {which} name file at {path}");
            }
            return 0;
        }

        var added = 0;
        var line = 0;
        // Only the first 20 bad line numbers are kept. The line counter counts every line, blanks
        // and header included, so the numbers match the file.
        var skipped = new List<int>();
        try
        {
            foreach (var text in File.ReadLines(path))
            {
                line++;
                if (text.Length == 0 || text.StartsWith("icon_id", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!TrySplit(text, out var iconId, out var name))
                {
                    if (skipped.Count < 20)
                    {
                        skipped.Add(line);
                    }
                    continue;
                }

                // A later line with the same id overwrites the earlier one, within a file and
                // across the two files.
                names[iconId] = name;
                added++;
            }

            if (skipped.Count > 0)
            {
                log.Line($"[names] {path}: could not read line(s) {string.Join(", ", skipped)}");
            }
        }
        catch (Exception e)
        {
            // Names merged before the failure stay in the map and are counted in the return value,
            // but the skipped-line report is not written.
            log.Line($"[names] could not read the {which} name file: {e.GetType().Name}: {e.Message}");
        }

        return added;
    }

    /// <summary>
    /// One <c>icon_id,name</c> line. The name may be quoted, in which case it may hold commas and doubled quotes.
    /// </summary>
    private static bool TrySplit(string line, out uint iconId, out string name)
    {
        iconId = 0;
        name = string.Empty;

        var comma = line.IndexOf(',');
        // comma <= 0 rejects a line with no comma or one that starts with a comma; "1234,Potion"
        // gives id 1234.
        if (comma <= 0 || !uint.TryParse(line.AsSpan(0, comma), out iconId))
        {
            return false;
        }

        var start = comma + 1;
        if (start >= line.Length)
        {
            return false;
        }

        if (line[start] == '"')
        {
            // RFC 4180: "sweetened ""white"" grits" is sweetened "white" grits, and an unterminated quote
            // is not a name.
            var builder = new StringBuilder(line.Length - start);
            var i = start + 1;
            var closed = false;
            while (i < line.Length)
            {
                if (line[i] != '"')
                {
                    builder.Append(line[i++]);
                    continue;
                }
                // A doubled quote adds one quote. A lone quote ends the name, and anything after
                // it is ignored.
                if (i + 1 < line.Length && line[i + 1] == '"')
                {
                    builder.Append('"');
                    i += 2;
                    continue;
                }
                closed = true;
                break;
            }
            if (!closed)
            {
                return false;
            }
            name = builder.ToString();
        }
        else
        {
            var next = line.IndexOf(',', start);
            // An unquoted name stops at the next comma, so "5,a,b" gives "a".
            name = next >= 0 ? line[start..next] : line[start..];
        }

        // Trimming comes after unquoting, so a quoted name made only of spaces is rejected.
        name = name.Trim();
        return name.Length > 0;
    }
}
