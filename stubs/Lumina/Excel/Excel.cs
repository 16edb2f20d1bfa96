// Stand-in for Lumina's Excel sheets: the stand-in game adds rows to a module, and the plugin reads
// them back by row id or in order, as it reads the game's sheets.
using System.Collections;

namespace Lumina.Excel
{
    /// <summary>A sheet's row: every row has its id.</summary>
    public partial interface IExcelRow
    {
        uint RowId { get; }
    }

    /// <summary>The game's sheets, each a list of rows of one row type.</summary>
    public sealed partial class ExcelModule
    {
        private readonly Dictionary<Type, object> sheets = new();

        public ExcelSheet<T> GetSheet<T>()
            where T : struct, IExcelRow
        {
            if (!sheets.TryGetValue(typeof(T), out var sheet))
            {
                sheets[typeof(T)] = sheet = new ExcelSheet<T>();
            }
            return (ExcelSheet<T>)sheet;
        }

        /// <summary>Adds or replaces a row of the stand-in game's data.</summary>
        public void Add<T>(T row)
            where T : struct, IExcelRow => GetSheet<T>().Add(row);
    }

    /// <summary>The rows of one sheet, in row-id order.</summary>
    public sealed partial class ExcelSheet<T> : IEnumerable<T>
        where T : struct, IExcelRow
    {
        private readonly SortedDictionary<uint, T> rows = new();

        public int Count => rows.Count;

        public T? GetRowOrDefault(uint rowId) => rows.TryGetValue(rowId, out var row) ? row : null;

        internal void Add(T row) => rows[row.RowId] = row;

        public IEnumerator<T> GetEnumerator() => rows.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A reference from one row to a row of another sheet, resolved through the module.</summary>
    public readonly partial struct RowRef<T>
        where T : struct, IExcelRow
    {
        private readonly ExcelModule? module;

        public RowRef(ExcelModule? module, uint rowId)
        {
            this.module = module;
            RowId = rowId;
        }

        public uint RowId { get; }

        public T? ValueNullable => module?.GetSheet<T>().GetRowOrDefault(RowId);

        public T Value => ValueNullable ?? throw new InvalidOperationException($"{typeof(T).Name} has no row {RowId}");
    }
}

namespace Lumina.Text.ReadOnly
{
    /// <summary>Game text as a sheet holds it; the stand-in keeps plain text.</summary>
    public readonly partial struct ReadOnlySeString
    {
        private readonly string? text;

        public ReadOnlySeString(string text)
        {
            this.text = text;
        }

        public string ExtractText() => text ?? string.Empty;

        public override string ToString() => ExtractText();

        public static implicit operator ReadOnlySeString(string text) => new(text);
    }
}
