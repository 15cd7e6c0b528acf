using System;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.UI_Layer;
using ElveRel.Code.UI_Layer.Data;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Forms
{
    public partial class FormHistory : Form
    {
        #region === Fields ===

        // CellInfoRow property names, so the history rows reuse the cell info conversion.
        private const string HistoryColumns = "Versione:Version;Value:Value;Modified_by:Modified by;DataModifica:Date";

        private readonly CurrentTaskType _currentTaskType;
        private readonly UnitHistoryArgs _args;
        private readonly JobWrapper _jobWrapper;
        private readonly FormBusy _busyDialog;

        #endregion

        #region === Constructors ===

        public FormHistory(CurrentTaskType currentTaskType, UnitHistoryArgs args, JobWrapper jobWrapper)
        {
            InitializeComponent();

            _currentTaskType = currentTaskType;
            _args = args;
            _jobWrapper = jobWrapper;
            Text = "History of " + args.UnitId;

            // Paired with the unsubscribe in Dispose, so a disposed form gets no job callbacks.
            _jobWrapper.Completed += jobWrapper_OnCompleted;

            _busyDialog = new FormBusy();
        }

        #endregion

        #region === Event handlers & Overrides ===

        private void FormHistory_Load(object sender, EventArgs e)
        {
            try
            {
                _jobWrapper.StartUpload(_currentTaskType, _args);

                // Completed is posted to this thread, so it can only arrive inside this modal
                // loop, which it ends by closing the dialog.
                _busyDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The wrapper is shared, so results of other jobs are ignored; the busy dialog is closed
        /// in every case so the modal wait always ends.
        /// </summary>
        private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result)
        {
            try
            {
                _busyDialog.Close();

                var historyResult = result as UnitHistoryResult;
                if (historyResult == null)
                {
                    return;
                }

                if (historyResult.Succeeded)
                {
                    var rows = ((CellInfoData)historyResult.Data?.Items).Items;
                    new DataGridViewHelper(dgvHistory, rows, HistoryColumns).GenerateColumns();
                    dgvHistory.DataSource = rows;
                }
                else if (historyResult.Aborted)
                {
                    Close();
                }
                else
                {
                    UIHelper.ShowErrorMessage("Failed to read the unit history");
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _jobWrapper.Completed -= jobWrapper_OnCompleted;
                _busyDialog.Dispose();

                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
