/*
 * Assigns readings from the bundled phrase dictionary. GetPinyin splits the notes into runs of
 * Chinese characters and dashes. GetSegmentPinYin segments each run into dictionary words and
 * gives each syllable of a word to one note in turn, falling back to the character library for
 * single characters the dictionary lacks. The dictionary is loaded once, on first use, and then
 * shared.
 */
using dalroren.pinyin.Entity;
using dalroren.pinyin.Helper;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace dalroren.pinyin
{
    internal class DictionaryPinyin
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loads Resources/Dictionary.xml from the executable's folder on first access. If loading
        /// fails, the error is logged and null is returned, and the next access tries again.
        /// </summary>
        internal static PinyinDictionary pinyin_dict
        {
            get
            {
                try
                {
                    if (_pinyin_dict == null)
                    {
                        string path_dict = Path.Combine(
                        Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), 
                        "Resources", "Dictionary.xml");
                        _pinyin_dict = new PinyinDictionary(path_dict);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }

                return _pinyin_dict;
            }
        }
        private static PinyinDictionary _pinyin_dict;

        private static bool IsValidChineseChar(char value)
        {

            // Dashes count as valid, so they stay inside the run passed to GetSegmentPinYin, which
            // gives a lone dash word an empty reading.
            if (value == '-') return true;
            if (value < 0x4e00 || value > 0x9fa5) return false;
            return true;
        }


        public static List<BeatItem> GetPinyin(List<BeatItem> beat_items)
        {
            List<BeatItem> lstResult = new List<BeatItem>();

            //将每一个片断进行转换，返回List<BeatItem>
            List<BeatItem> list_items = new List<BeatItem>();
            for (int i = 0; i < beat_items.Count; i++)
            {
                BeatItem item = beat_items[i];
                //判断当前字是否合法
                bool isValid = IsValidChineseChar(item.Lyric[0]);
                if (isValid)
                {
                    list_items.Add(item);
                }
                //如果当前字不合法，或者是最后一个字，则对列表中，此前的片断进行转换
                if (!isValid || i == beat_items.Count - 1)
                {
                    List<BeatItem> pinyins = GetSegmentPinYin(list_items);
                    lstResult.AddRange(pinyins);
                    list_items.Clear();
                }

                if (!isValid)
                {
                    item.RecommandPinyin = "";
                    lstResult.Add(item);
                }
            }

            return lstResult;
        }

        // 正向最大匹配法
        private static List<BeatItem> GetSegmentPinYin(List<BeatItem> beat_items)
        {
            List<BeatItem> lstResult = new List<BeatItem>();
            string chinese_str = "";
            for (int i = 0; i < beat_items.Count; i++)
            {
                BeatItem item = beat_items[i];
                chinese_str += item.Lyric[0];
            }

            PinyinDictionary dict = pinyin_dict;
            if (dict == null)
            {
                for (int j = 0; j < beat_items.Count; j++)
                {
                    BeatItem one_item = beat_items[j];
                    one_item.RecommandPinyin = "";
                    lstResult.Add(one_item);
                }
                return lstResult;
            }
            List<string> rltLTR = Segmentation.SegMMLeftToRight(chinese_str, dict.Dictionary);
            // A null segmentation returns an empty list, so this run's notes are not added to the
            // result.
            if (rltLTR == null) return lstResult;
            // item_index walks beat_items in step with the syllables, so the syllable count across
            // all words must match the number of notes.
            int item_index = 0;
            for (int i = 0; i < rltLTR.Count; i++)
            {
                string pinyin = "";
                if (rltLTR[i].Length == 1 && rltLTR[i][0] == '-')
                {
                    BeatItem one_item = beat_items[item_index];
                    one_item.RecommandPinyin = "";
                    lstResult.Add(one_item);
                    item_index++;
                    continue;
                }

                if (rltLTR[i].Length == 1 && !dict.Dictionary.ContainsKey(rltLTR[i]))
                {
                    pinyin = PinyinConvert.GetFirstPinYinCount(rltLTR[i].ToCharArray()[0]).ToLower();
                }
                else
                {
                    pinyin = dict.Dictionary[rltLTR[i]].ToLower();
                }
                // Digits are stripped, and an entry left empty falls back to "a" so that every
                // word still yields a syllable.
                pinyin = Regex.Replace(pinyin, @"\d", "");
                if (pinyin.Length <= 0)
                {
                    pinyin = "a";
                }
                // Multi-character words hold space-separated syllables; for example, an entry "ni3
                // hao3" becomes "ni hao" and assigns "ni" and "hao" to two consecutive notes.
                string[] splitArr = pinyin.Split(' ');
                foreach (string one_pinyin in splitArr)
                {
                    BeatItem one_item = beat_items[item_index];
                    one_item.RecommandPinyin = one_pinyin;
                    lstResult.Add(one_item);
                    item_index++;
                }
            }
            return lstResult;
        }
    }
}
