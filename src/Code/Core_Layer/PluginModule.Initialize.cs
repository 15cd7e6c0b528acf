using Excel = Microsoft.Office.Interop.Excel;

namespace ElveRel.Code.Core_Layer
{
    public partial class PluginModule
    {
        #region Methods

        /// <summary>
        /// Builds the controller on Excel's application object and follows sheet changes, so the
        /// ribbon state matches the workbook in front.
        /// </summary>
        protected void Initialize(object application)
        {
            Excel.Application excel = (Excel.Application)application;

            this._controller = new PluginController();
            this._controller.OnInitialize(excel);
            excel.SheetActivate += excel_AppEvents_SheetActivateEventHandler;
        }

        #endregion
    }
}
