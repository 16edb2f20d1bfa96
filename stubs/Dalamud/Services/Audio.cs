// Stand-in for the framework's signature scanner member the game-sound code reads: the module it
// searches. The game's module is not in this process; the process's own main module stands for it.
// (Destinations add the same member; where both are merged, one goes.)
using System.Diagnostics;

namespace Dalamud.Plugin.Services
{
    public partial interface ISigScanner
    {
        ProcessModule Module { get; }
    }

    public sealed partial class SigScanner
    {
        public ProcessModule Module => Process.GetCurrentProcess().MainModule!;
    }
}
