/*
 * Vibrato editor with two curves, amplitude and frequency, each drawn in a VibratoLineEdit.
 * Presets come from a JSON string in RegistryConfig, or from four built-ins when nothing is
 * stored, and are listed in the combo box. Picking a preset loads its curves. Editing a curve
 * clears the selection and enables save. Save and delete write the whole list back to the same
 * setting. The owner subscribes to freshDraw and reads the curves through GetAmplitudeValue and
 * GetFrequencyValue, with x given as a fraction of the width.
 */
using dalroren.components;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace dalroren
{
    /// <summary>
    /// VibratoEdit.xaml 的交互逻辑
    /// </summary>
    public partial class VibratoEdit : CommonControl.KForm
    {
        public delegate void FreshDraw();
        /// <summary>
        /// Raised when either curve asks for a redraw or when try_Click runs; it is null while
        /// nobody has subscribed.
        /// </summary>
        public FreshDraw freshDraw;

        ObservableCollection<PresetData> preset_datas;
        public VibratoEdit()
        {
            InitializeComponent();

            // Both editors share the same handlers, so a change in either curve is handled the
            // same way.
            frequency.freshDraw += FreshPath;
            amplitude.freshDraw += FreshPath;

            frequency.modifyPoint += ModifyPoint;
            amplitude.modifyPoint += ModifyPoint;

            // Save and delete start off disabled until a curve is edited or a preset is picked.
            del.IsEnabled = false;
            save.IsEnabled = false;

            // A null or empty result falls back to the built-in presets in InitPreData.
            var datas = Newtonsoft.Json.JsonConvert.DeserializeObject< List<PresetData> >(RegistryConfig.Default.VibratoPreSet);
            InitPreData(datas);
        }

        /// <summary>
        /// 完善预制信息
        /// </summary>
        /// <param name="name"></param>
        /// <param name="ap1"></param>
        /// <param name="ap2"></param>
        /// <param name="fp1"></param>
        /// <param name="fp2"></param>
        /// <returns></returns>
        private PresetData CreatePresetData(string name, Point ap1,Point ap2, Point fp1, Point fp2)
        {
            PresetData presetData = new PresetData();
            presetData.name = name;
            presetData.canModify = false;

            presetData.amplitude = new List<Point>();
            presetData.amplitude.Add(ap1);
            presetData.amplitude.Add(ap2);

            presetData.frequency = new List<Point>();
            presetData.frequency.Add(fp1);
            presetData.frequency.Add(fp2);

            return presetData;
        }

        /// <summary>
        /// 初始化默认预设
        /// </summary>
        private void InnerInitPreData()
        {
            preset_datas = new ObservableCollection<PresetData>();

            // The four built-ins differ only in amplitude y, 0.75 or 0.4, and frequency y, 0.75 or
            // 0.5. These values are multiplied by the editor's actual height on load.
            preset_datas.Add(CreatePresetData("舒缓的弱颤音", new Point(0.05, 0.75), new Point(0.95, 0.75), new Point(0.05, 0.75), new Point(0.95, 0.75)));
            preset_datas.Add(CreatePresetData("急促的弱颤音", new Point(0.05, 0.75), new Point(0.95, 0.75), new Point(0.05, 0.5), new Point(0.95, 0.5)));
            preset_datas.Add(CreatePresetData("舒缓的强颤音", new Point(0.05, 0.4), new Point(0.95, 0.4), new Point(0.05, 0.75), new Point(0.95, 0.75)));
            preset_datas.Add(CreatePresetData("急促的强颤音", new Point(0.05, 0.4), new Point(0.95, 0.4), new Point(0.05, 0.5), new Point(0.95, 0.5)));
        }

        /// <summary>
        /// 初始化预设数据
        /// </summary>
        /// <param name="datas"></param>
        private void InitPreData(List<PresetData> datas)
        {
            // A stored list replaces the built-ins entirely, so they return only if the saved list
            // has become empty, for example after every user preset has been deleted.
            if(datas == null || datas.Count == 0)
            {
                InnerInitPreData();
            }
            else
            {

                preset_datas = new ObservableCollection<PresetData>(datas);                
            }
            
            comboBox.ItemsSource = preset_datas;
            comboBox.DisplayMemberPath = "name";
            // Nothing is selected at start, so no curve is loaded until the user picks a preset.
            comboBox.SelectedIndex = -1;
        }

        /// <summary>
        /// 修改路径
        /// </summary>
        private void ModifyPoint()
        {
            // Clearing the selection marks that the curves no longer match a preset;
            // SelectionChanged ignores a null selection, so the edited points stay.
            comboBox.SelectedIndex = -1;
            del.IsEnabled = true;
            save.IsEnabled = true;            
        }

        private void FreshPath()
        {
            if(this.freshDraw != null)
            {
                this.freshDraw();
            }           
        }

        /// <summary>
        /// 初始化编辑数据
        /// </summary>
        /// <param name="frequencyList"></param>
        /// <param name="amplitudeList"></param>
        public void InitDate(List<Point> frequencyList, List<Point> amplitudeList)
        {
            // Watch the argument order: the method takes frequency first, then amplitude.
            InitEditData(amplitude, amplitudeList);
            InitEditData(frequency, frequencyList);            
            
        }

        /// <summary>
        /// 保存颤音
        /// </summary>
        /// <param name="ds"></param>
        private void save_Vibrate(ObservableCollection<PresetData> ds)
        {
            // The whole collection is serialized every time, replacing the stored string.
            var presets = new List<PresetData>();
            foreach (var d in ds)
            {
                presets.Add(d);
            }
            string str = Newtonsoft.Json.JsonConvert.SerializeObject(presets);
            RegistryConfig.Default.VibratoPreSet = str;
        }

        /// <summary>
        /// 保存的颤音数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void save_Click(object sender, RoutedEventArgs e)
        {
            SaveVibratoPreset saveVibratoPreset = new SaveVibratoPreset();            
            saveVibratoPreset.SetPresetData(preset_datas);
            saveVibratoPreset.WindowStartupLocation = WindowStartupLocation.CenterOwner; //窗口出现位置 
            saveVibratoPreset.Owner = Application.Current.MainWindow;                   

            // On confirm, a preset with the same name is removed and the current points are
            // appended, so an overwrite moves that preset to the end of the list.
            if (saveVibratoPreset.ShowDialog() == true)
            {
                var name = saveVibratoPreset.textBox.Text;
                PresetData removeData = null;
                foreach(var data in preset_datas)
                {
                    if(data.name == name)
                    {
                        removeData = data;
                        break;
                    }
                }
                if(removeData != null)
                {
                    preset_datas.Remove(removeData);
                }

                PresetData presetData = new PresetData();
                presetData.name = name;
                presetData.amplitude = new List<Point>(amplitude.m_points);
                presetData.frequency = new List<Point>(frequency.m_points);
                presetData.canModify = true;
                preset_datas.Add(presetData);

                save_Vibrate(preset_datas);

                // Selecting the new last entry fires SelectionChanged, which reloads the curves,
                // turns save off and enables delete because canModify is true.
                comboBox.SelectedIndex = preset_datas.Count - 1;
            }            
        }

        /// <summary>
        /// 删除颤音
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void del_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, nothing is removed or saved, but both curves are still
            // cleared and both buttons are turned off.
            var presetData = comboBox.SelectedItem as PresetData;
            if(presetData != null)
            {
                this.preset_datas.Remove(presetData);                
                comboBox.SelectedIndex = -1;
                save_Vibrate(preset_datas);
            }

            InitDate(new List<Point>(), new List<Point>());
            del.IsEnabled = false;
            save.IsEnabled = false;
        }

        /// <summary>
        /// 刷新绘制
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void try_Click(object sender, RoutedEventArgs e)
        {
            if (this.freshDraw != null)
            {
                this.freshDraw();
            }                
        }

        /// <summary>
        /// 颤音频率
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public double GetFrequencyValue(double x)
        {
            // x is a fraction of the editor's Width; for example, 0.5 on a 200-wide editor asks
            // for the y at 100.
            return frequency.GetY(x * frequency.edit.Width);
        }

        /// <summary>
        /// 振幅
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public double GetAmplitudeValue(double x)
        {
            return amplitude.GetY(x * amplitude.edit.Width);
        }

        private void InitEditData(VibratoLineEdit edit, List<Point> points)
        {
            List<Point> buff = new List<Point>();
            foreach (var p in points)
            {
                // Points are multiplied by ActualWidth and ActualHeight, so before layout those
                // sizes are 0 and every point collapses onto the origin.
                buff.Add(new Point(edit.edit.ActualWidth * p.X, edit.edit.ActualHeight * p.Y));
            }
            edit.InitData(buff);
        }

        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var preset = comboBox.SelectedItem as PresetData;
            if (preset != null)
            {
                this.InitDate(preset.frequency, preset.amplitude);
                // Delete follows canModify, so built-ins cannot be removed, and save stays off
                // until the points are edited.
                del.IsEnabled = preset.canModify;
                save.IsEnabled = false;
            }
        }
    }
}
