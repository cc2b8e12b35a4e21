/*
 * Volume curve for a track, stored as points where X is time and Y is a gain; Y from 0 to 2 maps
 * to MIDI values 0 to 127. A LinePointHelp built from the points and a line type supplies
 * interpolated values and the change list. Every path that replaces VolumePoints rebuilds that
 * helper through initVolumeHelp, which keeps the two in step. Static helpers convert between point
 * lists and ControlItem lists.
 */
using dalroren.utility;
using Melanchall.DryWetMidi.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace dalroren
{
    /// <summary>
    /// 沿用controlItem，取VLM作为音量控制头
    /// </summary>

    public class VolumeMap
    {
        public List<Point> VolumePoints { get; private set; } = new List<Point>();

        /// <summary>
        /// ReplaceValues, SetDefaultValue and Clone read line_type from this helper to keep the
        /// same curve type when rebuilding.
        /// </summary>
        public LinePointHelp line_point_help = new LinePointHelp();

        public static double MIDIValueToY(SevenBitNumber value)
        {
            // 127 maps to 2.0 and 0 maps to 0.0, so the midpoint of the MIDI range sits near a
            // gain of 1.0.
            return (double)((byte)value) * 2 / (double)127;
        }

        public static List<ControlItem> PointsToControlItems(List<Point> points,LinePointHelp.LineType type)
        {
            List<ControlItem> items = new List<ControlItem>();
            if (points == null)
                return items;

            // A temporary helper builds the curve from the points. Each change-list key is
            // truncated to a long time, and each value is cast to byte before becoming a
            // SevenBitNumber.
            LinePointHelp help = new LinePointHelp();
            help.FreshPoints(points, type);
            foreach (var keyvalue in help.GetChangeList())
            {
                items.Add(new ControlItem() { Time = (long)keyvalue.Key, Value = new SevenBitNumber((byte)keyvalue.Value) });
            }
            return items;
        }

        public List<ControlItem> ToControlItems()
        {
            List<ControlItem> items = new List<ControlItem>();

            foreach (var keyvalue in line_point_help.GetChangeList())
            {
                items.Add(new ControlItem() { Time = (long)keyvalue.Key, Value = new SevenBitNumber((byte)keyvalue.Value) });
            }
            return items;
        }
        public static List<Point> ControlItemsToPoints(List<ControlItem> items)
        {
            List<Point> points = new List<Point>();
            if (items == null)
                return points;

            foreach (var item in items)
            {
                points.Add(new Point((double)item.Time, VolumeMap.MIDIValueToY(item.Value)));
            }
            return points;
        }

        public static SevenBitNumber YToMIDIValue(double y)
        {
            // The result is truncated, not rounded: y = 1.0 gives 63.5, which becomes 63.
            return new SevenBitNumber((byte)(y / 2.0 * (double)127));
        }



        public VolumeMap() { }


        void initVolumeHelp(LinePointHelp.LineType type)
        {
            // With no points the helper is not refreshed and keeps whatever it held before.
            if (VolumePoints.Count <= 0)
                return;

            List<Point> p1 = VolumePoints.ToList();
            line_point_help.FreshPoints(p1, type);
        }


        public VolumeMap(IEnumerable<Point> volume_points, LinePointHelp.LineType type)
        {
            if (volume_points != null)
            {
                VolumePoints = volume_points.ToList();
            }

            initVolumeHelp(type);

        }

        //如果数组中开始的点不是（0,defaultValue）则插入一个数据 在OpenMid和NewProject时调用此函数
        public void SetDefaultValue(double value)
        {
            if (VolumePoints.Count <= 0)
                return;
            // A curve starting at X = 480, for example, gets (0, value) inserted, and the helper
            // is rebuilt with the current line type. An empty curve is left empty.
            if(VolumePoints[0].X !=0 )
            {
                VolumePoints.Insert(0, new Point(0, value));
                initVolumeHelp(line_point_help.line_type);
            }

        }

        public double GetValueAtTime(long time)
        {
            // An empty curve reports a gain of 1.0. At or past the last point, the last Y is held.
            // Otherwise the helper interpolates.
            if (VolumePoints.Count == 0)
                return 1.0;
            if (time >= VolumePoints[VolumePoints.Count-1].X)
                return VolumePoints[VolumePoints.Count - 1].Y;

            return line_point_help.GetPointsOnPath(time);
        }

        public SortedList<double, int> GetChangeList()
        {
            return line_point_help.GetChangeList();
        }
        public void ReplaceValues(VolumeMap other)
        {
            // Copies the other map's points and adopts its line type, so this map ends up drawing
            // the same curve.
            VolumePoints = other.VolumePoints.ToList();
            initVolumeHelp(other.line_point_help.line_type);
        }

        public VolumeMap Clone()
        {
            // Point is a struct, so ToList gives independent point values; the helper is rebuilt
            // rather than shared.
            VolumeMap newMap = new VolumeMap()
            {
                VolumePoints = this.VolumePoints.ToList(),
            };
            newMap.initVolumeHelp(line_point_help.line_type);
            return newMap;
        }
    }
}
