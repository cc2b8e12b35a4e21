/*
 * Dialog that asks for a vibrato preset name and accepts it only when it is non-empty and is not
 * the name of a built-in preset; a name that matches a user preset asks for confirmation to
 * overwrite. The caller passes in the current preset list through SetPresetData before showing the
 * dialog. After DialogResult is true, the caller reads textBox.Text and replaces the preset
 * itself, because this dialog never changes the list.
 */
using dalroren.CommonControl;
using System.Collections.ObjectModel;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// SaveVibratoPreset.xaml 的交互逻辑
    /// </summary>
    public partial class SaveVibratoPreset : KForm
    {
        ObservableCollection<PresetData> preset_datas = null;
        public SaveVibratoPreset()
        {
            InitializeComponent();
        }

        private void confirm_Click(object sender, RoutedEventArgs e)
        {
            if (this.textBox.Text.Length > 0)
            {
                // With no list set, any non-empty name is accepted without a duplicate check.
                if (preset_datas == null)
                {
                    this.DialogResult = true;
                    return;
                }
                var name = this.textBox.Text;

                foreach (var data in preset_datas)
                {
                    // Names are compared exactly. Only the first matching preset is examined, and
                    // a Yes closes the dialog with true.
                    if(data.name == name)
                    {
                        if(data.canModify == false)
                        {
                            KMessageBox.Show("名称与预设相同，请修改。");
                            return;
                        }
                        if (KMessageBox.Show($"\"{this.textBox.Text}\"已存在，是否覆盖？", "提示", KMessageBox.Button.YesNo) != KMessageBox.Result.Yes)
                            return;
                        break;
                    }
                }

                this.DialogResult = true;
            }
            else
            {
                KMessageBox.Show("请输入名称");
            }
        }

        /// <summary>
        /// Keeps a reference to the caller's collection rather than a copy, so the check always
        /// sees the live list.
        /// </summary>
        public void SetPresetData(ObservableCollection<PresetData> datas)
        {
            preset_datas = datas;
        }
    }
}
