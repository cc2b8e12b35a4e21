/*
 * Holds the editing model behind a piano-roll note grid. Each lyric item in m_tes carries a scaled
 * on-screen rect (current_rect), a zoom-1 rect (ori_rect) and a BeatItem with tick, pitch and
 * lyric, and the edit methods rebuild the second and third from the first after each change. Most
 * edits are then written to music_source_file with change_self raised, and the inbound entry
 * points TrackChange, AddBeatItems, ModifyBeatItems, RemoveBeatItems, SetTempoInfo,
 * ChangeDisplayMode and ClearSelect return at once while it is raised. A "simple" display maps
 * twelve pitches onto seven rows per octave, and a parsed guide melody in simple_note_list_ limits
 * which rows may be clicked. The selection lives in m_select_list as overlay rectangles: drag
 * methods move the overlays, and the matching commit methods rewrite the items.
 */
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dalroren.model
{
    public class MusicGridModel
    {
        /// <summary>
        /// Number of ticks in one grid unit. SetTempoInfo sets it to ticks per quarter divided by
        /// 32, so a quarter note spans 32 units and a whole note 128. GetTimeX, ResetBeatItem and
        /// the note parsers all scale by it, so it must be set before any conversion.
        /// </summary>
        public int times_of_128 { get; set; } = 3;

        /// <summary>
        /// Per-track store of lyric items; its select_singer names the track that every
        /// parameterless call works on.
        /// </summary>
        public LyricList m_tes { get; private set; } = new LyricList();
        public LyricSelectList m_select_list { get; set; }
        /// <summary>
        /// Horizontal and vertical zoom. ori_rect and the guide-note rects are kept at zoom 1, and
        /// code divides or multiplies by these factors to move between the two spaces.
        /// </summary>
        public double scale_x_ = 1;
        public double scale_y_ = 1;

        /// <summary>
        /// Returns the live list rather than a new one; InitSimpleNoteList rebuilds it in place and
        /// ClearAll empties it.
        /// </summary>
        public List<SimpleNote> GetSimpleNoteList()
        {
            return simple_note_list_;
        }

        /// <summary>
        /// Positions of sung notes that are followed by a rest. MakePlaySet ends the lyrics at
        /// those positions with a line break.
        /// </summary>
        public List<int> GetSimpleSegmentList()
        {
            return segment_List;
        }

        /// <summary>
        /// Builds simple_note_list_ from a guide melody given as parallel per-bar strings.
        /// sections[i] holds the comma-separated note lengths of bar i. tonics[i] holds up to two
        /// space-separated pitch sets: the first goes to the bar's first note, the second to the
        /// note that starts exactly half a bar in. Extra entries in the longer list are ignored,
        /// and nothing is rebuilt without a selected track. At the end it reports the shortest note
        /// as a denominator and rebuilds the clickable rects.
        /// </summary>
        public void InitSimpleNoteList(long start, string baseKey, List<string> tonics, List<string> sections)
        {
            var si = GetSelectedSinger();
            if (si == null)
            {
                return;
            }
            components.Piano.BaseKeyMode baseKeyMode = si.baseKeyMode;
            // A non-empty baseKey overrides the track's base key and is pushed to the track
            // through ChangeDisplayMode, so the pitch sets below are parsed against the new key.
            if (baseKey.Length > 0)
            {
                baseKeyMode = components.Piano.GetDisplayBaseKeyMode(baseKey);
                ChangeDisplayMode(si.id, true, baseKeyMode, si.keyTypeMode);
            }

            // Both lists are cleared together because segment positions only make sense against
            // the notes parsed in this call.
            simple_note_list_.Clear();
            segment_List.Clear();
            long accu_time = 0;
            // Only the time signature in force at tick zero is read, so every bar gets the same
            // length. With times_of_128 = 3 and 4/4, bar_time = 3 × 128 × 4 / 4 = 384 ticks; in
            // 3/4 it is 288.
            MetricTimeSpan mt = TimeConverter.ConvertTo<MetricTimeSpan>(0, tempo_map);
            var ts = tempo_map.GetTimeSignatureAtTime(mt);
            long bar_time = times_of_128 * 128 * ts.Numerator / ts.Denominator;
            // index ends up as the zero-based position of the latest sung (non-rest) note, counted
            // across all bars.
            int index = -1;

            long minSimpleNode = 0;
            for (int i = 0; i < tonics.Count; i++)
            {
                // Stops at the shorter of the two lists.
                if (i >= sections.Count) break;

                List<SimpleNote> list = ParserTime(sections[i]);
                ParserTone(tonics[i], baseKeyMode, out List<int> tone1, out List<int> tone2);
                long bar_accu_time = 0;
                for (int j = 0; j < list.Count; j++)
                {
                    var item = list[j];
                    // accu_time runs across bars, so each note's start is absolute from tick zero.
                    item.start = accu_time;
                    if (!item.rest)
                    {
                        index++;
                    }
                    else
                    {
                        // A rest records the position of the last sung note before it. A rest
                        // before any sung note (index still -1) records nothing, and consecutive
                        // rests record the same position again.
                        if (index != -1)
                        {
                            segment_List.Add(index);
                        }
                    }
                    // tone1 is never null here, because splitting a string always yields at least
                    // one token. The first note of each bar therefore always takes tone1, even
                    // when that is an empty list from a token without '|'.
                    if (j == 0 && tone1 is not null)
                    {
                        item.notes = tone1;
                    }
                    // The running offset is compared before this note's duration is added, so the
                    // second set goes to the note that begins exactly at half the bar. With
                    // bar_time 384, a note starting at 192 gets it; if no note starts there, tone2
                    // is dropped. For an odd bar_time the integer halving rounds down.
                    if (bar_accu_time == bar_time / 2 && tone2 is not null)
                    {
                        item.notes = tone2;
                    }
                    accu_time += item.duration;
                    bar_accu_time += item.duration;
                    simple_note_list_.Add(item);
                    // Tracks the smallest duration. A zero duration (an empty rest) is stored, but
                    // the next note replaces it, because zero is treated as unset.
                    if (minSimpleNode == 0 || minSimpleNode > item.duration)
                    {
                        minSimpleNode = item.duration;
                    }
                }
            }
            if (minSimpleNode > 0)
            {
                // width / MinEditWidth equals duration / times_of_128, the length in grid units,
                // and 128 divided by that gives the note value. With times_of_128 = 3, a shortest
                // note of 48 ticks is 16 units, so 8 is reported.
                var width = GetTimeX(minSimpleNode) / scale_x_;
                var denominator = 128 / (int)(width / MinEditWidth);

                updateSimpleDenominator?.Invoke(denominator);
            }

            // The clickable rects depend on both the guide and the current lyric items, so they
            // are rebuilt after every parse.
            CheckBasicNotes();
        }

        /// <summary>
        /// Decides whether pitch note may be sung on guide note sn after pitch pre_note. Rests
        /// accept nothing, and pitches excluded after pre_note are rejected. A note with its own
        /// pitch set accepts only its members, so an empty set accepts nothing. A note without a
        /// set accepts ai_low_pitch to ai_up_pitch (55 to 72) inclusive.
        /// </summary>
        private bool CheckNoteValid(SimpleNote sn, int note, int pre_note)
        {
            if (sn.rest)  
            { 
                return false;
            }
            var excludes = GetExcludeNote(pre_note);
            if (excludes != null && excludes.Contains(note))
            {
                return false;
            }
            if (sn.notes != null)
            {
                if (sn.notes.Contains(note))
                {
                    return true;
                }
                return false;
            }
            return note >= ai_low_pitch && note <= ai_up_pitch;
        }

        /// <summary>
        /// Finds the nearest valid pitch, searching downward first. It tries note, note-1 …
        /// ai_low_pitch, then note, note+1 … ai_up_pitch, and returns 0 when nothing fits. For a
        /// free note at 75, the downward walk rejects 75, 74 and 73 and returns 72 unless 72 is
        /// excluded. A note already below ai_low_pitch skips the downward walk.
        /// </summary>
        private int GetNextValidNote(SimpleNote sn, int note, int pre_note)
        {
            if (sn.rest) { return 0; }
            for (int i = 0; i <= note - ai_low_pitch; i++)
            {
                int checkNote = note - i;
                if (CheckNoteValid(sn, checkNote, pre_note))
                {
                    return checkNote;
                }

            }
            for (int i = 0; i <= ai_up_pitch - note; i++)
            {
                int checkNote = note + i;
                if (CheckNoteValid(sn, checkNote, pre_note))
                {
                    return checkNote;
                }

            }
            return 0;
        }

        /// <summary>
        /// Returns the pitches that may not follow ori_note. The pitch is first shifted by the
        /// track's base key (cur_note = ori_note + 1 - base) and compared with five fixed values;
        /// the excluded pitches are shifted back by base - 1. With (int)baseKeyMode = 1 and
        /// ori_note 64, the result is {65}. Any other pitch gives null, while a missing track gives
        /// an empty list, so callers test for null before Contains.
        /// </summary>
        public List<int> GetExcludeNote(int ori_note)
        {
            List<int> exclude_note = new List<int>();
            var singer = GetSelectedSinger();
            if (singer == null)
            { 
                return exclude_note;
            }
            // Each list below runs from higher to lower pitch, the order MakeRect's gap loop
            // needs.
            int cur_note = ori_note + 1 - (int)singer.baseKeyMode;
            if (cur_note == 59)
            {
                exclude_note.Add(72 + (int)singer.baseKeyMode - 1);
                exclude_note.Add(65 + (int)singer.baseKeyMode - 1);
                return exclude_note;
            }
            if (cur_note == 64)
            {
                exclude_note.Add(65 + (int)singer.baseKeyMode - 1);
                return exclude_note;
            }
            if (cur_note == 65)
            {
                exclude_note.Add(71 + (int)singer.baseKeyMode - 1);
                exclude_note.Add(59 + (int)singer.baseKeyMode - 1);
                return exclude_note;
            }
            if (cur_note == 71)
            {
                exclude_note.Add(65 + (int)singer.baseKeyMode - 1);
                exclude_note.Add(60 + (int)singer.baseKeyMode - 1);
                return exclude_note;
            }
            if (cur_note == 72)
            {
                exclude_note.Add(59 + (int)singer.baseKeyMode - 1);
                return exclude_note;
            }
            return null;
        }
        private SortedList<int, int> AddExclue(List<int> e, int up, int low)
        {
            SortedList<int, int> exclude = new SortedList<int, int>();

            if (e is not null)
            {
                foreach (int i in e)
                {
                    if (!exclude.ContainsKey(i))
                    {
                        exclude.Add(i, 1);
                    }
                }
            }
            return exclude;
        }

        /// <summary>
        /// Appends the clickable areas of guide note sn to sn.rects, in zoom-1 coordinates, given
        /// the preceding pitch pre_key. It does not clear sn.rects; CheckBasicNotes does that
        /// before a rebuild.
        /// </summary>
        public void MakeRect(SimpleNote sn, int pre_key)
        {
            var singer = GetSelectedSinger();
            if (singer == null)
                return;
            // y grows downward as pitch falls, so up_pos, the top of the allowed range, lies above
            // low_pos.
            double up_pos = GetSimpleKeyY(ai_up_pitch, singer) / scale_y_;
            double low_pos = GetSimpleKeyY(ai_low_pitch, singer) / scale_y_;
            double left = GetTimeX(sn.start) / scale_x_;
            double width = GetTimeX(sn.duration) / scale_x_;
            List<int> exclues = GetExcludeNote(pre_key);
            // A note with its own pitch set gets one row of MinSimpleEditHeight per allowed pitch.
            // Pitch 0, which a "0" token produces, is skipped, and so are pitches excluded after
            // pre_key.
            if (sn.notes is not null && sn.notes.Count > 0)
            {
                foreach (var key in sn.notes)
                {
                    if (key == 0)
                    { continue; }
                    if (exclues != null && exclues.Exists(t => t == key)) continue;
                    double top = GetSimpleKeyY(key, singer) / scale_y_;
                    Rect rect = new Rect(left, top, width, MinSimpleEditHeight);
                    sn.rects.Add(rect);
                }

                return;
            }

            // A note without a set gets a vertical strip from ai_up_pitch down to ai_low_pitch
            // with a hole at each excluded pitch. Each pass adds the strip above the excluded row
            // and moves up_pos to just below that row. The loop stops once an excluded row lies at
            // or above up_pos, so it depends on the higher-to-lower order of the list.
            if (exclues is not null)
            {
                foreach (int key in exclues)
                {
                    double top = GetSimpleKeyY(key, singer) / scale_y_;
                    if (top <= up_pos)
                    {
                        break;
                    }
                    Rect rect = new Rect(left, up_pos, width, top - up_pos);
                    sn.rects.Add(rect);

                    up_pos = top + MinSimpleEditHeight;
                }
            }

            // Adds what remains below the last hole. Nothing is added if the holes used up the
            // range.
            if (up_pos < low_pos)
            {
                Rect rect = new Rect(left, up_pos, width, low_pos - up_pos);
                sn.rects.Add(rect);
            }
        }

        /// <summary>
        /// Turns a token such as "5", "5+" or "5-" into a pitch. The digit 1 to 7 picks an offset
        /// from tone; a trailing "+" uses base 72, "-" uses 48, and no suffix uses 60; then the key
        /// shift base - 1 is added. With (int)baseKey = 1, "5+" gives 72 + 7 = 79 and "3-" gives 48
        /// + 4 = 52. The first character must be a digit from 1 to 7, or the parse or the lookup
        /// throws.
        /// </summary>
        private int PaserNote(string str, components.Piano.BaseKeyMode baseKey)
        {
            int[] tone = { 0, 2, 4, 5, 7, 9, 11 };
            int baseNote = 60;
            if (str.Length > 1 && str[^1] == '+')
            {
                baseNote = 72;
            }
            else if (str.Length > 1 && str[^1] == '-')
            {
                baseNote = 48;
            }
            baseNote += (int)baseKey - 1;
            return tone[int.Parse(str[..1]) - 1] + baseNote;
        }

        /// <summary>
        /// Parses a bar's pitch text "A B". A part that is exactly "0" yields [0]. Otherwise the
        /// pitches after the first '|' are read as a comma list through PaserNote, and anything
        /// before the '|' is ignored. A part with no '|' yields an empty list, and a missing second
        /// part leaves tone2 null.
        /// </summary>
        private void ParserTone(string str, components.Piano.BaseKeyMode baseKey, out List<int> tone1, out List<int> tone2)
        {
            tone1 = null;
            tone2 = null;

            var tone1_2 = str.Split(' ');
            if (tone1_2.Length >= 1)
            {
                tone1 = new List<int>();
                if (tone1_2[0].Length == 1 && tone1_2[0][0] == '0')
                {
                    tone1.Add(0);
                }
                else
                {
                    int origin = tone1_2[0].IndexOf('|');
                    if (origin != -1)
                    {
                        string[] tones = tone1_2[0][(origin + 1)..].Split(',');
                        foreach (string tone in tones)
                        {
                            tone1.Add(PaserNote(tone, baseKey));
                        }
                    }
                }
            }
            if (tone1_2.Length >= 2)
            {
                tone2 = new List<int>();
                if (tone1_2[1].Length == 1 && tone1_2[1][0] == '0')
                {
                    tone2.Add(0);
                    // After a "0" second part there is nothing left to parse, so the method
                    // returns early.
                    return;
                }
                int origin = tone1_2[1].IndexOf('|');
                if (origin != -1)
                {
                    string[] tones = tone1_2[1][(origin + 1)..].Split(',');
                    foreach (string tone in tones)
                    {
                        tone2.Add(PaserNote(tone, baseKey));
                    }
                }
            }

        }

        /// <summary>
        /// Sums note lengths written as runs of 128, 64, 32, 16, 8, 4, 2 and 1, each worth
        /// times_of_128 × 128 / n ticks. Longer tokens are tried first, so "16" reads as sixteen
        /// rather than one and six, while "48" reads as 4 then 8: 96 + 48 = 144 ticks with
        /// times_of_128 = 3. Characters matching no length are skipped.
        /// </summary>
        private void ParserNote(string str, out long time, out bool rest)
        {
            time = 0;
            rest = false;
            List<int> numbers = new List<int>();
            string[] notes = ["128", "64", "32", "16", "8", "4", "2", "1"];

            int i = 0;
            while (i < str.Length)
            {
                // A '0' at the reading position marks a rest and stops reading, but lengths
                // already read are kept. A lone "0" is therefore a rest of zero length.
                if (str[i] == '0')
                {
                    rest = true;
                    break;
                }
                bool matched = false;
                for (int j = 0; j < notes.Length; j++)
                {
                    // IndexOf(..., i) == i means the candidate starts exactly at i.
                    if (str.IndexOf(notes[j], i) == i)
                    {
                        numbers.Add(int.Parse(notes[j]));
                        i += notes[j].Length;
                        matched = true;
                        break;
                    }

                }
                if (!matched)
                {
                    i++;
                }
            }

            foreach (var number in numbers)
            {
                long nodetime = (times_of_128 * 128 / number);
                time += nodetime;
            }
        }

        /// <summary>
        /// Produces one SimpleNote per comma-separated token, in order. start is filled in later by
        /// InitSimpleNoteList.
        /// </summary>
        private List<SimpleNote> ParserTime(string time_str)
        {
            List<SimpleNote> notes = new List<SimpleNote>();

            var times = time_str.Split(',');
            foreach (var time in times)
            {
                SimpleNote note = new SimpleNote();
                ParserNote(time, out note.duration, out note.rest);
                notes.Add(note);
            }
            return notes;
        }

        /// <summary>
        /// Hit-tests a screen point against the guide rects. The rects are zoom-1, so the point is
        /// divided by the zoom first. On a hit, the result keeps the rect's scaled left and width
        /// but snaps y down to a row of m_simpleEditHeight: with that height at 31, y 100 gives a
        /// row top of 93. Rests are skipped, and a miss returns false with an empty rect.
        /// </summary>
        public bool GetBasicLyric(Point pt, out Rect rect)
        {
            Point pos = new Point(pt.X / scale_x_, pt.Y / scale_y_);
            foreach (var sn in simple_note_list_)
            {
                if (sn.rest)
                { continue; }
                foreach (var r in sn.rects)
                {
                    if (r.Contains(pos))
                    {
                        double height = Math.Floor(pt.Y / m_simpleEditHeight) * m_simpleEditHeight;
                        rect = new Rect(r.Left * scale_x_, height, r.Width * scale_x_, m_simpleEditHeight);
                        return true;
                    }
                }
            }
            rect = new Rect();
            return false;
        }
        /// <summary>
        /// Looks for an existing item of the selected track that spans left (left ≥ r.Left and left
        /// + 1 &lt; r.Right). If one is found, it is moved to the pitch row at top instead of a new
        /// note being added, and the change is written to the file. The method returns true
        /// whenever such an item exists, even if it was already on that row.
        /// </summary>
        private bool CheckBasicMove(double left, double top)
        {
            foreach (var d in m_tes.GetLyricItemList(m_tes.select_singer))
            {
                Rect r = d.Value.current_rect;

                if ((left >= r.Left) && ((left + 1) < (r.Left + r.Width)))
                {
                    // top is a simple-mode y; ChangeCreatePosY turns it into the normal-mode y
                    // that current_rect stores.
                    double new_y = ChangeCreatePosY(top);
                    if (r.Y != new_y)
                    {
                        d.Value.current_rect = new Rect(r.Left, new_y,
                            d.Value.current_rect.Width, d.Value.current_rect.Height);
                        EditChanged(d.Value);
                        change_self = true;
                        music_source_file.ModifyItem(m_tes.select_singer, d.Value.m_bi);
                        change_self = false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Click handler for simple mode. It snaps the rect to the grid, then either repitches an
        /// item already at that time or adds a new one. It rebuilds the guide rects afterwards,
        /// because a pitch change alters what the next note may take.
        /// </summary>
        public void AddLyricBasic(Rect rect)
        {
            // 计算左边坐标
            double new_left = (Math.Round(rect.Left / m_editWidth) * m_editWidth);
            // 计算顶部坐标
            double new_top = (Math.Round(rect.Top / m_simpleEditHeight) * m_simpleEditHeight);
            if (!CheckBasicMove(new_left, new_top))
            {
                // AddLyric floors x, so new_left + 1 still floors to new_left: with m_editWidth
                // 48, Floor(97 / 48) × 48 = 96.
                AddLyric(new System.Windows.Point(new_left + 1, new_top), rect.Width); // 添加
                moveScrollToCenter?.Invoke(rect);
            }
            CheckBasicNotes();
            m_tes.NotifyReset();
        }
        /// <summary>
        /// Builds rects for the first sung note at or after index. Each rest passed on the way
        /// resets the previous pitch to 0, so exclusions do not reach across a rest.
        /// </summary>
        private void MakeNextRect(int index, int pre_note)
        {
            int note = pre_note;
            for (int i = index; i < simple_note_list_.Count; i++)
            {
                if (!simple_note_list_[i].rest)
                {
                    MakeRect(simple_note_list_[i], note);
                    break;
                }
                else
                {
                    note = 0;
                }
            }
        }
        /// <summary>
        /// Rebuilds all guide rects and pulls lyric pitches onto allowed rows. Lyric items and
        /// guide notes are walked together and matched by equal start tick. A matched note gets
        /// rects built from the previous lyric pitch. If the lyric's pitch is allowed, the
        /// following note is prepared from it; otherwise the lyric is moved to the nearest allowed
        /// pitch and the whole walk restarts, because the new pitch changes what later notes allow.
        /// The loop ends after a pass with no move, and then updateSimpeNote is raised.
        /// </summary>
        private void CheckBasicNotes()
        {
            if (simple_note_list_.Count == 0)
                return;
            foreach (var item in simple_note_list_)
            {
                item.rects.Clear();
            }
            // Gives the first sung note its rects even when no lyric item starts on it.
            MakeNextRect(0, 0);
            var lyriclist = m_tes.GetLyricItemList(m_tes.select_singer);
            if (lyriclist == null)
                return;
            bool again = false;
            do
            {
                again = false;
                // i is not reset for each lyric item, so the walk assumes items come in start-tick
                // order. An item whose tick matches no remaining note uses up the rest of the
                // notes.
                int i = 0;
                int pre_note = 0;
                
                foreach (var d in lyriclist)
                {
                    bool bBreak = false;
                    for (; i < simple_note_list_.Count; i++)
                    {
                        SimpleNote sn = simple_note_list_[i];
                        if (sn.start != d.Value.m_bi.StartTick)
                        {
                            // A guide note with no lyric on it breaks the chain, so the next
                            // matched note is built as if nothing preceded it.
                            pre_note = 0;
                            continue;
                        }
                        MakeRect(sn, pre_note);

                        if (CheckNoteValid(sn, d.Value.m_bi.Track, pre_note))
                        {
                            MakeNextRect(i + 1, d.Value.m_bi.Track);
                            i++;
                            break;
                        }
                        else
                        {
                            // GetNextValidNote returns 0 when nothing fits. The item then keeps
                            // its pitch and no restart happens.
                            int fix_pitch = GetNextValidNote(sn, d.Value.m_bi.Track, pre_note);
                            if (fix_pitch != 0)
                            {
                                // This is a normal-mode row y, the form current_rect stores;
                                // EditChanged then derives Track back from it.
                                double fix_top = (MaxKeys - fix_pitch) * m_editHeight;
                                d.Value.current_rect = new Rect(d.Value.current_rect.Left, fix_top,
                                       d.Value.current_rect.Width, d.Value.current_rect.Height);
                                this.EditChanged(d.Value);
                                MakeNextRect(i + 1, fix_pitch);
                                // Restarting after one move keeps earlier notes' rects consistent
                                // with the new pitch before later notes are checked.
                                again = true;
                                bBreak = true;
                            }
                            i++;
                            break;
                        }
                    }
                    // The item's own pitch, possibly just changed by EditChanged, becomes the
                    // previous pitch for the next item.
                    pre_note = d.Value.m_bi.Track;
                    if (bBreak)
                    {
                        break;
                    }
                }
            } while (again);

            updateSimpeNote?.Invoke();
        }

        /// <summary>
        /// Adds a new note at a screen point. In simple mode, y is first mapped to the normal-mode
        /// row, and a point below the lowest simple row (-1) is dropped. The point is floored to
        /// the grid and refused by CanAdd if a note sits in the same cell. The item is then built
        /// so that ori_rect, canvas width and BeatItem all follow from current_rect, in that order.
        /// After the file write, the note is previewed on the track's channel, bank and program,
        /// which fall back to 0 when the track is not a MIDI track.
        /// </summary>
        public void AddLyric(Point pos, double width)
        {
            double item_top = pos.Y;
            var singer = GetSelectedSinger();
            if (singer != null && singer.keyTypeMode == components.Piano.KeyTypeMode.Simple)
            {
                item_top = ChangeCreatePosY(item_top);
                if (item_top < 0)
                {
                    return;
                }
            }
            double new_left = Math.Floor(pos.X / m_editWidth) * m_editWidth;
            double new_top = Math.Floor(item_top / m_editHeight) * m_editHeight;

            if (!CanAdd(new_left, new_top))
            {
                return;
            }

            LyricItem te = new LyricItem();
            te.current_rect = new Rect(new_left, new_top, width, m_editHeight);
            BeatItem bi = music_source_file.CreateBeatItem();
            te.m_bi = bi;
            te.display = bi.Lyric;
            // ResetBeatItem reads ori_rect, so ResetTextEditRect has to run first.
            ResetTextEditRect(te);
            AddWidth(te);
            ResetBeatItem(te);
            m_tes.Add(te, !insertMode);
            // Overlaps are flagged at once, so a note placed onto another shows as conflicted.
            CheckPlaySet();
            change_self = true;
            music_source_file.AddBeatItem(m_tes.select_singer, te.m_bi);
            change_self = false;
            // In insert mode, every later item shifts right by the new note's width and is written
            // in one ModifyItems call.
            if (insertMode)
            {
                MoveAfter(te, te.current_rect.Width);
                m_tes.NotifyReset();
            }
            var track = GetSelectedTrack() as MIDITrack;
            // The preview length is the difference of the two tempo-mapped times, so tempo changes
            // inside the note are taken into account.
            dalroren.Player.MidiPlayback.Get().PlayTrack(track?.Channel ?? 0, track?.Bank ?? 0, track?.Program ?? 0, te.m_bi.Track,
            DryWetMidiUtilities.MidiTimeToTimeSpan(tempo_map, te.m_bi.StartTick + te.m_bi.Duration) - DryWetMidiUtilities.MidiTimeToTimeSpan(tempo_map, te.m_bi.StartTick),
            te.m_bi.Velocity);
        }

        /// <summary>
        /// Wraps a BeatItem that already exists, as when loading from the file. The rect is
        /// computed from the BeatItem rather than the reverse, and nothing is written back.
        /// </summary>
        public LyricItem AddLyric(string id, BeatItem bi)
        {
            LyricItem li = new LyricItem();
            li.m_bi = bi;
            SetLyricEdit(li, bi);
            ResetTextEditRect(li);
            m_tes.Add(id, li, true);
            return li;
        }

        /// <summary>
        /// ori_rect is current_rect divided by the zoom and rounded to 2 decimals. With scale_x_ 2,
        /// a left of 192 becomes 96.
        /// </summary>
        private void ResetTextEditRect(LyricItem te)
        {
            Rect item = new Rect(te.current_rect.Location, te.current_rect.Size);
            item.Scale(1 / scale_x_, 1 / scale_y_);
            te.ori_rect = new Rect(Math.Round(item.Left, 2),
                Math.Round(item.Top, 2),
                Math.Round(item.Width, 2),
                Math.Round(item.Height, 2));
        }
        /// <summary>
        /// Derives timing and pitch from ori_rect. Each MinEditWidth (3) of x is one grid unit of
        /// times_of_128 ticks, and each MinEditHeight row below the top lowers the pitch by one
        /// from MaxKeys. With times_of_128 = 3, an ori_rect at (96, 1206) gives StartTick 96 and
        /// Track 127 - 67 = 60. The int cast floors the row, so a top inside a row maps to that
        /// row.
        /// </summary>
        private void ResetBeatItem(LyricItem te)
        {
            double left = (te.ori_rect.Left / MinEditWidth);
            te.m_bi.Track = MaxKeys - (int)(te.ori_rect.Top / MinEditHeight);
            double width = (te.ori_rect.Width / MinEditWidth);
            te.m_bi.StartTick = (long)Math.Round(left * times_of_128);
            te.m_bi.Duration = (int)Math.Round(width * times_of_128);
        }

        public List<BeatItem> MakePlaySet()
        {
            return MakePlaySet(m_tes.select_singer);
        }

        /// <summary>
        /// Lists a track's BeatItems in m_tes order, or returns null when the track has no item
        /// list. For the selected track, an item whose position is in segment_List gets "\r\n"
        /// appended to its lyric unless the lyric already ends in '\n'.
        /// </summary>
        private List<BeatItem> MakePlaySet(string singer_id)
        {
            List<BeatItem> playlist = new List<BeatItem>();
            var itemlist = m_tes.GetLyricItemList(singer_id);
            if (itemlist == null)
            {
                return null;
            }
            for (int i = 0; i < itemlist.Count; i++)
            {
                BeatItem bi = itemlist.Values[i].m_bi;
                if (singer_id == m_tes.select_singer && segment_List.Count > 0 && segment_List.Contains(i))
                {
                    if (bi.Lyric[^1] != '\n')
                    {
                        bi.Lyric += "\r\n";
                    }
                }
                playlist.Add(bi);
            }
            return playlist;
        }

        public LyricItem CheckPlaySet()
        {
            return CheckPlaySet(m_tes.select_singer);
        }
        /// <summary>
        /// Flags overlapping neighbours on a Singer track and returns the first item found
        /// overlapping its successor, or null. Items are visited in list order, and each is
        /// compared only with the one before it: with A at 0 and width 10, B starting at 8
        /// overlaps, while B starting at exactly 10 does not. Each item's flag is set false on its
        /// own visit unless it overlaps its predecessor, so old flags are cleared. Tracks of other
        /// types return null unchecked.
        /// </summary>
        public LyricItem CheckPlaySet(string singer_id)
        {
            SingerItem singer_item = m_tes.singer_list[singer_id];
            if (singer_item == null || singer_item.type != TrackType.Singer)
            {
                return null;
            }
            double last_left = -1;
            LyricItem last_item = null;
            SortedList<long, LyricItem> itemlist = m_tes.GetLyricItemList(singer_id);
            if (itemlist == null)
            {
                return null;
            }
            LyricItem conflictedItem = null;
            for (int i = 0; i < itemlist.Count; i++)
            {
                LyricItem curr_item = itemlist.Values[i];
                if (curr_item.ori_rect.Left < last_left)
                {
                    m_tes.SetConflict(curr_item, true);
                    if (last_item != null)
                    {
                        m_tes.SetConflict(last_item, true);
                    }
                    if (conflictedItem == null && last_item != null)
                    {
                        conflictedItem = last_item;
                    }
                }
                else
                {
                    m_tes.SetConflict(curr_item, false);
                }
                // The end edge is rounded to 2 decimals like ori_rect, so touching notes compare
                // as equal.
                last_left = Math.Round(curr_item.ori_rect.Left + curr_item.ori_rect.Width, 2);
                last_item = curr_item;
            }
            return conflictedItem;
        }

        /// <summary>
        /// Runs two checks over the non-MIDI tracks and stops at the first failure. First, each
        /// pitch must lie within its track's lowPitch..upPitch. Second, only if the first check
        /// passed, no two neighbouring items may overlap. With showMsg, a message names the failing
        /// track and the view scrolls to the offending item. The overlap pass also refreshes the
        /// conflict flags of every track it checks.
        /// </summary>
        public bool VerifyValidity(bool showMsg)
        {
            bool bValid = true;
            LyricItem conflictedItem = null;
            string singerName = "";
            string singerId = "";
            for (int i = 0; i < m_tes.singer_list.Count; i++)
            {
                var singerItem = m_tes.singer_list.Values[i];
                if (singerItem.type != TrackType.MIDI)
                {
                    for (int j = 0; j < singerItem.location_list.Count; j++)
                    {
                        LyricItem curr_item = singerItem.location_list.Values[j];
                        if ((curr_item.m_bi.Track < singerItem.lowPitch) || (curr_item.m_bi.Track > singerItem.upPitch))
                        {
                            bValid = false;
                            conflictedItem = curr_item;
                            singerId = singerItem.id;
                            singerName = singerItem.display_name;
                            break;
                        }
                    }
                    if (bValid == false)
                    {
                        break;
                    }
                }
            }
            if ((!bValid) & showMsg)
            {
                KMessageBox.Show("由于有音符超出歌手发声范围，该操作无法完成，请修改后再试。(歌手 - " + singerName + ")", "音符错误");
                if (scrollToEdit != null && conflictedItem != null)
                {
                    scrollToEdit(conflictedItem.current_rect, singerId);
                }
            }
            if (!bValid)
            {
                return bValid;
            }

            // 检查重叠
            conflictedItem = null;
            singerName = "";
            singerId = "";
            for (int i = 0; i < m_tes.singer_list.Count; i++)
            {
                var singerItem = m_tes.singer_list.Values[i];
                if (singerItem.type != TrackType.MIDI)
                {
                    // CheckPlaySet returns null for non-Singer types, so only Singer tracks can
                    // fail this pass.
                    conflictedItem = CheckPlaySet(singerItem.id);
                    if (conflictedItem != null)
                    {
                        bValid = false;
                        singerId = singerItem.id;
                        singerName = singerItem.display_name;
                        break;
                    }
                }
            }
            if ((conflictedItem != null) & showMsg)
            {
                KMessageBox.Show("由于有音符重叠，该操作无法完成，请修改后再试。(歌手 - " + singerName + ")", "音符错误");
                if (scrollToEdit != null)
                {
                    scrollToEdit(conflictedItem.current_rect, singerId);
                }
            }

            return bValid;
        }

        /// <summary>
        /// ResetBeatItem reads the ori_rect that ResetTextEditRect produces, so the order must
        /// stay. The change reaches m_tes but not the file.
        /// </summary>
        public void EditChanged(LyricItem item)
        {
            if (item == null)
                return;
            ResetTextEditRect(item);
            AddWidth(item);
            ResetBeatItem(item);
            m_tes.Modify(item);
        }

        /// <summary>
        /// Finishes a drag. It updates overlap flags, corrects pre and post times through
        /// CheckPhoneme, and stores each overlay's final canvas position as the start of the next
        /// drag. It then writes the selected items, plus any items CheckPhoneme changed, to the
        /// file in one ModifyItems call, each ID once.
        /// </summary>
        public void EndMove()
        {
            CheckPlaySet();
            SortedList<int, BeatItem> add_set = CheckPhoneme();
            SortedList<int, BeatItem> modify_set = new SortedList<int, BeatItem>();
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem selectItem = m_select_list.GetItemByIndex(i);
                // MoveRects and the Size*Rects methods measure the next drag from these stored
                // values.
                selectItem.pos = new Point(Canvas.GetLeft(selectItem.rect), Canvas.GetTop(selectItem.rect));
                selectItem.size = new Size(selectItem.rect.Width, selectItem.rect.Height);
            }
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem lyricItem = m_select_list.GetItemByIndex(i).item;
                if (lyricItem != null)
                {
                    modify_set.Add(lyricItem.m_bi.ID, lyricItem.m_bi);
                }
            }
            // Selected items take precedence; a changed item is added only when its ID is not
            // already in the set.
            foreach (var item in add_set)
            {
                if (!modify_set.ContainsKey(item.Key))
                {
                    modify_set.Add(item.Key, item.Value);
                }
            }
            List<BeatItem> list = new List<BeatItem>();
            foreach (var item in modify_set)
            {
                list.Add(item.Value);
            }
            if (list.Count > 0)
            {
                change_self = true;
                music_source_file.ModifyItems(m_tes.select_singer, list);
                change_self = false;
            }
        }

        /// <summary>
        /// Sorted by start tick, then by pitch for notes that start together.
        /// </summary>
        public List<BeatItem> GetSelectBeatItems()
        {
            List<BeatItem> beatItems = new List<BeatItem>();
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem lyricItem = m_select_list.GetItemByIndex(i).item;
                if (lyricItem != null)
                {
                    beatItems.Add(lyricItem.m_bi);
                }
            }
            beatItems.Sort((a,b)=>
            {
                if (a.StartTick != b.StartTick)
                {
                    return (int) (a.StartTick - b.StartTick);
                }
                return a.Track - b.Track;
            });
            return beatItems;
        }

        public List<LyricItem> GetSelectedItems()
        {
            List<LyricItem> lyric_list = new List<LyricItem>();
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem lyricItem = m_select_list.GetItemByIndex(i).item;
                if (lyricItem != null)
                {
                    lyric_list.Add(lyricItem);
                }
            }
            return lyric_list;
        }

        /// <summary>
        /// Sorted left to right, then top to bottom on screen. AutoLeftSelected and
        /// AutoRightSelected depend on this order.
        /// </summary>
        public List<LyricItem> GetSortSelectedItems()
        {
            var lyric_list = GetSelectedItems();
            lyric_list.Sort((a, b) => {
                if (a.current_rect.Left != b.current_rect.Left)
                {
                    return a.current_rect.Left.CompareTo(b.current_rect.Left);
                }
                return a.current_rect.Top.CompareTo(b.current_rect.Top);
            });
            return lyric_list;
        }

        /// <summary>
        /// Sets one velocity on every selected item and writes them in one call; on a MIDI track,
        /// each editor's volume text is updated too. Nothing happens without a selected track.
        /// </summary>
        internal void UpdateVolume(byte vol)
        {
            var singer = GetSelectedSinger();
            if (singer == null)
            {
                return;
            }
            var list = new List<BeatItem>();
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem lyricItem = m_select_list.GetItemByIndex(i).item;
                lyricItem.m_bi.Velocity = vol;
                list.Add(lyricItem.m_bi);
                if (singer.type == TrackType.MIDI)
                {
                    lyricItem.edit?.UpdateVolumeText(vol);
                }
            }
            change_self = true;
            music_source_file.ModifyItems(m_tes.select_singer, list);
            change_self = false;
        }

        public SortedList<long, LyricItem> GetLyricItemList()
        {
            return m_tes.GetLyricItemList(m_tes.select_singer);
        }

        /// <summary>
        /// Fills an item's text and on-screen rect from its BeatItem. The text is the lyric's first
        /// character, then the pinyin in brackets, then the rest of the lyric: lyric "ab" with
        /// pinyin "x" shows "a[x]b". The rect uses the scaled time and the normal-mode row and is
        /// one m_editHeight tall. An item with an editor control also has it placed on the canvas
        /// at z-order 10, below the selection overlays at 12.
        /// </summary>
        public void SetLyricEdit(LyricItem li, BeatItem bi)
        {
            if(bi.Lyric != null && bi.Lyric.Length > 0)
            {
                li.display = bi.Lyric[0].ToString();
            }
            if (bi.Pinyin != null && bi.Pinyin.Length > 0)
            {
                li.display += "[" + bi.Pinyin + "]";
            }
            if (bi.Lyric.Length > 1)
            {
                li.display += bi.Lyric[1..];
            }
            double left = GetTimeX(bi.StartTick);
            double top = (MaxKeys - bi.Track) * m_editHeight;
            double width = GetTimeX(bi.Duration);
            li.current_rect = new Rect(left, top, width, m_editHeight);

            var edit = li.edit;
            if (edit == null)
            {
                return;
            }

            edit.SetText(li.display);
            Canvas.SetLeft(edit, left);
            Canvas.SetTop(edit, top);
            Panel.SetZIndex(edit, 10);
            edit.Width = width;
            edit.Height = m_editHeight;
        }

        public LyricItem GetLyricItem(components.LyricEdit edit)
        {
            return m_tes.GetItemByEdit(edit);
        }
        /// <summary>
        /// Upper limit for drags: the y of pitch MaxKeys in the current mode, clamped at 0.
        /// </summary>
        private double GetMinTop()
        {
            double dMinTop = GetSimpleKeyY(MaxKeys, GetSelectedSinger());
            if (dMinTop < 0)
            {
                dMinTop = 0;
            }
            return dMinTop;
        }
        /// <summary>
        /// Lower limit for drags. In simple mode it is the bottom of the row for pitch base - 1;
        /// otherwise it is the bottom of the normal grid, (MaxKeys + 1) rows down.
        /// </summary>
        private double GetMaxBottom()
        {
            var singer = GetSelectedSinger();
            if (singer != null && singer.keyTypeMode == components.Piano.KeyTypeMode.Simple)
            {
                return GetSimpleKeyY((int)singer.baseKeyMode - 1, singer) + m_simpleEditHeight;
            }
            return (MaxKeys + 1) * m_editHeight;
        }
        /// <summary>
        /// Live drag preview. It moves only the overlay rectangles from their stored positions and
        /// leaves the items untouched until MoveSelected. If a source item is given, its new left
        /// is snapped (unless Left Alt is held) and that one offset moves every overlay, keeping
        /// their spacing; without a source, each overlay is snapped on its own. The offset is
        /// clamped so the group stays right of 0 and between GetMinTop and GetMaxBottom.
        /// </summary>
        public void MoveRects(Point pos, Point dragStartPoint, LyricItem source)
        {
            if ((pos == dragStartPoint) || (m_select_list.GetCount() <= 0))
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            double wid = pos.X - dragStartPoint.X;
            double hei = pos.Y - dragStartPoint.Y;
            if (source != null)
            {
                double dLeft = source.current_rect.Left + wid;
                if (!bAltDown)
                {
                    dLeft = AutoLeft(dLeft);
                }
                wid = dLeft - source.current_rect.Left;
            }
            // The group's bounds start from the first overlay and widen over all of them, so the
            // first one is only a seed.
            var selectItem = m_select_list.GetItemByIndex(0);
            double minLeft = selectItem.pos.X;
            double minTop = selectItem.pos.Y;
            double maxBottom = minTop + (selectItem.rect.ActualHeight);
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                if (minLeft > item.pos.X)
                {
                    minLeft = item.pos.X;
                }
                if (minTop > item.pos.Y)
                {
                    minTop = item.pos.Y;
                }
                if (maxBottom < (item.pos.Y + (item.rect.ActualHeight)))
                {
                    maxBottom = item.pos.Y + (item.rect.ActualHeight);
                }
            }
            double maxBottom2 = GetMaxBottom();
            double minTop2 = GetMinTop();
            if (wid + minLeft < 0)
            {
                wid = 0 - minLeft;
            }
            if (hei + minTop < minTop2)
            {
                hei = minTop2 - minTop;
            }
            if (hei + maxBottom > maxBottom2)
            {
                hei = maxBottom2 - maxBottom;
            }

            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                item.rect.Visibility = Visibility.Visible;
                double selItemLeft = item.pos.X + wid;
                if (source == null)
                {
                    Canvas.SetLeft(item.rect, bAltDown ? selItemLeft : AutoLeft(selItemLeft));
                }
                else
                {
                    Canvas.SetLeft(item.rect, selItemLeft);
                }
                double selItemTop = item.pos.Y + hei;
                // Vertical positions snap to the current mode's row height, even with Alt held.
                Canvas.SetTop(item.rect, AutoTop(selItemTop));
                if (Canvas.GetLeft(item.rect) < 0)
                {
                    Canvas.SetLeft(item.rect, 0);
                }
                if (Canvas.GetTop(item.rect) < 0)
                {
                    Canvas.SetTop(item.rect, 0);
                }
            }
        }
        /// <summary>
        /// Commits a move to the items, with the same offset and snapping as MoveRects but applied
        /// to current_rect, and with the overlays hidden. The vertical bound here is the full
        /// normal grid rather than GetMaxBottom. Each item's new y is taken from m_tes's display
        /// rect for it, then snapped. In simple mode that y is converted back with ChangeCreatePosY
        /// to the normal-mode row before EditChanged derives the pitch.
        /// </summary>
        public void MoveSelected(Point pos, Point dragStartPoint, LyricItem source)
        {
            if ((pos == dragStartPoint) || (m_select_list.GetCount() <= 0))
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            double wid = pos.X - dragStartPoint.X;
            double hei = pos.Y - dragStartPoint.Y;

            if (source != null)
            {
                double dLeft = source.current_rect.Left + wid;
                if (!bAltDown)
                {
                    dLeft = AutoLeft(dLeft);
                }
                wid = dLeft - source.current_rect.Left;
            }

            var selectItem = m_select_list.GetItemByIndex(0);
            double minLeft = selectItem.pos.X;
            double minTop = selectItem.pos.Y;
            double maxBottom = minTop + (selectItem.rect.ActualHeight);
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                if (minLeft > item.pos.X)
                {
                    minLeft = item.pos.X;
                }
                if (minTop > item.pos.Y)
                {
                    minTop = item.pos.Y;
                }
                if (maxBottom < (item.pos.Y + (item.rect.ActualHeight)))
                {
                    maxBottom = item.pos.Y + (item.rect.ActualHeight);
                }
            }
            double maxBottom2 = (MaxKeys + 1) * m_editHeight;
            if (wid + minLeft < 0)
            {
                wid = 0 - minLeft;
            }
            if (hei + minTop < 0)
            {
                hei = 0 - minTop;
            }
            if (hei + maxBottom > maxBottom2)
            {
                hei = maxBottom2 - maxBottom;
            }
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                item.rect.Visibility = Visibility.Hidden;
                LyricItem te = item.item;
                double dleft = te.current_rect.Left + wid;
                if (source == null)
                {
                    dleft = bAltDown ? dleft : AutoLeft(dleft);
                }
                if (dleft < 0)
                {
                    dleft = 0;
                }
                var oriRect = m_tes.GetDisplayRect(te, m_tes.select_singer);
                double dtop = oriRect.Top + hei;
                dtop = AutoTop(dtop);
                if (dtop < 0)
                {
                    dtop = 0;
                }
                var singer = GetSelectedSinger();
                if (singer.keyTypeMode == components.Piano.KeyTypeMode.Simple)
                {
                    dtop = ChangeCreatePosY(dtop);
                }
                te.current_rect = new Rect(dleft, dtop, te.current_rect.Width, te.current_rect.Height);
                EditChanged(te);
            }
            m_tes.NotifyReset();
        }
        /// <summary>
        /// Preview of a right-edge resize on the overlays, measured from each overlay's stored
        /// size. Without Alt, the width snaps to m_editWidth and is at least one cell; in all cases
        /// it is at least MinEditWidth. With m_editWidth 48, dragging a 48-wide note 30 to the
        /// right gives 78, which rounds to 2 cells, 96.
        /// </summary>
        public void SizeRightRects(Point pos, Point dragStartPoint)
        {
            if (pos == dragStartPoint)
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                item.rect.Visibility = Visibility.Visible;
                double dWidth = item.size.Width + pos.X - dragStartPoint.X;
                dWidth = bAltDown ? dWidth : AutoWidth(dWidth);
                if ((dWidth <= m_editWidth) && !bAltDown)
                {
                    dWidth = m_editWidth;
                }
                if (dWidth < MinEditWidth)
                {
                    dWidth = MinEditWidth;
                }
                item.rect.Width = dWidth;
            }
        }
        /// <summary>
        /// Commits the right-edge resize on the items. In insert mode the following items then
        /// shift by the width change of the last selection entry processed, so with several notes
        /// selected only that entry's change is used.
        /// </summary>
        public void SizeRightSelected(Point pos, Point dragStartPoint)
        {
            if (pos == dragStartPoint)
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            LyricItem anchordItem = null;
            double changedWidth = 0;
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                anchordItem = item.item;
                item.rect.Visibility = Visibility.Hidden;
                double dWidth = item.item.current_rect.Width + pos.X - dragStartPoint.X;
                dWidth = bAltDown ? dWidth : AutoWidth(dWidth);
                if ((dWidth <= m_editWidth) && !bAltDown)
                {
                    dWidth = m_editWidth;
                }
                if (dWidth < MinEditWidth)
                {
                    dWidth = MinEditWidth;
                }
                changedWidth = dWidth - item.item.current_rect.Width;

                item.item.current_rect = new Rect(item.item.current_rect.Left, item.item.current_rect.Top,
                    dWidth, item.item.current_rect.Height);
                EditChanged(item.item);
            }
            if (anchordItem != null)
            {
                MoveAfter(anchordItem, changedWidth);
            }
            m_tes.NotifyReset();
        }
        /// <summary>
        /// Preview of a left-edge resize. The right edge stays fixed, pointer x below 0 counts as
        /// 0, and the new left snaps unless Alt is held. The note keeps at least one cell without
        /// Alt and at least MinEditWidth always. With cells of 48 and a right edge at 144, a left
        /// dragged to 166 snaps to 144 and is pulled back to 96.
        /// </summary>
        public void SizeLeftRects(Point pos, Point dragStartPoint)
        {
            if (pos == dragStartPoint)
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                item.rect.Visibility = Visibility.Visible;
                double dX = (pos.X > 0) ? pos.X : 0;
                double dRight = item.pos.X + item.size.Width;
                double dLeft = item.pos.X + dX - dragStartPoint.X;
                dLeft = bAltDown ? dLeft : AutoLeft(dLeft);
                if ((dLeft > dRight - m_editWidth) && !bAltDown)
                {
                    dLeft = dRight - m_editWidth;
                }
                if (dRight - dLeft <= MinEditWidth)
                {
                    dLeft = dRight - MinEditWidth;
                }
                item.rect.Width = dRight - dLeft;
                Canvas.SetLeft(item.rect, dLeft);
            }
        }
        /// <summary>
        /// Commits the left-edge resize to the items, with the same limits as SizeLeftRects.
        /// </summary>
        public void SizeLeftSelected(Point pos, Point dragStartPoint)
        {
            if (pos == dragStartPoint)
            {
                return;
            }
            bool bAltDown = Keyboard.IsKeyDown(Key.LeftAlt);
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                item.rect.Visibility = Visibility.Hidden;
                double dX = (pos.X > 0) ? pos.X : 0;
                double dRight = item.item.current_rect.Right;
                double dLeft = item.item.current_rect.Left + dX - dragStartPoint.X;
                dLeft = bAltDown ? dLeft : AutoLeft(dLeft);
                if ((dLeft > dRight - m_editWidth) && !bAltDown)
                {
                    dLeft = dRight - m_editWidth;
                }
                if (dRight - dLeft <= MinEditWidth)
                {
                    dLeft = dRight - MinEditWidth;
                }
                item.item.current_rect = new Rect(dLeft, item.item.current_rect.Top,
                    dRight - dLeft, item.item.current_rect.Height);
                EditChanged(item.item);
            }
            m_tes.NotifyReset();
        }
        /// <summary>
        /// Rounds to the nearest grid column, with halves going away from zero: with m_editWidth
        /// 48, 72 becomes 96 and 71 becomes 48.
        /// </summary>
        public double AutoLeft(double left)
        {
            return Math.Round(left / m_editWidth, MidpointRounding.AwayFromZero) * m_editWidth;
        }
        /// <summary>
        /// Same rounding, using the row height of the current mode.
        /// </summary>
        public double AutoTop(double top)
        {
            double dEditHeight = GetEditHeight();
            return Math.Round(top / dEditHeight, MidpointRounding.AwayFromZero) * dEditHeight;
        }
        private double AutoWidth(double width)
        {
            return Math.Round(width / m_editWidth, MidpointRounding.AwayFromZero) * m_editWidth;
        }
        /// <summary>
        /// Rubber-band selection. Without addMode, the selection is cleared first, and an empty
        /// rect selects nothing. Each item whose display rect intersects the band goes through
        /// SelectItem in add mode, which toggles, so in add mode items already selected inside the
        /// band become deselected.
        /// </summary>
        public void SelectItems(Rect rect, bool addMode)
        {
            if (!addMode)
            {
                // 全部清空
                ClearSelect();
            }
            if ((rect.Width <= 0) || (rect.Height <= 0))
            {
                return;
            }
            for (int i = 0; i < m_tes.GetCount(); i++)
            {
                LyricItem item = m_tes.GetItemByIndex(i);
                Rect oriRect = m_tes.GetDisplayRect(item, m_tes.select_singer);

                if (oriRect.IntersectsWith(rect))
                {
                    SelectItem(item, true, false);
                }
            }
        }
        /// <summary>
        /// Click selection. An item already selected is removed in add mode and otherwise left as
        /// it is. With shift and an existing selection, the selection is replaced by every item
        /// whose left lies between the first selected item's left and this item's left, inclusive
        /// and in either direction. Otherwise the item is added, after the selection is cleared
        /// unless in add mode.
        /// </summary>
        public void SelectItem(LyricItem item, bool addMode, bool shiftMode)
        {
            if (item == null)
            {
                return;
            }
            if (m_select_list.Exists(t => t.item == item))
            {
                // 已经存在
                if (addMode)
                {
                    m_select_list.RemoveByItem(item);
                    item.edit?.SetSelected(false);
                    item.selected = false;
                    onSelectItemChanged?.Invoke();
                }
                return;
            }
            if (shiftMode && (m_select_list.GetCount() > 0))
            {
                LyricItem firstItem = m_select_list.GetFirstItem();
                ClearSelect();
                double dLeft = item.current_rect.Left;
                double dFirstLeft = firstItem.current_rect.Left;
                for (int i = 0; i < m_tes.GetCount(); i++)
                {
                    LyricItem curItem = m_tes.GetItemByIndex(i);
                    double dCurLeft = curItem.current_rect.Left;
                    if ((dLeft >= dFirstLeft) && (dCurLeft >= dFirstLeft) && (dCurLeft <= dLeft))
                    {
                        SelectItem(curItem, true, false);
                    }
                    else if ((dFirstLeft > dLeft) && (dCurLeft >= dLeft) && (dCurLeft <= dFirstLeft))
                    {
                        SelectItem(curItem, true, false);
                    }
                }
            }
            else
            {
                if (!addMode)
                {
                    // 全部清空
                    ClearSelect();
                }
                AddSelectItem(item);
                item.edit?.SetSelected(true);
                item.selected = true;
            }
            onSelectItemChanged?.Invoke();
        }
        /// <summary>
        /// Builds the overlay used during drags: a half-transparent rectangle in the track colour,
        /// placed at the item's display rect at z-order 12 above the editors. It starts hidden and
        /// takes no hit tests, so it does not catch the mouse.
        /// </summary>
        private void AddSelectItem(LyricItem item)
        {
            Rect oriRect = m_tes.GetDisplayRect(item, m_tes.select_singer);
            double left = oriRect.Left;
            double top = oriRect.Top;
            SelectItem selItem = new SelectItem();
            selItem.item = item;
            selItem.pos = new Point(left, top);
            selItem.rect = new Rectangle();
            selItem.size = new Size(oriRect.Width, oriRect.Height);
            selItem.rect.Width = oriRect.Width;
            selItem.rect.Height = oriRect.Height;
            Color rectC = components.LyricEdit.converToColor(m_tes.GetSingerColor(m_tes.select_singer));
            SolidColorBrush fill = new(BlendColor(rectC));
            selItem.rect.Fill = fill;
            Canvas.SetLeft(selItem.rect, left);
            Canvas.SetTop(selItem.rect, top);
            Panel.SetZIndex(selItem.rect, 12);
            selItem.rect.IsHitTestVisible = false;
            selItem.rect.Visibility = Visibility.Hidden;
            m_select_list.Add(selItem);
        }

        /// <summary>
        /// Resets both the item flag and the editor highlight before emptying the list; while
        /// change_self is raised, it leaves the selection as it is.
        /// </summary>
        public void ClearSelect()
        {
            if (change_self)
            {
                return;
            }
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem item = m_select_list.GetItemByIndex(i).item;
                item.selected = false;
                item.edit?.SetSelected(false);
            }
            m_select_list.Clear();
            onSelectItemChanged?.Invoke();
        }
        public int GetSelectedCount()
        {
            return m_select_list.GetCount();
        }
        /// <summary>
        /// Removes the selected items from m_tes and then from the file in one call, rechecks
        /// overlaps, and clears the selection.
        /// </summary>
        public void DelSelected()
        {
            List<int> removeSet = new List<int>();
            // 删除所有选中的
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                LyricItem item = m_select_list.GetItemByIndex(i).item;
                if (item != null)
                {
                    m_tes.Remove(item, true);
                    removeSet.Add(item.m_bi.ID);
                }
            }
            if (removeSet.Count > 0)
            {
                change_self = true;
                music_source_file.RemoveBeatItems(m_tes.select_singer, removeSet);
                change_self = false;
                CheckPlaySet();
            }
            ClearSelect();
            onSelectItemChanged?.Invoke();
        }

        /// <summary>
        /// Rebuilds a selection from BeatItems by ID; IDs that are not found are skipped, because
        /// SelectItem ignores null.
        /// </summary>
        public void ReSelectItems(List<BeatItem> list)
        {
            ClearSelect();
            foreach (var item in list)
            {
                LyricItem li = m_tes.GetItemById(item.ID);
                SelectItem(li, true, false);
            }
            onSelectItemChanged?.Invoke();
        }

        /// <summary>
        /// Right edge of the overlays on the canvas, or 0 when nothing is selected.
        /// </summary>
        public double GetSelectRight()
        {
            double dMaxRight = 0;
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                double left = Canvas.GetLeft(item.rect) + item.rect.Width;
                if (left > dMaxRight)
                {
                    dMaxRight = left;
                }
            }
            return dMaxRight;
        }

        /// <summary>
        /// Together with RemoveBeatItems and ModifyBeatItems, this is an entry point for changes
        /// coming from the file. Each one returns at once while change_self is raised, so none of
        /// them changes the model while it is writing to the file.
        /// </summary>
        public void AddBeatItems(string id, List<BeatItem> item_list, bool scroll)
        {
            if (change_self)
            {
                return;
            }
            InternalAddBeatItem(id, item_list, scroll);
        }

        public void RemoveBeatItems(string id, List<BeatItem> item_list)
        {
            if (change_self)
            {
                return;
            }
            foreach (var item in item_list)
            {
                LyricItem li = m_tes.GetItemById(id, item.ID);
                if (li != null)
                {
                    m_tes.Remove(id, li, true);
                    m_select_list.RemoveByItem(li);
                }
            }
        }

        /// <summary>
        /// Replaces each matching item's BeatItem with the incoming one and rebuilds its text,
        /// rects and canvas width. The selection is cleared first and overlaps are rechecked
        /// afterwards.
        /// </summary>
        public void ModifyBeatItems(string id, List<BeatItem> item_list)
        {
            if (change_self)
            {
                return;
            }
            ClearSelect();
            foreach (var item in item_list)
            {
                LyricItem li = m_tes.GetItemById(id, item.ID);
                if (li != null)
                {
                    li.m_bi = item;
                    SetLyricEdit(li, item);
                    ResetTextEditRect(li);
                    AddWidth(li);
                    m_tes.Modify(id, li);
                }
            }
            CheckPlaySet(id);
            m_tes.NotifyReset();
        }

        /// <summary>
        /// Grows the canvas once, to the right end of the whole batch, before adding anything.
        /// Items with Track above MaxKeys are dropped. The view scrolls to the first item only if
        /// list position 0 was accepted.
        /// </summary>
        private void InternalAddBeatItem(string id, List<BeatItem> item_list, bool scroll)
        {
            if (item_list.Count == 0)
            {
                return;
            }
            double max_right = 0;
            foreach (var item in item_list)
            {
                double left = GetTimeX(item.StartTick);
                double width = GetTimeX(item.Duration);
                if (max_right < left + width)
                {
                    max_right = left + width;
                }
            }
            if (autoAddWidth != null)
            {
                autoAddWidth(max_right);
            }
            LyricItem first_item = null;
            for (int i = 0; i < item_list.Count; i++)
            {
                BeatItem bi = item_list[i];
                if (bi.Track <= MaxKeys)
                {
                    LyricItem li = AddLyric(id, bi);
                    if (i == 0)
                    {
                        first_item = li;
                    }
                }
            }
            CheckPlaySet(id);
            if (scroll && scrollToEdit != null && first_item != null)
            {
                scrollToEdit(first_item.current_rect, "");
            }
        }

        /// <summary>
        /// Writes one item's BeatItem to the file.
        /// </summary>
        public void UpdateLyriceItem(LyricItem li)
        {
            change_self = true;
            music_source_file.ModifyItem(m_tes.select_singer, li.m_bi);
            change_self = false;
        }

        /// <summary>
        /// Unlike SelectItem, this adds without toggling, so items that are already selected stay
        /// selected.
        /// </summary>
        public void SelectAll()
        {
            for (int i = 0; i < m_tes.GetCount(); i++)
            {
                LyricItem item = m_tes.GetItemByIndex(i);
                if (!m_select_list.Exists(t => t.item == item))
                {
                    AddSelectItem(item);
                    item.selected = true;
                    item.edit?.SetSelected(true);
                }
            }
            onSelectItemChanged?.Invoke();
        }
        /// <summary>
        /// Strict interior test: a point on an item's edge does not hit it. The first match in
        /// m_tes order wins.
        /// </summary>
        public LyricItem GetLyricItemByPos(Point pos)
        {
            for (int i = 0; i < m_tes.GetCount(); i++)
            {
                LyricItem item = m_tes.GetItemByIndex(i);
                double left = item.current_rect.Left;
                double top = item.current_rect.Top;
                if ((pos.X > left) && (pos.X < item.current_rect.Right) && (pos.Y > top) && (pos.Y < item.current_rect.Bottom))
                {
                    return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Shifts one item horizontally by x, clamps it at 0, and rederives ori_rect, canvas width
        /// and BeatItem. It does not write to the file; callers collect the BeatItems and write
        /// them together.
        /// </summary>
        private void MoveAfterItem(LyricItem te, double x)
        {
            te.current_rect.Offset(x, 0);
            if (te.current_rect.Left < 0)
            {
                te.current_rect.Offset(-te.current_rect.X, 0);
            }
            ResetTextEditRect(te);
            AddWidth(te);
            ResetBeatItem(te);
            m_tes.Modify(te);
        }

        /// <summary>
        /// In insert mode, shifts every item after li in m_tes order by x and writes them in one
        /// call. A positive shift runs from the last item backward; a negative shift runs forward
        /// from the item after li.
        /// </summary>
        private void MoveAfter(LyricItem li, double x)
        {
            if (!insertMode || x == 0)
            {
                return;
            }
            List<BeatItem> list = new List<BeatItem>();
            int nIndex = m_tes.GetIndexById(li.m_bi.ID);
            if (x > 0)
            {
                for (int i = m_tes.GetCount() - 1; i > nIndex; i--)
                {
                    LyricItem te = m_tes.GetItemByIndex(i);
                    MoveAfterItem(te, x);
                    list.Add(te.m_bi);
                }
            }
            else
            {
                for (int i = nIndex + 1; i < m_tes.GetCount(); i++)
                {
                    LyricItem te = m_tes.GetItemByIndex(i);
                    MoveAfterItem(te, x);
                    list.Add(te.m_bi);
                }
            }
            if (list.Count > 0)
            {
                change_self = true;
                music_source_file.ModifyItems(m_tes.select_singer, list);
                change_self = false;
            }
        }

        public delegate void MoveScrollToCenter(Rect r);
        public delegate void AutoAddWidth(double r);
        public delegate void ScrollToEdit(Rect rect, string singer);
        public delegate void SelectedSingerChanged();
        public delegate void UpdateSimpleDenominator(int denominator);

        /// <summary>
        /// Marks breaths on the selected Singer track. An item gets style breath when the item
        /// before it is wider than 16 × MinEditWidth at zoom 1 (48), has a lyric of two or more
        /// characters containing a comma or full stop (ASCII or full-width), and ends exactly where
        /// the item starts. Items that already have a style are left alone. The changed items are
        /// written in one call.
        /// </summary>
        public void AutoCreateBreath()
        {
            _ = Statistics.StatisticsService.GetInstance().Post(Statistics.StatisticsID.InsertAutoBreath, "点击", "插入自动换气", "音频编辑");
            if (m_tes.select_singer == null)
            {
                return;
            }
            var singer_item = m_tes.singer_list[m_tes.select_singer];
            if ((singer_item == null) || singer_item.type != TrackType.Singer)
            {
                return;
            }
            double last_left = -1;
            SortedList<long, LyricItem> itemlist = m_tes.GetLyricItemList(m_tes.select_singer);
            if (itemlist == null)
            {
                return;
            }
            bool next_is_last = false;
            List<BeatItem> addbreath = new List<BeatItem>();
            for (int i = 0; i < itemlist.Count; i++)
            {
                LyricItem curr_item = itemlist.Values[i];
                if (curr_item.ori_rect.Left == last_left && next_is_last == true)
                {
                    if (curr_item.m_bi.Style == BeatItem.style.none)
                    {
                        curr_item.m_bi.Style = BeatItem.style.breath;
                        addbreath.Add(curr_item.m_bi);
                    }
                }
                next_is_last = false;
                if (curr_item.ori_rect.Width > MinEditWidth * 16)
                {
                    var str = curr_item.m_bi.Lyric;
                    if (str.Length > 1)
                    {
                        if (str.Contains(",") || str.Contains(".") || str.Contains("，") || str.Contains("。"))
                        {
                            next_is_last = true;
                        }
                    }

                }
                // Rounded like ori_rect, so an exact match with the next item's left works.
                last_left = Math.Round(curr_item.ori_rect.Left + curr_item.ori_rect.Width, 2);
            }
            if (itemlist.Count > 0)
            {
                change_self = true;
                music_source_file.ModifyItems(m_tes.select_singer, addbreath);
                change_self = false;
            }
        }

        /// <summary>
        /// Snaps the pitch of each item lying in the scaled x range start..end to the pitch that
        /// the curve's points most often fall on. Points are keyed by zoom-1 x and valued by y.
        /// Each y maps to a pitch as MaxKeys - floor(y / MinEditHeight), and points whose pitch is
        /// 0 or below are ignored. The point cursor now carries over from one item to the next,
        /// which works because SortedList keeps the points in x order. Changed items are written in
        /// one call.
        /// </summary>
        public void AutoMoveBeatItemToTone(double start, double end, SortedList<double, double> final_points)
        {
            var items = GetLyricItemList();
            int now = 0;
            List<BeatItem> moves = new List<BeatItem>();

            for (int i = 0; i < items.Values.Count; i++)
            {
                LyricItem curr_item = items.Values[i];

                if (curr_item.current_rect.Right < start)
                {
                    continue;
                }
                if (curr_item.current_rect.Left > end)
                {
                    break;
                }
                SortedList<int, int> countTones = new SortedList<int, int>();
                for (; now < final_points.Count; now++)
                {
                    if (final_points.Keys[now] < curr_item.ori_rect.Left)
                    {
                        continue;
                    }
                    if (final_points.Keys[now] > curr_item.ori_rect.Right)
                    {
                        break;
                    }
                    int key = MaxKeys - (int)(final_points.Values[now] / MinEditHeight);
                    if (key > 0)
                    {
                        if (countTones.ContainsKey(key))
                        {
                            countTones[key] += 1;
                        }
                        else
                        {
                            countTones[key] = 0;
                        }
                    }
                }
                if (countTones.Count > 0)
                {
                    // Ties go to the higher pitch: keys are visited in ascending order, and >=
                    // lets a later equal count win.
                    int maxKey = countTones.Keys[0];
                    foreach (var item in countTones)
                    {
                        if (item.Value >= countTones[maxKey])
                        {
                            maxKey = item.Key;
                        }
                    }
                    if (curr_item.m_bi.Track != maxKey)
                    {
                        var beat = curr_item.m_bi;
                        beat.Track = maxKey;
                        moves.Add(beat);
                    }
                }
            }
            if (moves.Count > 0)
            {
                music_source_file.ModifyItems(m_tes.select_singer, moves);
            }
        }

        /// <summary>
        /// Closes gaps to the left. Each selected item, taken left to right, moves so that its left
        /// meets the right of the item before it in m_tes order; the first item in m_tes is
        /// skipped. Going left to right lets a run of selected items pack together. EndMove then
        /// writes the result.
        /// </summary>
        public void AutoLeftSelected()
        {
            if (GetSelectedCount() < 1)
            {
                return;
            }
            var lyric_list = GetSortSelectedItems();
            for (int i = 0; i < lyric_list.Count; i++)
            {
                var lastLyricItem = lyric_list[i];
                int ori_index = m_tes.GetIndexById(lastLyricItem.m_bi.ID);
                if (ori_index == 0)
                    continue;
                var prevLyricItem = m_tes.GetItemByIndex(ori_index - 1);
                MoveAfterItem(lastLyricItem, prevLyricItem.current_rect.Right - lastLyricItem.current_rect.Left);
            }
            for (int i = 0; i < lyric_list.Count; i++)
            {
                SelectItem s = m_select_list.GetItemByIndex(i);
                Canvas.SetLeft(s.rect, s.item.current_rect.Left);
            }
            EndMove();
            m_tes.NotifyReset();
        }

        /// <summary>
        /// Mirror of AutoLeftSelected: going right to left, each item's right edge moves to meet
        /// the left of the next item, and the last item is skipped.
        /// </summary>
        public void AutoRightSelected()
        {
            if (GetSelectedCount() < 1)
            {
                return;
            }
            var lyric_list = GetSortSelectedItems();

            for (int i = lyric_list.Count - 1; i >= 0; i--)
            {
                var lastLyricItem = lyric_list[i];
                int ori_index = m_tes.GetIndexById(lastLyricItem.m_bi.ID);
                if (ori_index == m_tes.GetCount() - 1)
                    continue;
                var afterLyricItem = m_tes.GetItemByIndex(ori_index + 1);
                MoveAfterItem(lastLyricItem, afterLyricItem.current_rect.Left - lastLyricItem.current_rect.Right);
            }
                for (int i = 0; i < lyric_list.Count; i++)
            {
                SelectItem s = m_select_list.GetItemByIndex(i);
                Canvas.SetLeft(s.rect, s.item.current_rect.Left);
            }
            EndMove();
            m_tes.NotifyReset();
        }
        
        /// <summary>
        /// Lines up the left edge of every selected item with the first selected item, in selection
        /// order. It needs at least two selected items.
        /// </summary>
        public void AutoAlignLeftSelected()
        {
            if (GetSelectedCount() < 2)
            {
                return;
            }
            var lyric_list = GetSelectedItems();
            var left_item = lyric_list[0];
            for (int i = 1; i < lyric_list.Count; i++)
            {
                var li = lyric_list[i];
                MoveAfterItem(li, left_item.current_rect.Left - li.current_rect.Left);
                Canvas.SetLeft(m_select_list.GetItemByIndex(i).rect, li.current_rect.Left);
            }
            EndMove();
            m_tes.NotifyReset();
        }

        /// <summary>
        /// Aligns right edges to the right edge of the first selected item, in the same way.
        /// </summary>
        public void AutoAlignRightSelected()
        {
            if (GetSelectedCount() < 2)
            {
                return;
            }
            var lyric_list = GetSelectedItems();
            var left_item = lyric_list[0];
            for (int i = 1; i < lyric_list.Count; i++)
            {
                var li = lyric_list[i];
                MoveAfterItem(li, left_item.current_rect.Right - li.current_rect.Right);
                Canvas.SetLeft(m_select_list.GetItemByIndex(i).rect, li.current_rect.Left);
            }
            EndMove();
            m_tes.NotifyReset();
        }

        /// <summary>
        /// Transposes all items of a track by the difference between the new and old base key
        /// values; going from 1 to 3 raises each Track by 2. The items are written in one call, but
        /// si.baseKeyMode itself is not changed here.
        /// </summary>
        public void MovePitch(SingerItem si, components.Piano.BaseKeyMode baseKeyMode)
        {
            if (si == null)
            {
                return;
            }
            var list = new List<BeatItem>();
            foreach (var li in si.location_list.Values)
            {
                li.m_bi.Track = li.m_bi.Track - (int)si.baseKeyMode + (int)baseKeyMode;
                list.Add(li.m_bi);
                SetLyricEdit(li, li.m_bi);
                ResetTextEditRect(li);
            }
            change_self = true;
            music_source_file.ModifyItems(si.id, list);
            change_self = false;
        }

        /// <summary>
        /// Removes every item of a track whose pitch isInPitch rejects for the given base key,
        /// first from m_tes and then from the file.
        /// </summary>
        public void DelOutPitch(SingerItem si, components.Piano.BaseKeyMode baseKeyMode, components.Piano.KeyTypeMode keyTypeMode)
        {
            if (si == null)
            {
                return;
            }
            var list = new List<int>();
            var delItems = new List<LyricItem>();
            foreach (var li in si.location_list.Values)
            {
                if (!isInPitch(li.m_bi.Track, baseKeyMode, keyTypeMode))
                {
                    list.Add(li.m_bi.ID);
                    delItems.Add(li);
                }
            }
            foreach (var delItem in delItems)
            {
                m_tes.Remove(delItem, true);
            }
            if (list.Count > 0)
            {
                change_self = true;
                music_source_file.RemoveBeatItems(si.id, list);
                change_self = false;
                CheckPlaySet();
            }
        }
        private BeatItem MakeChordBeat(long start, int track, int duration)
        {
            BeatItem bi = music_source_file.CreateBeatItem();
            bi.StartTick = start;
            bi.Track = track;
            bi.Duration = duration;
            return bi;
        }
        /// <summary>
        /// Adds a run of chords starting at the given bar and beat. Each chord lasts chord_len
        /// ticks, and its notes start step_len apart. With fix_end, all notes end together (length
        /// chord_len minus the note's offset); otherwise each note is chord_len long. Notes whose
        /// length would be 0 or less are skipped. The next chord starts where the last added note
        /// ends, or chord_len later for an empty chord. When left &gt; 0, the first note is also
        /// added left octaves lower for the full chord length.
        /// </summary>
        public void AddChords(int bar, int beat, int denominator, int step,
            ChordsSelect.ChordType type, int left, List<List<int>> chords)
        {
            MidiTimeSpan mt = TimeConverter.ConvertTo<MidiTimeSpan>(new BarBeatTicksTimeSpan(bar, beat), tempo_map);
            int chord_len = BeatItem.GetBeatLen(denominator) * times_of_128;
            int step_len = step == 0 ? 0 : BeatItem.GetBeatLen(step) * times_of_128;
            long x = mt.TimeSpan;
            long new_x = x;
            List<BeatItem> beatItems = new List<BeatItem>();
            foreach (var chord in chords)
            {
                int off = 0;
                int len = chord_len;
                for (int i = 0; i < chord.Count; i++)
                {
                    BeatItem bi = music_source_file.CreateBeatItem();
                    bi.StartTick = x + off;
                    bi.Track = chord[i];
                    if (type == ChordsSelect.ChordType.fix_end)
                    {
                        // With chord_len 96, step_len 24 and three notes under fix_end, the notes
                        // start at 0, 24 and 48 with lengths 96, 72 and 48, and the next chord
                        // starts at +96. Without fix_end all three last 96, and the next chord
                        // starts at +144.
                        len = chord_len - off;
                    }
                    if (len > 0)
                    {
                        beatItems.Add(MakeChordBeat(x + off, chord[i], len));
                        new_x = x + off + len;
                        off += step_len;
                    }
                    if (i == 0 && left > 0)
                    {
                        beatItems.Add(MakeChordBeat(x, chord[i] - 12 * left, chord_len));
                    }
                }
                x = new_x;
                if (chord.Count == 0)
                {
                    x += chord_len;
                }
            }
            // The items are shown first through AddBeatItems while change_self is still false, and
            // then written to the file with change_self raised.
            AddBeatItems(m_tes.select_singer, beatItems, true);
            m_tes.NotifyReset();
            change_self = true;
            music_source_file.AddBeatItems(m_tes.select_singer, beatItems);
            change_self = false;
        }
        /// <summary>
        /// Returns the next lyric token at or after index. A token starts at the first '-' or CJK
        /// unified ideograph (U+4E00 to U+9FA5) and runs up to the next such character. Writing X
        /// and Y for ideographs, "Xab-cY" yields "Xab", then "-c", then "Y". It returns "" when no
        /// token remains.
        /// </summary>
        private string GetNextLyric(string str, int index)
        {
            if ((index == -1) || (index >= str.Length))
            {
                return "";
            }
            int begin = index;
            for (; begin < str.Length; begin++)
            {
                bool bValidLetter = str[begin] == '-' || ((str[begin] >= 0x4E00) && (str[begin] <= 0x9FA5));
                if (bValidLetter)
                {
                    break;
                }
            }
            if (begin >= str.Length)
            {
                return "";
            }
            int nLen = 1;
            for (int i = begin + 1; i < str.Length; i++)
            {
                bool bValidLetter = str[i] == '-' || ((str[i] >= 0x4E00) && (str[i] <= 0x9FA5));
                if (bValidLetter)
                {
                    break;
                }
                nLen++;
            }
            return str.Substring(begin, nLen);
        }
        public void UpdateLyric(string lyric, components.LyricEdit edit)
        {
            string lyric_wrap = lyric;
            if (edit.hasWrap)
            {
                // GetNextLyric keeps trailing non-letter characters, so the last token carries
                // this line break.
                lyric_wrap += "\r\n";
            }
            int start = m_tes.GetIndexByEdit(edit);
            UpdateLyric(lyric_wrap, start);
        }
        /// <summary>
        /// Spreads typed text over consecutive items, starting at the edited one: each item takes
        /// the next token until either the text or the items run out. An item whose first character
        /// changes loses its pinyin. Changed items are written in one call, and the recommended
        /// pinyin is then refreshed for the whole track.
        /// </summary>
        public void UpdateLyric(string lyric, int index_of_lyric_edit)
        {
            if ((music_source_file == null) || index_of_lyric_edit < 0)
            {
                return;
            }
            int index = 0;
            List<BeatItem> modifyBeatItems = new List<BeatItem>();
            for (int i = index_of_lyric_edit; i < m_tes.GetCount(); i++)
            {
                if (index >= lyric.Length)
                {
                    break;
                }
                LyricItem item = m_tes.GetItemByIndex(i);
                string s = GetNextLyric(lyric, index);
                if (s.Length <= 0)
                {
                    break;
                }
                // Moves past the token just used; the token was found at or after index, so
                // IndexOf finds it.
                index = lyric.IndexOf(s, index, StringComparison.Ordinal) + s.Length;
                if (item.m_bi.Lyric != s)
                {

                    if (item.m_bi.Lyric[0] != s[0])
                    {
                        item.m_bi.Pinyin = "";
                    }
                    item.m_bi.Lyric = s;
                    modifyBeatItems.Add(item.m_bi);
                    UpdateLyricEditText(item);
                }
            }
            if (modifyBeatItems.Count > 0)
            {
                change_self = true;
                music_source_file.ModifyItems(m_tes.select_singer, modifyBeatItems);
                change_self = false;
            }
            UpdateAllPinyin();
        }

        /// <summary>
        /// Same text layout as SetLyricEdit: first character, bracketed pinyin, then the rest;
        /// without pinyin, the plain lyric.
        /// </summary>
        private void UpdateLyricEditText(LyricItem te)
        {
            if (te.m_bi.Pinyin != null && te.m_bi.Pinyin.Length > 0)
            {
                te.display = te.m_bi.Lyric[0].ToString() + "[" + te.m_bi.Pinyin + "]";
                if (te.m_bi.Lyric.Length > 1)
                {
                    te.display += te.m_bi.Lyric[1..];
                }
            } else
            {
                te.display = te.m_bi.Lyric;
            }
            
            m_tes.Modify(te);
        }

        /// <summary>
        /// Sends every item of the selected Singer track to the pinyin dictionary and keeps only
        /// the recommendations that differ, writing those in one call.
        /// </summary>
        public void UpdateAllPinyin()
        {
            var singer = GetSelectedSinger();
            if (singer == null || singer.type != TrackType.Singer)
            {
                return;
            }
            var beatItems = new List<BeatItem>();
            for (int i = 0; i < m_tes.GetCount(); i++)
            {
                BeatItem item = m_tes.GetItemByIndex(i).m_bi;
                beatItems.Add(item);
            }
            var returnBeatItems = pinyin.DictionaryPinyin.GetPinyin(beatItems);
            var changedBeatItems = new List<BeatItem>();
            foreach (var returnBeatItem in returnBeatItems)
            {
                var li = m_tes.GetItemById(returnBeatItem.ID);
                if (li.m_bi.RecommandPinyin != returnBeatItem.RecommandPinyin)
                {
                    li.m_bi.RecommandPinyin = returnBeatItem.RecommandPinyin;
                    changedBeatItems.Add(li.m_bi);
                }
            }
            if (changedBeatItems.Count > 0)
            {
                change_self = true;
                music_source_file.ModifyItems(m_tes.select_singer, changedBeatItems);
                change_self = false;
            }
        }

        /// <summary>
        /// Stores the pinyin and writes the item even if the pinyin is unchanged, then refreshes
        /// the editor text.
        /// </summary>
        public void UpdatePinyin(components.LyricEdit edit, string pinyin)
        {
            if ((music_source_file == null))
            {
                return;
            }
            LyricItem item = m_tes.GetItemByEdit(edit);
            if (item is null)
            {
                return;
            }
            if (item.m_bi.Pinyin == null || string.Compare(item.m_bi.Pinyin, pinyin) != 0)
            {
                item.m_bi.Pinyin = pinyin;
            }

            change_self = true;
            music_source_file.ModifyItem(m_tes.select_singer, item.m_bi);
            change_self = false;
            UpdateLyricEditText(item);
        }

        public SortedList<string, SingerItem> GetSingerList()
        {
            return m_tes.singer_list;
        }

        /// <summary>
        /// Returns null when no track is selected or the selected ID is not in singer_list.
        /// </summary>
        public SingerItem GetSelectedSinger()
        {
            if (String.IsNullOrEmpty(m_tes.select_singer) || !m_tes.singer_list.ContainsKey(m_tes.select_singer))
            {
                return null;
            }
            return m_tes.singer_list[m_tes.select_singer];
        }

        public BaseTrackInfo GetSelectedTrack()
        {
            if(music_source_file == null ||String.IsNullOrEmpty(m_tes.select_singer) || !m_tes.singer_list.ContainsKey(m_tes.select_singer))
            {
                return null;
            }
            return music_source_file.GetTrack(m_tes.select_singer);
        }
        public void AddSinger(SingerTrack singer, VolumeMap volume)
        {
            if (singer is null)
            {
                return;
            }
            var singerInfo = SingerList.Get().GetSinger(singer.Name);
            m_tes.AddSinger(singer.TrackID, singer.Name, singerInfo, singer.Type, singer.Keyboard.KeyMode, singer.Keyboard.KeyType);
            
            m_tes.singer_list[singer.TrackID].volume_list = volume.Clone();
        }
        public void AddAccompanimentSinger(BeatItemsTrack singer, ControlMap control_map)
        {
            if (singer is null)
            {
                return;
            }
            var singerInfo = SingerList.Get().GetSinger(singer.Name);
            // MIDI tracks take the generic "Beat" entry for beat keyboards and "MIDI" otherwise,
            // in place of the lookup by name.
            if (singer.Type == TrackType.MIDI)
            {
                if (singer.Keyboard.KeyType == components.Piano.KeyTypeMode.Beat)
                {
                    singerInfo = SingerList.Get().GetMidiSinger("Beat");
                } else
                {
                    singerInfo = SingerList.Get().GetMidiSinger("MIDI");
                }
            }
            m_tes.AddSinger(singer.TrackID, singer.Name, singerInfo, singer.Type, singer.Keyboard.KeyMode, singer.Keyboard.KeyType);
            
            m_tes.singer_list[singer.TrackID].control_list = control_map.Clone();
        }
        /// <summary>
        /// Clears the selection and raises selectedSingerChanged only when m_tes reports that the
        /// selection changed.
        /// </summary>
        public void SelectSinger(string singer)
        {
            if (m_tes.SelectSinger(singer, true))
            {
                ClearSelect();
                if (selectedSingerChanged != null)
                {
                    selectedSingerChanged();
                }
            }
        }
        /// <summary>
        /// When the selected track is deleted, the first remaining track is selected.
        /// </summary>
        public void DeleteSinger(string singer)
        {
            bool needSelect = singer == m_tes.select_singer;
            m_tes.RemoveSinger(singer);
            if (needSelect && (m_tes.singer_list.Count > 0))
            {
                SelectSinger(m_tes.singer_list.Values[0].id);
            }
        }

        /// <summary>
        /// Drops every entry of singer_list whose ID is absent from tracks. If the selected track
        /// is dropped, the first remaining one is selected through m_tes directly, without clearing
        /// the selection or raising selectedSingerChanged.
        /// </summary>
        private void CheckRomoveSinger(IEnumerable<BaseTrackInfo> tracks)
        {
            List<string> removed = new List<string>();
            var needSelectNext = false;
            for (int i = 0; i < m_tes.singer_list.Count; i++)
            {
                string track_id = m_tes.singer_list.Keys[i];
                bool bFound = false;
                foreach (var track in tracks)
                {
                    if (track_id == track.TrackID)
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    removed.Add(track_id);
                }
            }
            foreach (string singer in removed)
            {
                m_tes.RemoveSinger(singer);
                if (singer == m_tes.select_singer)
                {
                    needSelectNext = true;
                }
            }
            if (needSelectNext && m_tes.singer_list.Count > 0)
            {
                m_tes.SelectSinger(m_tes.singer_list.Keys[0], true);
            }
        }
        /// <summary>
        /// Inverse of simple-mode GetSimpleKeyY. The row is floor(y / m_simpleEditHeight), counted
        /// up from row 69 in octaves of seven rows, mapped through tones, and shifted by the base
        /// key. With base offset 0 and height 31, y 1054 is row 34: 35 rows up gives level 5 and
        /// position 0, so pitch 60. Rows past 69 return -1, and a base offset outside 0..11 falls
        /// back to 0.
        /// </summary>
        private int GetSimpleTrack(double y, SingerItem si)
        {
            int note = (int)(y / m_simpleEditHeight);
            if (note > 69)
            {
                return -1;
            }
            int[] tones = { 0, 2, 4, 5, 7, 9, 11 };
            int baseKey = (int)si.baseKeyMode - 1;
            if (baseKey < 0 || baseKey > 11)
            {
                baseKey = 0;
            }
            int level = (69 - note) / 7;
            int tonePos = (69 - note) % 7;
            return level * 12 + tones[tonePos] + baseKey;
        }

        /// <summary>
        /// Screen y of a pitch. In normal mode, each pitch is one m_editHeight row down from
        /// MaxKeys. In simple mode, the pitch is shifted by the base key and split into an octave
        /// level and one of seven positions through beats, where offsets 1, 3, 6, 8 and 10 share
        /// the row of the offset below. It is then drawn 69 - (level × 7 + position) rows down.
        /// With (int)baseKeyMode 1, pitch 60 is level 5, position 0, row 34, y 1054 at height 31. A
        /// null track gives 0.
        /// </summary>
        public double GetSimpleKeyY(int track, SingerItem si)
        {
            if (si == null)
            {
                return 0;
            }
            double noraml_y = (MaxKeys - track) * m_editHeight;

            if (si.keyTypeMode == components.Piano.KeyTypeMode.Simple)
            {
                int[] beats = { 0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5, 6 };
                int key = track + 1 - (int)si.baseKeyMode;
                int level = key / 12;
                // Negative keys round the level toward minus infinity so that key % 12 stays
                // non-negative: key -1 gives level -1 and key 11, position 6.
                if (key < 0)
                {
                    level = 0 - ((Math.Abs(key) + 11) / 12);
                    key -= level * 12;
                }
                int tonePos = beats[key % 12];
                noraml_y = m_simpleEditHeight * (69 - (level * 7 + tonePos));
            }
            return noraml_y;
        }
        private double GetNormalModeY(int track, SingerItem si)
        {
            return m_editHeight * (MaxKeys - track);
        }
        /// <summary>
        /// Maps a simple-mode y to the normal-mode y of the same pitch, or returns -1 when y lies
        /// below the lowest simple row.
        /// </summary>
        private double ChangeCreatePosY(double y)
        {
            SingerItem si = GetSelectedSinger();
            int track = GetSimpleTrack(y, si);
            if (track < 0)
            {
                return -1;
            }
            return GetNormalModeY(track, si);
        }

        public void ChangeDisplayBaseKey(components.Piano.BaseKeyMode baseKey)
        {
            SingerItem si = GetSelectedSinger();
            if (si == null)
            {
                return;
            }

            ChangeDisplayMode(si.id, true, baseKey, si.keyTypeMode);
        }

        /// <summary>
        /// Changes only the view in m_tes; no file write and no note changes.
        /// </summary>
        public void ChangeDisplayModeView(string singer, components.Piano.BaseKeyMode baseKeyMode, components.Piano.KeyTypeMode keyTypeMode)
        {
            m_tes.ChangeDisplayMode(singer, baseKeyMode, keyTypeMode);
        }
        public void ChangeDisplayMode(bool simple, bool notify)
        {
            SingerItem si = GetSelectedSinger();
            if (si == null)
            {
                return;
            }
            ChangeDisplayMode(si.id, notify, si.baseKeyMode, simple ? components.Piano.KeyTypeMode.Simple: components.Piano.KeyTypeMode.Normal);
        }
        /// <summary>
        /// Switches a track's base key or key type. It does nothing while change_self is raised,
        /// refuses base C together with Simple, and ignores an unchanged mode. With notify, the
        /// changes form one combined command: staying in Simple with a new base first transposes
        /// the notes; then entering or staying in Simple deletes notes that are off the scale of
        /// the new base; then the view and the keyboard settings are updated.
        /// </summary>
        public void ChangeDisplayMode(string singer, bool notify, components.Piano.BaseKeyMode baseKeyMode, components.Piano.KeyTypeMode keyTypeMode)
        {
            if (change_self)
            {
                return;
            }
            if (baseKeyMode == components.Piano.BaseKeyMode.C && keyTypeMode == components.Piano.KeyTypeMode.Simple)
            {
                return;
            }
            var singers = this.GetSingerList();

            SingerItem si = singers[singer];
            if (si == null || (si.baseKeyMode == baseKeyMode && si.keyTypeMode == keyTypeMode))
            {
                return;
            }
            if (singer == m_tes.select_singer)
            {
                ClearSelect();
            }
            
            if (notify)
            {
                music_source_file.BeginCombinationCommands();
                if (keyTypeMode == components.Piano.KeyTypeMode.Simple && si.keyTypeMode == components.Piano.KeyTypeMode.Simple && si.baseKeyMode != baseKeyMode)
                {
                    // Because the transposition runs first, DelOutPitch checks pitches that are
                    // already moved to the new base.
                    MovePitch(si, baseKeyMode);
                }
                if (keyTypeMode == components.Piano.KeyTypeMode.Simple)
                {
                    DelOutPitch(si, baseKeyMode, keyTypeMode);
                }
            }
            
            m_tes.ChangeDisplayMode(singer, baseKeyMode, keyTypeMode);
            if (notify)
            {
                KeyboardSettings settings = new KeyboardSettings(baseKeyMode, keyTypeMode);
                change_self = true;
                music_source_file.SetKeyboard(singer, settings);
                change_self = false;
                music_source_file.EndCombinationCommands();
            }
        }

        public double GetEditHeight()
        {
            var singer = GetSelectedSinger();
            if (singer != null && singer.keyTypeMode == components.Piano.KeyTypeMode.Simple)
            {
                return m_simpleEditHeight;
            }
            return m_editHeight;
        }

        public void TrackDisplayModeChange(IEnumerable<BaseTrackInfo> tracks)
        {
            foreach (var track in tracks)
            {
                ChangeDisplayModeView(track.TrackID, (track as BeatItemsTrack).Keyboard.KeyMode, (track as BeatItemsTrack).Keyboard.KeyType);
            }
        }

        /// <summary>
        /// A pitch fits the scale when its offset from the base key, (track + 1 - base) mod 12, is
        /// not 1, 3, 6, 8 or 10; pitches below the base never fit. With base 1, 62 fits and 61 does
        /// not.
        /// </summary>
        public bool isInPitch(int track, components.Piano.BaseKeyMode baseKeyMode, components.Piano.KeyTypeMode keyTypeMode)
        {
            int note = track + 1 - (int)baseKeyMode;
            if (note < 0)
            {
                return false;
            }
            int type = note % 12;
            switch (type)
            {
                case 1:
                case 3:
                case 6:
                case 8:
                case 10:
                    return false;
            }
            return true;
        }
        public void ToneChanged(string singer, SortedList<double, double> modifies, SortedList<double, double> ranges)
        {
            if (music_source_file != null)
            {
                music_source_file.SetTonePonits(singer, modifies, ranges);
            }
        }
        /// <summary>
        /// Keeps pre and post times from crossing between neighbouring notes. For each item after
        /// the first, except those whose lyric starts with '-', times are compared in milliseconds.
        /// The previous item's end plus PostTime may not pass the current start, and the current
        /// start plus PreTime may not come before that end. Example: the previous note ends at 1000
        /// with PostTime 50 and the current one starts at 1020 with PreTime -40, so PostTime
        /// becomes 20 and PreTime 0. Returns the changed items keyed by ID.
        /// </summary>
        private SortedList<int, BeatItem> CheckPhoneme()
        {
            SortedList<int, BeatItem> set = new SortedList<int, BeatItem>();
            if (m_tes.GetCount() < 2)
            {
                return set;
            }
            LyricItem previous = m_tes.GetItemByIndex(0);
            for (int i = 1; i < m_tes.GetCount(); i++)
            {
                LyricItem current = m_tes.GetItemByIndex(i);
                // A '-' item is skipped without becoming previous, so the next item is compared
                // with the item before the '-' run.
                if (current.m_bi.Lyric.Length > 0 && current.m_bi.Lyric[0] == '-')
                    continue;
                //时间代替
                double leftLim = GetTimeX(previous.m_bi.StartTick + previous.m_bi.Duration);
                // GetTimeX applies the zoom and GetLocateTime removes it, so ticks reach the tempo
                // map unchanged and come back as real time.
                double postTime = GetLocateTime(leftLim).TotalMilliseconds;
                double leftPos = postTime + previous.m_bi.PostTime;
                double rightLim = GetTimeX(current.m_bi.StartTick);
                double phonemeTime = GetLocateTime(rightLim).TotalMilliseconds;
                double rightPos = phonemeTime + current.m_bi.PreTime;

                if (leftPos > phonemeTime)
                {
                    leftPos = phonemeTime;
                    previous.m_bi.PostTime = Math.Round(phonemeTime - postTime, 2);
                    if (!set.ContainsKey(previous.m_bi.ID))
                    {
                        set.Add(previous.m_bi.ID, previous.m_bi);
                    }
                }
                if (leftPos > rightPos)
                {
                    current.m_bi.PreTime = Math.Round(leftPos - phonemeTime, 2);
                    if (!set.ContainsKey(current.m_bi.ID))
                    {
                        set.Add(current.m_bi.ID, current.m_bi);
                    }
                }
                previous = current;
            }

            return set;
        }
        /// <summary>
        /// Writes the selected track's volume map to the file.
        /// </summary>
        public void FreshVolumeMap()
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return;
            }
            change_self = true;
            music_source_file.SetVolumeMap(m_tes.select_singer, GetSelectedSinger()?.volume_list);
            change_self = false;
        }

        public void FreshMidiControlList()
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return;
            }
            change_self = true;
            music_source_file.SetControlMap(m_tes.select_singer, GetSelectedSinger()?.control_list);
            change_self = false;
        }

        /// <summary>
        /// Returns 0 when no track is selected or the track is not a MIDI track.
        /// </summary>
        public byte GetTrackProgram()
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return 0;
            }
            var track = music_source_file.GetTrack(m_tes.select_singer) as MIDITrack;
            if (track is null)
            {
                return 0;
            }
            return track.Program;
        }

        public string GetTrackName()
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return "";
            }
            var track = music_source_file.GetTrack(m_tes.select_singer);
            if (track is null)
            {
                return "";
            }
            return track.Name;
        }

        public void SetTrackProgram(int bank, byte program)
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return;
            }
            change_self = true;
            music_source_file.SetTrackProgram(m_tes.select_singer, bank, program);
            change_self = false;
        }

        public void SetTrackName(string name)
        {
            if (String.IsNullOrEmpty(m_tes.select_singer))
            {
                return;
            }
            change_self = true;
            music_source_file.SetTrackInfo(m_tes.select_singer, name, null);
            change_self = false;
        }

        /// <summary>
        /// Only MIDI tracks take a custom colour; other names are ignored.
        /// </summary>
        public void ChangeMidiTrackColor(string name, uint color)
        {
            if (m_tes.singer_list.ContainsKey(name) && m_tes.singer_list[name].type == TrackType.MIDI)
            {
                m_tes.singer_list[name].color = color;
                m_tes.ChangeSingerColor(name);
            }
        }
        public event EventHandler<bool> OnInsertModeChanged;
        /// <summary>
        /// Guide notes in time order, each with duration, rest flag, optional pitch set and
        /// clickable rects.
        /// </summary>
        private List<SimpleNote> simple_note_list_ = new List<SimpleNote>();
        private List<int> segment_List = new List<int>();

        /// <summary>
        /// Inclusive pitch range for guide notes that have no pitch set of their own.
        /// </summary>
        private int ai_up_pitch = 72;
        private int ai_low_pitch = 55;
        /// <summary>
        /// Highest pitch; it sits on normal-mode row 0.
        /// </summary>
        public int MaxKeys = 127;
        /// <summary>
        /// Zoom-1 width of one grid unit (times_of_128 ticks) and zoom-1 row heights for normal and
        /// simple mode.
        /// </summary>
        public double MinEditWidth = 3;
        public double MinEditHeight = 18;
        public double MinSimpleEditHeight = 31;
        /// <summary>
        /// Scaled cell width and row heights. CalculateEditWidth and ChangeScale recompute
        /// m_editWidth and m_editHeight; m_simpleEditHeight is not rescaled by this code.
        /// </summary>
        public double m_editWidth = 48;
        public double m_editHeight = 18;
        public double m_simpleEditHeight = 31;
        public bool triplets;
        public AutoAddWidth autoAddWidth;
        public ScrollToEdit scrollToEdit;
        public MoveScrollToCenter moveScrollToCenter;
        public SelectedSingerChanged selectedSingerChanged;
        public int Denominator = 4;
        public int m_edit_denominator = 4;
        public bool insertMode;
        public UpdateSimpeNote updateSimpeNote;
        public UpdateSimpleDenominator updateSimpleDenominator;
        public OnSelectItemChanged onSelectItemChanged;
        public delegate void UpdateSimpeNote();
        public delegate void OnSelectItemChanged();

        /// <summary>
        /// Hands m_tes the simple-mode row height and the pitch-to-y mapping.
        /// </summary>
        public MusicGridModel()
        {
            m_select_list = new LyricSelectList();
            m_tes.getSimpleEditHeight += GetSimpleEditHeight;
            m_tes.getSimpleKeyY += GetSimpleKeyY;
        }

        private double GetSimpleEditHeight()
        {
            return m_simpleEditHeight * scale_y_;
        }

        /// <summary>
        /// Raises OnInsertModeChanged only when the mode actually changes.
        /// </summary>
        public void SetInsertMode(bool mode)
        {
            if (insertMode != mode)
            {
                insertMode = mode;
                OnInsertModeChanged?.Invoke(this, mode);
            }
        }
        public MusicScoreFile music_source_file {
            get;
            private set;
        }
        /// <summary>
        /// The tempo is set before the tracks are loaded, because loading converts ticks to x
        /// through times_of_128.
        /// </summary>
        public void SetMusicScoreFile(MusicScoreFile msf)
        {
            music_source_file = msf;
            SetTempoInfo(msf.TempoMap);
            this.TrackChange(msf.AllTracks);
        }

        /// <summary>
        /// Raised around the model's own writes to music_source_file; the inbound entry points
        /// return early while it is set.
        /// </summary>
        public bool change_self { get; set; }

        /// <summary>
        /// Cell width is the beat length of Denominator in grid units × MinEditWidth × zoom, and
        /// two thirds of that for triplets.
        /// </summary>
        private void CalculateEditWidth()
        {
            m_editWidth = BeatItem.GetBeatLen(Denominator) * MinEditWidth * scale_x_;
            if (triplets)
            {
                m_editWidth = m_editWidth * 2 / 3;
            }
        }
        public void SetTriplets(bool value)
        {
            triplets = value;
            CalculateEditWidth();
        }
        public TempoMap tempo_map { get; set; }
        /// <summary>
        /// Keeps a clone of the tempo map. times_of_128 is ticks per quarter divided by 32, at
        /// least 1: 480 gives 15 and 96 gives 3.
        /// </summary>
        public void SetTempoInfo(TempoMap tm)
        {
            if (change_self)
            {
                return;
            }
            tempo_map = tm.Clone();
            times_of_128 = (tempo_map.TimeDivision as TicksPerQuarterNoteTimeDivision).TicksPerQuarterNote / 32;
            if (times_of_128 <= 0)
            {
                times_of_128 = 1;
            }
            CalculateEditWidth();
        }
        public void SetDenominator(int denominator)
        {
            Denominator = denominator;
            CalculateEditWidth();
        }
        /// <summary>
        /// Refuses a cell that already holds an item with exactly the same left and top. On beat
        /// MIDI tracks, the y must also lie between the rows of the last and first CHANNEL_10
        /// values, inclusive.
        /// </summary>
        private bool CanAdd(double left, double top)
        {
            var lyricItems = m_tes.GetLyricItemList(m_tes.select_singer);
            foreach (var item in lyricItems)
            {
                Rect r = item.Value.current_rect;
                if ((r.Left == left) && (r.Top == top))
                {
                    return false;
                }
            }
            var singer = GetSelectedSinger();
            if (singer != null && singer.type == TrackType.MIDI && singer.keyTypeMode == components.Piano.KeyTypeMode.Beat)
            {
                var instrumrnts = (dalroren.Instruments.CHANNEL_10[])Enum.GetValues(typeof(dalroren.Instruments.CHANNEL_10));
                double top2222 = (MaxKeys - (int)instrumrnts[0]) * m_editHeight;
                double bottom = (MaxKeys - (int)instrumrnts[^1]) * m_editHeight;
                double creatY = top;

                if (creatY > top2222 || creatY < bottom)
                {
                    return false;
                }
            }
            return true;
        }
        private void AddWidth(LyricItem te)
        {
            if (autoAddWidth != null)
            {
                autoAddWidth(te.current_rect.Left + te.current_rect.Width);
            }
        }
        /// <summary>
        /// Rebuilds every item's current_rect from ori_rect at the new zoom, across all tracks;
        /// only the selected track's editors are told to move. The overlays are then reset to the
        /// items' new rects.
        /// </summary>
        public void ChangeScale(double scaleX, double scaleY)
        {
            scale_x_ = scaleX;
            scale_y_ = scaleY;
            CalculateEditWidth();
            m_editHeight = 18 * scale_y_;
            for (int i = 0; i < m_tes.singer_list.Count; i++)
            {
                SingerItem singer = m_tes.singer_list.Values[i];
                for (int j = 0; j < singer.location_list.Count; j++)
                {
                    LyricItem item = singer.location_list.Values[j];
                    Rect ori = item.ori_rect;
                    item.current_rect = new Rect(ori.Location, ori.Size);
                    item.current_rect.Scale(scaleX, scaleY);
                    if (singer.id == m_tes.select_singer)
                        m_tes.EditMoved(item, false);
                }
            }
            m_tes.NotifyReset();
            for (int i = 0; i < m_select_list.GetCount(); i++)
            {
                SelectItem item = m_select_list.GetItemByIndex(i);
                double dLeft = item.item.current_rect.Left;
                double dTop = item.item.current_rect.Top;
                item.pos = new Point(dLeft, dTop);
                item.size = new Size(item.item.current_rect.Width, item.item.current_rect.Height);
                item.rect.Height = item.item.current_rect.Height;
                item.rect.Width = item.item.current_rect.Width;
                Canvas.SetLeft(item.rect, dLeft);
                Canvas.SetTop(item.rect, dTop);
            }
        }
        /// <summary>
        /// Converts ticks to scaled x: ticks / times_of_128 grid units × MinEditWidth × zoom. With
        /// times_of_128 3, MinEditWidth 3 and zoom 1, tick 96 is x 96.
        /// </summary>
        public double GetTimeX(long tick)
        {
            return (tick / (double)times_of_128) * MinEditWidth * scale_x_;
        }
        public System.TimeSpan GetLocateTimeWithoutScale(double x)
        {
            // Inverse at zoom 1: x × times_of_128 / MinEditWidth ticks, truncated, then converted
            // to real time through the tempo map.
            return (System.TimeSpan)TimeConverter.ConvertTo<MetricTimeSpan>((long)(x * times_of_128 / MinEditWidth), tempo_map);
        }
        public System.TimeSpan GetLocateTime(double x)
        {
            return GetLocateTimeWithoutScale(x / scale_x_);
        }
        public long GetLocateTick(double x)
        {
            // Same conversion with the zoom removed, truncated to a whole tick.
            return (long)(x * times_of_128 / (MinEditWidth * scale_x_));
        }
        /// <summary>
        /// Converts real time to bars, beats and ticks through the tempo map.
        /// </summary>
        public BarBeatTicksTimeSpan GetLocateTime(System.TimeSpan time)
        {
            MetricTimeSpan mt = time;
            return TimeConverter.ConvertTo<BarBeatTicksTimeSpan>(mt, tempo_map);
        }
        public double GetXPos(MetricTimeSpan x)
        {
            var t = TimeConverter.ConvertTo<MidiTimeSpan>(x, tempo_map);
            return GetTimeX(t.TimeSpan);
        }
        /// <summary>
        /// Normal-mode y of a pitch, whatever the track's mode.
        /// </summary>
        public double GetYPos(int tone)
        {
            return (MaxKeys - tone) * m_editHeight;
        }
        /// <summary>
        /// The same colour at alpha 128 of 255.
        /// </summary>
        private Color BlendColor(Color src)
        {
            return Color.FromArgb((byte)128, src.R, src.G, src.B);
        }
        /// <summary>
        /// Syncs the model with the file's track list. It drops removed tracks, then, for each
        /// Singer or MIDI track, either refreshes the existing entry and applies the difference
        /// between its current items and the file's items, or registers the track and adds all its
        /// items. no_singer marks a first load: new tracks are then not selected one by one and not
        /// scrolled to. Instead, the view scrolls to the first track's first item at the end, or
        /// selects the first track if it has no items.
        /// </summary>
        public void TrackChange(IEnumerable<BaseTrackInfo> tracks)
        {
            if (change_self)
            {
                return;
            }
            bool no_singer = m_tes.singer_list.Count == 0;
            CheckRomoveSinger(tracks);
            foreach (var track in tracks)
            {
                if ((track.Type == TrackType.Singer || track.Type == TrackType.MIDI))
                {
                    SingerTrack singer_track = track as SingerTrack;
                    MIDITrack midi_track = track as MIDITrack;
                    List<BeatItem> beatItems = null;
                    VolumeMap vm = null;
                    ControlMap cm = null;
                    if (track.Type == TrackType.Singer && singer_track != null)
                    {
                        beatItems = singer_track.Items;
                        vm = singer_track.Volume;
                    }
                    else if (track.Type == TrackType.MIDI && midi_track != null)
                    {
                        beatItems = midi_track.Items;
                        cm = midi_track.ControlMap;
                    } 
                    else
                    {
                        beatItems = new List<BeatItem>();
                    }
                    if (vm == null)
                        vm = new VolumeMap();
                    if (cm == null)
                        cm = new ControlMap();
                    if (m_tes.ContainsSinger(track.TrackID))
                    {
                        var singerInfo = SingerList.Get().GetSinger(track.Name);
                        m_tes.singer_list[track.TrackID].display_name = singerInfo.DisplayName;
                        // A changed voice name or track type replaces the colour and pitch range
                        // from the voice lookup, with MIDI tracks using the generic entries.
                        if ((track.Name != m_tes.singer_list[track.TrackID].name) || (track.Type != m_tes.singer_list[track.TrackID].type))
                        {
                            if (track.Type == TrackType.MIDI)
                            {
                                if (midi_track.Keyboard.KeyType == components.Piano.KeyTypeMode.Beat)
                                {
                                    singerInfo = SingerList.Get().GetMidiSinger("Beat");
                                } else
                                {
                                    singerInfo = SingerList.Get().GetMidiSinger("MIDI");
                                }
                            }
                            m_tes.singer_list[track.TrackID].name = singerInfo.Name;
                            m_tes.singer_list[track.TrackID].color = singerInfo.Color;
                            m_tes.singer_list[track.TrackID].upPitch = singerInfo.UpPitch;
                            m_tes.singer_list[track.TrackID].lowPitch = singerInfo.LowPitch;
                            m_tes.singer_list[track.TrackID].type = track.Type;
                            m_tes.ChangeSingerColor(track.TrackID);
                        }
                        List<BeatItem> addItems;
                        List<BeatItem> removeItems;
                        List<BeatItem> modifyItems;
                        // The comparison runs against MakePlaySet, which for the selected track
                        // first appends line breaks at segment ends.
                        CommandData.CompareBeatItems(MakePlaySet(track.TrackID), beatItems, out addItems, out removeItems, out modifyItems);
                        if (m_tes.select_singer == null || (m_tes.select_singer.Length == 0))
                        {
                            SelectSinger(track.TrackID);
                        }
                        m_tes.singer_list[track.TrackID].volume_list = vm.Clone();
                        m_tes.singer_list[track.TrackID].control_list = cm.Clone();
                        // Removals are applied first, then modifications, then additions.
                        RemoveBeatItems(track.TrackID, removeItems);
                        ModifyBeatItems(track.TrackID, modifyItems);
                        AddBeatItems(track.TrackID, addItems, !no_singer);
                    }
                    else
                    {
                        if (track.Type != TrackType.MIDI)
                        {
                            AddSinger(track as SingerTrack, vm);
                        }
                        else
                        {
                            AddAccompanimentSinger(track as BeatItemsTrack, cm);
                        }
                        if (!no_singer)
                        {
                            SelectSinger(track.TrackID);
                        }
                        AddBeatItems(track.TrackID, beatItems, !no_singer);
                    }
                }
            }
            if (no_singer && (m_tes.singer_list.Count > 0))
            {
                SingerItem singer = m_tes.singer_list.Values[0];
                SortedList<long, LyricItem> lyricItems = m_tes.GetLyricItemList(singer.id);
                if ((lyricItems is not null) && (lyricItems.Count > 0))
                {
                    LyricItem item = lyricItems.Values[0];
                    if ((scrollToEdit != null) && (item != null))
                    {
                        scrollToEdit(item.current_rect, singer.id);
                    }
                }
                else
                {
                    SelectSinger(singer.id);
                }
            }
            m_tes.NotifyReset();
        }
        /// <summary>
        /// Empties m_tes, the selection list and the guide notes.
        /// </summary>
        public void ClearAll()
        {
            m_tes.Clear();
            m_select_list.Clear();
            simple_note_list_.Clear();
        }
    }
}
