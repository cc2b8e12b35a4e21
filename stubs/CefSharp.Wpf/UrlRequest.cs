// Stand-in for CefSharp's URL request API (Core.ObjectFactory.CreateUrlRequest, IUrlRequest,
// IUrlRequestClient, IResponse): the request really goes out over System.Net.Http. When the
// environment variable DALROREN_SERVER holds an address, every request is sent to its scheme,
// host and port instead, keeping path and query, with the original host in X-Forwarded-Host.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum UrlRequestStatus
    {
        Unknown,
        Success,
        Failed
    }

    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        TimedOut = -7,
        ConnectionRefused = -102,
        NameNotResolved = -105,
        InvalidUrl = -300
    }

    public interface IResponse
    {
        CefErrorCode ErrorCode { get; }

        int StatusCode { get; }

        string StatusText { get; }

        NameValueCollection Headers { get; }
    }

    public interface IUrlRequest
    {
        UrlRequestStatus RequestStatus { get; }

        IResponse Response { get; }
    }

    public interface IUrlRequestClient
    {
        /// <summary>
        /// CefSharp's IUrlRequestClient also has GetAuthCredentials, OnDownloadProgress and
        /// OnUploadProgress; this stub has only these two callbacks.
        /// </summary>
        void OnDownloadData(IUrlRequest request, Stream data);

        void OnRequestComplete(IUrlRequest request);
    }

    public static class Core
    {
        public static class ObjectFactory
        {
            /// <summary>
            /// The context argument is ignored, whereas CefSharp sends the request through that
            /// request context; here every request goes through the one static HttpClient.
            /// </summary>
            public static IUrlRequest CreateUrlRequest(IRequest request, IUrlRequestClient client, RequestContext context)
            {
                var url_request = new UrlRequest();
                url_request.Start(request, client);
                return url_request;
            }
        }
    }

    internal sealed class Response : IResponse
    {
        public CefErrorCode ErrorCode { get; set; }

        public int StatusCode { get; set; }

        public string StatusText { get; set; } = string.Empty;

        public NameValueCollection Headers { get; } = new NameValueCollection();
    }

    internal sealed class UrlRequest : IUrlRequest
    {
        private const int chunk_size_ = 64 * 1024;
        private static readonly HttpClient http_ = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        private readonly Response response_ = new Response();

        /// <summary>
        /// This stays Unknown while the request is in flight, because this enum has no IoPending or
        /// Canceled member; CEF reports IoPending until the request ends.
        /// </summary>
        public UrlRequestStatus RequestStatus { get; private set; }

        public IResponse Response => response_;

        // The message is built before returning, since the caller may dispose its request once
        // the call is made.
        public void Start(IRequest request, IUrlRequestClient client)
        {
            HttpRequestMessage message;
            try
            {
                message = BuildMessage((Request)request);
            }
            catch (UriFormatException)
            {
                Finish(client, CefErrorCode.InvalidUrl);
                return;
            }
            Task.Run(() => SendAsync(message, client));
        }

        private static HttpRequestMessage BuildMessage(Request request)
        {
            var uri = new Uri(request.Url);
            string server = Environment.GetEnvironmentVariable("DALROREN_SERVER");
            string original_host = uri.Host;
            if (!string.IsNullOrEmpty(server))
            {
                var target = new Uri(server);
                uri = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            }

            var message = new HttpRequestMessage(new HttpMethod(request.Method), uri);
            if (!string.IsNullOrEmpty(server))
            {
                message.Headers.TryAddWithoutValidation("X-Forwarded-Host", original_host);
            }
            byte[] body = request.PostData?.Elements.SelectMany(e => e.Bytes ?? new byte[0]).ToArray();
            var content = new ByteArrayContent(body ?? new byte[0]);
            bool has_content = body != null;
            foreach (string name in request.Headers)
            {
                string value = request.Headers[name];
                if (!message.Headers.TryAddWithoutValidation(name, value))
                {
                    content.Headers.TryAddWithoutValidation(name, value);
                    has_content = true;
                }
            }
            if (has_content)
            {
                message.Content = content;
            }
            return message;
        }

        private async Task SendAsync(HttpRequestMessage message, IUrlRequestClient client)
        {
            CefErrorCode error = CefErrorCode.None;
            try
            {
                using (message)
                using (var reply = await http_.SendAsync(message, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response_.StatusCode = (int)reply.StatusCode;
                    response_.StatusText = reply.ReasonPhrase ?? string.Empty;
                    var headers = reply.Content == null ? reply.Headers : reply.Headers.Concat(reply.Content.Headers);
                    foreach (var header in headers)
                    {
                        foreach (string value in header.Value)
                        {
                            response_.Headers.Add(header.Key, value);
                        }
                    }
                    if (reply.Content != null)
                    {
                        using (Stream body = await reply.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            byte[] chunk = new byte[chunk_size_];
                            int read;
                            while ((read = await body.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                            {
                                client?.OnDownloadData(this, new MemoryStream(chunk, 0, read, false));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = ErrorOf(e);
            }
            Finish(client, error);
        }

        private void Finish(IUrlRequestClient client, CefErrorCode error)
        {
            response_.ErrorCode = error;
            RequestStatus = error == CefErrorCode.None ? UrlRequestStatus.Success : UrlRequestStatus.Failed;
            client?.OnRequestComplete(this);
        }

        // .NET Framework reports a WebException under the HttpRequestException, Mono a
        // SocketException.
        private static CefErrorCode ErrorOf(Exception e)
        {
            for (Exception inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is TaskCanceledException)
                {
                    return CefErrorCode.TimedOut;
                }
                var status = (inner as WebException)?.Status;
                var socket_error = (inner as SocketException)?.SocketErrorCode;
                if (status == WebExceptionStatus.NameResolutionFailure || socket_error == SocketError.HostNotFound)
                {
                    return CefErrorCode.NameNotResolved;
                }
                if (status == WebExceptionStatus.ConnectFailure || socket_error == SocketError.ConnectionRefused)
                {
                    return CefErrorCode.ConnectionRefused;
                }
                if (status == WebExceptionStatus.Timeout || socket_error == SocketError.TimedOut)
                {
                    return CefErrorCode.TimedOut;
                }
            }
            return CefErrorCode.Failed;
        }
    }
}
