/*
 * Collects a title and a description for publishing a work. OK stays disabled until the agreement
 * box is checked, and validation then requires both fields before the dialog closes with a true
 * result. After that the caller reads the text through the two getters.
 */
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace dalroren.components
{
    /// <summary>
    /// 发布作品的自定义对话框
    /// </summary>
    public partial class PublishForm : CommonControl.KForm
    {
        public PublishForm()
        {
            // Set before InitializeComponent, so markup bindings can resolve against this form
            // while it is built.
            DataContext = this;
            
            InitializeComponent();

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Owner = System.Windows.Application.Current.MainWindow;
            Protocol.IsChecked = false;
            OkButtonEnable = false;
        }

        public string GetOpusTitle()
        {
            return OpusTitle.Text;
        }

        public string GetOpusDesc()
        {
            return OpusDesc.Text;
        }

        private void KForm_OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            // Each empty field shows its own prompt and leaves the dialog open. Whitespace-only
            // text passes both checks.
            if (string.IsNullOrEmpty(OpusTitle.Text))
            {
                KMessageBox.Show("请输入作品名称", "发布作品");
                return;
            }
            if (string.IsNullOrEmpty(OpusDesc.Text))
            {
                KMessageBox.Show("请输入作品简介", "发布作品");
                return;
            }
            this.DialogResult = true;
            this.Close();
        }

        private void Protocol_Checked(object sender, RoutedEventArgs e)
        {
            // Recomputed on each event, so the OK button follows the box's current state.
            OkButtonEnable = Protocol.IsChecked == true;
        }

        private void Protocol_Click(object sender, MouseButtonEventArgs e)
        {
            // Opens the agreement page through the shell's default handler for the address.
            Process.Start("https://privacy.example/privacy/v-60e74120/index.html");
        }
    }
}
