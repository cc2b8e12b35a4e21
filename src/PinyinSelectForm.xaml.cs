/*
 * Shows one character and lets the user choose or type its pinyin. InitData fills the combo box
 * with the character's readings without tone marks and preselects the given or recommended one.
 * Picking an item copies it into the text box, and confirm_Click sets DialogResult only when
 * SupportPinYin.IsPinyinSupported accepts that text. The text box holds the final answer, so every
 * path leaves it focused with its text selected for overtyping.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.International.Converters.PinYinConverter;
using dalroren.CommonControl;
using dalroren.pinyin;

namespace dalroren
{
    /// <summary>
    /// PinyinSelectForm.xaml 的交互逻辑
    /// </summary>
    public partial class PinyinSelectForm : KForm
    {
        public PinyinSelectForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// str must be non-empty because only str[0] is used. An explicit pingyin takes priority
        /// over recomad, both for preselecting a combo item and for the initial text.
        /// </summary>
        public void InitData(string str, string pingyin, string recomad)
        {
            this.label.Content = str[0].ToString();
            List<string> all_pinyins = new List<string>();
            // When both are null or empty, first_select stays that way: no item matches it, and
            // the last branch below falls back to item 0.
            string first_select = string.IsNullOrEmpty(pingyin) ? recomad : pingyin;
            int select_index = -1;
            // Characters the converter does not know get a one-item list holding first_select,
            // which may be null or empty.
            if (ChineseChar.IsValidChar(str[0]))
            {
                ChineseChar cchar = new ChineseChar(str[0]);
                // Only the first PinyinCount entries are read. Each entry ends in a tone number,
                // which is dropped, so for example "HAO3" and "HAO4" both become "hao" and the
                // second is skipped as a duplicate.
                for (int i = 0; i < cchar.PinyinCount; ++i)
                {
                    string p = cchar.Pinyins[i].Remove(cchar.Pinyins[i].Length - 1, 1).ToLower();
                    if (!all_pinyins.Exists(t => { return t == p; }))
                    {
                        all_pinyins.Add(p);
                        if (first_select != null)
                        {
                            // Case-insensitive, so a stored "Hao" still selects the lowercase item
                            // "hao".
                            if (String.Compare(p, first_select, true) == 0)
                            {
                                select_index = all_pinyins.Count - 1;
                            }
                        }
                    }
                }

            }
            else
            {
                all_pinyins.Add(first_select);
                select_index = 0;
            }
            comboBox.ItemsSource = all_pinyins;
            // Setting SelectedIndex fires comboBox_SelectionChanged, which overwrites the text
            // with the lowercase item. The assignments below run afterwards so that the caller's
            // own spelling wins. With select_index -1 the combo box shows no selection.
            comboBox.SelectedIndex = select_index;
            if(pingyin != null && pingyin.Length > 0)
            {
                textBox.Text = pingyin;
            }
            else if (recomad != null && recomad.Length > 0)
            {
                textBox.Text = recomad;
            }
            else if(all_pinyins.Count>0)
            {
                comboBox.SelectedIndex = 0;
                textBox.Text = all_pinyins[0];
            }
            textBox.Focus();
            textBox.SelectAll();
        }

        void confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!SupportPinYin.IsPinyinSupported(textBox.Text))
            {
                KMessageBox.Show("不支持该发音，请修改拼音后再试");
                textBox.Focus();
                textBox.SelectAll();
                return;
            }
            this.DialogResult = true;
        }


        void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null here, which leaves the text box empty.
            textBox.Text = comboBox.SelectedItem as string;
            textBox.Focus();
            textBox.SelectAll();
        }
    }
}
