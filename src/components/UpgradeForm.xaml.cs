/*
 * Guides the user through a client update as a small state machine driven by the OK button's
 * caption. On creation the form subscribes to the upgrade service's search and download callbacks,
 * starts a search, and unsubscribes when the window closes. The search result enables OK as either
 * a plain confirm or an update button, and the download result turns it into install or back to
 * confirm. Install launches the downloaded file and exits the app, while update_info_ and
 * file_path_ carry the found update and the downloaded file between these steps.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace dalroren.components
{
    /// <summary>
    /// 升级更新的自定义对话框
    /// </summary>
    public partial class UpgradeForm : CommonControl.KForm
    {
        /// <summary>
        /// Null means there is nothing to update or the flow is finished, and OK then just closes
        /// the window.
        /// </summary>
        private glob.UpdateInfo update_info_ = null;
        private string file_path_ = null;

        public UpgradeForm()
        {
            InitializeComponent();

            OkButtonEnable = false;
            CurrentVer.Text = Base.ClientIdentify.GetClientVersionString();
            // Subscribed before SearchAsync so the result of this search reaches the form. The
            // Closed handler removes both handlers, so the shared service instance stops calling
            // into a closed form.
            glob.UpgradeService.GetInstance().OnUpgradeSearchCallback += UpgradeForm_OnUpgradeSearchCallback;
            glob.UpgradeService.GetInstance().OnUpgradeDownloadCallback += UpgradeForm_OnUpgradeDownloadCallback;
            glob.UpgradeService.GetInstance().SearchAsync();
            Closed += (s, e) =>
            {
                glob.UpgradeService.GetInstance().OnUpgradeSearchCallback -= UpgradeForm_OnUpgradeSearchCallback;
                glob.UpgradeService.GetInstance().OnUpgradeDownloadCallback -= UpgradeForm_OnUpgradeDownloadCallback;
            };
        }

        private void UpgradeForm_OnUpgradeSearchCallback(bool success, glob.UpdateInfo update_info)
        {
            update_info_ = update_info;
            OkButtonEnable = true;
            // A failed search and an empty result are handled the same way: the current version is
            // shown as the newest, and OK becomes a plain confirm.
            if (success == false || update_info == null)
            {
                NewVer.Text = Base.ClientIdentify.GetClientVersionString();
                Tips.Text = "当前已是最新版本";
                Tips.Visibility = Visibility.Visible;
                OkButtonContent = "确定";
            }
            else
            {
                OkButtonContent = "更新";
                NewVer.Text = update_info_.Version;
            }
        }
        private void KForm_OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (update_info_ == null)
            {
                Close();
                return;
            }
            // The caption doubles as state: the update caption starts the download and the install
            // caption runs the file. Any other caption, such as the disabled downloading one, does
            // nothing here.
            if (OkButtonContent == "更新")
            {
                // Clears any earlier path; OK stays disabled until the download callback enables
                // it again.
                file_path_ = null;
                OkButtonContent = "下载中...";
                OkButtonEnable = false;
                glob.UpgradeService.GetInstance().DownloadUpdate(update_info_);
            }
            else if (OkButtonContent == "安装")
            {
                if (file_path_ != null)
                {
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.FileName = file_path_;
                    Process proc = new Process();
                    proc.StartInfo = info;
                    proc.Start();
                    OkButtonContent = "确定";
                    update_info_ = null;

                    // Statistics, settings and logging are shut down first. The exit then runs on
                    // a background task after a 2000 ms delay, so this handler returns while the
                    // installer starts.
                    Statistics.StatisticsService.GetInstance().Quit();
                    Properties.Settings.Default.Save();
                    Logging.Shutdown();

                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        Environment.Exit(0);
                    });
                }
            }
        }

        private void UpgradeForm_OnUpgradeDownloadCallback(bool success, glob.UpdateInfo update_info, string file_path)
        {
            // Success stores the file path and offers install. Failure drops update_info_, so the
            // next OK press just closes the window.
            if (success)
            {
                file_path_ = file_path;
                Tips.Text = "下载完成";
                OkButtonContent = "安装";
            }
            else
            {
                Tips.Text = "下载失败，请稍后重试";
                OkButtonContent = "确定";
                update_info_ = null;
            }
            Tips.Visibility = Visibility.Visible;
            OkButtonEnable = true;
        }
    }
}
