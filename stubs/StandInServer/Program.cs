// Stand-in: a local server on 127.0.0.1 that replaces the three cloud APIs (G-Share, FutureCareNavi, SubKarte),
// the S3 object storage and the version server that the uploader and its updater call. It is not the real service.
// This file: start-up, request handling, the kept state and the helpers the handlers share.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    internal static partial class Program
    {
        static int port = 18080;
        static string dataDir = Path.GetFullPath("standin-data");
        static string updatesDir;
        static string bucket = "standin-uploads";
        static JObject state;
        static readonly object gate = new object();

        static int Main(string[] args)
        {
            bool fail503 = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); i++; break;
                    case "--data": dataDir = Path.GetFullPath(value); i++; break;
                    case "--updates": updatesDir = Path.GetFullPath(value); i++; break;
                    case "--bucket": bucket = value; i++; break;
                    case "--fail503": fail503 = true; break;
                    default:
                        Console.Error.WriteLine("usage: StandInServer.exe [--port 18080] [--data DIR] [--updates DIR] [--bucket NAME] [--fail503]");
                        return 2;
                }
            }
            updatesDir = updatesDir ?? Path.Combine(dataDir, "updates");
            Directory.CreateDirectory(dataDir);
            Directory.CreateDirectory(updatesDir);
            if (fail503)
            {
                File.WriteAllText(FailSwitch, "");
            }
            string stateFile = Path.Combine(dataDir, "state.json");
            state = File.Exists(stateFile) ? ParseObject(File.ReadAllText(stateFile)) : new JObject();

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"stand-in server on http://127.0.0.1:{port}/  data: {dataDir}  updates: {updatesDir}  bucket: {bucket}");
            Console.WriteLine($"503 switch: {FailSwitch} ({(File.Exists(FailSwitch) ? "on" : "off")})");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static string FailSwitch => Path.Combine(dataDir, "fail503");

        static void Handle(HttpListenerContext context)
        {
            var call = new Call(context);
            try
            {
                string first = call.Segments.Length > 0 ? call.Segments[0] : "";
                lock (gate)
                {
                    if (first == "gshare" || first == "carenavi" || first == "subkarte")
                    {
                        Api(call, first);
                    }
                    else if (call.Segments.Length >= 2 && call.Segments[call.Segments.Length - 2] == "nexus-app" && call.Segments.Last() == "versions")
                    {
                        Versions(call);
                    }
                    else if (first == "downloads")
                    {
                        Download(call);
                    }
                    else
                    {
                        S3(call);
                    }
                }
            }
            catch (HttpError e)
            {
                // A failure on any route, the S3 ones included, comes back as a JSON object with a
                // message, whereas S3 itself answers errors with an XML body.
                call.Reply(e.Status, new JObject { ["message"] = e.Message });
            }
            catch (Exception e)
            {
                Console.WriteLine("  error: " + e);
                call.Reply(500, new JObject { ["message"] = e.Message });
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {call.Method} {context.Request.RawUrl} -> {call.Status}");
            context.Response.Close();
        }

        // ---- helpers shared by the handlers ----

        sealed class HttpError : Exception
        {
            public readonly int Status;
            public HttpError(int status, string message) : base(message) { Status = status; }
        }

        static void Need(bool condition, int status, string message)
        {
            if (!condition)
            {
                throw new HttpError(status, message);
            }
        }

        static JObject ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new JObject();
            }
            var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        static JObject Table(string name)
        {
            if (!(state[name] is JObject table))
            {
                table = new JObject();
                state[name] = table;
            }
            return table;
        }

        static JArray List(string name)
        {
            if (!(state[name] is JArray list))
            {
                list = new JArray();
                state[name] = list;
            }
            return list;
        }

        static void Save(string what, JToken value)
        {
            File.WriteAllText(Path.Combine(dataDir, "state.json"), state.ToString(Formatting.Indented));
            Console.WriteLine("  stored " + what + ": " + value.ToString(Formatting.None));
        }

        static string NewKey(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);

        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        static JObject Data(JToken value) => new JObject { ["data"] = value };

        // A file name as one safe path segment of an object key.
        static string SafeName(string name)
        {
            string safe = new string((name ?? "").Select(ch => ch == '/' || ch == '\\' || ch < ' ' ? '_' : ch).ToArray()).Trim();
            return safe == "" || safe == "." || safe == ".." ? "file" : safe;
        }

        sealed class Call
        {
            public readonly HttpListenerContext Context;
            public readonly string Method;
            public readonly string[] Segments;
            public readonly NameValueCollection Query = new NameValueCollection();
            public readonly byte[] Body;
            public readonly string BaseUrl;
            public int Status;
            JObject json;

            public Call(HttpListenerContext context)
            {
                Context = context;
                Method = context.Request.HttpMethod;
                string raw = context.Request.RawUrl;
                int q = raw.IndexOf('?');
                string path = q < 0 ? raw : raw.Substring(0, q);
                Segments = path.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
                if (Segments.Length > 0 && Segments.Last() == "")
                {
                    Segments = Segments.Take(Segments.Length - 1).ToArray();
                }
                if (q >= 0)
                {
                    foreach (string pair in raw.Substring(q + 1).Split('&').Where(p => p != ""))
                    {
                        int eq = pair.IndexOf('=');
                        Query.Add(Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1)));
                    }
                }
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    Body = buffer.ToArray();
                }
                BaseUrl = $"http://127.0.0.1:{port}";
            }

            public string Header(string name) => Context.Request.Headers[name];

            public JObject Json()
            {
                if (json == null)
                {
                    try
                    {
                        json = ParseObject(Encoding.UTF8.GetString(Body));
                    }
                    catch (JsonException e)
                    {
                        throw new HttpError(400, "body is not a JSON object: " + e.Message);
                    }
                }
                return json;
            }

            public void Reply(int status, JToken value)
            {
                Send(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(value.ToString(Formatting.Indented)));
            }

            public void Send(int status, string contentType, byte[] bytes)
            {
                Status = status;
                Context.Response.StatusCode = status;
                Context.Response.ContentType = contentType;
                Context.Response.ContentLength64 = bytes.Length;
                if (Method != "HEAD")
                {
                    Context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }
    }
}
