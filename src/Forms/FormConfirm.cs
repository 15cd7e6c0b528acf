using System.Windows.Forms;

namespace ElveRel.Forms
{
    /// <summary>
    /// OK means the caller should move the running job to the background.
    /// </summary>
    public partial class FormConfirm : Form
    {
        #region === Constructors ===

        public FormConfirm()
        {
            InitializeComponent();
        }

        #endregion
    }
}
