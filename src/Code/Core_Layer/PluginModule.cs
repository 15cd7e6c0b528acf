/*
 * Connects an Excel COM add-in to its host and serves the Office ribbon's callbacks, routing
 * button, label, image and enabled-state requests through the shared _controller. The controller's
 * IsBusy, CurrentTaskType and hideNotRelevantData values decide what each ribbon control shows, so
 * a task button reads "Cancel" and stays enabled only while its own task runs. Pressing a task
 * button while the controller is busy aborts the running task instead of starting a new one.
 * OnConnection calls Initialize with the host application object, and Uninitialize gives the
 * controller its OnUninitialize call before dropping it. Most callbacks catch and log their own
 * exceptions, so those errors do not reach Excel.
 */
using System;
using System.Windows.Forms;
using ElveRel.Properties;

using Excel = Microsoft.Office.Interop.Excel;
using Extensibility;
using ElveRel.Code.Common_Layer;
using ElveRel.Code.WebService_Layer;
using System.Resources;
using Microsoft.Office.Core;
using stdole;
using System.Runtime.InteropServices;

namespace ElveRel.Code.Core_Layer
{
    [Guid("6E51A506-601C-456E-A977-E398976A104C")]
    [ProgId("ElveRel.PluginModule")]
    public partial class PluginModule : IDTExtensibility2, IRibbonExtensibility
    {
        #region Fields

        /// <summary>
        /// Read by the ribbon and sheet callbacks below. Uninitialize sets it to null, so a later
        /// callback that reads it fails with a NullReferenceException, which most callbacks' catch
        /// blocks then log.
        /// </summary>
        protected PluginController _controller;

        #endregion Fields

        #region Delegates and Events

