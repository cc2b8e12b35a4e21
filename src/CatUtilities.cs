/*
 * Cuts a time range out of the project for playing or synthesizing only that range: the notes
 * that start in it, with the tempo, volume and controller curves in force there, moved so the
 * range starts at tick 0. Accompaniments are kept as they are.
 */
using Melanchall.DryWetMidi.Interaction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace dalroren
{
    public static class CatUtilities
    {
        /// <summary>
        /// 剪切[start, end)范围内的数据，范围起点移到0
        /// </summary>
        public static CommandData Cut(CommandData data, long start, long end)
        {
            var singer_tracks = new SingerTrackList();
            foreach (var track in data.SingerTracks)
            {
                singer_tracks.Add(new SingerTrack(track.Tone?.Clone(), InRange(track.Items, start, end), track.Keyboard.Clone(), track.TrackID, track.Name, CutMap(track.Volume, start), track.AIAssistInfo?.Clone(), track.SingerInfo?.Clone()));
            }
            var midi_tracks = new MIDITrackList();
            foreach (var track in data.MIDITracks)
            {
                var control_map = new ControlMap();
                foreach (var control in track.ControlMap)
                {
                    control_map[control.Key] = CutMap(control.Value, start);
                }
                midi_tracks.Add(new MIDITrack(InRange(track.Items, start, end), track.Keyboard.Clone(), track.TrackID, track.Name, track.Bank, track.Program, track.Channel, control_map));
            }
            var range = new CommandData(singer_tracks, data.TempoMap, data.Accompaniments.Clone(), midi_tracks);
            return range.InsertSlice(0, -start, out _, out _, out _, out _);
        }

        /// <summary>
        /// 按时间剪切：范围扩展到与之相交的人声音符的首尾，返回实际范围
        /// </summary>
        public static CommandData Cut(CommandData data, TimeSpan start, TimeSpan end, out TimeSpan actual_start, out TimeSpan actual_end)
        {
            long start_tick = TimeConverter.ConvertFrom((MetricTimeSpan)start, data.TempoMap);
            long end_tick = TimeConverter.ConvertFrom((MetricTimeSpan)end, data.TempoMap);
            long range_start = start_tick;
            long range_end = end_tick;
            foreach (var item in data.SingerTracks.SelectMany(track => track.Items))
            {
                if (item.StartTick + item.Duration > start_tick && item.StartTick < end_tick)
                {
                    range_start = Math.Min(range_start, item.StartTick);
                    range_end = Math.Max(range_end, item.StartTick + item.Duration);
                }
            }
            actual_start = (MetricTimeSpan)TimeConverter.ConvertTo(range_start, TimeSpanType.Metric, data.TempoMap);
            actual_end = (MetricTimeSpan)TimeConverter.ConvertTo(range_end, TimeSpanType.Metric, data.TempoMap);
            return Cut(data, range_start, range_end);
        }

        private static List<BeatItem> InRange(List<BeatItem> items, long start, long end)
        {
            return items.Where(item => item.StartTick >= start && item.StartTick < end).ToList();
        }

        // The curve from start on, beginning with its value at start; the points before it would
        // all land on tick 0 when the range is moved there.
        private static VolumeMap CutMap(VolumeMap map, long start)
        {
            if (map == null || map.VolumePoints.Count == 0)
            {
                return map?.Clone();
            }
            var points = new List<Point> { new Point(start, map.GetValueAtTime(start)) };
            points.AddRange(map.VolumePoints.Where(point => point.X > start));
            return new VolumeMap(points, map.line_point_help.line_type);
        }
    }
}
