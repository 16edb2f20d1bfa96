// Stand-in for the game's UI sound call (FFXIVClientStructs UIGlobals.PlaySoundEffect): the stand-in
// game's sound engine keeps each UI sound played, in order, for the host to read.
namespace FFXIVClientStructs.FFXIV.Client.UI;

public static unsafe partial class UIGlobals
{
    private static readonly List<uint> Played = new();

    /// <summary>The UI sound effects played so far, oldest first.</summary>
    public static IReadOnlyList<uint> PlayedSoundEffects
    {
        get
        {
            lock (Played)
            {
                return Played.ToArray();
            }
        }
    }

    public static void PlaySoundEffect(uint id, void* a2, void* a3, byte a4)
    {
        lock (Played)
        {
            Played.Add(id);
        }
    }
}
