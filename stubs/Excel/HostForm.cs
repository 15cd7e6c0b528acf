// Stand-in for Excel, over ClosedXML: the host window. It draws the add-in's ribbon groups from its
// customUI XML (buttons and toggle buttons, callbacks called by name), a book and sheet chooser and
// the active sheet in a grid. The add-in may call in from its worker thread: refreshes are posted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using ClosedXML.Excel;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    internal class HostForm : Form
    {
        #region fields

        private readonly Excel.Application _app;
        private readonly object _addIn;
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Padding = new Padding(4) };
        private readonly ComboBox _books = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly ComboBox _sheets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersWidth = 60, SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        private Worksheet _shown;
        // Set while the window itself changes choosers or selection, so that is not taken for the user.
        private bool _refreshing;
        // Set from the add-in's thread too.
        private volatile bool _refreshPosted;

        #endregion

        #region constructor

        public HostForm(Excel.Application app, object addIn)
        {
            _app = app;
            _addIn = addIn;
            Text = "Excel";
            Size = new Size(1200, 800);
            StartPosition = FormStartPosition.CenterScreen;

            _grid.CellValueNeeded += (s, e) => e.Value = OnSheet(sheet => Display(sheet.Xl.Cell(e.RowIndex + 1, e.ColumnIndex + 1)));
            _grid.CellValuePushed += Grid_CellValuePushed;
            _grid.CellBeginEdit += (s, e) => _app.IsEditing = true;
            _grid.CellEndEdit += (s, e) => _app.IsEditing = false;
            _grid.SelectionChanged += Grid_SelectionChanged;
            // Row numbers are painted: header cell values would unshare every row.
            _grid.RowPostPaint += (s, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), _grid.Font,
                new Rectangle(e.RowBounds.Left + 14, e.RowBounds.Top, _grid.RowHeadersWidth - 14, e.RowBounds.Height),
                _grid.ForeColor, TextFormatFlags.VerticalCenter);

            var choosers = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
            choosers.Controls.Add(new Label { Text = "Workbook:", AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
            choosers.Controls.Add(_books);
            choosers.Controls.Add(new Label { Text = "Sheet:", AutoSize = true, Margin = new Padding(12, 7, 3, 3) });
            choosers.Controls.Add(_sheets);
            // SelectedIndexChanged: Mono does not raise SelectionChangeCommitted for every way of choosing.
            _books.SelectedIndexChanged += (s, e) => UserChoice(() => (_books.SelectedItem as Item<Workbook>)?.Value.Activate());
            _sheets.SelectedIndexChanged += (s, e) => UserChoice(() => (_sheets.SelectedItem as Item<Worksheet>)?.Value.Activate());

            // WinForms docks in reverse order of adding: the grid fills what the bars leave.
            Controls.Add(_grid);
            Controls.Add(choosers);
            Controls.Add(_ribbon);

            _app.StateChanged += (s, e) => PostRefresh();
            _app.KeysHandler = keys => Post(() =>
            {
                if (keys.Contains("{ENTER}") || keys.Contains("~"))
                {
                    _grid.EndEdit();
                }
            });
        }

        #endregion

        #region add-in connection

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _app.Hwnd = Handle.ToInt32();
            Array custom = new object[0];
            RefreshAll();
            (_addIn as IDTExtensibility2)?.OnConnection(_app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            if (_addIn is IRibbonExtensibility ribbon)
            {
                BuildRibbon(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            }
            (_addIn as IDTExtensibility2)?.OnStartupComplete(ref custom);
            RefreshAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Closing asks nothing here about unsaved books and cannot be cancelled by the host.
            // Excel offers to save each changed workbook first, and that prompt can stop the
            // shutdown before the add-in is told to disconnect.
            if (_addIn is IDTExtensibility2 addIn)
            {
                Array custom = new object[0];
                Guard(() => addIn.OnBeginShutdown(ref custom));
                Guard(() => addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom));
            }
        }

        #endregion

        #region ribbon

        private void BuildRibbon(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return;
            }
            XElement root = XDocument.Parse(xml).Root;
            foreach (XElement group in root.Descendants().Where(x => x.Name.LocalName == "group"))
            {
                // Like Office: the group's controls in a row, its label underneath.
                var box = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BorderStyle = BorderStyle.FixedSingle };
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                var label = new Label { Height = 18, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray };
                box.Controls.Add(row);
                box.Controls.Add(label);
                _items.Add(new RibbonItem(group, label, _app));
                // Only button and toggleButton elements become controls in this stub. Office also
                // draws checkBox, dropDown, editBox, menu, gallery and the other customUI
                // controls, which are skipped here along with their callbacks.
                foreach (XElement x in group.Descendants().Where(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton"))
                {
                    ButtonBase control = x.Name.LocalName == "button" ? new Button() : (ButtonBase)new CheckBox { Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
                    control.Height = 48;
                    var item = new RibbonItem(x, control, _app);
                    control.Click += (s, e) => OnAction(item);
                    _items.Add(item);
                    row.Controls.Add(control);
                }
                _ribbon.Controls.Add(box);
            }
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null)
            {
                Call(onLoad, new RibbonUI(this));
            }
            RefreshRibbon(null);
            _ribbon.Height = _ribbon.Controls.Cast<Control>().Select(c => c.PreferredSize.Height).DefaultIfEmpty(0).Max() + 12;
        }

        private void OnAction(RibbonItem item)
        {
            string action = (string)item.Xml.Attribute("onAction");
            if (action != null)
            {
                if (item.Control is CheckBox toggle)
                {
                    Call(action, item, toggle.Checked);
                }
                else
                {
                    Call(action, item);
                }
            }
            PostRefresh();
        }

        /// <summary>Re-reads label, enabled and pressed of one control (id) or all (null), as Office does on invalidation.</summary>
        private void RefreshRibbon(string id)
        {
            // Only the label, the enabled state and the pressed state are read again here. The
            // visible and getVisible attributes, images, screentips and size are ignored in this
            // stub, while Office applies every one of them when a control is invalidated.
            foreach (RibbonItem item in _items.Where(i => id == null || i.Id == id))
            {
                item.Control.Text = Get<string>(item, "getLabel") ?? (string)item.Xml.Attribute("label") ?? item.Id;
                item.Control.Enabled = Get<bool?>(item, "getEnabled") ?? (string)item.Xml.Attribute("enabled") != "false";
                if (item.Control is CheckBox toggle)
                {
                    toggle.Checked = Get<bool?>(item, "getPressed") ?? false;
                }
                if (item.Control is ButtonBase button)
                {
                    // Like Office's large buttons: long labels wrap onto a second line.
                    button.Width = Math.Max(80, Math.Min(104, TextRenderer.MeasureText(button.Text, button.Font).Width + 16));
                }
            }
            foreach (RibbonItem group in _items.Where(i => i.Xml.Name.LocalName == "group"))
            {
                group.Control.Width = group.Control.Parent.Controls[0].PreferredSize.Width;
            }
        }

        private T Get<T>(RibbonItem item, string attribute)
        {
            string callback = (string)item.Xml.Attribute(attribute);
            return callback != null && Call(callback, item) is T value ? value : default(T);
        }

        /// <summary>Calls an add-in callback by name, as Office does; a failure is reported, not fatal.</summary>
        private object Call(string name, params object[] args)
        {
            MethodInfo method = _addIn.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method != null ? method.Invoke(_addIn, args) : throw new MissingMethodException(name);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ribbon callback " + name + " failed: " + (ex.InnerException ?? ex));
                return null;
            }
        }

        #endregion

        #region refresh

        internal void Post(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
        }

        internal void PostRefresh()
        {
            if (!_refreshPosted)
            {
                _refreshPosted = true;
                Post(() =>
                {
                    _refreshPosted = false;
                    RefreshAll();
                });
            }
        }

        /// <summary>Title, choosers and grid; under the model's lock so the add-in cannot close a book halfway.</summary>
        private void RefreshAll()
        {
            _refreshing = true;
            Monitor.Enter(_app.SyncRoot);
            try
            {
                Workbook active = _app.ActiveWorkbook;
                Text = active == null ? "Excel" : active.Name + " - Excel";
                Fill(_books, _app.Workbooks.Cast<Workbook>(), active, b => b.Name + (b.Window.Visible ? "" : " (hidden)"));
                Fill(_sheets, active?.Worksheets.Cast<Worksheet>() ?? new Worksheet[0], active?.ActiveSheet, s => s.Name);
                RefreshGrid(active?.ActiveSheet as Worksheet);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("refresh failed: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_app.SyncRoot);
                _refreshing = false;
            }
        }

        private static void Fill<T>(ComboBox box, IEnumerable<T> values, object selected, Func<T, string> text)
        {
            box.Items.Clear();
            box.Items.AddRange(values.Select(v => (object)new Item<T>(v, text(v))).ToArray());
            box.SelectedIndex = box.Items.Cast<Item<T>>().ToList().FindIndex(i => Equals(i.Value, selected));
        }

        /// <summary>Columns A.. and rows 1.. as far as the sheet is used (at least 10 x 30); hidden ones hidden.</summary>
        private void RefreshGrid(Worksheet sheet)
        {
            _shown = sheet;
            _grid.CurrentCell = null;
            // Emptied first, so every row comes back shared and visible.
            _grid.RowCount = 0;
            if (sheet == null)
            {
                _grid.ColumnCount = 0;
                return;
            }
            Area used = sheet.Used(XLCellsUsedOptions.All);
            int rows = Math.Max(used.R2, 30), columns = Math.Max(used.C2, 10);
            _grid.ColumnCount = columns;
            _grid.RowCount = rows;
            // Only columns and rows ClosedXML already holds can be hidden; asking for others would add them.
            var hiddenColumns = new HashSet<int>(sheet.Xl.Columns().Where(c => c.IsHidden).Select(c => c.ColumnNumber()));
            for (int c = 0; c < columns; c++)
            {
                _grid.Columns[c].HeaderText = XLHelper.GetColumnLetterFromNumber(c + 1);
                _grid.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                _grid.Columns[c].Visible = !hiddenColumns.Contains(c + 1);
            }
            foreach (IXLRow hidden in sheet.Xl.Rows().Where(r => r.IsHidden && r.RowNumber() <= rows))
            {
                _grid.Rows[hidden.RowNumber() - 1].Visible = false;
            }
            _grid.ClearSelection();
            foreach (Area a in sheet.Selection.Areas)
            {
                for (int r = a.R1; r <= Math.Min(a.R2, rows); r++)
                {
                    for (int c = a.C1; c <= Math.Min(a.C2, columns); c++)
                    {
                        _grid[c - 1, r - 1].Selected = _grid.Rows[r - 1].Visible && _grid.Columns[c - 1].Visible;
                    }
                }
            }
            _grid.Invalidate();
        }

        #endregion

        #region grid

        /// <summary>Typed as in Excel: Value2 makes numbers numbers and "=..." formulas.</summary>
        private void Grid_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            try
            {
                if (_shown != null)
                {
                    _shown.CellAt(e.RowIndex + 1, e.ColumnIndex + 1).Value2 = e.Value?.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Excel", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>The user's selection becomes the sheet's (Window.RangeSelection): one box when it fills one, else single cells.</summary>
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            List<Area> cells = _grid.SelectedCells.Cast<DataGridViewCell>().Select(c => new Area(c.RowIndex + 1, c.ColumnIndex + 1, c.RowIndex + 1, c.ColumnIndex + 1))
                                    .OrderBy(a => a.R1).ThenBy(a => a.C1).ToList();
            if (_refreshing || _shown == null || cells.Count == 0)
            {
                return;
            }
            var box = new Area(cells.Min(a => a.R1), cells.Min(a => a.C1), cells.Max(a => a.R2), cells.Max(a => a.C2));
            _refreshing = true;
            Guard(() => new Excel.Range(_shown, box.Size == cells.Count ? new[] { box } : cells.ToArray()).Select());
            _refreshing = false;
        }

        private T OnSheet<T>(Func<Worksheet, T> read) where T : class
        {
            lock (_app.SyncRoot)
            {
                try
                {
                    return _shown == null ? null : read(_shown);
                }
                catch (Exception)
                {
                    // The add-in may have closed the book meanwhile; the refresh that follows clears it.
                    return null;
                }
            }
        }

        /// <summary>About what Excel shows: dates as dates, numbers in General, TRUE/FALSE.</summary>
        private static string Display(IXLCell cell)
        {
            object value = Worksheet.Read(cell);
            int format = cell.Style.NumberFormat.NumberFormatId;
            if (value is double number && (cell.DataType == XLDataType.DateTime || format >= 14 && format <= 22) && number >= 0 && number < 2958466)
            {
                DateTime when = DateTime.FromOADate(number);
                return when.TimeOfDay == TimeSpan.Zero ? when.ToShortDateString() : when.ToString("g");
            }
            return value is double plain ? plain.ToString("G11") : value is bool flag ? (flag ? "TRUE" : "FALSE") : value?.ToString();
        }

        private void UserChoice(Action action)
        {
            if (!_refreshing)
            {
                Guard(action);
                PostRefresh();
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }

        #endregion

        #region nested types

        /// <summary>A ribbon element, its control and what callbacks get as IRibbonControl.</summary>
        private sealed class RibbonItem : IRibbonControl
        {
            private readonly Excel.Application _app;

            public RibbonItem(XElement xml, Control control, Excel.Application app)
            {
                Xml = xml;
                Control = control;
                _app = app;
            }

            public XElement Xml { get; }
            public Control Control { get; }
            public string Id => (string)Xml.Attribute("id") ?? "";
            public string Tag => (string)Xml.Attribute("tag");
            // Office passes the window the ribbon belongs to.
            public object Context => _app.ActiveWindow;
        }

        /// <summary>Handed to the add-in's onLoad; called from any thread.</summary>
        private sealed class RibbonUI : IRibbonUI
        {
            private readonly HostForm _form;

            public RibbonUI(HostForm form)
            {
                _form = form;
            }

            public void Invalidate() => InvalidateControl(null);

            public void InvalidateControl(string ControlID)
            {
                _form.Post(() => _form.RefreshRibbon(ControlID));
                _form.PostRefresh();
            }
        }

        private sealed class Item<T>
        {
            private readonly string _text;

            public Item(T value, string text)
            {
                Value = value;
                _text = text;
            }

            public T Value { get; }
            public override string ToString() => _text;
        }

        #endregion
    }
}
