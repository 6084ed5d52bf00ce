/*
 * Wraps the HTTP calls to a remote service whose base address comes from the application settings.
 * Get, PostJson and SendFile append an endpoint path to that address and send Basic authentication
 * built from the credentials given to SetAuth. They block on the asynchronous HttpClient calls
 * until those finish, and the public wrappers only supply the path and query string. DownloadFile
 * fetches an absolute URL into a local file instead. Failures, including cancellation, are
 * returned as {"result":"FAIL","msg":...} rather than thrown, while a successful call returns
 * whatever JSON the server sent, so callers must check for both shapes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.IO;

using System.Collections.Generic;
using System.Text.Json;
using System.Threading;


namespace TorveNor.Util
{
    internal class NORM3DSDK_HTTPRequest
    {
        /// <summary>
        /// Called with the bytes transferred so far and the expected total, which is 0 when the
        /// length is unknown; the same signature serves both upload and download progress.
        /// </summary>
        public delegate void ProgressCallback(long byteSend, long byteTotalToSend);

        /// <summary>
        /// Read from the application settings when the instance is created; every endpoint path is
        /// appended to it directly, so paths start with a slash.
        /// </summary>
        string RENDAZO_HOST = Properties.Settings.Default.RendazoHost;

        private string Username;
        private string Password;

        /// <summary>
        /// Must be called before any authenticated request; until then both values are null, and
        /// the Basic header encodes just ":".
        /// </summary>
        public void SetAuth(string username, string password)
        {
            this.Username = username;
            this.Password = password;
        }

        /// <summary>
        /// Expects chunks of a 4-byte length followed by that many bytes, up to the end of the file.
        /// An empty file yields nothing. A short header or body throws InvalidOperationException.
        /// </summary>
        public static IEnumerable<byte[]> ReadChunks(string path)
        {
            // One reusable 4-byte header buffer; each chunk body gets a fresh array because the
            // yielded arrays are handed to the caller.
            byte[] szbuff = new byte[4];

            // As an iterator, the file is only opened when enumeration starts, and it is closed
            // when enumeration ends or the enumerator is disposed.
            using (var fs = new FileStream(path,
                                              FileMode.Open,
                                              FileAccess.Read,
                                              FileShare.Read))
            {
                while (true)
                {
                    int nread = fs.Read(szbuff, 0, 4);

                    // Zero bytes at a header position is the normal end of the file, so the file
                    // must end exactly on a chunk boundary.
                    if (nread == 0)
                        yield break;

                    if (nread != 4)
                        throw new InvalidOperationException("Invalid header");

                    // The length uses the machine's byte order, little-endian on x86 and x64, so
                    // the bytes 10 00 00 00 give a 16-byte chunk; a negative length makes the
                    // array allocation throw OverflowException.
                    int szChunk = BitConverter.ToInt32(szbuff, 0);

                    byte[] buffSend = new byte[szChunk];

                    nread = fs.Read(buffSend, 0, szChunk);

                    if (nread != szChunk)
                        throw new InvalidOperationException("Missing data");

                    yield return buffSend;
                }
            }
        }

        /// <summary>
        /// Takes an absolute URL, not one built from RENDAZO_HOST, and sends no Authorization
        /// header. Returns {"result":"OK"} unless an exception is thrown or the status is an
        /// error, which writes nothing to the file.
        /// </summary>
        public JsonNode DownloadFile(string url, string filename, CancellationToken ct, ProgressCallback progressCallback = null)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            httpClientHandler.AllowAutoRedirect = true;
            // Progress is throttled from the moment of the call. With events at 100, 350, 500 and
            // 700 ms, only those at 350 and 700 ms reach the callback, so the final bytes may
            // never be reported.
            long previousMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            ProgressMessageHandler progressHandler = new ProgressMessageHandler(httpClientHandler);
            if (progressCallback != null)
            {
                progressHandler.HttpReceiveProgress += (_, args) => {
                    long nowMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    if (nowMs - previousMs > 300)
                    {
                        previousMs = nowMs;
                        long byteTotalToSend = args.TotalBytes.HasValue ? args.TotalBytes.Value : 0;
                        progressCallback(args.BytesTransferred, byteTotalToSend);
                    }
                };
            }

            JsonNode responseObject = new JsonObject();
            responseObject["result"] = "OK";

            HttpClient httpClient = new HttpClient(progressHandler);
            try
            {
                // GetAsync reads the whole body before returning, so receive progress fires during
                // this call, and the default 100-second HttpClient timeout applies because none is
                // set here.
                var response = httpClient.GetAsync(url, ct).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                Stream resultFile = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                // FileMode.Create overwrites an existing file; a failure or cancellation after
                // this point leaves whatever was already copied.
                using (FileStream outputStream = new FileStream(filename, FileMode.Create))
                {
                    resultFile.CopyToAsync(outputStream, 10240, ct).GetAwaiter().GetResult();
                }
            }
            catch (HttpRequestException httpException)
            {
                // Non-success status codes arrive here through EnsureSuccessStatusCode.
                // Cancellation and file errors fall to the general catch below, which gives the
                // same result shape.
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = httpException.Message;
                responseObject = responseResultFail;
            }
            catch (Exception generalException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = generalException.Message;
                responseObject = responseResultFail;
            }

            return responseObject;
        }

        public JsonNode SendFile(string endpoint, string filename, CancellationToken ct, string inputname = "input.dat", ProgressCallback progressCallback = null)
        {
            string url = RENDAZO_HOST + endpoint;

            HttpClientHandler httpClientHandler = new HttpClientHandler();
            httpClientHandler.AllowAutoRedirect = true;
            long previousMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            ProgressMessageHandler progressHandler = new ProgressMessageHandler(httpClientHandler);
            if (progressCallback != null)
            {
                progressHandler.HttpSendProgress += (_, args) => {
                    long nowMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    if (nowMs - previousMs > 300)
                    {
                        previousMs = nowMs;
                        long byteTotalToSend = args.TotalBytes.HasValue ? args.TotalBytes.Value : 0;
                        progressCallback(args.BytesTransferred, byteTotalToSend);
                    }
                };
            }

            HttpClient httpClient = new HttpClient(progressHandler);
            // Seven days keeps large uploads clear of the 100-second default; the cancellation
            // token can still end the request early.
            httpClient.Timeout = TimeSpan.FromDays(7);
            // Basic credentials are Username:Password in ASCII, then Base64, so "a" and "b" give
            // "YTpi"; non-ASCII characters are sent as question marks.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}")));
            // Stays null after a successful call only if the server body is the JSON literal null,
            // because JsonNode.Parse returns null for it.
            JsonNode responseObject = null;

            try {
                using (FileStream f = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var content = new MultipartFormDataContent();
                    // The form field is named by inputname, and the part's file name is the path
                    // exactly as passed, directory included; the file stream is read while
                    // PostAsync sends.
                    content.Add(new StreamContent(f), inputname, filename);
                    var response = httpClient.PostAsync(url, content, ct).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    responseObject = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
            catch (HttpRequestException httpException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = httpException.Message;
                responseObject = responseResultFail;
            }
            catch (JsonException jsonException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = jsonException.Message;
                responseObject = responseResultFail;
            }
            catch (Exception generalException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = generalException.Message;
                responseObject = responseResultFail;
            }

            return responseObject;
        }

        /// <summary>
        /// Uses the same request, parse and error handling as Get, but posts j serialized as
        /// compact UTF-8 JSON and keeps the default 100-second timeout.
        /// </summary>
        private JsonNode PostJson(string endpoint, JsonNode j, CancellationToken ct) {
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}")));
            string url = RENDAZO_HOST + endpoint;
            JsonNode responseObject = null;
            StringContent stringContent = new StringContent(j.ToJsonString(), Encoding.UTF8, "application/json");

            try {
                var response = httpClient.PostAsync(url, stringContent, ct).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                responseObject = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (HttpRequestException httpException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = httpException.Message;
                responseObject = responseResultFail;
            }
            catch (JsonException jsonException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = jsonException.Message;
                responseObject = responseResultFail;
            }
            catch (Exception generalException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = generalException.Message;
                responseObject = responseResultFail;
            }

            return responseObject;
        }

        /// <summary>
        /// Creates a fresh HttpClient per call with no timeout override; the body must be JSON, or
        /// a JsonException turns the call into a FAIL result.
        /// </summary>
        private JsonNode Get(string endpoint, CancellationToken ct) {
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}")));
            string url = RENDAZO_HOST + endpoint;
            JsonNode responseObject = null;

            try {
                var response = httpClient.GetAsync(url, ct).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                responseObject = JsonNode.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            catch (HttpRequestException httpException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = httpException.Message;
                responseObject = responseResultFail;
            }
            catch (JsonException jsonException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = jsonException.Message;
                responseObject = responseResultFail;
            }
            catch (Exception generalException)
            {
                JsonNode responseResultFail = new JsonObject();
                responseResultFail["result"] = "FAIL";
                responseResultFail["msg"] = generalException.Message;
                responseObject = responseResultFail;
            }

            return responseObject;
        }

        public JsonNode CheckAuth(CancellationToken ct)
        {
            return Get("/check_auth", ct);
        }

        public JsonNode CancelProcessing(string processingRequestId, CancellationToken ct)
        {
            // The id is inserted without URL encoding, so it must already be safe inside a query
            // string.
            return Get($"/cancel?p={processingRequestId}", ct);
        }

        public JsonNode CheckFile(string hash, CancellationToken ct)
        {
            // A hex digest such as the output of Hash.ComputeSha256Hex needs no escaping here.
            return Get($"/check?h={hash}", ct);
        }

        public JsonNode UploadFile(string hash, string filename, CancellationToken ct, ProgressCallback progressCallback = null)
        {
            // Uploads under the form field "input.dat" with the hash in the query, passing
            // progress through to SendFile.
            return SendFile($"/upload?h={hash}", filename, ct, "input.dat", progressCallback);
        }

        public JsonNode CheckResult(string processingRequestId, CancellationToken ct)
        {
            return Get($"/check_result?p={processingRequestId}", ct);
        }

        public JsonNode Process(JsonNode j_process, CancellationToken ct)
        {
            return PostJson("/process-h",j_process, ct);
        }

        public JsonNode EstimateUC(string ifcFullPath, CancellationToken ct)
        {
            // No progress callback is given, so this upload reports no progress.
            return SendFile("/estimate_uc", ifcFullPath, ct, "input.dat");
        }
    }
}
