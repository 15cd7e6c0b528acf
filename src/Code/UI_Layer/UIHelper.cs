using System.Windows.Forms;

namespace ElveRel.Code.UI_Layer
{
    /// <summary>
    /// One place for the add-in's message boxes, so they all carry the same caption.
    /// </summary>
    public static class UIHelper
    {
        private const string Caption = "ZALRANEX";

        public static bool ShowConfirmationMessage(string message)
        {
            return MessageBox.Show(message, Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static void ShowErrorMessage(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowInformationMessage(string message)
        {
            MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
