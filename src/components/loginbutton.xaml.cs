/*
 * Shows the signed-in user's state and a hover panel with the avatar, nickname and works count,
 * driven by events from the UserManager singleton. The constructor subscribes to the user-changed,
 * login-failed and works-refresh events before calling Init, so results raised during Init reach
 * this control. A successful user change downloads the avatar on a background delegate and hands
 * the bytes to the UI dispatcher captured in the constructor. Hovering drives two one-shot
 * half-second timers that open and close the panel. Each timeout is checked again on the UI thread
 * against the time its timer last started. Clicks log in, offer logout, open the works record or
 * raise PublicOpus.
 */
using dalroren.CommonControl;
using dalroren.User;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace dalroren.components
{
    /// <summary>
    /// LoginButton.xaml 的交互逻辑
    /// </summary>
    public partial class LoginButton : System.Windows.Controls.UserControl
    {
        public event EventHandler PublicOpus;

        public LoginButton()
        {
            // The dispatcher of the constructing thread; timer and download callbacks post their
            // UI work to it.
            dispatcher_ = Dispatcher.CurrentDispatcher;
            InitializeComponent();

            UserManager.Get().OnUserChangedEvent += OnUserChanged;
            UserManager.Get().OnLoginFailedEvent += OnLoginFailed;
            UserManager.Get().OnUserOpusRefreshEvent += OnUserOpusRefreshEvent;

            // Captures the header image from the markup before Init can replace it. It is restored
            // on logout, on login failure and when the avatar download fails.
            default_image_ = UserHeader.Source;

            UserManager.Get().Init();
        }

        private void OnUserOpusRefreshEvent(bool success, int error_code, string error, UserOpus user_opus)
        {
            // A failed refresh keeps the previously shown works count.
            if (success)
            {
                user_opus_ = user_opus;
                UpdateUserOpus();
            }
        }

        private void UpdateUserOpus()
        {
            if (user_opus_ != null)
            {
                WroksCount.Text = user_opus_.total.ToString() + "个作品";
            }
            else
            {
                WroksCount.Text = "";
            }
        }

        private void OnLoginFailed(int error_code, string error, UserInfo user_info)
        {
            UserHeader.Source = default_image_;
            UserName.Text = "未登录";

            KMessageBox dialog = new KMessageBox(UserManager.GetLoginErrorText(error_code), "登录失败",
                            KMessageBox.Button.YesNo)
            {
                YesButtonContent = "重新登录",
                NoButtonContent = "知道了",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();

            // The code treats a result of 0 as the choice to log in again and reopens the login
            // form.
            if ((int)dialog.result == 0)
            {
                UserManager.Get().ShowLoginFormIfNeed(null);
            }
        }

        private void OnUserChanged(bool success, int error_code, string error, UserInfo user_info)
        {
            // The works count is requested only when the user has a picture URL, because the
            // request sits inside that check.
            if (success && user_info != null)
            {
                UserName.Text = "发布作品";
                UserInfoName.Text = user_info.Nickname;
                if (user_info.UserPic != null)
                {
                    // The avatar is fetched through the delegate's BeginInvoke, which runs it on a
                    // thread-pool thread on .NET Framework. The lambda uses the captured user_info
                    // rather than its own parameter.
                    new Action<UserInfo>((t) =>
                    {
                        try
                        {
                            const int chunk_size = 100;
                            Uri uri = new Uri(user_info.UserPic);
                            var request = WebRequest.Create(uri);
                            // A timeout of -1 means the request waits indefinitely.
                            request.Timeout = -1;
                            using (var response = request.GetResponse())
                            using (BinaryReader reader = new BinaryReader(response.GetResponseStream()))
                            {
                                // The whole response is copied into memory in 100-byte reads, so
                                // the bitmap can be built later on the UI thread after the
                                // response is closed.
                                MemoryStream memoryStream = new MemoryStream();

                                byte[] bytes = new byte[chunk_size];
                                int next = reader.Read(bytes, 0, chunk_size);
                                while (next > 0)
                                {
                                    memoryStream.Write(bytes, 0, next);
                                    next = reader.Read(bytes, 0, chunk_size);
                                }
                                dispatcher_.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
                                {
                                    user_image_ = new BitmapImage();
                                    user_image_.BeginInit();
                                    // The stream is rewound to the start before decoding, because
                                    // copying left its position at the end.
                                    memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                                    user_image_.StreamSource = memoryStream;
                                    user_image_.EndInit();
                                    UserHeader.Source = user_image_;
                                    UserImage.Source = user_image_;
                                }));
                            }

                        }
                        catch (Exception exp)
                        {
                            // Any failure in the URL, download or copy resets both images to the
                            // default and is logged.
                            dispatcher_.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
                            {
                                UserHeader.Source = default_image_;
                                UserImage.Source = default_image_;
                            }));
                            Logger.Error(exp);
                        }
                    }).BeginInvoke(user_info, null, null);// 头像

                    UserManager.Get().RequestUserOpus();// 作品信息
                }
            }
            else
            {
                UserHeader.Source = default_image_;
                UserName.Text = "未登录";
            }
        }

        private void Login_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            UserManager.Get().ShowLoginFormIfNeed(null);
        }

        private void UserControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ShowLoginFormIfNeed returning false is taken to mean a user is already signed in, so
            // a click offers logout instead.
            if (!UserManager.Get().ShowLoginFormIfNeed(null))
            {
                KMessageBox dialog = new KMessageBox("退出后就不能导出和发布作品啦", "",
                                KMessageBox.Button.YesNo)
                {
                    YesButtonContent = "退出登录",
                    NoButtonContent = "不了",
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.MainWindow
                };
                dialog.ShowDialog();

                if ((int)dialog.result == 0)
                {
                    UserManager.Get().RequestLogout();
                }
            }
        }

        private void UserControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The panel can open only for a signed-in user. The close timer is always stopped, so
            // moving back in from the panel keeps it open.
            if (UserManager.Get().IsLogined)
            {
                mouse_in_ = true;
                StartOpenTimer();
            }
            StopCloseTimer();
        }

        private void UserControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving does not stop the open timer; mouse_in_ being false is what stops a pending
            // open.
            mouse_in_ = false;
            StartCloseTimer();
        }

        private void Record_Click(object sender, RoutedEventArgs e)
        {
            OpusRecordForm form = new OpusRecordForm(user_opus_);
            form.ShowDialog();
        }

        #region 弹窗计时器

        /// <summary>
        /// Restarting records a new start time, so the panel opens only after a full 500 ms of
        /// hovering since the last entry.
        /// </summary>
        private void StartOpenTimer()
        {
            StopOpenTimer();
            popup_open_ = DateTime.UtcNow;
            if (open_timer_ == null)
            {
                // Create a timer with a half-second interval.
                open_timer_ = new System.Timers.Timer(500);
                // Hook up the Elapsed event for the timer.
                open_timer_.Elapsed += OpenTimeout;
                // One-shot timer: each start fires once, and later entries reuse the same timer.
                open_timer_.AutoReset = false;
                open_timer_.Enabled = true;
            }
            open_timer_.Start();
        }
        private void StopOpenTimer()
        {
            popup_open_ = null;
            if (open_timer_ != null && open_timer_.Enabled)
            {
                open_timer_.Stop();
            }
        }
        /// <summary>
        /// Elapsed runs on a thread-pool thread. The null check drops a tick that follows
        /// StopOpenTimer, and the UI work is posted to the dispatcher.
        /// </summary>
        private void OpenTimeout(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (popup_open_ == null)
            {
                return;
            }
            dispatcher_.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                if (mouse_in_)
                {
                    if (!UserInfo.IsOpen)
                    {
                        // popup_open_ is read again on the UI thread. If it was cleared in the
                        // meantime, the lifted subtraction gives null, the comparison is false and
                        // the panel stays shut. A tick left over from an earlier start is also
                        // rejected until 500 ms have passed since the latest one.
                        if (DateTime.UtcNow - popup_open_ >= TimeSpan.FromMilliseconds(500))
                        {
                            // Fresh data is requested, but the cached works are shown at once; the
                            // refresh event updates the count when the response arrives.
                            UserManager.Get().RequestUserOpus();// 主动拉取信息

                            UserInfo.IsOpen = true;
                            user_opus_ = UserManager.Get().GetCurrentUserOpus();
                            UpdateUserOpus();
                        }
                    }
                }
            }));
        }


        private void StartCloseTimer()
        {
            popup_close_ = DateTime.UtcNow;
            if (close_timer_ == null)
            {
                // Create a timer with a half-second interval.
                close_timer_ = new System.Timers.Timer(500);
                // Hook up the Elapsed event for the timer.
                close_timer_.Elapsed += CloseTimeout;
                close_timer_.AutoReset = false;
                close_timer_.Enabled = true;
            }
            close_timer_.Start();
        }

        private void StopCloseTimer()
        {
            popup_close_ = null;
            if (close_timer_ != null && close_timer_.Enabled)
            {
                close_timer_.Stop();
            }
        }
        /// <summary>
        /// Works like OpenTimeout for closing: the panel closes only if 500 ms have passed since
        /// the latest leave, and any re-entry in the meantime clears popup_close_.
        /// </summary>
        private void CloseTimeout(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (popup_close_ == null)
            {
                return;
            }
            dispatcher_.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                if (UserInfo.IsOpen)
                {
                    if (DateTime.UtcNow - popup_close_ >= TimeSpan.FromMilliseconds(500))
                    {
                        UserInfo.IsOpen = false;
                    }
                }
            }));
        }
        private void UserInfo_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Moving from the button into the panel cancels the pending close.
            StopCloseTimer();
        }

        private void UserInfo_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            StartCloseTimer();
        }

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            PublicOpus?.Invoke(sender, e);
        }


        #endregion

        private Dispatcher dispatcher_;

        private BitmapImage user_image_;
        private ImageSource default_image_;

        private UserOpus user_opus_;
        /// <summary>
        /// Time of the last open-timer start, or null once stopped.
        /// </summary>
        private DateTime? popup_open_;// 主动弹出时间
        private System.Timers.Timer open_timer_;
        private bool mouse_in_;

        /// <summary>
        /// Time the pointer last left the button or panel, or null once the close is cancelled.
        /// </summary>
        private DateTime? popup_close_;// 退出鼠标时间
        private System.Timers.Timer close_timer_;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
