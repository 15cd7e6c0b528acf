// Stand-in for Excel, over ClosedXML: Range, cells of one sheet as one or more boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    #region Area

    /// <summary>What Count and the one-argument indexer count.</summary>
    internal enum RangeMode
    {
        Cells,
        Rows,
        Columns
    }

    /// <summary>One box of cells, 1-based and inclusive.</summary>
    internal struct Area
    {
        public readonly int R1, C1, R2, C2;

        public static readonly Area Sheet = new Area(1, 1, XlUtil.MaxRow, XlUtil.MaxColumn);

        public Area(int r1, int c1, int r2, int c2)
        {
            R1 = r1; C1 = c1; R2 = r2; C2 = c2;
        }

        public int Rows => R2 - R1 + 1;
        public int Columns => C2 - C1 + 1;
        public long Size => (long)Rows * Columns;
        public bool EntireRows => C1 == 1 && C2 == XlUtil.MaxColumn;
        public bool EntireColumns => R1 == 1 && R2 == XlUtil.MaxRow;

        public bool Contains(int row, int column) => row >= R1 && row <= R2 && column >= C1 && column <= C2;

        /// <summary>"A1", "$A$1:$B$2", "A:C" or "3:5".</summary>
        public static Area Parse(string address)
        {
            // Only a single box with no sheet name is parsed here. So a comma-separated union such
            // as "A1,C3", a defined name or a sheet-qualified address throws, although Excel's
            // Range accepts all of these.
            Match m = Regex.Match(address.Replace("$", "").Trim(), @"^([A-Za-z]{0,3})(\d{0,7})(?::([A-Za-z]{0,3})(\d{0,7}))?$");
            if (!m.Success || m.Groups[1].Length + m.Groups[2].Length == 0)
            {
                throw XlUtil.Fail("Method 'Range' of object '_Worksheet' failed");
            }
            bool pair = m.Groups[3].Length + m.Groups[4].Length > 0;
            int Col(Group g, int none) => g.Length > 0 ? ColumnNumber(g.Value) : none;
            int Row(Group g, int none) => g.Length > 0 ? int.Parse(g.Value) : none;
            int c1 = Col(m.Groups[1], 1), r1 = Row(m.Groups[2], 1);
            int c2 = pair ? Col(m.Groups[3], XlUtil.MaxColumn) : Col(m.Groups[1], XlUtil.MaxColumn);
            int r2 = pair ? Row(m.Groups[4], XlUtil.MaxRow) : Row(m.Groups[2], XlUtil.MaxRow);
            return new Area(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }

        public static int ColumnNumber(string letters)
        {
            return letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        }
    }

    #endregion

    public class Range : IEnumerable
    {
        #region fields

        private readonly Worksheet _sheet;
        private readonly Area[] _areas;
        private readonly RangeMode _mode;

        #endregion

        #region constructor

        internal Range(Worksheet sheet, Area area, RangeMode mode = RangeMode.Cells)
            : this(sheet, new[] { area }, mode)
        {
        }

        internal Range(Worksheet sheet, Area[] areas, RangeMode mode = RangeMode.Cells)
        {
            _sheet = sheet;
            _areas = areas;
            _mode = mode;
        }

        #endregion

        #region shape

        public Application Application => _sheet.Application;

        public Worksheet Worksheet => _sheet;

        public int Row => _areas[0].R1;

        public int Column => _areas[0].C1;

        /// <summary>Cells; for Rows/Columns those of the first box, as Excel counts.</summary>
        public int Count => _mode == RangeMode.Rows ? _areas[0].Rows
                          : _mode == RangeMode.Columns ? _areas[0].Columns
                          : checked((int)_areas.Sum(a => a.Size));

        public Range Rows => new Range(_sheet, _areas, RangeMode.Rows);

        public Range Columns => new Range(_sheet, _areas, RangeMode.Columns);

        public Range EntireRow => new Range(_sheet, _areas.Select(a => new Area(a.R1, 1, a.R2, XlUtil.MaxColumn)).ToArray());

        public Range EntireColumn => new Range(_sheet, _areas.Select(a => new Area(1, a.C1, XlUtil.MaxRow, a.C2)).ToArray());

        /// <summary>
        /// [row, column] relative to the first cell: numbers, numeric text ("10") or column letters.
        /// One argument: the n-th row of Rows, column of Columns, or cell.
        /// </summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                Area f = _areas[0];
                if (!XlUtil.IsMissing(ColumnIndex))
                {
                    return _sheet.CellAt(f.R1 + Index(RowIndex, false) - 1, f.C1 + Index(ColumnIndex, true) - 1);
                }
                if (_mode == RangeMode.Rows)
                {
                    int r = f.R1 + Index(RowIndex, false) - 1;
                    return new Range(_sheet, new Area(r, f.C1, r, f.C2), RangeMode.Rows);
                }
                if (_mode == RangeMode.Columns)
                {
                    int c = f.C1 + Index(RowIndex, true) - 1;
                    return new Range(_sheet, new Area(f.R1, c, f.R2, c), RangeMode.Columns);
                }
                int n = Index(RowIndex, false) - 1;
                return _sheet.CellAt(f.R1 + n / f.Columns, f.C1 + n % f.Columns);
            }
        }

        /// <summary>The merged box holding the first cell, or that cell.</summary>
        public Range MergeArea
        {
            get
            {
                lock (_sheet.Sync)
                {
                    IXLRangeAddress a = Cell(Row, Column).MergedRange()?.RangeAddress;
                    return a == null
                        ? _sheet.CellAt(Row, Column)
                        : new Range(_sheet, new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber));
                }
            }
        }

        /// <summary>Cells row by row (rows or columns for Rows / Columns), each a Range.</summary>
        public IEnumerator GetEnumerator()
        {
            foreach (Area a in _areas)
            {
                for (int r = a.R1; r <= (_mode == RangeMode.Columns ? a.R1 : a.R2); r++)
                {
                    for (int c = a.C1; c <= (_mode == RangeMode.Rows ? a.C1 : a.C2); c++)
                    {
                        yield return _mode == RangeMode.Rows ? new Range(_sheet, new Area(r, a.C1, r, a.C2), _mode)
                                   : _mode == RangeMode.Columns ? new Range(_sheet, new Area(a.R1, c, a.R2, c), _mode)
                                   : _sheet.CellAt(r, c);
                    }
                }
            }
        }

        #endregion

        #region values and formats

        /// <summary>Of the first cell: null, double, string or bool (dates as OADate, formulas by value). Setting fills every cell.</summary>
        public object Value2
        {
            // Reading gives only the first cell's value in this stub, even for a range of many
            // cells. Excel returns a two-dimensional array holding the value of every cell in the
            // range.
            get { lock (_sheet.Sync) { return Worksheet.Read(Cell(Row, Column)); } }
            set
            {
                lock (_sheet.Sync)
                {
                    // Emptying touches only the cells that hold something.
                    List<(int r, int c)> cells = value == null || value as string == ""
                        ? _sheet.Xl.CellsUsed(XLCellsUsedOptions.Contents).Select(x => (x.Address.RowNumber, x.Address.ColumnNumber)).Where(p => Contains(p.Item1, p.Item2)).ToList()
                        : _areas.SelectMany(Cells).ToList();
                    CheckEditable(cells);
                    cells.ForEach(p => Worksheet.Write(Cell(p.r, p.c), value));
                    _sheet.Book.Saved = false;
                }
            }
        }

        /// <summary>Of the first cell; setting works on whole rows, columns or the sheet too.</summary>
        public object Locked
        {
            // This stub reports the lock state of the first cell alone. Excel returns Null when
            // the cells of the range differ.
            get { lock (_sheet.Sync) { return Cell(Row, Column).Style.Protection.Locked; } }
            set { Format(false, a => StyleOf(a).Protection.Locked = Convert.ToBoolean(value)); }
        }

        /// <summary>Of the first column.</summary>
        public object ColumnWidth
        {
            // Only the first column's width is read here. Excel gives Null when the range spans
            // columns of different widths.
            get { lock (_sheet.Sync) { return _sheet.Xl.Column(Column).Width; } }
            set { Format(_sheet.Allowed(XLSheetProtectionElements.FormatColumns), a => _sheet.Xl.Columns(a.C1, a.C2).Width = Convert.ToDouble(value)); }
        }

        /// <summary>Of whole rows or whole columns only, as in Excel.</summary>
        public object Hidden
        {
            get { lock (_sheet.Sync) { return Rowwise(_areas[0]) ? _sheet.Xl.Row(Row).IsHidden : _sheet.Xl.Column(Column).IsHidden; } }
            set
            {
                bool hide = Convert.ToBoolean(value);
                bool rows = Rowwise(_areas[0]);
                Format(_sheet.Allowed(rows ? XLSheetProtectionElements.FormatRows : XLSheetProtectionElements.FormatColumns), a =>
                {
                    if (rows && hide)
                    {
                        _sheet.Xl.Rows(a.R1, a.R2).Hide();
                    }
                    else if (rows)
                    {
                        _sheet.Xl.Rows(a.R1, a.R2).Unhide();
                    }
                    else if (hide)
                    {
                        _sheet.Xl.Columns(a.C1, a.C2).Hide();
                    }
                    else
                    {
                        _sheet.Xl.Columns(a.C1, a.C2).Unhide();
                    }
                });
            }
        }

        #endregion

        #region actions

        /// <summary>No destination: onto the Application's clipboard (read at paste time); else pastes everything there.</summary>
        public object Copy(object Destination = null)
        {
            Range saved = Application.Clipboard;
            Application.Clipboard = this;
            if (Destination is Range target)
            {
                try
                {
                    target.PasteSpecial(XlPasteType.xlPasteAll);
                }
                finally
                {
                    Application.Clipboard = saved;
                }
            }
            return true;
        }

        /// <summary>
        /// Pastes the clipboard once, at the copied size, from this range's first cell: values (formulas
        /// become values), everything (values, formulas, styles) or styles. Across books and onto itself.
        /// </summary>
        public object PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                                   object SkipBlanks = null, object Transpose = null)
        {
            // SkipBlanks and Transpose are ignored in this stub. Excel skips blank source cells or
            // swaps rows and columns when those arguments ask for it.
            lock (_sheet.Sync)
            {
                Range source = Application.Clipboard ?? throw XlUtil.Fail("PasteSpecial method of Range class failed");
                Area box = source.Bounds;
                int dr = Row - box.R1, dc = Column - box.C1;
                if (box.R2 + dr > XlUtil.MaxRow || box.C2 + dc > XlUtil.MaxColumn)
                {
                    throw XlUtil.Fail("The Copy area and the paste area are not the same size and shape.");
                }
                // Past what either sheet uses both sides are blank: nothing to copy there.
                Area sourceUsed = source._sheet.Used(XLCellsUsedOptions.All), targetUsed = _sheet.Used(XLCellsUsedOptions.All);
                var clipped = new Area(box.R1, box.C1, Math.Min(box.R2, Math.Max(sourceUsed.R2, targetUsed.R2 - dr)), Math.Min(box.C2, Math.Max(sourceUsed.C2, targetUsed.C2 - dc)));
                List<(int r, int c)> cells = Cells(clipped).Where(p => source.Contains(p.r, p.c)).ToList();
                CheckEditable(cells.Select(p => (p.r + dr, p.c + dc)));
                bool sameSheet = source._sheet == _sheet;
                if (sameSheet && (dr > 0 || dr == 0 && dc > 0))
                {
                    // Like memmove: overlapping boxes on one sheet are walked against the shift.
                    cells.Reverse();
                }
                foreach ((int r, int c) in cells)
                {
                    IXLCell from = source.Cell(r, c), to = Cell(r + dr, c + dc);
                    if (Paste == XlPasteType.xlPasteValues)
                    {
                        Worksheet.Write(to, Worksheet.Read(from), keepText: true);
                    }
                    else if (Paste == XlPasteType.xlPasteFormats)
                    {
                        to.Style = from.Style;
                    }
                    else if (from != to)
                    {
                        to.CopyFrom(from);
                    }
                }
                _sheet.Book.Saved = false;
                // Excel leaves the pasted cells selected.
                _sheet.Selection = new Range(_sheet, new Area(box.R1 + dr, box.C1 + dc, box.R2 + dr, box.C2 + dc));
                return true;
            }
        }

        /// <summary>The formula or constant cells (of the used range when this is one cell); none throws, as in Excel.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            // The Value argument is ignored here, so every constant or formula cell matches
            // whatever it holds. Excel uses Value to keep only numbers, text, logicals or errors.
            lock (_sheet.Sync)
            {
                Range scope = _areas.Length == 1 && _areas[0].Size == 1 ? _sheet.UsedRange : this;
                Area[] found = _sheet.Xl.CellsUsed(XLCellsUsedOptions.Contents)
                                     .Where(x => x.HasFormula == (Type == XlCellType.xlCellTypeFormulas))
                                     .Select(x => new Area(x.Address.RowNumber, x.Address.ColumnNumber, x.Address.RowNumber, x.Address.ColumnNumber))
                                     .Where(a => scope.Contains(a.R1, a.C1))
                                     .OrderBy(a => a.R1).ThenBy(a => a.C1).ToArray();
                return found.Length > 0 ? new Range(_sheet, found) : throw XlUtil.Fail("No cells were found.");
            }
        }

        /// <summary>Whole rows or columns are removed, the whole sheet emptied, other boxes shift up or left (Shift -4159).</summary>
        public object Delete(object Shift = null)
        {
            Area first = _areas[0];
            Format(first.EntireRows && _sheet.Allowed(XLSheetProtectionElements.DeleteRows) || first.EntireColumns && _sheet.Allowed(XLSheetProtectionElements.DeleteColumns), a =>
            {
                if (a.EntireRows && a.EntireColumns)
                {
                    _sheet.Xl.Clear();
                    foreach (IXLRow row in _sheet.Xl.Rows())
                    {
                        row.Unhide();
                        row.ClearHeight();
                    }
                    foreach (IXLColumn column in _sheet.Xl.Columns())
                    {
                        column.Unhide();
                        column.Width = _sheet.Xl.ColumnWidth;
                    }
                }
                else if (a.EntireRows)
                {
                    _sheet.Xl.Rows(a.R1, a.R2).Delete();
                }
                else if (a.EntireColumns)
                {
                    _sheet.Xl.Columns(a.C1, a.C2).Delete();
                }
                else
                {
                    bool left = XlUtil.IsMissing(Shift) ? a.Rows > a.Columns : Convert.ToInt32(Shift) == -4159;
                    _sheet.Xl.Range(a.R1, a.C1, a.R2, a.C2).Delete(left ? XLShiftDeletedCells.ShiftCellsLeft : XLShiftDeletedCells.ShiftCellsUp);
                }
            });
            return true;
        }

        /// <summary>Becomes the sheet's selection (Window.RangeSelection) and activates the sheet.</summary>
        public object Select()
        {
            lock (_sheet.Sync)
            {
                _sheet.Selection = new Range(_sheet, _areas);
            }
            // Activating the sheet lets a range on an inactive sheet be selected in this stub.
            // Excel's Select instead fails when the range's sheet is not the active one.
            _sheet.Activate();
            return true;
        }

        /// <summary>
        /// Activate always replaces the selection here. In Excel, activating a cell inside the
        /// current selection only moves the active cell and keeps the selection as it was.
        /// </summary>
        public object Activate() => Select();

        #endregion

        #region internals

        internal Area Bounds => new Area(_areas.Min(a => a.R1), _areas.Min(a => a.C1), _areas.Max(a => a.R2), _areas.Max(a => a.C2));

        internal IReadOnlyList<Area> Areas => _areas;

        internal bool Contains(int row, int column) => _areas.Any(a => a.Contains(row, column));

        private IXLCell Cell(int row, int column) => _sheet.Xl.Cell(row, column);

        private static IEnumerable<(int r, int c)> Cells(Area a)
        {
            for (int r = a.R1; r <= a.R2; r++)
            {
                for (int c = a.C1; c <= a.C2; c++)
                {
                    yield return (r, c);
                }
            }
        }

        /// <summary>Excel refuses to change locked cells of a protected sheet (unless protected for the user interface only).</summary>
        private void CheckEditable(IEnumerable<(int r, int c)> cells)
        {
            if (_sheet.Guarded && cells.Any(p => Cell(p.r, p.c).Style.Protection.Locked))
            {
                throw XlUtil.Fail("The cell or chart you're trying to change is on a protected sheet.");
            }
        }

        /// <summary>Applies a change to every box, refused on a protected sheet unless its protection allows it.</summary>
        private void Format(bool allowed, Action<Area> change)
        {
            lock (_sheet.Sync)
            {
                if (_sheet.Guarded && !allowed)
                {
                    throw XlUtil.Fail("That change is not allowed on a protected sheet.");
                }
                Array.ForEach(_areas, change);
                _sheet.Book.Saved = false;
            }
        }

        /// <summary>ClosedXML's style of a box: of the sheet, whole columns or rows (so later cells follow), or the range.</summary>
        private IXLStyle StyleOf(Area a)
        {
            return a.EntireRows && a.EntireColumns ? _sheet.Xl.Style
                 : a.EntireColumns ? _sheet.Xl.Columns(a.C1, a.C2).Style
                 : a.EntireRows ? _sheet.Xl.Rows(a.R1, a.R2).Style
                 : _sheet.Xl.Range(a.R1, a.C1, a.R2, a.C2).Style;
        }

        private static bool Rowwise(Area a)
        {
            return a.EntireRows || (a.EntireColumns ? false : throw XlUtil.Fail("Unable to set the Hidden property of the Range class"));
        }

        private static int Index(object index, bool letters)
        {
            if (!(index is string text))
            {
                return Convert.ToInt32(index);
            }
            text = text.Trim();
            return int.TryParse(text, out int number) ? number
                 : letters && Regex.IsMatch(text, "^[A-Za-z]{1,3}$") ? Area.ColumnNumber(text)
                 : throw XlUtil.Fail("Type mismatch.", unchecked((int)0x80020005));
        }

        #endregion
    }
}
