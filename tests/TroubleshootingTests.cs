/*
 * Runs CheckAndFixHostFile against a fake Windows tree in a temp folder and collects each message
 * into a list instead of showing it. The constructor points SystemRoot at the tree, makes etc the
 * current directory and puts stubs first on PATH. Dispose restores all three, then clears
 * read-only so the recursive delete can succeed. These settings are process-wide, so the tests
 * rely on running one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ManagedAPINS.Tests
{
    /// <summary>
    /// The hosts check in a folder laid out as <root>/System32/drivers/etc, which is the working
    /// directory and holds hosts; stubs/cmd.exe runs the appendLineToHost.bat of the build output.
    /// </summary>
    public class TroubleshootingTests : IDisposable
    {
        /// <summary>
        /// The entry every test writes: commented with "# ", active, or in a read-only file.
        /// </summary>
        private const string activeLine = "127.0.0.1 clientlocal.uploader.example";

        private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string hosts;
        private readonly string savedDirectory = Directory.GetCurrentDirectory();
        private readonly string savedSystemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        private readonly string savedPath = Environment.GetEnvironmentVariable("PATH");
        private readonly List<string> messages = new List<string>();

        public TroubleshootingTests()
        {
            string etc = Path.Combine(root, "System32", "drivers", "etc");
            Directory.CreateDirectory(etc);
            hosts = Path.Combine(etc, "hosts");
            // Climbs four folders from the test binaries' directory to reach stubs, so a different
            // output layout breaks the PATH setup.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            Directory.SetCurrentDirectory(etc);
            Environment.SetEnvironmentVariable("SystemRoot", root);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + savedPath);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(savedDirectory);
            Environment.SetEnvironmentVariable("SystemRoot", savedSystemRoot);
            Environment.SetEnvironmentVariable("PATH", savedPath);
            // Must happen before the delete, because the read-only test leaves the flag set and a
            // read-only file can block Directory.Delete.
            new FileInfo(hosts).IsReadOnly = false;
            Directory.Delete(root, true);
        }

        [Fact]
        public void CommentedEntryIsFixedByTheBatchFile()
        {
            // The entry is commented out, so the check reports the problem and then its result:
            // two messages.
            File.WriteAllText(hosts, "127.0.0.1 localhost\n# " + activeLine + "\n");

            bool result = Troubleshooting.CheckAndFixHostFile(messages.Add);

            Assert.True(result);
            Assert.Equal(2, messages.Count);
            Assert.StartsWith("A problem was found.", messages[0]);
            Assert.Contains("successfully fixed", messages[1]);
            // Afterwards the entry must appear as an active line of its own.
            Assert.Contains(activeLine, File.ReadAllLines(hosts));
        }

        [Fact]
        public void ReadOnlyHostsFileIsLeftAlone()
        {
            string content = "# " + activeLine + "\n";
            File.WriteAllText(hosts, content);
            // With the file read-only, the test expects false, a single message naming read-only,
            // and unchanged content.
            new FileInfo(hosts).IsReadOnly = true;

            bool result = Troubleshooting.CheckAndFixHostFile(messages.Add);

            Assert.False(result);
            Assert.Contains("read-only", Assert.Single(messages));
            Assert.Equal(content, File.ReadAllText(hosts));
        }

        [Fact]
        public void ActiveEntryResolvingToLoopbackIsNoProblem()
        {
            File.WriteAllText(hosts, activeLine + "\n");

            bool result = Troubleshooting.CheckAndFixHostFile(messages.Add);

            Assert.False(result);
            // An active entry needs no change: false, and only the no-problem message.
            Assert.StartsWith("No problem with host file was found.", Assert.Single(messages));
        }
    }
}
