using System.Windows.Forms;

namespace ElveRel.Forms
{
    /// <summary>
    /// Shown modally while a short job runs; the caller closes it from the job's Completed
    /// handler, which is why it has no buttons of its own. It has no caption text either, so no
    /// title bar is drawn (and Mono does not cut the box's height down by a title bar it lacks).
    /// </summary>
    public partial class FormBusy : Form
    {
        public FormBusy()
        {
            InitializeComponent();
        }
    }
}
