/*
 * Each network entry deserializes its JSON argument into a request type, passes it to WebUtils and
 * serializes what comes back. The file, drive and GUID queries build a response object directly
 * and serialize that. The two public delegate fields are shared static state set by the host.
 * log_native and SetIconState forward to them and do nothing while they are null.
 * setGlobalUploadParameters hands its settings to WebUtils, and the network tests call it before
 * any upload.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ManagedAPINS.ManagedAPIRequests;
using Newtonsoft.Json;

namespace ManagedAPINS
{
    /// <summary>
    /// The entry points that the native client calls: requests and replies travel as JSON.
    /// </summary>
    public static class ManagedAPI
    {
        /// <summary>
        /// Null until the host sets it; the null-conditional call in log_native then drops every
        /// line.
        /// </summary>
        public static Action<string, string> logCallback;
        public static Action<enumIconState, string, bool> iconStateCallback;

        public static void log_native(string level, string msg)
        {
            logCallback?.Invoke(level, msg);
        }

        public static void SetIconState(enumIconState state, string msg, bool b)
        {
            iconStateCallback?.Invoke(state, msg, b);
        }

        public static void setGlobalUploadParameters(string json)
        {
            // Returns nothing; malformed JSON makes Json.NET throw before WebUtils is reached.
            WebUtils.setGlobalUploadParameters(JsonConvert.DeserializeObject<globalUploadParameters>(json));
        }

        public static string AzureUpload(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.AzureUpload(JsonConvert.DeserializeObject<azureUpload>(json)));
        }

        public static string HttpUpload(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.HttpUpload(JsonConvert.DeserializeObject<httpUpload>(json)));
        }

        public static string DownloadFile(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.DownloadFile(JsonConvert.DeserializeObject<downloadFile>(json)));
        }

        public static string SendWebServiceRequest(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.SendWebServiceRequest(JsonConvert.DeserializeObject<sendWebServiceRequest>(json)));
        }

        public static bool CheckAndFixHostFile()
        {
            // Each message opens a modal message box, so this call blocks on a click for every
            // message the check reports.
            return Troubleshooting.CheckAndFixHostFile(msg => MessageBox.Show(msg));
        }

        public static string getFreeDiskSpace(string path)
        {
            DriveInfo drive = new DriveInfo(path);
            // The tests expect drive.Name to be a prefix of the given path and space to be the
            // free bytes available to the current user.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getFreeDiskSpace { drive = drive.Name, space = drive.AvailableFreeSpace });
        }

        public static string getUUID()
        {
            // A new random GUID on each call, in the default hyphenated 36-character form.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getUUID { uuid = Guid.NewGuid().ToString() });
        }

        public static string getBelroroDownloadDefaultRoot()
        {
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Only builds the path; the folder is neither created nor checked.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getBelroroDownloadDefaultRoot { default_root_path = Path.Combine(pictures, "Belroro") });
        }

        public static string getLastWriteTime(string path)
        {
            // The "o" format keeps seven fractional digits and a trailing Z, so the value parses
            // back to the same UTC ticks.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getLastWriteTime { last_write_time = File.GetLastWriteTimeUtc(path).ToString("o") });
        }

        public static string getCreatedTime(string path)
        {
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getCreatedTime { created_time = File.GetCreationTimeUtc(path).ToString("o") });
        }

        public static string exist(string path)
        {
            // True for a file or a directory, so the reply doesn't say which one exists.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.exist { is_exist = File.Exists(path) || Directory.Exists(path) });
        }

        public static string getFilesFromDirectory(string dir)
        {
            // GetFullPath resolves a relative dir against the current directory, so the names come
            // back absolute; only files directly in dir are listed, and in no promised order.
            return JsonConvert.SerializeObject(new ManagedAPIResponses.getFilesFromDirectory { files_in_dir = Directory.GetFiles(Path.GetFullPath(dir)) });
        }

        /// <summary>
        /// Opens a multi-select file dialog owned by a form at (x, y) and returns the request with
        /// the chosen files and canceled set.
        /// </summary>
        public static string getSelectedFilenames(string json)
        {
            // The response type also serves as the request: x, y and the screen fields go back out
            // unchanged, with canceled and selected_files filled in.
            ManagedAPIResponses.getSelectedFilenames request = JsonConvert.DeserializeObject<ManagedAPIResponses.getSelectedFilenames>(json);
            // The hidden owner form only places the dialog's parent at the client's point; the int
            // casts drop any fraction of x and y.
            using (Form owner = new Form { StartPosition = FormStartPosition.Manual, Location = new Point((int)request.x, (int)request.y) })
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                // Blocks until the dialog closes; any result other than OK, such as Cancel or
                // closing the window, counts as canceled.
                request.canceled = dialog.ShowDialog(owner) != DialogResult.OK;
                // An empty array rather than null on cancel, so the JSON carries [] and callers
                // need no null check.
                request.selected_files = request.canceled ? new string[0] : dialog.FileNames;
            }
            return JsonConvert.SerializeObject(request);
        }
    }
}
