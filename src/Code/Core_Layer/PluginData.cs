/*
 * Holds the add-in's model: the Excel helper, the JobWrapper that runs jobs, and the connection
 * and behaviour settings. OnInitialize creates the JobWrapper and loads settings once;
 * OnUninitialize aborts a running job, waits for it and releases the Excel COM object. Settings
 * come from PimConfig when it exists, otherwise from the application settings. SaveConfig writes
 * them back to the application settings and also saves PimConfig. Callers read settings through
 * Config, which hands out a clone rather than the stored object.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Excel_Layer;
using ElveRel.Code.WebService_Layer;
using ElveRel.Properties;
using Microsoft.Office.Interop.Excel;
using Application = System.Windows.Forms.Application;


namespace ElveRel.Code.Core_Layer
{
	public class PluginData
	{
		#region Protected fields
		/// <summary>
		/// Guards against repeated initialization and tells teardown whether it has work to do. It
		/// is reset in OnUninitialize even when teardown throws.
		/// </summary>
		protected bool _initialized;
		protected ExcelHelper _excel;
		protected Config _config;
		protected JobWrapper _jobWrapper;
        /// <summary>
        /// Created in LoadConfig, so SaveConfig must not run before OnInitialize has loaded the
        /// config.
        /// </summary>
        protected PimConfig _pimConfig;
		#endregion

		#region Public methods
		public PluginData()
		{
			_config = new Config();
		}
		#endregion

		#region Public properties
		/// <summary>
		/// Returns product version from assembly info
		/// </summary>
		public string VersionString
		{
			get
			{				
				// The product version comes from the version resource of the file this assembly
				// was loaded from.
				FileVersionInfo fv = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);				
				
				return fv.ProductVersion;
			}
		}

		public Config Config
		{
			// Returns _config.Clone() rather than the field, so callers work on that result;
			// stored settings change only through SaveConfig.
			get { return _config.Clone(); }
		}

		public JobWrapper JobWrapper
		{
			get { return _jobWrapper; }
		}

		public ExcelHelper Excel
		{
			get { return _excel; }
		}
		#endregion

		#region Public methods
		public void OnInitialize(ExcelHelper excel)
		{
			try
			{
				// Runs only once until OnUninitialize. An exception is logged and swallowed,
				// leaving _initialized false.
				if (_initialized == false)
				{
					Logger.CurrentLogger.WriteInformation("Initializing model");

					_excel = excel;
					_jobWrapper = new JobWrapper(_excel);

					LoadConfig();

					_initialized = true;
				}
			}
			catch (Exception ex)
			{
				Logger.CurrentLogger.WriteError(ex, true);
			}
		}

		public void OnUninitialize()
		{
			Logger.CurrentLogger.WriteInformation("Uninitializing model");
			try
			{

				if (_initialized == true)
				{
					// A running job is aborted and then polled every 100 ms. Application.DoEvents
					// keeps this thread's message loop processing while the job leaves the busy
					// state.
					if (_jobWrapper.IsBusy == true)
					{
						_jobWrapper.AbortUpload();

						while (_jobWrapper.IsBusy)
						{
							Thread.Sleep(100);
							Application.DoEvents();
						}
					}

					// Drops the runtime's references to the Excel application object. The forced
					// collection and finalizer wait then clean up remaining wrapper objects.
					Marshal.FinalReleaseComObject(_excel.ExcelApp);

					GC.Collect();
					GC.WaitForPendingFinalizers();
				}
			}
			catch (Exception ex)
			{
				Logger.CurrentLogger.WriteError(ex, true);
			}
			finally
			{
				_initialized = false;
			}
		}

		protected void LoadConfig()
		{
            _pimConfig = new PimConfig();
			// When PimConfig exists, it supplies the address, user name and password; otherwise
			// they come from the application settings, with the stored password unprotected. All
			// other settings always come from the application settings.
			string serviceURL = _pimConfig.Exists  ? _pimConfig.Address :
                Settings.Default.ServiceURL;
			string userName = _pimConfig.Exists ? _pimConfig.Username :
                Settings.Default.UserName;
			string password = _pimConfig.Exists ? _pimConfig.Password :
                DataProtection.Unprotect(Settings.Default.Password);

			_config = new Config()
			{
				ServiceURL = serviceURL,
				UserName = userName,
				Password = password,
				AbortAfterInterval = Settings.Default.AbortAfterInterval,
				SwitchToBackgroundInterval = Settings.Default.SwitchToBackgroundInterval,
				JobStatusQueryInterval = Settings.Default.JobStatusQueryInterval,
				LogLevel = (LogLevel)Settings.Default.LogLevel,
				CopyCellByCell = Settings.Default.CopyCellByCell,
				ManageWorksheetProtection = Settings.Default.ManageWorksheetProtection,
				WorksheetPassword = DataProtection.Unprotect(Settings.Default.WorksheetPassword),
				UnitRefinerDownloadLocation = Settings.Default.UnitRefinerDownloadLocation,
			};

			// Empty values fall back to the built-in default URL and the user's Personal folder.
			if (string.IsNullOrEmpty(_config.ServiceURL) == true)
				_config.ServiceURL = CommonInfoProvider.ServiceUrlDefault;

			if (string.IsNullOrEmpty(_config.UnitRefinerDownloadLocation) == true)
				_config.UnitRefinerDownloadLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		}

		public void SaveConfig(Config config)
		{
			_config = config;

		    // Credentials are copied to PimConfig only when it exists, but every setting is always
		    // written to the application settings, with both passwords protected. The new log
		    // level takes effect at once.
		    if (_pimConfig.Exists)
		    {
                _pimConfig.Address = _config.ServiceURL;
                _pimConfig.Username = _config.UserName;
                _pimConfig.Password = _config.Password;
		    }

            Settings.Default.ServiceURL = _config.ServiceURL;
            Settings.Default.UserName = _config.UserName;
            Settings.Default.Password = DataProtection.Protect(_config.Password);
			Settings.Default.AbortAfterInterval = _config.AbortAfterInterval;
			Settings.Default.SwitchToBackgroundInterval = _config.SwitchToBackgroundInterval;
			Settings.Default.JobStatusQueryInterval = _config.JobStatusQueryInterval;
			Settings.Default.LogLevel = (int)_config.LogLevel;
			Settings.Default.CopyCellByCell = _config.CopyCellByCell;
			Settings.Default.ManageWorksheetProtection = _config.ManageWorksheetProtection;
			Settings.Default.WorksheetPassword = DataProtection.Protect(_config.WorksheetPassword);
			Settings.Default.UnitRefinerDownloadLocation = _config.UnitRefinerDownloadLocation;

			Settings.Default.Save();

		    _pimConfig.Save();

			Logger.CurrentLogger.LogLevel = _config.LogLevel;
		}
		#endregion

		#region Hide / Show not relevant Data
		//-----------------------------------------------------------------
		public bool HideShowNotRelevantData(bool hide)
		{
			// Uses the worksheet password from a config copy, and the method always returns true.
			Excel.HideShowNotRelevantData(hide, Config.WorksheetPassword);

			return true;
		}
		#endregion
	}
}
