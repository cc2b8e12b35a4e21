/*
 * Dialog for picking a chord by root and type, playing it through MidiPlayback, and parsing
 * comma-separated chord text into lists of MIDI note numbers. The constructor fills the root,
 * chord, denominator, step, mode and hand boxes. GetChords turns a root index and a chord index
 * into pitches, and both the Listen button and GetChordsList go through it. GetChordType maps the
 * mode box's text back to ChordType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using dalroren.Player;

namespace dalroren
{
    /// <summary>
    /// ChordsSelect.xaml 的交互逻辑
    /// </summary>
    public partial class ChordsSelect : CommonControl.KForm
    {
        /// <summary>
        /// The values are fixed at 0 and 1; GetChordType maps the two chord_type strings onto them.
        /// </summary>
        public enum ChordType
        { 
            fix_end = 0,
            fix_duration = 1
        }

        public class KeySelectInfo
        {
            public string Name
            { get; set; }
            public int Value
            { get; set; }
        }
        /// <summary>
        /// An entry's index here is the key_index that GetChords takes; its Value is the semitone
        /// offset above C.
        /// </summary>
        List<KeySelectInfo> key_select_list_ = new List<KeySelectInfo>();

        public class ChordSelectInfo
        {
            public string Name
            { get; set; }
            public int[] Value
            { get; set; }
        }
        /// <summary>
        /// Each Value holds up to four steps that GetChords adds one after another, each counted in
        /// semitones from the previous note. A -1 ends the chord early.
        /// </summary>
        List<ChordSelectInfo> chord_select_list_ = new List<ChordSelectInfo>();

        public ChordsSelect()
        {
            InitializeComponent();

            //! 和弦基准音
            key_select_list_.Add(new KeySelectInfo { Name = "C", Value = 0 });
            key_select_list_.Add(new KeySelectInfo { Name = "Db", Value = 1 });
            key_select_list_.Add(new KeySelectInfo { Name = "D", Value = 2 });
            key_select_list_.Add(new KeySelectInfo { Name = "Eb", Value = 3 });
            key_select_list_.Add(new KeySelectInfo { Name = "E", Value = 4 });
            key_select_list_.Add(new KeySelectInfo { Name = "F", Value = 5 });
            key_select_list_.Add(new KeySelectInfo { Name = "Gb", Value = 6 });
            key_select_list_.Add(new KeySelectInfo { Name = "G", Value = 7 });
            key_select_list_.Add(new KeySelectInfo { Name = "Ab", Value = 8 });
            key_select_list_.Add(new KeySelectInfo { Name = "A", Value = 9 });
            key_select_list_.Add(new KeySelectInfo { Name = "Bb", Value = 10 });
            key_select_list_.Add(new KeySelectInfo { Name = "B", Value = 11 });
            comboBox_key.ItemsSource = key_select_list_;
            comboBox_key.DisplayMemberPath = "Name";
            comboBox_key.SelectedValuePath = "Value";
            comboBox_key.SelectedIndex = 0;
            //! 和弦类型及其音程
            chord_select_list_.Add(new ChordSelectInfo { Name = "", Value = new int[]{0,4,3,-1} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "m", Value = new int[]{0,3,4,-1} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "dim", Value = new int[]{0,3,3,-1} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "aug", Value = new int[]{0,4,4,-1} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "sus", Value = new int[]{0,5,2,-1} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "2", Value = new int[]{0,2,2,3} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "6", Value = new int[]{0,4,3,2} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "m6", Value = new int[]{0,3,4,2} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "M7", Value = new int[]{0,4,3,4} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "M9", Value = new int[]{4,3,4,3} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "7", Value = new int[]{0,4,3,3} });
            chord_select_list_.Add(new ChordSelectInfo { Name = "m7", Value = new int[]{0,3,4,3} });
            comboBox_chord.ItemsSource = chord_select_list_;
            comboBox_chord.DisplayMemberPath = "Name";
            comboBox_chord.SelectedValuePath = "Value";
            comboBox_chord.SelectedIndex = 0;


            List<int> s0 = new List<int>();
            s0.Add(1);
            s0.Add(2);
            s0.Add(4);
            s0.Add(8);
            s0.Add(16);
            s0.Add(32);
            s0.Add(64);
            s0.Add(128);
            denominator_edit.ItemsSource = s0;
            denominator_edit.SelectedIndex = 2;

            List<int> s1 = new List<int>();
            s1.Add(0);
            s1.Add(1);
            s1.Add(2);
            s1.Add(4);
            s1.Add(8);
            s1.Add(16);
            s1.Add(32);
            s1.Add(64);
            s1.Add(128);
            step_edit.ItemsSource = s1;
            step_edit.SelectedIndex = 0;

            // These strings must match the ones GetChordType compares; index 0 maps to fix_end.
            List<string> s5 = new List<string>();
            s5.Add("固定结尾");
            s5.Add("固定长度");
            chord_type.ItemsSource = s5;
            chord_type.SelectedIndex = 0;

            List<int> s4 = new List<int>();
            s4.Add(0);
            s4.Add(1);
            s4.Add(2);
            s4.Add(3);
            hand_edit.ItemsSource = s4;
            hand_edit.SelectedIndex = 0;
        }

        public ChordType GetChordType()
        {
            // With nothing selected, SelectedItem is null, both comparisons are nonzero, and the
            // method falls back to fix_end.
            string select = chord_type.SelectedItem as string;
            if (string.Compare(select, "固定结尾") == 0)
            {
                return ChordType.fix_end;
            }
            else if (string.Compare(select, "固定长度") == 0)
            {
                return ChordType.fix_duration;
            }
            return ChordType.fix_end;
        }

        private void Listen_Click(object sender, RoutedEventArgs e)
        {
            //! 播放
            SelectChanged();
        }

        private void SelectChanged()
        {
            // SelectedIndex is -1 when nothing is selected; GetChords returns an empty list for
            // that, so nothing plays.
            Play(GetChords(comboBox_key.SelectedIndex, comboBox_chord.SelectedIndex));
        }

        private void Play(List<int> chords)
        {
            foreach(int beat in chords)
            {
                // Each pitch of the chord is passed to MidiPlayback in turn with a one-second
                // TimeSpan.
                MidiPlayback.Get().PlayTrack(0, 0, 0, beat, TimeSpan.FromSeconds(1), 127);
            }
        }

        private List<int> GetChords(int key_index, int chord_index)
        {
            List<int> chords = new List<int>();

            // A -1 index, from no selection or from a name GetChordsList could not match, gives an
            // empty list.
            if(key_index == -1 || chord_index == -1)
            {
                return chords;
            }

            // The root is the key offset plus 60, the MIDI number for middle C, so every root lies
            // in the octave that starts there.
            int key = key_select_list_[key_index].Value + 60;
            int[] chord = chord_select_list_[chord_index].Value;
            // chord_key accumulates, so each step is relative to the last note. For example, root
            // D (62) with "m" {0,3,4,-1} gives 62, 65, 69 and stops at -1; root C with "7"
            // {0,4,3,3} gives 60, 64, 67, 70.
            int chord_key = key;
            for(int i=0; i<4; ++i)
            {
                if(chord[i] < 0)
                {
                    break;
                }
                chords.Add(chord_key + chord[i]);
                chord_key += chord[i];
            }
            return chords;
        }

        public List<List<int>> GetChordsList()
        {
            List<List<int>> chords_list = new List<List<int>>();
            string chord_text = textBox.Text;
            // Each comma-separated entry yields one list, in order. An empty box still yields one
            // empty list, because Split returns a single empty string.
            string[] lines = chord_text.Split(',');
            foreach(string chord_line in lines)
            {
                string chord_trim = chord_line.Trim();
                // A blank entry, or one that starts with '0', adds an empty list, which keeps
                // exactly one list per entry.
                if (chord_trim.Length == 0 || chord_trim[0] == '0')
                {
                    chords_list.Add(new List<int>());
                    continue;
                }
                // The root is one letter, or two when the second character is 'b', to match the
                // flat names in key_select_list_. For example, "Ebm7" splits into "Eb" and "m7".
                // "C#" splits into "C" and "#", which matches no chord name, so that entry comes
                // out empty.
                int key_str_len = 1;
                if(chord_trim.Length > 1)
                {
                    if(chord_trim[1] == 'b')
                    {
                        key_str_len += 1;
                    }
                }
                string key_str = chord_trim.Substring(0, key_str_len);
                string chord_str = chord_trim.Substring(key_str_len);

                // Names are compared exactly and case-sensitively, so a root not in the list, such
                // as "c" or "Cb", leaves -1.
                int key_index = -1;
                for(int i=0; i<key_select_list_.Count(); ++i)
                {
                    if(key_select_list_[i].Name == key_str)
                    {
                        key_index = i;
                        break;
                    }
                }

                int chord_index = -1;
                for(int i=0; i<chord_select_list_.Count(); ++i)
                {
                    // An empty suffix is caught on the first pass and selects the unnamed entry at
                    // index 0.
                    if(chord_str.Length == 0)
                    {
                        chord_index = 0;
                        break;
                    }
                    if(chord_select_list_[i].Name == chord_str)
                    {
                        chord_index = i;
                        break;
                    }
                }

                // An unmatched root or suffix still adds an entry, which comes out empty through
                // the -1 check in GetChords.
                chords_list.Add(GetChords(key_index, chord_index));
            }
            return chords_list;
        }
    }
}
