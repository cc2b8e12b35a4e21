/*
 * Lets the user choose between the free and the AI project type. The caller sets ProjectType
 * before showing the dialog, Loaded checks the matching option, and OK writes the choice back and
 * closes with a true dialog result.
 */
using NLog;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// 切换工程类型的自定义对话框
    /// </summary>
    public partial class ProjectTypeSwitch : CommonControl.KForm
    {
        public ProjectType ProjectType { get; set; }

        public ProjectTypeSwitch()
        {
            InitializeComponent();
        }

        private void KForm_OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            // Any state other than the free option being checked, including null, is taken as AI.
            ProjectType = FreeType.IsChecked == true ? ProjectType.FREE : ProjectType.AI;
            this.DialogResult = true;
            this.Close();
        }

        private void KForm_Loaded(object sender, RoutedEventArgs e)
        {
            FreeType.IsChecked = ProjectType == ProjectType.FREE;
            AIType.IsChecked = ProjectType == ProjectType.AI;
        }
    }
}
