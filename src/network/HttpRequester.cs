/*
 * Sends HTTP requests through the CefSharp URL request API and wraps each outcome in an
 * HttpResponse. HttpPost and HttpGetWithSignature add common client parameters and sign the sorted
 * query with an MD5 over the parameters, the body and the app key. They then pass the final URL
 * and headers to CefRequest. HttpPostDetail also resends once through TestSsaCodeVerify when the
 * response carries SSA-CODE. RawHttpPost, HttpGet and DownloadFile skip signing. Every request is
 * created on the CEF UI thread and finished by a callback that resolves a TaskCompletionSource.
 * The request wrappers other than CefRequest log exceptions and turn them into failed results.
 */
using CefSharp;
using dalroren.Base;
using dalroren.browser;
using dalroren.User;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace dalroren.network
{
    class HttpRequester
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Init()
        {
        }

        /// <summary>
        /// Posts body as JSON with the current client time; HttpPostDetail does the signing and
        /// verification.
        /// </summary>
        public static async Task<HttpResponse> HttpPost(string url, SortedList<string, string> param, string body)
        {
            return await HttpPostDetail(url, Time.GetClientTime(), "application/json; charset=utf-8", param, body);
        }

        /// <summary>
        /// Builds the query string and its signature in one pass over param, in key order. The
        /// signature text is salt, then each key=value unescaped, then body if non-empty, then salt
        /// again; the query itself uses escaped values. Example: salt s, a=1, b="x y" and body B
        /// give the signature input "sa=1b=x yBs" and the query "a=1&amp;b=x%20y&amp;signature="
        /// followed by its MD5.
        /// </summary>
        public static string GenerateUrlParamWithSignature(SortedList<string, string> param, string body, string salt)
        {
            string signature = salt;
            // Select is lazy: signature grows only when String.Join enumerates strs below. So the
            // Join must run before body and salt are appended, and strs must be enumerated once
            // only, or the pairs would be added again.
            IEnumerable<string> strs = param.Select(p =>
            {
                string kv = string.Format("{0}={1}", p.Key, p.Value);
                signature += kv;
                return string.Format("{0}={1}", p.Key, Uri.EscapeDataString(p.Value));
            });

            string queryStrings = String.Join("&", strs);

            if (body != null && body != "")
            {
                signature += body;
            }
            signature += salt;
            return queryStrings + "&signature=" + Encryptor.MD5String(signature);
        }
      
        /// <summary>
        /// HTTP+POST 请求
        /// </summary>
        public static async Task<HttpResponse> HttpPostDetail(string url, long clienttime, string content_type, SortedList<string, string> param, string body)
        {
            // Merges fixed client fields with param, signs them with the app key, posts, then
            // hands the response to TestSsaCodeVerify. Any exception before or during the first
            // request is logged and returned as an HttpResponse built from the message.
            try
            {
                // mid and uuid both carry the machine id. userid is an empty string when there is
                // no current user, and it is still signed and sent.
                SortedList<string, string> queries = new SortedList<string, string>
                {
                    { "appid", ClientIdentify.GetAppID().ToString() },
                    { "clientver", ClientIdentify.GetAppVersion().ToString() },
                    { "clienttime", clienttime.ToString() },
                    { "dfid", "-" },
                    { "mid", HardwareIdentify.GetMachineID() },
                    { "uuid", HardwareIdentify.GetMachineID() },
                    { "userid", UserManager.Get().GetCurrentUser()?.UserID.ToString() ?? "" }
                };

                // host_params is the same list as queries, not a copy. Caller entries are added
                // only when the key is unused, so a caller cannot override appid, clienttime, mid
                // or the other fixed fields.
                SortedList<string, string> host_params = queries;
                if (param != null)
                {
                    foreach (var entry in param)
                    {
                        if (!host_params.ContainsKey(entry.Key))
                        {
                            host_params.Add(entry.Key, entry.Value);
                        }
                    }
                }

                string params_body = GenerateUrlParamWithSignature(host_params,body, ClientIdentify.GetAppKey());
                string request_url = url + "?" + params_body;
     
                // A null or empty body sends no post data, matching CefRequest, which skips empty
                // arrays.
                byte[] body_data = body != null && body.Length > 0 ? Encoding.UTF8.GetBytes(body) : null;
                Dictionary<string, string> hearders = new Dictionary<string, string>();
                hearders.Add("User-Agent", "dalroren-" + ClientIdentify.GetAppVersion() + "-HttpPostDetail");
                hearders.Add("KG-RC", "0");
                hearders.Add("KG-THash", Encryptor.MD5String("HttpPostDetail").Substring(0, 6));
                if (!string.IsNullOrEmpty(content_type))
                {
                    hearders.Add("Content-Type", content_type);
                }

                HttpResponse response = await CefRequest(request_url, "POST", hearders, body_data);
                // If verification throws, the error is logged and the first response is returned
                // instead.
                try
                {
                    response = await TestSsaCodeVerify(response, request_url, "POST", hearders, body_data);
                    return response;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "URL:" + request_url + ", " + response.ErrorMessage);
                }

                return response;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "URL:" + url);
                return new HttpResponse(ex.Message);
            }
        }

        /// <summary>
        /// Returns the response unchanged unless a header key or value is SSA-CODE. In that case it
        /// shows SSAWebForm modally on the WPF dispatcher, blocking the calling thread until the
        /// dialog closes. It then resends the same request with the form's result fields followed
        /// by the original headers. A form closed without a result still resends, with only the
        /// original headers. Dictionary.Add throws if a result field repeats a request header, and
        /// HttpPostDetail catches that.
        /// </summary>
        private static async Task<HttpResponse> TestSsaCodeVerify(HttpResponse response, string url, string Method, Dictionary<string, string> request_headers, byte[] body)
        {
            if (response == null || response.ResponseHearders == null)
            {
                return response;
            }

            if (response.ResponseHearders.ContainsKey("SSA-CODE") || response.ResponseHearders.ContainsValue("SSA-CODE"))
            {
                SortedList<string, string> header = Application.Current.Dispatcher.Invoke(() =>
                {
                    SSAWebForm verify_form = new SSAWebForm(response.ResponseHearders["SSA-CODE"], url);
                    verify_form.ShowDialog();
                    if (!verify_form.HasResult())
                    {
                        return null;
                    }

                    return verify_form.GetVerifyResult();

                }, DispatcherPriority.Normal);


                Dictionary<string, string> header_fields = new Dictionary<string, string>();
                if (header != null)
                {
                    foreach(var entry in header)
                    {
                        header_fields.Add(entry.Key, entry.Value);
                    }
                }
                    
                foreach(var entry in request_headers)
                {
                    header_fields.Add(entry.Key, entry.Value);
                }

                // A null second response keeps the first one.
                HttpResponse verify_response = await CefRequest(url, Method, header_fields, body);
                if (verify_response != null)
                {
                    return verify_response;
                }
            }

            return response;
        }

		/// <summary>
		/// Posts body as given, without signing. A non-empty header replaces the default KG-RC and
		/// KG-THash fields. User-Agent, and Content-Type when given, are always added here, so a
		/// header list that already holds either makes Add throw, which ends as a failed
		/// HttpResponse.
		/// </summary>
		public static async Task<HttpResponse> RawHttpPost(string url, string content_type, SortedList<string, string> header, byte[] body)
		{
            try
            {
                Dictionary<string, string> request_headers = new Dictionary<string, string>();
                request_headers.Add("User-Agent", "dalroren-" + ClientIdentify.GetAppVersion() + "-RawHttpPost");
                if (header == null || header.Count == 0)
                {
                    request_headers.Add("KG-RC", "0");
                    request_headers.Add("KG-THash", Encryptor.MD5String("RawHttpPost").Substring(0, 6));
                }
                else
                {
                    foreach (var entry in header)
                    {
                        request_headers.Add(entry.Key, entry.Value);
                    }
                }

                if (content_type != null && content_type.Length > 0)
                {
                    request_headers.Add("Content-Type", content_type);
                }

                return await CefRequest(url, "POST", request_headers, body);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "URL:" + url);
                return new HttpResponse(ex.Message);
            }
        }

		/// <summary>
		/// GET counterpart of the signed post. It uses the same fixed fields without uuid and
		/// userid, and signs with an empty body. One timestamp is sent both in the query and as a
		/// clienttime header, so the two values match.
		/// </summary>
		public static async Task<HttpResponse> HttpGetWithSignature(string url, Dictionary<string, string> param)
		{
            try
            {
                long timestamp = Time.GetClientTime();
                SortedList<string, string> queries = new SortedList<string, string>
                {
                    { "appid", ClientIdentify.GetAppID().ToString() },
                    { "clientver", ClientIdentify.GetAppVersion().ToString() },
                    { "clienttime", timestamp.ToString() },
                    { "dfid", "-" },
                    { "mid", HardwareIdentify.GetMachineID() },
                };

                if (param != null)
                {
                    foreach (var entry in param)
                    {
                        if (!queries.ContainsKey(entry.Key))
                        {
                            queries.Add(entry.Key, entry.Value);
                        }
                    }
                }

                string params_body = GenerateUrlParamWithSignature(queries, string.Empty, ClientIdentify.GetAppKey());
                string request_url = url + "?" + params_body;

                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("User-Agent", "dalroren-" + ClientIdentify.GetAppVersion() + "-HttpGet");
                headers.Add("KG-RC", "0");
                headers.Add("KG-THash", "-");
                headers.Add("clienttime", timestamp.ToString());
                headers.Add("dfid", "-");
                headers.Add("mid", HardwareIdentify.GetMachineID());

                return await CefRequest(request_url, "GET", headers, null).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "URL:" + url);
                return new HttpResponse(ex.Message);
            }
        }

        /// <summary>
        /// Entries of queries are sent as request headers, not added to the URL, so url must
        /// already carry any query string. A key equal to User-Agent, KG-RC or KG-THash makes Add
        /// throw, which ends in a failed HttpResponse.
        /// </summary>
        public static async Task<HttpResponse> HttpGet(string url, Dictionary<string, string> queries)
        {
            try
            {
                Dictionary<string, string> headers = new Dictionary<string, string>();
                headers.Add("User-Agent", "dalroren-" + ClientIdentify.GetAppVersion() + "-HttpGet");
                headers.Add("KG-RC", "0");
                headers.Add("KG-THash", "-");
                if (queries != null)
                {
                    foreach (var entry in queries)
                    {
                        headers.Add(entry.Key, entry.Value);
                    }
                }

                return await CefRequest(url, "GET", headers, null).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "URL:" + url);
                return new HttpResponse(ex.Message);
            }
        }

        /// <summary>
        /// Streams the response body into target_path and returns HttpResponse.Result, or false on
        /// an exception. FileMode.Create makes or truncates the file before the request is sent, so
        /// the file exists even when the download fails.
        /// </summary>
        public static async Task<bool> DownloadFile(string url, string target_path)
        {
            try
            {
                using (IRequest cef_request = CefSharp.Request.Create())
                {
                    cef_request.Url = url;
                    cef_request.Method = "GET";
                    cef_request.SetHeaderByName("User-Agent", "dalroren-" + ClientIdentify.GetAppVersion() + "-DownloadFile", overwrite: true);
                    cef_request.SetHeaderByName("KG-RC", "0", overwrite: true);
                    cef_request.SetHeaderByName("KG-THash", "-", overwrite: true);

                    using (System.IO.Stream file_stream = new System.IO.FileStream(target_path, System.IO.FileMode.Create))
                    {
                        TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var requestClient = new UrlRequestClient((IUrlRequest req, byte[] responseBody) => {
                            HttpResponse http_response = new HttpResponse(req, responseBody);
                            if (!http_response.Result)
                            {
                                Logger.Error("URL:" + url + ": 请求错误:" + http_response.ErrorMessage);
                            }

                            // Closing here flushes the file before the awaiting code resumes; the
                            // outer using then disposes an already closed stream.
                            file_stream.Close();
                            completionSource.TrySetResult(http_response.Result);
                        }, (IUrlRequest req, System.IO.Stream data) => {
                            // Drains each data stream in 1024-byte chunks and writes them straight
                            // to the file.
                            byte[] chunk = new byte[1024];
                            int readed = data.Read(chunk, 0, chunk.Length);
                            while (readed > 0)
                            {
                                file_stream.Write(chunk, 0, readed);
                                readed = data.Read(chunk, 0, chunk.Length);
                            }
                        });


                        // This await covers only creating the request on the CEF UI thread; the
                        // result arrives later through completionSource.
                        await Cef.UIThreadTaskFactory.StartNew(delegate
                        {
                            Core.ObjectFactory.CreateUrlRequest(cef_request, requestClient, Cef.GetGlobalRequestContext());
                        }).ConfigureAwait(true);

                        return await completionSource.Task.ConfigureAwait(true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "URL:" + url);
                return false;
            }
        }

        /// <summary>
        /// Core of every request. It sets headers with overwrite, attaches body_data as a single
        /// post element when non-empty, and finishes when the completion callback fires. A failed
        /// result is logged but still returned, and exceptions are not caught here.
        /// </summary>
        public static async Task<HttpResponse> CefRequest(string request_url, string Method, Dictionary<string, string> headers, byte[] body_data)
        {
            using (IRequest cef_request = CefSharp.Request.Create())
            {
                cef_request.Url = request_url;
                cef_request.Method = Method;

                if (headers != null)
                {
                    foreach (var entry in headers)
                    {
                        cef_request.SetHeaderByName(entry.Key, entry.Value, overwrite: true);
                    }
                }

                if (body_data != null && body_data.Length > 0)
                {
                    cef_request.InitializePostData();
                    IPostDataElement element = CefSharp.PostDataElement.Create();
                    element.Bytes = body_data;
                    cef_request.PostData.AddElement(element);
                }

                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the thread that calls the completion callback.
                TaskCompletionSource< HttpResponse> completionSource = new TaskCompletionSource<HttpResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

                // null is passed for the streaming callback, unlike DownloadFile, so only the
                // completion callback receives the body.
                var requestClient = new UrlRequestClient((IUrlRequest req, byte[] responseBody) =>
                {
                    HttpResponse http_response = new HttpResponse(req, responseBody);
                    if (!http_response.Result)
                    {
                        Logger.Error("URL:" + request_url + ": 请求错误:" + http_response.ErrorMessage);
                    }
                    completionSource.TrySetResult(http_response);
                }, null);

                await Cef.UIThreadTaskFactory.StartNew(delegate
                {
                    Core.ObjectFactory.CreateUrlRequest(cef_request, requestClient, Cef.GetGlobalRequestContext());
                }).ConfigureAwait(true);

                return await completionSource.Task.ConfigureAwait(true);
            }
        }
    }
}
