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

    /// <summary>One row of a subrow sheet: its subrows in subrow order.</summary>
    public sealed partial class SubrowCollection<T> : IReadOnlyList<T>
        where T : struct, IExcelSubrow
    {
        private readonly List<T> subrows;

        public SubrowCollection(uint rowId, IEnumerable<T> subrows)
        {
            RowId = rowId;
            this.subrows = subrows.ToList();
        }

        public uint RowId { get; }

        public int Count => subrows.Count;

        public T this[int index] => subrows[index];

        public IEnumerator<T> GetEnumerator() => subrows.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The rows of a subrow sheet, in row-id order.</summary>
    public sealed partial class SubrowExcelSheet<T> : IEnumerable<SubrowCollection<T>>
        where T : struct, IExcelSubrow
    {
        private readonly SortedDictionary<uint, SortedDictionary<ushort, T>> rows = new();

        public SubrowCollection<T>? GetRowOrDefault(uint rowId) =>
            rows.TryGetValue(rowId, out var row) ? new SubrowCollection<T>(rowId, row.Values) : null;

        internal void Add(T subrow)
        {
            if (!rows.TryGetValue(subrow.RowId, out var row))
                rows[subrow.RowId] = row = new SortedDictionary<ushort, T>();
            row[subrow.SubrowId] = subrow;
        }

        public IEnumerator<SubrowCollection<T>> GetEnumerator() =>
            rows.Select(row => new SubrowCollection<T>(row.Key, row.Value.Values)).GetEnumerator();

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

        private readonly Dictionary<string, object> namedSheets = new(StringComparer.Ordinal);

        /// <summary>A sheet read by its name, for sheets read as raw rows.</summary>
        public ExcelSheet<T> GetSheet<T>(string name)
            where T : struct, IExcelRow
        {
            if (!namedSheets.TryGetValue(name, out var sheet))
                namedSheets[name] = sheet = new ExcelSheet<T>();
            return (ExcelSheet<T>)sheet;
        }

        /// <summary>A subrow sheet read by its name, for sheets read as raw subrows.</summary>
        public SubrowExcelSheet<T> GetSubrowSheet<T>(string name)
            where T : struct, IExcelSubrow
        {
            if (!namedSheets.TryGetValue(name, out var sheet))
                namedSheets[name] = sheet = new SubrowExcelSheet<T>();
            return (SubrowExcelSheet<T>)sheet;
        }

        /// <summary>Adds a raw row to the sheet of that name, giving the sheet the row's columns.</summary>
        public void AddRaw(string name, RawRow row)
        {
            var sheet = GetSheet<RawRow>(name);
            sheet.Columns = row.Columns;
            sheet.Add(row);
        }

        /// <summary>Adds a raw subrow to the subrow sheet of that name.</summary>
        public void AddRaw(string name, RawSubrow subrow) => GetSubrowSheet<RawSubrow>(name).Add(subrow);
    }

    public sealed partial class ExcelSheet<T>
    {
        /// <summary>The sheet's columns: where each lies in a row's data, and its type.</summary>
        public IReadOnlyList<Lumina.Data.Structs.Excel.ExcelColumnDefinition> Columns { get; set; } = [];
    }

    /// <summary>A row read by column offsets: its bytes, laid out by its columns (little-endian).</summary>
    public readonly partial struct RawRow : IExcelRow
    {
        public RawRow(uint rowId, Lumina.Data.Structs.Excel.ExcelColumnDefinition[] columns, byte[] data)
        {
            RowId = rowId;
            Columns = columns;
            Data = data;
        }

        public uint RowId { get; }

        public IReadOnlyList<Lumina.Data.Structs.Excel.ExcelColumnDefinition> Columns { get; }

        public byte[] Data { get; }

        public byte ReadUInt8(int offset) => Data[offset];

        public ushort ReadUInt16(int offset) => BitConverter.ToUInt16(Data, offset);

        public uint ReadUInt32(int offset) => BitConverter.ToUInt32(Data, offset);

        public bool ReadPackedBool(int offset, byte bit) => (Data[offset] & (1 << bit)) != 0;

        public ushort GetColumnOffset(int column) => Columns[column].Offset;

        public byte ReadUInt8Column(int column) => ReadUInt8(GetColumnOffset(column));

        public ushort ReadUInt16Column(int column) => ReadUInt16(GetColumnOffset(column));

        public uint ReadUInt32Column(int column) => ReadUInt32(GetColumnOffset(column));
    }

    /// <summary>A subrow read by column offsets.</summary>
    public readonly partial struct RawSubrow : IExcelSubrow
    {
        public RawSubrow(uint rowId, ushort subrowId, Lumina.Data.Structs.Excel.ExcelColumnDefinition[] columns, byte[] data)
        {
            RowId = rowId;
            SubrowId = subrowId;
            Columns = columns;
            Data = data;
        }

        public uint RowId { get; }

        public ushort SubrowId { get; }

        public IReadOnlyList<Lumina.Data.Structs.Excel.ExcelColumnDefinition> Columns { get; }

        public byte[] Data { get; }

        public ushort GetColumnOffset(int column) => Columns[column].Offset;

        public uint ReadUInt32Column(int column) => BitConverter.ToUInt32(Data, GetColumnOffset(column));
    }
}

