// The stand-in game's sheets read by name as raw rows, from the description file: each row
// { "RowId", ["SubrowId",] "Columns": [[type, offset, value], ...] } with the integer and packed-bool
// column types of ExcelColumnDataType (a packed bool's value is 0 or 1).
using Lumina.Data.Structs.Excel;
using Lumina.Excel;
using Newtonsoft.Json.Linq;

namespace XivAccess.Host;

internal sealed unsafe partial class StandInGame
{
    /// <summary>Adds the rows of a sheet read by its name as raw rows, or as raw subrows when they give a SubrowId.</summary>
    private void AddRawRows(string sheetName, JArray rows)
    {
        foreach (JObject row in rows)
        {
            var columns = (row["Columns"] as JArray ?? throw new InvalidDataException($"{sheetName} is not a sheet of the stand-in's row types, and its rows give no Columns"))
                .Select(column => (Type: Enum.Parse<ExcelColumnDataType>((string)column[0]!, ignoreCase: true), Offset: column[1]!.Value<ushort>(), Value: column[2]!.Value<long>()))
                .ToArray();
            var data = new byte[columns.Max(column => column.Offset) + 8];
            foreach (var (type, offset, value) in columns)
            {
                if (type >= ExcelColumnDataType.PackedBool0)
                {
                    data[offset] |= (byte)((value & 1) << (type - ExcelColumnDataType.PackedBool0));
                }
                else
                {
                    var size = type switch { ExcelColumnDataType.Int16 or ExcelColumnDataType.UInt16 => 2, ExcelColumnDataType.Int32 or ExcelColumnDataType.UInt32 => 4, ExcelColumnDataType.Int64 or ExcelColumnDataType.UInt64 => 8, _ => 1 };
                    BitConverter.GetBytes(value).AsSpan(0, size).CopyTo(data.AsSpan(offset));
                }
            }
            var definitions = columns.Select(column => new ExcelColumnDefinition(column.Type, column.Offset)).ToArray();
            if (row.Value<ushort?>("SubrowId") is { } subrow)
            {
                Data.Excel.AddRaw(sheetName, new RawSubrow(row.Value<uint>("RowId"), subrow, definitions, data));
            }
            else
            {
                Data.Excel.AddRaw(sheetName, new RawRow(row.Value<uint>("RowId"), definitions, data));
            }
        }
    }
}
