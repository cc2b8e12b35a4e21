using CefSharp;
using CefSharp.Wpf;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace dalroren
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public App()
        {
            DispatcherUnhandledException += OnUnhandledException;

            var settings = new CefSettings()
            {
                CachePath = Path.Combine(dalroren.Base.PathUtil.GetAppDataPath(""), "CefSharp\\Cache")
            };
            dalroren.network.HttpRequester.Init();
            settings.CefCommandLineArgs.Add("enable-media-stream");
            settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream");
            settings.CefCommandLineArgs.Add("enable-usermedia-screen-capturing");
#if DEBUG
            settings.RemoteDebuggingPort = 30111;
#endif
            settings.LogSeverity = LogSeverity.Disable;
            if (!Cef.IsInitialized)
            {
                Cef.Initialize(settings, true, (IBrowserProcessHandler)null);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            RegistryConfig.Default.RunCount++;
            Logging.Init();
            dalroren.Statistics.StatisticsService.GetInstance().Init();
            Logger.Info("启动参数:" + string.Join(" ", e.Args));
        }

        private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            dalroren.Statistics.StatisticsService.GetInstance().OnUnhandledException();
            Logger.Fatal(e.Exception, "崩溃了！");
            try
            {
                if (Registry.CurrentUser.OpenSubKey("SoftWare\\Lanmetra\\Debug\\CanLoadCurrentDirectory") != null)
                {
                    string message = e.Exception.InnerException != null ? e.Exception.InnerException.Message : e.Exception.Message;
                    MessageBox.Show("全局未捕获的异常." + Environment.NewLine + message + Environment.NewLine + e.Exception.StackTrace.ToString());
                    e.Handled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            dalroren.User.UserManager.Get().Quit();
            dalroren.Statistics.StatisticsService.GetInstance().Quit();
            dalroren.Properties.Settings.Default.Save();
            Logging.Shutdown();
        }
    }
}
