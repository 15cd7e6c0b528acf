namespace ElveRel.Code.Common_Layer
{
    public static class CommonInfoProvider
    {
        /// <summary>
        /// Used when no service address is stored.
        /// </summary>
        public const string ServiceUrlDefault = "http://localhost:8088/";
    }
}
