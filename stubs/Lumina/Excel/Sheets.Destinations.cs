// Stand-in for the game's data sheets the destination catalogue, the zone passages and the warp
// gates read (Lumina.Excel.Sheets): each row a struct whose columns the stand-in game sets when it
// adds the row with ExcelModule.Add; references to other sheets resolve through the module they name.
using Lumina.Text.ReadOnly;

namespace Lumina.Excel
{
    /// <summary>A reference to a row of a sheet the column does not name; only its id is read.</summary>
    public readonly partial struct RowRef
    {
        public RowRef(uint rowId)
        {
            RowId = rowId;
        }

        public uint RowId { get; }
    }

    /// <summary>A sheet's subrow: rows of such a sheet hold several, each with its own subrow id.</summary>
    public partial interface IExcelSubrow
    {
        uint RowId { get; }

        ushort SubrowId { get; }
    }

    /// <summary>The rows of a subrow sheet, each a list of subrows in subrow order.</summary>
    public sealed partial class SubrowExcelSheet<T> : IEnumerable<IReadOnlyList<T>>
        where T : struct, IExcelSubrow
    {
        private readonly SortedDictionary<uint, SortedDictionary<ushort, T>> rows = new();

        public IReadOnlyList<T>? GetRowOrDefault(uint rowId) =>
            rows.TryGetValue(rowId, out var row) ? row.Values.ToArray() : null;

        internal void Add(T subrow)
        {
            if (!rows.TryGetValue(subrow.RowId, out var row))
                rows[subrow.RowId] = row = new SortedDictionary<ushort, T>();
            row[subrow.SubrowId] = subrow;
        }

        public IEnumerator<IReadOnlyList<T>> GetEnumerator() =>
            rows.Values.Select(row => (IReadOnlyList<T>)row.Values.ToArray()).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class ExcelModule
    {
        private readonly Dictionary<Type, object> subrowSheets = new();

        public SubrowExcelSheet<T> GetSubrowSheet<T>()
            where T : struct, IExcelSubrow
        {
            if (!subrowSheets.TryGetValue(typeof(T), out var sheet))
                subrowSheets[typeof(T)] = sheet = new SubrowExcelSheet<T>();
            return (SubrowExcelSheet<T>)sheet;
        }

        /// <summary>Adds or replaces a subrow of the stand-in game's data.</summary>
        public void AddSubrow<T>(T subrow)
            where T : struct, IExcelSubrow => GetSubrowSheet<T>().Add(subrow);
    }
}

namespace Lumina.Excel.Sheets
{
    public partial struct PlaceName : IExcelRow
    {
        public uint RowId { get; init; }

        public ReadOnlySeString Name { get; init; }
    }

    public partial struct TerritoryType : IExcelRow
    {
        public uint RowId { get; init; }

        /// <summary>The zone's scene folder, e.g. "a/b/level/c".</summary>
        public ReadOnlySeString Bg { get; init; }

        public RowRef<PlaceName> PlaceName { get; init; }

        public RowRef ZoneSharedGroup { get; init; }
    }

    /// <summary>One shared layout group a zone's quests switch; a subrow of its zone's group row.</summary>
    public partial struct ZoneSharedGroup : IExcelSubrow
    {
        public uint RowId { get; init; }

        public ushort SubrowId { get; init; }

        public uint LGBSharedGroup { get; init; }
    }

    /// <summary>A spawn record: where a thing stands, in which zone, and what it is (Type 8 an NPC, 12 an aetheryte, 45 an event object).</summary>
    public partial struct Level : IExcelRow
    {
        public uint RowId { get; init; }

        public float X { get; init; }

        public float Y { get; init; }

        public float Z { get; init; }

        public float Radius { get; init; }

        public byte Type { get; init; }

        public RowRef Object { get; init; }

        public RowRef<TerritoryType> Territory { get; init; }
    }

    public partial struct JournalSection : IExcelRow
    {
        public uint RowId { get; init; }

        public ReadOnlySeString Name { get; init; }
    }

    public partial struct JournalCategory : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef<JournalSection> JournalSection { get; init; }
    }

    public partial struct JournalGenre : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef<JournalCategory> JournalCategory { get; init; }
    }

    public partial struct Quest : IExcelRow
    {
        public uint RowId { get; init; }

        public ReadOnlySeString Name { get; init; }

        /// <summary>The quest's script name, which names its script file.</summary>
        public ReadOnlySeString Id { get; init; }

        public RowRef<JournalGenre> JournalGenre { get; init; }

        public IReadOnlyList<QuestParamsStruct> QuestParams { get; init; }

        /// <summary>One named constant of the quest's script and its value.</summary>
        public partial struct QuestParamsStruct
        {
            public ReadOnlySeString ScriptInstruction { get; init; }

            public uint ScriptArg { get; init; }
        }
    }

    /// <summary>An event object's base row: Data ties it to a quest; the two floats widen its interaction reach.</summary>
    public partial struct EObj : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef Data { get; init; }

        public float Unknown11 { get; init; }

        public float Unknown12 { get; init; }
    }

    /// <summary>What a warp requires: a class level, gil, required and blocking quests.</summary>
    public partial struct WarpCondition : IExcelRow
    {
        public uint RowId { get; init; }

        public ushort ClassLevel { get; init; }

        public uint Gil { get; init; }

        public byte CompleteParam { get; init; }

        public RowRef<Quest> RequiredQuest1 { get; init; }

        public RowRef<Quest> RequiredQuest2 { get; init; }

        public RowRef<Quest> RequiredQuest3 { get; init; }

        public RowRef<Quest> RequiredQuest4 { get; init; }

        public uint QuestReward { get; init; }
    }
}
