namespace ElveRel.Forms
{
    /// <summary>
    /// Normal starts the job; Background and CopyValues attach to a job that is already running.
    /// </summary>
    public enum FormUploadMode
    {
        Normal,
        Background,
        CopyValues
    }
}
