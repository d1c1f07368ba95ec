/*
 * Drives the four network entries through their JSON strings against three endpoints: the blob
 * service on port 10000, the web service named by WEBSERVICE_URL, and an in-process TCP server
 * that fails on purpose. The callbacks and upload settings are static, so the assembly attribute
 * turns off parallel runs. Each constructor resets those settings and the icon callback, and
 * Dispose clears both callbacks. Uploaded blobs are checked by downloading them back and by
 * counting the committed blocks in their block list.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ManagedAPINS.ManagedAPIRequests;
using ManagedAPINS.ManagedAPIResponses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedAPINS.Tests
{
    /// <summary>
    /// The network jobs through ManagedAPI's JSON entries, against Azurite and the web service
    /// stand-in that tests/run.sh starts.
    /// </summary>
    public class NetworkJobTests : IDisposable
    {
        private static readonly string blobEndpoint = "http://127.0.0.1:10000/devstoreaccount1/tests";
        private static readonly string webService = Environment.GetEnvironmentVariable("WEBSERVICE_URL") ?? "http://127.0.0.1:8081";
        /// <summary>
        /// Appended after ? or &amp;; the forbidden test needs it to contain sig=.
        /// </summary>
        private static readonly string sas = Environment.GetEnvironmentVariable("BLOB_SAS");

        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// A ConcurrentQueue, so callbacks can enqueue without a lock whatever thread they arrive
        /// on.
        /// </summary>
        private readonly ConcurrentQueue<enumIconState> iconStates = new ConcurrentQueue<enumIconState>();

        public NetworkJobTests()
        {
            Directory.CreateDirectory(folder);
            ManagedAPI.iconStateCallback = (state, msg, b) => iconStates.Enqueue(state);
            // Restores the defaults below, since an earlier test may have changed the static
            // upload parameters.
            SetUploadParameters(settings => { });
            try
            {
                // A PUT with restype=container creates the container. The filter swallows only
                // 409; any other failure propagates, and so does one with no response, where the
                // ?. yields null.
                new WebClient().UploadString(blobEndpoint + "?restype=container&" + sas, "PUT", "");
            }
            catch (WebException e) when (((HttpWebResponse)e.Response)?.StatusCode == HttpStatusCode.Conflict)
            {
            }
        }

        public void Dispose()
        {
            // Clears the static callbacks so later tests don't feed this instance's queue.
            ManagedAPI.iconStateCallback = null;
            ManagedAPI.logCallback = null;
            Directory.Delete(folder, true);
        }

        private static void SetUploadParameters(Action<globalUploadParameters> change)
        {
            // Shared defaults with three attempts and both block options on; each test overrides
            // fields through change before the JSON is sent.
            globalUploadParameters settings = new globalUploadParameters
            {
                CHUNK_LEN = 64,
                BLOCKS_ALWAYS_FROM_SIZE = 128,
                CHUNK_LEN_BLOCKS_ALWAYS = 32,
                NUM_CHUNKS = 2,
                NUM_CHUNKS_BLOCKS_ALWAYS = 2,
                MAX_ATTEMPTS_CONST = 3,
                useBlocks = true,
                same_socket_per_file = true
            };
            change(settings);
            ManagedAPI.setGlobalUploadParameters(JsonConvert.SerializeObject(settings));
        }

        private string MakeFile(string name, int length)
        {
            byte[] data = new byte[length];
            // Seeding Random with length gives the same bytes for the same size on every run.
            new Random(length).NextBytes(data);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static string BlobUrl(string name, string query)
        {
            return blobEndpoint + "/" + name + "?" + query;
        }

        private static networkActionStatus Upload(string file, string url, int provider)
        {
            // Every blob upload here sends these two headers; the large-file test checks that
            // Content-Type ends up on the blob.
            return JsonConvert.DeserializeObject<networkActionStatus>(ManagedAPI.AzureUpload(JsonConvert.SerializeObject(new azureUpload
            {
                upload_url = url,
                temp_file_path = file,
                provider = provider,
                headers = new[]
                {
                    new uploadHeader { name = "x-ms-blob-type", value = "BlockBlob" },
                    new uploadHeader { name = "Content-Type", value = "image/jpeg" }
                }
            })));
        }

        private static int CommittedBlocks(string name)
        {
            string list = new WebClient().DownloadString(BlobUrl(name, "comp=blocklist&" + sas));
            // Counts <Block> tags only inside <CommittedBlocks>. Without the Singleline option, .
            // doesn't cross line breaks. A blob sent as one PUT has no committed blocks, which
            // gives 0.
            return Regex.Matches(list, "<CommittedBlocks>.*</CommittedBlocks>").Cast<Match>()
                .Sum(m => Regex.Matches(m.Value, "<Block>").Count);
        }

        [Theory]
        [InlineData(10 * 1024, 0)]
        [InlineData(200 * 1024, 1)]
        public void SmallFileOrOtherProviderGoesUpInOnePut(int length, int provider)
        {
            string file = MakeFile("one-put.bin", length);

            networkActionStatus status = Upload(file, BlobUrl("one-put.bin", sas), provider);

            Assert.True(status.ok);
            Assert.Equal(File.ReadAllBytes(file), new WebClient().DownloadData(BlobUrl("one-put.bin", sas)));
            // Zero committed blocks means one whole PUT: either a 10 KB file with provider 0 or a
            // 200 KB file with provider 1.
            Assert.Equal(0, CommittedBlocks("one-put.bin"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LargeFileGoesUpInBlocksWithItsContentType(bool sameSocketPerFile)
        {
            // Only the socket option varies; content, Content-Type and block count must come out
            // the same either way.
            SetUploadParameters(settings => settings.same_socket_per_file = sameSocketPerFile);
            string file = MakeFile("large.bin", 200 * 1024);

            networkActionStatus status = Upload(file, BlobUrl("large.bin", sas), 0);

            Assert.True(status.ok);
            WebClient wc = new WebClient();
            Assert.Equal(File.ReadAllBytes(file), wc.DownloadData(BlobUrl("large.bin", sas)));
            Assert.Equal("image/jpeg", wc.ResponseHeaders["Content-Type"]);
            // The expected block count for 200 KB under the default settings.
            Assert.Equal(4, CommittedBlocks("large.bin"));
        }

        /// <summary>
        /// A blob endpoint that drops the connection on the first PUT of each block and answers 201
        /// to everything else, counting the requests by their query.
        /// </summary>
        private static void ServeFlakyBlocks(TcpListener listener, ConcurrentDictionary<string, int> puts)
        {
            // Runs until listener.Stop() in the test makes AcceptTcpClient throw SocketException,
            // which ends the loop.
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                // Each connection gets its own task, so parallel block PUTs don't queue behind one
                // another.
                Task.Run(() =>
                {
                    using (client)
                    {
                        // ISO-8859-1 maps each byte to one char, so reading length chars consumes
                        // exactly length body bytes.
                        StreamReader reader = new StreamReader(client.GetStream(), Encoding.GetEncoding("iso-8859-1"));
                        // Sent when a request carries an Expect header, so the client sends its
                        // body at once instead of waiting for its continue timeout.
                        byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        // The request target, path plus query (e.g.
                        // /flaky.bin?sig=x&comp=block&...), is the key the counts are kept under.
                        string query = reader.ReadLine().Split(' ')[1];
                        int length = 0;
                        for (string line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                length = int.Parse(line.Substring(15));
                            else if (line.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                                client.GetStream().Write(proceed, 0, proceed.Length);
                        }
                        // Drains the body before replying or dropping, so the client has finished
                        // sending.
                        reader.ReadBlock(new char[length], 0, length);
                        // AddOrUpdate returns the new count. The first time a block query is seen,
                        // the using closes the connection with no reply. Repeats, and any other
                        // request such as the block list, get 201.
                        if (puts.AddOrUpdate(query, 1, (key, n) => n + 1) == 1 && query.Contains("comp=block&"))
                            return;
                        byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 201 Created\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                });
            }
        }

        [Fact]
        public void FailedBlocksAreAllResentInTheNextRound()
        {
            // Turns useBlocks off, sets four chunks per round and allows one attempt per request,
            // so each resend has to come from a later round.
            SetUploadParameters(settings =>
            {
                settings.useBlocks = false;
                settings.NUM_CHUNKS = 4;
                settings.MAX_ATTEMPTS_CONST = 1;
            });
            ConcurrentQueue<string> logs = new ConcurrentQueue<string>();
            ManagedAPI.logCallback = (level, line) => logs.Enqueue(line);
            ConcurrentDictionary<string, int> puts = new ConcurrentDictionary<string, int>();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() => ServeFlakyBlocks(listener, puts));

            networkActionStatus status;
            try
            {
                string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/flaky.bin?sig=x";
                status = Upload(MakeFile("flaky.bin", 200 * 1024), url, 0);
            }
            finally
            {
                // Stopping in finally ends ServeFlakyBlocks even when Upload throws.
                listener.Stop();
            }

            Assert.True(status.ok);
            // Seven distinct block queries, each PUT exactly twice: the dropped first try and the
            // resend.
            Assert.Equal(7, puts.Count(p => p.Key.Contains("comp=block&") && p.Value == 2));
            // Expects one problem-blocks line for the whole resend, not one per block.
            Assert.Single(logs, line => line.Contains("problem blocks"));
        }

        [Fact]
        public void ForbiddenUploadIsFatalAfterOneAttempt()
        {
            string file = MakeFile("forbidden.bin", 1024);
            // Keeps the SAS up to and including sig= and puts AAAA in place of the signature, so
            // the service answers 403.
            string badSas = sas.Substring(0, sas.IndexOf("sig=") + 4) + "AAAA";

            networkActionStatus status = Upload(file, BlobUrl("forbidden.bin", badSas), 0);

            Assert.False(status.ok);
            Assert.True(status.response.isFatal);
            Assert.Equal(403, status.response.httpStatus);
            // A single Error state: the 403 ends the upload after one attempt, unlike the three of
            // the closed-port test.
            Assert.Single(iconStates, s => s == enumIconState.Error);
        }

        [Fact]
        public void DownloadFileWritesTheBlob()
        {
            string file = MakeFile("download.bin", 100 * 1024);
            // Uses the upload path to put the blob in place first; its status isn't checked here.
            Upload(file, BlobUrl("download.bin", sas), 0);
            string copy = Path.Combine(folder, "copy.bin");

            networkActionStatus status = JsonConvert.DeserializeObject<networkActionStatus>(ManagedAPI.DownloadFile(
                JsonConvert.SerializeObject(new downloadFile { download_url = BlobUrl("download.bin", sas), file_path = copy })));

            Assert.True(status.ok);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        [Fact]
        public void HttpUploadPostsTheFileAndReturnsTheReplyText()
        {
            string file = MakeFile("form.bin", 5000);

            networkActionStatus status = JsonConvert.DeserializeObject<networkActionStatus>(ManagedAPI.HttpUpload(
                JsonConvert.SerializeObject(new httpUpload { upload_url = webService + "/upload", file_path = file })));

            Assert.True(status.ok);
            JObject reply = JObject.Parse(status.responseString);
            Assert.Equal(5000, (int)reply["length"]);
            // The reply's name is read as a local path to the file the server saved, so the bytes
            // can be compared directly.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes((string)reply["name"]));
        }

        [Theory]
        [InlineData("user-token", false, "user-token", null)]
        [InlineData("project-token", true, null, "project-token")]
        [InlineData("", false, null, null)]
        public void SendWebServiceRequestPutsTheTokenInItsHeader(string token, bool isLUser, string user, string project)
        {
            // The web service echoes command and data and reports which token header it received.
            networkActionStatus status = JsonConvert.DeserializeObject<networkActionStatus>(ManagedAPI.SendWebServiceRequest(
                JsonConvert.SerializeObject(new sendWebServiceRequest
                {
                    url = webService,
                    command_name = "GetProjects",
                    tooken = token,
                    isLUser = isLUser,
                    data = "{\"page\":1}"
                })));

            Assert.True(status.ok);
            JObject reply = JObject.Parse(status.responseString);
            Assert.Equal("GetProjects", (string)reply["command"]);
            Assert.Equal("{\"page\":1}", (string)reply["data"]);
            Assert.Equal(user, (string)reply["belroroGUser"]);
            Assert.Equal(project, (string)reply["belroroProject"]);
        }

        [Fact]
        public void ClosedPortFailsAfterEveryAttempt()
        {
            // Binding to port 0 picks a free port, and stopping the listener leaves that port
            // closed for the download.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            networkActionStatus status = JsonConvert.DeserializeObject<networkActionStatus>(ManagedAPI.DownloadFile(
                JsonConvert.SerializeObject(new downloadFile { download_url = "http://127.0.0.1:" + port + "/x", file_path = Path.Combine(folder, "x") })));

            Assert.False(status.ok);
            Assert.Equal((int)WebExceptionStatus.ConnectFailure, status.response.webExceptionStatus);
            // One Error state per attempt: three, the MAX_ATTEMPTS_CONST of the defaults.
            Assert.Equal(3, iconStates.Count(s => s == enumIconState.Error));
        }
    }
}
