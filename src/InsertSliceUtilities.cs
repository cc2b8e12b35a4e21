/*
 * Shifts every timed element at or after a tick by a signed duration and builds new objects
 * instead of changing the inputs. A positive duration inserts blank time and a negative one cuts
 * time. Shifted times are clamped at 0. Each overload reports through out flags whether anything
 * moved. The CommandData overload combines the tempo map, singer tracks and MIDI tracks into a new
 * CommandData, while accompaniments are only cloned.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Melanchall.DryWetMidi.Interaction;

namespace dalroren
{
    /// <summary>
    /// 轨道插入、剪切的包装，
    /// 将所有InsertSlice汇总做一个包装
    /// </summary>
    public static class InsertSliceUtilities
    {
        /// <summary>
        /// Rebuilds the map from an empty manager with a cloned time division. Example with start
        /// 960 and duration -480: a change at 1440 moves to 960, one at 960 moves to 480, and one
        /// at 500 stays put. Elements inside a cut span are moved, not dropped.
        /// </summary>
        public static TempoMap InsertSlice(this TempoMap tempo_map, long start, long duration, out bool changed)
        {
            changed = false;
            TempoMapManager manager = new TempoMapManager(tempo_map.TimeDivision.Clone());
            foreach (var e in tempo_map.GetTempoChanges())
            {
                long t = e.Time;
                // Uses >= so an event exactly at start moves too, leaving the inserted gap before
                // it.
                if (t >= start)
                {
                    changed = true;
                    t = t + duration;
                    // The clamp stops a cut longer than the element's time from giving a negative
                    // tick; for example, t 300 with duration -480 gives 0.
                    if (t < 0)
                        t = 0;
                }
                // Each tempo is rebuilt from its microseconds-per-quarter-note, so the new map
                // holds new Tempo objects.
                manager.SetTempo(t, new Tempo(e.Value.MicrosecondsPerQuarterNote));
            }
            foreach (var e in tempo_map.GetTimeSignatureChanges())
            {
                long t = e.Time;
                if (t >= start)
                {
                    changed = true;
                    t = t + duration;
                    if (t < 0)
                        t = 0;
                }
                // Time signatures follow the same rule as tempo changes; the numerator and
                // denominator are copied into a new TimeSignature.
                manager.SetTimeSignature(t, new TimeSignature(e.Value.Numerator, e.Value.Denominator));
            }

            return manager.TempoMap;
        }

        /// <summary>
        /// Same rule for beat items, keyed on StartTick; changed is set when at least one item was
        /// at or after start.
        /// </summary>
        public static List<BeatItem> InsertSlice(this List<BeatItem> items, long start, long duration, out bool changed)
        {
            changed = false;
            List<BeatItem> buff = new List<BeatItem>();
            foreach (var item in items)
            {
                BeatItem temp = new BeatItem();
                temp = item;
                if (temp.StartTick >= start)
                {
                    temp.StartTick += duration;
                    if (temp.StartTick < 0)
                        temp.StartTick = 0;
                    changed = true;
                }
                buff.Add(temp);
            }
            return buff;
        }

        /// <summary>
        /// 得到一个插入点集合 插入或者剪切一段包含起点
        /// </summary>
        /// <param name="volume_map"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="changed"></param>
        /// <returns></returns>
        public static VolumeMap InsertSlice(this VolumeMap volume_map, long start, long duration, out bool changed)
        {
            changed = false;
            //初始化一个新的集
            List<System.Windows.Point> new_list = new List<System.Windows.Point>();

            // Only X, the tick, moves; Y is kept. Points are copied in their source order and not
            // re-sorted after shifting.
            foreach (var point in volume_map.VolumePoints)
            {
                double point_x = point.X;
                //小于起始点的数据直接放入新集，其余的数据后移，记得修改changed
                if (point_x >= start)
                {
                    //大于等于开始时间 进行改动
                    point_x += duration;
                    if (point_x < 0)
                    {
                        point_x = 0;
                    }
                    changed = true;
                }
                new_list.Add(new System.Windows.Point(point_x, point.Y));
            }

            // The result keeps the source's line type.
            return new VolumeMap(new_list, volume_map.line_point_help.line_type);
        }

        /// <summary>
        /// 得到控制器曲线的切片
        /// </summary>
        /// <param name="control_map"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="changed"></param>
        /// <returns></returns>
        public static ControlMap InsertSlice(this ControlMap control_map, long start, long duration, out bool changed)
        {
            changed = false;

            ControlMap map = new ControlMap();

            // Each controller curve keeps its key and is shifted through the matching InsertSlice
            // overload.
            foreach (var item in control_map)
            {
                bool temp_changed = false;
                map[item.Key] = item.Value.InsertSlice(start, duration, out temp_changed); ;

                // The flags are combined with OR, so one moved curve is enough to report a change.
                changed |= temp_changed;
            }

            return map;
        }

        /// <summary>
        /// 歌声轨道插入
        /// </summary>
        /// <param name="track"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="item_changed"></param>
        /// <param name="volume_changed"></param>
        /// <returns></returns>
        public static SingerTrack InsertSlice(this SingerTrack track, long start, long duration, out bool item_changed, out bool volume_changed)
        {
            item_changed = false;
            volume_changed = false;

            // Only Items and Volume are shifted. Tone, assist info and singer info are cloned with
            // a null check, but Keyboard is cloned without one, so a track must have a keyboard.
            // ID, name and sort index are carried over, and volume and EQ are shared as the clones share them.
            var ret = new SingerTrack((track.Tone == null) ? null : track.Tone.Clone(), track.Items.InsertSlice(start, duration, out item_changed), track.Keyboard.Clone(), track.TrackID, track.Name, track.Volume.InsertSlice(start, duration, out volume_changed), track.AIAssistInfo?.Clone(), track.SingerInfo?.Clone());
            ret.SetSortIndex(track.SortIndex);
            ret.irrevocable_ = track.irrevocable_;
            return ret;
        }

        /// <summary>
        /// midi音轨插入
        /// </summary>
        /// <param name="track"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="item_changed"></param>
        /// <param name="control_changed"></param>
        /// <returns></returns>
        public static MIDITrack InsertSlice(this MIDITrack track, long start, long duration, out bool item_changed, out bool control_changed)
        {
            item_changed = false;
            control_changed = false;

            // Notes and controller curves are shifted and the keyboard is cloned, while bank,
            // program, channel and sort index are copied as they are, and volume and EQ shared as the clones share them.
            var ret = new MIDITrack(track.Items.InsertSlice(start, duration, out item_changed), track.Keyboard.Clone(), track.TrackID, track.Name, track.Bank, track.Program, track.Channel, track.ControlMap.InsertSlice(start, duration, out control_changed));
            ret.SetSortIndex(track.SortIndex);
            ret.irrevocable_ = track.irrevocable_;
            return ret;
        }

        /// <summary>
        /// 歌声的轨道也需要插入
        /// </summary>
        /// <param name="tracks"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="item_changed"></param>
        /// <param name="volume_changed"></param>
        /// <returns></returns>
        public static SingerTrackList InsertSlice(this SingerTrackList tracks, long start, long duration, out bool item_changed, out bool volume_changed)
        {
            item_changed = false;
            volume_changed = false;
            // Every track is rebuilt and its flags are combined with OR. An empty list gives an
            // empty list with both flags false.
            SingerTrackList buff = new SingerTrackList();

            foreach (var track in tracks)
            {
                bool t_item_changed = false;
                bool t_volume_changed = false;
                buff.Add(track.InsertSlice(start, duration, out t_item_changed, out t_volume_changed));
                item_changed |= t_item_changed;
                volume_changed |= t_volume_changed;
            }
            return buff;
        }

        /// <summary>
        /// MIDI轨道的list也需要插入修改
        /// </summary>
        /// <param name="tracks"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="item_changed"></param>
        /// <param name="control_changed"></param>
        /// <returns></returns>
        public static MIDITrackList InsertSlice(this MIDITrackList tracks, long start, long duration, out bool item_changed, out bool control_changed)
        {
            item_changed = false;
            control_changed = false;

            // Same as the singer list: the list flags are true if any MIDI track reported a
            // change.
            MIDITrackList buff = new MIDITrackList();

            foreach (var track in tracks)
            {
                bool t_item_changed = false;
                bool t_control_changed = false;
                buff.Add(track.InsertSlice(start, duration, out t_item_changed, out t_control_changed));

                item_changed |= t_item_changed;
                control_changed |= t_control_changed;
            }

            return buff;
        }

        /// <summary>
        /// 插入剪切的时候也需要将命令集合做出修改，此处写在一起
        /// </summary>
        /// <param name="data"></param>
        /// <param name="start"></param>
        /// <param name="duration"></param>
        /// <param name="tempo_map_changed"></param>
        /// <param name="item_changed"></param>
        /// <param name="volume_changed"></param>
        /// <param name="control_changed"></param>
        /// <returns></returns>
        public static CommandData InsertSlice(this CommandData data, long start, long duration, out bool tempo_map_changed, out bool item_changed, out bool volume_changed, out bool control_changed)
        {
            tempo_map_changed = false;
            item_changed = false;
            volume_changed = false;
            control_changed = false;

            // Every part uses the same start and duration.
            TempoMap tempo_map = data.TempoMap.InsertSlice(start, duration, out tempo_map_changed);

            bool t_item_changed = false;
            // Accompaniments are cloned but never shifted, so they keep their positions across an
            // insert or cut.
            AccompanimentList accompaniments = data.Accompaniments.Clone();

            SingerTrackList singer_tracks = data.SingerTracks.InsertSlice(start, duration, out t_item_changed, out volume_changed);

            bool m_item_changed = false;
            MIDITrackList midi_tracks = data.MIDITracks.InsertSlice(start, duration, out m_item_changed, out control_changed);

            // Note movement from singer and MIDI tracks is merged here. volume_changed comes only
            // from singer tracks and control_changed only from MIDI tracks.
            item_changed = (m_item_changed || t_item_changed);


            return new CommandData(singer_tracks, tempo_map, accompaniments, midi_tracks);
        }
    }

}
