// The stand-in for the PIM web service (stubs/Server): one job, whose progress follows the clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ElveRel.Code.WebService_Layer;

namespace ElveRel.Stubs.Server
{
    /// <summary>
    /// Progress is worked out from the start time on every look, so no timer runs; the work is
    /// done once, by the first call that sees the last row processed, so an aborted job never
    /// touches the store.
    /// </summary>
    public class Job
    {
        #region Fields

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly List<string> _messages = new List<string>();
        private readonly List<object> _problems = new List<object>();
        private int _logged;
        private bool _done;
        private bool _aborted;
        private string _failure;

        #endregion

        #region Properties

        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Task { get; set; }
        public string PalletCode { get; set; }
        public bool IncludeValues { get; set; }
        public byte[] Workbook { get; set; }
        public string User { get; set; }
        public string Mandante { get; set; }
        public int Total { get; set; }
        public int FirstRow { get; set; }
        public int StepMs { get; set; }
        public Action<Job> Work { get; set; }

        /// <summary>
        /// Set by the work of the tasks that return a workbook.
        /// </summary>
        public FilesProducedFileModel Result { get; set; }

        #endregion

        #region Methods

        public JobStatus GetStatus()
        {
            lock (this)
            {
                int processed = Advance();
                return new JobStatus
                {
                    total = Total, processed = processed, success = _done ? Total - _problems.Count : 0,
                    problematicEkbCodes = new List<object>(_problems), messages = new List<string>(_messages)
                };
            }
        }

        public FilesProducedFileModel GetFile()
        {
            lock (this)
            {
                Advance();
                if (!_done)
                {
                    throw new ServiceException(409, "The job is not done yet");
                }

                return Result ?? throw new ServiceException(404, $"The {Task} job produces no file");
            }
        }

        public void Abort()
        {
            lock (this)
            {
                _aborted = true;
            }
        }

        /// <summary>
        /// Called at creation and by the work, which runs under this job's lock.
        /// </summary>
        public void Log(string message) => _messages.Add(message);

        public void AddProblem(int row, string code, string message) => _problems.Add(new { row, code, message });

        /// <summary>
        /// Brings the messages up to the clock and does the work when the last row is reached.
        /// </summary>
        private int Advance()
        {
            if (_aborted)
            {
                throw new ServiceException(404, "Unknown job: " + Id);
            }

            int processed = StepMs <= 0 ? Total : (int)Math.Min(Total, _clock.ElapsedMilliseconds / StepMs);
            for (; _logged < processed; _logged++)
            {
                Log("Processed row " + (FirstRow + _logged));
            }

            if (processed == Total && !_done)
            {
                _done = true;
                try
                {
                    Work(this);
                    Log("Job completed");
                }
                catch (Exception ex)
                {
                    _failure = ex.Message;
                    Log("Job failed: " + ex.Message);
                }
            }

            // A failed job keeps answering with its failure, so every poll of it fails alike.
            return _failure == null ? processed : throw new ServiceException(500, _failure);
        }

        #endregion
    }
}
