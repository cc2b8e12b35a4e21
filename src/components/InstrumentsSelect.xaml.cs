/*
 * Picks the General MIDI instrument (program 0-127) of a MIDI track from the names in
 * Instruments/InstrumentNames. On OK, program_ holds the chosen program and name_ its name.
 * name_changed tells whether the track's name was the user's own rather than the name of its
 * instrument, so callers keep such a name. With model_ set, OK also applies the instrument (and
 * the name, unless it was the user's own) to the model's selected track.
 */
using dalroren.CommonControl;
using dalroren.Instruments;
using dalroren.model;
using System.Windows;

namespace dalroren.components
{
    /// <summary>
    /// InstrumentsSelect.xaml 的交互逻辑
    /// </summary>
    public partial class InstrumentsSelect : KForm
    {
        private const int ProgramCount = 128;

        public byte program_;
        public string name_;
        /// <summary>
        /// 音轨名称是否被用户改过（与乐器名称不同）
        /// </summary>
        public bool name_changed;
        /// <summary>
        /// 设置后，确定时直接替换该模型当前音轨的乐器
        /// </summary>
        public MusicGridModel model_;

        public InstrumentsSelect(byte program, string name)
        {
            InitializeComponent();
            for (int i = 0; i < ProgramCount; i++)
            {
                instrument_list.Items.Add(InstrumentNames.GetName((byte)i));
            }
            SetCurrent(program, name);
        }

        private void SetCurrent(byte program, string name)
        {
            program_ = program < ProgramCount ? program : (byte)0;
            name_ = name;
            name_changed = !string.IsNullOrEmpty(name) && name != InstrumentNames.GetName(program_);
            instrument_list.SelectedIndex = program_;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (model_ != null)
            {
                SetCurrent(model_.GetTrackProgram(), model_.GetTrackName());
            }
            instrument_list.ScrollIntoView(instrument_list.SelectedItem);
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (instrument_list.SelectedIndex < 0)
            {
                return;
            }
            program_ = (byte)instrument_list.SelectedIndex;
            name_ = InstrumentNames.GetName(program_);
            if (model_ != null)
            {
                model_.SetTrackProgram(0, program_);
                if (!name_changed)
                {
                    model_.SetTrackName(name_);
                }
            }
            DialogResult = true;
        }
    }
}
