/*
 * Lets the user pick a key for the score, either one of twelve named keys from a combo box or the
 * international notation choice, and hands it back through the select property. The constructor
 * fills the list and presets the combo box and radio buttons from the incoming key and mode. The
 * confirm handler turns the current radio and combo state into a KeySelectInfo before setting
 * DialogResult.
 */
using dalroren.CommonControl;
using static dalroren.components.Piano;
using System.Collections.Generic;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// KeySignatureSetting.xaml 的交互逻辑
    /// </summary>
    public partial class KeySignatureSetting : KForm
    {
        public class KeySelectInfo
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        /// <summary>
        /// Holds the chosen entry once confirmed; it stays null until Button_Click runs.
        /// </summary>
        public KeySelectInfo select { get; set; }

        private List<KeySelectInfo> key_select_list_ = new List<KeySelectInfo>();

        public KeySignatureSetting(string key, KeyTypeMode mode)
        {
            InitializeComponent();

            // Values run from 1 for C to 12 for B; the value 0 is used only by the international
            // entry built in Button_Click.
            key_select_list_.Add(new KeySelectInfo() { Name = "C", Value = "1" });
            key_select_list_.Add(new KeySelectInfo() { Name = "C#/Db", Value = "2" });
            key_select_list_.Add(new KeySelectInfo() { Name = "D", Value = "3" });
            key_select_list_.Add(new KeySelectInfo() { Name = "D#/Eb", Value = "4" });
            key_select_list_.Add(new KeySelectInfo() { Name = "E", Value = "5" });
            key_select_list_.Add(new KeySelectInfo() { Name = "F", Value = "6" });
            key_select_list_.Add(new KeySelectInfo() { Name = "F#/Gb", Value = "7" });
            key_select_list_.Add(new KeySelectInfo() { Name = "G", Value = "8" });
            key_select_list_.Add(new KeySelectInfo() { Name = "G#/Ab", Value = "9" });
            key_select_list_.Add(new KeySelectInfo() { Name = "A", Value = "10" });
            key_select_list_.Add(new KeySelectInfo() { Name = "A#/Bb", Value = "11" });
            key_select_list_.Add(new KeySelectInfo() { Name = "B", Value = "12" });

            comboBox.ItemsSource = key_select_list_;
            comboBox.DisplayMemberPath = "Name";
            comboBox.SelectedValuePath = "Value";

            // The international key string must match exactly; it preselects C and locks the combo
            // box.
            if (key == "国际谱")
            {
                comboBox.SelectedIndex = 0;
                international.IsChecked = true;
                comboBox.IsEnabled = false;
            }
            else
            {
                // An unknown name falls back to index 0, so a key of "X" shows C.
                comboBox.SelectedIndex = GetKeyIndexByName(key);
                simple.IsChecked = true;
                comboBox.IsEnabled = true;
            }

            // Runs after the key branch, so Simple mode overrides it: even an international key
            // ends with simple checked and the international option disabled.
            if (mode == KeyTypeMode.Simple)
            {
                international.IsChecked = false;
                simple.IsChecked = true;
                international.IsEnabled = false;
            }
        }

        private int GetKeyIndexByName(string name)
        {
            for (int i = 0; i < key_select_list_.Count; i++)
            {
                if (key_select_list_[i].Name == name)
                {
                    return i;
                }
            }

            return 0;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (international?.IsChecked == true)
            {
                // A fresh entry is built because the list has no item for the international
                // choice.
                select = new KeySelectInfo();
                select.Name = "国际谱";
                select.Value = "0";
            }
            else
            {
                select = (KeySelectInfo)comboBox.SelectedItem;
            }

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void international_Checked(object sender, RoutedEventArgs e)
        {
            comboBox.IsEnabled = false;
        }

        private void simple_Checked(object sender, RoutedEventArgs e)
        {
            comboBox.IsEnabled = true;
        }
    }
}
