/*
 * Checks that the Windows hosts file maps the uploader's clientlocal host name to the local
 * machine, and tries to repair it when it does not. CheckAndFixHostFile is the only public entry.
 * It asks IsHostBad, which reads the hosts file and confirms the mapping through DNS. It then
 * checks that the file is writable and calls RunWithAdmin, which runs a batch file with elevated
 * rights. Every outcome becomes user-facing text, with failures wrapped by makeFailedMessage, and
 * is handed to the caller's callback rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace ManagedAPINS
{
    class Troubleshooting
    {
        /// <summary>
        /// The leading space is part of the match. After tabs become spaces and the line is
        /// trimmed, the name only matches when something such as an address and a space comes
        /// before it.
        /// </summary>
        private const string clientlocal = " clientlocal.uploader.example";

        private static string looksOK = "No problem with host file was found."
                                            + "Try using the uploader again." + Environment.NewLine
                                            + "If the problem still exists please contact support via the LiveChat in your account.";
        private static string problemFound = "A problem was found." + Environment.NewLine
                                            + "Click OK to continue with the fix.";
        private const string hostFileFixed = "The problem has been successfully fixed.";

        private static string canceled = "Please try again and make sure you approve the system's permission requests.";

        private static string talkToSupportPrefix = "Failed to fix the problem." + Environment.NewLine;
        private static string talkToSupportSuffix = "If this does not help, please contact support via the LiveChat in your account.";

        private static string readonlyMsg = "Problem was found but host file [C:\\Windows\\System32\\drivers\\etc\\host] is read-only. "
                                            + Environment.NewLine
                                            + "Please make it writable and run Troubleshooting once again.";

        /// <summary>
        /// Runs appendLineToHost.bat through cmd.exe with the runas verb, which brings up the
        /// elevation prompt. Exit code 0 keeps the success text; any other code or exception turns
        /// the result into a failure message.
        /// </summary>
        private static string RunWithAdmin(string hostfile)
        {
            // Starts as the success text; a process that exits with an error code is reported as
            // failed below.
            string result = hostFileFixed;

            // The batch file is the one next to the executable, not one in the working directory.
            string arg = " \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appendLineToHost.bat") + "\" ";

            ProcessStartInfo proc = new ProcessStartInfo();
            proc.CreateNoWindow = false;
            proc.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            proc.Verb = "runas";
            proc.Arguments = "/C " + arg;
            proc.WorkingDirectory = Directory.GetCurrentDirectory();
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo = proc;
                    p.Start();
                    // Blocks the calling thread until the batch ends, so the exit code is only
                    // read after the batch has run or failed.
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        result = makeFailedMessage("[AppendToHost] exit code " + p.ExitCode.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // 1223 is ERROR_CANCELLED, the code of a declined elevation prompt in any display
                // language.
                if ((ex as Win32Exception)?.NativeErrorCode == 1223)
                {
                    result = makeFailedMessage(Troubleshooting.canceled);
                }
                else
                {
                    result = makeFailedMessage("[AppendToHost]" + ex.Message );
                }
            }

            return result;
        }

        /// <summary>
        /// The Windows NT family gets Windows\system32\drivers\etc\hosts. Any other platform value
        /// falls back to a hosts file directly in the Windows folder.
        /// </summary>
        private static string GetHostPath()
        {
            OperatingSystem os = Environment.OSVersion;
            const string hostsFileName = "hosts";
            if (os.Platform == PlatformID.Win32NT)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32\\drivers\\etc\\hosts");
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), hostsFileName);
        }

        private static bool ifCommented(string line)
        {
            int indx = 0;
            while (indx < line.Length && (line[indx] == ' ' || line[indx] == '\t'))
                indx++;
            
            if (indx < line.Length && line[indx] == '#')
                return true;
            
            return false;
        }

        private static string makeFailedMessage(string reason)
        {
            return talkToSupportPrefix + reason + Environment.NewLine + talkToSupportSuffix;
        }

        /// <summary>
        /// Returns true, meaning a fix is needed, unless an uncommented line naming the host exists
        /// and DNS resolves the host to 127.0.0.1. A missing or commented entry returns true with
        /// the looks-OK text. A resolution elsewhere or a read failure returns true with a failure
        /// message.
        /// </summary>
        private static bool IsHostBad(out string msg)
        {
            msg = looksOK;
            bool result = true;
            try
            {
                // Only the first line that contains the name is examined. If that line is
                // commented out, later uncommented lines are never checked.
                string foundLine = File.
                    ReadAllLines(GetHostPath()).
                    FirstOrDefault(line => line.Replace('\t', ' ').Trim().Contains(clientlocal));

                if (foundLine != null && !ifCommented(foundLine))
                {
                    // Checks the resolver's answer rather than the address text on the line.
                    string actualClientLocal = IPAddress("clientlocal.uploader.example");
                    if (actualClientLocal == "127.0.0.1")
                    {
                        result = false;
                    }
                    else
                    {
                        msg = makeFailedMessage("[NotLocalHost]: set to another ip...");
                    }
                }
            }
            catch (System.Exception ex)
            {
                msg = makeFailedMessage("[ReadHostFile]" + ex.Message );
            }
            return result;
        }

        /// <summary>
        /// Reports progress through the callback and returns true only when the elevated fix ran
        /// and succeeded.
        /// </summary>
        public static bool CheckAndFixHostFile(Action<string> a)
        {
            string actionMsg;
            string path = GetHostPath();
            bool badHostFile = IsHostBad(out actionMsg);
            if (badHostFile)
            {
                FileInfo fi = new FileInfo(path);
                // A read-only hosts file is not attempted: the read-only advice is reported and
                // false is returned.
                if (fi.IsReadOnly)
                {
                    actionMsg = readonlyMsg;
                    badHostFile = false;
                }
                else
                {
                    // This message reaches the callback before RunWithAdmin is called and the
                    // elevation prompt appears.
                    a(problemFound);
                    try
                    {
                        actionMsg = RunWithAdmin(path);
                        // Success is detected by comparing against the exact text RunWithAdmin
                        // returns unchanged when the batch exits with 0.
                        badHostFile = (actionMsg == hostFileFixed);
                    }
                    catch (Exception ex)
                    {
                        actionMsg = makeFailedMessage("[AppendClientLocal]" + ex.Message );
                        badHostFile = false;
                    }
                }
            }
            // Whichever path was taken, the callback receives one final message here.
            a(actionMsg);
            return badHostFile;
        }

        private static string IPAddress(string server)
        {
            try
            {
                System.Net.IPAddress[] serverAddresses = Dns.GetHostEntry(server).AddressList;

                foreach (System.Net.IPAddress address in serverAddresses)
                {
                    byte[] ipAddressBytes = address.GetAddressBytes();

                    return string.Join(".", ipAddressBytes.Select(b => b.ToString()).ToArray());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("[IPAddress] Exception: " + ex.ToString() + ". Please talk to support...");
            }
            return "";
        }
    }
}
