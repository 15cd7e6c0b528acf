using System;
using System.Linq;
using System.Windows.Forms;
using ElveRel.Code.UI_Layer.Controls;

namespace ElveRel.Code.UI_Layer.Data
{
    /// <summary>
    /// Builds a grid's columns from a "Property:Header;..." setting, so the columns shown can be
    /// changed without a new build.
    /// </summary>
    public class DataGridViewHelper
    {
        private const string OwnerHeader = "Owner";

        private readonly DataGridView _dgv;
        private readonly Type _itemType;
        private readonly string _columns;

        public DataGridViewHelper(DataGridView dgv, object[] items, string columns)
        {
            _dgv = dgv;
            _columns = columns ?? string.Empty;

            // A CellInfoRow[] passed as object[] still knows its element type; a real object[]
            // falls back to its first item.
            _itemType = items == null ? typeof(object) : items.GetType().GetElementType();
            if (_itemType == typeof(object) && items != null)
            {
                var first = items.FirstOrDefault(i => i != null);
                if (first != null)
                {
                    _itemType = first.GetType();
                }
            }
        }

        public void GenerateColumns()
        {
            // Set before any DataSource is bound; otherwise the grid adds a column per property.
            _dgv.AutoGenerateColumns = false;
            _dgv.Columns.Clear();

            foreach (var entry in _columns.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] {':'}, 2);
                var property = parts[0].Trim();
                var header = parts.Length > 1 ? parts[1].Trim() : property;
                if (property.Length == 0)
                {
                    continue;
                }

                var propertyInfo = _itemType.GetProperty(property);
                DataGridViewColumn column;
                if (propertyInfo != null && propertyInfo.PropertyType == typeof(bool))
                {
                    // The bool only decides whether the button is enabled (FormCellInfo's
                    // RowPrePaint), so the button shows the header instead of True/False.
                    column = new DataGridViewDisableButtonColumn {Text = header, UseColumnTextForButtonValue = true};
                }
                else if (header == OwnerHeader)
                {
                    column = new DataGridViewTextAndPictureColumn();
                }
                else
                {
                    column = new DataGridViewTextBoxColumn();
                }

                column.Name = property;
                column.DataPropertyName = property;
                column.HeaderText = header;
                _dgv.Columns.Add(column);

                // Set once the column is in the grid: the setter pads the text by the image width
                // only when the column has an inherited style, which it gets from the grid.
                var pictureColumn = column as DataGridViewTextAndPictureColumn;
                if (pictureColumn != null)
                {
                    pictureColumn.Image = Properties.Resources.Owner;
                }
            }
        }
    }
}
