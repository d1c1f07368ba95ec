/*
 * Checks the JSON replies of ManagedAPI's local queries by deserializing each string back into its
 * response type and comparing it with what System.IO reports for the same paths. xUnit builds a
 * new instance for each test. The constructor gives each instance a fresh GUID-named folder
 * holding first.jpg and second.jpg, and Dispose deletes it recursively. The dialog test cancels a
 * real file dialog from a Forms timer that ticks on the same thread while ShowDialog blocks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ManagedAPINS.ManagedAPIResponses;
using Newtonsoft.Json;
using Xunit;

namespace ManagedAPINS.Tests
{
    /// <summary>
    /// The client's file and dialog questions through ManagedAPI's entries, on a temporary folder
    /// with two files; the dialog runs under Xvfb.
    /// </summary>
    public class ClientReplyTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string first;
        private readonly string second;

        public ClientReplyTests()
        {
            Directory.CreateDirectory(folder);
            first = Path.Combine(folder, "first.jpg");
            second = Path.Combine(folder, "second.jpg");
            File.WriteAllText(first, "first");
            File.WriteAllText(second, "second");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static DateTime ParseTime(string time)
        {
            // RoundtripKind keeps the trailing Z as DateTimeKind.Utc; without it the parse would
            // convert to local time and change the ticks that Assert.Equal compares.
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        [Fact]
        public void PathRepliesDescribeTheFolder()
        {
            DateTime written = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            // A whole-second UTC time, so the seven-digit round trip has to give back exactly the
            // same ticks.
            File.SetLastWriteTimeUtc(first, written);

            getFreeDiskSpace space = JsonConvert.DeserializeObject<getFreeDiskSpace>(ManagedAPI.getFreeDiskSpace(folder));
            Assert.True(space.space > 0);
            // The reported drive name, a root or mount point, must be a prefix of the temp
            // folder's path.
            Assert.StartsWith(space.drive, folder);

            Assert.Equal(written, ParseTime(JsonConvert.DeserializeObject<getLastWriteTime>(ManagedAPI.getLastWriteTime(first)).last_write_time));
            // Compared with the file system's own creation time, which is set when the file is
            // written and can't be known in advance.
            Assert.Equal(File.GetCreationTimeUtc(second), ParseTime(JsonConvert.DeserializeObject<getCreatedTime>(ManagedAPI.getCreatedTime(second)).created_time));

            Assert.True(JsonConvert.DeserializeObject<exist>(ManagedAPI.exist(first)).is_exist);
            Assert.True(JsonConvert.DeserializeObject<exist>(ManagedAPI.exist(folder)).is_exist);
            Assert.False(JsonConvert.DeserializeObject<exist>(ManagedAPI.exist(Path.Combine(folder, "missing"))).is_exist);

            string[] files = JsonConvert.DeserializeObject<getFilesFromDirectory>(ManagedAPI.getFilesFromDirectory(folder)).files_in_dir;
            // Sorted because GetFiles promises no order; the full paths match because folder is
            // already absolute and getFilesFromDirectory applies GetFullPath.
            Assert.Equal(new[] { first, second }, files.OrderBy(f => f));

            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            Assert.Equal(Path.Combine(pictures, "Belroro"), JsonConvert.DeserializeObject<getBelroroDownloadDefaultRoot>(ManagedAPI.getBelroroDownloadDefaultRoot()).default_root_path);
        }

        [Fact]
        public void UUIDsParseAndDiffer()
        {
            Guid one = Guid.Parse(JsonConvert.DeserializeObject<getUUID>(ManagedAPI.getUUID()).uuid);
            Guid two = Guid.Parse(JsonConvert.DeserializeObject<getUUID>(ManagedAPI.getUUID()).uuid);

            Assert.NotEqual(one, two);
        }

        [Fact]
        public void CanceledDialogReturnsNoFilesAndTheRequestAsSent()
        {
            // A Forms timer ticks on this UI thread; ShowDialog's modal loop keeps dispatching
            // those ticks while the call below blocks.
            Timer timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) =>
            {
                // Relies on the dialog showing up in OpenForms as a modal Form with a
                // CancelButton; the owner form isn't modal, so the search skips it and retries
                // every 500 ms.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.CancelButton != null);
                if (dialog != null)
                {
                    // Stops before clicking, so a later tick can't click a dialog that is already
                    // closing.
                    timer.Stop();
                    dialog.CancelButton.PerformClick();
                }
            };
            timer.Start();

            // getSelectedFilenames never reads the screen keys, but they must survive the round
            // trip through its response type.
            getSelectedFilenames reply = JsonConvert.DeserializeObject<getSelectedFilenames>(ManagedAPI.getSelectedFilenames(
                "{\"x\":120,\"y\":80,\"screenConfiguration\":\"1920x1080\",\"screensConfiguration\":\"1920x1080;1280x1024\"}"));

            Assert.True(reply.canceled);
            Assert.Empty(reply.selected_files);
            // x and y come back as the floats 120f and 80f, untouched by the int cast used to
            // place the owner.
            Assert.Equal(120f, reply.x);
            Assert.Equal(80f, reply.y);
            Assert.Equal("1920x1080", reply.screenConfiguration);
            Assert.Equal("1920x1080;1280x1024", reply.screensConfiguration);
        }
    }
}
