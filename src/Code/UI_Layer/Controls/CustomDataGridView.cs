using System.Windows.Forms;

namespace ElveRel.Code.UI_Layer.Controls
{
    /// <summary>
    /// A grid that can report clicks on the image drawn inside a DataGridViewTextAndPictureCell;
    /// cells cannot raise grid events themselves, so they call FireCellImageOnMouseClick.
    /// </summary>
    public class CustomDataGridView : DataGridView
    {
        public delegate void CellImageOnMouseClickHandler(object sender, DataGridViewCellMouseEventArgs e);

        public event CellImageOnMouseClickHandler CellImageOnMouseClick;

        public void FireCellImageOnMouseClick(DataGridViewCellMouseEventArgs e)
        {
            // Copied so a handler unsubscribing on another thread cannot null it between check and call.
            var handler = CellImageOnMouseClick;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
