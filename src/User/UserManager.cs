/*
 * Keeps the single app-wide login state: a persisted history of known accounts, the current user,
 * and a per-user cache of opus lists. Init loads the history file and may start a token login for
 * the entry marked for auto login. Password, mobile-code and token logins all end in
 * OnRequestLoginFinished, which updates and saves the history, posts a statistic, then updates
 * IsLogined and raises the change events on the captured dispatcher. Quit writes the history back.
 * Opus list refreshes and publishing go through a UserOpusProtocol created on first use, and their
 * results are also reported on that dispatcher.
 */
using Newtonsoft.Json.Linq;
using System; 
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Text;
using dalroren.network;
using dalroren.browser;
using dalroren.Base;
using dalroren.Statistics;

namespace dalroren.User
{
    public class UserManager : INotifyPropertyChanged
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created during type initialization, so the constructor runs on whichever thread first
        /// touches UserManager and captures that thread's dispatcher.
        /// </summary>
        static private UserManager manager_ = new UserManager();

        /// <summary>
        /// Created in Init; login, logout and mobile-code requests all dereference it, so Init must
        /// run before any of them.
        /// </summary>
        private UserProtocol protocol_;
        /// <summary>
        /// Set in OnRequestLoginFinished on the callback's thread before IsLogined is updated on
        /// the dispatcher, so for a short time the two can disagree.
        /// </summary>
        private UserInfo current_user_;
        private Dispatcher dispatcher_;
        private bool is_logined_ = false;

        /// <summary>
        /// Created on first use by RequestUserOpus or PublishUserOpus.
        /// </summary>
        private UserOpusProtocol opus_protocol_ = null;

        public delegate void OnUserChangedEventHandler(bool success, int error_code, string error, UserInfo user_info);
        public event OnUserChangedEventHandler OnUserChangedEvent;
        /// <summary>
        /// Holds a caller's callback that is added to OnUserChangedEvent for one token login and
        /// removed again after that login's result has been raised.
        /// </summary>
        public event OnUserChangedEventHandler oneShotLoginEventHandler_;

        public delegate void OnLoginFailedEventHandler(int error_code, string error, UserInfo user_info);
        /// <summary>
        /// Raised after OnUserChangedEvent, and only for failed logins.
        /// </summary>
        public event OnLoginFailedEventHandler OnLoginFailedEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        public delegate void OnUserOpusEventHandler(bool success, int error_code, string error, UserOpus user_opus);
        /// <summary>
        /// Raised on the dispatcher after each opus list request, whether or not it succeeded.
        /// </summary>
        public event OnUserOpusEventHandler OnUserOpusRefreshEvent;

        #region "ErrorCode"
        /// <summary>
        /// Maps a login error code to display text. Codes without a case fall through to a generic
        /// message, which includes the number only when it is positive: 12345 gives the generic
        /// text followed by " - 12345", while -1 gives the text alone.
        /// </summary>
        public static string GetLoginErrorText(int error_code)
        {
            switch((LoginErrorCode)error_code)
            {
                case LoginErrorCode.LOGIN_SERVER_BUSY:
                    return "服务器繁忙";
                case LoginErrorCode.LOGIN_INVALID_ID:
                case LoginErrorCode.LOGIN_FORBIDDEN_ID:
                    return "无效ID";
                case LoginErrorCode.LOGIN_TOKEN_INVALID:
                case LoginErrorCode.LOGIN_TOKEN_EXPIRED:
                    return "用户信息过期";
                case LoginErrorCode.LOGIN_VARIFICATION_CODE_EXPIRED:
                    return "验证码过期";
                case LoginErrorCode.LOGIN_VERIFICATION_CODE_ERROR:
                    return "验证码错误";
                case LoginErrorCode.LOGIN_ERROR_PASSWORD_AND_VERIFICATION_CODE_REQUIRED:
                case LoginErrorCode.LOGIN_ERROR_PASSWORD:
                    return "密码错误";
                case LoginErrorCode.LOGIN_ERROR_NO_USER:
                    return "用户不存在";
                case LoginErrorCode.LOGIN_VERIFICATION_CODE_REQUIRED:
                    return "请输入验证码";
                case LoginErrorCode.LOGIN_USER_EXIST:
                case LoginErrorCode.LOGIN_EMAIL_EXIST:
                case LoginErrorCode.LOGIN_MOBILE_EXIST:
                    return "用户已存在";
                case LoginErrorCode.LOGIN_OPERATE_FREQUENTLY:
                    return "操作过于频繁，请稍后再试";
                case LoginErrorCode.LOGIN_DEVICE_MULTI_BIND:
                    return "手机号已被占用";
                case LoginErrorCode.LOGIN_OPERATE_VERIFICATION_CODE_REQUIRED:
                    return "本次操作需要滑动验证码";
                case LoginErrorCode.LOGIN_NEW_DEVICE:
                    return "终端新设备，需要短信二次校验";
                case LoginErrorCode.LOGIN_BIND_MOBILE_REQUIRED:
                    return "未绑定手机,需要绑定手机才能登录";
                case LoginErrorCode.LOGIN_ACCOUNT_VERIFICATION_FAILED:
                    return "验证失败，请重新登录帐号";
                case LoginErrorCode.LOGIN_ERROR_ACCOUNT_PASSWORD:
                    return "用户名或密码不正确";
            }

            if (error_code > 0)
            {
                return "很抱歉，访问出错，请稍后再试 - " + error_code;
            }
            else
            {
                return "很抱歉，访问出错，请稍后再试";
            }
        }
        #endregion
        /// <summary>
        /// Get and Instance return the same singleton.
        /// </summary>
        public static UserManager Get()
        {
            return manager_;
        }

