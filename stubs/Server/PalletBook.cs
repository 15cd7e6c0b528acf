// The stand-in for the PIM web service (stubs/Server): reads and writes the PALLETS layout of an uploaded workbook.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace ElveRel.Stubs.Server
{
    /// <summary>
    /// An uploaded workbook seen through its SETTINGS sheet: the first sheet holds the pallets, a
    /// data cell is at or right of FirstDataColumn and at or below FirstDataRow, and its unit id is
    /// code + batch + "_" + load unit, as the add-in's GetUnitIdsFromSelection builds it.
    /// </summary>
    public sealed class PalletBook : IDisposable
    {
        #region Fields

        private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;
        private readonly XLWorkbook _book;
        private readonly IXLWorksheet _sheet;

        #endregion

        #region Constructors

        private PalletBook(XLWorkbook book)
        {
            _book = book;
            _sheet = book.Worksheet(1);
            IXLWorksheet settings = book.Worksheets.FirstOrDefault(s => s.Name.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase))
                ?? throw new ServiceException(400, "The workbook has no SETTINGS sheet");

            // Books without the address line in row 1 have every setting four rows higher.
            string b1 = Text(settings.Cell(1, 2)).Trim(), c1 = Text(settings.Cell(1, 3)).Trim();
            bool header = b1 != "" && c1 != "" && (b1.ToLowerInvariant() == "address" || c1.Contains("http") || c1.Contains("www") || c1.Contains("."));
            Func<int, string> setting = row => Text(settings.Cell(header ? row : row - 4, 3)).Trim();

            CodeColumn = Number(setting(6), true, "code column");
            FirstDataColumn = Number(setting(9), true, "first data column");
            BatchRow = setting(10) == "" ? 0 : Number(setting(10), false, "batch row");
            LoadUnitRow = setting(12) == "" ? 0 : Number(setting(12), false, "load unit row");
            FirstDataRow = Number(setting(13), false, "first data row");
            LastColumn = Math.Max(_sheet.LastColumnUsed()?.ColumnNumber() ?? 0, FirstDataColumn - 1);
            LastRow = FirstDataRow - 1;
            for (int row = _sheet.LastRowUsed()?.RowNumber() ?? 0; row >= FirstDataRow && LastRow < FirstDataRow; row--)
            {
                LastRow = Code(row) != "" || HasData(row) ? row : LastRow;
            }
        }

        public static PalletBook Open(byte[] bytes)
        {
            XLWorkbook book;
            try
            {
                book = new XLWorkbook(new MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                throw new ServiceException(400, "The body is not a readable xlsx workbook: " + ex.Message);
            }

            try
            {
                return new PalletBook(book);
            }
            catch
            {
                book.Dispose();
                throw;
            }
        }

        #endregion

        #region Properties

        public int CodeColumn { get; }
        public int FirstDataColumn { get; }
        public int BatchRow { get; }
        public int LoadUnitRow { get; }
        public int FirstDataRow { get; }

        /// <summary>
        /// The last row with a code or a data value; FirstDataRow - 1 when there is none.
        /// </summary>
        public int LastRow { get; }

        public int LastColumn { get; }

        public IEnumerable<int> DataColumns => Enumerable.Range(FirstDataColumn, LastColumn - FirstDataColumn + 1).Where(c => c != CodeColumn);

        #endregion

        #region Reading

        public string Code(int row) => Value(row, CodeColumn).Trim();

        public string Value(int row, int column) => row > 0 ? Text(_sheet.Cell(row, column)) : "";

        public bool HasData(int row) => DataColumns.Any(c => Value(row, c).Trim() != "");

        /// <summary>
        /// Null when the row has no code or the column no load unit: such a cell names no unit.
        /// </summary>
        public string UnitId(int row, int column)
        {
            string code = Code(row), loadUnit = Value(LoadUnitRow, column).Trim();
            return code == "" || loadUnit == "" ? null : code + Value(BatchRow, column).Trim() + "_" + loadUnit;
        }

        public List<string> Codes() => Enumerable.Range(FirstDataRow, LastRow - FirstDataRow + 1).Select(Code).Where(c => c != "").ToList();

        #endregion

        #region Writing

        /// <summary>
        /// Writes the stored value of every unit of the row that has one and leaves the other cells
        /// alone; returns how many cells it wrote.
        /// </summary>
        public int Fill(int row, Func<string, string> storedValue)
        {
            int written = 0;
            foreach (int column in DataColumns)
            {
                string id = UnitId(row, column), value = id == null ? null : storedValue(id);
                if (value != null)
                {
                    SetValue(row, column, value);
                    written++;
                }
            }

            return written;
        }

        public void SetValue(int row, int column, string value)
        {
            IXLCell cell = _sheet.Cell(row, column);
            if (double.TryParse(value, NumberStyles.Float, _invariant, out double number))
            {
                cell.SetValue(number);
            }
            else
            {
                // Forced to text so that a value like "2020-01-01" does not come back as a date.
                cell.SetValue(value).DataType = XLDataType.Text;
            }
        }

        public void Clear(int row, int column) => _sheet.Cell(row, column).Clear(XLClearOptions.Contents);

        public byte[] Save()
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                _book.SaveAs(buffer);
                return buffer.ToArray();
            }
        }

        public void Dispose() => _book.Dispose();

        #endregion

        #region Cell text

        /// <summary>
        /// The text Excel's Value2.ToString() gives under en-US: 3.0 reads "3".
        /// </summary>
        private static string Text(IXLCell cell)
        {
            object value;
            try
            {
                value = cell.Value;
            }
            catch (Exception)
            {
                // A formula ClosedXML cannot evaluate: Excel shows the value saved with it.
                value = cell.CachedValue;
            }

            switch (value)
            {
                case double number: return number.ToString(_invariant);
                case DateTime date: return date.ToOADate().ToString(_invariant);
                case TimeSpan time: return time.TotalDays.ToString(_invariant);
                default: return Convert.ToString(value, _invariant) ?? "";
            }
        }

        /// <summary>
        /// A positive number; a column may also be given by its letters ("A").
        /// </summary>
        private static int Number(string text, bool column, string what)
        {
            if (int.TryParse(text, NumberStyles.Integer, _invariant, out int number) && number > 0)
            {
                return number;
            }

            return column && text.Length > 0 && text.Length <= 3 && text.All(char.IsLetter)
                ? XLHelper.GetColumnNumberFromLetter(text.ToUpperInvariant())
                : throw new ServiceException(400, $"SETTINGS {what} is not a {(column ? "column" : "row number")}: '{text}'");
        }

        #endregion
    }
}
