namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// The ribbon task a job runs for; the job wrapper and the forms pick their behaviour by it.
    /// </summary>
    public enum CurrentTaskType
    {
        None,
        PalletFiller,
        PalletLoader,
        HierarchyFiller,
        HierarchyLoad,
        HierarchyExport,
        CellInfo,
        UnitRefiner,
        UnitRefinerUpload,
        UnitHistory
    }
}
