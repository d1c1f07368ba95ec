/*
 * Performs the program's network transfers: Azure block-blob uploads, single-PUT uploads,
 * multipart file uploads, downloads and JSON web service calls. Each request runs inside
 * net_retry_func, which retries with a growing delay and records each failure through
 * wexception2response or exception2response. For Azure, AzureUpload picks a single PUT or
 * AzureUploadMultiChunk. The latter reads the file in windows, cuts each window into blocks, sends
 * them in parallel through sendNChunks and sendChunk, resends failed blocks and finally commits
 * the block list. setGlobalUploadParameters must be called before any transfer. faked_headers, set
 * by AzureUpload, is added to every chunk sent afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ManagedAPINS.ManagedAPIResponses;
using System.IO;
using ManagedAPINS.ManagedAPIRequests;
using ManagedAPI;

using System.Security.Cryptography;

namespace ManagedAPINS
{
    public class WebUtils
    {
        /// <summary>
        /// Compared with request.provider cast from an int. Only azure can take the block upload
        /// path.
        /// </summary>
        private enum enumCloudProvider
        {
            azure = 0,
            google = 1,
            amazon = 2
        }
        /// <summary>
        /// One block of a block-blob upload: its Base64 id, a buffer that may be longer than the
        /// data, the count of valid bytes, and the status of its last send.
        /// </summary>
        private class Block
        {
            public string id = null;
            public byte[] data = null;
            public int len = 0;
            public webResponseStatus response = null;
        }

        /// <summary>
        /// Result of splitting one window: the blocks made and the next free numeric id to continue
        /// from.
        /// </summary>
        private class BlockIds
        {
            public int blockid = 0;
            public List<Block> blocks = new List<Block>();
        }

        /// <summary>
        /// Static and shared: sendChunk applies these after the request's own headers, so they win
        /// on a name clash. The value stays until the next AzureUpload call replaces it.
        /// </summary>
        public static uploadHeader[] faked_headers = null;
        private static ManagedAPIRequests.globalUploadParameters uploadSettings = null;

        private static string BAD_CMD5_AZURE = "The MD5 value specified in the request did not match with the MD5 value calculated by the server.";

        /// <summary>
        /// Multiplies the three size settings by 1024 in place on the given object, so passing the
        /// same object twice scales them twice. Every other method reads the stored object.
        /// </summary>
        public static void setGlobalUploadParameters(ManagedAPIRequests.globalUploadParameters _uploadSettings)
        {
            uploadSettings = _uploadSettings;
            uploadSettings.CHUNK_LEN *= 1024;
            uploadSettings.BLOCKS_ALWAYS_FROM_SIZE *= 1024;
            uploadSettings.CHUNK_LEN_BLOCKS_ALWAYS *= 1024;
        }

        /// <summary>
        /// Runs action up to _num_of_retries times and stops at the first attempt that does not
        /// throw. A WebException can change the bound: wexception2response returns the new limit,
        /// e.g. 1 for a fatal HTTP error, which ends the loop after the current attempt. Other
        /// exceptions leave the bound as it is. The returned response is the status of the last
        /// attempt; on success that is a fresh status with ok still true.
        /// </summary>
        private static networkActionStatus net_retry_func(string _caller, string url, int _num_of_retries, int retry_delay_in_sec, Func<string> action)
        {
            int num_of_retries = _num_of_retries;
            networkActionStatus success = new networkActionStatus();
            success.ok = false;
            // The bound is re-read on every pass, so a limit changed inside the loop takes effect
            // at once.
            for (int i = 1; i <= num_of_retries; i++)
            {
                webResponseStatus thisAttemptResponse = new webResponseStatus();
                success.response = thisAttemptResponse;
                try
                {
                    success.responseString = action();
                    success.ok = true;
                    // Records which attempt succeeded, e.g. 2 when the first attempt threw and the
                    // second did not.
                    success.MAX_ATTEMPTS = i;
                    break;
                }
                catch (WebException we)
                {
                    string caller = _caller + " " + "WEB :" + url;
                    num_of_retries = wexception2response(we, i, success.response);
                    printNetStatusMsg(caller, i, success.response, num_of_retries);
                    // Each failed attempt switches the icon to Error with its message; a
                    // successful chunk sets it back to Executing in sendChunk.
                    ManagedAPI.SetIconState(ManagedAPIRequests.enumIconState.Error, thisAttemptResponse.errorMsg, true);
                }
                catch (Exception ex)
                {
                    string caller = _caller + ":" + url;
                    exception2response(ex, success.response);
                    printNetStatusMsg(caller, i, success.response, num_of_retries);
                    ManagedAPI.SetIconState(ManagedAPIRequests.enumIconState.Error, thisAttemptResponse.errorMsg, true);
                }
                // The wait grows linearly with the attempt number: a 5-second setting gives waits
                // of 5, 10 and 15 seconds. Because i never exceeds the bound inside the loop,
                // every failed attempt waits, including the last one.
                if ((success.response.isFatal) || (!success.ok && i <= num_of_retries))
                {
                    ManagedAPI.log_native("INFO", "(c#)Thread is going to sleep for " + (i * retry_delay_in_sec).ToString() + " sec.");
                    Task.Delay(i * retry_delay_in_sec * 1000).Wait();
                }
            }
            return success;
        }

        /// <summary>
        /// Sends one byte range with PUT and returns only its status. When _wc is null, a client is
        /// created for this call and disposed afterwards. A client that is passed in is left open
        /// for its owner.
        /// </summary>
        private static webResponseStatus sendChunk(
            ExtendedWebClient _wc,
            byte[] data,
            int offset,
            int l,
            string url,
            uploadHeader[] headers,
            int num_of_retries)
        {
            ExtendedWebClient wc;
            ManagedAPI.log_native("DEBUG", ">>> sendChunk: " + url + " len:" + l.ToString());
            if (_wc != null)
            {
                wc = _wc;
            }
            else
            {
                wc = new ExtendedWebClient(uploadSettings.withProxy);
            }
            webResponseStatus response = net_retry_func("azureDotNet", url, num_of_retries, uploadSettings.blobRetryDelaySec, () =>
            {
                // Headers are set inside the retried action, so they are reapplied on every
                // attempt. Request headers go first, then faked_headers, then Content-MD5, each
                // overwriting any header of the same name.
                if (headers != null)
                {
                    foreach (uploadHeader h in headers)
                    {
                        wc.Headers[h.name] = h.value;
                    }
                }
                if (faked_headers != null)
                {
                    foreach (uploadHeader h in faked_headers)
                    {
                        wc.Headers[h.name] = h.value;
                    }
                }
                if (!uploadSettings.skipStorageMd5Check)
                {
                    // The hash covers exactly the l bytes from offset that are written below, so
                    // the server can compare it with what it received.
                    string md5Hash = CalculateMD5Hash(data, offset, l);
                    wc.Headers["Content-MD5"] = md5Hash;
                }

                // The request completes when the stream is closed, so server errors are raised
                // inside the action and reach the retry loop.
                using (Stream stream = wc.OpenWrite(url, "PUT"))
                {
                    stream.Write(data, offset, l);
                    stream.Close();
                    stream.Dispose();
                }

                ManagedAPI.SetIconState(ManagedAPIRequests.enumIconState.Executing, "", true);
                return "";
            }).response;
            if (_wc == null)
            {
                wc.Dispose();
            }
            return response;
        }

        /// <summary>
        /// Sends every block in its own task and waits for all of them. Block i goes through
        /// wcs[i], so blocks.Count must not exceed wcs.Count. Each block's response field is filled
        /// in place, which is how callers find failures afterwards.
        /// </summary>
        private static void sendNChunks(List<ExtendedWebClient> wcs,
            string url, List<Block> blocks,
            int num_of_retries)
        {
            ManagedAPI.log_native("DEBUG", ">>> sendNChunks(1 Net): " + url + " num of blocks:" + blocks.Count.ToString());
            List<Task> t = new List<Task> { };
            try
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    // Copies the loop variable so each task reads its own index, not the final
                    // value of i.
                    int ind = i;
                    Task k = new Task(() =>
                    {
                        // Appends to url, so url must already carry a query string. Each block is
                        // put under its own id.
                        string _url = url + "&comp=block&blockid=" + blocks[ind].id;
                        ManagedAPI.log_native("DEBUG", ">>> sendNChunks(2 Net): " + _url);
                        // Headers are passed as null, so block requests carry only faked_headers
                        // and Content-MD5 beyond the client's own.
                        blocks[ind].response = sendChunk(wcs[ind], blocks[ind].data, 0, blocks[ind].len, _url, null, num_of_retries);
                        return;
                    });
                    t.Add(k);
                    k.Start();
                }

                Task.WaitAll(t.ToArray());
            }
            catch (AggregateException ae)
            {
                String msg = "SendNChunks AggregateException message:" + ae.Message + Environment.NewLine;
                int i = 1;
                if (ae.InnerExceptions != null)
                {
                    foreach (Exception e in ae.InnerExceptions)
                    {
                        msg += i.ToString() + ":" + e.Message;
                        msg += Environment.NewLine;
                        i += 1;
                    }
                }
                ManagedAPI.log_native("ERROR", msg);
            }
        }


        /// <summary>
        /// Returns the Base64 MD5 of l bytes starting at offset, the form the Content-MD5 header
        /// carries.
        /// </summary>
        public static String CalculateMD5Hash(byte[] input, int offset, int l)
        {
            using (MD5 md5 = MD5.Create())
            {
                return System.Convert.ToBase64String(md5.ComputeHash(input, offset, l));
            }
        }

        /// <summary>
        /// Cuts the first r bytes of data into CHUNK_LEN slices, numbers them from _blockid, sends
        /// them with the overload above, and returns the blocks with the next unused id. Example: r
        /// = 10 and CHUNK_LEN = 4 give blocks of 4, 4 and 2 bytes.
        /// </summary>
        private static BlockIds sendNChunks(
            List<ExtendedWebClient> wcs, byte[] data,
            int r, string url,
            int _blockid, int CHUNK_LEN, int num_of_retries,
            IntegrityParams ips
            )
        {
            ManagedAPI.log_native("DEBUG", ">>> sendNChunks(new) start: " + url + " id=" + _blockid.ToString());
            BlockIds ret = new BlockIds();
            ret.blockid = _blockid;
            List<Block> blocks = new List<Block>();
            ret.blocks = blocks;
            for (int i = 0; i < r; i += CHUNK_LEN)
            {
                int offset = i;
                int l = offset + CHUNK_LEN > r ? (r - offset) : CHUNK_LEN;
                // Each id is the Base64 of a 4-byte int, so every id is 8 characters long. Id 1,
                // bytes 01 00 00 00, becomes "AQAAAA==".
                string blockid = Convert.ToBase64String(BitConverter.GetBytes(ret.blockid));
                // Numbers whose encoding contains '+' are skipped and the counter moves on, so ids
                // may have gaps but never repeat within a file.
                while (blockid.Contains('+') || blockid.Contains('.'))
                {
                    ret.blockid += 1;
                    blockid = Convert.ToBase64String(BitConverter.GetBytes(ret.blockid));
                }
                Block b = new Block();
                blocks.Add(b);
                b.id = blockid;
                // Each block gets its own buffer because data is refilled for the next window,
                // while the blocks are kept for resending and for the commit list.
                b.data = new byte[CHUNK_LEN];
                Buffer.BlockCopy(data, offset, b.data, 0, l);
                b.len = l;
                ret.blockid += 1;
            }
            sendNChunks(wcs, url, blocks, num_of_retries);
            return ret;
        }

        /// <summary>
        /// Uploads the whole file in one PUT with the request's headers. dataSent is the file
        /// length. MAX_ATTEMPTS is the configured limit, not the number of attempts used.
        /// </summary>
        private static networkActionStatus AzureUploadOneChunk(azureUpload request)
        {
            networkActionStatus success = new networkActionStatus();
            ManagedAPI.log_native("INFO", ">>> (c#)AzureUploadOneChunk: " + request.upload_url);

            webResponseStatus res = new webResponseStatus();
            using (FileStream fs = new FileStream(request.temp_file_path, FileMode.Open, FileAccess.Read))
            {
                success.dataSent = fs.Length;
                // The whole file is held in memory, in a buffer one byte longer than the file.
                byte[] data = new byte[(int)(fs.Length) + 1];
                int len = fs.Read(data, 0, (int)(fs.Length));
                res = sendChunk(null, data, 0, len, request.upload_url, request.headers, uploadSettings.MAX_ATTEMPTS_CONST);
                fs.Close();
                fs.Dispose();
                data = null;
            }
            success.ok = res.ok;
            success.MAX_ATTEMPTS = uploadSettings.MAX_ATTEMPTS_CONST;
            success.response = res;
            return success;
        }

        public static networkActionStatus HttpUpload(httpUpload request)
        {
            // Uses a new client per attempt and returns the server's reply, decoded as UTF-8, in
            // responseString.
            return net_retry_func("HttpUpload", request.upload_url, uploadSettings.MAX_ATTEMPTS_CONST, uploadSettings.wsRetryDelaySec, () =>
            {
                using (ExtendedWebClient wc = new ExtendedWebClient(uploadSettings.withProxy))
                {
                    byte[] res = wc.UploadFile(request.upload_url, request.file_path);
                    return Encoding.UTF8.GetString(res);
                }
            });
        }

        public static networkActionStatus DownloadFile(downloadFile request)
        {
            // Uses a new client per attempt and downloads into file_path; responseString is empty
            // on success.
            return net_retry_func("DownloadFile", request.download_url, uploadSettings.MAX_ATTEMPTS_CONST, uploadSettings.wsRetryDelaySec, () =>
            {
                using (ExtendedWebClient wc = new ExtendedWebClient(uploadSettings.withProxy))
                {
                    wc.DownloadFile(request.download_url, request.file_path);
                    return "";
                }
            });
        }

        // main upload
        public static networkActionStatus AzureUpload(azureUpload request)
        {
            // Set before the provider is checked, so these headers apply to every chunk of this
            // upload and stay for later ones.
            faked_headers = request.faked_headers;
            enumCloudProvider provider = (enumCloudProvider)(request.provider);
            if (provider != enumCloudProvider.azure)
            {
                return AzureUploadOneChunk(request);
            }
            long file_len = new FileInfo(request.temp_file_path).Length;
            // Azure uses a single PUT when the file is shorter than CHUNK_LEN, or when useBlocks
            // is false and the file is no larger than BLOCKS_ALWAYS_FROM_SIZE. With useBlocks
            // true, any file of at least CHUNK_LEN goes to blocks.
            if ( (file_len < uploadSettings.CHUNK_LEN) ||
                ((uploadSettings.useBlocks == false) && (file_len <= uploadSettings.BLOCKS_ALWAYS_FROM_SIZE)) )
            {
                return AzureUploadOneChunk(request);
            }
            return AzureUploadMultiChunk(request);
        }

        /// <summary>
        /// PUTs the string as UTF-8 with its MD5 and returns the last attempt's status. withProxy
        /// is used only when a client has to be created here.
        /// </summary>
        private static webResponseStatus UploadString(
            ExtendedWebClient _wc,
            bool withProxy,
            string url, string l, int num_of_retries)
        {
            ExtendedWebClient wc;
            if (_wc != null)
            {
                wc = _wc;
            }
            else
            {
                wc = new ExtendedWebClient(withProxy);
            }
            return net_retry_func("UploadString", url, num_of_retries, uploadSettings.blobRetryDelaySec, () =>
            {
                byte[] data = Encoding.UTF8.GetBytes(l);
                string md5Hash = CalculateMD5Hash(data, 0, data.Length);
                wc.Headers["Content-MD5"] = md5Hash;
                string res = wc.UploadString(url, "PUT", l);
                // A client created here is disposed only after a successful send, inside the
                // action.
                if (_wc == null)
                {
                    wc.Dispose();
                }
                return res;
            }).response;
        }

        /// <summary>
        /// Reads the file in windows of NUM_CHUNKS × CHUNK_LEN bytes and sends each window's blocks
        /// in parallel, aborting on a fatal block failure. It then resends failed blocks in rounds
        /// and commits the block list only when every block succeeded. dataSent is the file length
        /// even when the upload fails.
        /// </summary>
        private static networkActionStatus AzureUploadMultiChunk(azureUpload request)
        {
            ManagedAPI.log_native("DEBUG", ">>> AzureUploadMultiChunk: " + request.upload_url);
            networkActionStatus success = new networkActionStatus();
            List<Block> blocks = new List<Block>();
            // Block numbering starts at 1 and continues across windows through BlockIds.blockid.
            int blockid = 1;
            List<ExtendedWebClient> wcs = new List<ExtendedWebClient> { };
            using (FileStream fs = new FileStream(request.temp_file_path, FileMode.Open, FileAccess.Read))
            {
                success.dataSent = fs.Length;
                int NUM_CHUNKS = uploadSettings.NUM_CHUNKS;
                int CHUNK_LEN = uploadSettings.CHUNK_LEN;
                if (!uploadSettings.useBlocks)
                {
                    NUM_CHUNKS = uploadSettings.NUM_CHUNKS_BLOCKS_ALWAYS;
                    CHUNK_LEN = uploadSettings.CHUNK_LEN_BLOCKS_ALWAYS;
                }
                int chunk = CHUNK_LEN * NUM_CHUNKS;
                // A file smaller than a full window becomes a single window with evened-out
                // blocks. Example: length 10, CHUNK_LEN 4 and NUM_CHUNKS 8 give 10/4 = 2 < 8, so
                // NUM_CHUNKS becomes 3, chunk becomes 10 and CHUNK_LEN becomes ceil(10/3) = 4,
                // giving blocks of 4, 4 and 2.
                if (fs.Length / CHUNK_LEN < NUM_CHUNKS)
                {
                    NUM_CHUNKS = (int)Math.Ceiling((double)fs.Length / CHUNK_LEN);
                    chunk = ((int)fs.Length);
                    CHUNK_LEN = (int)Math.Ceiling((double)chunk / NUM_CHUNKS);
                }
                byte[] data = new byte[chunk + 1];

                // One slot per block of a window. With same_socket_per_file the slot holds a
                // client kept for the whole file; otherwise it holds null, so sendChunk makes a
                // new client for each send.
                for (int i = 0; i < NUM_CHUNKS; i++)
                {
                    if (uploadSettings.same_socket_per_file)
                    {
                        wcs.Add(new ExtendedWebClient(uploadSettings.withProxy));
                    }
                    else
                    {
                        wcs.Add(null);
                    }
                }

                int j = 0;
                // j advances by the full window size, not by the bytes read, so the loop ends once
                // j reaches the file length.
                while (j < fs.Length)
                {
                    int len = fs.Read(data, 0, chunk);
                    BlockIds res = sendNChunks(wcs, data, len,
                        request.upload_url, blockid, CHUNK_LEN, uploadSettings.MAX_ATTEMPTS_CONST, request.ips);
                    for (int i = 0; i < res.blocks.Count; i++)
                    {
                        Block b = res.blocks[i];
                        // A fatal failure, i.e. any HTTP error status or a trust failure, ends the
                        // upload at once with that block's status. Non-fatal failures are left for
                        // the resend rounds below.
                        if ((!b.response.ok) && b.response.isFatal)
                        {
                            success.ok = b.response.ok;
                            success.response = b.response;
                            if (wcs.Count > 0)
                            {
                                wcs.ForEach(wc =>
                                {
                                    if (wc != null)
                                        wc.Dispose();
                                });
                            }
                            return success;
                        }
                    }
                    // blocks keeps every block of the file in upload order, which is also the
                    // order of the commit list.
                    blocks.AddRange(res.blocks);
                    blockid = res.blockid;
                    j += chunk;
                }
                fs.Close();
                fs.Dispose();
            }
            List<Block> problems = blocks.Where(b => !b.response.ok).ToList();
            int n = problems.Count();
            int MAX_ATTEMPTS = uploadSettings.MAX_ATTEMPTS_CONST;
            // Runs up to MAX_ATTEMPTS resend rounds, and any round that lowers the number of
            // failed blocks adds one more round. Example: with a limit of 3, failed blocks
            // dropping from 5 to 2 in round 0 raise the limit to 4.
            for (int i = 0; i < MAX_ATTEMPTS && problems.Count() > 0; i++)
            {
                ManagedAPI.log_native("INFO", ">>> AzureUploadMultiChunk problem blocks: " + request.upload_url + ":" + n.ToString() + " attempt # " + (i).ToString());
                for (int k = 0; k < problems.Count;)
                {
                    // Resends the failed blocks in groups of at most one block per client slot.
                    List<Block> _pr = problems.GetRange(k, k + wcs.Count < problems.Count ? wcs.Count : problems.Count - k);
                    sendNChunks(wcs, request.upload_url, _pr, uploadSettings.MAX_ATTEMPTS_CONST);
                    k += wcs.Count;
                }
                problems = blocks.Where(b => !b.response.ok).ToList();
                if (n > problems.Count())
                {
                    MAX_ATTEMPTS += 1;
                    n = problems.Count();
                }
            }

            problems = blocks.Where(b => !b.response.ok).ToList();
            if (problems.Count == 0)
            { //commit blocks
                // The commit lists every block id in upload order as Latest, which tells Azure to
                // use the most recently uploaded data for each id.
                string url = request.upload_url + "&comp=blocklist";
                String l = "<BlockList>";
                for (int i = 0; i < blocks.Count; i++)
                {
                    l += "<Latest>" + blocks[i].id + "</Latest>";
                }
                l += "</BlockList>";
                String str = "<c#>Commit blocks for file: " + request.temp_file_path + ":" + l;
                ManagedAPI.log_native("INFO", str);
                // The request's Content-Type is sent as x-ms-blob-content-type, which sets the
                // content type of the committed blob.
                uploadHeader ctypeHeader = (request.headers == null) ? null : request.headers.FirstOrDefault(h => (h.name == "Content-Type"));
                webResponseStatus res;
                // With shared clients the commit goes through the first slot's client. Otherwise a
                // new client is used and disposed after the commit.
                if (uploadSettings.same_socket_per_file)
                {
                    if (ctypeHeader != null)
                    {
                        wcs[0].Headers["x-ms-blob-content-type"] = ctypeHeader.value;
                    }
                    res = UploadString(wcs[0], uploadSettings.withProxy, url, l, uploadSettings.MAX_ATTEMPTS_CONST);
                }
                else
                {
                    using (ExtendedWebClient wc = new ExtendedWebClient(uploadSettings.withProxy))
                    {
                        if (ctypeHeader != null)
                        {
                            wc.Headers["x-ms-blob-content-type"] = ctypeHeader.value;
                        }
                        res = UploadString(
                            wc,
                            uploadSettings.withProxy,
                            url, l, uploadSettings.MAX_ATTEMPTS_CONST);
                    }
                }
                success.ok = res.ok;
                success.response = res;
            }
            else
            {
                // When blocks still fail after all rounds, nothing is committed and the first
                // failed block's status is reported.
                success.ok = problems[0].response.ok;
                success.response = problems[0].response;
            }

            // Clients are disposed here and on the fatal-exit path above; null slots are skipped.
            if (wcs.Count > 0)
            {
                wcs.ForEach(wc =>
                {
                    if (wc != null)
                        wc.Dispose();
                });
            }
            return success;
        }

        /// <summary>
        /// POSTs request.data as JSON to the named command under the service path and returns the
        /// reply text in responseString. One client with keep-alive off serves all attempts.
        /// </summary>
        public static networkActionStatus SendWebServiceRequest(sendWebServiceRequest request)
        {
            String url = request.url + "/fw/pcpclient/clientservicesng.asmx/" + request.command_name;
            ExtendedWebClient wc = new ExtendedWebClient(uploadSettings.withProxy);
            wc.KeepAlive = false;
            networkActionStatus success = net_retry_func("SendWebServiceRequest", url, uploadSettings.MAX_ATTEMPTS_CONST, uploadSettings.wsRetryDelaySec, () =>
            {
                // An empty token sends no auth header, and isLUser selects between the two header
                // names. A null token throws inside the action and counts as a failed attempt.
                if (request.tooken.Length > 0)
                {
                    if (request.isLUser == false)
                    { //user request
                        wc.Headers["belroroGUser"] = request.tooken;
                    }
                    else
                    { //user project request
                        wc.Headers["belroroProject"] = request.tooken;
                    }
                }
                wc.Headers["Content-Type"] = "application/json";
                wc.Headers["Accept"] = "application/json";
                wc.Encoding = Encoding.UTF8;
                return wc.UploadString(url, "POST", request.data);
            });
            wc.Dispose();
            return success;
        }

        // networking and misc utility codes
        private static void printNetSuccessStatusMsg(string caller, int num, int total)
        {
            String l = caller + ": success.";
            l += ". Attempt #: " + (num + 1).ToString() + " of " + total.ToString();
            ManagedAPI.log_native("INFO", l);
        }

        /// <summary>
        /// Fills the status for an exception that is not a WebException: not fatal, with
        /// UnknownError as the web status, which printNetStatusMsg reads as "no web status". It
        /// returns the configured limit, but net_retry_func does not use that value.
        /// </summary>
        public static int exception2response(Exception e,
            webResponseStatus thisAttemptResponse)
        {
            thisAttemptResponse.ok = false;
            thisAttemptResponse.webExceptionStatus = (int)WebExceptionStatus.UnknownError;
            thisAttemptResponse.errorMsg = (e.Message != null) ? e.Message : "";
            if ((e.InnerException != null) && (e.InnerException.StackTrace != null))
                thisAttemptResponse.extendedExceptionMsg = e.InnerException.StackTrace;
            else
                thisAttemptResponse.extendedExceptionMsg = "";

            return uploadSettings.MAX_ATTEMPTS_CONST;
        }

        /// <summary>
        /// Fills the status from a WebException and returns the new attempt bound for
        /// net_retry_func. 502 and 504 keep the full limit, while other 5xx statuses return 1.
        /// Errors below 500, other than the Azure MD5 mismatch, fall through to 1. TrustFailure
        /// returns 1. Any other status, such as a timeout, is non-fatal and keeps the full limit.
        /// </summary>
        public static int wexception2response(
            WebException e,
            int retry_num,
            webResponseStatus thisAttemptResponse)
        {
            thisAttemptResponse.ok = false;
            thisAttemptResponse.errorMsg = (e.Message != null) ? e.Message : "";
            thisAttemptResponse.webExceptionStatus = (int)e.Status;
            thisAttemptResponse.webExceptionStatusDescription = e.Status.ToString();
            if (e.Response != null) {
                try
                {
                    // Reads the error body only to log how many bytes came back. A response
                    // without a length reports -1, and the exception that follows is only logged.
                    Stream receiveStream = e.Response.GetResponseStream();
                    Int64 len = e.Response.ContentLength;
                    byte[] b = new byte[len];
                    int readLen = receiveStream.Read(b, 0, (int)len);
                    ManagedAPI.log_native("INFO", "!!!! Resp:" + readLen.ToString());
                }
                catch (Exception ex)
                {
                    ManagedAPI.log_native("INFO", "!!!! Problem to get response during exception:" + ex.Message);
                }
            }
            switch (e.Status)
            {
                case WebExceptionStatus.ProtocolError:
                    // For ProtocolError the response is an HttpWebResponse carrying the status
                    // code and its description.
                    thisAttemptResponse.httpStatus = (int)((HttpWebResponse)(e.Response)).StatusCode;
                    thisAttemptResponse.httpStatusDescription = ((HttpWebResponse)(e.Response)).StatusDescription;
                    thisAttemptResponse.isFatal = true;
                    HttpStatusCode httpErrorCode = ((HttpWebResponse)(e.Response)).StatusCode;
                    if ((int)httpErrorCode >= 500)
                    {
                        if (httpErrorCode == HttpStatusCode.GatewayTimeout || httpErrorCode == HttpStatusCode.BadGateway)
                        {
                            return uploadSettings.MAX_ATTEMPTS_CONST;
                        }
                        else
                        {
                            return 1;
                        }
                    } 
                    else if ( 
                        (thisAttemptResponse.httpStatus == 400) && 
                        (thisAttemptResponse.httpStatusDescription == BAD_CMD5_AZURE)
                        )
                    {
                        // retry_num is the attempt that just failed. The first MD5 mismatch
                        // returns 2, so one more attempt runs. A second mismatch starts the
                        // executable at the fixed path with the bad_cmd5 argument and ends this
                        // process.
                        if (retry_num + 1 > 2)
                        {
                            Process.Start("c:\\Program Files\\pic-time\\PCPClientNG.exe", "bad_cmd5");
                            Application.Exit();
                            System.Environment.Exit(0);
                        }
                        return retry_num + 1;
                    }
                    break;
                case WebExceptionStatus.TrustFailure:
                    {
                        thisAttemptResponse.isFatal = true;
                        return 1;
                    }
                default:
                    {
                        return uploadSettings.MAX_ATTEMPTS_CONST;
                    }
            }
            return 1; 
        }

        /// <summary>
        /// Logs one ERROR line for a failed attempt. The web exception status, the inner stack
        /// trace and the HTTP status are added only when they were recorded. A successful status
        /// goes to the success logger instead.
        /// </summary>
        public static void printNetStatusMsg(string caller, int num,
            webResponseStatus thisAttemptResponse, int MAX_ATTEMPTS)
        {
            string l = caller;
            if (thisAttemptResponse.ok)
            {
                printNetSuccessStatusMsg(caller, num, MAX_ATTEMPTS);
                return;
            }
            l += ": unsuccesfull.";
            l += ".  Attempt #: " + (num).ToString() + " of " + MAX_ATTEMPTS.ToString();
            if (thisAttemptResponse.webExceptionStatus != (int)WebExceptionStatus.UnknownError)
            {
                l += ".WEB Exception was: " + thisAttemptResponse.webExceptionStatusDescription;
            }
            l += ": " + thisAttemptResponse.errorMsg;
            if (thisAttemptResponse.extendedExceptionMsg != null && thisAttemptResponse.extendedExceptionMsg.Length > 0)
                l += Environment.NewLine + "Internal exception: " + thisAttemptResponse.extendedExceptionMsg;
            if (thisAttemptResponse.webExceptionStatus == (int)WebExceptionStatus.ProtocolError)
            {
                l += ".HTTP Error status: " + thisAttemptResponse.httpStatus.ToString();
                l += "(" + thisAttemptResponse.httpStatusDescription + ")";
            }
            ManagedAPI.log_native("ERROR", l);
        }
    }
}