        public void excel_AppEvents_SheetActivateEventHandler(object objSheet)
        {
            try
            {
                // Chart sheets also raise SheetActivate, but only worksheets trigger a view
                // refresh.
                if (objSheet is Excel.Worksheet)
                {
                    this._controller.UpdateView();
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        public void OnConnection(object objApplication, Extensibility.ext_ConnectMode connectMode, object objAddin, ref Array custom)
        {
            try
            {
                // Runs before Initialize because visual styles only apply to Windows Forms
                // controls created after this call.
                System.Windows.Forms.Application.EnableVisualStyles();

                this.Initialize(objApplication);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            try
            {
                // OnBeginShutdown also calls Uninitialize. The null check inside it turns
                // whichever call runs second into a no-op.
                Uninitialize();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        /// <summary>
        /// Nothing needs doing when other add-ins change or when startup completes. These empty
        /// members exist because the interface requires them.
        /// </summary>
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            try
            {
                Uninitialize();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        public string GetCustomUI(string strRibbonID)
        {
            string resultXml = "";

            try
            {
                // Only the workbook ribbon gets the XML from Resources.RibbonUI. Any other ribbon
                // id receives an empty string, which Office treats as no customization.
                if (strRibbonID == "Microsoft.Excel.Workbook")
                    resultXml = Resources.RibbonUI;
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }

            return resultXml;
        }

        public void Ribbon_OnLoad(IRibbonUI objRibbonUI)
        {
            try
            {
                this._controller.View.OnRibbonLoad(objRibbonUI);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        public stdole.IPictureDisp Ribbon_GetImage(IRibbonControl objRibbonControl)
        {
            stdole.IPictureDisp resultPicture = null;

            try
            {
                string id = objRibbonControl.Id;
                // The toggle button has two images. Its id gains "_hide" while hideNotRelevantData
                // is true and "_show" otherwise, e.g. "RibbonButton_ShowHideNotRelevantData_hide",
                // and the view looks up that composed key.
                if (id == "RibbonButton_ShowHideNotRelevantData")
                {
                    id += _controller.hideNotRelevantData ? "_hide" : "_show";
                }
                resultPicture = _controller.View.GetRibbonImage(id);

            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }

            // Stays null if reading the id or the image lookup threw.
            return resultPicture;
        }

        public string RibbonButton_GetLabel(IRibbonControl objRibbonControl)
        {
            string result = string.Empty;

            try
            {
                bool isBusy = this._controller.IsBusy;
                CurrentTaskType tipoTask = this._controller.CurrentTaskType;
                string cancelTitle = "Cancel";

                // A task button shows "Cancel" only when the controller is busy with that button's
                // own task. For example, while busy with CurrentTaskType.PalletLoader the values
                // upload button reads "Cancel" and the other buttons keep their normal captions.
                // Ids not listed, such as the settings button, get an empty string.
                switch (objRibbonControl.Id)
                {
                    case "RibbonButton_PalletFiller":
                        result = (isBusy && tipoTask == CurrentTaskType.PalletFiller) ? cancelTitle : "VALUES DOWNLOAD";
                        break;

                    case "RibbonButton_PalletLoader":
                        result = (isBusy && tipoTask == CurrentTaskType.PalletLoader) ? cancelTitle : "VALUES UPLOAD";
                        break;

                    case "RibbonButton_HierarchyFiller":
                        result = (isBusy && tipoTask == CurrentTaskType.HierarchyFiller) ? cancelTitle : "CODES DOWNLOAD";
                        break;

                    case "RibbonButton_HierarchyLoad":
                        result = (isBusy && tipoTask == CurrentTaskType.HierarchyLoad) ? cancelTitle : "HIERARCHY UPLOAD";
                        break;

                    case "RibbonButton_HierarchyExport":
                        result = (isBusy && tipoTask == CurrentTaskType.HierarchyExport) ? cancelTitle : "HIERARCHY DOWNLOAD";
                        break;

                    case "RibbonButton_CellInfo":
                        result = (isBusy && tipoTask == CurrentTaskType.CellInfo) ? cancelTitle : "CELL INFO";
                        break;

                    case "RibbonButton_UnitRefiner":
                        result = (isBusy && tipoTask == CurrentTaskType.UnitRefiner) ? cancelTitle : "UNIT REFINER";
                        break;

                    case "RibbonButton_UnitRefinerUpload":
                        result = (isBusy && tipoTask == CurrentTaskType.UnitRefinerUpload) ? cancelTitle : "UNIT REFINER UPLOAD";
                        break;

                    case "RibbonButton_ShowHideNotRelevantData":
                        // The caption names the action a click would take, so it reads SHOW while
                        // data is hidden.
                        result = _controller.hideNotRelevantData ? "SHOW NOT RELEVANT DATA" : "HIDE NOT RELEVANT DATA";
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }

            return result;
        }

        public string RibbonGroup_GetLabel(IRibbonControl objRibbonControl)
        {
            string result = string.Empty;

            try
            {
                // The label is a fixed name, a "v" and the controller's VersionString. If reading
                // that value throws, the label stays empty.
                result = "ZALRANEX v" + _controller.Data.VersionString;
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }

            return result;
        }

        public bool RibbonButton_GetEnabled(IRibbonControl objRibbonControl)
        {
            // Defaults to true, so ids not listed below stay enabled.
            bool result = true;

            try
            {
                bool isBusy = this._controller.IsBusy;
                CurrentTaskType tipoTask = this._controller.CurrentTaskType;

                // While busy, only the button of the running task stays enabled so it can act as
                // Cancel. For example, with IsBusy true and CurrentTaskType.HierarchyLoad,
                // RibbonButton_HierarchyLoad returns true and the other task buttons return false.
                // When the controller is idle, every listed button is enabled.
                switch (objRibbonControl.Id)
                {
                    case "RibbonButton_PalletFiller":
                        result = (!isBusy || tipoTask == CurrentTaskType.PalletFiller);
                        break;

                    case "RibbonButton_PalletLoader":
                        result = (!isBusy || tipoTask == CurrentTaskType.PalletLoader);
                        break;

                    case "RibbonButton_HierarchyFiller":
                        result = (!isBusy || tipoTask == CurrentTaskType.HierarchyFiller);
                        break;

                    // Settings has no cancel role, so it stays disabled for the whole busy period.
                    case "RibbonButton_Settings":
                        result = (!isBusy);
                        break;

                    case "RibbonButton_HierarchyLoad":
                        result = (!isBusy || tipoTask == CurrentTaskType.HierarchyLoad);
                        break;

                    case "RibbonButton_HierarchyExport":
                        result = (!isBusy || tipoTask == CurrentTaskType.HierarchyExport);
                        break;

                    case "RibbonButton_CellInfo":
                        result = (!isBusy || tipoTask == CurrentTaskType.CellInfo);
                        break;

                    case "RibbonButton_UnitRefiner":
                        result = (!isBusy || tipoTask == CurrentTaskType.UnitRefiner);
                        break;

                    case "RibbonButton_UnitRefinerUpload":
                        result = (!isBusy || tipoTask == CurrentTaskType.UnitRefinerUpload);
                        break;

                    case "RibbonButton_ShowHideNotRelevantData":
                        // While busy the toggle is disabled; otherwise it keeps the default true.
                        if (isBusy) result = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }

            return result;
        }

        public void RibbonButton_OnAction(IRibbonControl objRibbonControl)
        {
            try
            {
                // While a task runs, a click on any button routed here aborts it. This pairs with
                // GetEnabled, which leaves only the running task's button clickable.
                if (!this._controller.IsBusy)
                {
                    CurrentTaskType tipoTask = CurrentTaskType.None;

                    switch (objRibbonControl.Id)
                    {
                        case "RibbonButton_PalletFiller":
                            tipoTask = CurrentTaskType.PalletFiller;
                            break;

                        case "RibbonButton_PalletLoader":
                            tipoTask = CurrentTaskType.PalletLoader;
                            // Uploads ask for confirmation first. Choosing Cancel returns before
                            // StartUpload, so nothing starts and the busy state is unchanged.
                            if (MessageBox.Show("Confirm Values Upload?", "Values Upload",
                                MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                                return;
                            break;

                        case "RibbonButton_HierarchyFiller":
                            tipoTask = CurrentTaskType.HierarchyFiller;
                            break;

                        case "RibbonButton_HierarchyLoad":
                            tipoTask = CurrentTaskType.HierarchyLoad;
                            if (MessageBox.Show("Confirm Hierarchy Upload?", "Hierarchy Upload",
                                MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                                return;
                            break;

                        case "RibbonButton_HierarchyExport":
                            tipoTask = CurrentTaskType.HierarchyExport;
                            break;

                        case "RibbonButton_CellInfo":
                            tipoTask = CurrentTaskType.CellInfo;
                            break;

                        case "RibbonButton_UnitRefiner":
                            tipoTask = CurrentTaskType.UnitRefiner;
                            break;

                        case "RibbonButton_UnitRefinerUpload":
                            tipoTask = CurrentTaskType.UnitRefinerUpload;
                            break;
                    }

                    // Every task button here goes through StartUpload with its own task type,
                    // including the download buttons.
                    this._controller.StartUpload(tipoTask);
                }
                else
                {
                    this._controller.AbortUpload();
                }
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }

        public void RibbonButton_Settings_OnAction(IRibbonControl objRibbonControl)
        {
            try
            {
                // No busy check is made here. The button stays unclickable during a task because
                // GetEnabled disables it while IsBusy is true.
                this._controller.ShowSettingsForm();
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }
        #endregion Delegates and Events

        #region Methods

        protected void Uninitialize()
        {
            // Only the first of the two shutdown paths reaches the controller; the second finds it
            // already null.
            if (this._controller != null)
            {
                Logger.CurrentLogger.WriteInformation("Uninitializing plug-in");

                // Saves any state data that may have changed
                this._controller.OnUninitialize();
                // Dropping the reference after OnUninitialize keeps later callbacks from reusing a
                // controller that has already saved its state.
                this._controller = null;
            }
        }


        // Toggle not relevant button
        public bool RibbonButton_ShowHideNotRelevantData_GetPressed(IRibbonControl objRibbonControl)
        {
            // The pressed state equals hideNotRelevantData, the same flag that picks the toggle's
            // image and caption.
            return _controller.hideNotRelevantData;
        }

        public void RibbonButton_ShowHideNotRelevantData_Settings_OnAction(IRibbonControl objRibbonControl, bool isPressed)
        {
            try
            {
                // Passes Office's new pressed state and the control id to the controller, which
                // owns the flag that the GetPressed, GetLabel and GetImage callbacks read back.
                this._controller.HideShowNotRelevantData(isPressed, objRibbonControl.Id);
            }
            catch (Exception ex)
            {
                Logger.CurrentLogger.WriteError(ex, true);
            }
        }


        #endregion Methods
    }
}
