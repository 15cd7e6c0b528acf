namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// The settings a task runs with; callers get clones, so only SaveConfig changes the stored one.
    /// </summary>
    public class Config
    {
        #region Properties

        public string ServiceURL { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>Seconds after which a job is given up.</summary>
        public int AbortAfterInterval { get; set; }
        /// <summary>Seconds after which the user is offered the background mode.</summary>
        public int SwitchToBackgroundInterval { get; set; }
        /// <summary>Milliseconds between two status queries.</summary>
        public int JobStatusQueryInterval { get; set; }
        public LogLevel LogLevel { get; set; }
        public bool CopyCellByCell { get; set; }
        public bool ManageWorksheetProtection { get; set; }
        public string WorksheetPassword { get; set; }
        public string UnitRefinerDownloadLocation { get; set; }

        #endregion

        #region Methods

        public Config Clone()
        {
            return (Config)MemberwiseClone();
        }

        #endregion
    }
}
