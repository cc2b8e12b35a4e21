/*
 * Shows a fixed-size login window whose page comes from an offline package shipped with the
 * program. On construction it wipes and re-extracts the package into the app-data Login folder and
 * navigates to its index.html. The page reports a login through external event 807. The form then
 * queues its own close and asks the user manager to log in with the received token, passing along
 * the constructor's callback.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using dalroren.glob;
using dalroren.Base;
using static dalroren.User.UserManager;
using System.Windows.Threading;

namespace dalroren.browser
{
    public class LoginWebForm : WebForm
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private OnUserChangedEventHandler callback_;
        /// <summary>
        /// Dispatcher of the thread that built the form, used to queue the close from script
        /// callbacks.
        /// </summary>
        private Dispatcher dispatcher_;
        // 二维码登录离线包
        private static string pack_name = "login_6c8bbd29b35a1450c8383fd577cd7bf6_1656059259.bin";

        public LoginWebForm() : base("")
        {
            dispatcher_ = Dispatcher.CurrentDispatcher;
            callback_ = null;
            this.Width = 338;
            this.Height = 303;
            LoadResource();
        }

        public LoginWebForm(OnUserChangedEventHandler callback) : base("")
        {
            dispatcher_ = Dispatcher.CurrentDispatcher;
            callback_ = callback;
            this.Width = 338;
            this.Height = 303;
            LoadResource();
        }

        /// <summary>
        /// The folder is deleted and recreated so no files from an earlier extraction remain. If
        /// unzipping fails, the address is left untouched and the page stays at the about:blank set
        /// by the base constructor. Any exception is logged.
        /// </summary>
        private void LoadResource()
        {
            try
            {
                string resourcePath = Path.Combine(PathUtil.GetAppDataPath("package"), "Login");
                DirectoryInfo restour = new DirectoryInfo(resourcePath);
                if (restour.Exists)
                {
                    restour.Delete(true);
                }

                if (!restour.Exists)
                {
                    restour.Create();
                }

                // The package is looked up under Resources\pack beside the running executable.
                var pack_path = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Resources", "pack", pack_name);
                OfflinePackageArchive zip = new OfflinePackageArchive();
                bool result = zip.UnZip(pack_path, null, resourcePath);

                if (result == true)
                {
                    var target_path = Path.Combine(resourcePath, "index.html");
                    Browser.Address = target_path;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }


        protected override bool OnExternalEvent(int id, string json, IJavascriptCallback javascriptCallback)
        {
            if (id == 807)
            {
                return OnQrcodeLogin(json, javascriptCallback);
            }
            return base.OnExternalEvent(id, json, javascriptCallback);
        }

        /// <summary>
        /// Requires both userid and token. Without either, or on a parse failure such as a negative
        /// or non-numeric userid, it returns false and nothing else happens. username defaults to
        /// empty and AutoLogin to true unless auto_login says otherwise.
        /// </summary>
        private bool OnQrcodeLogin(string json, IJavascriptCallback javascriptCallback)
        {
            try
            {
                dalroren.User.UserInfo user = new dalroren.User.UserInfo();
                JObject response = JObject.Parse(json);
                JToken token;
                if (response.TryGetValue("userid", out token))
                {
                    user.UserID = token.ToObject<UInt64>();
                    if (response.TryGetValue("token", out token))
                    {
                        user.Token = response.GetValue("token").ToObject<string>();
                        user.Username = response.Value<string>("username") ?? "";
                        user.AutoLogin = true;
                        if (response.TryGetValue("auto_login", out token))
                        {
                            user.AutoLogin = token.ToObject<bool>();
                        }
                       
                        // The close is only queued, so the login request below starts first on the
                        // calling thread. callback_ is null when the parameterless constructor was
                        // used.
                        dispatcher_.BeginInvoke(DispatcherPriority.Input, (Action)(() => { CloseForm(); }));

                        dalroren.User.UserManager.Get().RequestLoginByToken(user, callback_);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }

            return false;
        }
    }
}
