using System.Collections.Generic;
using ElveRel.Code.Common_Layer;
using Microsoft.Office.Interop.Excel;

namespace ElveRel.Code.WebService_Layer
{
    /// <summary>
    /// The kind of args tells JobWrapper which job to run; plain BaseArgs lists server data.
    /// </summary>
    public class BaseArgs
    {
        public Config Config { get; set; }
    }

    public class FileUploadArgs : BaseArgs
    {
        public Workbook OriginalWorkbook { get; set; }
        /// <summary>
        /// Null for a workbook that was never saved; only HierarchyExport runs without a file.
        /// </summary>
        public string OriginalFilePath { get; set; }
        public string PalletCode { get; set; }
        public bool? IncludeValues { get; set; }
    }

    public class CellInfoArgs : BaseArgs
    {
        /// <summary>
        /// Unit id and the text of its cell, as GetUnitIdsFromSelection builds them.
        /// </summary>
        public List<KeyValuePair<string, string>> Units { get; set; }
    }

    public class UnitHistoryArgs : BaseArgs
    {
        public string UnitId { get; set; }
    }

    public class UnitRefinerArgs : BaseArgs
    {
        public string FileId { get; set; }
    }
}
