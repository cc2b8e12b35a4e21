/*
 * A test window that lets the user pick an audio file and shows it in a WaveFormControl.
 */
using System.Windows;

namespace dalroren.Player.WaveFormRender
{
    /// <summary>
    /// WaveFormDemo.xaml 的交互逻辑
    /// </summary>
    public partial class WaveFormDemo : Window
    {
        public WaveFormDemo()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.OpenFileDialog();
            // FilterIndex is 1-based, so the first filter, .mp3 and .wav, is preselected.
            dlg.Filter = "音频文件|*.mp3;*.wav|All Files (*.*)|*.*";
            dlg.FilterIndex = 1;
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // Assigning through the File property runs the control's render.
            WaveForm.File = dlg.FileName;
        }
    }
}
