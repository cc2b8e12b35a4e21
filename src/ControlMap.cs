/*
 * Maps MIDI controller numbers, kept in ascending order, to VolumeMap curves built from point
 * lists. Clone gives each controller its own VolumeMap copy.
 */
using dalroren.MidiControl;
using dalroren.utility;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace dalroren
{
    public class ControlMap : SortedList<byte, VolumeMap>
    {
        /// <summary>
        /// A null dictionary gives an empty map.
        /// </summary>
        public ControlMap(SortedList<byte, List<System.Windows.Point>> points)
        {
            if(points != null)
            {
                foreach(var p in points)
                {
                    SetControlItems(p.Key, p.Value);
                }
            }
        }

        public ControlMap()
        { }

        public ControlMap Clone()
        {
            ControlMap map = new ControlMap();
            foreach(var p in this)
            {
                map[p.Key] = p.Value.Clone();
            }
            return map;
        }

        private void SetControlItems(byte ControlNumber, List<Point> points)
        {
            // Sorts the caller's list in place by X. Points with equal X have no set order,
            // because List.Sort is not stable.
            points.Sort((Point a, Point b)=> { return a.X > b.X ? 1 : (a.X < b.X ? -1 : 0); });
            LinePointHelp.LineType lineType = LinePointHelp.LineType.line;
            // On/off controllers get LineType.point; every other controller type keeps
            // LineType.line.
            if (MidiControlChangeList.GetControlType(ControlNumber) == MidiControlType.NumberType.OnOff)
            {
                lineType = LinePointHelp.LineType.point;
            }
            // Distinct drops points that are equal in both X and Y.
            this[ControlNumber] = new VolumeMap(points.Distinct(), lineType);
        }
    }
}
