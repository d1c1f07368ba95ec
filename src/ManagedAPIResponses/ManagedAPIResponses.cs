/*
 * Plain data classes carrying the results of the managed API calls, most holding a single value.
 * networkActionStatus and webResponseStatus form the network result pair: the outer one wraps the
 * status of one attempt together with the response body, the attempt count and the bytes sent. The
 * retry and upload code fills both.
 */
namespace ManagedAPINS.ManagedAPIResponses
{
    public class getFreeDiskSpace
    {
        public long space { get; set; }
        public string drive { get; set; }
    }

    public class getUUID
    {
        public string uuid { get; set; }
    }

    public class getBelroroDownloadDefaultRoot
    {
        public string default_root_path { get; set; }
    }

    public class getLastWriteTime
    {
        public string last_write_time { get; set; }
    }

    public class getCreatedTime
    {
        public string created_time { get; set; }
    }

    public class exist
    {
        public bool is_exist { get; set; }
    }

    public class getSelectedFilenames
    {
        public string[] selected_files { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public string screenConfiguration { get; set; }
        public string screensConfiguration { get; set; }
        public bool canceled { get; set; }
        
    }

    public class getFilesFromDirectory
    {
        public string[] files_in_dir { get; set; }
    }

    public class networkActionStatus
    {
        public bool ok { get; set; }
        /// <summary>
        /// Holds the status of the last attempt made, whether that attempt succeeded or failed.
        /// </summary>
        public webResponseStatus response { get; set; }
        public string responseString { get; set; }
        /// <summary>
        /// The retry loop sets this to the attempt number that succeeded. The single-PUT upload
        /// sets it to the configured attempt limit instead.
        /// </summary>
        public int MAX_ATTEMPTS { get; set; }
        public long dataSent { get; set; }
    }

    /// <summary>
    /// ok starts true: only the exception handlers set it false, so an attempt that throws nothing
    /// counts as successful.
    /// </summary>
    public class webResponseStatus
    {
        public bool ok { get; set; } = true;
        public bool isFatal { get; set; }
        public string errorMsg { get; set; }
        /// <summary>
        /// Stores a WebExceptionStatus as an int. UnknownError here also marks failures that came
        /// from other exceptions.
        /// </summary>
        public int webExceptionStatus { get; set; }
        public string webExceptionStatusDescription { get; set; }
        public string extendedExceptionMsg { get; set; }
        public int httpStatus { get; set; }
        public string httpStatusDescription { get; set; }
    }
}
