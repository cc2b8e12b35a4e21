/*
 * Picks the MIDI control change that the volume area of a MIDI track edits, from the list in
 * MidiControl/MidiControl.cs. On OK, select_type holds the chosen control.
 */
using dalroren.CommonControl;
using dalroren.MidiControl;
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// MidiControlSelect.xaml 的交互逻辑
    /// </summary>
    public partial class MidiControlSelect : KForm
    {
        public MidiControlType select_type;

        private List<MidiControlType> types_ = new List<MidiControlType>();

        public MidiControlSelect(int select_control)
        {
            InitializeComponent();
            foreach (MidiControlType type in MidiControlChangeList.Get().control_list.Values)
            {
                types_.Add(type);
                control_list.Items.Add(type.event_number + " " + type.cz_name);
                if (type.event_number == select_control)
                {
                    control_list.SelectedIndex = types_.Count - 1;
                }
            }
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (control_list.SelectedIndex < 0)
            {
                return;
            }
            select_type = types_[control_list.SelectedIndex];
            DialogResult = true;
        }
    }
}