        public static UserManager Instance
        {
            get { return manager_; }
        }

        private UserManager()
        {
            // CurrentDispatcher belongs to the calling thread, so login dialogs and event
            // callbacks posted through dispatcher_ run on the thread that first used this class;
            // that needs to be the UI thread.
            dispatcher_ = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// Must be called before any request, because it creates protocol_, and LoadHistory may
        /// immediately start a token login that uses it. Returns true in every case.
        /// </summary>
        public bool Init()
        {
            protocol_ = new UserProtocol();
            LoadHistory();
            return true;
        }

        /// <summary>
        /// Persists the in-memory history, including the token kept for an auto-login entry.
        /// </summary>
        public void Quit()
        {
            SaveHistory();
        }

        public bool IsLogined
        {
            get { return is_logined_; }
            // The private setter raises PropertyChanged so bindings update; OnRequestLoginFinished
            // calls it on the dispatcher, RequestLogout on its own continuation.
            private set 
            { 
                is_logined_ = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsLogined"));
            }
        }

        /// <summary>
        /// When already logged in, calls back synchronously with the current user and returns
        /// false. Otherwise it queues the login dialog on the dispatcher and returns true at once,
        /// before the dialog appears; the dialog receives the callback.
        /// </summary>
        public bool ShowLoginFormIfNeed(OnUserChangedEventHandler callback)
        {
            if(UserManager.Get().IsLogined)
            {
                callback?.Invoke(true, 0, "", current_user_);
                return false;
            }

            dispatcher_.BeginInvoke(DispatcherPriority.Input, new Action( () => {
                var login_form = new LoginWebForm(callback);
                login_form.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Owned by the main window so CenterOwner has a window to center on; ShowDialog
                // blocks inside the queued action until the dialog closes.
                login_form.Owner = Application.Current.MainWindow;
                login_form.ShowDialog();
            }));

            return true;
        }

        public UserInfo GetCurrentUser()
        {
            return current_user_;
        }

        public UserOpus GetCurrentUserOpus()
        {
            // Checks IsLogined first, so a user set by a login whose dispatcher update hasn't run
            // yet still gets null.
            if(IsLogined && user_opus_.ContainsKey(current_user_.UserID))
            {
                return user_opus_[current_user_.UserID];
            }

            return null;
        }
        
        /// <summary>
        /// Known accounts keyed by user ID, so enumeration, the list from GetLoginHistory and
        /// DeleteHistory's index all follow ascending ID order.
        /// </summary>
        private SortedList<ulong, UserInfo> history_ = new SortedList<ulong, UserInfo>();

        private void LoadHistory()
        {
            try
            {
                // Reads the same file SaveHistory writes. Any error while opening or parsing is
                // logged and leaves history_ with whatever was read up to that point.
                var file = new FileInfo(PathUtil.GetUserHistoryPath() + "\\user.bin");
                if(file.Exists)
                {
                    using(var fs = file.OpenRead())
                    {
                        using (var sr = new StreamReader(fs, Encoding.UTF8))
                        {
                            var reader = new JsonTextReader(sr);
                            if(reader != null)
                            {
                                var configRoot = JToken.Load(reader) as JObject;
                                if(configRoot != null)
                                {
                                    JToken jToken;
                                    if (configRoot.TryGetValue("users", out jToken))
                                    {
                                        var users_jarray = jToken.ToObject<JArray>();
                                        if (users_jarray != null)
                                        {
                                            UserInfo auto_login_user = null;
                                            for (var i = 0; i < users_jarray.Count; i++)
                                            {
                                                // A null entry stops reading the rest of the array,
                                                // whereas a missing field skips just that entry.
                                                var user_obj = users_jarray[i].ToObject<JObject>();
                                                if (user_obj == null)
                                                {
                                                    break;
                                                }

                                                try
                                                {
                                                    UserInfo user_info = new UserInfo();
                                                    // Entries without a user ID or a user name are
                                                    // skipped.
                                                    if (!user_obj.TryGetValue("userid", out jToken)) continue;
                                                    user_info.UserID = jToken.ToObject<ulong>();
                                                    if (!user_obj.TryGetValue("username", out jToken)) continue;
                                                    user_info.Username = jToken.ToObject<string>();
                                                    if (user_obj.TryGetValue("auto_login", out jToken)) { user_info.AutoLogin = jToken.ToObject<bool>(); }
                                                    if (user_obj.TryGetValue("last_login", out jToken)) { user_info.LastLogin = jToken.ToObject<bool>(); }
                                                    // An auto-login entry with no stored token is
                                                    // downgraded to manual, since a token login needs
                                                    // it.
                                                    if (user_info.AutoLogin)
                                                    {
                                                        if (user_obj.TryGetValue("token", out jToken)) { user_info.Token = user_obj.GetValue("token").ToObject<string>(); }
                                                        else { user_info.AutoLogin = false; }
                                                    }
                                                    // Assigning by key means a repeated user ID keeps
                                                    // the later entry.
                                                    history_[user_info.UserID] = user_info;

                                                    // If several entries are marked, the last one in
                                                    // file order wins; files written by SaveHistory list
                                                    // entries by ascending ID.
                                                    if(user_info.AutoLogin) { auto_login_user = user_info; }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logger.Error(ex);
                                                }
                                            }

                                            if(auto_login_user != null)
                                            {
                                                // Closes the file before logging in, because the
                                                // login result ends in SaveHistory, which deletes
                                                // and rewrites this same file.
                                                fs.Close();
                                                // Passes no callback, so the result reaches only
                                                // OnUserChangedEvent subscribers.
                                                RequestLoginByToken(auto_login_user, null);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void SaveHistory()
        {
            try
            {
                var file = new FileInfo(PathUtil.GetUserHistoryPath() + "\\user.bin");
                // Deleting first matters because OpenWrite doesn't truncate, so a shorter new
                // document would leave old bytes after it. An empty history therefore leaves no
                // file at all.
                if (file.Exists) { file.Delete(); }
                if (history_.Count == 0) { return; }

                using (var fs = file.OpenWrite())
                {
                    using(var sr = new StreamWriter(fs, Encoding.UTF8))
                    {
                        var writer = new JsonTextWriter(sr);
                        if (writer != null)
                        {
                            writer.WriteStartObject();
                            writer.WritePropertyName("users");
                            writer.WriteStartArray();

                            foreach (var kv in history_)
                            {
                                writer.WriteStartObject();
                                writer.WritePropertyName("userid"); writer.WriteValue(kv.Value.UserID);
                                writer.WritePropertyName("username"); writer.WriteValue(kv.Value.Username);
                                writer.WritePropertyName("auto_login"); writer.WriteValue(kv.Value.AutoLogin);
                                writer.WritePropertyName("last_login"); writer.WriteValue(kv.Value.LastLogin);
                                // The token is written only for auto-login entries, matching how
                                // LoadHistory reads it back.
                                if (kv.Value.AutoLogin) { writer.WritePropertyName("token"); writer.WriteValue(kv.Value.Token); }
                                writer.WriteEndObject();
                            }

                            writer.WriteEndArray();
                            writer.WriteEndObject();
                            writer.Flush();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Removes by position in ascending-ID order, the same order GetLoginHistory returns. Only
        /// indexes from 1 to Count - 1 are acted on; any other value returns without change.
        /// </summary>
        public void DeleteHistory(int to_delete)
        {
            if (to_delete <= 0 || to_delete >= history_.Count) { return; }
            history_.RemoveAt(to_delete);
        }

        /// <summary>
        /// Returns user names in history order and sets selected to the index of the entry marked
        /// LastLogin, leaving the caller's value if none is marked. For example, IDs 5, 9 and 12
        /// with 9 marked give selected = 1.
        /// </summary>
        public List<string> GetLoginHistory(ref int selected)
        {
            var userlist = new List<string>();
            var index = 0;
            foreach (var kv in history_) 
            {
                userlist.Add(kv.Value.Username);
                if(kv.Value.LastLogin) { selected = index;}
                index++;
            }

            return userlist;
        }

        /// <summary>
        /// Returns the first entry in ID order with LastLogin set, or null.
        /// </summary>
        public UserInfo GetLastLoginUser()
        {
            foreach (var kv in history_)
            {
                if(kv.Value.LastLogin)
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the callback as the one-shot handler and subscribes it, so it fires through
        /// OnUserChangedEvent on the dispatcher and is then unsubscribed. A null callback sets the
        /// stored handler to null.
        /// </summary>
        public void RequestLoginByToken(UserInfo user_info, OnUserChangedEventHandler callback)
        {
            oneShotLoginEventHandler_ = callback;
            if (callback != null) OnUserChangedEvent += callback;

            LoginRequest login_request = new LoginRequest();
            login_request.UserID = user_info.UserID;
            login_request.Username = user_info.Username;
            login_request.Token = user_info.Token;
            login_request.AutoLogin = user_info.AutoLogin;

            protocol_.RequestLoginByToken(login_request, (bool success, int error_code, string error, UserInfo info) =>
            {
                OnRequestLoginFinished(login_request, success, error_code, error, info);
            });
        }

        /// <summary>
        /// Sends the user name with the password passed through Encryptor.MD5String; the plain
        /// password is not put in the request. The callback runs after OnRequestLoginFinished but
        /// before the events that method queues on the dispatcher. Returns true even when the
        /// request throws, so the result says nothing about success.
        /// </summary>
        public async Task<bool> RequestLoginByPassword(string username, string password, bool auto_login, OnRequestLoginFinished callback)
        {
            try
            {
                LoginRequest login_request = new LoginRequest();
                login_request.Username = username;
                login_request.EncodedPassword = Encryptor.MD5String(password);
                login_request.AutoLogin = auto_login;

                await protocol_.RequestLoginByPassword(login_request, (bool success, int error_code, string error, UserInfo user_info) =>
                {
                    OnRequestLoginFinished(login_request, success, error_code, error, user_info);
                    if (callback != null) callback(success, error_code, error, user_info);
                });

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return true;
        }
        
        /// <summary>
        /// Same flow as the password login, with the mobile number and SMS code in place of
        /// credentials; it also returns true on every path.
        /// </summary>
        public async Task<bool> RequestLoginByMobileCode(string mobile, string code, bool auto_login, OnRequestLoginFinished callback)
        {
            try
            {
                LoginRequest login_request = new LoginRequest();
                login_request.MobileNumber = mobile;
                login_request.MsgCode = code;
                login_request.AutoLogin = auto_login;

                await protocol_.RequestLoginByMobileCode(login_request, (bool success, int error_code, string error, UserInfo user_info) =>
                {
                    OnRequestLoginFinished(login_request, success, error_code, error, user_info);
                    if (callback != null) callback(success, error_code, error, user_info);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return true;
        }

        /// <summary>
        /// Marks only the given user as last login and clears both LastLogin and AutoLogin on every
        /// other entry, so at most one history entry stays set for auto login at the next start.
        /// </summary>
        void SetLastLogin(UserInfo user_info)
        {
            foreach(var item in history_)
            {
                if(user_info.UserID == item.Value.UserID)
                {
                    item.Value.LastLogin = true;
                }
                else
                {
                    item.Value.LastLogin = false;
                    item.Value.AutoLogin = false;
                }
            }
        }

        /// <summary>
        /// Common end of all login paths. On failure the known user's AutoLogin is turned off, so
        /// that token isn't tried again at startup; on success the returned info replaces the
        /// history entry and becomes the last login. History is saved and the statistic posted on
        /// the calling thread, then IsLogined and the events are handled on the dispatcher.
        /// </summary>
        void OnRequestLoginFinished(LoginRequest request, bool success, int error_code, string error, UserInfo user_info)
        {
            // A failed login clears the current user even if someone was logged in before.
            current_user_ = success ? user_info : null;
            if (!success && user_info != null)
            {
                if (history_.ContainsKey(user_info.UserID))
                {
                    history_[user_info.UserID].AutoLogin = false;
                }
            }
            else if (user_info != null)
            {
                history_[user_info.UserID] = user_info;
                SetLastLogin(user_info);
            }
            SaveHistory();

            OnStat(request, success);

            dispatcher_.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // A successful result whose UserID is 0 still counts as not logged in.
                IsLogined = current_user_ != null && current_user_.UserID != 0;
                OnUserChangedEvent?.Invoke(success, error_code, error, user_info);
                if(!success) OnLoginFailedEvent?.Invoke(error_code, error, user_info);
                
                // Removing the handler here, after the event has fired, is what makes the
                // token-login callback one-shot.
                if(oneShotLoginEventHandler_ != null) { OnUserChangedEvent -= oneShotLoginEventHandler_; oneShotLoginEventHandler_ = null; }
            }));
        }

        /// <summary>
        /// Runs the request through delegate BeginInvoke so it starts off the caller's thread. The
        /// method returns true before the code is requested, and the outcome reaches only the
        /// callback.
        /// </summary>
        public bool RequestMobileCode(string mobile, OnRequestMobileCodeFinished callback)
        {
            new Action(async () => {
                try
                {
                    LoginRequest login_request = new LoginRequest();
                    login_request.MobileNumber = mobile;
                    await protocol_.RequestMobileCode(login_request, callback);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }).BeginInvoke(null, null);

            return true;
        }

        /// <summary>
        /// Logs out locally whatever the server does: auto login is turned off and saved,
        /// current_user_ is cleared before awaiting, and IsLogined plus a success event with a null
        /// user follow even if the request throws. With no current user it returns at once without
        /// raising anything.
        /// </summary>
        public async Task<bool> RequestLogout()
        {
            if (current_user_ == null) return true;

            try
            {
                LoginRequest request = new LoginRequest();
                request.UserID = current_user_.UserID;
                request.Token = current_user_.Token;
                request.ServerTime = current_user_.ServerTime;
                if (history_.ContainsKey(current_user_.UserID))
                {
                    history_[current_user_.UserID].AutoLogin = false;
                    SaveHistory();
                }

                current_user_ = null;
                await protocol_.RequestLogout(request);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            
            IsLogined = false;
            // Raised on the continuation's context rather than through dispatcher_.
            OnUserChangedEvent?.Invoke(true, 0, "", null);
            return true;
        }

        /// <summary>
        /// Cached opus lists keyed by user ID; an entry is replaced only by a successful response.
        /// </summary>
        private SortedList<ulong, UserOpus> user_opus_ = new SortedList<ulong, UserOpus>();

        /// <summary>
        /// Fetches page 1 of the current user's opus list unless a cached copy was requested within
        /// the last 30 seconds. The returned task isn't awaited; results arrive through
        /// OnOpusRequestFinished.
        /// </summary>
        public void RequestUserOpus()
        {
            if (opus_protocol_ == null) { opus_protocol_ = new UserOpusProtocol(); }
            if (!IsLogined || current_user_ == null) { return; }
            if (!user_opus_.ContainsKey(current_user_.UserID) || UserOpusProtocol.IsNeedRefresh(user_opus_[current_user_.UserID].request_time))
            {
                // Stamping the time before the request stops repeated calls within the next 30
                // seconds from starting duplicate fetches.
                if (user_opus_.ContainsKey(current_user_.UserID)) { user_opus_[current_user_.UserID].request_time = DateTime.Now; }
                opus_protocol_.RequestMyList(current_user_, 1, OnOpusRequestFinished);
            }
        }

        /// <summary>
        /// Publishes in two steps: PublishOpus posts the content and returns the server's data,
        /// which is then forwarded with InnerPublishOpus. That second task isn't awaited, so the
        /// returned object and the callback reflect only the first step. Returns null when not
        /// logged in.
        /// </summary>
        public async Task<JObject> PublishUserOpus(CommandData data, string title, string desc, string filename, OnPublishOpusFinished callback)
        {
            if (opus_protocol_ == null) { opus_protocol_ = new UserOpusProtocol(); }
            if (!IsLogined || current_user_ == null) { return null; }
            var result = await opus_protocol_.PublishOpus(data, current_user_, title, desc, filename, callback);
            if(result != null) { opus_protocol_.InnerPublishOpus(current_user_, result); }
            return result;
        }

        /// <summary>
        /// Stores successful results under the ID carried in the result. It raises
        /// OnUserOpusRefreshEvent on the dispatcher in every case, with a null opus on failure.
        /// </summary>
        void OnOpusRequestFinished(bool success, int error_code, string error, UserOpus user_opus)
        {
            if (success)
            {
                user_opus_[user_opus.user_id] = user_opus;
            }

            dispatcher_.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                OnUserOpusRefreshEvent?.Invoke(success, error_code, error, user_opus);
            }));
        }

        #region "Statistics"
        /// <summary>
        /// Posts one login statistic recording success or failure and whether the login was
        /// automatic or manual.
        /// </summary>
        void OnStat(LoginRequest request, bool success)
        {
            var extend = new Dictionary<string, string>();
            extend.Add("fs", success ? "成功" : "失败");
            extend.Add("ivar1", request.AutoLogin ? "自动" : "手动");
            StatisticsService.GetInstance().Post(StatisticsID.UserLogin, "登录", "登录", null, extend);
        }
        #endregion
    }
}
