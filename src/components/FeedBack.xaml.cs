/*
 * The feedback dialog: it tells the user where to leave feedback and opens the homepage (the
 * same page as the HomePage command) in the browser.
 */
using dalroren.CommonControl;
using System.Diagnostics;
using System.Windows.Navigation;

namespace dalroren.components
{
    /// <summary>
    /// FeedBack.xaml 的交互逻辑
    /// </summary>
    public partial class FeedBack : KForm
    {
        public FeedBack()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
