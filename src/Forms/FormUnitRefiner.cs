/*
 * Lists the files produced for the user in a grid and downloads a selected one, running both as
 * jobs on a shared JobWrapper. Load starts the list job with the constructor's args, and Download
 * starts a job whose UnitRefinerArgs carry the selected row's file id. Both results arrive in
 * jobWrapper_OnCompleted, where the _downloading flag tells them apart. A list result refills the
 * grid, and a successful download starts a fresh list job. StartJob disables Download and shows a
 * status, and the completion handler clears the status and re-enables the button once the wrapper
 * is no longer busy. The form subscribes to the wrapper in its constructor and unsubscribes in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.UI_Layer;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Forms
{
    /// <summary>
    /// Lists the files the service produced for the user and downloads the chosen one into
    /// Config.UnitRefinerDownloadLocation.
    /// </summary>
    public partial class FormUnitRefiner : Form
    {
        #region === Fields ===

        /// <summary>
        /// This is passed unchanged to every StartUpload call, so the list and download jobs run
        /// under the same task type and differ only in their args.
        /// </summary>
        private readonly CurrentTaskType _currentTaskType;
        /// <summary>
        /// These args are used for the first list job and for the reload after a download, and
        /// their Config is passed on to the download args.
        /// </summary>
        private readonly BaseArgs _args;
        private readonly JobWrapper _jobWrapper;
        // Both jobs answer with a UnitRefinerResult, and a failed download has no FilePath either.
        private bool _downloading;

        #endregion

        #region === Constructors ===

        public FormUnitRefiner(CurrentTaskType currentTaskType, BaseArgs args, JobWrapper jobWrapper)
        {
            InitializeComponent();

            _currentTaskType = currentTaskType;
            _args = args;

            // Paired with the unsubscribe in Dispose, so a disposed form gets no job callbacks.
            _jobWrapper = jobWrapper;
            _jobWrapper.Completed += jobWrapper_OnCompleted;
        }

        #endregion

        #region === Event handlers & Overrides ===

        private void FormUnitRefiner_Load(object sender, EventArgs e)
        {
            try
            {
                StartJob(_args, "Loading...");
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The wrapper is shared, so results of other jobs are ignored.
        /// </summary>
        private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result)
        {
            try
            {
                // A null result also fails this cast, so it is ignored like the result of another
                // job.
                var refinerResult = result as UnitRefinerResult;
                if (refinerResult == null)
                {
                    return;
                }

                lblStatus.Text = "";
                // While the wrapper still reports busy, Download stays disabled until a later
                // completion enables it.
                btnDownload.Enabled = !_jobWrapper.IsBusy;

                if (_downloading)
                {
                    // The flag is cleared before the result is handled, so the reload started
                    // below is treated as a list result when it completes.
                    _downloading = false;
                    if (refinerResult.Succeeded)
                    {
                        UIHelper.ShowInformationMessage("File downloaded to " + refinerResult.FilePath);
                        // The service marks the file downloaded, which only a fresh list shows.
                        StartJob(_args, "Loading...");
                    }
                    else if (!refinerResult.Aborted)
                    {
                        UIHelper.ShowErrorMessage("Failed to download file");
                    }
                }
                else if (refinerResult.Succeeded)
                {
                    // A null Data or Items gives an empty grid instead of an exception.
                    FillGrid(refinerResult.Data?.Items ?? new List<FilesProduced>());
                }
                else if (!refinerResult.Aborted)
                {
                    UIHelper.ShowErrorMessage("Failed to read the produced files");
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            try
            {
                if (dgvFiles.SelectedRows.Count == 0)
                {
                    UIHelper.ShowInformationMessage("Please select a file to download");
                    return;
                }

                // FillGrid puts each row's FilesProduced in its Tag, so this cast holds for any
                // selected row.
                var item = (FilesProduced)dgvFiles.SelectedRows[0].Tag;
                // The flag is set before the job starts, so its completion is handled as a
                // download.
                _downloading = true;
                StartJob(new UnitRefinerArgs { FileId = item.Id, Config = _args.Config }, "Downloading " + item.FileName + "...");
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
            }

            base.Dispose(disposing);
        }

        #endregion

        #region === Private Methods ===

        private void StartJob(BaseArgs args, string status)
        {
            // With the button off, no second job can be started from this form until the
            // completion handler turns it back on.
            btnDownload.Enabled = false;
            lblStatus.Text = status;
            _jobWrapper.StartUpload(_currentTaskType, args);
        }

        private void FillGrid(List<FilesProduced> items)
        {
            // Clearing first makes a reload replace the rows instead of appending to them.
            dgvFiles.Rows.Clear();
            foreach (FilesProduced item in items)
            {
                // Null entries in the list get no row.
                if (item == null)
                {
                    continue;
                }
                // Rows.Add returns the new row's index, which is used to attach the item to that
                // row.
                int index = dgvFiles.Rows.Add(item.FileName, item.CreationDate, item.OperationType, item.Downloaded);
                dgvFiles.Rows[index].Tag = item;
            }

            // The grid selects its first row by itself; Download should act only on a row the
            // user picked.
            dgvFiles.ClearSelection();
        }

        #endregion
    }
}
