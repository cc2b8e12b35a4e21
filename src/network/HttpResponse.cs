/*
 * Wraps the outcome of a CefSharp URL request in one object. One constructor takes a thrown error
 * and marks the request failed with status -1; the other copies status, headers and a UTF-8
 * decoded body from a finished request. Result joins both checks into one success test, and
 * ErrorMessage is filled whenever that test fails.
 */
using CefSharp;
using System.Collections.Generic;

namespace dalroren.network {
    public class HttpResponse {

        /// <summary>
        /// http返回码为2xx且RequestStatus是Success
        /// </summary>
        public bool Result {
            get {
                // Both must hold: a 204 with Success is true, while a 304 or any status from a
                // failed request is false.
                return RequestStatus == UrlRequestStatus.Success && StatusCode >= 200 && StatusCode < 300;
            }
        }

        /// <summary>
        /// 返回头部
        /// </summary>
        public Dictionary<string, string> ResponseHearders { get; private set; }

        /// <summary>
        /// 请求状态
        /// </summary>
        public UrlRequestStatus RequestStatus { get; private set; }

        /// <summary>
        /// 错误代码
        /// </summary>
        public CefErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// 请求返回码
        /// </summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// 自定义错误消息（抛异常后会用到）
        /// </summary>
        public string ErrorMessage { get; private set; } = string.Empty;

        /// <summary>
        /// 状态码详细信息
        /// </summary>
        public string StatusText { get; private set; } = string.Empty;

        /// <summary>
        /// 请求返回的内容
        /// </summary>
        public string ResponseBody { get; private set; } = string.Empty;

        /// <summary>
        /// 执行过程中出现异常时的构造方法
        /// </summary>
        /// <param name="ErrorMessage">错误消息</param>
        public HttpResponse(string ErrorMessage) {
            RequestStatus = UrlRequestStatus.Failed;
            this.ErrorMessage = ErrorMessage;
            // -1 lies outside 200 to 299, so Result is always false for this case.
            StatusCode = -1;
        }

        /// <summary>
        /// 正常的构造方法
        /// </summary>
        /// <param name="req"></param>
        /// <param name="responseBody"></param>
        public HttpResponse(IUrlRequest req,byte[] responseBody) {
            if (null != req) {
                RequestStatus = req.RequestStatus;
                ErrorCode = req.Response.ErrorCode;
                StatusCode = req.Response.StatusCode;
                StatusText = req.Response.StatusText;
                // The body is decoded as UTF-8 whatever charset the server declared.
                ResponseBody = System.Text.Encoding.UTF8.GetString(responseBody);
                // Left null by the error constructor and when req is null, so callers must check
                // before reading it.
                ResponseHearders = new Dictionary<string, string>();
                if (null != req.Response.Headers) {
                    foreach (var t in req.Response.Headers.AllKeys) {
                        // Indexing the header collection gives one string per key, with repeated
                        // headers joined by commas.
                        ResponseHearders[t] = req.Response.Headers[t];
                    }
                }
                // Result is read here after all fields are set, so the message reflects the final
                // status.
                if (!Result) {
                    ErrorMessage = string.Format("RequestStatus:{0}, StatusCode：{1}，StatusText：{2}, ErrorCode:{3}",
                        RequestStatus, StatusCode, StatusText, ErrorCode);
                }
            }
        }
    }
}
