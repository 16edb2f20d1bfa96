using System.Threading;
using System.Threading.Tasks;
using Lumina.Data;

namespace XivAccess.World;

/// <summary>
/// The game archive's files as the map and network code reads them: a missing file is null, while
/// cancellation and real read errors stay failures.
/// </summary>
internal interface IArchiveFileSource
{
    Task<T?> Read<T>(string path, CancellationToken cancellation)
        where T : FileResource;

    /// <summary>The shared layout groups of a territory; empty with <paramref name="failure"/> set when they could not be read.</summary>
    uint[] ZoneSharedGroupInstances(uint territory, out string failure);
}
