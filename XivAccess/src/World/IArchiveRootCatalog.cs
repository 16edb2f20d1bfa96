/*
 * Declares a list of string-and-uint pairs and a game-version string.
 */
using System.Collections.Generic;

namespace XivAccess.World;

internal interface IArchiveRootCatalog
{
    IReadOnlyList<(string, uint)> Roots();

    string GameVersion();
}
