// Stand-in for the web services the program calls (never the real hosts): an HttpListener on 127.0.0.1 that
// answers each service in the shape the program's client reads. The engine stand-in's UnityWebRequest sends the
// hosts named in UNITY_HOST_MAP here over plain http and names the original host in X-Forwarded-Host.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace JalnoNor.Services
{
    /// <summary>
    /// Routes by the original host and the path:
    /// POST .../register_device.php: the licence store, which refuses every register and verify;
    /// POST ...:generateContent: the AI image service, which answers with the first image it was sent;
    /// POST to <see cref="TutorHost"/>: the tutor, a short plain reply;
    /// POST to <see cref="ReportsHost"/>: crash reports, each stored as a file in the reports folder;
    /// GET https://HOST/PATH?QUERY: the file FILES/HOST/PATH (the query is ignored), else 404.
    /// </summary>
    public sealed class ServiceServer : IDisposable
    {
        public const string TutorHost = "tutor.jalnonor.example";
        public const string ReportsHost = "reports.jalnonor.example";

        readonly HttpListener listener = new HttpListener();

        /// <summary>Starts listening on http://127.0.0.1:port/ at once.</summary>
        public ServiceServer(int port, string filesRoot, string reportsRoot)
        {
            FilesRoot = Path.GetFullPath(filesRoot);
            ReportsRoot = Path.GetFullPath(reportsRoot);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string FilesRoot { get; }
        public string ReportsRoot { get; }

        public void Dispose()
        {
            listener.Close();
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest req = context.Request;
            string host = (req.Headers["X-Forwarded-Host"] ?? req.Url.Authority).Split(':')[0].ToLowerInvariant();
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            int code;
            string type = "application/json";
            byte[] reply;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    req.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                if (req.HttpMethod == "GET") code = ReadFile(host, path, out reply, out type);
                else if (req.HttpMethod != "POST") code = Fail(405, "Only GET and POST are answered.", out reply);
                else if (path.EndsWith("/register_device.php", StringComparison.OrdinalIgnoreCase)) code = Licence(out reply);
                else if (path.EndsWith(":generateContent", StringComparison.Ordinal)) code = EchoImage(body, out reply);
                else if (host == TutorHost) code = Tutor(out reply);
                else if (host == ReportsHost) code = StoreReport(body, out reply);
                else code = Fail(404, "No service here.", out reply);
            }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is InvalidOperationException)
            {
                type = "application/json";
                code = Fail(400, "The request was not the JSON this service reads: " + e.Message, out reply);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is HttpListenerException)
            {
                type = "application/json";
                code = Fail(500, e.Message, out reply);
            }
            Console.WriteLine("[Services] " + req.HttpMethod + " " + host + path + " -> " + code);
            try
            {
                context.Response.StatusCode = code;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>FILES/HOST/PATH, never outside FILES.</summary>
        int ReadFile(string host, string path, out byte[] reply, out string type)
        {
            string file = Path.GetFullPath(Path.Combine(FilesRoot, host, path.TrimStart('/')));
            type = "application/octet-stream";
            if (!file.StartsWith(FilesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                type = "application/json";
                return Fail(404, "Not found: " + host + path, out reply);
            }
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".json") type = "application/json";
            else if (ext == ".txt") type = "text/plain; charset=utf-8";
            reply = File.ReadAllBytes(file);
            return 200;
        }

        /// <summary>The licence store: a refusal for register (success false) and verify (registered false) alike.</summary>
        static int Licence(out byte[] reply)
        {
            reply = Json(new JsonObject
            {
                ["success"] = false,
                ["registered"] = false,
                ["error"] = "The licence server did not accept this activation code."
            });
            return 200;
        }

        /// <summary>generateContent: the first inline image of the request, as the one part of the first candidate.</summary>
        static int EchoImage(byte[] body, out byte[] reply)
        {
            JsonArray parts = JsonNode.Parse(body)?["contents"]?[0]?["parts"] as JsonArray;
            string data = null;
            for (int i = 0; parts != null && i < parts.Count && data == null; i++)
            {
                JsonNode image = parts[i]?["inline_data"] ?? parts[i]?["inlineData"];
                data = image?["data"]?.GetValue<string>();
            }
            if (data == null)
            {
                reply = Json(new JsonObject
                {
                    ["error"] = new JsonObject { ["code"] = 400, ["message"] = "No image was sent.", ["status"] = "INVALID_ARGUMENT" }
                });
                return 400;
            }
            var inline = new JsonObject { ["mimeType"] = "image/png", ["data"] = data };
            var content = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(new JsonObject { ["inlineData"] = inline }) };
            reply = Json(new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject { ["content"] = content, ["finishReason"] = "STOP" })
            });
            return 200;
        }

        static int Tutor(out byte[] reply)
        {
            reply = Json(new JsonObject
            {
                ["status"] = "ok",
                ["answer"] = "This is the local tutor stand-in; it has no model behind it. The manual under Help answers offline."
            });
            return 200;
        }

        int StoreReport(byte[] body, out byte[] reply)
        {
            Directory.CreateDirectory(ReportsRoot);
            string name = "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
            File.WriteAllBytes(Path.Combine(ReportsRoot, name), body);
            reply = Json(new JsonObject { ["ok"] = true, ["stored"] = name });
            return 200;
        }

        static int Fail(int code, string message, out byte[] reply)
        {
            reply = Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
            return code;
        }

        static byte[] Json(JsonObject node)
        {
            return Encoding.UTF8.GetBytes(node.ToJsonString());
        }
    }
}
