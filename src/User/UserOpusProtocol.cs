/*
 * Fetches and publishes a user's opus records over HTTP and holds the parsed result. RequestMyList
 * reads the first page, then keeps fetching later pages through ContinueRequestMyList while the
 * server reports more, with ParseListData appending each page into one UserOpus; IsNeedRefresh
 * lets callers limit refreshes to one per 30 seconds. Publishing is two posts: PublishOpus sends
 * the content with the user's credentials to one host and returns the server's data object, which
 * the caller then passes to InnerPublishOpus for the opus host. Server errors are read from
 * errcode and error, and GetUGCPublishErrorMsg maps publish codes to display text.
 */
using dalroren.Base;
using dalroren.network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace dalroren.User
{
    /// <summary>
    /// Parsed opus list for one user, plus the time it was last requested.
    /// </summary>
    public class UserOpus
    {
        /// <summary>
        /// Values match the numeric review_status the server sends, which ParseListData converts
        /// directly into this enum.
        /// </summary>
        public enum REVIEW_STATUS
        {
            NOT_SUBMIT = 0,//未提交
            APPROVING = 1,//审核中
            PASS = 2,//审核成功
            NOT_PASS = 3,//审核不通过
        };
        public enum SYNTHETIZE_STATUS
        {
            COMPOSING = 1,//制作中
            SUCCESS = 2,//制作完成
            FAILED = 3,//制作失败
        };
        public class Opus
        {
            public string title;
            public string released_time;
            public string created_time;

            public REVIEW_STATUS review_status;
        }
        public ulong user_id;
        public ulong total;
        /// <summary>
        /// Holds 1 while the server reports another page; RequestMyList keeps fetching until it
        /// changes.
        /// </summary>
        public int has_next;
        public List<Opus> opus;

        /// <summary>
        /// MinValue makes IsNeedRefresh return true until a real request time is stored.
        /// </summary>
        public DateTime request_time = DateTime.MinValue;

        #region "UGC CODE"
        /// <summary>
        /// Maps a publish error code to display text: listed codes first, then the ranges
        /// 40100–40199 and 71000–72999, then a generic message. For example, 40150 falls into the
        /// first range and 71500 into the second, while 40012 matches nothing and gets the generic
        /// text.
        /// </summary>
        public static string GetUGCPublishErrorMsg(int error_code)
        {
            switch (error_code)
            {
                case 20028:
                    return "需要风控验证，请联系客服";
                case 40001:
                    return "操作失败，请联系客服";
                case 40002:
                case 40003:
                case 40004:
                case 40005:
                case 40006:
                    return "帐号登录信息过期，请重新登录后再重试";
                case 40007:
                    return "帐号需要实名验证后才可以操作哦！";
                case 40008:
                case 40009:
                case 40010:
                    return "帐号需要实名验证后才可以操作哦！";
                case 40011:
                    return "帐号需要先绑定手机哦！";
                case 40013:
                    return "当前用户无权限查看请求内容！";
                case 40200:
                    return "调用敏感数据加解密错误，请稍后重试";
                case 40400:
                case 40402:
                    return "风控验证失败，请稍后重试";
                case 60001:
                    return "发布失败，请稍后重试";
                case 60002:
                    return "发布失败，请联系客服";
                default:
                    if (error_code >= 40100 && error_code <= 40199)
                    {
                        return "播放歌曲失败，请稍后重试";
                    }
                    if (error_code >= 71000 && error_code <= 72999)
                    {
                        return "作品或名称简介含敏感词，请修改后重试";
                    }
                    return "发布失败，请稍后重试";
            }
        }
        #endregion
    }
    public class UserOpusProtocol
    {
        private const string GSINGER_HOST = "https://works.example";
        private const string GSINGER_MY_LIST = "/v1/opus/my_list";

        private const string GSINGER_PUBLISH = "/v1/opus/publish_content";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public UserOpusProtocol()
        {
        }
        /// <summary>
        /// True when more than 30 seconds have passed since time: 31 seconds ago gives true,
        /// exactly 30 gives false, and a future time gives a negative interval and false.
        /// </summary>
        public static bool IsNeedRefresh(DateTime time)
        {
            var now = DateTime.Now;
            var refresh_interval = (now - time).TotalSeconds;
            return refresh_interval > 30;
        }

        /// <summary>
        /// Fetches page after page from the list endpoint and calls back at the end on every path.
        /// success reflects the first page; a later page that fails only stops the loop. error_code
        /// stays -1 when the HTTP call itself fails and becomes 0 when the server omits errcode.
        /// </summary>
        public async Task RequestMyList(UserInfo user_info, int page, OnRequestOpusFinished callback)
        {
            var success = false;
            int error_code = -1;
            string error = "";
            UserOpus user_opus = null;
            try
            {
                var body = new Dictionary<string, string>()
                {
                    {"page", page.ToString() },
                    {"token", user_info.Token},
                    {"userid", user_info.UserID.ToString() },
                    {"type", "0"},
                    {"source", "2"},
                };
                var rsp = await HttpRequester.HttpGetWithSignature(GSINGER_HOST + GSINGER_MY_LIST, body);
                if (rsp.Result)
                {
                    var jresult = JObject.Parse(rsp.ResponseBody);
                    JToken jToken;
                    // A response counts as successful only when status is present and equals 1.
                    if (!(jresult.TryGetValue("status", out jToken) && jToken.ToObject<int>() == 1))
                    {
                        error_code = jresult?.GetValue("errcode")?.ToObject<int>() ?? 0;
                        error = jresult?.GetValue("error")?.ToObject<string>() ?? "";
                        Logger.Error(GSINGER_HOST + GSINGER_MY_LIST + " get error_code:" + error_code + " error:" + error);
                    }
                    else if (jresult.TryGetValue("data", out jToken))
                    {
                        var jdata = jToken.ToObject<JObject>();
                        if (jdata != null)
                        {
                            user_opus = new UserOpus();
                            user_opus.user_id = user_info.UserID;

                            // The first page creates the UserOpus; later pages append to the same
                            // object.
                            success = ParseListData(jdata, ref user_opus);
                            // If page 1 and page 2 are both flagged is_next = 1 and page 3 is
                            // flagged 0, the loop fetches pages 2 and 3 and then stops.
                            while (user_opus.has_next == 1)
                            {
                                page++;
                                if (!(await ContinueRequestMyList(user_info, page, user_opus)))
                                {
                                    break;
                                }
                            }
                            // Records when this list was fetched, for the 30-second refresh check.
                            user_opus.request_time = DateTime.Now;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                success = false;
            }
            if (callback != null) callback(success, error_code, error, user_opus);
        }

        /// <summary>
        /// Fetches one further page into user_opus and returns whether it parsed.
        /// </summary>
        async Task<bool> ContinueRequestMyList(UserInfo user_info, int page, UserOpus user_opus)
        {
            var success = false;
            int error_code = -1;
            string error = "";

            try
            {
                var body = new Dictionary<string, string>()
                {
                    {"page", page.ToString() },
                    {"token", user_info.Token},
                    {"userid", user_info.UserID.ToString() },
                };
                var rsp = await HttpRequester.HttpGetWithSignature(GSINGER_HOST + GSINGER_MY_LIST, body);
                if (rsp.Result)
                {
                    var jresult = JObject.Parse(rsp.ResponseBody);
                    JToken jToken;
                    if (!(jresult.TryGetValue("status", out jToken) && jToken.ToObject<int>() == 1))
                    {
                        error_code = jresult?.GetValue("errcode")?.ToObject<int>() ?? 0;
                        error = jresult?.GetValue("error")?.ToObject<string>() ?? "";
                        Logger.Error(GSINGER_HOST + GSINGER_MY_LIST + " get error_code:" + error_code + " error:" + error);
                    }
                    else if (jresult.TryGetValue("data", out jToken))
                    {
                        var jdata = jToken.ToObject<JObject>();
                        if (jdata != null)
                        {
                            success = ParseListData(jdata, ref user_opus);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Reads total and is_next, then appends each object in list as an Opus, skipping
        /// non-object items. Returns true only when list is present as an array. A missing total,
        /// is_next or item field throws; the error is logged, the method returns false and the
        /// reference passed in is set to null.
        /// </summary>
        private bool ParseListData(JObject data_obj, ref UserOpus user_opus)
        {
            try
            {
                user_opus.total = data_obj.GetValue("total").ToObject<ulong>();
                user_opus.has_next = data_obj.GetValue("is_next").ToObject<int>();

                // Created once so pages after the first add to the same list.
                if(user_opus.opus == null)
                {
                    user_opus.opus = new List<UserOpus.Opus>();
                }

                JToken jtoken;
                if (data_obj.TryGetValue("list", out jtoken)) {
                    var list_jarray = jtoken.ToObject<JArray>();
                    if (list_jarray != null)
                    {
                        foreach (var item in list_jarray)
                        {
                            JObject jitem = item as JObject;
                            if (jitem != null)
                            {
                                UserOpus.Opus opus = new UserOpus.Opus();
                                opus.title = jitem.GetValue("title")    .ToObject<string>();
                                opus.released_time = jitem.GetValue("released_at")  .ToObject<string>();
                                opus.created_time = jitem.GetValue("created_at").ToObject<string>();
                                opus.review_status = jitem.GetValue("review_status").ToObject<UserOpus.REVIEW_STATUS>();
                                user_opus.opus.Add(opus);
                            }
                        }
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                user_opus = null;
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Posts {"data": data} with the user ID and token passed as the head list, and returns
        /// true only when the server answers with status 1.
        /// </summary>
        public async Task<bool> InnerPublishOpus(UserInfo user_info, JObject data)
        {
            var success = false;
            int error_code = -1;
            string error = "";
            try
            {
                var head = new SortedList<string, string>()
                {
                    {"userid", user_info.UserID.ToString() },
                    {"token", user_info.Token},
                };
                JObject request_info = new JObject() { { "data", data } };
                var jrequest = JsonConvert.SerializeObject(request_info);
                var rsp = await HttpRequester.HttpPost(GSINGER_HOST + GSINGER_PUBLISH, head, jrequest);
                if (rsp.Result)
                {
                    var jresult = JObject.Parse(rsp.ResponseBody);
                    JToken jToken;
                    if (!(jresult.TryGetValue("status", out jToken) && jToken.ToObject<int>() == 1))
                    {
                        error_code = jresult?.GetValue("errcode")?.ToObject<int>() ?? 0;
                        error = jresult?.GetValue("error")?.ToObject<string>() ?? "";
                        Logger.Error(PUBLISH_HOST + PUBLISH_OPUS + " get error_code:" + error_code + " error:" + error);
                    }
                    else 
                    {
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return success;
        }

        /// <summary>
        /// Host and path for the content step of publishing used by PublishOpus.
        /// </summary>
        private const string PUBLISH_HOST = "https://content.example";
        private const string PUBLISH_OPUS = "/v1/content/create";

        #region "OPUS"
        /// <summary>
        /// Builds the publish request from the user's credentials, the text fields and fixed type
        /// values, then lets CommandDataSerialize.GetPublishOpusData add the payload from data; if
        /// that returns false, nothing is sent. On success, the callback and the return value get
        /// the same data object. Other paths end with the callback getting failure and null, and
        /// the method returning null.
        /// </summary>
        public async Task<JObject> PublishOpus(CommandData data, UserInfo user_info, string title, string desc, string filename, OnPublishOpusFinished callback)
        {
            var success = false;
            int error_code = -1;
            string error = "";
            try
            {
                JObject info = new JObject();
                info.Add("appid", ClientIdentify.GetAppID());
                info.Add("userid", user_info.UserID);
                info.Add("token", user_info.Token);
                info.Add("biz", "gsinger_opus");
                info.Add("title", title);
                info.Add("desc", desc);
                info.Add("filename", filename);
                info.Add("opus_type", 1);
                info.Add("source", 2);
                if(CommandDataSerialize.GetPublishOpusData(data, ref info))
                {
                    var jrequest = JsonConvert.SerializeObject(info);
                    var rsp = await HttpRequester.HttpPost(PUBLISH_HOST + PUBLISH_OPUS, null, jrequest);
                    if (rsp.Result)
                    {
                        var jresult = JObject.Parse(rsp.ResponseBody);
                        JToken token;
                        if (!(jresult.TryGetValue("status", out token) && token.ToObject<int>() == 1))
                        {
                            // Without a status of 1, the server's errcode and error go to the
                            // callback; GetUGCPublishErrorMsg can turn that code into text.
                            error_code = jresult?.GetValue("errcode")?.ToObject<int>() ?? 0;
                            error = jresult?.GetValue("error")?.ToObject<string>() ?? "";
                            Logger.Error(PUBLISH_HOST + PUBLISH_OPUS + " get error_code:" + error_code + " error:" + error);
                        }
                        else if (jresult.TryGetValue("data", out token))
                        {
                            var data_jobj = token.ToObject<JObject>();
                            if (data_jobj != null)
                            {
                                success = true;
                                callback?.Invoke(success, error_code, error, data_jobj);
                                return data_jobj;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
           
            callback?.Invoke(success, error_code, error, null);
            return null;
        }
        #endregion
    }
}
