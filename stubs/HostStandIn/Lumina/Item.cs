// Stand-in for Lumina's Excel sheets: the Item sheet, its rows (id and name) taken from the game state.
namespace Lumina.Excel
{
    public interface IExcelRow<T>
        where T : struct
    {
        static abstract T Create(uint rowId, string name);
    }

    public sealed class ExcelSheet<T>
        where T : struct, IExcelRow<T>
    {
        private readonly IReadOnlyDictionary<uint, string> names;

        public ExcelSheet(IReadOnlyDictionary<uint, string> names)
        {
            this.names = names;
        }

        /// <summary>
        /// Throws for a row the sheet does not have, as the real sheet does.
        /// </summary>
        public T GetRow(uint rowId) => names.TryGetValue(rowId, out var name)
            ? T.Create(rowId, name)
            : throw new ArgumentOutOfRangeException(nameof(rowId), $"Row {rowId} is not in the sheet.");
    }
}

namespace Lumina.Excel.Sheets
{
    public readonly record struct Item(uint RowId, string Name) : Lumina.Excel.IExcelRow<Item>
    {
        public static Item Create(uint rowId, string name) => new(rowId, name);
    }
}
