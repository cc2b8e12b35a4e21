/*
 * Holds the pitch points and the intervals where pitch is hand-edited. Each list is sorted by key;
 * modify_ranges maps an interval start to its end and is kept free of overlaps by AddRange merging
 * and RemoveRange splitting, which InRange relies on. FreshGeometry redraws both path geometries
 * from their helpers.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace dalroren.components
{
    /// <summary>
    /// 每一帧的音高预测数据
    /// 音高分为原始音高预测数据(origin) 手动修改的音高数据(modify)
    /// </summary>
    public class ToneInfo
    {
        public SortedList<double,double> modify_points = new SortedList<double, double>();
        public SortedList<double,double> origin_points = new SortedList<double, double>();
        /// <summary>
        /// Start-to-end map of edited intervals; overlapped starts are removed before a new one is
        /// added, since SortedList rejects duplicate keys.
        /// </summary>
        public SortedList<double, double> modify_ranges = new SortedList<double, double>();

        public SortedList<double, double> final_points = new SortedList<double, double>();

        public utility.GeometryHelp geometry_help = new utility.GeometryHelp();
        public utility.GeometryHelp origin_geometry_help = new utility.GeometryHelp();

        public PathGeometry m_pg = new PathGeometry();
        public PathGeometry m_origin_pg = new PathGeometry();

        public ToneInfo()
        {
        }

        public void ClearRange()
        {
            modify_ranges.Clear();
        }

        /// <summary>
        /// Adds [start, end], merging every interval it touches or overlaps: with {0→10, 20→30},
        /// adding 5..25 gives {0→30}.
        /// </summary>
        public void AddRange(double start,double end)
        {
            double range_start = start;
            double range_end = end;

            List<double> del_start = new List<double>();
            for (int i = 0; i < modify_ranges.Count; ++i)
            {
                // 列表中的某个起点在end之后
                if (end < modify_ranges.Keys[i])
                {
                    break;
                }
                // 列表中的某个终点在start之前
                if (modify_ranges.Values[i] < start)
                {
                    continue;
                }

                // Ends are inclusive, so [0,10] and [10,15] merge. An interval reaching past end
                // sets the new end and stops the scan, since later ones start after it.
                range_start = Math.Min(range_start, modify_ranges.Keys[i]);
                del_start.Add(modify_ranges.Keys[i]);
                // 区域延长了
                if (end < modify_ranges.Values[i])
                {
                    range_end = modify_ranges.Values[i];
                    break;
                }
            }
            // 删除
            foreach (var item in del_start)
            {
                modify_ranges.Remove(item);
            }
            // 添加区域
            modify_ranges.Add(range_start, range_end);
        }

        /// <summary>
        /// Cuts [start, end] out; overlapped intervals are removed, keeping the piece before start
        /// and the piece after end when those fall strictly inside: {0→30} minus 10..20 gives
        /// {0→10, 20→30}. Intervals only touching start or end stay.
        /// </summary>
        public void RemoveRange(double start, double end)
        {
            // -1 marks that no piece is to be kept.
            double del_start = -1;
            double del_mid = -1;

            double add_mid = -1;
            double add_end = -1;

            // 开始范围应当在结束位置之前,终点应当在开始之后
            List<double> del_start_list = new List<double>();
            for (int i = 0; i < modify_ranges.Count; ++i)
            {
                // 列表中的某个起点在end之后
                if (end <= modify_ranges.Keys[i])
                {
                    break;
                }
                // 列表中的某个终点在start之前
                if (modify_ranges.Values[i] <= start)
                {
                    continue;
                }
                // 点在区域内
                if (start > modify_ranges.Keys[i] && start < modify_ranges.Values[i])
                {
                    del_start = modify_ranges.Keys[i];
                    del_mid = start;
                }
                if (end > modify_ranges.Keys[i] && end < modify_ranges.Values[i])
                {
                    add_mid = end;
                    add_end = modify_ranges.Values[i];
                }
                del_start_list.Add(modify_ranges.Keys[i]);
            }
            // 删除
            foreach (var item in del_start_list)
            {
                modify_ranges.Remove(item);
            }
            // 准备添加的数据
            if(del_start >= 0)
            {
                modify_ranges.Add(del_start, del_mid);
            }
            if(add_mid >= 0)
            {
                modify_ranges.Add(add_mid, add_end);
            }
        }

        /// <summary>
        /// Linear scan; both ends count as inside.
        /// </summary>
        public bool InRange(double x)
        {
            for (int i = 0; i < modify_ranges.Count; ++i)
            {
                if (modify_ranges.Keys[i] <= x && modify_ranges.Values[i] >= x)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// m_pg is rebuilt by geometry_help and m_origin_pg by origin_geometry_help.
        /// </summary>
        public void FreshGeometry()
        {
            geometry_help.FreshGeometry(m_pg);
            origin_geometry_help.FreshGeometry(m_origin_pg);
        }
    }
}
