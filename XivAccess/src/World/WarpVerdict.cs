/*
 * Declares an int-backed enum of five verdicts, each pinned to a fixed number.
 */
namespace XivAccess.World;

internal enum WarpVerdict : int
{
    Allowed = 0,
    NotAllowed = 1,
    Unknown = 2,
    Loading = 3,
    Pending = 4
}
