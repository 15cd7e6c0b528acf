/*
 * Edits a copy of the settings in a dialog and hands that copy back through Config. The
 * constructor loads each setting of the clone into its control, and btnOk_Click writes the
 * controls back into the same clone, which the caller then reads. The log-level combo is filled
 * with every LogLevel value before the stored one is selected. The protection checkbox decides
 * whether the sheet password box is editable, both when the form opens and whenever the box is
 * toggled. Handler exceptions are passed to the logger instead of escaping the handler.
 */
using System;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;

namespace ElveRel.Forms
{
    public partial class FormSettings : Form
    {
        #region === Fields ===

        private readonly Config _config;

        #endregion

        #region === Properties ===

        /// <summary>
        /// The edited copy; the caller's Config is left untouched, so Cancel needs no undo.
        /// </summary>
        public Config Config
        {
            get { return _config; }
        }

        #endregion

        #region === Constructors ===

        public FormSettings(Config config, string version)
        {
            InitializeComponent();

            // The clone is made before any control is filled, so the controls show the clone and
            // btnOk_Click writes only into the copy.
            _config = config.Clone();
            lblVersion.Text = "Version " + version;
            // The items are boxed LogLevel values, so the SelectedItem assignment below and the
            // cast in btnOk_Click both deal with the enum itself.
            foreach (LogLevel logLevel in Enum.GetValues(typeof(LogLevel)))
            {
                cmbLogLevel.Items.Add(logLevel);
            }

            cmbLogLevel.SelectedItem = _config.LogLevel;
            txtUrl.Text = _config.ServiceURL;
            txtUser.Text = _config.UserName;
            txtPassword.Text = _config.Password;
            SetValue(numAbortAfter, _config.AbortAfterInterval);
            SetValue(numSwitchAfter, _config.SwitchToBackgroundInterval);
            SetValue(numQueryInterval, _config.JobStatusQueryInterval);
            chkCellByCell.Checked = _config.CopyCellByCell;
            chkProtection.Checked = _config.ManageWorksheetProtection;
            txtSheetPassword.Text = _config.WorksheetPassword;
            // This is set here as well as in the CheckedChanged handler, so the box starts in step
            // with the stored flag.
            txtSheetPassword.Enabled = _config.ManageWorksheetProtection;
            txtFolder.Text = _config.UnitRefinerDownloadLocation;
        }

        #endregion

        #region === Event handlers & Overrides ===

        private void chkProtection_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // The password is only used while the add-in manages the protection.
                txtSheetPassword.Enabled = chkProtection.Checked;
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            try
            {
                // The dialog opens on the folder currently typed. If it is cancelled, the text box
                // is left as it was.
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = txtFolder.Text })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        txtFolder.Text = dialog.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            try
            {
                _config.ServiceURL = txtUrl.Text;
                _config.UserName = txtUser.Text;
                _config.Password = txtPassword.Text;
                // The cast drops any fraction of the decimal Value, so 12.7 would be stored as 12.
                _config.AbortAfterInterval = (int)numAbortAfter.Value;
                _config.SwitchToBackgroundInterval = (int)numSwitchAfter.Value;
                _config.JobStatusQueryInterval = (int)numQueryInterval.Value;
                // With no item selected, the clone keeps the log level it was cloned with.
                if (cmbLogLevel.SelectedItem != null)
                {
                    _config.LogLevel = (LogLevel)cmbLogLevel.SelectedItem;
                }
                _config.CopyCellByCell = chkCellByCell.Checked;
                _config.ManageWorksheetProtection = chkProtection.Checked;
                // The password is stored even when protection is unticked, so turning protection
                // off does not erase it.
                _config.WorksheetPassword = txtSheetPassword.Text;
                _config.UnitRefinerDownloadLocation = txtFolder.Text;
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        #endregion

        #region === Private Methods ===

        /// <summary>
        /// NumericUpDown throws on a value outside its range, so an out-of-range stored value (such
        /// as 0 from an unset setting) is shown clamped instead.
        /// </summary>
        private static void SetValue(NumericUpDown control, int value)
        {
            // Example: with Minimum 1, Maximum 600 and a stored 0, Math.Min(600, 0) gives 0 and
            // Math.Max(1, 0) gives 1, so the control shows 1.
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, value));
        }

        #endregion
    }
}
