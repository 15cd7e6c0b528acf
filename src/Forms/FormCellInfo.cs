/*
 * Shows a modal dialog that starts a cell-info job through the shared job wrapper when it loads,
 * then waits on a busy dialog until the wrapper raises Completed. The completion handler links
 * user records to each returned row by name, builds grid columns from a settings value and binds
 * the rows. Row painting sets each button cell's enabled state from the bound row's properties and
 * highlights changed values, and clicks open history or user-info dialogs. Job events are
 * subscribed in the constructor and released on dispose, and are also detached while a nested
 * history dialog uses the same wrapper.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.UI_Layer;
using ElveRel.Code.UI_Layer.Controls;
using ElveRel.Code.UI_Layer.Data;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Forms {
    public partial class FormCellInfo : Form {
        private readonly CurrentTaskType _currentTaskType;
        private readonly CellInfoArgs _args;
        private readonly JobWrapper _jobWrapper;
        private readonly FormBusy _busyDialog;

        public FormCellInfo(CurrentTaskType currentTaskType, CellInfoArgs args, JobWrapper jobWrapper) {
            InitializeComponent();
            _currentTaskType = currentTaskType;
            _args = args;
            _jobWrapper = jobWrapper;

            // Subscribing here, before Load starts the job, means the Completed handler is
            // attached when the result arrives.
            RegisterEvents(false);

            _busyDialog = new FormBusy();
        }

        private void FormCellInfo_Load(object sender, EventArgs e) {
            CellInfo();
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Detaches from the wrapper so it no longer calls back into this disposed form.
                RegisterEvents(true);
                if (components != null) components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Events - Jobs.

        private void jobWrapper_OnProgressChanged(int progress, string message) {
        }

        private void jobWrapper_OnBackgroundIntervalExpired(object sender, EventArgs eventArgs) {
        }

        private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result) {
            try {
                // An exact type check, so any other result type, subclasses included, is ignored,
                // but the finally block still closes the busy dialog.
                if (result.GetType() == typeof(CellInfoResult)) {
                    if (result.Succeeded) {
                        var fullMetadata = ((CellInfoResult)result).Data;
                        var users = ((CellInfoResult)result).Users;
                        var cellInfo = (CellInfoData)fullMetadata.Items;
                        foreach (var item in cellInfo.Items) {
                            // A row whose Modified_by matches no user gets a null UserInfo, which
                            // the Owner click turns into an empty user dialog; if several users
                            // share a name, Find takes the first.
                            var userInfo = users.Find(u =>  u != null && u.Nome == item.Modified_by);
                            item.UserInfo = userInfo;
                        }

                        var helper = new DataGridViewHelper(dgvCellInfo, cellInfo.Items,
                            Properties.Settings.Default.CellInfoColumns);
                        helper.GenerateColumns();

                        // Columns are generated before binding, and the paint and click handlers
                        // cast DataSource to object[], so the bound items must be an array.
                        dgvCellInfo.DataSource = cellInfo.Items;
                    }
                    else if (result.Aborted) {
                        Close();
                    }
                }
            }
            catch (Exception ex) {
                Logger.CurrentLogger.WriteError(ex, true);
            }
            finally {
                // Closing the busy dialog ends its ShowDialog call in CellInfo. This runs after
                // success, abort, other failure or an exception.
                _busyDialog.Close();
            }
        }

        #endregion Events - Jobs.

        #region CellInfo.

        protected void CellInfo() {
            // The job is started first because ShowDialog blocks until jobWrapper_OnCompleted
            // closes the busy dialog.
            CallCellInfo();

            _busyDialog.ShowDialog();
        }

        protected void CallCellInfo() {
            _jobWrapper.StartUpload(_currentTaskType, _args);
        }

        #endregion CellInfo.

        private void dgvCellInfo_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e) {
            bool invalid = false;

            if (sender.GetType() == typeof (CustomDataGridView) && e.RowIndex != -1) {
                var dataGridView = (CustomDataGridView) sender;
                var row = dataGridView.Rows[e.RowIndex];

                // Rows are read by index from the array DataSource, and their properties are read
                // by reflection using names taken from the columns.
                var cellInfoRow = ((object[]) dataGridView.DataSource)[e.RowIndex];

                foreach (DataGridViewCell cell in row.Cells) {
                    if (cell.GetType() == typeof (DataGridViewDisableButtonCell)) {
                        var buttonCell = (DataGridViewDisableButtonCell) cell;
                        var propertyName = dataGridView.Columns[buttonCell.ColumnIndex].DataPropertyName;
                        // The property named by the column's DataPropertyName must exist and be
                        // bool, or the cast throws.
                        var isEnabled =
                            (bool) cellInfoRow.GetType().GetProperty(propertyName).GetValue(cellInfoRow, null);
                        // Only an actual change marks the grid for repaint, so ordinary paint
                        // passes do not trigger another invalidate.
                        if (buttonCell.Enabled != isEnabled) {
                            buttonCell.Enabled = isEnabled;
                            invalid = true;
                        }
                    }
                    else {
                        // The row's Id looks up an entry in _args.Units, and the cell turns
                        // OrangeRed when that entry's IsDefaultValue is false and the shown text
                        // differs from its Value. Otherwise the colour is cleared.
                        if (cell.OwningColumn.HeaderText == "Value") {
                            var id = (string) cellInfoRow.GetType().GetProperty("Id").GetValue(cellInfoRow, null);
                            var defaultValue = _args.Units.FindByKey(id);
                            if (!defaultValue.IsDefaultValue() && cell.Value.ToString() != defaultValue.Value) {
                                cell.Style.BackColor = Color.OrangeRed;
                            }
                            else {
                                cell.Style.BackColor = Color.Empty;
                            }
                        }
                    }
                }

                if (invalid) {
                    dataGridView.Invalidate();
                }
            }
        }

        private void FormCellInfo_FormClosing(object sender, FormClosingEventArgs e) {
            _busyDialog.Dispose();
        }

        private void dgvCellInfo_CellContentClick(object sender, DataGridViewCellEventArgs e) {
            var dgv = (DataGridView) sender;

            // Only an enabled disable-button cell in a data row reacts, so clicks on disabled
            // buttons or headers do nothing.
            if (dgv.Columns[e.ColumnIndex] is DataGridViewDisableButtonColumn && e.RowIndex >= 0 &&
                dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].GetType() == typeof (DataGridViewDisableButtonCell) &&
                ((DataGridViewDisableButtonCell) dgv.Rows[e.RowIndex].Cells[e.ColumnIndex]).Enabled) {
                var item = (CellInfoRow) ((object[]) dgv.DataSource)[e.RowIndex];
                var args = new UnitHistoryArgs {UnitId = item.Id, Config = _args.Config};

                // The history form shares this job wrapper, so these handlers are detached while
                // it is open; otherwise its Completed event would also reach
                // jobWrapper_OnCompleted here. They are reattached after it closes.
                RegisterEvents(true);

                using (var formHistory = new FormHistory(CurrentTaskType.UnitHistory, args, _jobWrapper)) {
                    formHistory.ShowDialog();
                }

                RegisterEvents(false);
            }
        }

        private void dgvCellInfo_CellImageOnMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            var dgv = (DataGridView) sender;

            // The column is matched by header text, so renaming the Owner header stops this dialog
            // from opening.
            if (dgv.Columns[e.ColumnIndex].HeaderText == "Owner") {
                var item = (CellInfoRow) ((object[]) dgv.DataSource)[e.RowIndex];

                if (item.UserInfo == null) {
                    // When no user was matched, the dialog opens with every field null.
                    using (var userInfo = new FormUserInfo(null, null, null, null)) {
                        userInfo.ShowDialog();
                    }
                }
                else {
                    using (var userInfo = new FormUserInfo(item.UserInfo.Nome, item.UserInfo.UserGroupName,
                        item.UserInfo.Email, item.UserInfo.Image)) {
                        userInfo.ShowDialog();
                    }
                }
            }
        }

        /// <summary>
        /// Calls must alternate: calling twice with false would attach each handler twice, so
        /// completion would run twice.
        /// </summary>
        private void RegisterEvents(bool unregister = false) {
            if (!unregister) {
                _jobWrapper.ProgressChanged += jobWrapper_OnProgressChanged;
                _jobWrapper.Completed += jobWrapper_OnCompleted;
                _jobWrapper.BackgroundIntervalExpired += jobWrapper_OnBackgroundIntervalExpired;
            }
            else {
                _jobWrapper.ProgressChanged -= jobWrapper_OnProgressChanged;
                _jobWrapper.Completed -= jobWrapper_OnCompleted;
                _jobWrapper.BackgroundIntervalExpired -= jobWrapper_OnBackgroundIntervalExpired;
            }
        }
    }
}
