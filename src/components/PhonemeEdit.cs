/*
 * A user control whose code only loads its XAML-defined layout in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// PhonemeEdit.xaml 的交互逻辑
    /// </summary>
    public partial class PhonemeEdit : UserControl
    {
        public PhonemeEdit()
        {
            InitializeComponent();
        }
    }
}
