/*
 * Shared settings for spilling large query results and for looking up the session context.
 */
namespace PELDEBEX.Library.ChannelLibrary
{
    public class Constants
    {
        public static string SessionContextKeyName = "SessionContext";

        public static string QueryResultFolderPath = "";
        public const string QueryResultFolderName = "QueryResult";
        /// <summary>
        /// A mutable static: results with this many items or more are written to zip files.
        /// </summary>
        public static int QueryResultMaxSize = 1000;

        public const int QueryResultMaxSeconds = 180; // 3 mins
    }
}