namespace Lumina.Data.Structs.Excel
{
    public enum ExcelColumnDataType : ushort
    {
        String = 0,
        Bool = 1,
        Int8 = 2,
        UInt8 = 3,
        Int16 = 4,
        UInt16 = 5,
        Int32 = 6,
        UInt32 = 7,
        Float32 = 9,
        Int64 = 10,
        UInt64 = 11,
        PackedBool0 = 25,
        PackedBool1 = 26,
        PackedBool2 = 27,
        PackedBool3 = 28,
        PackedBool4 = 29,
        PackedBool5 = 30,
        PackedBool6 = 31,
        PackedBool7 = 32,
    }

    /// <summary>One column of a sheet: its type and where it lies in a row's data.</summary>
    public partial struct ExcelColumnDefinition
    {
        public ExcelColumnDataType Type;
        public ushort Offset;

        public ExcelColumnDefinition(ExcelColumnDataType type, ushort offset)
        {
            Type = type;
            Offset = offset;
        }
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

        /// <summary>What the zone is for (a town, a field, a housing district, a duty).</summary>
        public RowRef TerritoryIntendedUse { get; init; }

        /// <summary>The duty played in the zone; 0 for a zone outside duties.</summary>
        public RowRef ContentFinderCondition { get; init; }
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

    /// <summary>A map of a zone: its zone, name and the scale and offset of its projection.</summary>
    public partial struct Map : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef<TerritoryType> TerritoryType { get; init; }

        public RowRef<PlaceName> PlaceName { get; init; }

        /// <summary>The map's scale, 100 for a standard zone.</summary>
        public ushort SizeFactor { get; init; }

        public short OffsetX { get; init; }

        public short OffsetY { get; init; }
    }

    /// <summary>A warp: where it sends the player and what it requires; WarpLogic says which rule offers it.</summary>
    public partial struct Warp : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef<TerritoryType> TerritoryType { get; init; }

        public RowRef PopRange { get; init; }

        public RowRef<WarpCondition> WarpCondition { get; init; }

        public RowRef WarpLogic { get; init; }
    }

    /// <summary>A list of event handlers offered together.</summary>
    public partial struct ArrayEventHandler : IExcelRow
    {
        public uint RowId { get; init; }

        public IReadOnlyList<RowRef> Data { get; init; }
    }

    public partial struct TopicSelect : IExcelRow
    {
        public uint RowId { get; init; }

        public IReadOnlyList<RowRef> Shop { get; init; }
    }

    public partial struct PreHandler : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef Target { get; init; }
    }

    /// <summary>An event NPC's base row: the events (quests, warps, lists) it holds.</summary>
    public partial struct ENpcBase : IExcelRow
    {
        public uint RowId { get; init; }

        public IReadOnlyList<RowRef> ENpcData { get; init; }
    }

    public partial struct ContentFinderCondition : IExcelRow
    {
        public uint RowId { get; init; }

        public RowRef<TerritoryType> TerritoryType { get; init; }
    }
}
