// Stand-in for Excel, over ClosedXML: Worksheet, Protection, AutoFilter and the sheet.Range[...]
// accessor. Protection is ClosedXML's sheet protection, so it survives save and load.
using System;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using E = ClosedXML.Excel.XLSheetProtectionElements;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        #region fields

        private Range _selection;
        // Excel does not store these two in the file either.
        private bool _userInterfaceOnly;
        private bool _contents = true;

        #endregion

        #region constructor

        internal Worksheet(Workbook book, IXLWorksheet sheet)
        {
            Book = book;
            Xl = sheet;
        }

        #endregion

        #region Excel members

        public Application Application => Book.Application;

        public string Name
        {
            get { lock (Sync) { return Xl.Name; } }
            set
            {
                lock (Sync)
                {
                    if (Book.Xl.Worksheets.Any(s => s != Xl && string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw XlUtil.Fail("That name is already taken. Try a different one.");
                    }
                    Xl.Name = value;
                    Book.Saved = false;
                }
                Application.OnStateChanged();
            }
        }

        public int Index
        {
            get { lock (Sync) { return Xl.Position; } }
        }

        public Range Cells => new Range(this, Area.Sheet);

        public Range Rows => new Range(this, Area.Sheet, RangeMode.Rows);

        public Range Columns => new Range(this, Area.Sheet, RangeMode.Columns);

        /// <summary>From A1 to the last row and column holding a value or formula (A1 on an empty sheet).</summary>
        public Range UsedRange
        {
            get
            {
                lock (Sync)
                {
                    Area used = Used(XLCellsUsedOptions.Contents | XLCellsUsedOptions.MergedRanges);
                    return new Range(this, new Area(1, 1, Math.Max(used.R2, 1), Math.Max(used.C2, 1)));
                }
            }
        }

        /// <summary>Null when the sheet has no filter, as in Excel.</summary>
        public AutoFilter AutoFilter
        {
            get { lock (Sync) { return Xl.AutoFilter.IsEnabled ? new AutoFilter() : null; } }
        }

        /// <summary>Setting false removes the filter and shows the rows it hid.</summary>
        public bool AutoFilterMode
        {
            get { lock (Sync) { return Xl.AutoFilter.IsEnabled; } }
            set
            {
                lock (Sync)
                {
                    if (!value && Xl.AutoFilter.IsEnabled)
                    {
                        Xl.AutoFilter.Clear();
                        Xl.AutoFilter.IsEnabled = false;
                        Book.Saved = false;
                    }
                }
            }
        }

        /// <summary>"A1", "A1:B2", "A:C", "1:3", "A1,C3", or the box spanning Cell1 and Cell2 (addresses or Ranges).</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range first = ToRange(Cell1);
            if (XlUtil.IsMissing(Cell2))
            {
                return first;
            }
            Area a = first.Bounds, b = ToRange(Cell2).Bounds;
            return new Range(this, new Area(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2)));
        }

        /// <summary>So that sheet.Range["A1"] and sheet.Range[c1, c2] compile as with the interop.</summary>
        public RangeAccessor Range => new RangeAccessor(this);

        /// <summary>Makes this the active sheet of the active book; SheetActivate follows a change.</summary>
        public void Activate()
        {
            bool changed;
            lock (Sync)
            {
                changed = Book.SetActiveSheet(this);
            }
            changed |= Application.SetActiveBook(Book);
            if (changed)
            {
                Application.OnSheetActivated(this);
            }
        }

        /// <summary>The last visible sheet cannot go (Excel throws too).</summary>
        public void Delete()
        {
            lock (Sync)
            {
                if (Visible && Book.Xl.Worksheets.Count(s => s.Visibility == XLWorksheetVisibility.Visible) <= 1)
                {
                    throw XlUtil.Fail("A workbook must contain at least one visible worksheet.");
                }
                int index = Xl.Position;
                Xl.Delete();
                Book.Forget(this, index);
                Book.Saved = false;
            }
            Application.OnStateChanged();
        }

        /// <summary>
        /// Excel's arguments: those left out keep the settings of a protected sheet and take Excel's
        /// defaults otherwise. A protected sheet takes new settings only with its password.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
                            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
                            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
                            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
                            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            lock (Sync)
            {
                bool was = Xl.IsProtected;
                E allowed = was ? Xl.Protection.AllowedElements : E.SelectEverything;
                bool Flag(object arg, bool current) => XlUtil.IsMissing(arg) ? current : Convert.ToBoolean(arg);
                void Allow(object arg, E element, bool inverse = false)
                {
                    bool on = Flag(arg, ((allowed & element) == element) != inverse) != inverse;
                    allowed = on ? allowed | element : allowed & ~element;
                }

                Allow(AllowFormattingCells, E.FormatCells);
                Allow(AllowFormattingColumns, E.FormatColumns);
                Allow(AllowFormattingRows, E.FormatRows);
                Allow(AllowInsertingColumns, E.InsertColumns);
                Allow(AllowInsertingRows, E.InsertRows);
                Allow(AllowInsertingHyperlinks, E.InsertHyperlinks);
                Allow(AllowDeletingColumns, E.DeleteColumns);
                Allow(AllowDeletingRows, E.DeleteRows);
                Allow(AllowSorting, E.Sort);
                Allow(AllowFiltering, E.AutoFilter);
                Allow(AllowUsingPivotTables, E.PivotTables);
                // Excel says what is protected here, ClosedXML what is allowed.
                Allow(DrawingObjects, E.EditObjects, true);
                Allow(Scenarios, E.EditScenarios, true);

                string password = XlUtil.IsMissing(Password) ? "" : Password.ToString();
                if (was)
                {
                    Unprotect(password);
                }
                _contents = Flag(Contents, !was || _contents);
                _userInterfaceOnly = Flag(UserInterfaceOnly, was && _userInterfaceOnly);
                Xl.Protect(password.Length == 0 ? null : password, XLProtectionAlgorithm.Algorithm.SimpleHash, allowed);
                Book.Saved = false;
            }
        }

        /// <summary>No-op on an unprotected sheet; a wrong password throws, as in Excel.</summary>
        public void Unprotect(object Password = null)
        {
            lock (Sync)
            {
                if (!Xl.IsProtected)
                {
                    return;
                }
                try
                {
                    // Excel ignores a password given for a sheet protected without one.
                    if (Xl.IsPasswordProtected)
                    {
                        Xl.Unprotect(XlUtil.IsMissing(Password) ? "" : Password.ToString());
                    }
                    else
                    {
                        Xl.Unprotect();
                    }
                }
                catch (Exception)
                {
                    throw XlUtil.Fail("The password you supplied is not correct.");
                }
                Book.Saved = false;
            }
        }

        public bool ProtectContents => Protected(() => _contents);

        public bool ProtectDrawingObjects => Protected(() => !Allowed(E.EditObjects));

        public bool ProtectScenarios => Protected(() => !Allowed(E.EditScenarios));

        /// <summary>UserInterfaceOnly: macros (here: the add-in) may still change the protected sheet.</summary>
        public bool ProtectionMode => Protected(() => _userInterfaceOnly);

        public Protection Protection => new Protection(this);

        #endregion

        #region internals

        internal Workbook Book { get; }

        internal IXLWorksheet Xl { get; }

        internal object Sync => Book.Application.SyncRoot;

        internal bool Visible => Xl.Visibility == XLWorksheetVisibility.Visible;

        internal Range Selection
        {
            get { return _selection ?? CellAt(1, 1); }
            set { _selection = value; }
        }

        /// <summary>True when Excel would refuse the add-in's change: protected, and not for the user interface only.</summary>
        internal bool Guarded => Xl.IsProtected && !_userInterfaceOnly;

        internal Range CellAt(int row, int column) => new Range(this, new Area(row, column, row, column));

        internal bool Allowed(E element) => (Xl.Protection.AllowedElements & element) == element;

        internal bool Protected(Func<bool> also)
        {
            lock (Sync)
            {
                return Xl.IsProtected && also();
            }
        }

        /// <summary>The box from A1 to the last used row and column (R2, C2 zero when none).</summary>
        internal Area Used(XLCellsUsedOptions options)
        {
            IXLAddress last = Xl.RangeUsed(options)?.RangeAddress.LastAddress;
            return new Area(1, 1, last?.RowNumber ?? 0, last?.ColumnNumber ?? 0);
        }

        private Range ToRange(object cell)
        {
            return cell is Range range ? range
                 : cell is string address ? new Range(this, address.Split(',').Select(p => Area.Parse(p.Substring(p.LastIndexOf('!') + 1))).ToArray())
                 : throw XlUtil.Fail("Method 'Range' of object '_Worksheet' failed");
        }

        #endregion

        #region cell values

        /// <summary>Value2 of a cell: null, double, string or bool; dates as OADate; formulas by their value.</summary>
        internal static object Read(IXLCell cell)
        {
            object value;
            try
            {
                value = cell.Value;
            }
            catch (Exception)
            {
                // ClosedXML cannot evaluate every function: take what the file last stored.
                value = cell.CachedValue;
            }
            switch (value)
            {
                case string text:
                    return text.Length == 0 && !cell.HasFormula ? null : text;
                case bool flag:
                    return flag;
                case DateTime date:
                    return date.ToOADate();
                case TimeSpan time:
                    return time.TotalDays;
                case IConvertible number:
                    return number.ToDouble(CultureInfo.InvariantCulture);
                default:
                    return value?.ToString();
            }
        }

        /// <summary>
        /// Writes a cell as Excel takes Value2: null or "" empties it, "=..." is a formula, other text is
        /// typed entry (numbers, TRUE/FALSE) unless the cell is formatted as text or keepText (pasted values).
        /// </summary>
        internal static void Write(IXLCell cell, object value, bool keepText = false)
        {
            cell.Clear(XLClearOptions.Contents);
            if (value is string text)
            {
                bool asText = keepText || cell.Style.NumberFormat.NumberFormatId == 49 || cell.Style.NumberFormat.Format == "@";
                if (text.Length == 0)
                {
                    return;
                }
                if (!asText && text.Length > 1 && text[0] == '=')
                {
                    cell.FormulaA1 = text.Substring(1);
                }
                else if (!asText && double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
                {
                    cell.Value = number;
                }
                else if (!asText && bool.TryParse(text, out bool flag))
                {
                    cell.Value = flag;
                }
                else
                {
                    cell.SetValue(!asText && text[0] == '\'' ? text.Substring(1) : text);
                }
            }
            else if (value is bool || value is DateTime)
            {
                cell.Value = value;
            }
            else if (value is IConvertible number && !(value is DBNull) && !(value is char))
            {
                cell.Value = number.ToDouble(CultureInfo.InvariantCulture);
            }
            else if (value != null && !(value is DBNull) && !(value is System.Reflection.Missing))
            {
                cell.SetValue(value.ToString());
            }
        }

        #endregion
    }

    public class Protection
    {
        private readonly Worksheet _sheet;

        internal Protection(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public bool AllowFormattingCells => Get(E.FormatCells);
        public bool AllowFormattingColumns => Get(E.FormatColumns);
        public bool AllowFormattingRows => Get(E.FormatRows);
        public bool AllowInsertingColumns => Get(E.InsertColumns);
        public bool AllowInsertingRows => Get(E.InsertRows);
        public bool AllowInsertingHyperlinks => Get(E.InsertHyperlinks);
        public bool AllowDeletingColumns => Get(E.DeleteColumns);
        public bool AllowDeletingRows => Get(E.DeleteRows);
        public bool AllowSorting => Get(E.Sort);
        public bool AllowFiltering => Get(E.AutoFilter);
        public bool AllowUsingPivotTables => Get(E.PivotTables);

        private bool Get(E element) => _sheet.Protected(() => _sheet.Allowed(element));
    }

    /// <summary>Only whether there is one matters to the add-in.</summary>
    public class AutoFilter
    {
        internal AutoFilter()
        {
        }
    }

    /// <summary>What Worksheet.Range returns: an indexer, like the interop's indexed property.</summary>
    public class RangeAccessor
    {
        private readonly Worksheet _sheet;

        internal RangeAccessor(Worksheet sheet)
        {
            _sheet = sheet;
        }

        public Range this[object Cell1, object Cell2 = null] => _sheet.get_Range(Cell1, Cell2);
    }
}
