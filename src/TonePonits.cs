/*
 * Pitch data for a track, held as three sorted maps with double keys and values. The constructor
 * that takes maps, Clone and Replace all copy entries one by one into new SortedLists, so
 * instances never share a map; a null map stays null. Equals compares the three maps pairwise in
 * key order and treats two nulls as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace dalroren
{
    /// <summary>
    /// 音准信息
    /// </summary>
    public class TonePonits 
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public  SortedList<double,double> Modifys { get; private set; } //这两个列表分别记录了制作音高和辅助线
        public SortedList<double, double> Origins { get; private set; }

        public SortedList<double, double> ModifyRanges { get; private set; }  //记录制作音高修改后的范围是否与原始数据一致

        
        public TonePonits() 
        {
        }

        public TonePonits(SortedList<double, double> modifys, SortedList<double, double> origins, SortedList<double, double> modifyRanges)
        {
            Modifys = CloneList(modifys);
            Origins = CloneList(origins);
            ModifyRanges = CloneList(modifyRanges);
        }

        SortedList<double,double> CloneList(SortedList<double, double> list)
        {
            if (list == null) 
            {
                return null;
            }
            // Keys and values are doubles, so copying the pairs gives a fully independent list.
            var clone = new SortedList<double, double>();
            foreach (var item in list)
            {
                clone.Add(item.Key, item.Value);
            };
            return clone;
        }

        public TonePonits Clone()
        {
            return new TonePonits()
            {
                Modifys = CloneList(Modifys),
                Origins = CloneList(Origins),
                ModifyRanges = CloneList(ModifyRanges)
            };
        }

        public void Replace(TonePonits other)
        {
            // A null argument clears all three maps instead of leaving the old data in place.
            if (other != null)
            {
                this.Modifys = CloneList(other.Modifys);
                this.Origins = CloneList(other.Origins);
                this.ModifyRanges = CloneList(other.ModifyRanges);
            }
            else 
            {
                this.Modifys = null;
                this.Origins = null;
                this.ModifyRanges = null;
            }

        }

        
        bool EqualsList(SortedList<double,double> a,SortedList<double,double> b)
        {
            if (a == null || b == null)
            {
                // Two nulls are equal; exactly one null is not.
                return a == null && b == null;
            }
            if (a.Count != b.Count)
            {
                return false;
            }

            try
            {
                var iter_a = a.GetEnumerator();
                var iter_b = b.GetEnumerator();
                var count = a.Count;
                // Both maps enumerate in ascending key order, so matching pairs line up by
                // position. Values are compared exactly, so {0:60, 10:62} equals a copy of itself
                // but not {0:60, 10:62.0001}.
                while (count-- > 0)
                {
                    if (!iter_a.MoveNext() || !iter_b.MoveNext())
                    {
                        return false;
                    }
                    var pair_a = iter_a.Current;
                    var pair_b = iter_b.Current;
                    if (pair_a.Key != pair_b.Key || pair_a.Value != pair_b.Value)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any enumeration error, such as a map modified during the walk, is logged and
                // treated as unequal.
                Logger.Error(e);
                return false;
            }
            return true;
        }

        public bool Equals(TonePonits other)
        {
            // A null other is unequal; otherwise all three map pairs must match.
            if (other == null) 
            {
                return false;
            }
            return EqualsList(Modifys, other.Modifys) &&
                   EqualsList(Origins, other.Origins) &&
                   EqualsList(ModifyRanges, other.ModifyRanges);
        }
    }
}
