/*
 * Turns a list of drawn curve points into values. GetPointsOnPath linearly interpolates a Y for
 * any X. GetChangeList turns the curve into a map from X to MIDI value, with one entry per point
 * in point mode or one per value step in line mode. FreshPoints must run first: it copies the
 * points and resets the search cache that consecutive GetPointsOnPath calls share through last_x
 * and last_point_index. Both lookups expect the points in ascending X order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using dalroren.Base;
using dalroren.User;
using dalroren.network;
using dalroren.utility;
using System.Linq.Expressions;
using System.Windows.Media.Effects;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using static dalroren.Statistics.CarrierPigeonProtocol;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Ink;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using dalroren.Statistics;
using System.Windows.Interop;
using System.Printing;
using Melanchall.DryWetMidi.Common;

namespace dalroren.utility
{
    public class LinePointHelp
    {
        public enum LineType { line, point }

        /// <summary>
        /// Start X of the segment found by the last lookup. The cache is only used when this is
        /// above 0, so a segment starting at X 0 always restarts the search from the first point.
        /// </summary>
        private double last_x = 0;
        /// <summary>
        /// Index of that segment's first point. The next search for a larger X begins here instead
        /// of at 0.
        /// </summary>
        private int last_point_index = 0;

        /// <summary>
        /// Private copy filled by FreshPoints, so later changes to the caller's list do not affect
        /// lookups.
        /// </summary>
        private List<System.Windows.Point> point_list = new List<System.Windows.Point>();
        /// <summary>
        /// Chooses how GetChangeList reads the points. It is public, so it can also be changed
        /// without calling FreshPoints.
        /// </summary>
        public LineType line_type = LineType.line;
        public void FreshPoints(List<System.Windows.Point> points, LineType type)
        {//刷新数据点
            line_type = type;
            // Resets the lookup cache, because an index into the old list could land past the end
            // or in the wrong segment of the new one.
            last_x = 0;
            last_point_index = 0;
            
            point_list.Clear();
            foreach (var item in points)
            {
                point_list.Add(new System.Windows.Point(item.X, item.Y));
            }
        }
        public double GetPointsOnPath(double abscissa)
        {//抽值函数，找到基准轴中的点对应另一轴的点值
            // With no points, every lookup yields 1.
            if (point_list.Count < 1)
            {
                return 1;
            }
            // At or past the last point, the curve holds its last Y.
            if (abscissa >= point_list[point_list.Count - 1].X)
            {
                return point_list[point_list.Count - 1].Y;
            }
            int start_index = 0;
            // Consecutive lookups with growing X resume at the cached segment instead of scanning
            // from the start. A smaller or equal X rescans from index 0.
            if (abscissa > last_x && last_x>0)
            {
                start_index = last_point_index;
            }
            double result = 1;
            // Stops at the first segment whose end X is not below the abscissa. An X before the
            // first point lands in the first segment and is extended along that segment's line.
            // With one point and an X below it, no segment exists and 1 is returned.
            for (int i = start_index; i < point_list.Count-1; i++)
            {
                System.Windows.Point p1 = point_list[i];
                System.Windows.Point p2 = point_list[i + 1];
                if (abscissa > p2.X)
                {
                    continue;
                }
                else
                {
                    result = TryGetOrdinateOnVectorByAbscissa(p1, p2, abscissa);
                    // Remembers this segment for the next call.
                    last_x = p1.X;
                    last_point_index = i;
                    break;
                }
            }
            return result;
        }
        

        /// <summary>
        /// Linear interpolation. For start (0, 0.2), end (10, 0.6) and abscissa 5, the ratio is 0.5
        /// and the result is 0.4.
        /// </summary>
        private double TryGetOrdinateOnVectorByAbscissa(System.Windows.Point start, System.Windows.Point end, double abscissa)
        {            
            double ratio = (abscissa - start.X) / (end.X - start.X);
            return (end.Y - start.Y) * ratio + start.Y;
        }
        /// <summary>
        /// Returns the X positions where the MIDI value changes, in ascending X order because
        /// SortedList keeps its keys sorted. The ContainsKey checks keep the first value written at
        /// a repeated X.
        /// </summary>
        public SortedList<double, int> GetChangeList()
        {
            SortedList<double, int> list = new SortedList<double, int>();
            // Point mode gives one entry per point, with the value for its Y and no steps in
            // between.
            if (line_type == LineType.point)
            {
                for (int i = 0; i < point_list.Count; i++)
                {
                    byte velocity = (byte)VolumeMap.YToMIDIValue(point_list[i].Y);
                    double abscissa = point_list[i].X;
                    if (!list.ContainsKey(abscissa))
                    {
                        list.Add(abscissa, velocity);
                    }
                }
                return list;
            }
            // These starting values are replaced at the first point.
            byte last_velocity = 127;
            System.Windows.Point last_point = new System.Windows.Point(0, 2);
            for (int i = 0; i < point_list.Count; i++)
            {
                System.Windows.Point drawn_point = point_list[i];
                byte velocity = (byte)VolumeMap.YToMIDIValue(drawn_point.Y);
                // Y is rebuilt from the rounded MIDI value, so crossings are measured on the line
                // between quantised heights rather than the raw drawn ones.
                System.Windows.Point point = new System.Windows.Point(drawn_point.X,VolumeMap.MIDIValueToY(new SevenBitNumber(velocity)) );
                if (i == 0)
                {
                    last_velocity = velocity;
                    last_point = point;
                    list.Add(last_point.X,velocity);
                    continue;
                }
                // Emits every value from last_velocity up to, but not including, the new one, each
                // at the X where the segment reaches that value's height. Trace for values 64 to
                // 66: 64 falls at the segment start and is skipped when that X is already present,
                // and 65 falls midway. 66 is emitted as the first step of a following segment,
                // or at the last point after the loop.
                if (velocity > last_velocity)
                {
                    for (byte j = last_velocity; j < velocity; j++)
                    {
                       
                        double ordinate = VolumeMap.MIDIValueToY(new SevenBitNumber(j));
                        double abscissa = TryGetX(last_point, point, ordinate);
                        // Negative X positions are left out.
                        if(!list.ContainsKey(abscissa) && abscissa >= 0)
                            list.Add(abscissa, j);
                    }
                }
                else
                {
                    // For falling values, counts down from last_velocity to just above the new
                    // value. Equal values add nothing.
                    for (byte j = last_velocity; j > velocity; j--)
                    {
                        double ordinate = VolumeMap.MIDIValueToY(new SevenBitNumber(j));
                        double abscissa = TryGetX(last_point, point, ordinate);
                        if (!list.ContainsKey(abscissa) && abscissa >= 0)
                            list.Add(abscissa, j);
                    }
                }
                last_velocity = velocity;
                last_point = point;
            }
            if (point_list.Count > 0 && !list.ContainsKey(last_point.X))
                list.Add(last_point.X, last_velocity);
            return list;
        }
        /// <summary>
        /// Inverse interpolation: the parameter ordinate carries a Y, and the X where the
        /// segment reaches it is returned. For start (0, 0.2), end (10, 0.4) and Y 0.3, the ratio
        /// is 50 and X is 5. A flat or vertical segment returns start.X instead of dividing by
        /// zero.
        /// </summary>
        private double TryGetX(System.Windows.Point start, System.Windows.Point end, double ordinate)
        {
            if(end.Y == start.Y || start.X == end.X)
            {
                return start.X;
            }
            double ratio = (end.X - start.X) / (end.Y -start.Y);
            return (ordinate - start.Y) * ratio + start.X;
        }


    }
}
