/*
 * Asks which track of a MIDI file with several note tracks to load. It lists each track's name
 * and note count; OK sets SelectedNum to the chosen track's index, while
 * closing the form leaves it at -1.
 */
using dalroren.CommonControl;
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// MIDITrackSelectForm.xaml 的交互逻辑
    /// </summary>
    public partial class MIDITrackSelectForm : KForm
    {
        /// <summary>
        /// 选中的音轨序号，未选择时为-1
        /// </summary>
        public int SelectedNum { get; private set; } = -1;

        public MIDITrackSelectForm(List<KeyValuePair<string, List<BeatItem>>> items)
        {
            InitializeComponent();
            foreach (var item in items)
            {
                track_list.Items.Add(item.Key + "（" + item.Value.Count + "个音符）");
            }
            if (items.Count > 0)
            {
                track_list.SelectedIndex = 0;
            }
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            SelectedNum = track_list.SelectedIndex;
            if (SelectedNum < 0)
            {
                return;
            }
            DialogResult = true;
        }
    }
}
