/*
 * Reads typed game files through Dalamud's data manager and derives a cache stamp from the game's
 * version file. Read passes each request through ReadMissingAsNull, so a missing file becomes null
 * while other exceptions propagate.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Plugin.Services;
using Lumina.Data;

namespace XivAccess.World;

internal sealed class DalamudArchiveFileSource(IDataManager data) : IArchiveFileSource
{
    /// <summary>
    /// Null when game data is reported modified, the data folder has no parent, the trimmed version
    /// text is empty or longer than 64 characters, or anything throws; otherwise it is the version,
    /// a bar and the folder path.
    /// </summary>
    public string? CacheStamp
    {
        get
        {
            try
            {
                if (data.HasModifiedGameDataFiles)
                {
                    return null;
                }
                var root = data.GameData.DataPath.Parent?.FullName;
                if (root is null)
                {
                    return null;
                }
                var version = File.ReadAllText(
                    Path.Combine(root, "ffxivgame.ver")).Trim();
                return version.Length is > 0 and <= 64
                    ? version + "|" + root
                    : null;
            }
            catch (Exception) { return null; }
        }
    }

    public Task<T?> Read<T>(string path, CancellationToken cancellation)
        where T : FileResource =>
        ReadMissingAsNull<T>(async () =>
            await data.GetFileAsync<T>(path, cancellation).ConfigureAwait(false));

    /// <summary>
    /// Lumina reports an absent file, but lets caller cancellation pass through.
    /// Only that typed absence becomes the library's optional-file null.
    /// </summary>
    internal static async Task<T?> ReadMissingAsNull<T>(Func<Task<T>> read)
        where T : FileResource
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (FileNotFoundException) { return null; }
    }
}
