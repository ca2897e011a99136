namespace BrireNex.SSCCore.Classes
{
    /// <summary>
    /// Settings shared by the core's workers.
    /// </summary>
    public static class CoreSettings
    {
        /// <summary>
        /// The steps a leecher parser reports for a page.
        /// </summary>
        public enum LeecherStatus
        {
            CONNECT_TRY,
            CONNECT_SUCCESS,
            CONNECT_FAIL,
            AUTHORIZE_TRY,
            AUTHORIZE_SUCCESS,
            AUTHORIZE_FAIL,
            DOWNLOAD_TRY,
            DOWNLOAD_SUCCESS,
            DOWNLOAD_FAIL,
            PARSE_TRY,
            PARSE_SUCCESS,
            PARSE_FAIL
        }
    }
}
