/*
 * Draws the vertical keyboard beside a note grid in three interchangeable layouts: a chromatic
 * keyboard of white and black keys, a 70-row scale-degree keyboard, and a percussion column with
 * one row per CHANNEL_10 value. UserControl_Loaded builds all three once and calls ChangeDisplay,
 * which picks the visible canvas and relabels keys for the chosen tonic. ChangeScale repositions
 * every key from its stored unscaled rectangle. Hover from the grid (CheckHover) and mouse
 * enter/leave go through ResetSelected and then IPianoKey.OnSelectedChange, while playback events
 * switch single keys on and off; clicking a key plays its note through the shared MIDI playback
 * object.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections;
using System.Collections.Generic;

namespace dalroren.components
{
    /// <summary>
    /// Piano.xaml 的交互逻辑
    /// </summary>
    public partial class Piano : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Tonic for scale-degree labels; GetSimpleTrack, FindSimpleKey and ChangeDisplay use its
        /// integer value minus one as a semitone offset from C, so C through B must stay at 1
        /// through 12 in semitone order, with International at 0 (letter names) and Beat after B.
        /// </summary>
        public enum BaseKeyMode
        {
            International,
            C,
            Cs,
            D,
            Eb,
            E,
            F,
            Fs,
            G,
            Gs,
            A,
            Bb,
            B,
            Beat
        }
        /// <summary>
        /// Chooses which canvas is visible and how CheckHover maps a y position to a key: Normal
        /// uses the chromatic keys, Simple the scale-degree rows, Beat the percussion keys.
        /// </summary>
        public enum KeyTypeMode
        {
            Normal,
            Simple,
            Beat
        }

        /// <summary>
        /// Chromatic keys keyed 0 to 131 in falling pitch, white and black interleaved, so the
        /// entry at k plays note 131 - k; entries 0 to 3 (notes 128 to 131) lie above the top of
        /// the grid.
        /// </summary>
        private SortedList keys = null;
        /// <summary>
        /// Percussion keys keyed by their note number, not by position.
        /// </summary>
        private SortedList b_keys = null;
        /// <summary>
        /// Scale-degree rows keyed 0 (top) to 69 (bottom).
        /// </summary>
        private SortedList s_keys = null;

        /// <summary>
        /// Note names for the twelve semitones keyed 1 (C) to 12 (B); a name longer than one
        /// character marks a black key, which ChangeDisplay relies on.
        /// </summary>
        private SortedList key_node = null;
        /// <summary>
        /// OnMidiEventSended and MyMouseDown dereference it, so SetModel must run before playback
        /// events or clicks reach this control.
        /// </summary>
        private dalroren.model.MusicGridModel model = null;

        /// <summary>
        /// Unscaled white-key height; seven of them (217) nearly span one octave of grid rows (12 ×
        /// 18 = 216), so the lowest white key of each octave is trimmed to 30.
        /// </summary>
        double key_height = 31;
        /// <summary>
        /// Unscaled height of one semitone row of the note grid; black keys and percussion keys use
        /// it, and CheckHover divides y by it to find the row.
        /// </summary>
        double grid_height = 18;

        /// <summary>
        /// Current tonic and layout; written only by ChangeDisplay and read when keys are labelled,
        /// mapped to notes and hit-tested.
        /// </summary>
        BaseKeyMode base_key_mode = BaseKeyMode.C;
        KeyTypeMode key_type_mode = KeyTypeMode.Normal;
        /// <summary>
        /// Zoom factors from ChangeScale; CheckHover needs them to turn a scaled y back into a row.
        /// </summary>
        double scale_x_ = 1.0, scale_y_ = 1.0;

        /// <summary>
        /// Highest note shown; with 127 the chromatic keyboard needs ceil(127 / 12) = 11 octaves,
        /// i.e. 132 keys.
        /// </summary>
        int max_key_count = 127;

        public Piano()
        {
            InitializeComponent();

            key_node = new SortedList();
            // Created empty here so ChangeSimpleKeyState, run by ChangeDisplay, can loop over it
            // before Loaded fills it.
            s_keys = new SortedList();

            // ChangeDisplay reads these as 12 - i % 12 and j + 1, so the keys must stay 1 to 12 in
            // order from C to B.
            key_node.Add(1, "C");
            key_node.Add(2, "C#");
            key_node.Add(3, "D");
            key_node.Add(4, "Eb");
            key_node.Add(5, "E");
            key_node.Add(6, "F");
            key_node.Add(7, "F#");
            key_node.Add(8, "G");
            key_node.Add(9, "G#");
            key_node.Add(10, "A");
            key_node.Add(11, "Bb");
            key_node.Add(12, "B");

        }

        public void SetModel(dalroren.model.MusicGridModel m)
        {
            model = m;
        }

        /// <summary>
        /// Handed to every key as a delegate and called each time a key lights up, so a new
        /// selected singer shows on the next highlight; without a model or singer a fixed opaque
        /// color is used.
        /// </summary>
        private System.Windows.Media.Color GetSingerColor()
        {
            if(model != null && model.GetSelectedSinger() != null)
            {
                return LyricEdit.converToColor(model.GetSelectedSinger().color);
            }
            return System.Windows.Media.Color.FromArgb(255, 196, 69, 72);
        }

        /// <summary>
        /// Maps a scale-degree row (0 at top, 69 at bottom) to a note number: every 7 rows make one
        /// 12-semitone octave, the row within the group picks a major-scale step from index, and
        /// the tonic's offset from C is added. In D (offset 2), row 6 gives 63 / 7 = 9 and 63 % 7 =
        /// 0, so 9 × 12 + 0 + 2 = 110; row 69 in C gives 0.
        /// </summary>
        private int GetSimpleTrack(int num)
        {
            // Semitone offsets of the seven major-scale steps above the tonic; track_d is 6 for
            // the top row of each group, which gets step B.
            int[] index = new int[]{
                0, 
                2,//D
                4,//E
                5,//F
                7,//G
                9,//A
                11//B
            };
            // International and Beat fall outside 0 to 11 and are treated as C.
            int key = (int)base_key_mode - 1;
            if(key < 0 || key > 11)
            {
                key = 0;
            }
            int track_s = (69 - num) / 7;
            int track_d = (69 - num) % 7;
            return track_s * 12 + index[track_d] + key;
        }

        /// <summary>
        /// Builds 70 equal rows, ten groups of seven labelled 7 down to 1; the bottom row of each
        /// group also shows an octave name, from C8 at the top to C-1 at the bottom. Rows are
        /// stacked by key_height, not grid_height, so they do not line up with the semitone grid,
        /// and CheckHover divides by key_height for this layout.
        /// </summary>
        private void CreateSimpleKey()
        {
            for (int i = 0; i < 70; i++)
            {
                PianoKey key = new PianoKey();
                canvas_simple_key.Children.Add(key);
                System.Windows.Controls.Panel.SetZIndex(key, 1);
                System.Windows.Controls.Canvas.SetLeft(key, 0);
                System.Windows.Controls.Canvas.SetTop(key, i * key_height);
                // Unscaled rectangle that ChangeScale multiplies; after the first rescale its
                // width of 136 replaces the initial width of 157.
                key.ori_rect = new System.Windows.Rect(0, i * key_height, 136, key_height);
                key.Width = 157;
                key.Height = key_height;
                key.SetNumber((7 - (i % 7)).ToString());
                key.EnableG(false);
                // Computed for the tonic current at creation; ChangeSimpleKeyState reassigns it
                // whenever this layout is shown.
                key.track = GetSimpleTrack(i);
                key.MouseEnter += new System.Windows.Input.MouseEventHandler(MyMouseEnter);
                key.MouseLeave += new System.Windows.Input.MouseEventHandler(MyMouseLeave);
                key.MouseDown += new System.Windows.Input.MouseButtonEventHandler(MyMouseDown);
                key.getSingerColor = new global::dalroren.components.PianoKey.GetSingerColor(GetSingerColor);
                if (i % 7 == 6)
                {
                    key.EnableG(true);
                    key.SetG("C" + (8 - i / 7).ToString());
                }
                s_keys.Add(i, key);

            }
        }

        /// <summary>
        /// The body runs only once: keys stays non-null afterwards, so a repeated Loaded (WPF
        /// raises it again when the control re-enters the visual tree) neither duplicates keys nor
        /// subscribes to playback events a second time.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (keys != null)
            {
                return;
            }
            keys = new SortedList();
            b_keys = new SortedList();

            int index = 0;

            // ceil(127 / 12) = 11 octaves, so max_index is 131 and the keyboard is built from note
            // 131 down to 0.
            int active_count = (int)Math.Ceiling((double)max_key_count / 12);
            int max_index = active_count * 12 - 1;

            // (11 - 127 % 12) × 18 = 72: the top four semitone rows, notes 128 to 131, are pushed
            // above y = 0 so note 127 sits on the first grid row, the same row CheckHover and the
            // beat keys use.
            double move = (11 - (max_key_count % 12)) * grid_height;

            // Each octave i is built top-down as B, Bb, A, G#, G, F#, F, E, Eb, D, C#, C, each key
            // taking the next index, so position i × 12 + k is note 131 - (i × 12 + k).
            for (int i = 0; i < active_count; i++)
            {
                for (int j = 0; j < 7; j++)
                {
                    PianoKey key = new PianoKey();
                    canvas_key.Children.Add(key);
                    System.Windows.Controls.Panel.SetZIndex(key, 1);
                    System.Windows.Controls.Canvas.SetLeft(key, 0);
                    // White keys stack at key_height within the octave's 216-pixel band.
                    double current_top = grid_height * 12 * i + key_height * j - move;
                    System.Windows.Controls.Canvas.SetTop(key, current_top);
                    key.ori_rect = new System.Windows.Rect(0, current_top, 136, key_height);
                    key.Width = 157;
                    key.Height = key_height;
                    key.SetNumber((7 - j).ToString());
                    key.EnableG(false);
                    // index has not been incremented yet, so this white key is note max_index -
                    // index.
                    key.track = max_index - index;
                    key.MouseEnter += new System.Windows.Input.MouseEventHandler(MyMouseEnter);
                    key.MouseLeave += new System.Windows.Input.MouseEventHandler(MyMouseLeave);
                    key.MouseDown += new System.Windows.Input.MouseButtonEventHandler(MyMouseDown);
                    key.getSingerColor = new global::dalroren.components.PianoKey.GetSingerColor(GetSingerColor);
                    // The C key gets the octave name, C9 for i = 0 down to C-1 for i = 10, and is
                    // cut to 216 - 186 = 30 pixels so the octave band stays exactly 12 rows.
                    if (j == 6)
                    {
                        key.EnableG(true);
                        key.SetG("C" + (9 - i));
                        double cur_height = grid_height * 12 - key_height * 6;
                        key.Height = cur_height;
                    }
                    keys.Add(index, key);
                    index++;

                    // No black key follows F (j = 3) or C (j = 6).
                    if (j == 3 || j == 6)
                    {
                        continue;
                    }

                    // key_part is the black key's semitone row counted from the octave's B row: Bb
                    // 1, G# 3, F# 5, Eb 8, C# 10.
                    int key_part = 0;
                    if (j == 0)
                    {
                        key_part = 1;
                    }
                    if (j == 1)
                    {
                        key_part = 3;
                    }
                    if (j == 2)
                    {
                        key_part = 5;
                    }
                    if (j == 4)
                    {
                        key_part = 8;
                    }
                    if (j == 5)
                    {
                        key_part = 10;
                    }

                    PianoBKey b_key = new PianoBKey();
                    canvas_key.Children.Add(b_key);
                    System.Windows.Controls.Panel.SetZIndex(b_key, 10);
                    System.Windows.Controls.Canvas.SetLeft(b_key, 0);
                    // Black keys sit exactly on a grid row, unlike white keys.
                    current_top = grid_height * (i * 12 + key_part) - move;
                    System.Windows.Controls.Canvas.SetTop(b_key, current_top);
                    b_key.Width = 104;
                    b_key.Height = grid_height;
                    b_key.ori_rect = new System.Windows.Rect(0, current_top, 104, 18);
                    // index was incremented after the white key, so this key is one semitone below
                    // it.
                    b_key.track = max_index - index;
                    b_key.MouseEnter += new System.Windows.Input.MouseEventHandler(MyMouseEnter);
                    b_key.MouseLeave += new System.Windows.Input.MouseEventHandler(MyMouseLeave);
                    b_key.MouseDown += new System.Windows.Input.MouseButtonEventHandler(MyMouseDown);
                    b_key.getSingerColor = new global::dalroren.components.PianoBKey.GetSingerColor(GetSingerColor);
                    // The label stays hidden until ChangeDisplay calls SetNumber or SetKey.
                    b_key.g_number.Visibility = System.Windows.Visibility.Hidden;
                    keys.Add(index, b_key);
                    index++;



                }
            }

            int b_index = 0;

            // c10_name, c10 and the loop's names are matched by position, so CHANNEL_10 and
            // CHANNEL_10_EN must list the same entries in the same order, and the int[] cast needs
            // CHANNEL_10 to have int as its underlying type.
            string[] c10_name = Enum.GetNames(typeof(dalroren.Instruments.CHANNEL_10_EN));
            int[] c10 = (int[])Enum.GetValues(typeof(dalroren.Instruments.CHANNEL_10));

            foreach(var beat in Enum.GetNames(typeof(dalroren.Instruments.CHANNEL_10)))
            {
                BeatKey key = new BeatKey();
                canvas_beat.Children.Add(key);
                // Placed on its note's grid row: note 127 at y = 0, note 36 at (127 - 36) × 18 =
                // 1638.
                double current_top = grid_height * (max_key_count - c10[b_index]);
                System.Windows.Controls.Canvas.SetLeft(key, 0);
                System.Windows.Controls.Canvas.SetTop(key, current_top);
                
                key.ori_rect = new System.Windows.Rect(0, current_top, 136, grid_height);
                key.key.Text = beat;
                key.key.ToolTip = c10_name[b_index];
                key.Width = 157;
                key.Height = grid_height;
                key.track = c10[b_index];
                key.MouseEnter += new System.Windows.Input.MouseEventHandler(MyMouseEnter);
                key.MouseLeave += new System.Windows.Input.MouseEventHandler(MyMouseLeave);
                key.MouseDown += new System.Windows.Input.MouseButtonEventHandler(MyMouseDown);
                key.getSingerColor = new global::dalroren.components.BeatKey.GetSingerColor(GetSingerColor);
                // Keyed by note number; SortedList.Add throws if two entries share a value.
                b_keys.Add(c10[b_index], key);
                b_index ++;
            }


            CreateSimpleKey();

            // Applies the mode chosen before loading, now that keys exist to be labelled.
            ChangeDisplay(base_key_mode, key_type_mode);
            // Playback notes light keys, and starting playback clears any hover highlight.
            dalroren.Player.MidiPlayback.Get().OnMidiEventSended += new Player.MidiPlayer.OnMidiEvent(OnMidiEventSended);
            dalroren.Player.PlaybackControl.Get().OnPlay += Piano_OnPlay;
        }

        private void Piano_OnPlay(object sender, EventArgs e)
        {
            ResetSelected(null);
        }

        /// <summary>
        /// Lights (on = true) or clears keys for a batch of notes, but only when they belong to the
        /// selected track: same track type, plus same channel for MIDI tracks and same TrackID for
        /// singer tracks. Pitched notes switch both the chromatic key and the scale-degree row;
        /// notes on zero-based channel 9 (MIDI channel 10, percussion) switch the beat key. Keys
        /// are switched whichever layout is visible, so changing layout during playback shows the
        /// same state.
        /// </summary>
        public void OnMidiEventSended(TrackType track_type, string track_id, IEnumerable<Note> tracks, bool on)
        {
            int channel = 0;
            BaseTrackInfo track = model.GetSelectedTrack();
            if (track == null || track_type != track.Type)
            {
                return;
            }

            if (track_type == TrackType.MIDI)//MIDI音轨要判断通道
            {
                MIDITrack midi_track = track as MIDITrack;
                if (midi_track != null)
                {
                    channel = midi_track.Channel;
                }
            }
            else if (track_type == TrackType.Singer)//人声音轨要判断TrackID
            {
                if (track_id != track.TrackID)
                {
                    return;
                }
            }

            // 131, the position of the top note, so note n sits at position 131 - n in keys.
            int index = (int)Math.Ceiling((double)max_key_count / 12) * 12 - 1;

            foreach (var note in tracks)
            {
                int cur_track = global::dalroren.BeatItem.NoteNumberToTrack((byte)note.NoteNumber);
                int cur_channel = (byte)note.Channel;

                // Notes outside 0 to 127 are ignored.
                if (cur_track >= 0 && cur_track <= max_key_count)
                {
                    if (track_type == TrackType.MIDI)
                    {
                        if (channel != cur_channel)
                        {
                            continue;
                        }
                    }
                    if (cur_channel == 9)
                    {
                        // A drum note with no beat key returns from the whole method, so the rest
                        // of this batch is not updated.
                        if (!b_keys.ContainsKey(cur_track))
                        {
                            return;
                        }
                        IPianoKey b_key = b_keys[cur_track] as IPianoKey;
                        if (b_key != null)
                        {
                            b_key.OnSelectedChange(on);
                        }
                    }
                    else
                    {
                        // keys holds the contiguous keys 0 to 131, so position and key coincide
                        // and GetByIndex finds note cur_track.
                        IPianoKey key = keys.GetByIndex(index - cur_track) as IPianoKey;
                        if (key != null)
                        {
                            key.OnSelectedChange(on);
                        }

                        // null for notes outside the current major scale or outside the 70 rows.
                        IPianoKey s_key = FindSimpleKey(cur_track);
                        if (s_key != null)
                        {
                            s_key.OnSelectedChange(on);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes each row's note for the current tonic and hides rows outside 0 to 127; in B
        /// the top row becomes 119 + 11 = 130 and is hidden.
        /// </summary>
        private void ChangeSimpleKeyState()
        {
            for (int i = 0; i < s_keys.Count; i++)
            {
                int track = GetSimpleTrack(i);
                ((PianoKey)s_keys[i]).track = track;
                if (track > 127 || track < 0)
                {
                    ((PianoKey)s_keys[i]).Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    ((PianoKey)s_keys[i]).Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Inverse of GetSimpleTrack: anchor removes the tonic (for C to B it equals track minus
        /// the tonic's offset), the five semitones outside the major scale are rejected, and octave
        /// and step are turned back into a row. In C, note 60 gives anchor 60, mod 0, row 69 - (5 ×
        /// 7 + 0) = 34, and GetSimpleTrack(34) gives 60 again.
        /// </summary>
        private IPianoKey FindSimpleKey(int track)
        {
            int anchor = track + 1 - (int)base_key_mode;
            if(anchor < 0)
            {
                return null;
            }
            int mod = anchor % 12;
            if (mod == 1 ||
                mod == 3||
                mod == 6||
                mod == 8||
                mod == 10)
            {
                return null;
            }
            // Scale step for each semitone; entries for the rejected semitones are never read.
            int[] mod_key_map = new int[]
            {
                0,//C
                0,//C#
                1,//D
                1,//Eb
                2,//E
                3,//F
                3,//F#
                4,//G
                4,//G#
                5,//A
                5,//Bb
                6//B
            };
            int index = 69 - (anchor / 12 * 7 + mod_key_map[mod]);
            // Low notes give an index above 69 and high ones a negative index; both mean no row.
            if(index < 0 || index >= s_keys.Count)
            {
                return null;
            }
            return s_keys.GetByIndex(index) as IPianoKey;
        }

        /// <summary>
        /// Sounds the clicked key's note with the selected MIDI track's channel, bank and program,
        /// or 0 for all three when the selected track is not a MIDI track; the one-second TimeSpan
        /// and 127 are passed unchanged to PlayTrack.
        /// </summary>
        private void MyMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MIDITrack midi_track = model.GetSelectedTrack() as MIDITrack;
            int track = ((IPianoKey)sender).GetTrack();
            dalroren.Player.MidiPlayback.Get().PlayTrack(midi_track != null ? midi_track.Channel : (byte)0,
                midi_track != null ? midi_track.Bank: 0, midi_track != null ? midi_track.Program : (byte)0, track, TimeSpan.FromSeconds(1), 127);
        }


        /// <summary>
        /// Clears every key in all three layouts except exclude, compared by reference. Leaving the
        /// target out lets the caller then select it without a clear-and-set cycle, because
        /// OnSelectedChange ignores a request matching the current state.
        /// </summary>
        private void ResetSelected(Object exclude)
        {
            foreach (DictionaryEntry sColl in keys)
            {
                if(sColl.Value == exclude){
                    continue;
                }
                ((IPianoKey)sColl.Value).OnSelectedChange(false);
            }

            foreach (DictionaryEntry sColl in b_keys)
            {
                if (sColl.Value == exclude)
                {
                    continue;
                }
                ((IPianoKey)sColl.Value).OnSelectedChange(false);
            }

            foreach (DictionaryEntry sColl in s_keys)
            {
                if (sColl.Value == exclude)
                {
                    continue;
                }
                ((IPianoKey)sColl.Value).OnSelectedChange(false);
            }
        }

        /// <summary>
        /// Keeps exactly one key lit: the one under the mouse.
        /// </summary>
        private void MyMouseEnter(object sender, EventArgs e)
        {
            ResetSelected(sender);
            IPianoKey p = sender as IPianoKey;
            if(p != null)
            {
                p.OnSelectedChange(true);
            }
        }

        private void MyMouseLeave(object sender, EventArgs e)
        {
            ResetSelected(null);
        }

        /// <summary>
        /// Highlights the key under a y position in the visible layout and clears the rest; skipped
        /// while playing so playback highlights are not overwritten. y is in scaled pixels and is
        /// divided by the scaled row height. At scale 1, y = 40 is row 2; Normal adds the four
        /// hidden rows to get position 6, note 131 - 6 = 125, the same note as b_index = 127 - 2.
        /// </summary>
        public void CheckHover(int y)
        {
            if (Player.PlaybackControl.Get().IsPlaying)
                return;
            int index = (int)(y / (grid_height * scale_y_));
            int b_index = max_key_count - index;
            int move = 11 - (max_key_count % 12);
            if (key_type_mode == KeyTypeMode.Simple)
            {
                // Scale-degree rows are key_height tall, so Simple divides by that instead.
                index = (int)(y / (key_height * scale_y_));
                if (s_keys.ContainsKey(index))
                {
                    ResetSelected(s_keys[index]);
                    ((IPianoKey)s_keys[index]).OnSelectedChange(true);
                }
            }
            else if (key_type_mode == KeyTypeMode.Normal)
            {
                int key_index = index + move;
                if (keys.ContainsKey(key_index))
                {
                    ResetSelected(keys[key_index]);
                    ((IPianoKey)keys[key_index]).OnSelectedChange(true);
                }

            }
            else if (key_type_mode == KeyTypeMode.Beat)
            {
                if (b_keys.ContainsKey(b_index))
                {
                    ResetSelected(b_keys[b_index]);
                    IPianoKey key = b_keys[b_index] as IPianoKey;
                    if (key != null)
                    {
                        key.OnSelectedChange(true);
                    }
                }
            }
        }

        public void ChangeDisplay(BaseKeyMode mode)
        {
            ChangeDisplay(mode, key_type_mode);
        }

        /// <summary>
        /// Stores the tonic and layout, shows one canvas and, except in Beat, relabels the
        /// chromatic keys. Before Loaded, keys is null, so only the stored values and canvas
        /// visibility change; Loaded calls this again to label the keys.
        /// </summary>
        public void ChangeDisplay(BaseKeyMode mode, KeyTypeMode type)
        {
            base_key_mode = mode;
            key_type_mode = type;
            // Returning here leaves the chromatic labels on the previous tonic until another
            // layout is chosen.
            if(type == KeyTypeMode.Beat)
            {
                canvas_beat.Visibility = System.Windows.Visibility.Visible;
                canvas_key.Visibility = System.Windows.Visibility.Hidden;
                canvas_simple_key.Visibility = System.Windows.Visibility.Hidden;
                return;
            }
            else if(type == KeyTypeMode.Normal)
            {
                canvas_beat.Visibility = System.Windows.Visibility.Hidden;
                canvas_key.Visibility = System.Windows.Visibility.Visible;
                canvas_simple_key.Visibility = System.Windows.Visibility.Hidden;
            }
            else if(type == KeyTypeMode.Simple)
            {
                canvas_beat.Visibility = System.Windows.Visibility.Hidden;
                canvas_key.Visibility = System.Windows.Visibility.Hidden;
                canvas_simple_key.Visibility = System.Windows.Visibility.Visible;
                // Scale-degree rows follow the tonic only through this call.
                ChangeSimpleKeyState();
            }

            if(keys == null)
            {
                return;
            }

            // Letter names: position i % 12 counts down from B (0) to C (11), so key_node[12 - i %
            // 12] is its name and 9 - i / 12 its octave; i = 59 gives C5 for note 72. C labels
            // stay visible while the other labels show only on hover, and octave names are turned
            // off.
            if(mode == BaseKeyMode.International)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = key_node[12 - i % 12] as string;
                    bool hover = true;
                    if (i % 12 == 11)
                    {
                        hover = false;
                    }
                    key += (9 - i / 12);
                    IPianoKey piano_key = keys[i] as IPianoKey;
                    if (piano_key != null)
                    {
                        piano_key.SetKey(key, hover);
                        piano_key.EnableG(false);
                    }
                }
            }
            else
            {
                // Tonic offset from C: C 0 through B 11.
                int real_mode = (int)mode - 1;
                int active_count = (int)Math.Ceiling((double)max_key_count / 12);
                for (int i = 0; i < active_count; i++)
                {
                    int index = 1;
                    ((IPianoKey)keys[i * 12 + 11]).EnableG(true);
                    for (int j = 0; j < 12; j++)
                    {
                        // j counts semitones up from the tonic, (j + real_mode) % 12 is that
                        // note's semitone above C, and 11 minus it is its position in the octave
                        // block. Semitones whose C-based name is one letter (0, 2, 4, 5, 7, 9, 11)
                        // are the scale steps and get 1 to 7; the rest get an empty label. In D, j
                        // = 0 labels position 9 (D) as 1 and j = 4 labels position 5 (F#) as 3;
                        // past B the labels wrap to lower notes of the same block.
                        int key_index = 11 - (j + real_mode) % 12;
                        string key = key_node[j + 1] as string;
                        if (key.Length > 1)
                        {
                            key = "";
                        }
                        else
                        {
                            key = index.ToString();
                            index++;
                        }
                        int index_index = i * 12 + key_index;
                        if (keys.ContainsKey(index_index))
                        {
                            ((IPianoKey)keys[index_index]).SetNumber(key);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Sets position and size from the key's unscaled rectangle, so repeated calls do not
        /// compound: scaling by 2 and then 1.5 gives 1.5 times the original, not 3.
        /// </summary>
        private void ScaleKey(double scaleX, double scaleY, System.Windows.Controls.UserControl te)
        {
            System.Windows.Rect tmp = ((IPianoKey)te).GetOriRect();
            System.Windows.Controls.Canvas.SetLeft(te, tmp.Left * scaleX);
            System.Windows.Controls.Canvas.SetTop(te, tmp.Top * scaleY);
            te.Width = tmp.Width * scaleX;
            te.Height = tmp.Height * scaleY;
        }

        /// <summary>
        /// Stores the factors before the loaded check so CheckHover uses them even if this runs
        /// before Loaded; then rescales keys in all three layouts.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY)
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            if (keys == null || b_keys == null || s_keys == null)
            {
                return;
            }
            foreach (DictionaryEntry iColl in keys)
            {
                ScaleKey(scaleX, scaleY, iColl.Value as System.Windows.Controls.UserControl);
                // Exact type check: black keys are PianoBKey and keep their label margin, while
                // white keys get a bottom margin scaled with the height.
                if (iColl.Value.GetType() == typeof(PianoKey))
                {
                    ((PianoKey)iColl.Value).g_number.Margin = new System.Windows.Thickness(25, 0, 0, 4 * scaleY);
                }
            }

            foreach (DictionaryEntry iColl in b_keys)
            {
                ScaleKey(scaleX, scaleY, iColl.Value as System.Windows.Controls.UserControl);
            }

            foreach (DictionaryEntry sColl in s_keys)
            {
                ScaleKey(scaleX, scaleY, sColl.Value as System.Windows.Controls.UserControl);
                ((PianoKey)sColl.Value).g_number.Margin = new System.Windows.Thickness(25, 0, 0, 4 * scaleY);
            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// Display label for each mode; GetDisplayBaseKeyMode maps each label back, and an unlisted
        /// value gives C.
        /// </summary>
        public string BaseKeyModeToString(BaseKeyMode mode)
        {
            if(mode == BaseKeyMode.International)
            {
                return "国际谱";
            }
            else if (mode == BaseKeyMode.C)
            {
                return "C";
            }
            else if (mode == BaseKeyMode.Cs)
            {
                return "C#/Db";
            }
            else if (mode == BaseKeyMode.D)
            {
                return "D";
            }
            else if (mode == BaseKeyMode.Eb)
            {
                return "D#/Eb";
            }
            else if (mode == BaseKeyMode.E)
            {
                return "E";
            }
            else if (mode == BaseKeyMode.F)
            {
                return "F";
            }
            else if (mode == BaseKeyMode.Fs)
            {
                return "F#/Gb";
            }
            else if (mode == BaseKeyMode.G)
            {
                return "G";
            }
            else if (mode == BaseKeyMode.Gs)
            {
                return "G#/Ab";
            }
            else if (mode == BaseKeyMode.A)
            {
                return "A";
            }
            else if (mode == BaseKeyMode.Bb)
            {
                return "A#/Bb";
            }
            else if (mode == BaseKeyMode.B)
            {
                return "B";
            }
            else if (mode == BaseKeyMode.Beat)
            {
                return "打击乐";
            }
            return "C";
        }
        /// <summary>
        /// Inverse of BaseKeyModeToString; comparison is exact and case-sensitive, so any other
        /// string, null included, gives C.
        /// </summary>
        public static BaseKeyMode GetDisplayBaseKeyMode(string value)
        {
            if (value == "国际谱")
            {
                return BaseKeyMode.International;
            }
            else if (value == "C")
            {
                return BaseKeyMode.C;
            }
            else if (value == "C#/Db")
            {
                return BaseKeyMode.Cs;
            }
            else if (value == "D")
            {
                return BaseKeyMode.D;
            }
            else if (value == "D#/Eb")
            {
                return BaseKeyMode.Eb;
            }
            else if (value == "E")
            {
                return BaseKeyMode.E;
            }
            else if (value == "F")
            {
                return BaseKeyMode.F;
            }
            else if (value == "F#/Gb")
            {
                return BaseKeyMode.Fs;
            }
            else if (value == "G")
            {
                return BaseKeyMode.G;
            }
            else if (value == "G#/Ab")
            {
                return BaseKeyMode.Gs;
            }
            else if (value == "A")
            {
                return BaseKeyMode.A;
            }
            else if (value == "A#/Bb")
            {
                return BaseKeyMode.Bb;
            }
            else if (value == "B")
            {
                return BaseKeyMode.B;
            }
            else if (value == "打击乐")
            {
                return BaseKeyMode.Beat;
            }
            return BaseKeyMode.C;
        }
    }
}
