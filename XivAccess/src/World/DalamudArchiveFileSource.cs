using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using Lumina.Data;
using Lumina.Excel.Sheets;

namespace XivAccess.World;

// Thin adapter over Dalamud's background GameData service. Missing files are represented as null; cancellation and other faults retain
// their distinct identity and stop discovery rather than being reported as absent geometry.
internal sealed class DalamudArchiveFileSource(IDataManager data) : IArchiveFileSource, IArchiveRootCatalog
{
    /// <summary>
    /// Each root is the Bg path cut before "/level/" and prefixed with "bg/". For example,
    /// "a/b/level/c" becomes "bg/a/b". A match at index 0 is not cut. Each root keeps its lowest
    /// territory row, and ordinal sorting gives a stable order.
    /// </summary>
    public IReadOnlyList<(string, uint)> Roots()
    {
        var roots = new Dictionary<string, uint>(StringComparer.Ordinal);
        foreach (var territory in data.GetExcelSheet<TerritoryType>())
        {
            var path = territory.Bg.ExtractText();
            if (path.Length == 0)
                continue;
            var level = path.IndexOf("/level/", StringComparison.Ordinal);
            var root = "bg/" + (level > 0 ? path[..level] : path);
            if (!roots.TryGetValue(root, out var existing) || territory.RowId < existing)
                roots[root] = territory.RowId;
        }
        return roots.Select(entry => (entry.Key, entry.Value)).OrderBy(entry => entry.Key, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// This reads the version file next to the data folder. It returns null when the file is empty,
    /// longer than 64 characters, or unreadable. Other exceptions propagate.
    /// </summary>
    public string GameVersion()
    {
        try
        {
            var install = data.GameData.DataPath.Parent?.FullName;
            if (install is null)
                return null;
            var text = File.ReadAllText(Path.Combine(install, "ffxivgame.ver")).Trim();
            return text.Length > 0 && text.Length <= 64 ? text : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public Task<T> Read<T>(string path, CancellationToken cancellation)
        where T : FileResource
    {
        // The async lambda turns a synchronous throw from GetFileAsync into a faulted task, which
        // the wrapper handles.
        return ReadMissingAsNull<T>(async () => await data.GetFileAsync<T>(path, cancellation)
            .ConfigureAwait(false));
    }

    /// <summary>
    /// A missing territory or group 0 gives an empty list and empty failure. A thrown error also
    /// gives an empty list, but failure is set, so callers must check it.
    /// </summary>
    public uint[] ZoneSharedGroupInstances(uint territory, out string failure)
    {
        failure = string.Empty;
        try
        {
            var zone = data.GetExcelSheet<TerritoryType>().GetRowOrDefault(territory);
            if (zone is not { } row || row.ZoneSharedGroup.RowId == 0)
                return [];
            return data.GetSubrowExcelSheet<ZoneSharedGroup>().GetRowOrDefault(row.ZoneSharedGroup.RowId) is { } groups
                ? groups.Select(subrow => subrow.LGBSharedGroup).ToArray()
                : [];
        }
        catch (Exception error)
        {
            failure = error.GetType().Name + ": " + error.Message;
            return [];
        }
    }

    // Lumina has two missing-file conventions: many direct file accesses return null, while some LGB consumers surface a synchronous or
    // faulted task. Recognise only those not-found conventions; keep cancellation and real read errors as failures.
    internal static async Task<T> ReadMissingAsNull<T>(Func<Task<T>> read)
        where T : FileResource
    {
        // Only FileNotFoundException becomes null. Cancellation and other read errors still
        // propagate.
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }
}
