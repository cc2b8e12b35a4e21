/*
 * A user control that loads its XAML layout and exposes a public info type and start value.
 */
using System.Windows;
using System.Windows.Controls;

namespace dalroren.components
{
    /// <summary>
    /// MusicInfoEditer.xaml 的交互逻辑
    /// </summary>
    public partial class MusicInfoEditer : UserControl
    {
        public MusicInfoType musicInfoType;
        public long start;

        public MusicInfoEditer()
        {
            InitializeComponent();
        }
    }
}
