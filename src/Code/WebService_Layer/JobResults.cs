using System.Collections.Generic;

namespace ElveRel.Code.WebService_Layer
{
    public class BaseResult
    {
        public bool Succeeded { get; set; }
        public bool Aborted { get; set; }
        public bool HasProblematicEkbCodes { get; set; }
    }

    public class FileUploadResult : BaseResult
    {
        /// <summary>
        /// The copy chosen when the job went to the background; empty otherwise.
        /// </summary>
        public string OutputFilePath { get; set; }
        /// <summary>
        /// The intermediate workbook, which the receiver deletes.
        /// </summary>
        public string TempFilePath { get; set; }
        public bool AbortedByTimeout { get; set; }
    }

    public class CellInfoResult : BaseResult
    {
        public CercaFullMetadataModel Data { get; set; }
        public List<Utente> Users { get; set; }
    }

    public class UnitHistoryResult : BaseResult
    {
        public StoricoAsOiListModel Data { get; set; }
    }

    public class HierarchyRootsResult : BaseResult
    {
        public GerarchiaListRootsModel Data { get; set; }
    }

    public class UnitRefinerResult : BaseResult
    {
        public FilesProducedModel Data { get; set; }
        /// <summary>
        /// Where a downloaded produced file was written.
        /// </summary>
        public string FilePath { get; set; }
    }
}
