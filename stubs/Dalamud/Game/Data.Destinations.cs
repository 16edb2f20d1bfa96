// Stand-in for the framework's game data and signature scanner members the destination code calls:
// subrow sheets of the game's data, and the game module the scanner searches.
using System.Diagnostics;
using Lumina.Excel;

namespace Dalamud.Plugin.Services
{
    public partial interface IDataManager
    {
        SubrowExcelSheet<T> GetSubrowExcelSheet<T>()
            where T : struct, IExcelSubrow;
    }

    public sealed partial class DataManager
    {
        public SubrowExcelSheet<T> GetSubrowExcelSheet<T>()
            where T : struct, IExcelSubrow => Excel.GetSubrowSheet<T>();
    }

    public partial interface ISigScanner
    {
        /// <summary>The module searched: the game's; here, the process's own main module.</summary>
        ProcessModule Module { get; }
    }

    public sealed partial class SigScanner
    {
        public ProcessModule Module => Process.GetCurrentProcess().MainModule!;
    }
}
