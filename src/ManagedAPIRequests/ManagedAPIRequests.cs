/*
 * Plain property bags that Json.NET fills from the client's JSON, plus the state enum passed to
 * the icon callback. A key missing from the JSON leaves its property at the default: zero, false
 * or null.
 */
namespace ManagedAPINS.ManagedAPIRequests
{
    /// <summary>
    /// Request types read from the client's JSON; property names match the JSON keys, so renaming
    /// one changes the wire format.
    /// </summary>
    public class globalUploadParameters
    {
        public int CHUNK_LEN { get; set; }
        public int BLOCKS_ALWAYS_FROM_SIZE { get; set; }
        public int CHUNK_LEN_BLOCKS_ALWAYS { get; set; }
        public int NUM_CHUNKS { get; set; }
        public int NUM_CHUNKS_BLOCKS_ALWAYS { get; set; }
        public int MAX_ATTEMPTS_CONST { get; set; }
        public int blobRetryDelaySec { get; set; }
        public int wsRetryDelaySec { get; set; }
        public bool withProxy { get; set; }
        public bool skipStorageMd5Check { get; set; }
        public bool useBlocks { get; set; }
        public bool same_socket_per_file { get; set; }
    }

    /// <summary>
    /// Executing has the underlying value 0 and Error has 1, so reordering the members changes any
    /// numeric form.
    /// </summary>
    public enum enumIconState
    {
        Executing,
        Error
    }

    public class uploadHeader
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Has no members, so Json.NET accepts any ips object and ignores all of its fields.
    /// </summary>
    public class IntegrityParams
    {
    }

    public class azureUpload
    {
        public string upload_url { get; set; }
        public string temp_file_path { get; set; }
        public uploadHeader[] headers { get; set; }
        /// <summary>
        /// Both header arrays stay null when the JSON leaves them out; the tests send only headers.
        /// </summary>
        public uploadHeader[] faked_headers { get; set; }
        /// <summary>
        /// The tests expect a 200 KB file with provider 1 to go up as a single PUT, while provider
        /// 0 splits it into blocks.
        /// </summary>
        public int provider { get; set; }
        public IntegrityParams ips { get; set; }
    }

    public class httpUpload
    {
        public string upload_url { get; set; }
        public string file_path { get; set; }
    }

    public class downloadFile
    {
        public string download_url { get; set; }
        public string file_path { get; set; }
    }

    public class sendWebServiceRequest
    {
        public string url { get; set; }
        public string command_name { get; set; }
        /// <summary>
        /// The tests also send an empty string here, and then expect neither token header to reach
        /// the web service.
        /// </summary>
        public string tooken { get; set; }
        /// <summary>
        /// In the tests' replies, true puts the token in the project header and false puts it in
        /// the user header.
        /// </summary>
        public bool isLUser { get; set; }
        public string data { get; set; }
    }
}
