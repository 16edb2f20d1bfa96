// Stand-in for the game's Map sheet (Lumina.Excel.Sheets.Map), the few columns the world-to-map
// projection reads. Overlap: the Destinations part owns this sheet; this is the minimal copy the
// target and compass readers need.
namespace Lumina.Excel.Sheets
{
    /// <summary>One map of a zone: its scale (100 = 1x) and its offset in world units.</summary>
    public partial struct Map : IExcelRow
    {
        public uint RowId { get; init; }

        public ushort SizeFactor { get; init; }

        public short OffsetX { get; init; }

        public short OffsetY { get; init; }
    }
}
