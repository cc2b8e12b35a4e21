/*
 * Shows the app-download dialog, whose content comes entirely from its XAML.
 */
using dalroren.CommonControl;
namespace dalroren
{
    public partial class AppQRCode : KForm
    {
        public AppQRCode()
        {
            InitializeComponent();
        }
    }
}
