/*
 * Six event names; default numbering makes Sounding zero and Blocked five.
 */
namespace XivAccess.World;

internal enum ChainEvent
{
    Sounding,
    Quiet,
    AtDrop,
    Ended,
    Lost,
    Blocked,
}
