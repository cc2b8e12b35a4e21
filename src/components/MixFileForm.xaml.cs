/*
 * Runs an audio mix on a background task and reports it in a dialog. StartMix passes Mixer the
 * Source, OutPath, a progress callback and a cancellation token, so Mixer, Source and OutPath must
 * be set before it is called. OnProgress moves each report onto the UI thread and stores it in
 * MixProgress. At 1.0 or more it marks the form succeeded and enables Browse. The task
 * continuation disposes Source and shows a failure message when the mix threw or returned false.
 * Closing the window or pressing either button cancels the shared token, which also silences later
 * progress and failure updates.
 */
using dalroren.CommonControl;
using dalroren.Player;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace dalroren.components
{
    /// <summary>
    /// MixFileForm.xaml 的交互逻辑
    /// </summary>
    public partial class MixFileForm : KForm
    {
        /// <summary>
        /// Defaults to 0.0; the change callback below is empty, so setting the value has no side
        /// effect in this class.
        /// </summary>
        public static readonly DependencyProperty MixProgressProperty = DependencyProperty.Register(
            "MixProgress",
            typeof(double),
            typeof(MixFileForm),
            new PropertyMetadata(0.0, OnValueChanged));
        private static void OnValueChanged(DependencyObject dpobj, DependencyPropertyChangedEventArgs e)
        {
        }
        public double MixProgress
        {
            get { return (double)GetValue(MixProgressProperty); }
            set { SetValue(MixProgressProperty, value); }
        }

        /// <summary>
        /// One token source is shared by the mix task, both UI callbacks and every close path. Once
        /// cancelled it stays cancelled, so a later StartMix on the same form would get an
        /// already-cancelled token.
        /// </summary>
        private CancellationTokenSource cancellation_ = new CancellationTokenSource();

        /// <summary>
        /// Set only when OnProgress sees completion; the OK handler reads it to choose the dialog
        /// result.
        /// </summary>
        private bool succeeded_ = false;

        public MixFileForm()
        {
            InitializeComponent();
            Browse.IsEnabled = false;
        }

        public AudioFileMixer Mixer { get; set; }

        public MixerFile Source { get; set; }

        public string OutPath { get; set; }

        public bool AutoCloseWhenSuccess { get; set; }

        /// <summary>
        /// 发布状态
        /// </summary>
        public void EnablePublishStatus()
        {
            // In publish mode a successful mix ends the dialog by itself. The form's close button
            // is hidden, leaving the OK button, which is relabelled to cancel the publish.
            AutoCloseWhenSuccess = true;
            Title = "正在发布中，请稍候";
            OkButtonContent = "取消发布";
            Browse.Visibility = Visibility.Collapsed;
            CloseButtonVisibility = Visibility.Collapsed;
        }

        private void OnProgress(double progress)
        {
            // Progress can arrive from the mix task's thread, so the update runs synchronously on
            // the UI dispatcher.
            Dispatcher.Invoke(new Action(() =>
            {
                // After any close or cancel, late reports are dropped so the form is left
                // untouched.
                if (cancellation_.IsCancellationRequested)
                {
                    return;
                }

                MixProgress = progress;
                // A report of 0.5 only moves the progress value; 1.0 or anything above it switches
                // the form to its finished state.
                if (progress >= 1.0)
                {
                    succeeded_ = true;
                    Title = "导出音频文件完成!";
                    Browse.IsEnabled = true;
                    OkButtonContent = "完成";
                    if (AutoCloseWhenSuccess)
                    {
                        DialogResult = true;
                        Close();
                    }
                }
            }));
        }

        public void StartMix()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() => Mixer.Mix(Source, OutPath, new EncoderProgress(OnProgress), cancellation_.Token))
                .ContinueWith(t =>
                {
                    // Source is disposed once the task ends, whatever the outcome, so it must not
                    // be used again after StartMix.
                    Source?.Dispose();
                    // Result is read only on a task that did not fault, because reading it on a
                    // faulted task rethrows. A false return and an exception both fall through to
                    // the failure message.
                    if (!t.IsFaulted && t.Result)
                    {
                        return;
                    }
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // A mix that ends after cancellation counts as a user cancel, so no
                        // failure message is shown.
                        if (cancellation_.IsCancellationRequested)
                        {
                            return;
                        }
                        Title = "导出音频文件失败!";
                        KMessageBox.Show(Title);
                    }));
                });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            cancellation_.Cancel();//停止混音任务
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The explorer arguments /select,"path" open the folder with the output file
            // highlighted. The quotes keep a path that contains spaces as one argument.
            Process p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = @"/select,""" + OutPath + @""""
                }
            };

            p.Start();
        }

        private void KForm_OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            cancellation_.Cancel();
            // A true result already set by auto-close is kept. Otherwise the result says whether
            // the mix reached completion.
            if (DialogResult != true)
            {
                DialogResult = succeeded_;
            }
            this.Close();
        }

        private void KForm_OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            cancellation_.Cancel();
            // The close button always reports false, even after a finished mix.
            DialogResult = false;
            this.Close();
        }
    }
}
