/*
 * Hosts a Chromium browser window that pages call into through a script bridge. The constructor
 * registers two SuperCallEvent objects, one async and one sync, that forward to OnSuperCallEvent
 * and then OnExternalEvent. Subclasses override OnExternalEvent to claim their own ids and pass
 * the rest to this base switch. Replies go back through the page's callback as JSON, and the
 * is_closing flag set by the Closing event stops replies once the window starts to close.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using dalroren.Base;
using dalroren.glob;
using System.Security.Policy;

namespace dalroren.browser
{
    /// <summary>
    /// Object exposed to page scripts; each method forwards to the owning form. SuperCall1,
    /// SuperCall2 and SuperCall match the shim's no-JSON, JSON-only and JSON-with-callback paths.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class SuperCallEvent
    {
        private SuperCallDelegate instance;

        public SuperCallEvent(SuperCallDelegate processer)
        {
            instance = processer;
        }

        public void SuperCall1(int id)
        {
            instance.OnSuperCallEvent(id, null, null);
        }

        public void SuperCall2(int id, string json)
        {
            instance.OnSuperCallEvent(id, json, null);
        }

        public void SuperCall(int id, string json, IJavascriptCallback javascriptCallback)
        {
            instance.OnSuperCallEvent(id, json, javascriptCallback);
        }

        public int GetVersion()
        {
            return instance.GetVersion();
        }
        public void close()
        {
            instance.CloseCurrentWindow();
        }
    }

    /// <summary>
    /// WebForm.xaml 的交互逻辑
    /// </summary>
    public partial class WebForm : CommonControl.KForm, SuperCallDelegate
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once the window begins closing and never cleared; the reply paths check it before
        /// calling back into the page.
        /// </summary>
        private bool is_closing = false;

        public WebForm(string title, string url)
        {
            this.InitializeComponent();
            this.Closing += WebForm_Closing;
            Title = title;
            Browser.RenderProcessMessageHandler = new CefRenderProcessMessageHandler();
            // Null keeps C# member names unchanged in script, so the shim's SuperCall1 and
            // GetVersion resolve; it is set before the objects are registered.
            Browser.JavascriptObjectRepository.NameConverter = null;

            // The async object answers through promises or callbacks. The sync one, registered
            // with isAsync false, lets the shim's external.GetVersion return a value directly.
            Browser.JavascriptObjectRepository.Register("CSSuperCall", new SuperCallEvent(this), true);
            Browser.JavascriptObjectRepository.Register("CSSuperCallSync", new SuperCallEvent(this), false);
            Browser.Address = url;
        }

        private void WebForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            is_closing = true;
        }

        public WebForm(string title) : this(title, "about:blank")
        { 
        }

        public void Navigate(string url)
        {
            Browser.Address = url;
        }

        /// <summary>
        /// Returns true when an id was handled and false for ids outside the listed cases. Close
        /// and resize change the window, so they are queued on the application dispatcher instead
        /// of running on the bridge's calling thread.
        /// </summary>
        protected virtual bool OnExternalEvent(int id, string json, IJavascriptCallback javascriptCallback)
        {
            switch ((SuperCall)id)
            {
                case SuperCall.SUPER_CALL_GET_USER_INFO:
                    return GetUserInfo(json, javascriptCallback);

                case SuperCall.SUPER_CALL_CLOSE_CURRENT_FORM:
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => { CloseForm(); }));
                    return true;

                case SuperCall.SUPER_CALL_CHARGING_FORM_CONTROL:
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => { ChangeWindowSize(json); }));
                    return true;

                case SuperCall.SUPER_CALL_GET_MACHINEID_AND_APPID:
                    return GetAppInfo(json, javascriptCallback);

                case SuperCall.SUPER_CALL_TRANSFER_REQUEST_GETMETHOD:
                    // Started without awaiting, so this case reports true before the request
                    // finishes; the page gets its answer later through the callback.
                    DoTransferRequest(json, javascriptCallback);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Fetches only absolute URLs whose host ends in ".example". A missing url or callback
        /// field throws on ToObject, which is logged and yields false. The body goes to the page
        /// callback only when the request succeeded and the window is not closing.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DoTransferRequest(string json, IJavascriptCallback javascriptCallback)
        {
            try
            {   
                JObject command = JObject.Parse(json);
                string URL = command.GetValue("url").ToObject<string>();
                if (URL == null || URL.Length == 0)
                    return false;
                // The client fetches for the page only from the program's own hosts.
                if (!Uri.TryCreate(URL, UriKind.Absolute, out Uri target) || !target.Host.EndsWith(".example"))
                    return false;
                string callback = command.GetValue("callback").ToObject<string>();
                if (callback == null || callback.Length == 0)
                    return false;
                var response = await dalroren.network.HttpRequester.HttpGet(URL, null);
                if(response.Result && javascriptCallback != null && !is_closing)
                {
                    javascriptCallback.ExecuteAsync(response.ResponseBody);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, json);
            }
            return false;
        }

        /// <summary>
        /// Replies with status 1, the machine id under both guid and mid, and a logined flag of 1
        /// or 0. The user fields are added only when a user is logged in. A missing callback field
        /// throws and is logged.
        /// </summary>
        private bool GetUserInfo(string json, IJavascriptCallback javascriptCallback)
        {
            try
            {
                JObject requester = JObject.Parse(json);
                string callback = requester.GetValue("callback").ToObject<string>();
                if (callback == null || callback.Length == 0)
                    return false;
                JObject response = new JObject();
                response.Add("status", 1);
                response.Add("error", "");
                response.Add("dfid", "-");
                response.Add("guid", HardwareIdentify.GetMachineID());
                response.Add("mid", HardwareIdentify.GetMachineID());
                bool logined = User.UserManager.Get().IsLogined;
                response.Add("logined", logined ? 1 : 0);
                if (logined)
                {
                    dalroren.User.UserInfo info = User.UserManager.Get().GetCurrentUser();
                    response.Add("username", info.Username);
                    response.Add("nickname", info.Nickname);
                    response.Add("kugouid", info.UserID);
                    response.Add("token", info.Token);
                    response.Add("VIPtype", info.VIPType);
                    response.Add("usrPic", info.UserPic);
                }
                if (javascriptCallback != null && !is_closing)
                {
                    javascriptCallback.ExecuteAsync(response.ToString());
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, json);
            }
            return false;
        }

        /// <summary>
        /// Same reply pattern as GetUserInfo, with the machine id under mid and uuid, plus the app
        /// id.
        /// </summary>
        private bool GetAppInfo(string json, IJavascriptCallback javascriptCallback)
        {
            try
            {
                JObject requester = JObject.Parse(json);
                string callback = requester.GetValue("callback").ToObject<string>();
                if (callback == null || callback.Length == 0)
                    return false;
                JObject response = new JObject();
                response.Add("status", 1);
                response.Add("mid", HardwareIdentify.GetMachineID());
                response.Add("appid", ClientIdentify.GetAppID());
                response.Add("dfid", "-");
                response.Add("uuid", HardwareIdentify.GetMachineID());
                if (javascriptCallback != null && !is_closing)
                {
                    javascriptCallback.ExecuteAsync(response.ToString());
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, json);
            }
            return false;
        }

        /// <summary>
        /// Keeps the window centered on its old position: shrinking from 600 to 400 wide moves Left
        /// by (600 - 400) / 2 = 100. The requested height gets 7 added before use, so 300 becomes
        /// 307. A missing width or height throws and is logged.
        /// </summary>
        private bool ChangeWindowSize(string json)
        {
            try
            {
                JObject requester = JObject.Parse(json);
                int width = requester.GetValue("width").ToObject<int>();
                int height = requester.GetValue("height").ToObject<int>() + 7;
                Left += (this.Width - width) / 2;
                Top += (this.Height - height) / 2;
                this.Width = (double)width;
                this.Height = (double)height;
                return true;
            }
            catch (System.Exception e)
            {
                Logger.Error(e, json);
            }
            return false;
        }

        /// <summary>
        /// Protected so subclasses can close the form from their own handlers.
        /// </summary>
        protected bool CloseForm()
        {
            Close();
            return true;
        }

        /// <summary>
        /// The bool from OnExternalEvent is dropped, so script callers learn of a failure only by
        /// not being called back.
        /// </summary>
        public void OnSuperCallEvent(int id, string json, IJavascriptCallback javascriptCallback)
        {
            OnExternalEvent(id, json, javascriptCallback);
        }

        public int GetVersion()
        {
            return dalroren.Base.ClientIdentify.GetAppVersion();
        }

        public void CloseCurrentWindow()
        {
            Close();
        }

        private static void SuppressScriptErrors(WebBrowser webBrowser, bool hide)
        {
            webBrowser.Navigating += (s, e) =>
            {
            };
        }

        /// <summary>
        /// Closing here also raises Closing, which sets is_closing.
        /// </summary>
        private void KButtonClose(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
