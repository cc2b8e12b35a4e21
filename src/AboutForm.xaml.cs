/*
 * Shows the About dialog, binding it to itself so XAML reads Version directly.
 */
using dalroren.Base;
using dalroren.CommonControl;
namespace dalroren
{
    public partial class AboutForm : KForm
    {
        public AboutForm()
        {
            InitializeComponent();
            DataContext = this;
        }
        public string Version { get { return "版本：" + ClientIdentify.GetClientVersionString(); } }
    }
}
