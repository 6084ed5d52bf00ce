// Stand-in for the RENDAZO processing service that TorveNor's NORM3DSDK_HTTPRequest calls: an HTTP
// server on 127.0.0.1 whose answers are computed from what it is sent. Accounts (Basic auth) are
// given at its start; uploads are kept by hash; the UC estimate is one UC per entity of the IFC; a
// processing charges that estimate at its start, steps through IN_PROCESSING on each poll and ends
// COMPLETED with a viewer page and a result zip (an .rcp whose scans are RENDAZO_BIMAQ paths), or
// FAILED when an input is empty; a cancel refunds all but 1 UC. Sign-in and billing are a plain
// stand-in: billing answers unpaid, so an account has 0 UC until CreditUC, which only tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace ProcessingService
{
    public class Service : IDisposable
    {
        private class Processing
        {
            public string Email;
            public int Cost;
            public int Polls;
            public bool Canceled;
            public bool Failed;
            public List<string> Scans;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly int steps;
        private readonly Dictionary<string, string> passwords;
        private readonly Dictionary<string, int> ucLeft = new Dictionary<string, int>();
        private readonly Dictionary<string, byte[]> uploads = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Processing> processings = new Dictionary<string, Processing>();

        /// <param name="prefix">e.g. http://127.0.0.1:8765/</param>
        /// <param name="accounts">email to password</param>
        /// <param name="steps">polls answered IN_PROCESSING before a processing ends</param>
        public Service(string prefix, IDictionary<string, string> accounts, int steps)
        {
            this.prefix = prefix;
            this.steps = steps;
            passwords = new Dictionary<string, string>(accounts);
            listener.Prefixes.Add(prefix);
        }

        /// <summary>The body of each accepted process-h request, in order.</summary>
        public List<JsonObject> ProcessRequests { get; } = new List<JsonObject>();

        /// <summary>The hashes received by upload, in order.</summary>
        public List<string> UploadedHashes { get; } = new List<string>();

        /// <summary>Billing stand-in: credits an account as a paid purchase would.</summary>
        public void CreditUC(string email, int uc)
        {
            lock (this)
                ucLeft[email] = UC(email) + uc;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        private int UC(string email) => ucLeft.TryGetValue(email, out var uc) ? uc : 0;

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            byte[] body;
            var contentType = "application/json";
            try
            {
                if (path.StartsWith("/result/"))
                {
                    body = ResultZip(path.Substring("/result/".Length).Replace(".zip", ""));
                    contentType = "application/zip";
                }
                else if (path.StartsWith("/viewer/") || path == "/reload_uc")
                {
                    body = Encoding.UTF8.GetBytes(Page(path, request.HttpMethod));
                    contentType = "text/html; charset=utf-8";
                }
                else
                {
                    body = Encoding.UTF8.GetBytes(Api(path, request).ToJsonString());
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = ex is KeyNotFoundException ? 404 : 500;
                body = new byte[0];
            }
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JsonObject Fail(string msg) => new JsonObject { ["result"] = "FAIL", ["msg"] = msg };

        private static JsonObject Ok() => new JsonObject { ["result"] = "OK" };

        private JsonObject Api(string path, HttpListenerRequest request)
        {
            var email = SignedIn(request.Headers["Authorization"]);
            if (email == null)
                return Fail("Wrong email or password.");
            var hash = request.QueryString["h"];
            var id = request.QueryString["p"] ?? "";
            switch (path)
            {
                case "/check_auth":
                    lock (this)
                        return new JsonObject { ["result"] = "OK", ["UC_left"] = UC(email) };
                case "/check":
                    lock (this)
                        return uploads.ContainsKey(hash) ? Ok() : new JsonObject { ["result"] = "NOT_FOUND" };
                case "/upload":
                    var data = ReadUpload(request);
                    lock (this)
                    {
                        uploads[hash] = data;
                        UploadedHashes.Add(hash);
                    }
                    return Ok();
                case "/estimate_uc":
                    return new JsonObject { ["result"] = "OK", ["UC"] = Estimate(ReadUpload(request)) };
                case "/process-h":
                    return Start(email, JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()).AsObject());
                case "/check_result":
                    return CheckResult(email, id);
                case "/cancel":
                    return Cancel(email, id);
                default:
                    throw new KeyNotFoundException(path);
            }
        }

        private string SignedIn(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return null;
            var credentials = Encoding.ASCII.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return credentials.Length == 2 && passwords.TryGetValue(credentials[0], out var password) && password == credentials[1] ? credentials[0] : null;
        }

        private static byte[] ReadUpload(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            var parts = content.ReadAsMultipartAsync().GetAwaiter().GetResult();
            return parts.Contents.First().ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        /// <summary>One UC per entity (a DATA line "#n=...") of the IFC, at least 1.</summary>
        private static int Estimate(byte[] ifc) =>
            Math.Max(1, Encoding.UTF8.GetString(ifc).Split('\n').Count(line => line.StartsWith("#")));

        private JsonObject Start(string email, JsonObject request)
        {
            lock (this)
            {
                var hashes = request["hashes"].AsArray().Select(h => (string)h).ToList();
                var missing = hashes.FirstOrDefault(h => !uploads.ContainsKey(h));
                if (missing != null)
                    return Fail("Input not uploaded: " + missing);
                var cost = Estimate(uploads[(string)request["args"]["input_ifc"]["hash"]]);
                if (UC(email) < cost)
                    return new JsonObject { ["result"] = "NO_MORE_UC", ["msg"] = $"The processing needs {cost} UC." };
                ucLeft[email] = UC(email) - cost;
                var id = Guid.NewGuid().ToString("N");
                processings[id] = new Processing
                {
                    Email = email,
                    Cost = cost,
                    Failed = hashes.Any(h => uploads[h].Length == 0),
                    Scans = request["args"]["input_rcs"].AsArray().Select(r => Path.GetFileNameWithoutExtension(((string)r["filename"]).Replace('\\', '/'))).ToList(),
                };
                ProcessRequests.Add(request);
                return new JsonObject { ["result"] = "OK", ["processing_request_id"] = id };
            }
        }

        private Processing Find(string email, string id) =>
            processings.TryGetValue(id, out var processing) && processing.Email == email ? processing : null;

        private JsonObject CheckResult(string email, string id)
        {
            lock (this)
            {
                var processing = Find(email, id);
                var answer = Ok();
                if (processing == null)
                    answer["status"] = "NOT_FOUND";
                else if (processing.Canceled)
                    answer["status"] = "CANCELED";
                else if (++processing.Polls <= steps)
                {
                    answer["status"] = "IN_PROCESSING";
                    answer["step"] = $"{processing.Polls}/{steps}";
                }
                else if (processing.Failed)
                    answer["status"] = "FAILED";
                else
                {
                    answer["status"] = "COMPLETED";
                    answer["url_viewer"] = prefix + "viewer/" + id;
                    answer["url_result_pc"] = prefix + "result/" + id + ".zip";
                }
                return answer;
            }
        }

        private JsonObject Cancel(string email, string id)
        {
            lock (this)
            {
                var processing = Find(email, id);
                if (processing == null || processing.Canceled || processing.Polls > steps)
                    return Fail("No running processing " + id + ".");
                processing.Canceled = true;
                ucLeft[email] = UC(email) + processing.Cost - 1;
                return Ok();
            }
        }

        /// <summary>A zip holding result.rcp: itself a zip whose metadata.xml lists one scan per input.</summary>
        private byte[] ResultZip(string id)
        {
            Processing processing;
            lock (this)
                processing = processings[id];
            var metadata = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Metadata>\n  <Scans>\n"
                + string.Concat(processing.Scans.Select(scan => $"    <Scan><Path Value=\"RENDAZO_BIMAQ:\\\\{scan}_bimaq.rcs\"/></Scan>\n"))
                + "  </Scans>\n</Metadata>\n";
            return Zip("result.rcp", Zip("metadata.xml", Encoding.UTF8.GetBytes(metadata)));
        }

        private static byte[] Zip(string name, byte[] content)
        {
            var output = new MemoryStream();
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
            using (var entry = zip.CreateEntry(name).Open())
                entry.Write(content, 0, content.Length);
            return output.ToArray();
        }

        private string Page(string path, string method)
        {
            if (path == "/reload_uc")
                return method == "POST"
                    ? "<html><body><h1>Buy UC</h1><p>Payment not received: no UC were added.</p></body></html>"
                    : "<html><body><h1>Buy UC</h1><form method=\"post\"><button>Buy 10 UC</button></form></body></html>";
            var id = path.Substring("/viewer/".Length);
            Processing processing;
            lock (this)
                processing = processings[id];
            return $"<html><body><h1>Processing {id}</h1><ul>{string.Concat(processing.Scans.Select(s => "<li>" + WebUtility.HtmlEncode(s) + "</li>"))}</ul></body></html>";
        }
    }
}
