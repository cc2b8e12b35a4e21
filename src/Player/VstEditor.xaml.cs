/*
 * Shows a plug-in's own editor inside a WPF window, with a bar above it for choosing programs,
 * switching the effect on or off, and loading or saving parameters. The constructor fills the
 * program list from the VstPlugin. Window_Loaded sizes the host area to the rectangle the plug-in
 * reports, opens the plug-in editor inside it and starts a timer that keeps the editor idling
 * until the window closes. Program choice, the enable box and the JSON buttons all act through the
 * VstPlugin passed in. The command stub is used directly only for editor calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Jacobi.Vst.Core;
using System.Windows.Interop;
using System.Windows.Threading;
using Jacobi.Vst.Core.Host;
using dalroren.CommonControl;
using dalroren.Player;
using System.Drawing.Printing;

namespace dalroren.Player
{
    /// <summary>
    /// VstEditor.xaml 的交互逻辑
    /// </summary>
    public partial class VstEditor : Window
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public IVstPluginCommandStub Vst { get; set; }

        public VstPlugin Plugin { get; set; }

        /// <summary>
        /// Bound from the 启用 check box through DataContext, two-way by the check box's default. It
        /// reads and writes Plugin.Enable directly, so the window keeps no copy of the flag.
        /// </summary>
        public bool IsReverbEnable 
        { 
            get => Plugin.Enable;
            set => Plugin.Enable = value; 
        }

        /// <summary>
        /// Builds one ProgramInfo for each program index from 0 to ProgramCount - 1, using the name
        /// the plug-in reports for that index. With no programs the list stays empty.
        /// </summary>
        public VstEditor(VstPlugin plugin, IVstPluginCommandStub pluginCommandStub)
        {
            InitializeComponent();

            DataContext = this;
            Plugin = plugin;
            Vst = pluginCommandStub;

            int programCount = Plugin.ProgramCount;
            programs_ = new List<ProgramInfo>();
            for (int index = 0; index < programCount; index++)
            {
               programs_.Add(new ProgramInfo()
                {
                     Name = Plugin.GetProgramNameIndexed(index),
                     Index = index,
               });
            }

            Programs.ItemsSource = programs_;
            Programs.DisplayMemberPath = "Name";
            Programs.SelectedValuePath = "Index";
            // Setting SelectedIndex raises SelectionChanged while initialized_ is still false, so
            // the current program is shown without being sent back to the plug-in. A result of -1
            // leaves nothing selected.
            Programs.SelectedIndex = Plugin.GetProgram();
            initialized_ = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = ((IVstPluginCommands20)Vst.Commands).GetEffectName();
            System.Drawing.Rectangle rect;
            // The host area and its Win32Host are sized and created only when the plug-in reports
            // an editor rectangle.
            if (((IVstPluginCommands10)Vst.Commands).EditorGetRect(out rect))
            {
                DSPHost.Width = rect.Width;
                DSPHost.Height = rect.Height;
                plugin_parent_ = new Win32Host(rect.Width, rect.Height);
                DSPHost.Child = plugin_parent_;
            }

            // Calling EditorIdle every 200 ms gives the plug-in's editor regular calls on the UI
            // thread. The timer is stopped in Window_Closing.
            timer_.Interval = TimeSpan.FromMilliseconds(200);
            timer_.Tick += OnTimer;
            timer_.Start();

            if (plugin_parent_ != null)
                ((IVstPluginCommands10)Vst.Commands).EditorOpen(plugin_parent_.Handle);
        }

        /// <summary>
        /// Closes the plug-in editor while the window is closing. The Closed handler in VstPlugin
        /// then switches the plug-in's mains off.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((IVstPluginCommands10)Vst.Commands).EditorClose();
            timer_.Stop();
        }

        private void OnTimer(Object sender, EventArgs e)
        {
            ((IVstPluginCommands10)Vst.Commands).EditorIdle();
        }

        private Win32Host plugin_parent_;
        private DispatcherTimer timer_ = new DispatcherTimer();

        private void Programs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the events raised while the constructor sets up the list. After that,
            // SelectedValue is the program's Index because SelectedValuePath is Index.
            if (initialized_ == false) return;
            Plugin.SetProgram((int)Programs.SelectedValue);
        }

        /// <summary>
        /// Item type for the program combo box: Name is displayed, and Index is the value passed to
        /// SetProgram.
        /// </summary>
        private class ProgramInfo
        {
            public string Name { get; set; }
            public int Index { get; set; }
        }

        List<ProgramInfo> programs_;

        private bool initialized_ = false;

        private void LoadParmeters_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = " (*.json)|*.json";
            openFileDialog.FilterIndex = 1;
            if (openFileDialog.ShowDialog() != true) return;

            // The stream is disposed together with the StreamReader that wraps it.
            FileStream fileStream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
            if (fileStream != null)
            {
                using (StreamReader reader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    // The whole file is read as UTF-8 text and handed to DeserializeParameters.
                    // That method returns false on empty text, on unparsable JSON, on a missing
                    // parameter entry or on a matching parameter without a value.
                    if (!Plugin.DeserializeParameters(reader.ReadToEnd()))
                    {
                        MessageBox.Show("加载失败!", "错误,无法解析配置!");
                    }
                }
            }
        }

        private void SaveParmeters_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = " (*.json)|*.json";
            saveFileDialog.FilterIndex = 1;
            if (saveFileDialog.ShowDialog() != true) return;

            try
            {
                // FileMode.Create overwrites an existing file of the same name.
                FileStream fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create);
                if (fileStream != null)
                {
                    using (StreamWriter writer = new StreamWriter(fileStream, Encoding.UTF8))
                    {
                        string str = Plugin.SerializeParameters();
                        // An empty string comes back when there is no plug-in or it has no
                        // parameters, and nothing is written then.
                        if (string.IsNullOrEmpty(str))
                        {
                            MessageBox.Show("导出失败!", "错误,无法获取当前混响配置!");
                            return;
                        }
                        writer.Write(str);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or writing the file is only logged; the user gets no
                // message.
                Logger.Error(ex);
            }
        }
    }
}
