namespace ManagedAPINS.ManagedAPIResponses
{
    /// <summary>
    /// Response types for the JSON replies; property names match the JSON keys, so renaming one
    /// changes the wire format.
    /// </summary>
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

    /// <summary>
    /// canceled is set when the user closes the file dialog without choosing files.
    /// </summary>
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
}
