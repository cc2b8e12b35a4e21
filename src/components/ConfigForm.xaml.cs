/*
 * Dialog that edits default score settings held in RegistryConfig.Default. The constructor fills
 * the denominator and key lists, selects the stored values or fallbacks, and loads tempo and
 * numerator. OK_Click writes all four values back and closes; closing any other way writes
 * nothing.
 */
using dalroren.CommonControl;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace dalroren.components
{
    /// <summary>
    /// ConfigForm.xaml 的交互逻辑
    /// </summary>
    public partial class ConfigForm : KForm
    {
        public ConfigForm()
        {
            InitializeComponent();

            // Allowed time-signature denominators, powers of two from 1 to 32.
            this.denominators_.Add(1);
            this.denominators_.Add(2);
            this.denominators_.Add(4);
            this.denominators_.Add(8);
            this.denominators_.Add(16);
            this.denominators_.Add(32);

            Denominator.ItemsSource = denominators_;
            Denominator.SelectedIndex = GetDenominatorSelectIndex(RegistryConfig.Default.DefaultDenominator);

            // Index 0 is a non-pitch entry that hides the One element; indexes 1 to 12 are the
            // twelve keys starting from C.
            key_list_.Add("国际谱");
            key_list_.Add("C");
            key_list_.Add("C#/Db");
            key_list_.Add("D");
            key_list_.Add("D#/Eb");
            key_list_.Add("E");
            key_list_.Add("F");
            key_list_.Add("F#/Gb");
            key_list_.Add("G");
            key_list_.Add("G#/Ab");
            key_list_.Add("A");
            key_list_.Add("A#/Bb");
            key_list_.Add("B");
            keyboard.ItemsSource = key_list_;
            keyboard.SelectedIndex = GetKeyboardSelectIndex(RegistryConfig.Default.DefaultKeyboard);
            One.Visibility = keyboard.SelectedIndex == 0 ? Visibility.Hidden : Visibility.Visible;

            Tempo.Value = RegistryConfig.Default.DefaultTempo;
            Numerator.Value = RegistryConfig.Default.DefaultNumerator;
        }

        /// <summary>
        /// A stored denominator not in the list, such as 3, falls back to index 2, which is 4.
        /// </summary>
        private int GetDenominatorSelectIndex(int value)
        {
            int index = this.denominators_.IndexOf(value);
            if (index >= 0)
                return index;

            return 2;
        }

        /// <summary>
        /// An unknown stored keyboard string falls back to index 1, which is "C".
        /// </summary>
        private int GetKeyboardSelectIndex(string value)
        {
            int index = key_list_.IndexOf(value);
            if (index >= 0)
                return index;

            return 1;
        }

        private List<int> denominators_ = new List<int>();
        private List<string> key_list_ = new List<string>();

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            RegistryConfig.Default.DefaultTempo = Tempo.Value;
            // The cast truncates, so a value of 3.7 is stored as 3.
            RegistryConfig.Default.DefaultNumerator = (int)(Numerator.Value);
            RegistryConfig.Default.DefaultDenominator = (int)Denominator.SelectedValue;
            RegistryConfig.Default.DefaultKeyboard = (string)keyboard.SelectedValue;
            Close();
        }

        private void Keyboard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Kept in step with the constructor so One is hidden whenever the first entry is
            // chosen.
            One.Visibility = keyboard.SelectedIndex == 0 ? Visibility.Hidden : Visibility.Visible;
        }
    }
}
