// Stand-in for the game data sheets the UI narration reads (Lumina.Excel.Sheets Addon and
// GuardianDeity): rows the stand-in game adds to the module.
using Lumina.Text.ReadOnly;

namespace Lumina.Excel.Sheets
{
    /// <summary>The game's interface texts, by row.</summary>
    public partial struct Addon : IExcelRow
    {
        public uint RowId { get; init; }

        public ReadOnlySeString Text { get; init; }
    }

    /// <summary>The guardian deities of character creation: name, description and icon.</summary>
    public partial struct GuardianDeity : IExcelRow
    {
        public uint RowId { get; init; }

        public ReadOnlySeString Name { get; init; }

        public ReadOnlySeString Description { get; init; }

        public uint Icon { get; init; }
    }
}
