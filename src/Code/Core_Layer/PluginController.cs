/*
 * Coordinates the add-in's ribbon actions with Excel and the background job runner. It builds the
 * view, the data model and the localization manager, and wires JobWrapper events in OnInitialize.
 * StartUpload dispatches to a cell-info dialog, a unit-refiner dialog or a workbook upload. An
 * upload first runs in a modal FormUpload; if the job switches to background mode, a modeless
 * FormUpload owned by Excel's window takes over and is stored in _formUpload. The
 * BeforeValuesCopying and Completed handlers close that modeless form through CleanupUploadForm
 * before going on, and each path ends by refreshing the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.Excel_Layer;
using ElveRel.Code.UI_Layer;
using ElveRel.Code.WebService_Layer;
using ElveRel.Forms;
using Microsoft.Office.Interop.Excel;


namespace ElveRel.Code.Core_Layer
{
	public class PluginController
	{
		#region Protected fields
		/// <summary>
		/// Model holding Excel access, the config and the JobWrapper whose events this controller
		/// handles.
		/// </summary>
		protected PluginData _data;
		protected PluginView _view;
		protected LocalizationManager _localizationManager;
		protected FormUpload _formUpload;
		/// <summary>
		/// Hook on Excel's main window that owns the modeless _formUpload. It is set together with
		/// _formUpload and released with it in CleanupUploadForm, which relies on both being
		/// non-null at the same time.
		/// </summary>
		protected NativeWindow _excelWindow;
		#endregion

        #region Public properties
        public CurrentTaskType CurrentTaskType
        {
            get { return _data.JobWrapper.CurrentTaskType; }
        }

		public PluginData Data
		{
			get { return _data; }
		}
		#endregion

		#region Ctors and destructors
		public PluginController()
		{
			_view = new PluginView();
			_data = new PluginData();
			_localizationManager = new LocalizationManager();
		}
		#endregion

		#region _jobWrapper events			
		/// <summary>
		/// Acts only in background mode. The task type and arguments are read from the modeless
		/// form before CleanupUploadForm disposes it and clears _formUpload. A modal CopyValues
		/// form is then shown over Excel's window, which is borrowed through a temporary
		/// NativeWindow and released once the dialog closes.
		/// </summary>
		private void jobWrapper_BeforeValuesCopying(object sender, EventArgs e)
		{
			try
			{
				if (_data.JobWrapper.IsBackgroundMode == true)
				{
					CurrentTaskType currentTaskType = _formUpload.CurrentTaskType;
					FileUploadArgs args = _formUpload.Args;
					CleanupUploadForm();

					using (FormUpload frm = new FormUpload(FormUploadMode.CopyValues, currentTaskType, args, _data.JobWrapper))
					{
						NativeWindow nativeWindow = new NativeWindow();
						nativeWindow.AssignHandle(new IntPtr(_data.Excel.ExcelApp.Hwnd));
						frm.ShowDialog(nativeWindow);
						nativeWindow.ReleaseHandle();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.CurrentLogger.WriteError(ex, true);
			}
		}
		/// <summary>
		/// The modeless form is closed first. Results are examined only when the runtime type is
		/// exactly FileUploadResult, so a derived result type skips this block. Success with an
		/// output path and no abort offers to open the output. A failure that was not aborted
		/// reports a timeout for any task, but a generic failure only for PalletFiller and
		/// HierarchyFiller. The temp file is deleted whatever the outcome.
		/// </summary>
		private void jobWrapper_OnCompleted(CurrentTaskType currentTaskType, BaseResult result)
		{
			try
			{
				CleanupUploadForm();

				if (result.GetType() == typeof(FileUploadResult))
				{
					FileUploadResult res = (FileUploadResult)result;

					if (res.Succeeded == true)
					{
						string outputFilePath = res.OutputFilePath;
						if (string.IsNullOrEmpty(outputFilePath) == false)
						{
							if (result.Aborted == false)
							{
								if (UIHelper.ShowConfirmationMessage("Processing finished." + Environment.NewLine + Environment.NewLine + "Do you wish to open file?"))
								{
									_data.Excel.OpenWorkbook(outputFilePath, true);
								}
							}
						}
					}
					else
					{
						if (result.Aborted == false)
						{
							if (res.AbortedByTimeout)
							{
								UIHelper.ShowErrorMessage("Operation canceled due to timeout");
							}
							else if (currentTaskType == CurrentTaskType.PalletFiller ||
									 currentTaskType == CurrentTaskType.HierarchyFiller)
							{
								UIHelper.ShowErrorMessage("Failed to process file");
							}
						}
					}

					if (File.Exists(res.TempFilePath) == true)
						File.Delete(res.TempFilePath);
				}

				UpdateView();
			}
			catch (Exception ex)
			{
				Logger.CurrentLogger.WriteError(ex, true);
			}
		}
		#endregion

		#region Public methods
		public PluginView View
		{
			get { return _view; }
		}

		public bool IsBusy
		{
			get { return _data.JobWrapper.IsBusy; }
		}

		public bool hideNotRelevantData
		{
			get { return _data.Excel.GetHideNotRelevantDataSetting(null); }
		}

		public void OnInitialize(Microsoft.Office.Interop.Excel.Application objExcel)
		{
			Logger.CurrentLogger.WriteInformation("Initializing controller");

			// JobWrapper only exists after _data.OnInitialize, so the event subscriptions must
			// follow that call.
			_view.OnInitialize(this);
			_data.OnInitialize(new ExcelHelper(objExcel, _localizationManager));
			_data.JobWrapper.BeforeValuesCopying += jobWrapper_BeforeValuesCopying;
			_data.JobWrapper.Completed += jobWrapper_OnCompleted;

			// Installs a Windows Forms context only if the thread has none. Code that later
			// captures SynchronizationContext.Current on this thread then gets one that posts to
			// the Windows Forms message loop.
			if (SynchronizationContext.Current == null)
			{
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			}
		}

		public void OnUninitialize()
		{
			try
			{
				Logger.CurrentLogger.WriteInformation("Uninitializing controller");

				_view.OnUninitialize();
				_data.OnUninitialize();
			}
			catch (Exception ex)
			{
				Logger.CurrentLogger.WriteError(ex, true);
			}
		}

		public void UpdateView()
		{
			_view.Update();
		}

		public void UpdateViewControl(string id)
		{
			_view.UpdateControl(id);
		}

		/// <summary>
		/// Credentials are checked before any dispatch. If either is empty, the settings form is
		/// offered once, and the method stops if they are still empty after it closes. CellInfo and
		/// UnitRefiner open their own dialogs; every other task type goes through doUpload.
		/// </summary>
		public void StartUpload(CurrentTaskType currentTaskType)
		{
			if (string.IsNullOrEmpty(_data.Config.UserName) || string.IsNullOrEmpty(_data.Config.Password))
			{
				UIHelper.ShowInformationMessage("Username and password must be filled");
				ShowSettingsForm();
				if (string.IsNullOrEmpty(_data.Config.UserName) || string.IsNullOrEmpty(_data.Config.Password))
					return;
			}

			switch (currentTaskType)
			{
				case CurrentTaskType.CellInfo:
					{
						doCellInfo(currentTaskType);

						break;
					}
				case CurrentTaskType.UnitRefiner:
					{
						doUnitRefiner(currentTaskType);

						break;
					}
				default:
					doUpload(currentTaskType);
					break;
			}
		}

		/// <summary>
		/// The thread language is switched for the dialogs and restored in finally. The finally
		/// block also refreshes the view on every exit, including the early returns.
		/// </summary>
		private void doUpload(CurrentTaskType currentTaskType)
		{
			_localizationManager.SwitchThreadLanguage();
			try
			{
				Workbook workbook = _data.Excel.GetActiveWorkbook();
				if (workbook == null)
					return;

				string originalFilePath = _data.Excel.GetActiveWorkbookPath();
				// The upload needs a file on disk: if the file is missing, the workbook is saved
				// (returning if that fails) and the path is read again. The one exception is
				// HierarchyExport with a null path, e.g. a new workbook never saved, which
				// continues with OriginalFilePath null.
				if ((originalFilePath != null || currentTaskType != CurrentTaskType.HierarchyExport) && File.Exists(originalFilePath) == false)
				{
					if (_data.Excel.SaveActiveWorkbook() == false)
						return;

					originalFilePath = _data.Excel.GetActiveWorkbookPath();
					if (string.IsNullOrEmpty(originalFilePath))
						return;
				}

				// Unsaved edits are written out so the file on disk matches the open workbook.
				if (workbook.Saved == false)
					_data.Excel.SaveActiveWorkbook();

				FileUploadArgs args = new FileUploadArgs()
				{
					OriginalWorkbook = workbook,
					OriginalFilePath = originalFilePath,
					Config = _data.Config,
				};

				// Hierarchy tasks first ask for a pallet code and an include-values flag.
				// Cancelling the input, or declining the overwrite warning for HierarchyExport,
				// ends the upload.
				if (currentTaskType == CurrentTaskType.HierarchyFiller || currentTaskType == CurrentTaskType.HierarchyExport)
				{
					using (FormInput frmInput = new FormInput(currentTaskType, new BaseArgs() { Config = _data.Config }, _data.JobWrapper))
					{
						if (frmInput.ShowDialog() == DialogResult.OK)
						{
							bool goOn = true;
							if (currentTaskType == CurrentTaskType.HierarchyExport)
							{
								goOn = UIHelper.ShowConfirmationMessage(
									"This spreadsheet will be overwritten." + Environment.NewLine +
									Environment.NewLine + "Do you wish to continue?");
							}

							if (goOn == true)
							{
								args.PalletCode = frmInput.PalletCode;
								args.IncludeValues = frmInput.IncludeValues;
							}
							else
								return;
						}
						else
						{
							args.IncludeValues = null;
							return;
						}
					}
				}

				// Any modeless form left from an earlier background job is closed, so _formUpload
				// and _excelWindow can be reused.
				CleanupUploadForm();

				using (FormUpload frm = new FormUpload(FormUploadMode.Normal, currentTaskType, args, _data.JobWrapper))
				{
					frm.ShowDialog();

					// The modal form has closed by now. If the job moved to background mode
					// meanwhile, a modeless form keeps tracking it.
					if (_data.JobWrapper.IsBackgroundMode == true)
					{
						NativeWindow nativeWindow = new NativeWindow();
						nativeWindow.AssignHandle(new IntPtr(_data.Excel.ExcelApp.Hwnd));

						// The modeless form is kept in _formUpload so that a later
						// BeforeValuesCopying or Completed event can close and dispose it, and
						// release the hook on Excel's window that owns it.
						_excelWindow = nativeWindow;
						_formUpload = new FormUpload(FormUploadMode.Background, currentTaskType, args, _data.JobWrapper);
						_formUpload.Show(nativeWindow);
					}
				}
			}
			finally
			{
				UpdateView();
				_localizationManager.RestoreThreadLanguage();
			}
		}

		public void AbortUpload()
		{
			// Does nothing when no job is running.
			if (_data.JobWrapper.IsBusy == true)
			{
				_data.JobWrapper.AbortUpload();
			}
		}

		public void ShowSettingsForm()
		{
			_localizationManager.SwitchThreadLanguage();
			try
			{
				// The form gets a copy of the config from Data.Config, and only an OK result saves
				// the form's config back.
				using (FormSettings frm = new FormSettings(_data.Config, _data.VersionString))
				{
					if (frm.ShowDialog() == DialogResult.OK)
					{
						_data.SaveConfig(frm.Config);
					}
				}
			}
			finally
			{
				_localizationManager.RestoreThreadLanguage();
			}
		}


		#region Hide / Show not relevant Data
		//-----------------------------------------------------------------
		public void HideShowNotRelevantData(bool hide, string ribbonId)
		{
			Data.HideShowNotRelevantData(hide);
			UpdateViewControl(ribbonId);
		}
		#endregion


		#endregion

		#region Protected methods
		//-----------------------------------------------------------------
		private void doCellInfo(CurrentTaskType currentTaskType)
		{
			// A null list from the selection means no dialog is shown.
			List<KeyValuePair<string, string>> units = _data.Excel.GetUnitIdsFromSelection();
			if (units != null)
			{
				CellInfoArgs args = new CellInfoArgs()
				{
					Units = units,
					Config = _data.Config,
				};

				using (FormCellInfo frm = new FormCellInfo(currentTaskType, args, _data.JobWrapper))
				{
					frm.ShowDialog();
				}
			}
		}

		//-----------------------------------------------------------------
		private void doUnitRefiner(CurrentTaskType currentTaskType)
		{
			BaseArgs args = new BaseArgs()
			{
				Config = _data.Config
			};

			using (FormUnitRefiner frm = new FormUnitRefiner(currentTaskType, args, _data.JobWrapper))
			{
				frm.ShowDialog();
			}
		}

		/// <summary>
		/// Does nothing when no modeless form is held. Otherwise it closes and disposes the form
		/// and releases Excel's window handle, leaving both fields null.
		/// </summary>
		protected void CleanupUploadForm()
		{
			if (_formUpload != null)
			{
				_formUpload.Close();
				_formUpload.Dispose();
				_formUpload = null;
				_excelWindow.ReleaseHandle();
				_excelWindow = null;
			}
		}

		#endregion
	}
}
