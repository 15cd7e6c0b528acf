/*
 * Runs one ribbon task on a background thread against ZalranexService and reports back through
 * events. StartUpload resets the per-job state, remembers the caller's SynchronizationContext and
 * starts Run, which picks the job by the kind of args: file jobs go through RunFileJob and
 * WaitForJob, the others make one or two service calls. Every progress line, offer and completion
 * goes out through Report and Post to that context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Excel_Layer;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    /// <summary>
    /// Runs one ribbon task at a time on a worker thread against the PIM web service. Every event
    /// is posted to the context that started the job, so forms handle them on their own thread.
    /// </summary>
    public class JobWrapper
    {
        #region Delegates and Events

        /// <summary>
        /// progress is the overall percentage when 0 or more; negative values carry the detail bar
        /// or an error line, and message may be null.
        /// </summary>
        public delegate void ProgressChangedHandler(int progress, string message);
        public delegate void CompletedHandler(CurrentTaskType currentTaskType, BaseResult result);

        public event ProgressChangedHandler ProgressChanged;
        public event CompletedHandler Completed;
        public event EventHandler BeforeValuesCopying;
        public event EventHandler BackgroundIntervalExpired;

        #endregion

        #region Fields

        private readonly ExcelHelper _excel;
        private readonly List<string> _log = new List<string>();
        private SynchronizationContext _context;
        /// <summary>
        /// Volatile because the UI thread writes these and the worker thread reads them without a
        /// lock.
        /// </summary>
        private volatile bool _abort;
        private volatile bool _isBusy;
        private volatile bool _isBackgroundMode;
        /// <summary>
        /// Empty unless SwitchToBackground was called; RunFileJob uses it only together with
        /// _isBackgroundMode.
        /// </summary>
        private volatile string _outputFilePath;

        #endregion

        #region Properties

        public CurrentTaskType CurrentTaskType { get; private set; }

        public bool IsBusy
        {
            get { return _isBusy; }
        }

        public bool IsBackgroundMode
        {
            get { return _isBackgroundMode; }
        }

        /// <summary>
        /// True only while the service works on the file, the one phase a job can leave to the
        /// background.
        /// </summary>
        public bool IsBackgroundModeAvailable { get; private set; }

        public bool IsBeforeValuesCopyingInvoked { get; private set; }

        /// <summary>
        /// Set once the user was offered, or chose, the background mode, so the offer is not
        /// repeated.
        /// </summary>
        public bool IsBackgroundEventInvoked { get; set; }

        public int CurrentOverallProgress { get; private set; }

        /// <summary>
        /// The messages of the current job so far, for a form that attaches later.
        /// </summary>
        public List<string> Log
        {
            get
            {
                // The worker adds under the same lock, so a caller gets a snapshot that later
                // messages do not change.
                lock (_log)
                {
                    return new List<string>(_log);
                }
            }
        }

        #endregion

        #region Constructors

        public JobWrapper(ExcelHelper excel)
        {
            _excel = excel;
        }

        #endregion

        #region Public methods

        public void StartUpload(CurrentTaskType currentTaskType, BaseArgs args)
        {
            // Every per-job flag is reset here, so a form reading them sees the new job and not
            // the previous one.
            CurrentTaskType = currentTaskType;
            _abort = false;
            _isBackgroundMode = false;
            _outputFilePath = "";
            IsBackgroundModeAvailable = false;
            IsBeforeValuesCopyingInvoked = false;
            IsBackgroundEventInvoked = false;
            CurrentOverallProgress = 0;
            lock (_log)
            {
                _log.Clear();
            }

            // Without a UI context the events go to the thread pool.
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
            // Set before the thread starts and cleared by Run just before Completed is posted, so
            // a Completed handler already sees IsBusy false.
            _isBusy = true;

            Thread worker = new Thread(() => Run(currentTaskType, args)) { IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// The worker notices the flag between two steps, aborts the server job and completes with
        /// Aborted.
        /// </summary>
        public void AbortUpload()
        {
            _abort = true;
            // Also tells ExcelHelper to stop its current operation, which the private _abort flag
            // cannot reach.
            _excel.AbortOperation();
        }

        /// <summary>
        /// The values are then copied into a copy of the original saved at outputFilePath, so the
        /// user can go on working in the original meanwhile.
        /// </summary>
        public void SwitchToBackground(string outputFilePath)
        {
            // Stored before the flag is raised, so a worker that sees _isBackgroundMode also finds
            // the path.
            _outputFilePath = outputFilePath;
            _isBackgroundMode = true;
        }

        #endregion

        #region Jobs

        private void Run(CurrentTaskType currentTaskType, BaseArgs args)
        {
            // Made before the try, so even a failing job completes with a result of the type its
            // receiver casts to.
            BaseResult result = CreateResult(currentTaskType, args);
            try
            {
                ZalranexService service = new ZalranexService(args.Config);
                // The args type picks the job; plain BaseArgs falls through to the last two
                // branches, where the result type decides.
                if (args is FileUploadArgs fileArgs)
                {
                    RunFileJob(currentTaskType, fileArgs, (FileUploadResult)result, service);
                }
                else if (args is CellInfoArgs cellInfoArgs)
                {
                    CellInfoResult cellInfoResult = (CellInfoResult)result;
                    cellInfoResult.Data = service.GetMetadata(cellInfoArgs.Units.Select(u => u.Key));
                    // A user that cannot be read stays null; the owner dialog then opens empty.
                    cellInfoResult.Users = (cellInfoResult.Data.Items ?? new List<RiferimentoOI>())
                        .Select(i => i.ModifiedBy).Where(n => !string.IsNullOrEmpty(n)).Distinct()
                        .Select(n => TryGetUser(service, n)).ToList();
                }
                else if (args is UnitHistoryArgs historyArgs)
                {
                    ((UnitHistoryResult)result).Data = service.GetHistory(historyArgs.UnitId);
                }
                else if (args is UnitRefinerArgs refinerArgs)
                {
                    FilesProducedFileModel file = service.GetProducedFile(refinerArgs.FileId);
                    string filePath = Path.Combine(args.Config.UnitRefinerDownloadLocation, file.FileName);
                    // Written under the server's file name into the configured folder, replacing
                    // any file of that name.
                    File.WriteAllBytes(filePath, file.FileContent);
                    ((UnitRefinerResult)result).FilePath = filePath;
                }
                else if (result is UnitRefinerResult refinerResult)
                {
                    refinerResult.Data = service.GetProducedFiles();
                }
                else
                {
                    ((HierarchyRootsResult)result).Data = service.GetHierarchyRoots();
                }

                // A job that reaches its end after AbortUpload still does not count as succeeded.
                result.Succeeded = !_abort;
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex);
                // -1 logs the message without moving the overall progress; a timeout from
                // WaitForJob also ends here, as a failure.
                Report(-1, ex.Message);
                result.Succeeded = false;
            }

            result.Aborted = _abort;
            IsBackgroundModeAvailable = false;
            _isBusy = false;
            Post(() => Completed?.Invoke(currentTaskType, result));
        }

        private static BaseResult CreateResult(CurrentTaskType currentTaskType, BaseArgs args)
        {
            // Mirrors Run's dispatch; the task type matters only for plain BaseArgs, e.g. task
            // HierarchyLoad gives a HierarchyRootsResult.
            if (args is FileUploadArgs)
                return new FileUploadResult { OutputFilePath = "" };
            if (args is CellInfoArgs)
                return new CellInfoResult();
            if (args is UnitHistoryArgs)
                return new UnitHistoryResult();
            if (args is UnitRefinerArgs || currentTaskType == CurrentTaskType.UnitRefiner)
                return new UnitRefinerResult();
            return new HierarchyRootsResult();
        }

        private static Utente TryGetUser(ZalranexService service, string name)
        {
            try
            {
                // A failing lookup is logged as a warning and leaves null in Users, so one
                // unreadable name does not fail the job.
                return service.GetUser(name);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteWarning(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Intermediate workbook, server job, status polling, then the values copied back for the
        /// download tasks. Returns early on abort; the caller turns that into Aborted.
        /// </summary>
        private void RunFileJob(CurrentTaskType currentTaskType, FileUploadArgs args, FileUploadResult result, ZalranexService service)
        {
            Config config = args.Config;
            // Empty when protection is not managed; passed on to both ExcelHelper calls.
            string worksheetPassword = config.ManageWorksheetProtection ? config.WorksheetPassword : "";
            byte[] workbookContent = new byte[0];

            if (!string.IsNullOrEmpty(args.OriginalFilePath))
            {
                Report(0, "Preparing workbook...");
                // Upload tasks send values, not formulas the service cannot evaluate.
                bool flattenFormulas = currentTaskType == CurrentTaskType.PalletLoader ||
                                       currentTaskType == CurrentTaskType.HierarchyLoad ||
                                       currentTaskType == CurrentTaskType.UnitRefinerUpload;
                // A GUID name in the temp folder keeps jobs apart and keeps the original's
                // extension; the result's receiver deletes it.
                result.TempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(args.OriginalFilePath));
                // A false return becomes an exception, so Run logs it and completes with Succeeded
                // false.
                if (!_excel.GenerateIntermediateWorkbook(result.TempFilePath, ReportDetail, args.IncludeValues, flattenFormulas, true, worksheetPassword))
                {
                    throw new Exception("Failed to prepare the workbook");
                }
                workbookContent = File.ReadAllBytes(result.TempFilePath);
            }

            if (_abort)
                return;

            Report(10, "Sending workbook to the server...");
            string jobId = service.StartJob(currentTaskType, args.PalletCode, args.IncludeValues, workbookContent).jobID;
            // False means the user aborted, and Run then sets Aborted; a timeout throws instead.
            if (!WaitForJob(service, jobId, config, result))
                return;

            // Only these download tasks bring values back into a workbook; the upload tasks end
            // once the service has processed the file.
            if (currentTaskType == CurrentTaskType.PalletFiller ||
                currentTaskType == CurrentTaskType.HierarchyFiller ||
                currentTaskType == CurrentTaskType.HierarchyExport)
            {
                Report(90, "Downloading result...");
                byte[] content = service.GetJobFile(jobId).FileContent;

                // Set before the event is posted, so a form that attaches later can still tell
                // that the copy phase has begun.
                IsBeforeValuesCopyingInvoked = true;
                Post(() => BeforeValuesCopying?.Invoke(this, EventArgs.Empty));

                Microsoft.Office.Interop.Excel.Workbook targetBook = null;
                // Needs both the flag and a path; the copy is made from the file on disk,
                // overwriting outputFilePath, so the open original is untouched.
                if (_isBackgroundMode && !string.IsNullOrEmpty(_outputFilePath))
                {
                    // The user goes on in the original, so the values land in a copy of it.
                    File.Copy(args.OriginalFilePath, _outputFilePath, true);
                    targetBook = _excel.OpenWorkbook(_outputFilePath, false);
                    result.OutputFilePath = _outputFilePath;
                }
                else
                {
                    args.OriginalWorkbook.Activate();
                }

                // Formula cells are gathered only for cell-by-cell copying; otherwise, or when
                // ExcelHelper returns null, an empty list is passed.
                List<CellInfo> cellsWithFormula = config.CopyCellByCell
                    ? _excel.GetCellsWithFormula(targetBook ?? args.OriginalWorkbook) ?? new List<CellInfo>()
                    : new List<CellInfo>();
                Report(95, "Copying values...");
                bool export = currentTaskType == CurrentTaskType.HierarchyExport;
                // For HierarchyExport the export flag is true and the following flag false; every
                // other download task passes the opposite.
                _excel.CopyValuesToWorkbook(content, targetBook, cellsWithFormula, ReportDetail, export, config.CopyCellByCell, !export, worksheetPassword);
            }

            if (!_abort)
                Report(100, "Done");
        }

        /// <summary>
        /// Polls the job until the service has processed every row. False when the job was
        /// aborted, by the user or by the timeout.
        /// </summary>
        private bool WaitForJob(ZalranexService service, string jobId, Config config, FileUploadResult result)
        {
            // Both intervals count from the start of polling, not from the start of the job.
            DateTime started = DateTime.Now;
            // Number of status messages already reported, so each entry of the returned list is
            // reported once across polls.
            int messagesSeen = 0;
            // Background mode is offered only while this method runs; the finally block clears it
            // on every exit, including the timeout exception.
            IsBackgroundModeAvailable = true;
            try
            {
                while (true)
                {
                    if (_abort)
                    {
                        service.AbortJob(jobId);
                        return false;
                    }

                    JobStatus status = service.GetJobStatus(jobId);
                    // Integer percentage from 10 to 90, e.g. 30 of 120 rows gives 10 + 2400 / 120
                    // = 30; a total of 0 gives 90.
                    int progress = 10 + (status.total > 0 ? 80 * status.processed / status.total : 80);
                    List<string> messages = status.messages ?? new List<string>();
                    for (; messagesSeen < messages.Count; messagesSeen++)
                    {
                        Report(progress, messages[messagesSeen]);
                    }
                    Report(progress, null);

                    // A total of 0 ends the wait at the first poll.
                    if (status.processed >= status.total)
                    {
                        if (status.problematicEkbCodes != null && status.problematicEkbCodes.Count > 0)
                        {
                            result.HasProblematicEkbCodes = true;
                            foreach (object code in status.problematicEkbCodes)
                            {
                                // The codes are held as plain objects, so each is written out as
                                // JSON.
                                Report(-1, "Problematic code: " + JsonConvert.SerializeObject(code));
                            }
                        }
                        return true;
                    }

                    double elapsed = (DateTime.Now - started).TotalSeconds;
                    // Posted once per job, after SwitchToBackgroundInterval seconds; a form that
                    // sets IsBackgroundEventInvoked itself suppresses the offer.
                    if (!IsBackgroundEventInvoked && elapsed >= config.SwitchToBackgroundInterval)
                    {
                        IsBackgroundEventInvoked = true;
                        Post(() => BackgroundIntervalExpired?.Invoke(this, EventArgs.Empty));
                    }
                    if (elapsed >= config.AbortAfterInterval)
                    {
                        result.AbortedByTimeout = true;
                        Report(-1, "Operation canceled due to timeout");
                        service.AbortJob(jobId);
                        // The server job is aborted first; the exception then reaches Run, which
                        // completes with Succeeded false and AbortedByTimeout true.
                        throw new TimeoutException("The job took longer than " + config.AbortAfterInterval + " s");
                    }

                    Thread.Sleep(config.JobStatusQueryInterval);
                }
            }
            finally
            {
                IsBackgroundModeAvailable = false;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// ExcelHelper's step counter goes out as the negative detail value that the progress
        /// form reads; -1000 resets the detail bar.
        /// </summary>
        private void ReportDetail(int current, int total)
        {
            // E.g. 3 of 10 steps gives 30 and is sent as -30; under 2 percent, and any total of 0,
            // sends -1000 instead.
            int percent = total > 0 ? current * 100 / total : 0;
            Report(percent < 2 ? -1000 : -percent, null);
        }

        private void Report(int progress, string message)
        {
            if (progress >= 0)
            {
                CurrentOverallProgress = progress;
            }
            // Null or empty messages are neither logged nor kept, but the progress is still
            // posted.
            if (!string.IsNullOrEmpty(message))
            {
                lock (_log)
                {
                    _log.Add(message);
                }
                Logger.CurrentLogger.WriteInformation(message);
            }

            Post(() => ProgressChanged?.Invoke(progress, message));
        }

        private void Post(Action action)
        {
            _context.Post(state => action(), null);
        }

        #endregion
    }
}
