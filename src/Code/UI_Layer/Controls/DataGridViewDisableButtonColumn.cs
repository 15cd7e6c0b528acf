using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ElveRel.Code.UI_Layer.Controls
{
    public class DataGridViewDisableButtonColumn : DataGridViewButtonColumn
    {
        public DataGridViewDisableButtonColumn()
        {
            CellTemplate = new DataGridViewDisableButtonCell();
        }
    }

    /// <summary>
    /// A button cell that can look disabled. It still raises CellContentClick when disabled (the
    /// grid does not know about Enabled), so handlers must check Enabled themselves.
    /// </summary>
    public class DataGridViewDisableButtonCell : DataGridViewButtonCell
    {
        public bool Enabled { get; set; }

        public DataGridViewDisableButtonCell()
        {
            Enabled = true;
        }

        /// <summary>
        /// The grid builds its cells by cloning the column template, so Enabled must travel with it.
        /// </summary>
        public override object Clone()
        {
            var cell = (DataGridViewDisableButtonCell)base.Clone();
            cell.Enabled = Enabled;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds,
            int rowIndex, DataGridViewElementStates elementState, object value, object formattedValue,
            string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle,
            DataGridViewPaintParts paintParts)
        {
            if (Enabled)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue,
                    errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }

            // Drawn by hand because the base cell always paints an active button, and would show
            // the pressed and hot states too.
            if ((paintParts & DataGridViewPaintParts.Background) == DataGridViewPaintParts.Background)
            {
                using (var background = new SolidBrush(cellStyle.BackColor))
                {
                    graphics.FillRectangle(background, cellBounds);
                }
            }

            if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
            {
                PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            }

            var buttonArea = cellBounds;
            var borders = BorderWidths(advancedBorderStyle);
            buttonArea.X += borders.X;
            buttonArea.Y += borders.Y;
            buttonArea.Width -= borders.Width;
            buttonArea.Height -= borders.Height;
            ButtonRenderer.DrawButton(graphics, buttonArea, PushButtonState.Disabled);

            var text = formattedValue as string;
            if (!string.IsNullOrEmpty(text))
            {
                TextRenderer.DrawText(graphics, text, cellStyle.Font, buttonArea, SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }
    }
}
