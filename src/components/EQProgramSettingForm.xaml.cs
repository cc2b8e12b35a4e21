/*
 * Picks the reverb preset of a track from Player/ReverbPrograms. It opens on the track's current
 * preset (the default one when the track has none or an unknown one); on OK, select_value holds
 * the chosen preset's name.
 */
using dalroren.CommonControl;
using dalroren.Player;
using System.Windows;

namespace dalroren.components
{
    /// <summary>
    /// EQProgramSettingForm.xaml 的交互逻辑
    /// </summary>
    public partial class EQProgramSettingForm : KForm
    {
        public string select_value;

        public EQProgramSettingForm(string eq_program)
        {
            InitializeComponent();
            foreach (string name in ReverbPrograms.Programs())
            {
                program_list.Items.Add(name);
            }
            select_value = ReverbPrograms.GetProgramName(eq_program);
            program_list.SelectedItem = select_value;
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (program_list.SelectedItem == null)
            {
                return;
            }
            select_value = (string)program_list.SelectedItem;
            DialogResult = true;
        }
    }
}
