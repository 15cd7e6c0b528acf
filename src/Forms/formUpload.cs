/*
 * Shows a dialog that runs or mirrors a job held by a JobWrapper. The constructor subscribes to
 * the wrapper's progress, completion and background-interval events, and Dispose removes those
 * same handlers. On load, Normal mode starts the job, while Background and CopyValues modes only
 * replay the wrapper's current progress and log. Progress reports feed two bars and a log grid.
 * Completion either closes the form or leaves it in a "Done!" state. Closing while the job is busy
 * aborts it and keeps the form open, unless DialogResult is Retry, which marks a switch to the
 * background.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.WebService_Layer;


namespace ElveRel.Forms
{
    public partial class FormUpload : Form
    {
        #region === Fields ===

        /// <summary>
        /// Read only in Load, where it decides whether this form starts the job or attaches to one
        /// already running.
        /// </summary>
        private readonly FormUploadMode _mode;
        private readonly CurrentTaskType _currentTaskType;
        private readonly FileUploadArgs _args;
        /// <summary>
        /// Supplied by the caller, not created here; every handler below reads its state rather
        /// than keeping a copy.
        /// </summary>
        private readonly JobWrapper _jobWrapper;

        #endregion

        #region === Properties ===

        public CurrentTaskType CurrentTaskType
        {
            get { return _currentTaskType; }
        }

        public FileUploadArgs Args
        {
            get { return _args; }
        }

        #endregion

        #region === Constructors ===

        /// <summary>
        /// InitializeComponent runs before the handlers are attached, so the controls they touch
        /// already exist.
        /// </summary>
        public FormUpload(FormUploadMode mode, CurrentTaskType currentTaskType, FileUploadArgs args, JobWrapper jobWrapper)
        {
            InitializeComponent();

            _mode = mode;
            _currentTaskType = currentTaskType;
            _args = args;

            _jobWrapper = jobWrapper;
            _jobWrapper.ProgressChanged += jobWrapper_OnProgressChanged;
            _jobWrapper.Completed += jobWrapper_OnCompleted;
            _jobWrapper.BackgroundIntervalExpired += jobWrapper_OnBackgroundIntervalExpired;
        }

        #endregion

        #region === Event handlers & Overrides ===

        /// <summary>
        /// Task types other than the two named keep the designer title "Performing server
        /// requests...".
        /// </summary>
        private void FormUpload_Load(object sender, EventArgs e)
        {
            try
            {
                if (_currentTaskType == CurrentTaskType.PalletFiller)
                {
                    this.Text = "Downloading values...";
                }
                else if (_currentTaskType == CurrentTaskType.PalletLoader)
                {
                    this.Text = "Uploading values...";
                }

                if (_mode == FormUploadMode.Background)
                {
                    // Puts the form in the bottom-right corner of the working area; for a working
                    // area ending at x=1920 and a width of 575, Left becomes 1345. The minimize
                    // box is enabled only here, and the Resize handler uses it to show the dialog
                    // in the taskbar.
                    var workingArea = Screen.FromControl(this).WorkingArea;
                    this.Left = workingArea.Right - this.Width;
                    this.Top = workingArea.Bottom - this.Height;
                    MinimizeBox = true;

                    UpdateInitialState();
                }
                else if (_mode == FormUploadMode.CopyValues)
                {
                    UpdateInitialState();
                }
                else if (_mode == FormUploadMode.Normal)
                {
                    StartUpload();
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        private void FormUpload_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Closing the form on the BeforeValuesCopying event has nothing to do, so that
                // _jobWrapper.AbortUpload is not called.
                if (_jobWrapper.IsBeforeValuesCopyingInvoked)
                {
                    return;
                }

                // While the job runs, closing aborts it and stays open; the form then closes from
                // the Completed handler once the job reports Aborted. Retry marks a switch to the
                // background, by the button or the accepted offer, so that path closes without
                // aborting.
                if (_jobWrapper.IsBusy && DialogResult != DialogResult.Retry)
                {
                    _jobWrapper.AbortUpload();
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The designer sets ShowInTaskbar to false, so the dialog gets a taskbar entry only while
        /// it is minimized and can be restored from there.
        /// </summary>
        private void FormUpload_Resize(object sender, EventArgs e)
        {
            try
            {
                ShowInTaskbar = (WindowState == FormWindowState.Minimized);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Progress carries two meanings. Non-negative values set the overall bar, clamped to its
        /// Maximum. -1000 resets the detail bar to zero, and it must be tested before the general
        /// case, which would clamp it instead. Other values below -1 set the detail bar to the
        /// negated value, so -40 gives 40. -1 moves neither bar and only carries a message.
        /// </summary>
        private void jobWrapper_OnProgressChanged(int progress, string message)
        {
            try
            {
                // Checked on every report because the designer starts the button disabled and only
                // the wrapper knows when switching is allowed.
                btnSwitchToBackground.Enabled = _jobWrapper.IsBackgroundModeAvailable;
                if (progress < 0)
                {
                    if (progress == -1000)
                    {
                        progressDetail.Value = 0;
                    }
                    else if (progress < -1)
                    {
                        progressDetail.Value = (-progress > progressDetail.Maximum) ? progressDetail.Maximum : -progress;
                    }
                }
                else
                {
                    progressOverall.Value = (progress > progressOverall.Maximum) ? progressOverall.Maximum : progress;
                }

                if (!string.IsNullOrEmpty(message))
                {
                    gridLog.Rows.Add(new object[] {message});
                    gridLog.FirstDisplayedScrollingRowIndex = gridLog.RowCount - 1;
                    gridLog.ClearSelection();
                    Logger.CurrentLogger.WriteInformation(message);
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Raised by the wrapper to offer moving the job to the background; declining, or
        /// cancelling the save dialog, leaves the form and the job as they are.
        /// </summary>
        private void jobWrapper_OnBackgroundIntervalExpired(object sender, EventArgs eventArgs)
        {
            try
            {
                using (FormConfirm formConfirm = new FormConfirm())
                {
                    // Short-circuit: the save dialog is shown only after the confirmation returns
                    // OK, and the form closes only if the switch went through, with the button's
                    // Retry so that closing does not abort the job.
                    if ((formConfirm.ShowDialog() == DialogResult.OK) &&
                        SwitchToBackground())
                    {
                        DialogResult = DialogResult.Retry;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Clean success and abort both close the form. A failure, or a success with problematic
        /// EKB codes, keeps it open in the finished state so the log stays readable.
        /// </summary>
        private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result)
        {
            try
            {
                if (result.Succeeded && !result.HasProblematicEkbCodes)
                {
                    Close();
                }
                else if (result.Aborted)
                {
                    Close();
                }
                else
                {
                    UpdateBusyState(false);
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// The designer gives this button DialogResult Retry, so the click has already set it.
        /// Resetting it to None when the switch fails keeps the modal form open; on success, Retry
        /// stays and FormClosing lets the form close without aborting.
        /// </summary>
        private void btnSwitchToBackground_Click(object sender, EventArgs e)
        {
            try
            {
                if (SwitchToBackground())
                {
                    Close();
                }
                else
                {
                    DialogResult = DialogResult.None;
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Close runs FormClosing, which aborts a busy job and cancels the close, so the
        /// "Aborting..." title stays until the Completed handler sees Aborted.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                this.Text = "Aborting...";
                Close();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Unsubscribing stops the wrapper from calling handlers that touch controls of a disposed
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _jobWrapper.ProgressChanged -= jobWrapper_OnProgressChanged;
                _jobWrapper.Completed -= jobWrapper_OnCompleted;
                _jobWrapper.BackgroundIntervalExpired -= jobWrapper_OnBackgroundIntervalExpired;

                if (components != null)
                {
                    components.Dispose();
                }
            }
            
            base.Dispose(disposing);
        }

        #endregion

        #region === Private Methods ===

        /// <summary>
        /// The job is started first; UpdateBusyState(true) then clears the log and zeroes both
        /// bars.
        /// </summary>
        protected void StartUpload()
        {
            ProcessFile();
            UpdateBusyState(true);
        }

        protected void ProcessFile()
        {
            _jobWrapper.StartUpload(_currentTaskType, _args);
        }

        /// <summary>
        /// Returns true only when the wrapper was actually switched. For task types other than
        /// PalletLoader the user picks a save path, prefilled from the original name, so
        /// C:\data\pallet.xlsx becomes C:\data\pallet (2).xlsx. IsBackgroundEventInvoked is set
        /// while the dialog is open and restored if it is cancelled. PalletLoader switches at once
        /// with an empty path.
        /// </summary>
        protected bool SwitchToBackground()
        {
            if (_jobWrapper.CurrentTaskType != CurrentTaskType.PalletLoader)
            {
                string initialPath = Path.Combine(
                                        Path.GetDirectoryName(_args.OriginalFilePath),
                                        Path.GetFileNameWithoutExtension(_args.OriginalFilePath) + " (2)" +
                                        Path.GetExtension(_args.OriginalFilePath));
                bool oldIsBackgroundEventInvoked = _jobWrapper.IsBackgroundEventInvoked;
                _jobWrapper.IsBackgroundEventInvoked = true;
                using (SaveFileDialog saveFileDialog = new SaveFileDialog
                {
                    Filter = "Microsoft Excel files|*.xlsx|All files|*.*",
                    FileName = initialPath
                })
                {
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        _jobWrapper.SwitchToBackground(saveFileDialog.FileName);
                        return true;
                    }
                }
                
                _jobWrapper.IsBackgroundEventInvoked = oldIsBackgroundEventInvoked;
            }
            else
            {
                _jobWrapper.IsBackgroundEventInvoked = true;
                _jobWrapper.SwitchToBackground("");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Busy clears the log and bars. Not busy shows the finished title, turns Cancel into Close
        /// and disables switching. The detail bar is visible only while busy.
        /// </summary>
        protected void UpdateBusyState(bool busy)
        {
            if (busy)
            {
                gridLog.Rows.Clear();
                progressOverall.Value = 0;
                progressDetail.Value = 0;
            }
            else
            {
                this.Text = "Done!";
                btnCancel.Text = "&Close";
                btnSwitchToBackground.Enabled = false;
            }

            progressDetail.Visible = busy;
        }

        /// <summary>
        /// Used when attaching to a job that is already running, so the wrapper's progress and log
        /// are copied in rather than built from events.
        /// </summary>
        protected void UpdateInitialState()
        {
            UpdateBusyState(true);

            btnSwitchToBackground.Visible = false;
            progressOverall.Value = _jobWrapper.CurrentOverallProgress;
            // Widens the detail bar over the hidden button and the gap before Cancel; with
            // designer sizes this adds 180 + (444 - 436) = 188, giving a width of 420.
            progressDetail.Width += btnSwitchToBackground.Width + (btnCancel.Left - btnSwitchToBackground.Right);
            progressDetail.Value = _jobWrapper.CurrentOverallProgress;

            foreach (var message in _jobWrapper.Log)
            {
                gridLog.Rows.Add(new object[] {message});
            }

            // Scrolls to the last replayed message, if the job has logged any yet.
            if (gridLog.RowCount > 0)
            {
                gridLog.FirstDisplayedScrollingRowIndex = gridLog.RowCount - 1;
            }
            gridLog.ClearSelection();
        }

        #endregion
    }
}
