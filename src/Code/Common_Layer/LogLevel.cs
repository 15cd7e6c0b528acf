namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// Ordered so that a level also lets through every level below it.
    /// </summary>
    public enum LogLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Information = 3
    }
}
