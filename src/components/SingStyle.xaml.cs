/*
 * Shows a style name on a colored border. After construction, Init sets the text and paints the
 * border with a new solid brush of the given color.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalroren.components
{
    public partial class SingStyle : UserControl
    {
        public SingStyle()
        {
            InitializeComponent();
        }

        public void Init(string text, System.Windows.Media.Color color) 
        {
            style_name.Text = text;
            this.border.Background = new SolidColorBrush(color);
        }
    }
}
