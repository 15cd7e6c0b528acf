// Stand-in for Excel, over ClosedXML: Workbook, Sheets, Names and Name. A book is an XLWorkbook read
// through a MemoryStream, so its file is never kept open or locked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        #region fields

        private readonly Dictionary<IXLWorksheet, Worksheet> _wrappers = new Dictionary<IXLWorksheet, Worksheet>();
        private string _fullName;
        private string _name;
        private Worksheet _activeSheet;

        #endregion

        #region constructor

        /// <summary>No path: a new book "BookN" with "Sheet1".</summary>
        internal Workbook(Application app, string path)
        {
            Application = app;
            Worksheets = new Sheets(this);
            Window = new Window(this);
            Xl = path == null ? new XLWorkbook() : new XLWorkbook(new MemoryStream(File.ReadAllBytes(path)));
            if (path == null)
            {
                Xl.Worksheets.Add("Sheet1");
            }
            _fullName = path;
            _name = path == null ? "Book" + app.NextBookNumber() : System.IO.Path.GetFileName(path);
            List<Worksheet> visible = SheetList().Where(s => s.Visible).ToList();
            _activeSheet = visible.FirstOrDefault(s => s.Xl.TabActive) ?? visible.FirstOrDefault();
            Saved = true;
        }

        #endregion

        #region Excel members

        public Application Application { get; }

        public string Name => _name;

        /// <summary>Folder of the file, "" for a book never saved.</summary>
        public string Path => _fullName == null ? "" : System.IO.Path.GetDirectoryName(_fullName);

        public string FullName => _fullName ?? _name;

        public bool Saved { get; set; }

        public Sheets Worksheets { get; }

        public Sheets Sheets => Worksheets;

        public object ActiveSheet => _activeSheet;

        public Names Names => new Names(this);

        public void Activate()
        {
            if (Application.SetActiveBook(this))
            {
                Application.OnStateChanged();
            }
        }

        /// <summary>Writes the book's file; a book without one asks for a name as Excel does (cancel: nothing saved).</summary>
        public void Save()
        {
            string path = _fullName ?? (Application.SaveAsPrompt != null ? Application.SaveAsPrompt(this) : Application.OnHostThread(AskFileName));
            if (!string.IsNullOrEmpty(path))
            {
                SaveAs(path);
            }
        }

        /// <summary>SaveChanges true saves (to Filename when given); left out or false drops the changes.</summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!XlUtil.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges))
            {
                if (XlUtil.IsMissing(Filename))
                {
                    Save();
                }
                else
                {
                    SaveAs(Filename.ToString());
                }
            }
            Application.RemoveBook(this);
            lock (Application.SyncRoot)
            {
                Xl.Dispose();
            }
        }

        /// <summary>Null: the books here hold no external links (pasted formulas refer to the target book).</summary>
        public object LinkSources(object Type = null) => null;

        public void ChangeLink(string Name, string NewName, object Type = null)
        {
        }

        #endregion

        #region internals

        internal XLWorkbook Xl { get; }

        internal Window Window { get; }

        internal Worksheet ActiveWorksheet => _activeSheet;

        /// <summary>The add-in joins paths with "\\", which on Mono are folder separators too.</summary>
        internal static string NormalizePath(string path)
        {
            return System.IO.Path.GetFullPath(System.IO.Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path);
        }

        internal Worksheet Wrap(IXLWorksheet sheet)
        {
            if (!_wrappers.TryGetValue(sheet, out Worksheet wrapper))
            {
                _wrappers.Add(sheet, wrapper = new Worksheet(this, sheet));
            }
            return wrapper;
        }

        internal List<Worksheet> SheetList() => Xl.Worksheets.OrderBy(s => s.Position).Select(Wrap).ToList();

        /// <summary>After ClosedXML deleted the sheet at position index: Excel moves on to the next visible one.</summary>
        internal void Forget(Worksheet sheet, int index)
        {
            _wrappers.Remove(sheet.Xl);
            if (_activeSheet == sheet)
            {
                List<Worksheet> rest = SheetList().Where(s => s.Visible).ToList();
                _activeSheet = rest.FirstOrDefault(s => s.Index >= index) ?? rest.LastOrDefault();
            }
        }

        /// <summary>True when the active sheet changed.</summary>
        internal bool SetActiveSheet(Worksheet sheet)
        {
            bool changed = _activeSheet != sheet;
            _activeSheet = sheet;
            return changed;
        }

        internal void SaveAs(string fileName)
        {
            string path = NormalizePath(fileName);
            lock (Application.SyncRoot)
            {
                foreach (IXLWorksheet sheet in Xl.Worksheets)
                {
                    sheet.SetTabActive(sheet == _activeSheet?.Xl).SetTabSelected(sheet == _activeSheet?.Xl);
                }
                // Into memory first, so a failed save leaves the old file whole; values of formulas
                // are stored as Excel does, unless ClosedXML cannot compute them.
                var stream = new MemoryStream();
                try
                {
                    Xl.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = true });
                }
                catch (Exception)
                {
                    stream = new MemoryStream();
                    Xl.SaveAs(stream);
                }
                File.WriteAllBytes(path, stream.ToArray());
                _fullName = path;
                _name = System.IO.Path.GetFileName(path);
                Saved = true;
            }
            Application.OnStateChanged();
        }

        private string AskFileName()
        {
            using (var dialog = new SaveFileDialog { Title = "Save As", Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = _name + ".xlsx" })
            {
                Control owner = Application.Hwnd != 0 ? Control.FromHandle(new IntPtr(Application.Hwnd)) : null;
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
            }
        }

        #endregion
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _book;

        internal Sheets(Workbook book)
        {
            _book = book;
        }

        public int Count
        {
            get { lock (_book.Application.SyncRoot) { return _book.Xl.Worksheets.Count; } }
        }

        /// <summary>By name (case-insensitive) or 1-based position; an unknown one throws, as in Excel.</summary>
        public object this[object Index]
        {
            get
            {
                lock (_book.Application.SyncRoot)
                {
                    List<Worksheet> sheets = _book.SheetList();
                    Worksheet found = Index is string name
                        ? sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                        : sheets.ElementAtOrDefault(Convert.ToInt32(Index) - 1);
                    return found ?? throw XlUtil.Fail("Invalid index.", unchecked((int)0x8002000B));
                }
            }
        }

        /// <summary>Count new sheets before Before, after After, or before the active sheet; the last becomes active.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            Worksheet added = null;
            lock (_book.Application.SyncRoot)
            {
                int position = After is Worksheet after ? after.Index + 1
                             : Before is Worksheet before ? before.Index
                             : _book.ActiveWorksheet?.Index ?? 1;
                for (int i = 0; i < (XlUtil.IsMissing(Count) ? 1 : Convert.ToInt32(Count)); i++)
                {
                    int number = _book.Xl.Worksheets.Count + 1;
                    while (_book.Xl.Worksheets.Any(s => string.Equals(s.Name, "Sheet" + number, StringComparison.OrdinalIgnoreCase)))
                    {
                        number++;
                    }
                    added = _book.Wrap(_book.Xl.Worksheets.Add("Sheet" + number, position + i));
                }
                _book.Saved = false;
            }
            added.Activate();
            return added;
        }

        /// <summary>Over a snapshot: the add-in deletes sheets while it enumerates.</summary>
        public IEnumerator GetEnumerator()
        {
            lock (_book.Application.SyncRoot)
            {
                return _book.SheetList().GetEnumerator();
            }
        }
    }

    /// <summary>Book-level names and each sheet's own, like Excel's Workbook.Names.</summary>
    public class Names : IEnumerable
    {
        private readonly Workbook _book;

        internal Names(Workbook book)
        {
            _book = book;
        }

        public int Count => All().Count;

        public IEnumerator GetEnumerator() => All().GetEnumerator();

        private List<Name> All()
        {
            lock (_book.Application.SyncRoot)
            {
                return _book.Xl.NamedRanges.Concat(_book.Xl.Worksheets.SelectMany(s => s.NamedRanges)).Select(n => new Name(_book, n)).ToList();
            }
        }
    }

    public class Name
    {
        private readonly Workbook _book;
        private readonly IXLNamedRange _named;

        internal Name(Workbook book, IXLNamedRange named)
        {
            _book = book;
            _named = named;
        }

        /// <summary>As Excel shows it, "=Sheet1!$A$1" (ClosedXML writes one cell as "$A$1:$A$1").</summary>
        public string Value
        {
            get
            {
                lock (_book.Application.SyncRoot)
                {
                    string refersTo = _named.RefersTo ?? "";
                    string[] parts = refersTo.Split(':');
                    refersTo = parts.Length == 2 && parts[0].EndsWith(parts[1]) ? parts[0] : refersTo;
                    return refersTo.StartsWith("=") ? refersTo : "=" + refersTo;
                }
            }
        }

        public void Delete()
        {
            lock (_book.Application.SyncRoot)
            {
                _named.Delete();
                _book.Saved = false;
            }
        }
    }
}
