/*
 * Opens a verification page for an event id and a URL-encoded target URL, then waits for the page
 * to report back through external event 964. The outcome stays on the form, and the caller reads
 * it with HasResult and GetVerifyResult after the page has reported.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Web;

namespace dalroren.browser
{
    public class SSAWebForm : WebForm
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until a report carries a non-empty verify_data; it then holds that value under the
        /// key "VerifyData".
        /// </summary>
        private SortedList<string, string> result_;
        private bool has_result_;

        public SSAWebForm(String event_id, string url) : base("通用验证")
        {
            this.Width = 600;
            this.Height = 429;
            var target_url = "http://h5.verify.example/apps/verify-pc/dist/#/index/" + event_id + "/" + HttpUtility.UrlEncode(url);
            Browser.Address = target_url;
        }

        public bool HasResult()
        {
            return has_result_;
        }

        /// <summary>
        /// May return null even when HasResult is true, because a report without verify_data still
        /// counts as a result.
        /// </summary>
        public SortedList<string, string> GetVerifyResult()
        {
            return result_;
        }

        protected override bool OnExternalEvent(int id, string json, IJavascriptCallback javascriptCallback)
        {
            if (id == 964)
            {
                return ProcessSsaCodeResult(json);
            }
            return base.OnExternalEvent(id, json, javascriptCallback);
        }

        /// <summary>
        /// A report replaces the stored list only when verify_data is non-empty, but sets
        /// has_result_ in either case. The other fields are parsed and type-checked too, so a
        /// malformed status, for example, throws, is logged and leaves has_result_ unchanged.
        /// Returns true in every case.
        /// </summary>
        private bool ProcessSsaCodeResult(string json)
        {
            try
            {
                JObject response = JObject.Parse(json);
                JToken token;
                int status = 0;
                if (response.TryGetValue("status", out token))
                {
                    status = token.ToObject<int>();
                }
                int vtype = 0;
                if (response.TryGetValue("vType", out token))
                {
                    vtype = token.ToObject<int>();
                }
                int close_webview = 0;
                if (response.TryGetValue("close_webview", out token))
                {
                    close_webview = token.ToObject<int>();
                }
                string error_code = null;
                if (response.TryGetValue("error_code", out token))
                {
                    error_code = token.ToObject<string>();
                }
                string error_msg = null;
                if (response.TryGetValue("error_msg", out token))
                {
                    error_msg = token.ToObject<string>();
                }
                String verify_data = null;
                if (response.TryGetValue("verify_data", out token))
                {
                    verify_data = token.ToObject<string>();
                }
                if (!string.IsNullOrEmpty(verify_data))
                {
                    result_ = new SortedList<string, string>();
                    result_["VerifyData"] = verify_data;
                }
                has_result_ = true;
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return true;
        }
    }
}
