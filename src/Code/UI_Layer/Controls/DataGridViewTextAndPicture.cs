/*
 * Provides a grid column and cell that draw a small image at the right edge of each text cell and
 * treat clicks on that image as a separate event. The column holds a default image that cells fall
 * back to when they have none of their own. Column and cell both pad the text on the right by the
 * image width so the text does not run under it. Painting records the image's cell-relative
 * bounds, and the mouse handlers test against those bounds to switch the cursor and to forward
 * clicks to the owning CustomDataGridView.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElveRel.Code.UI_Layer.Controls
{
    public class DataGridViewTextAndPictureColumn : DataGridViewTextBoxColumn
    {
        public DataGridViewTextAndPictureColumn()
        {
            // Every cell the column creates is built from this template, so all of its cells are
            // of the picture type.
            CellTemplate = new DataGridViewTextAndPictureCell();
        }

        private Image imageValue;
        private Size imageSize;

        internal Size ImageSize => imageSize;

        public Image Image
        {
            get { return imageValue; }
            set
            {
                // Assigning the same image again is skipped, which leaves the padding untouched.
                if (Image != value)
                {
                    this.imageValue = value;
                    // A null value clears the image and its padding.
                    imageSize = value?.Size ?? Size.Empty;

                    if (InheritedStyle != null)
                    {
                        var inheritsPad = InheritedStyle.Padding;
                        // Right padding equal to the image width keeps the text from drawing under
                        // the right-aligned image; other sides keep the inherited padding.
                        DefaultCellStyle.Padding = new Padding(inheritsPad.Left, inheritsPad.Top, imageSize.Width, inheritsPad.Bottom);
                    }
                }
            }
        }

        private DataGridViewTextAndPictureCell DataGridViewTextAndPictureCellTemplate
        { get { return CellTemplate as DataGridViewTextAndPictureCell; } }

        /// <summary>
        /// Copies the image fields too, so a cloned column keeps its image and its padding width.
        /// </summary>
        public override object Clone()
        {
            var clonedColumn = base.Clone() as DataGridViewTextAndPictureColumn;
            clonedColumn.imageValue = this.imageValue;
            clonedColumn.imageSize = this.imageSize;
            return clonedColumn;
        }
    }

    public class DataGridViewTextAndPictureCell : DataGridViewTextBoxCell
    {
        private Image imageValue;
        private Size imageSize;
        /// <summary>
        /// Size at which the image is drawn, fixed whatever the image's own size is; the padding
        /// still uses the image's own width.
        /// </summary>
        private readonly Size btnSize = new Size(18, 18);

        DataGridViewTextAndPictureColumn OwningTextAndImageColumn
        { get { return OwningColumn as DataGridViewTextAndPictureColumn; } }
        CustomDataGridView CustomDataGridView => (CustomDataGridView)DataGridView;

        /// <summary>
        /// Returns the cell's own image, otherwise the owning column's image; a cell that is not in
        /// a picture column only ever returns its own.
        /// </summary>
        public Image Image
        {
            get
            {
                if (this.OwningColumn == null || OwningTextAndImageColumn == null)
                {
                    return imageValue;
                }

                if (imageValue != null)
                {
                    return imageValue;
                }
                else
                {
                    return OwningTextAndImageColumn.Image;
                }
            }

            set
            {
                if (imageValue != value)
                {
                    imageValue = value;
                    imageSize = value?.Size ?? Size.Empty;
                    var inheritsPad = InheritedStyle.Padding;
                    Style.Padding = new Padding(inheritsPad.Left, inheritsPad.Top, imageSize.Width, inheritsPad.Bottom);
                }
            }
        }

        public override object Clone()
        {
            var clonedCell = base.Clone() as DataGridViewTextAndPictureCell;
            clonedCell.imageValue = imageValue;
            clonedCell.imageSize = imageSize;
            return clonedCell;
        }

        const int rightSpan = 2;
        Point imgBtnMinPos, imgBtnMaxPos;
        /// <summary>
        /// Draws the normal text cell, then draws the image at 18 by 18, 2 pixels in from the right
        /// edge and vertically centred. For a 100 by 22 cell, the X offset is 100 - (18 + 2) = 80
        /// and the Y offset is (22 - 18) / 2 = 2, so the stored hit bounds become (80, 2) to (98,
        /// 20), relative to the cell as mouse event locations are.
        /// </summary>
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds,
            int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

            if (Image != null)
            {
                var btnBound = cellBounds;
                btnBound.X = btnBound.X + (cellBounds.Width - (btnSize.Width + rightSpan));
                btnBound.Y = btnBound.Y + (cellBounds.Height - btnSize.Height) / 2;
                btnBound.Size = btnSize;
                imgBtnMinPos = new Point(cellBounds.Width - (btnSize.Width + rightSpan), (cellBounds.Height-btnSize.Height) / 2 );
                imgBtnMaxPos = new Point(cellBounds.Width - rightSpan, cellBounds.Height - (cellBounds.Height - btnSize.Height) / 2 );
                // The container keeps the clip set below from outlasting this draw; EndContainer
                // restores the earlier graphics state.
                var graphContainer = graphics.BeginContainer();
                graphics.SetClip(cellBounds);
                graphics.DrawImage(Image, btnBound);
                graphics.EndContainer(graphContainer);
            }
        }
        #region Normal_Mouse_Events
        /// <summary>
        /// Forwards the click only when it lands on the image; the grid must be a
        /// CustomDataGridView or the cast throws.
        /// </summary>
        protected override void OnMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (IsMouseOverImageBtn(e.Location))
            {
                CustomDataGridView.FireCellImageOnMouseClick(e);
            }
        }

        /// <summary>
        /// Shows a hand cursor over the image and the default cursor anywhere else in the cell.
        /// </summary>
        protected override void OnMouseMove(DataGridViewCellMouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseOverImageBtn(e.Location))
            {
                DataGridView.Cursor = Cursors.Hand;
                return;
            }
            DataGridView.Cursor = Cursors.Default;
        }
        protected override void OnMouseLeave(int rowIndex)
        {
            base.OnMouseLeave(rowIndex);
            DataGridView.Cursor = Cursors.Default;
        }
        #endregion
        /// <summary>
        /// Uses the bounds from the most recent Paint. Before any image is painted, both points are
        /// (0, 0), so no X passes the upper check of -2 and the test is false. The right edge stops
        /// two pixels short of the stored maximum, at 96 in the Paint example.
        /// </summary>
        private bool IsMouseOverImageBtn(Point location)
        {
            return (imgBtnMinPos.X <= location.X && location.X <= imgBtnMaxPos.X - 2)
                    &&
                   (imgBtnMinPos.Y <= location.Y && location.Y <= imgBtnMaxPos.Y);
        }
    }
}
