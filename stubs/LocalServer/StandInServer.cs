// Stand-in for the program's servers: one HttpListener on 127.0.0.1 that answers every host the
// program names. The CefSharp replacement sends each request here with the original host in
// X-Forwarded-Host; a request is dispatched on that host and its path. Every request is kept in
// Requests so a caller can see what the program sent.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LocalServer
{
    public sealed class Received
    {
        public string Method;
        public string Host;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Headers;
        public byte[] Body;

        public string BodyText => Encoding.UTF8.GetString(Body);
    }

    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];

        public static Reply Json(JObject json)
        {
            return new Reply { Body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None)) };
        }

        public static Reply Bytes(byte[] data, string content_type)
        {
            return new Reply { Body = data, ContentType = content_type };
        }

        public static Reply NotFound()
        {
            return new Reply { Status = 404, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("not found") };
        }
    }

    public sealed partial class StandInServer : IDisposable
    {
        private readonly HttpListener listener_ = new HttpListener();
        private readonly Dictionary<string, Func<Received, Reply>> routes_ = new Dictionary<string, Func<Received, Reply>>();
        private readonly List<Tuple<string, Func<Received, Reply>>> file_routes_ = new List<Tuple<string, Func<Received, Reply>>>();
        private readonly object lock_ = new object();

        public StandInServer()
        {
            AddAccountRoutes();
            AddWorksRoutes();
            AddUploadRoutes();
            AddAssistRoutes();
            AddUpdateRoutes();
            AddSynthesisRoutes();
            AddStatisticsRoutes();
        }

        public string Address { get; private set; }

        public List<Received> Requests { get; } = new List<Received>();

        public void Start(int port)
        {
            Address = "http://127.0.0.1:" + port;
            listener_.Prefixes.Add(Address + "/");
            listener_.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            if (listener_.IsListening)
            {
                listener_.Stop();
            }
            listener_.Close();
        }

        private void Route(string host, string path, Func<Received, Reply> handler)
        {
            routes_[host + path] = handler;
        }

        // Downloads: every path under the prefix goes to one handler.
        private void RouteFiles(string host, string prefix, Func<Received, Reply> handler)
        {
            file_routes_.Add(Tuple.Create(host + prefix, handler));
        }

        private Func<Received, Reply> HandlerOf(string host_path)
        {
            if (routes_.TryGetValue(host_path, out var handler))
            {
                return handler;
            }
            return file_routes_.FirstOrDefault(f => host_path.StartsWith(f.Item1))?.Item2 ?? (r => Reply.NotFound());
        }

        private async Task Listen()
        {
            while (listener_.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener_.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var received = new Received
            {
                Method = request.HttpMethod,
                Host = request.Headers["X-Forwarded-Host"] ?? request.Url.Host,
                Path = request.Url.AbsolutePath,
                Query = request.QueryString,
                Headers = request.Headers
            };
            using (var body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                received.Body = body.ToArray();
            }

            Reply reply;
            lock (lock_)
            {
                Requests.Add(received);
                try
                {
                    reply = HandlerOf(received.Host + received.Path)(received);
                }
                catch (Exception e)
                {
                    reply = new Reply { Status = 500, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(e.ToString()) };
                }
            }

            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            response.Close();
        }

        // The envelope most hosts use: status 1 with data on success.
        private static Reply Ok(JToken data)
        {
            return Reply.Json(new JObject { { "status", 1 }, { "error_code", 0 }, { "errcode", 0 }, { "data", data } });
        }

        private static JObject BodyJson(Received request)
        {
            return request.Body.Length == 0 ? new JObject() : JObject.Parse(request.BodyText);
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
