// Stand-in for Excel, over ClosedXML: Application, Workbooks and Window. Plain classes (no COM);
// the add-in also calls them from its worker thread, so model members take SyncRoot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        #region fields

        private readonly object _syncRoot = new object();
        // Least recently activated first: closing the active book falls back to the one before it.
        private readonly List<Workbook> _activation = new List<Workbook>();
        private int _nextBookNumber = 1;
        private bool _interactive = true;
        private XlReferenceStyle _referenceStyle = XlReferenceStyle.xlA1;

        #endregion

        #region constructor

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        #endregion

        #region Excel members

        public event AppEvents_SheetActivateEventHandler SheetActivate;

        public Workbooks Workbooks { get; }

        public Workbook ActiveWorkbook
        {
            get { lock (_syncRoot) { return _activation.LastOrDefault(); } }
        }

        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;

        public Window ActiveWindow => ActiveWorkbook?.Window;

        public Range ActiveCell => ActiveWindow?.ActiveCell;

        public bool DisplayAlerts { get; set; } = true;

        public bool EnableEvents { get; set; } = true;

        public bool ScreenUpdating { get; set; } = true;

        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        /// <summary>Refused while a cell is being edited, as in Excel: the add-in detects edit mode by that.</summary>
        public bool Interactive
        {
            get { return _interactive; }
            set { _interactive = NotEditing(value, "Interactive"); }
        }

        /// <summary>Refused while editing too (ExcelHelper.ExitEditMode relies on it).</summary>
        public XlReferenceStyle ReferenceStyle
        {
            get { return _referenceStyle; }
            set { _referenceStyle = NotEditing(value, "ReferenceStyle"); }
        }

        /// <summary>The host window's handle, 0 without one; set by the host.</summary>
        public int Hwnd { get; set; }

        public string Version => "16.0";

        /// <summary>Keys go to the host window; without one nobody types.</summary>
        public void SendKeys(string keys, object wait = null)
        {
            KeysHandler?.Invoke(keys);
        }

        #endregion

        #region host members

        /// <summary>The one lock around the model; the host grid takes it while reading cells.</summary>
        public object SyncRoot => _syncRoot;

        /// <summary>Books opened or closed, active book or sheet changed (raised outside the lock).</summary>
        public event EventHandler StateChanged;

        /// <summary>Set by the host while a grid cell is being edited.</summary>
        public bool IsEditing { get; set; }

        /// <summary>Receives SendKeys; the host commits its cell edit on "{ENTER}".</summary>
        public Action<string> KeysHandler { get; set; }

        /// <summary>Where to save a book without a file (null: cancel); unset, a SaveFileDialog asks as in Excel.</summary>
        public Func<Workbook, string> SaveAsPrompt { get; set; }

        #endregion

        #region internals

        internal Range Clipboard { get; set; }

        internal List<Workbook> Books { get; } = new List<Workbook>();

        internal int NextBookNumber() => _nextBookNumber++;

        internal void AddBook(Workbook book)
        {
            lock (_syncRoot)
            {
                Books.Add(book);
            }
            book.Activate();
        }

        internal void RemoveBook(Workbook book)
        {
            lock (_syncRoot)
            {
                Books.Remove(book);
                _activation.Remove(book);
                Clipboard = Clipboard?.Worksheet.Book == book ? null : Clipboard;
            }
            OnStateChanged();
        }

        /// <summary>Moves the book to the end of the activation order; true when the active book changed.</summary>
        internal bool SetActiveBook(Workbook book)
        {
            lock (_syncRoot)
            {
                bool changed = ActiveWorkbook != book;
                _activation.Remove(book);
                _activation.Add(book);
                return changed;
            }
        }

        internal void OnSheetActivated(Worksheet sheet)
        {
            if (EnableEvents)
            {
                SheetActivate?.Invoke(sheet);
            }
            OnStateChanged();
        }

        internal void OnStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs UI work on the host window's thread when called from another one.</summary>
        internal T OnHostThread<T>(Func<T> func)
        {
            Control host = Hwnd != 0 ? Control.FromHandle(new IntPtr(Hwnd)) : null;
            return host != null && host.InvokeRequired ? (T)host.Invoke(func) : func();
        }

        private T NotEditing<T>(T value, string property)
        {
            return IsEditing ? throw XlUtil.Fail("Unable to set the " + property + " property of the Application class") : value;
        }

        #endregion
    }

    public class Workbooks : IEnumerable
    {
        private readonly Application _app;

        internal Workbooks(Application app)
        {
            _app = app;
        }

        public int Count
        {
            get { lock (_app.SyncRoot) { return _app.Books.Count; } }
        }

        /// <summary>Opens and activates a book (called with 1 or all 15 arguments); one already open is returned, as in Excel.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
                             object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null,
                             object Origin = null, object Delimiter = null, object Editable = null, object Notify = null,
                             object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string path = Workbook.NormalizePath(Filename);
            Workbook book;
            bool opened = false;
            lock (_app.SyncRoot)
            {
                book = _app.Books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
                if (book == null)
                {
                    if (!File.Exists(path))
                    {
                        throw XlUtil.Fail("Sorry, we couldn't find " + Filename + ".");
                    }
                    if (_app.Books.Any(b => string.Equals(b.Name, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                    {
                        throw XlUtil.Fail("A document with the name '" + Path.GetFileName(path) + "' is already open.");
                    }
                    book = new Workbook(_app, path);
                    opened = true;
                }
            }
            if (opened)
            {
                _app.AddBook(book);
            }
            else
            {
                book.Activate();
            }
            return book;
        }

        /// <summary>A new book "BookN" with one sheet "Sheet1", no file, Saved true.</summary>
        public Workbook Add(object Template = null)
        {
            Workbook book;
            lock (_app.SyncRoot)
            {
                book = new Workbook(_app, null);
            }
            _app.AddBook(book);
            return book;
        }

        public IEnumerator GetEnumerator()
        {
            lock (_app.SyncRoot)
            {
                return _app.Books.ToList().GetEnumerator();
            }
        }
    }

    public class Window
    {
        private readonly Workbook _book;
        private bool _visible = true;

        internal Window(Workbook book)
        {
            _book = book;
        }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                _book.Application.OnStateChanged();
            }
        }

        /// <summary>The selection of the book's active sheet (A1 until something is selected).</summary>
        public Range RangeSelection
        {
            get { lock (_book.Application.SyncRoot) { return _book.ActiveWorksheet?.Selection; } }
        }

        internal Range ActiveCell
        {
            get
            {
                Range selection = RangeSelection;
                return selection?.Worksheet.CellAt(selection.Row, selection.Column);
            }
        }
    }
}
