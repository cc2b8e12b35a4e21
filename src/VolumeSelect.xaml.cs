/*
 * Dialog with a single Volume slider; InitData sets the slider's starting value before the dialog
 * is shown.
 */
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// VST界面提供设置滑块的选择窗口
    /// </summary>
    public partial class VolumeSelect : dalroren.CommonControl.KForm
    {
        public VolumeSelect()
        {
             InitializeComponent();
            
        }

        public void InitData(double vol)
        {
            Volume.Value = vol;
       
        }

    }
}
