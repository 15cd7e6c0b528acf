using System;
using System.IO;
using ElveRel.Code.UI_Layer;
using ElveRel.Properties;

namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// Appends "time [level] text" lines to ElveRel.log in the temp folder. Jobs log from a worker
    /// thread, so every write is taken under one lock.
    /// </summary>
    public class Logger
    {
        #region Fields

        private static readonly Logger _currentLogger = new Logger();
        private readonly object _sync = new object();
        private readonly string _filePath = Path.Combine(Path.GetTempPath(), "ElveRel.log");

        #endregion

        #region Properties

        public static Logger CurrentLogger
        {
            get { return _currentLogger; }
        }

        public LogLevel LogLevel { get; set; }

        #endregion

        #region Constructors

        private Logger()
        {
            // The stored level applies from the first line on; SaveConfig changes it later.
            LogLevel = (LogLevel)Settings.Default.LogLevel;
        }

        #endregion

        #region Methods

        public void WriteError(Exception ex, bool showMessage = false)
        {
            Write(LogLevel.Error, ex.ToString());
            if (showMessage)
            {
                UIHelper.ShowErrorMessage(ex.Message);
            }
        }

        public void WriteWarning(string message, bool showMessage = false)
        {
            Write(LogLevel.Warning, message);
            if (showMessage)
            {
                UIHelper.ShowInformationMessage(message);
            }
        }

        public void WriteInformation(string message)
        {
            Write(LogLevel.Information, message);
        }

        private void Write(LogLevel level, string text)
        {
            if (level > LogLevel)
            {
                return;
            }

            try
            {
                lock (_sync)
                {
                    File.AppendAllText(_filePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, text, Environment.NewLine));
                }
            }
            catch (IOException)
            {
                // A log that cannot be written must not break the task that logs.
            }
        }

        #endregion
    }
}
